/*
 * Provides a process-wide language service for translations, display settings, time zones and
 * country names. Init must run first: it stores the available Language objects, picks the current
 * language by its two-letter ISO code and picks English as the fallback. The indexer and the named
 * text properties pad a numeric ID and go through GetTranslation, which tries the current language
 * and then the fallback. Country names are read once from a resource string into two dictionaries
 * that States and StateName share.
 */
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Lang.Res;
using System;
using System.Globalization;

namespace MITEVEX.Lang.Core
{
    public enum e_Languages
    {
        None = 0,

        Brasileiro = 1,
        Català = 2 ,
        Deutsch = 5,
        English = 6,
        Español = 7,
        Français = 8,
        Galego = 9,
        Italiano = 10,
        Nederlands = 11,
        Polski = 13,
        Русский = 15,
        Čeština = 18,
        Hrvatski = 19,
        Slovenský = 20,
        Hebrew = 21,
        Hungarian = 22,
        Greek = 23,

    }

    public class LanguageManager
    {
        #region <SINGLETON>

        /// <summary>
        /// Set by Init when a language's short ISO code matches the requested one; null if none
        /// matched, in which case the properties below use _LangFallback.
        /// </summary>
        private Language _CurrLang = null;
        private Language _LangFallback = null;
        /// <summary>
        /// Created lazily by Instance on first access, with no locking.
        /// </summary>
        private static LanguageManager instance = null;
        private List<Language> _Langs = null;
        public static readonly e_Languages DEFAULT_LANGUAGE_ID = e_Languages.English;
        private LanguageManager() {}

