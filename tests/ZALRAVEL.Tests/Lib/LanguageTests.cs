/*
 * Checks LanguageManager, which these tests Init with English and Italian, through lookups by
 * numeric id and temperature text built with the language's decimal separator. Dispose puts
 * English back after each test.
 */
using System;
using System.Collections.Generic;
using MITEVEX.Lang;
using MITEVEX.Lang.Core;
using Xunit;

namespace ZALRAVEL.Tests.Lib
{
    /// <summary>
    /// LanguageManager is a process-wide singleton: tests that Init it share this collection.
    /// </summary>
    [CollectionDefinition("LanguageManager")]
    public class LanguageManagerCollection { }

    /// <summary>
    /// The shared collection keeps these tests from running in parallel with others that use the
    /// singleton.
    /// </summary>
    [Collection("LanguageManager")]
    public class LanguageTests : IDisposable
    {
        /// <summary>
        /// The current language is selected by ISO code from the two supplied languages.
        /// </summary>
        private static void Init(string isoCode)
        {
            LanguageManager.Instance.Init(isoCode, new List<Language> { new Language(e_Languages.English), new Language(e_Languages.Italiano) });
        }

        /// <summary>Leaves English, as a new process has, for the tests that start the app after these.</summary>
        public void Dispose() => Init("en-US");

        [Fact]
        public void Translation_ComesFromTheCurrentLanguage_ThenEnglish_ThenANotFoundMarker()
        {
            Init("it-IT");
            Assert.Equal("Descrizione", LanguageManager.Instance[102]);
            Assert.Equal("OK", LanguageManager.Instance[4217]);
            // An unknown id yields a marker with the id padded to four digits, so 7 becomes 0007.
            Assert.Equal("ID NOT FOUND: 0007", LanguageManager.Instance[7]);
        }

        [Fact]
        public void Temperature_SplitsIntoIntegerAndDecimalWithTheLanguageSeparator()
        {
            Init("it-IT");
            string separator = LanguageManager.Instance.DecimalSeparator;
            // 215 tenths is 21.5: the integer part "21", and the decimal part with the Italian
            // separator ",5".
            Assert.Equal("21", MITEVEX.Utility.Core.Utility.ValueIntegerify(215, 10));
            Assert.Equal(",5", MITEVEX.Utility.Core.Utility.ValueDecimalfy(215, separator, 10));
            // -15 tenths is -1.5: the sign stays with the integer part "-1", and the decimal part
            // is ",5".
            Assert.Equal("-1", MITEVEX.Utility.Core.Utility.ValueIntegerify(-15, 10));
            Assert.Equal(",5", MITEVEX.Utility.Core.Utility.ValueDecimalfy(-15, separator, 10));
        }
    }
}
