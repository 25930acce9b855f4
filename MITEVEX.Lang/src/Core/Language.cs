/*
 * Builds one language's translation table from a text resource and pairs it with a culture,
 * display name, icon path and flag image. The constructor picks a fixed set of arguments for each
 * enum value and passes them to Init. Init parses "ID text" lines, then appends
 * LangConsts.HshCustomTranslations. Callers look text up through Contains and GetTranslation,
 * while the culture is exposed internally so the formatting helpers can use it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MITEVEX.Lang.Core
{
    public class Language
    {
        #region Private
        private Dictionary<int, string> _HshTranslations;
        private CultureInfo _Culture;
        #endregion

        #region Public
        public e_Languages ID { get; private set; }

        public string Description { get; private set; }

        public string Image { get; private set; }

        /// <summary>
        /// DateTimeUtils and NumUtils format with this culture once a Language matches the
        /// requested code.
        /// </summary>
        internal CultureInfo Culture => _Culture;

        /// <summary>
        /// Full culture name such as "pt-BR"; this is the string the formatting helpers compare
        /// against, using exact case-sensitive equality.
        /// </summary>
        public string ISOCodeComplete => _Culture.Name;

        /// <summary>
        /// Language part only, e.g. "pt" for "pt-BR".
        /// </summary>
        public string ISOCodeShort => _Culture.TwoLetterISOLanguageName;

        public byte[] Flag { get; private set; }
        #endregion

        #region Helper
        /// <summary>
        /// Called only from the constructor; rsx names the resource text, icon is both the image
        /// file name and, without extension, the resource key of the flag bytes.
        /// </summary>
        private void Init(string rsx, e_Languages id, string name, string icon, string isocode)
        {
            ID = id;
            Description = name;
            Image = LanguageManager.ApplicationPath + @"\Images\" + icon;
            // The culture codes come from the constructor's fixed table, so each one is a name
            // that CultureInfo resolves.
            _Culture = new CultureInfo(isocode);
             _HshTranslations = new Dictionary<int, string>();

            // Splitting on every character of the platform newline with RemoveEmptyEntries yields
            // one entry per non-blank line and drops empty lines.
            string[] arrTranslations = Res.TranslRes.ResourceManager.GetString(rsx, Res.TranslRes.Culture).Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            _HshTranslations.Clear();

            foreach (string s in arrTranslations)
            {
                // Lines whose trimmed text starts with "//" are comments in the resource and are
                // skipped.
                if (!s.Trim().StartsWith("//"))
                {
                    // The first space separates the numeric ID from the text. A line that begins
                    // with a space gives an empty key, fails the parse and is ignored.
                    int indx = s.IndexOf(' ');
                    string keyName = s.Substring(0, indx);

                    // Entries whose key is not an integer are skipped. Dictionary.Add throws on a
                    // repeated ID, so each ID may appear only once in a resource. Example: "12
                    // Hello world " gives key 12 and value "Hello world".
                    if (int.TryParse(keyName, out int key))
                    {
                        string val = s.Substring(indx + 1, s.Length - indx - 1).Trim();
                        _HshTranslations.Add(key, val);
                    }
                }
            }

            // Leemos la imagen del idioma
            Flag = (byte[])Res.TranslRes.ResourceManager.GetObject(Path.GetFileNameWithoutExtension(icon));

            // Custom translations, appended to base. It's assumed that the custom IDs do not conflict with the base IDs (high value)
            foreach (int key in LangConsts.HshCustomTranslations.Keys)
            {
                _HshTranslations.Add(key, LangConsts.HshCustomTranslations[key]);
            }
        }
        #endregion

        /// <summary>
        /// Each supported enum value maps to its resource name, native display name, icon file and
        /// culture code. Any value not listed throws NotImplementedException, so a new language
        /// needs a case here.
        /// </summary>
        public Language(e_Languages lang)
        {
            switch (lang)
            {
                case e_Languages.Brasileiro:
                    Init("lang_BRA", e_Languages.Brasileiro, "Português BR", "BRA.png", "pt-BR");
                    break;
                case e_Languages.Català:
                    Init("lang_CAT", e_Languages.Català, "Català", "CAT.png", "ca-ES");
                    break;
                case e_Languages.Deutsch:
                    Init("lang_GER", e_Languages.Deutsch, "Deutsch", "GER.png", "de-DE");
                    break;
                case e_Languages.English:
                    Init("lang_ENG", e_Languages.English, "English", "ENG.png", "en-US");
                    break;
                case e_Languages.Español:
                    Init("lang_ESP", e_Languages.Español, "Español", "ESP.png", "es-ES");
                    break;
                case e_Languages.Français:
                    Init("lang_FRA", e_Languages.Français, "Français", "FRA.png", "fr-FR");
                    break;
                case e_Languages.Galego:
                    Init("lang_GAL", e_Languages.Galego, "Galego", "GAL.png", "gl-ES");
                    break;
                case e_Languages.Italiano:
                    Init("lang_ITA", e_Languages.Italiano, "Italiano", "ITA.png", "it-IT");
                    break;
                case e_Languages.Nederlands:
                    Init("lang_NLD", e_Languages.Nederlands, "Nederlands", "NLD.png", "nl-NL");
                    break;
                case e_Languages.Polski:
                    Init("lang_POL", e_Languages.Polski, "Polski", "POL.png", "pl-PL");
                    break;
                case e_Languages.Русский:
                    Init("lang_RUS", e_Languages.Русский, "Русский", "RUS.png", "ru-RU");
                    break;
                case e_Languages.Čeština:
                    Init("lang_CZE", e_Languages.Čeština, "Čeština", "CZE.png", "cs-CZ");
                    break;
                case e_Languages.Hrvatski:
                    Init("lang_HRV", e_Languages.Hrvatski, "Hrvatski", "HRV.png", "hr-HR");
                    break;
                case e_Languages.Slovenský:
                    Init("lang_SVN", e_Languages.Slovenský, "Slovenský", "SVN.png", "sl-SI");
                    break;
                case e_Languages.Hebrew:
                    Init("lang_HEB", e_Languages.Hebrew, "עברית", "HEB.png", "he-IL");
                    break;
                case e_Languages.Hungarian:
                    Init("lang_HUN", e_Languages.Hungarian, "Magyar", "HUN.png", "hu-HU");
                    break;
                case e_Languages.Greek:
                    Init("lang_GRE", e_Languages.Greek, "Ελληνικά", "GRE.png", "el-GR");
                    break;
                default:
                    throw new NotImplementedException("Missing language "+lang.ToString());
            }
        }

        /// <summary>
        /// Lets callers tell a real entry from the placeholder that GetTranslation returns.
        /// </summary>
        internal bool Contains(int id)
        {
            return _HshTranslations.ContainsKey(id);
        }

        /// <summary>
        /// Never returns null. An unknown ID yields the text "ID NOT FOUND: " followed by the
        /// number, e.g. "ID NOT FOUND: 42".
        /// </summary>
        internal string GetTranslation(int id)
        {
            if (_HshTranslations.ContainsKey(id))
                return _HshTranslations[id];
            else
                return "ID NOT FOUND: " + id.ToString();
        }
    }
}
