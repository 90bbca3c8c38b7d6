/*
 * Turns command-line options into one or more certificate requests for a single organization. Main
 * runs the steps in order: ParseArgs fills a Params through the OptionSet from GetOptions,
 * ValidateParams checks it, and GenerateCertificates writes it into one shared CertificateParams
 * object. That object is reused for every certificate, so per-certificate fields are overwritten
 * on each pass. Exit code 0 means success or help was shown, and 1 means any parse, validation or
 * generation error.
 */
using System;
using System.Collections.Generic;
using NDesk.Options;

namespace CertificateGeneratorConsole
{
    using CertificateGeneratorCore;

    class Program
    {
        /// <summary>
        /// Главная процедура.
        /// </summary>
        /// <param name="args">Параметры командной строки.</param>
        /// <returns>Код возврата для вызвавшей процедуры.</returns>
        static int Main(string[] args)
        {
            // A null result means parsing already printed its error, so Main only needs to return
            // the code.
            var @params = ParseArgs(args);

            if (@params == null) return 1;

            if (@params.ShowHelp)
            {
                Console.WriteLine("Справка:");
                // The help text is built from a fresh Params because option descriptions do not
                // depend on which object the handlers would fill.
                GetOptions(new Params()).WriteOptionDescriptions(Console.Out);
                return 0;
            }

            string message;
            if (ValidateParams(out message, @params) == false)
            {
                Console.WriteLine("Ошибка при валидации вводимых параметров: {0}.", message);
                return 1;
            }

            try
            {
                GenerateCertificates(@params);
            }
            catch (Exception e)
            {
                // The inner exception message is printed too, when there is one, so wrapped errors
                // from the core library stay visible.
                Console.WriteLine("Произошла ошибка:\n{0}\n{1}", e.Message, e.InnerException != null ? e.InnerException.Message : "");
                return 1;
            }
            
            return 0;
        }

