using System;
using System.Globalization;
using MITEVEX.Lang.Core;

namespace MITEVEX.Lang
{
    /// <summary>
    /// Utility class that gathers all the methods to convert number types. 
    /// It also preserves decimal precision if present.
    /// </summary>
    public static class NumUtils
    {
        /// <summary>
        /// Returns a culturized number string.
        /// </summary>
        /// <param name="f">The number to be converted from.</param>
        /// <param name="decimalPlaces">The expected number of decimals.</param>
        /// <param name="isoCodeComplete">Language ISO code.</param>
        public static string Stored(this float f, int decimalPlaces, string isoCodeComplete)
        {
            // The cast throws OverflowException for NaN, infinity or values outside decimal's
            // range, and keeps only about seven significant digits of the float.
            return Stored((decimal)f, decimalPlaces, isoCodeComplete);
        }

        /// <summary>
        /// Returns a culturized number string.
        /// </summary>
        /// <param name="d">The number to be converted from.</param>
        /// <param name="decimalPlaces">The expected number of decimals.</param>
        /// <param name="isoCodeComplete">Language ISO code.</param>
        public static string Stored(this decimal d, int decimalPlaces, string isoCodeComplete)
        {
			// Negative counts are clamped so the format specifier stays valid, e.g. -1 becomes
			// "F0".
			if (decimalPlaces < 0) decimalPlaces = 0;

            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    break;
                }
            }

			// Fixed-point with the language's decimal separator and no group separators: 3.146m
			// with 2 places in "it-IT" gives "3,15".
			return d.ToString(SPEC+ decimalPlaces.ToString(), ic);
		}

        /// <summary>
        /// Returns the decimal value from a culturized string representation.
        /// </summary>
        /// <param name="culturizedDecimalString">The culturized decimal string representation.</param>
        /// <param name="isoCodeComplete">Language ISO code.</param>
        /// <param name="decimalValue">The out decimal value.</param>
        /// <param name="decimalPlaces">The number of decimals found.</param>
        public static bool ToDecimal(string culturizedDecimalString, string isoCodeComplete, out decimal decimalValue, out int decimalPlaces)
        {
            try
            {
                System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
                foreach (Language l in LanguageManager.Instance.Languages)
                {
                    if (l.ISOCodeComplete == isoCodeComplete)
                    {
                        ic = l.Culture;
                        break;
                    }
                }

                // NumberStyles.Any also accepts group separators, a currency symbol, parentheses
                // and exponents.
                if (decimal.TryParse(culturizedDecimalString, NumberStyles.Any, ic, out decimalValue))
                {
                    // Counts every character after the first decimal separator. "12,50" in "it-IT"
                    // gives 2, but trailing spaces or symbols are counted too.
                    int decIndx = culturizedDecimalString.IndexOf(ic.NumberFormat.NumberDecimalSeparator);

                    if (decIndx >= 0)
                        decimalPlaces = (culturizedDecimalString.Length - decIndx - 1);
                    else
                        decimalPlaces = 0;
                    return true;
                }
            }
            catch
            { }

            // Every failure, including an exception from the language lookup, reports 0 and 0
            // places.
            decimalValue = 0M;
            decimalPlaces = 0;
            return false;
        }

        /// <summary>
        /// The float / decimal default string specification.
        /// </summary>
        private static string SPEC = "F";
    }
}
