/*
 * Resolves XAML text keys to translations through LanguageManager, and rewrites the translations
 * of a few fixed ids with ToDealer. Any id not matched, and any case that throws, returns the
 * translation unchanged.
 */
using System;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml; 

namespace ZALRAVEL.Resources
{
    [ContentProperty("Text")]
    class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // Keys are left-padded with zeros to four characters, so "12" looks up "0012". Longer
            // keys pass through unchanged.
            return LanguageManager.Instance.GetTranslation(Text.PadLeft(4, '0'));
        }

        public static string ToDealer(int id, string translation)
        {
            try
            {
                switch (id)
                {
                    case 4161:
                        // This keeps the text up to and including the first '9'. Without a '9',
                        // IndexOf gives -1 and res starts empty.
                        var res = translation.Substring(0, translation.IndexOf('9') + 1);                        
                        // This appends everything after the first "11". For "a9b11c", res becomes
                        // "a9c".
                        var ind = translation.IndexOf("11") + 2;
                        if (ind < translation.Length)
                            res += translation.Substring(ind);
                        return res;
                    case 4265: 
                    case 4266:
                        return translation.Replace("Vendorline", "Partnerco");
                }
            }
            catch (Exception e)
            {
                // Exceptions, such as a null translation for id 4161, are logged here and fall
                // through to the return below.
                Logger.E(e, "TranslateExtension to dealer error");
            }

            return translation;
        }
    }

    /// <summary>
    /// Extension form of TranslateExtension.ToDealer, as in 4161.ToDealer(text).
    /// </summary>
    static class TranslateExtensions
    {
        public static string ToDealer(this int id, string translation) => TranslateExtension.ToDealer(id, translation);
    }
}
