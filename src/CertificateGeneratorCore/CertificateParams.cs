using System;
using System.Collections.Generic;

namespace CertificateGeneratorCore
{
    /// <summary>
    /// The data of one certificate: the organisation, the employee and the roles. The generators
    /// and ValidateParams share one check-digit computation per kind of number.
    /// </summary>
    public class CertificateParams
    {
        /// <summary>
        /// INN weights for the 12th digit; the 11th (and the 10th of a 10-digit INN) use the tail.
        /// </summary>
        private static readonly int[] InnWeights = { 3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8 };

        public string Organization { get; set; }

        public string Inn { get; set; }

        public string Kpp { get; set; }

        public string Ogrn { get; set; }

        public string Snils { get; set; }

        public string Email { get; set; }

        public string Surname { get; set; }

        public string GivenName { get; set; }

        public bool IsUseOnFederalTrading { get; set; }

        public bool IsNewFormat { get; set; }

        public bool IsTradeMember { get; set; }

        public bool IsParticipantOfPlacementOfOrder { get; set; }

        public bool IsIpPerson { get; set; }

        public bool IsJuridicalPerson { get; set; }

        public bool IsAuthorizedExpert { get; set; }

        public bool IsAdministratorOfOrganization { get; set; }

        public bool IsExpertWithContractRightToSign { get; set; }

        /// <summary>
        /// ИНН из 10 цифр для юридического лица, иначе из 12.
        /// </summary>
        public string GenerateInn(bool isJuridicalPerson)
        {
            var length = isJuridicalPerson ? 10 : 12;
            return WithInnCheckDigits(RandomDigits(length), length);
        }

        /// <summary>
        /// Код налогового органа, причина постановки на учет ("01" - головная организация, "43" -
        /// филиал) и порядковый номер.
        /// </summary>
        public string GenerateKpp(bool isKppCenter)
        {
            return RandomDigits(4) + (isKppCenter ? "01" : "43") + "001";
        }

        /// <summary>
        /// ОГРН из 13 цифр для юридического лица, ОГРНИП из 15 для индивидуального предпринимателя.
        /// </summary>
        public string GenerateOgrn(bool isIpPerson)
        {
            var body = isIpPerson ? "3" + RandomDigits(13) : "1" + RandomDigits(11);
            return body + OgrnCheckDigit(body);
        }

        public string GenerateSnils()
        {
            var body = Random.Shared.Next(1001999, 1000000000).ToString("D9");
            return body + SnilsCheckNumber(body);
        }

        public string GenerateEmail()
        {
            return String.Format("{0}@example.com", Guid.NewGuid().ToString("N").Substring(0, 12));
        }

        public bool ValidateParams(out string message)
        {
            message = string.Empty;
            var errors = new List<string>();
            if (string.IsNullOrEmpty(Organization)) errors.Add("Не указано наименование организации");
            if (string.IsNullOrEmpty(Surname)) errors.Add("Не указана фамилия сотрудника");

            var innLength = IsJuridicalPerson ? 10 : 12;
            if (!IsDigits(Inn, innLength) || Inn != WithInnCheckDigits(Inn, innLength))
                errors.Add(String.Format("Неверный ИНН {0}: ожидается {1} цифр с верными контрольными цифрами", Inn, innLength));

            if (IsJuridicalPerson && !IsDigits(Kpp, 9)) errors.Add(String.Format("Неверный КПП {0}: ожидается 9 цифр", Kpp));

            // Php gets no OGRN.
            if (IsJuridicalPerson || IsIpPerson)
            {
                var ogrnLength = IsIpPerson ? 15 : 13;
                if (!IsDigits(Ogrn, ogrnLength) || Ogrn[ogrnLength - 1] - '0' != OgrnCheckDigit(Ogrn.Substring(0, ogrnLength - 1)))
                    errors.Add(String.Format("Неверный {0} {1}: ожидается {2} цифр с верной контрольной цифрой", IsIpPerson ? "ОГРНИП" : "ОГРН", Ogrn, ogrnLength));
            }

            if (!IsDigits(Snils, 11) || Snils.Substring(9) != SnilsCheckNumber(Snils.Substring(0, 9)))
                errors.Add(String.Format("Неверный СНИЛС {0}: ожидается 11 цифр с верным контрольным числом", Snils));

            if (errors.Count > 0)
            {
                message = String.Join("; ", errors);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the first 9 digits of a 10-digit INN, or 10 of a 12-digit one, and appends the check
        /// digits; each is the weighted sum of the digits before it mod 11 mod 10.
        /// </summary>
        private static string WithInnCheckDigits(string digits, int length)
        {
            var inn = digits.Substring(0, length == 10 ? 9 : 10);
            while (inn.Length < length)
            {
                var offset = InnWeights.Length - inn.Length;
                var sum = 0;
                for (var i = 0; i < inn.Length; i++) sum += (inn[i] - '0') * InnWeights[offset + i];
                inn += sum % 11 % 10;
            }

            return inn;
        }

        /// <summary>
        /// The first 12 digits of an OGRN mod 11, or the first 14 of an OGRNIP mod 13, then mod 10.
        /// </summary>
        private static int OgrnCheckDigit(string body)
        {
            return (int)(long.Parse(body) % (body.Length == 14 ? 13 : 11) % 10);
        }

        /// <summary>
        /// Sum of the 9 digits times 9..1; below 100 it is the number, 100 and 101 give 00, above
        /// that mod 101 (where 100 again gives 00).
        /// </summary>
        private static string SnilsCheckNumber(string body)
        {
            var sum = 0;
            for (var i = 0; i < 9; i++) sum += (body[i] - '0') * (9 - i);
            return (sum % 101 % 100).ToString("D2");
        }

        private static bool IsDigits(string value, int length)
        {
            if (value == null || value.Length != length) return false;
            foreach (var c in value)
            {
                if (c < '0' || c > '9') return false;
            }

            return true;
        }

        private static string RandomDigits(int count)
        {
            var digits = new char[count];
            for (var i = 0; i < count; i++) digits[i] = (char)('0' + Random.Shared.Next(10));
            return new string(digits);
        }
    }
}
