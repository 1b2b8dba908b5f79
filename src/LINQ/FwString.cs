/*
 * String helpers: date formatting with the invariant culture, composite formatting, a one-line
 * dump of a sequence with its count, a check for empty or null-marker text, and splitting by
 * string or char separators.
 */
using TORDAFEN.NET.Utils;
using System;
using System.Globalization;
using System.Linq;

namespace TORDAFEN.NET.LINQ
{
    public static class FwString
    {
        /// <summary>
        /// DateTime.Now.FwFormat("yyyy-MM-dd HH:mm:ss.fff");
        /// </summary>
        public static string FwFormat(this DateTime source, string format)
        {
            // Invariant culture keeps month names and separators the same on every machine
            // culture.
            return source.ToString(format, DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// "{0},{1}".FwFormat(1, "2");
        /// </summary>
        public static string FwFormat(this string source, params object[] args)
        {
            return source.format(args);
        }

        /// <summary>
        /// new [] { "A", "B" }.FwLog(x => x, "_"); => (2) A_B;
        /// </summary>
        public static string FwLog<TSource>(this System.Collections.Generic.IEnumerable<TSource> source,
            Func<TSource, object> selector, string separator = ",")
        {
            var array = source.Select(selector).ToArray();
            // ["A","B"] with "_" gives "(2) A_B", and an empty source gives a zero count with
            // nothing after it.
            return LinqEx.format("({0}) {1}", array.Length, string.Join(separator, array));
        }

        /// <summary>
        /// Null string check..
        /// </summary>
        public static bool FwNull(this string v)
        {
            // Empty text and the Poco.NSS_NULL_STRING marker text both count as null.
            return v.empty() || Poco.NSS_NULL_STRING.Equals(v);
        }

        /// <summary>
        /// var parts = "a;b;c".FwSplit(";");
        /// </summary>
        public static string[] FwSplit(this string v, params string[] seps)
        {
            return LinqEx.split(v, seps);
        }

        /// <summary>
        /// Split by char..
        /// </summary>
        public static string[] FwSplit(this string v, params char[] seps)
        {
            // Empty pieces are dropped: "a;;b" split on ';' gives ["a","b"].
            return v.Split(seps, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
