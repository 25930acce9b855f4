using System;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Days are folded into hours and seconds are dropped: 1 day 3 h 5 min shows as "27h,05m".
    /// </summary>
    public class ChartPieItem
    {
        /// <summary>
        /// Span del grafico a torta
        /// </summary>
        public TimeSpan Span { get; set; }

        /// <summary>
        /// Valore in minuti
        /// </summary>
        public double SpanToValue { get { return Span.TotalMinutes; } }

        /// <summary>
        /// Valore in stringa
        /// </summary>
        public string SpanToString { get { return string.Format("{0:00}h,{1:00}m", Span.Days * 24 + Span.Hours, Span.Minutes); } }
    }
}
