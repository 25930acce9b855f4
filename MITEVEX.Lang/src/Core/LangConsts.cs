using System.Collections.Generic;

namespace MITEVEX.Lang.Core
{
    /// <summary>
    /// Fixed contact and privacy constants, plus properties that read texts by number from
    /// LanguageManager on every access. Each HshCustomTranslations entry is added to every
    /// Language's table when it is built. Its keys must therefore not appear in any text resource,
    /// or that Add throws.
    /// </summary>
    public class LangConsts
    {
        /// <summary>
        /// Input string check for valid email address format
        /// </summary>
        public const string EMAIL_REGEX = @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$";

        /// <summary>
        /// GDPR URL
        /// </summary>
        public const string URL_PRIVACY_GDPR = "https://www.company.example/privacy-policy";

        /// <summary>
        /// Privacy policy URL
        /// </summary>
        public const string URL_PRIVACY_POLICY = "https://www.company.example/privacy-policy";

        /// <summary>
        /// Email for privacy, GDPR
        /// </summary>
        public const string EMAIL_PRIVACY = "privacy@company.example";

        /// <summary>
        /// Customer care email
        /// </summary>
        public const string EMAIL_CUSTOMER_CARE = "customer.care@company.example";

        

        /// <summary>
        /// Default value for empty strings
        /// </summary>
        public static readonly string DEFAULT_VALUE = "---";

        /// <summary>
        /// Default value for empty strings
        /// </summary>
        public static readonly string DEFAULT_VALUE_SMALL = "--";

        /// <summary>
        /// Default value for not available
        /// </summary>
        public static readonly string NA_VALUE = "N/A";

        /// <summary>
        /// Burner
        /// </summary>
        public static string Burner => LanguageManager.Instance[263, false];

        /// <summary>
        /// Burner address
        /// </summary>
        public static string BurnerAddress => LanguageManager.Instance[270, false];

        /// <summary>
        /// Burner phone
        /// </summary>
        public static string BurnerPhone => LanguageManager.Instance[271, false];

        /// <summary>
        /// Name
        /// </summary>
        public static string Name => LanguageManager.Instance[535, false];

        /// <summary>
        /// Name Mobile
        /// </summary>
        public static string NameMobile => LanguageManager.Instance[535, false];

        /// <summary>
        /// Surname
        /// </summary>
        public static string Surname => LanguageManager.Instance[3133, false];

        /// <summary>
        /// Surname Mobile
        /// </summary>
        public static string SurnameMobile => LanguageManager.Instance[3133, false];

        /// <summary>
        /// Custom company translations
        /// </summary>
        public static readonly Dictionary<int, string> HshCustomTranslations = new Dictionary<int, string>()
        {
            { 3000, "Example Company S.p.A." },
            { 3001, "Via Esempio, 1" },
            { 3002, "00000 Sample Town - Italy" },
            { 3003, "Tel: +00.0000.0000" },
            { 3004, "www.company.example" },
        };

        /// <summary>
        /// Company address translation
        /// </summary>
        public static string CompanyAddress(int index, byte? dealerEnum)
        {
            // Throws KeyNotFoundException for any index other than 3000 to 3004.
            return HshCustomTranslations[index];
        }
    }
}
