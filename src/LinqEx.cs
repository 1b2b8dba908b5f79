/*
 * Extension helpers shared across the library: null-tolerant emptiness checks, lenient parsing of
 * text into numbers and booleans, exact Type comparisons against the cached Type fields on Poco,
 * small integer arithmetic, and conversions between numbers, strings and byte arrays. The byte
 * conversions go through BitConverter, so they use the machine's byte order, and swap reverses an
 * array in place when the other order is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Text;

using TORDAFEN.NET.Utils;


namespace TORDAFEN.NET
{
    internal static class LinqEx
    {
        public static double avg<T>(this IEnumerable<T> source)
        {
            if (source.empty()) return 0;
            
            return source.Average(x => Convert.ToDouble(x));
        }

        public static string join<T>(this IEnumerable<T> source, string separator =",")
        {
            return string.Join(separator, source);
        }

        public static IEnumerable<int> range(this int source, int count)
        {
            return Enumerable.Range(source, count);
        }

        /// <summary>
        /// Positive seconds are scaled to milliseconds, e.g. 1.5f gives 1500, while zero and
        /// negative values are converted unscaled, so -2f gives -2; the empty-string argument
        /// selects the intOf overload with the range check.
        /// </summary>
        public static int millis(this float source)
        {
            return source > 0 ? multi(source, 1000).intOf("") : source.intOf("");
        }

        /// <summary>
        /// Ties return comp, since only a strictly smaller source wins.
        /// </summary>
        public static T min<T>(this T source, T comp) where T : IComparable<T>
        {
            return (source.CompareTo(comp) < 0) ? source : comp;
        }

        public static string format(this string source, params object[] args)
        {
            return string.Format(source, args);
        }

        public static void format(this StringBuilder source, string format, params object[] args)
        {
            source.AppendFormat(format, args);
        }

        /// <summary>
        /// Count() walks the whole sequence when it is not a collection, so a lazy source is
        /// enumerated here and again by any later use.
        /// </summary>
        public static bool empty<TSource>(this IEnumerable<TSource> source)
        {
            return source == null || source.Count() == 0;
        }

        /// <summary>
        /// With trim set, whitespace-only text such as "  " counts as empty; without it, only null
        /// or zero-length text does.
        /// </summary>
        public static bool empty(this string v, bool trim = false)
        {
            if (string.IsNullOrEmpty(v)) return true;

            return trim ? v.Trim().Length == 0 : v.Length == 0;
        }

        /// <summary>
        /// Comparison is exact Type equality, so int? or a derived type does not satisfy intT and
        /// the other checks.
        /// </summary>
        public static bool bytesT(this Type source)
        {
            return source.Equals(Poco.T_BYTEARR);
        }

        public static bool doubleT(this Type source)
        {
            return source.Equals(Poco.T_DOUBLE);
        }

        public static bool floatT(this Type source)
        {
            return source.Equals(Poco.T_FLOAT);
        }

        public static bool longT(this Type source)
        {
            return source.Equals(Poco.T_LONG);
        }

        public static bool intT(this Type source)
        {
            return source.Equals(Poco.T_INT);
        }

        public static bool stringT(this Type source)
        {
            return source.Equals(Poco.T_STRING);
        }

        public static bool dateT(this Type source)
        {
            return source.Equals(Poco.T_DATE);
        }

        public static bool boolT(this Type source)
        {
            return source.Equals(Poco.T_BOOL);
        }

        public static float multi(this float source, int multiple)
        {
            return source * multiple;
        }

        /// <summary>
        /// Integer division truncates toward zero, e.g. -7 div 2 gives -3, and a zero divisor
        /// throws DivideByZeroException.
        /// </summary>
        public static int div(this int source, int div)
        {
            return source / div;
        }

        public static long div(this long source, int div)
        {
            return source / div;
        }

        public static int remain(this int source, int div)
        {
            return source % div;
        }

        /// <summary>
        /// The remainder keeps the sign of source, so -3 gives -1; testing against zero rather than
        /// 1 keeps negative odd numbers odd.
        /// </summary>
        public static bool odd(this int source)
        {
            return (remain(source, 2) != 0);
        }

        /// <summary>
        /// Text is trimmed before int.TryParse; null, empty, non-numeric or out-of-range text
        /// returns def, e.g. " 42 " gives 42 and "4x" gives 0.
        /// </summary>
        public static int intOf(this string source, int def = 0)
        {
            if (empty(source)) return def;

            int i;

            return int.TryParse(source.Trim(), out i) ? i : def;
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with halves going to the even one, so 2.5
        /// gives 2 and 3.5 gives 4.
        /// </summary>
        public static int intOf(this float source)
        {
            return Convert.ToInt32(source);
        }

        public static int intOf(this double source)
        {
            return Convert.ToInt32(source);
        }

        /// <summary>
        /// Values outside the int range are reported through Assert.Fail with err as a prefix
        /// before conversion is attempted.
        /// </summary>
        public static int intOf(this float source, string err = "")
        {
            if (source > int.MaxValue || source < int.MinValue)
            {
                Assert.Fail("{0} {1} overflow", err, source);
            }
            return Convert.ToInt32(source);
        }

        /// <summary>
        /// Encoding.Default depends on the platform and runtime, so the same text can give
        /// different bytes on different machines.
        /// </summary>
        public static byte[] bytesOf(this string s)
        {
            return s.bytesOf(Encoding.Default);
        }

        public static byte[] bytesOf(this string s, Encoding e)
        {
            return e.GetBytes(s);
        }

        /// <summary>
        /// Empty pieces are dropped, so "a,,b" split on "," gives two entries, not three.
        /// </summary>
        public static string[] split(this string v, params string[] seps)
        {
            return v.Split(seps, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Zero bytes are turned into spaces inside the caller's array before decoding, so the
        /// input array is changed and zero padding decodes as spaces.
        /// </summary>
        public static string stringOf(this byte[] bs, Encoding e)
        {
            for (int n = 0; n < bs.Length; n++)
            {
                var each = bs[n];

                if (each.Equals((byte)0)) bs[n] = (byte)' ';
            }
            return e.GetString(bs);
        }

        public static string stringOf(this char[] cs)
        {
            return new string(cs);
        }

        /// <summary>
        /// After trimming and lowercasing, only "0" or text starting with "f" is false, so "False"
        /// and "foo" give false while "no" and "2" give true.
        /// </summary>
        public static bool boolOf(this string source)
        {
            if (empty(source)) return false;

            string v = source.Trim().ToLower();

            return (!v.Equals("0") && !v.StartsWith("f"));
        }

        /// <summary>
        /// The array is reversed in place and the same instance is returned, so it can be chained
        /// before a BitConverter read to switch byte order.
        /// </summary>
        public static byte[] swap(this byte[] source)
        {
            Array.Reverse(source);

            return source;
        }

        /// <summary>
        /// Reads start at index 0; unsigned results are widened (ushort to int, uint to long) so
        /// the full unsigned range fits.
        /// </summary>
        public static int ushortOf(this byte[] source)
        {
            return BitConverter.ToUInt16(source, 0);
        }

        public static long uintOf(this byte[] source)
        {
            return BitConverter.ToUInt32(source, 0);
        }

        public static ulong ulongOf(this byte[] source)
        {
            return BitConverter.ToUInt64(source, 0);
        }

        public static ushort ushortOf(this int source)
        {
            return (ushort)source;
        }

        public static int shortOf(this byte[] source)
        {
            return BitConverter.ToInt16(source, 0);
        }

        public static short shortOf(this int source)
        {
            return (short)source;
        }

        public static int intOf(this byte[] source)
        {
            return BitConverter.ToInt32(source, 0);
        }

        public static string xFF(this byte[] source)
        {
            return HexaUtils.ToFF(source);
        }

        public static byte[] bsOf(this short source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this ushort source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this int source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this uint source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this long source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this ulong source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this float source)
        {
            return BitConverter.GetBytes(source);
        }

        public static byte[] bsOf(this double source)
        {
            return BitConverter.GetBytes(source);
        }
    }
}
