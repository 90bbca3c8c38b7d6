/*
 * Unit tests for the checks in CertificateParams.ValidateParams and for its generators. Create
 * builds params whose type comes from a string: "Jp" sets IsJuridicalPerson, "Ip" sets IsIpPerson,
 * and any other value sets neither. That third case, used as "Php", needs a 12-digit INN and no
 * OGRN.
 */
using CertificateGeneratorCore;
using Xunit;

namespace CertificateGeneratorConsole.Tests
{
    public class CertificateParamsTests
    {
        private static CertificateParams Create(string type, string inn, string kpp, string ogrn, string snils)
        {
            return new CertificateParams
            {
                Organization = "ООО Тест", Surname = "Иванов", IsJuridicalPerson = type == "Jp", IsIpPerson = type == "Ip",
                Inn = inn, Kpp = kpp, Ogrn = ogrn, Snils = snils
            };
        }

        /// <summary>
        /// SNILS check numbers: 11223344595 sums to 95, 00150881500 to 100, 00143754400 to 101 and
        /// 12345678964 to 165.
        /// </summary>
        [Theory]
        [InlineData("Jp", "7707083893", "773601001", "1027700132195", "11223344595", null)]
        [InlineData("Ip", "500100732259", "x", "312774600000103", "00150881500", null)]
        [InlineData("Php", "500100732259", null, "123", "00143754400", null)]
        [InlineData("Jp", "7707083894", "773601001", "1027700132195", "12345678964", "ИНН")]
        [InlineData("Jp", "500100732259", "773601001", "1027700132195", "12345678964", "ИНН")]
        [InlineData("Ip", "500100732258", null, "312774600000103", "12345678964", "ИНН")]
        [InlineData("Php", "7707083893", null, null, "12345678964", "ИНН")]
        [InlineData("Jp", "7707083893", "77360100", "1027700132195", "12345678964", "КПП")]
        [InlineData("Jp", "7707083893", "773601001", "1027700132194", "12345678964", "ОГРН 1027700132194")]
        [InlineData("Ip", "500100732259", null, "1027700132195", "12345678964", "ОГРНИП")]
        [InlineData("Ip", "500100732259", null, "312774600000103", "12345678965", "СНИЛС")]
        public void ValidateParams_ChecksNumbersByType(string type, string inn, string kpp, string ogrn, string snils, string error)
        {
            // Worked cases from the table. The Jp OGRN body 102770013219 mod 11 is 5, so only an
            // ending of 5 passes and ending 4 fails. SNILS sums map to check numbers: 95 gives
            // "95", 100 and 101 both give "00", and 165 gives 64, so "…64" passes and "…65" fails.
            // An Ip's KPP "x" and a Php's OGRN "123" pass because neither is checked for those
            // types.
            var valid = Create(type, inn, kpp, ogrn, snils).ValidateParams(out var message);

            Assert.Equal(error == null, valid);
            if (error == null) return;
            Assert.Contains(error, message);
            // Errors are joined with "; ", so the absence of ";" shows that exactly one check
            // failed.
            Assert.DoesNotContain(";", message);
        }

        [Theory]
        [InlineData("Jp")]
        [InlineData("Ip")]
        [InlineData("Php")]
        public void Generators_GiveNumbersThatPassValidation(string type)
        {
            var certificateParams = Create(type, null, null, null, null);
            // Fifty rounds of random numbers must all pass validation. Every generated SNILS body
            // starts at 001001999, so the full number always sorts above "00100199800".
            for (var i = 0; i < 50; i++)
            {
                certificateParams.Inn = certificateParams.GenerateInn(type == "Jp");
                certificateParams.Kpp = certificateParams.GenerateKpp(isKppCenter: true);
                certificateParams.Ogrn = type == "Php" ? null : certificateParams.GenerateOgrn(type == "Ip");
                certificateParams.Snils = certificateParams.GenerateSnils();

                Assert.True(certificateParams.ValidateParams(out var message), message);
                if (type != "Php") Assert.StartsWith(type == "Ip" ? "3" : "1", certificateParams.Ogrn);
                Assert.True(string.CompareOrdinal(certificateParams.Snils, "00100199800") > 0);
            }

            // After the loop, Kpp holds the last value generated with isKppCenter true, whose last
            // five digits are "01001".
            Assert.Equal("01001", certificateParams.Kpp.Substring(4));
            Assert.Equal("43001", certificateParams.GenerateKpp(isKppCenter: false).Substring(4));
        }
    }
}
