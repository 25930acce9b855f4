using System;
using System.Collections.Generic;
using System.Globalization;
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

    [Collection("LanguageManager")]
    public class LanguageTests : IDisposable
    {
        private static void Init(string isoCode)
        {
            LanguageManager.Instance.Init(isoCode, new List<Language> { new Language(e_Languages.English), new Language(e_Languages.Italiano) });
        }

        /// <summary>Leaves English, as a new process has, for the tests that start the app after these.</summary>
        public void Dispose() => Init("en-US");

        [Fact]
        public void Translation_IsTakenFromTheCurrentLanguage()
        {
            Init("it-IT");
            Assert.Equal("Descrizione", LanguageManager.Instance[102]);
            Assert.Equal("Example Company S.p.A.", LanguageManager.Instance[3000]);
        }

        [Fact]
        public void MissingTranslation_FallsBackToEnglish()
        {
            Init("it-IT");
            Assert.Equal("OK", LanguageManager.Instance[4217]);
            Assert.Equal("OK", LanguageManager.Instance.gen_ok);
        }

        [Fact]
        public void UnknownId_GivesIdNotFound()
        {
            Init("en-US");
            Assert.Equal("ID NOT FOUND: 9999", LanguageManager.Instance[9999]);
            Assert.Equal("ID NOT FOUND: 0007", LanguageManager.Instance[id: 7]);
        }

        [Fact]
        public void EveryLanguage_LoadsItsTableAndFlag()
        {
            foreach (e_Languages id in Enum.GetValues(typeof(e_Languages)))
                if (id != e_Languages.None)
                    Assert.NotNull(new Language(id).Flag);
        }

        [Fact]
        public void DateString_IsMonthFirstOnlyInEnglish()
        {
            Init("en-US");
            CultureInfo saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                DateTime march5 = new DateTime(2024, 3, 5);
                Assert.Equal("03/05/2024", march5.ToDateString("en-US"));
                Assert.Equal("05/03/2024", march5.ToDateString("it-IT"));
                Assert.Equal("03/05/2024", march5.ToDateString("xx-XX"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void Temperature_SplitsIntoIntegerAndDecimalWithTheLanguageSeparator()
        {
            Init("it-IT");
            string separator = LanguageManager.Instance.DecimalSeparator;
            Assert.Equal(",", separator);
            Assert.Equal("21", MITEVEX.Utility.Core.Utility.ValueIntegerify(215, 10));
            Assert.Equal(",5", MITEVEX.Utility.Core.Utility.ValueDecimalfy(215, separator, 10));
            Assert.Equal("-1", MITEVEX.Utility.Core.Utility.ValueIntegerify(-15, 10));
            Assert.Equal(",5", MITEVEX.Utility.Core.Utility.ValueDecimalfy(-15, separator, 10));
        }
    }
}
