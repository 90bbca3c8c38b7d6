using System.Collections.Generic;

namespace CertificateGeneratorConsole
{
    internal class Params
    {
        /// <summary>
        /// Sentinel value: any of Inn, Kpp, Ogrn or Snils set to exactly this string is replaced by
        /// a generated number instead of being used as given.
        /// </summary>
        internal static string Random = "random";

        /// <summary>
        /// The name and role maps start empty rather than null, so lookups by employee number never
        /// need a null check.
        /// </summary>
        public Params()
        {
            CertificatesCount = 1;
            GivenNames = new Dictionary<int, string>();
            Surnames = new Dictionary<int, string>();
            Roles = new Dictionary<int, PurchaserRolePreset>();
        }

        /// <summary>
        /// Название организации (Например OOO Test)
        /// </summary>
        public string CommonName { get; set; }

        public PurchaserType OrgType { get; set; }

        public string Inn { get; set; }

        public string Kpp { get; set; }

        public string Ogrn { get; set; }

        public string Snils { get; set; }

        public int CertificatesCount { get; set; }

        /// <summary>
        /// Keys are 1-based employee numbers; entries with keys above CertificatesCount are
        /// ignored.
        /// </summary>
        public Dictionary<int, string> GivenNames { get; set; }

        public Dictionary<int, string> Surnames { get; set; }

        public Dictionary<int, PurchaserRolePreset> Roles { get; set; }
        
        public bool ShowHelp { get; set; }
    }

    /// <summary>
    /// Zero is not a member, so an OrgType left unset stays 0, and that is how validation detects
    /// it.
    /// </summary>
    internal enum PurchaserType
    {
        Ip = 1,
        Jp = 2,
        Php = 3
    }

    internal enum PurchaserRolePreset
    {
        //Все роли - задается по умолчанию
        FullRts = 1,

        //Все роли кроме "Право подписи контракта" для члена ЕИС.
        FullRtsWithoutSignature = 2,

        //Все роли кроме "Администратор организации"
        FullRtsWithoutAdmin = 3,

        //Все роли кроме "Уполномочен подавать заявки"
        FullRtsWithoutAuthorized = 4,
    }
}