        public static LanguageManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LanguageManager();
                }
                return instance;
            }
        }
        #endregion

        #region <PARAMS>
        #endregion

        #region <INIT>
        public static string ApplicationPath;
        /// <summary>
        /// Takes the first two characters of the culture code, so "it-IT" becomes "it"; null or
        /// short codes are used as given. If several languages share that code or the default ID,
        /// the last one in the list wins.
        /// </summary>
        public void Init(string isoCodeComplete, List<Language> availableLangs, string appPath="")
        {
            string isoCodeShort = isoCodeComplete?.Length>2 ? isoCodeComplete.Remove(2) : isoCodeComplete;
            ApplicationPath = appPath;
            // A new list is built, so adding to or removing from the caller's list afterwards does
            // not change the loaded languages.
            _Langs = new List<Language>();
            
            foreach (Language sl in availableLangs)
            {
                _Langs.Add(sl);
                
                // Popola i parametri del language corrente.
                if (sl.ISOCodeShort == isoCodeShort) _CurrLang = sl;
                if (sl.ID == DEFAULT_LANGUAGE_ID) _LangFallback = sl;
            }
        }
        
        /// <summary>
        /// Elenca le lingue caricate al momento.
        /// </summary>
        public List<Language> Languages
        {
            get
            {
                return _Langs;
            }
        }
        #endregion

        #region <PROPERTIES>


        // Translations
        public string this[int id, bool split = false]
        {
            get
            {
                if (!split) return this.GetTranslation(id.ToString().PadLeft(4, '0'));
                else return this.GetTranslation(id.ToString().PadLeft(4, '0')).Replace("\\n", Environment.NewLine);
            }
        }
        
        // Named texts of the device settings pages.
        public string gen_ok => this[4217];
        public string gen_warning => this[4228];
        public string gen_cancel => this[4252];
        public string gen_apiIntError => this[4004];
        public string gen_typeCorrectMail => this[4002];
        public string gen_errShareDevWithYou => this[4152];
        public string gen_wantToShareDev => this[4145];
        public string gen_thisDevice => this[4283];
        public string gen_userNotRegistered => this[4148];
        public string gen_devAlrSharedWith => this[4151];
        public string gen_devSharedWithUser => this[4149];
        public string gen_shareVia => this[4142];
        public string gen_shareMail => this[4144];
        public string gen_shareEmail => this[4143];
        public string gen_devMac => this[4127];
        public string gen_deviceSettings => this[4211];
        public string gen_resetConf => this[4176];
        public string gen_remove => this[4087];
        public string gen_timezoneTitle => this[4071];
        public string gen_functioning => this[4275];
        public string gen_selectMode => this[4276];
        public string gen_temperatureUnit => this[4277];
        public string gen_timeFormat => this[4278];
        public string gen_firstDayOfWeek => this[4279];
        public string gen_language => this[4280];
        public string gen_cpuRev => this[4281];
        public string gen_wiFiRev => this[4282];
        public string dev_alertFactoryReset => this[4177];
        public string dev_alertRemoved => this[4137];
        public string dev_wantToDissociateDev => this[4089];

        /// <summary>
        /// These properties read _LangFallback whenever no current language matched, so they need
        /// Init to have found the English entry in that case.
        /// </summary>
        public CultureInfo Culture { get => _CurrLang != null ? _CurrLang.Culture : _LangFallback.Culture; }
        /// <summary>
        /// Unlike the properties around it, ID and Flag do not fall back and return null when no
        /// current language matched.
        /// </summary>
        public e_Languages? ID { get => _CurrLang?.ID; }
        public byte[] Flag { get => _CurrLang?.Flag; }
        public string ISOCodeShort { get => _CurrLang != null ? _CurrLang.ISOCodeShort : _LangFallback.ISOCodeShort; }
        public string DecimalSeparator { get => _CurrLang != null ? _CurrLang.Culture.NumberFormat.NumberDecimalSeparator : _LangFallback.Culture.NumberFormat.NumberDecimalSeparator; }
        public DayOfWeek FirstDayOfWeek { get => _CurrLang != null ? _CurrLang.Culture.DateTimeFormat.FirstDayOfWeek : _LangFallback.Culture.DateTimeFormat.FirstDayOfWeek; }
        #endregion

        #region <METHODS>

        /// <summary>
        /// Ritorna la stringa di traduzione del language corrente. In caso di problemi torna stringa generica e non interrompe.
        /// </summary>
        /// <param name="idS"></param>
        /// <returns></returns>
        public string GetTranslation(string idS)
        {
            int id;            
            if (int.TryParse(idS, out id))
            {
                if (this._CurrLang != null && this._CurrLang.Contains(id)) return this._CurrLang.GetTranslation(id);
                if (this._LangFallback?.Contains(id) ?? false) return this._LangFallback.GetTranslation(id);
            }
            return "ID NOT FOUND: " + idS;
        }

        /// <summary>
        /// Ritorna la stringa di traduzione del language corrente. In caso di problemi torna stringa generica e non interrompe.
        /// </summary>
        /// <param name="idS"></param>
        /// <returns></returns>
        public string GetTranslation(string idS, e_Languages language, e_Languages langDefault = e_Languages.Italiano)
        {
            int id;
            if (int.TryParse(idS, out id))
            {
                Language l = this.Languages?.Where(x => x.ID == language)?.FirstOrDefault();
                if (l != null && l.Contains(id)) return l.GetTranslation(id);
                l = this.Languages?.Where(x => x.ID == langDefault)?.FirstOrDefault();
                if (l != null && l.Contains(id)) return l.GetTranslation(id);
            }
            return "ID NOT FOUND: " + idS;
        }

        /// <summary>
        /// Same four-digit padding as the indexer, so code 7 is looked up as "0007".
        /// </summary>
        public string GetTranslation(int code, e_Languages language, e_Languages langDefault = e_Languages.Italiano) => this.GetTranslation(code.ToString().PadLeft(4, '0'), language, langDefault);
        
        /// <summary>
        /// Elenca gli ID Fuso orario 
        /// </summary>
        /// <returns></returns>
        public List<string> Timezones(List<string> contains)
        {
            List<string> zones = new List<string>();

            foreach(TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones()) 
            {
                if(contains == null || contains.Contains(info.Id)) zones.Add(info.Id);
            }         
            return zones;
        }

        /// <summary>
        /// Ritorna il Time Zone dell'area geografica corrente.
        /// </summary>
        /// <returns></returns>
        public string TimezoneLocal
        {
            get
            {
                return TimeZoneInfo.Local.Id;
            }
        }
        
        /// <summary>
        /// Return the list of States with associated ISO codes. 
        /// </summary>
        /// <param name="contains">List of Country ISO to populate, null if you need all.</param>
        /// <returns></returns>
        public Dictionary<string, ushort> States(List<string> contains)
        {
            if (_HashISO == null)
            {
                this.PopulateISOStateCodes(contains);
            }
            return _HashISO;
        }
        
        /// <summary>
        /// Restituisce il nome dello stato associato al codice isoCode.
        /// </summary>
        /// <param name="isoCode">Codice ISO dello stato</param>
        /// <returns></returns>
        public string StateName(ushort isoCode, List<string> contains)
        {
            if (_HashISO == null)
            {
                this.PopulateISOStateCodes(contains);
            }
            try
            {
                return _HashISOFromCode[isoCode];
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Ritorna il nome dello stato dell'area geografica corrente.
        /// </summary>
        /// <returns></returns>
        public string StateLocal
        {
            get
            {
                // Uses the display name of the machine's current region, independent of the loaded
                // language.
                return System.Globalization.RegionInfo.CurrentRegion.DisplayName;
            }
        }

        private Dictionary<string, ushort> _HashISO;
        private Dictionary<ushort, string> _HashISOFromCode;
        /// <summary>
        /// Each non-empty line of the resource text must be "two-letter code;number". Splitting on
        /// both newline characters leaves empty pieces between CR and LF, and RemoveEmptyEntries
        /// drops them. Lines with any other field count are skipped.
        /// </summary>
        private void PopulateISOStateCodes(List<string> contains)
        {
            _HashISO = new Dictionary<string, ushort>();
            _HashISOFromCode = new Dictionary<ushort, string>();

            string[] listCountryCodes = TranslRes.ResourceManager.GetString("ISO3361_1", TranslRes.Culture).Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string state in listCountryCodes)
                if (state.Split(';').Length == 2)
                {
                    // Any failure drops only that line: an unknown region code, a number that does
                    // not fit a ushort, or a duplicate key. If a display name repeats, the first
                    // Add throws and the line is missing from both maps. If only the number
                    // repeats, the name is in _HashISO but not in _HashISOFromCode.
                    try
                    {
                        if (contains == null || contains.Contains(state.Split(';')[0]))
                        {
                            RegionInfo country = new RegionInfo(state.Split(';')[0]); // Create RegionInfo using 2-digit Country ISO code
                            // Keys are display names from RegionInfo, whose language comes from
                            // the process UI culture, not from the language chosen in Init.
                            _HashISO.Add(country.DisplayName, ushort.Parse(state.Split(';')[1]));
                            _HashISOFromCode.Add(ushort.Parse(state.Split(';')[1]), country.DisplayName);
                        }
                    }
                    catch { }
                }
        }
        #endregion
    }
}
