/*
 * Numeric helpers: rounding down to a multiple, inclusive range checks for comparables and for
 * text, min and max, divisibility, and conversions from text and other number types. The text
 * range check picks a parser by T and gives false when the text does not parse.
 */
using TORDAFEN.NET.Utils;
using System;
using System.Globalization;
using System.Linq;

namespace TORDAFEN.NET.LINQ
{
    public static class FwNumber
    {
        /// <summary>
        /// 1291.FwBlur(10) => 1290
        /// </summary>
        public static int FwBlur(this int source, int blur)
        {
            // Integer division truncates toward zero: 1291 / 10 * 10 = 1290 and -1291 gives -1290;
            // blur 0 throws DivideByZeroException.
            return source / blur * blur;
        }

        /// <summary>
        /// Compare value, int.FwBtw("1".FwIntOf(), 3, 5);.. 
        /// </summary>
        public static bool FwBtw<T>(this T source, T from, T to) where T : IComparable<T>
        {
            // Both ends count as inside, and from greater than to always gives false.
            return source.CompareTo(from) >= 0 && source.CompareTo(to) <= 0;
        }

        public static bool FwBtw(this int source, double from, double to)
        {
            // The int is widened to double and checked with the generic overload.
            return Convert.ToDouble(source).FwBtw(from, to);
        }

        /// <summary>
        /// Compare value, "1".FwBtw(3, 5)..
        /// </summary>
        public static bool FwBtw<T>(this string source, T from, T to) where T : IComparable<T>
        {
            if (source.empty()) return false;

            Type t = typeof(T);
            // The branch is chosen by T, and text that fails its parser falls through to false.
            if (t.intT())
            {
                int n; if (int.TryParse(source, out n)) return n.CompareTo(from) >= 0 && n.CompareTo(to) <= 0;
            }
            else if (t.longT())
            {
                long n; if (long.TryParse(source, out n)) return n.CompareTo(from) >= 0 && n.CompareTo(to) <= 0;
            }
            else if (t.floatT())
            {
                float n; if (float.TryParse(source, out n)) return n.CompareTo(from) >= 0 && n.CompareTo(to) <= 0;
            }
            else if (t.doubleT())
            {
                double n; if (double.TryParse(source, out n)) return n.CompareTo(from) >= 0 && n.CompareTo(to) <= 0;
            }
            else if (t.dateT())
            {
                // DateTime text is parsed with the current culture.
                DateTime n; if (DateTime.TryParse(source, out n)) return n.CompareTo(from) >= 0 && n.CompareTo(to) <= 0;
            }

            else Assert.Fail("{0} not support FwBtw (int,long,float,double,DateTime only)".format(t));

            // Reached when the text does not parse.
            return false;
        }

        public static T FwMin<T>(this T source, T comp) where T : IComparable<T>
        {
            return source.min(comp);
        }

        public static T FwMax<T>(this T source, T comp) where T : IComparable<T>
        {
            // On a tie comp is returned.
            return source.CompareTo(comp) > 0 ? source : comp;
        }

        public static bool FwDivEq0(this int source, int div)
        {
            // div 0 throws DivideByZeroException.
            return source % div == 0;
        }

        /// <summary>
        /// private void LinqIntOf(TextBox tx)
        /// {
        ///    tx.FwIntOf().toast();
        /// }
        /// </summary>
        public static int FwIntOf(this string source, int def = 0)
        {
            return source.intOf(def);
        }

        /// <summary>
        /// 10.11301.FwIntOf();
        /// </summary>
        public static int FwIntOf(this double source)
        {
            return source.intOf();
        }

        /// <summary>
        /// 10.11f.FwIntOf();
        /// </summary>
        public static int FwIntOf(this float source)
        {
            return source.intOf();
        }

        /// <summary>
        /// 10.12m.FwIntOf();
        /// </summary>
        public static int FwIntOf(this decimal source)
        {
            // Rounds to the nearest integer with ties to even: 10.5m gives 10, 11.5m gives 12.
            return Convert.ToInt32(source);
        }

        /// <summary>
        /// private void LinqIntOf(TextBox tx)
        /// {
        ///    tx.FwIntOf(true).toast();
        /// }
        /// </summary>
        public static int FwIntOf(this string source, bool hex)
        {
            if (source.empty()) return 0;
            if (!hex) return source.intOf();

            int t;
            // Hex text may not carry a 0x prefix: "ff" gives 255, "0xff" gives 0, and "FFFFFFFF"
            // gives -1.
            return int.TryParse(source.Trim(), NumberStyles.HexNumber, null, out t) ? t : 0;
        }

        public static float FwFloatOf(this decimal source)
        {
            // The float may lose decimal digits.
            return Convert.ToSingle(source);
        }

        public static float FwFloatOf(this string source)
        {
            if (source.empty()) return 0;
            // Parsed with the current culture; bad text and "0" both give 0.
            float f; return float.TryParse(source.Trim(), out f) ? f : 0;
        }

        public static double FwDoubleOf(this string source)
        {
            if (source.empty()) return 0;
            double d; return double.TryParse(source.Trim(), out d) ? d : 0;
        }
    }
}
