/*
 * Extension and helper methods that format and parse dates, times and durations for a language
 * given by its full culture name. Each method scans LanguageManager.Instance.Languages for a
 * Language whose ISOCodeComplete equals the argument. When nothing matches, it keeps
 * InvariantCulture for formatting and DEFAULT_LANGUAGE_ID for the layout choice. Some methods use
 * the culture's own patterns. Others pick fixed patterns in which English gets month-first dates
 * and 12-hour times and every other language gets day-first dates and 24-hour times, with the
 * force flags taking precedence. TimeSpanToString builds duration text from translation IDs.
 */
using System;
using MITEVEX.Lang.Core;

namespace MITEVEX.Lang
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Joins the culture's short date pattern and long time pattern with a space; for en-US
        /// that is "M/d/yyyy h:mm:ss tt".
        /// </summary>
        public static string ToDateTimeString(this DateTime dateTime, string isoCodeComplete)
        {
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            // String equality here is ordinal and case-sensitive, so "pt-br" does not match
            // "pt-BR" and formatting falls back to the invariant culture.
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    break;
                }
            }

            return dateTime.ToString(ic.DateTimeFormat.ShortDatePattern + " " + ic.DateTimeFormat.LongTimePattern, ic);
        }

        public static string ToShortDateString(this DateTime date, string isoCodeComplete)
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

            return date.ToString(ic.DateTimeFormat.ShortDatePattern, ic);
        }

        /// <summary>
        /// Returns a pattern string rather than a date. forceDDMM is tested before forceMMDD, so
        /// setting both gives day-first.
        /// </summary>
        public static string DateFormatString(string isoCodeComplete, bool forceDDMM = false, bool forceMMDD = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            if (forceDDMM) return "dd/MM/yyyy";
            else if (forceMMDD) return "MM/dd/yyyy";
            else if (lang == e_Languages.English) return "MM/dd/yyyy";
            else return "dd/MM/yyyy";
        }

        /// <summary>
        /// Counterpart of DateFormatString that never throws on bad input.
        /// </summary>
        public static DateTime DateFormatParse(string date, string isoCodeComplete, bool forceDDMM = false, bool forceMMDD = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }
            DateTime dt;

            // When a forced or English parse fails, the chain goes on to the next condition and
            // finally to the day-first attempt below.
            if (forceDDMM && DateTime.TryParseExact(date, "dd/MM/yyyy", ic, System.Globalization.DateTimeStyles.None, out dt)) return dt;
            else if (forceMMDD && DateTime.TryParseExact(date, "MM/dd/yyyy", ic, System.Globalization.DateTimeStyles.None, out dt)) return dt;
            else if (lang == e_Languages.English && DateTime.TryParseExact(date, "MM/dd/yyyy", ic, System.Globalization.DateTimeStyles.None, out dt)) return dt;
            
            // The result of this last TryParseExact is ignored. On failure dt holds
            // default(DateTime), so unparsable text returns DateTime.MinValue instead of an error.
            DateTime.TryParseExact(date, "dd/MM/yyyy", ic, System.Globalization.DateTimeStyles.None, out dt);
            return dt;
        }

        /// <summary>
        /// cutSeparator only matters for 12-hour output, where it removes the space before the
        /// AM/PM designator.
        /// </summary>
        public static string TimeFormatString(string isoCodeComplete, bool force24h = false, bool force12h = false, bool cutSeparator = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            // force24h is checked first, so it wins when both force flags are set.
            if (force24h) return "HH:mm";
            else if (force12h) return cutSeparator ? "hh:mmtt" : "hh:mm tt";
            else if (lang == e_Languages.English) return cutSeparator ? "hh:mmtt" : "hh:mm tt";
            else return "HH:mm";
        }

        /// <summary>
        /// extendedYear false switches to a two-digit year.
        /// </summary>
        public static string ToDateString(this DateTime date, string isoCodeComplete, bool forceDDMM = false, bool forceMMDD = false, bool extendedYear = true)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            // In these custom patterns "/" stands for ic's date separator, so the same pattern
            // prints 05.03.2024 under de-DE and 03/05/2024 under en-US.
            if (forceDDMM) return extendedYear ? date.ToString("dd/MM/yyyy", ic) : date.ToString("dd/MM/yy", ic);
            else if (forceMMDD) return extendedYear ? date.ToString("MM/dd/yyyy", ic) : date.ToString("MM/dd/yy", ic);
            else if (lang == e_Languages.English) return extendedYear ? date.ToString("MM/dd/yyyy", ic) : date.ToString("MM/dd/yy", ic);
            else return extendedYear ? date.ToString("dd/MM/yyyy", ic) : date.ToString("dd/MM/yy", ic);
        }

        /// <summary>
        /// Uses the culture's long time pattern, which is "HH:mm:ss" for the invariant fallback.
        /// </summary>
        public static string ToLongTimeString(this DateTime time, string isoCodeComplete)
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

            return time.ToString(ic.DateTimeFormat.LongTimePattern, ic);
        }

        /// <summary>
        /// Uses the culture's short time pattern, which is "HH:mm" for the invariant fallback.
        /// </summary>
        public static string ToShortTimeString(this DateTime time, string isoCodeComplete)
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

            return time.ToString(ic.DateTimeFormat.ShortTimePattern, ic);
        }

        /// <summary>
        /// Returns the hour alone. For example, 14:00 becomes "14" in 24-hour mode, and "02 PM" or
        /// "02PM" in 12-hour mode under en-US.
        /// </summary>
        public static string ToShortHourString(this DateTime time, string isoCodeComplete, bool forceFormat24h = false, bool forceFormat12h = false,
            bool cutSeparator = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            if (forceFormat24h) return time.ToString("HH", ic);
            else if (forceFormat12h) return cutSeparator ? time.ToString("hhtt", ic) : time.ToString("hh tt", ic);
            else if (lang == e_Languages.English) return cutSeparator ? time.ToString("hhtt", ic) : time.ToString("hh tt", ic);
            else return time.ToString("HH", ic);
        }

        /// <summary>
        /// Reverses ToShortHourString with the same flag order. Because it uses ParseExact, text
        /// that does not match throws FormatException. The parsed value carries the current date
        /// with minutes and seconds at zero.
        /// </summary>
        public static DateTime ToShortHour(this string time, string isoCodeComplete, bool forceFormat24h = false, bool forceFormat12h = false, bool cutSeparator = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            if (forceFormat24h) return DateTime.ParseExact(time,"HH", ic);
            else if (forceFormat12h) return cutSeparator ? DateTime.ParseExact(time, "hhtt",ic) : DateTime.ParseExact(time, "hh tt",ic);
            else if (lang == e_Languages.English) return cutSeparator ? DateTime.ParseExact(time, "hhtt",ic) : DateTime.ParseExact(time, "hh tt",ic);
            else return DateTime.ParseExact(time, "HH",ic);
        }

        /// <summary>
        /// Uses the same choice as ToShortHourString, with minutes added: 14:05 gives "14:05" or
        /// "02:05 PM".
        /// </summary>
        public static string ToShortHourMinutesString(this DateTime time, string isoCodeComplete, bool forceFormat24h = false, bool forceFormat12h = false, bool cutSeparator = false)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    ic = l.Culture;
                    lang = l.ID;
                    break;
                }
            }

            if (forceFormat24h) return time.ToString("HH:mm", ic);
            else if (forceFormat12h) return cutSeparator ? time.ToString("hh:mmtt", ic) : time.ToString("hh:mm tt", ic);
            else if (lang == e_Languages.English) return cutSeparator ? time.ToString("hh:mmtt", ic) : time.ToString("hh:mm tt", ic);
            else return time.ToString("HH:mm", ic);
        }

        /// <summary>
        /// Returns false only when the layout language resolves to English. An unmatched code uses
        /// DEFAULT_LANGUAGE_ID, so the answer then depends on that value.
        /// </summary>
        public static bool SystemTimeFormat24h(string isoCodeComplete)
        {
            e_Languages lang = LanguageManager.DEFAULT_LANGUAGE_ID;
            foreach (Language l in LanguageManager.Instance.Languages)
            {
                if (l.ISOCodeComplete == isoCodeComplete)
                {
                    lang = l.ID;
                    break;
                }
            }

            if (lang == e_Languages.English)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Durations over 730 days collapse to "&gt; N" plus the text for ID 3280, where N is whole
        /// 365-day blocks; 800 days gives "&gt; 2". Exactly 730 days still takes the detailed
        /// branch.
        /// </summary>
        public static string TimeSpanToString(TimeSpan ts)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (ts.TotalDays > 365 * 2)
            {
                sb.Append("> " + (ts.Days / 365).ToString() + " " + LanguageManager.Instance[3280, false]);
                return sb.ToString();
            }
            else
            {
                // Only non-zero parts are written, each followed by its translated unit and a
                // trailing space. For example, 1 day and 5 minutes gives "1 <3275> 5 <3277> ".
                // Milliseconds are dropped.
                if (ts.Days > 0)
                    sb.Append(ts.Days.ToString() + " " + LanguageManager.Instance[3275, false] + " ");
                if (ts.Hours > 0)
                    sb.Append(ts.Hours.ToString() + " " + LanguageManager.Instance[3276, false] + " ");
                if (ts.Minutes > 0)
                    sb.Append(ts.Minutes.ToString() + " " + LanguageManager.Instance[3277, false] + " ");
                if (ts.Seconds > 0)
                    sb.Append(ts.Seconds.ToString() + " " + LanguageManager.Instance[3278, false] + " ");

                // A zero span, a span shorter than a second, or a negative span has no positive
                // part and becomes "0".
                if (sb.Length == 0)
                    sb.Append("0");

                return sb.ToString();
            }
        }
    }
}