        private static void GenerateCertificates(Params @params)
        {
            // Organization-level fields are set once here. Email, names and role flags are then
            // overwritten on this same object for each certificate.
            var certificateParams = new CertificateParams();

            //Тут задаются дефолтные Роли
            certificateParams.Organization = @params.CommonName;

            certificateParams.IsUseOnFederalTrading = true;
            certificateParams.IsNewFormat = true;
            certificateParams.IsTradeMember = true;
            certificateParams.IsParticipantOfPlacementOfOrder = true;
            certificateParams.IsIpPerson = @params.OrgType == PurchaserType.Ip;
            certificateParams.IsJuridicalPerson = @params.OrgType == PurchaserType.Jp;

            // The literal "random" asks the core library to generate a value. For INN, the
            // juridical-person flag tells it which kind of number to generate.
            certificateParams.Inn = @params.Inn == Params.Random ? certificateParams.GenerateInn(certificateParams.IsJuridicalPerson) : @params.Inn;

            // KPP is assigned only for Jp and OGRN only for Jp or Ip. For Php, neither is set
            // here, even though ValidateParams still requires both options.
            if (@params.OrgType == PurchaserType.Jp) certificateParams.Kpp = @params.Kpp == Params.Random ? certificateParams.GenerateKpp(isKppCenter: true) : @params.Kpp;

            if (@params.OrgType == PurchaserType.Jp || @params.OrgType == PurchaserType.Ip)
                certificateParams.Ogrn = @params.Ogrn == Params.Random ? certificateParams.GenerateOgrn(certificateParams.IsIpPerson) : @params.Ogrn;

            certificateParams.Snils = @params.Snils == Params.Random ? certificateParams.GenerateSnils() : @params.Snils;

            //Указанные фамилии и имена распределяются в порядке, указанном в аргументах
            for (var i = 1; i <= @params.CertificatesCount; i++)
            {
                //Под каждый сертификат случайным образом генерируем E-Mail
                certificateParams.Email = certificateParams.GenerateEmail();

                // Indexing cannot fail here, because ValidateParams has already checked that every
                // key from 1 to CertificatesCount exists in Surnames.
                certificateParams.Surname = @params.Surnames[i];
                certificateParams.GivenName = @params.GivenNames.ContainsKey(i) ? @params.GivenNames[i] : "Имя Отчество";
                // A missing role entry becomes null, which ProcessRoles treats the same as
                // FullRts.
                PurchaserRolePreset? foundRolePreset = @params.Roles.ContainsKey(i) ? @params.Roles[i] : null;
                
                ProcessRoles(certificateParams, foundRolePreset);

                string message;
                if (certificateParams.ValidateParams(out message))
                {
                    CertificateRequestHelper.CreateRSACertificate(certificateParams);
                }
                else
                {
                    // Throwing stops the loop. Certificates created in earlier passes remain, and
                    // Main reports the error with exit code 1.
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Each matching branch sets all three flags, so values left from the previous certificate
        /// on the shared object are always replaced. A preset outside the four named ones can come
        /// from a numeric string via Enum.Parse. It matches no branch and leaves the flags as they
        /// were.
        /// </summary>
        private static void ProcessRoles(CertificateParams certificateParams, PurchaserRolePreset? rolePreset)
        {
            if (rolePreset == null || (rolePreset == PurchaserRolePreset.FullRts))
            {
                certificateParams.IsAuthorizedExpert = true;
                certificateParams.IsAdministratorOfOrganization = true;
                certificateParams.IsExpertWithContractRightToSign = true;
            }

            if (rolePreset == PurchaserRolePreset.FullRtsWithoutAdmin)
            {
                certificateParams.IsAuthorizedExpert = true;
                certificateParams.IsAdministratorOfOrganization = false;
                certificateParams.IsExpertWithContractRightToSign = true;
            }

            if (rolePreset == PurchaserRolePreset.FullRtsWithoutAuthorized)
            {
                certificateParams.IsAuthorizedExpert = false;
                certificateParams.IsAdministratorOfOrganization = true;
                certificateParams.IsExpertWithContractRightToSign = true;
            }

            if (rolePreset == PurchaserRolePreset.FullRtsWithoutSignature)
            {
                certificateParams.IsAuthorizedExpert = true;
                certificateParams.IsAdministratorOfOrganization = true;
                certificateParams.IsExpertWithContractRightToSign = false;
            }
        }

        /// <summary>
        /// Формирование сущности параметров приложения из опций командной строки.
        /// </summary>
        /// <param name="args">Опции командной строки.</param>
        /// <returns>Сущность параметров приложения.</returns>
        private static Params ParseArgs(IEnumerable<string> args)
        {
            var @params = new Params();
            var options = GetOptions(@params);

            try
            {
                // Arguments matching no option are returned by Parse and ignored here. Exceptions
                // thrown inside option handlers also land in this catch, including bad numbers,
                // unknown enum names, duplicate keys and missing ":" parts.
                options.Parse(args);
            }
            catch (Exception e)
            {
                Console.Write("Ошибка: ");
                Console.WriteLine(e.Message);
                Console.WriteLine("/? - для получения справки");
                
                return null;
            }

            return @params;
        }

        private static bool ValidateParams(out string message, Params @params)
        {
            // All problems are collected first, so a single run reports every missing option,
            // joined with "; ".
            message = string.Empty;
            var errors = new List<string>();
            if (string.IsNullOrEmpty(@params.CommonName)) errors.Add("Не указано наименование организации");
            if (string.IsNullOrEmpty(@params.Inn)) errors.Add("Не указан ИНН организации (или random)");
            if (string.IsNullOrEmpty(@params.Kpp)) errors.Add("Не указан КПП организации (или random)");
            if (string.IsNullOrEmpty(@params.Ogrn)) errors.Add("Не указан ОГРН организации (или random)");
            if (string.IsNullOrEmpty(@params.Snils)) errors.Add("Не указан СНИЛС (или random)");
            // Zero is the enum default, which means the type option was never given, since
            // PurchaserType defines no zero member.
            if (@params.OrgType == 0) errors.Add("Не указан тип организации");

            // With CertificatesCount of 0 or less, this loop and the generation loop both do
            // nothing, so no surname is required.
            for (var i = 1; i <= @params.CertificatesCount; i++)
            {
                if (!@params.Surnames.ContainsKey(i)) errors.Add(String.Format("Не указана фамилия сотрудника с порядковым номером {0}", i));
            }

            if (errors.Count > 0)
            {
                message = String.Join("; ", errors);
                return false;
            }

            return true;
        }

        private static OptionSet GetOptions(Params @params)
        {
            var options = new OptionSet();
            options.Add("cn=", "Наименование организации.", p => @params.CommonName = p);
            // Enum.Parse is case-sensitive and also accepts numeric strings, so "3" maps to Php; a
            // bad name throws, and ParseArgs reports it as an option error.
            options.Add("type=", "Тип организации (Ip, Jp, Php).", p => @params.OrgType = (PurchaserType)Enum.Parse(typeof(PurchaserType), p));
            options.Add("inn=", "ИНН организации.", p => @params.Inn = p);
            options.Add("kpp=", "КПП организации.", p => @params.Kpp = p);
            options.Add("ogrn=", "ОГРН организации.", p => @params.Ogrn = p);
            options.Add("snils=", "СНИЛС.", p => @params.Snils = p);
            // A non-number throws FormatException, which ParseArgs reports as an option error.
            options.Add("n=", "Количество сертификатов.", p => @params.CertificatesCount = p == null ? 1 : int.Parse(p));
            options.Add("gn=", "Имена пользователей).", p => ParseDictionary(p, @params.GivenNames));
            options.Add("sn=", "Фамилии пользователей).", p => ParseDictionary(p, @params.Surnames));
            // Expects "index:Preset" pairs separated by commas, e.g.
            // "1:FullRtsWithoutAdmin,2:FullRts" yields {1: FullRtsWithoutAdmin, 2: FullRts}. A
            // repeated index makes Dictionary.Add throw.
            options.Add("r|roles=", "Роли пользователей (FullRts, FullRtsWithoutSignature, FullRtsWithoutAdmin, FullRtsWithoutAuthorized).", p =>
            {
                if (p == null) return;
                var rolePresets = p.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var preset in rolePresets)
                {
                    var parts = preset.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    @params.Roles.Add(int.Parse(parts[0]), (PurchaserRolePreset)Enum.Parse(typeof(PurchaserRolePreset), parts[1]));
                }
            });
            // The flag handler receives a non-null value when the switch is present. Any of the
            // three aliases turns help on.
            options.Add("?|h|help", "Помощь", p => @params.ShowHelp = (p != null));

            return options;
        }

        /// <summary>
        /// Parses "index:value" pairs into the given dictionary, e.g. "1:Ivanov,2:Petrov" gives {1:
        /// "Ivanov", 2: "Petrov"}. Indexes are 1-based, matching the generation loop.
        /// </summary>
        private static void ParseDictionary(string source, Dictionary<int, string> dictionary)
        {
            if (source == null) return;
            var elements = source.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var element in elements)
            {
                // RemoveEmptyEntries makes "1:" produce a single part, so parts[1] throws. In
                // "1:a:b", only "a" is kept.
                var parts = element.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                // A duplicate index throws from Dictionary.Add instead of overwriting. ParseArgs
                // then reports it as an option error.
                dictionary.Add(int.Parse(parts[0]), parts[1]);
            }
        }
    }
}
