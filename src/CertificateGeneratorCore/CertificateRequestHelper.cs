/*
 * Builds a self-signed RSA certificate from a CertificateParams, writes it into the current user's
 * personal store and returns it. CreateRSACertificate is the only public entry. It takes the
 * subject from BuildSubject and the extended key usage list from GetUsages, and both of those only
 * read the params. No number is checked here; each value is copied into the subject as it is.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertificateGeneratorCore
{
    public static class CertificateRequestHelper
    {
        /// <summary>
        /// Создает самоподписанный RSA-сертификат на год и помещает его вместе с закрытым ключом в
        /// личное хранилище текущего пользователя.
        /// </summary>
        public static X509Certificate2 CreateRSACertificate(CertificateParams certificateParams)
        {
            using (var rsa = RSA.Create(2048))
            {
                // The key is 2048 bits, and the request is signed with SHA-256 and PKCS#1 v1.5
                // padding.
                var request = new CertificateRequest(BuildSubject(certificateParams), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The false argument marks the key usage extension as non-critical.
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(GetUsages(certificateParams), false));

                // The certificate is valid from this moment for one calendar year, using the local
                // clock's offset.
                var now = DateTimeOffset.Now;
                var certificate = request.CreateSelfSigned(now, now.AddYears(1));

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    // The store must be opened with ReadWrite before Add. It is closed when the
                    // using block ends, before the certificate is returned.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }

                return certificate;
            }
        }

        private static X500DistinguishedName BuildSubject(CertificateParams certificateParams)
        {
            var builder = new X500DistinguishedNameBuilder();
            builder.AddCommonName(certificateParams.Organization);
            builder.AddOrganizationName(certificateParams.Organization);
            builder.Add("2.5.4.4", certificateParams.Surname);
            builder.Add("2.5.4.42", certificateParams.GivenName);
            builder.AddEmailAddress(certificateParams.Email);
            builder.AddCountryOrRegion("RU");

            // Kpp is set only for Jp, Ogrn only for Jp and Ip.
            var parts = new List<string> { "INN=" + certificateParams.Inn };
            // Empty numbers are left out. A Jp gives
            // "INN=7707083893/KPP=773601001/OGRN=1027700132195", and a person with neither number
            // gives just "INN=500100732259".
            if (!string.IsNullOrEmpty(certificateParams.Kpp)) parts.Add("KPP=" + certificateParams.Kpp);
            if (!string.IsNullOrEmpty(certificateParams.Ogrn)) parts.Add("OGRN=" + certificateParams.Ogrn);
            // The joined string goes into the PKCS#9 unstructured name attribute.
            builder.Add("1.2.840.113549.1.9.2", String.Join("/", parts));

            if (certificateParams.IsNewFormat)
            {
                // The INN is left-padded to 12 digits, so a 10-digit 7707083893 is stored as
                // 007707083893, encoded as NumericString.
                builder.Add("1.2.643.3.131.1.1", certificateParams.Inn.PadLeft(12, '0'), UniversalTagNumber.NumericString);
                if (!string.IsNullOrEmpty(certificateParams.Ogrn))
                    builder.Add(certificateParams.Ogrn.Length == 15 ? "1.2.643.100.5" : "1.2.643.100.1", certificateParams.Ogrn, UniversalTagNumber.NumericString);
                builder.Add("1.2.643.100.3", certificateParams.Snils, UniversalTagNumber.NumericString);
            }

            return builder.Build();
        }

        private static OidCollection GetUsages(CertificateParams certificateParams)
        {
            var usages = new OidCollection();
            // Client authentication and email protection are added to every certificate.
            usages.Add(new Oid("1.3.6.1.5.5.7.3.2"));
            usages.Add(new Oid("1.3.6.1.5.5.7.3.4"));
            if (certificateParams.IsTradeMember) usages.Add(new Oid("1.2.643.6.3"));
            if (certificateParams.IsUseOnFederalTrading) usages.Add(new Oid("1.2.643.6.3.1.1"));
            // Exactly one type OID is added. IsJuridicalPerson wins if both flags are set, then
            // IsIpPerson, and the third OID is used when neither is set.
            usages.Add(new Oid(certificateParams.IsJuridicalPerson ? "1.2.643.6.3.1.2.1" : certificateParams.IsIpPerson ? "1.2.643.6.3.1.2.3" : "1.2.643.6.3.1.2.2"));
            // Each role flag adds its own OID, independently of the others.
            if (certificateParams.IsParticipantOfPlacementOfOrder) usages.Add(new Oid("1.2.643.6.3.1.3.1"));
            if (certificateParams.IsAdministratorOfOrganization) usages.Add(new Oid("1.2.643.6.3.1.4.1"));
            if (certificateParams.IsAuthorizedExpert) usages.Add(new Oid("1.2.643.6.3.1.4.2"));
            if (certificateParams.IsExpertWithContractRightToSign) usages.Add(new Oid("1.2.643.6.3.1.4.3"));
            return usages;
        }
    }
}
