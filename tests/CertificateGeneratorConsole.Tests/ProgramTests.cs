/*
 * Runs the program's own Main with chosen arguments and checks the exit code, the captured console
 * text and the certificates that appear in the current user's personal store. xUnit creates a new
 * instance for each test. The constructor records the thumbprints already in the store,
 * AddedCertificates treats any other certificate as one the test created, and Dispose removes
 * those. Subject and Usages turn a stored certificate into an OID-to-value map and a set of
 * extended key usage OIDs, so that assertions can read the fields the helper wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateGeneratorCore;
using Xunit;

namespace CertificateGeneratorConsole.Tests
{
    /// <summary>
    /// What the program does, run through its own Main. One class, so its tests, which capture
    /// Console, never run in parallel; each removes the certificates it added to the store.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly HashSet<string> _thumbprintsBefore;

        public ProgramTests()
        {
            using (var store = OpenStore())
            {
                // This snapshot is taken before the test runs. It is what lets AddedCertificates
                // and Dispose leave certificates the user already had untouched.
                _thumbprintsBefore = store.Certificates.Select(c => c.Thumbprint).ToHashSet();
            }
        }

        public void Dispose()
        {
            using (var store = OpenStore())
            {
                foreach (var certificate in AddedCertificates(store)) store.Remove(certificate);
            }
        }

        [Fact]
        public void Help_PrintsEveryOption()
        {
            // "/?" is the help switch; it returns 0 and lists every option.
            var (code, output) = Run("/?");

            Assert.Equal(0, code);
            Assert.StartsWith("Справка:", output);
            foreach (var option in new[] { "--cn=", "--type=", "--inn=", "--kpp=", "--ogrn=", "--snils=", "-n=", "--gn=", "--sn=", "--roles=", "--help" })
                Assert.Contains(option, output);
        }

        [Theory]
        [InlineData("--cn")]
        [InlineData("--type=Foo")]
        public void OptionError_PrintsErrorAndHelpHint(string argument)
        {
            // A valueless "--cn" and an unknown "--type" are both rejected as option errors with
            // exit code 1, before any number is checked.
            var (code, output) = Run("--sn=1:Иванов", argument);

            Assert.Equal(1, code);
            Assert.StartsWith("Ошибка: ", output);
            Assert.Contains("/? - для получения справки", output);
        }

        [Fact]
        public void InputCheck_ListsEveryProblemAtOnce()
        {
            // "--n=2" announces two employees, but only employee 1 gets a surname. The one report
            // must therefore name the missing organisation, every number, the type and employee 2,
            // but not employee 1.
            var (code, output) = Run("--n=2", "--sn=1:Иванов");

            Assert.Equal(1, code);
            Assert.StartsWith("Ошибка при валидации вводимых параметров: ", output);
            foreach (var problem in new[] { "наименование организации", "ИНН", "КПП", "ОГРН", "СНИЛС", "тип организации", "порядковым номером 2" })
                Assert.Contains(problem, output);
            Assert.DoesNotContain("порядковым номером 1", output);
        }

        [Fact]
        public void Generation_StoresOneCertificatePerEmployee()
        {
            // Employee 1 gets no roles and a given name. Employee 2 gets the FullRtsWithoutAdmin
            // preset and no given name. A successful run prints nothing.
            var (code, output) = Run("--cn=ООО Тест", "--type=Jp", "--inn=random", "--kpp=random", "--ogrn=random", "--snils=random",
                "--n=2", "--sn=1:Иванов,2:Петров", "--gn=1:Иван Иванович", "--roles=2:FullRtsWithoutAdmin");

            Assert.Equal(0, code);
            Assert.Equal("", output);
            List<X509Certificate2> added;
            using (var store = OpenStore()) added = AddedCertificates(store);
            Assert.Equal(2, added.Count);

            var first = added.Single(c => Subject(c)["2.5.4.4"] == "Иванов");
            var second = added.Single(c => Subject(c)["2.5.4.4"] == "Петров");
            Assert.Equal("Иван Иванович", Subject(first)["2.5.4.42"]);
            // The assertion shows that an employee without a given name gets "Имя Отчество", and
            // that the two employees' email addresses differ.
            Assert.Equal("Имя Отчество", Subject(second)["2.5.4.42"]);
            Assert.NotEqual(Subject(first)["1.2.840.113549.1.9.1"], Subject(second)["1.2.840.113549.1.9.1"]);

            var subject = Subject(first);
            Assert.Equal("ООО Тест", subject["2.5.4.3"]);
            Assert.Equal("ООО Тест", subject["2.5.4.10"]);
            Assert.Equal("RU", subject["2.5.4.6"]);
            // A Jp's 10-digit INN is padded to 12 in the subject, so it starts with "00".
            // Substring(2) recovers the original INN.
            Assert.StartsWith("00", subject["1.2.643.3.131.1.1"]);
            // The numbers are rebuilt from the subject and run through ValidateParams, which
            // proves the stored INN, KPP, OGRN and SNILS carry correct check digits. Split('/')[1]
            // is "KPP=…", and Substring(4) strips the "KPP=" prefix.
            var numbers = new CertificateParams
            {
                Organization = "ООО Тест", Surname = "Иванов", IsJuridicalPerson = true, Inn = subject["1.2.643.3.131.1.1"].Substring(2),
                Kpp = subject["1.2.840.113549.1.9.2"].Split('/')[1].Substring(4), Ogrn = subject["1.2.643.100.1"], Snils = subject["1.2.643.100.3"]
            };
            Assert.Equal(String.Format("INN={0}/KPP={1}/OGRN={2}", numbers.Inn, numbers.Kpp, numbers.Ogrn), subject["1.2.840.113549.1.9.2"]);
            Assert.True(numbers.ValidateParams(out var message), message);
            // The "01" reason digits show that the program generated a head-office KPP for the Jp.
            Assert.Equal("01", numbers.Kpp.Substring(4, 2));

            var allRoles = new[] { "1.2.643.6.3.1.4.1", "1.2.643.6.3.1.4.2", "1.2.643.6.3.1.4.3" };
            // In xUnit, Superset passes when the actual set contains every OID in the first
            // argument. Employee 1, given no roles, therefore carries all three role OIDs together
            // with the fixed, trading and Jp usages.
            Assert.Superset(allRoles.Concat(new[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4", "1.2.643.6.3", "1.2.643.6.3.1.1", "1.2.643.6.3.1.2.1", "1.2.643.6.3.1.3.1" }).ToHashSet(), Usages(first));
            Assert.DoesNotContain("1.2.643.6.3.1.4.1", Usages(second));
            Assert.Superset(allRoles.Skip(1).ToHashSet(), Usages(second));
            Assert.True(first.HasPrivateKey);
        }

        [Theory]
        [InlineData("Ip", "FullRtsWithoutAuthorized", "1.2.643.6.3.1.2.3", "1.2.643.6.3.1.4.2")]
        [InlineData("Php", "FullRtsWithoutSignature", "1.2.643.6.3.1.2.2", "1.2.643.6.3.1.4.3")]
        public void Generation_FollowsTypeAndPreset(string type, string preset, string participantOid, string missingRoleOid)
        {
            // The same random options are passed for Ip and Php. The assertions show that neither
            // gets a KPP in the subject, that only Ip gets an OGRN, under 1.2.643.100.5, and that
            // each preset drops exactly the role given in missingRoleOid.
            var (code, _) = Run("--cn=Тест", "--type=" + type, "--inn=random", "--kpp=random", "--ogrn=random", "--snils=random",
                "--sn=1:Иванов", "--roles=1:" + preset);

            Assert.Equal(0, code);
            X509Certificate2 certificate;
            using (var store = OpenStore()) certificate = AddedCertificates(store).Single();
            var subject = Subject(certificate);
            var inn = subject["1.2.643.3.131.1.1"];
            Assert.Equal(12, inn.Length);
            Assert.Equal(type == "Ip", subject.ContainsKey("1.2.643.100.5"));
            Assert.False(subject.ContainsKey("1.2.643.100.1"));
            Assert.Equal(type == "Ip" ? "INN=" + inn + "/OGRN=" + subject["1.2.643.100.5"] : "INN=" + inn, subject["1.2.840.113549.1.9.2"]);
            Assert.Contains(participantOid, Usages(certificate));
            Assert.DoesNotContain(missingRoleOid, Usages(certificate));
        }

        [Fact]
        public void CoreRefusal_PrintsReasonAndStoresNothing()
        {
            // The INN 7707083894 is well-formed, so option parsing accepts it. It is refused later
            // for its check digits, with exit code 1, and nothing is stored.
            var (code, output) = Run("--cn=ООО Тест", "--type=Jp", "--inn=7707083894", "--kpp=random", "--ogrn=random", "--snils=random", "--sn=1:Иванов");

            Assert.Equal(1, code);
            Assert.StartsWith("Произошла ошибка:", output);
            Assert.Contains("ИНН 7707083894", output);
            using (var store = OpenStore()) Assert.Empty(AddedCertificates(store));
        }

        private static (int, string) Run(params string[] args)
        {
            // Console output is redirected only for the duration of the call and restored in
            // finally, even when Main throws, so later tests write to the real console again.
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // The entry point of the assembly that defines CertificateParams is Main. Its
                // string array is wrapped in an object array as its single argument, and its
                // result is unboxed as the exit code.
                var code = (int)typeof(CertificateParams).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, writer.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        private static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        private List<X509Certificate2> AddedCertificates(X509Store store)
        {
            // A certificate counts as added when its thumbprint was not in the constructor's
            // snapshot.
            return store.Certificates.Where(c => !_thumbprintsBefore.Contains(c.Thumbprint)).ToList();
        }

        private static Dictionary<string, string> Subject(X509Certificate2 certificate)
        {
            // Each name part must hold a single attribute, and each OID may appear only once.
            // Otherwise GetSingleElementType or ToDictionary throws.
            return certificate.SubjectName.EnumerateRelativeDistinguishedNames()
                .ToDictionary(n => n.GetSingleElementType().Value, n => n.GetSingleElementValue());
        }

        private static HashSet<string> Usages(X509Certificate2 certificate)
        {
            // Single requires the certificate to have exactly one extended key usage extension.
            return certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single()
                .EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToHashSet();
        }
    }
}
