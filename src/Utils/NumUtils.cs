/*
 * Static numeric helpers. They cover a random draw that avoids repeating the last result on the
 * same thread, and integer division rounded up, down or to nearest, done in double. They also give
 * remainder and range checks, a percentage ratio, and tests on boxed numeric types. Summary
 * statistics over int or double arrays widen int input to double first and return 0 for empty
 * input. Variance, median, range checks and string parsing are handed on to FwStats, FwNumber and
 * string extensions.
 */
using System;
using System.Linq;
using TORDAFEN.NET.LINQ;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// 数値に関するユーティリティです。
    /// </summary>
    public static class NumUtils {
        /// <summary>
        /// 乱数値を設定
        /// </summary>
        [ThreadStatic]
        private static int randV;

        /// <summary>
        /// 乱数使用フィールド
        /// </summary>
        private static Random _rand = new Random();

        /// <summary>
        /// Draws from the inclusive range min..max; Random.Next excludes its upper bound, hence max
        /// + 1. A draw equal to randV, the last value this thread returned, is redrawn, up to 65535
        /// tries; if every try repeats, randV comes back unchanged. For Random(1, 2) after a 1,
        /// draws go on until a 2 appears. randV starts at 0 on each thread, so a first draw of 0 is
        /// also redrawn.
        /// </summary>
        public static int Random(int min, int max) {
            if (min == max) return min;

            //重複した数値は返さない。65535回試行してみて駄目だったら値とする
            int limit = 0;
            while (limit < 65535) {
                int p;
                // _rand is one instance shared by all threads and System.Random is not
                // thread-safe, so each draw takes its lock; randV needs no lock because it is per
                // thread.
                lock (_rand) p = _rand.Next(min, max + 1);
                if (p.Equals(randV)) {
                    limit++;
                    continue;
                }
                randV = p;
                break;
            }
            return randV;
        }


        /// <summary>
        ///足し算は int.maxValue | long.maxValue を超える場合がある
        ///例:
        /// position = (page - 1 ) * rows 
        /// length = i.Ceiling( total , rows ) というような計算に上記のバグが含まれる場合がある
        /// </summary>
        /// <param name="i"></param>
        /// <param name="div"></param>
        /// <returns></returns>
        public static int Ceiling(int i, int div) {
            // Dividing in double keeps the fraction: Ceiling(7, 2) is 3.5, rounded up to 4. A div
            // of 0 gives infinity or NaN, which Convert.ToInt32 rejects with OverflowException.
            double res = Convert.ToDouble(i) / Convert.ToDouble(div);

            return Convert.ToInt32(Math.Ceiling(res));
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike integer division: Floor(-7, 2) is -4 where -7 /
        /// 2 is -3.
        /// </summary>
        public static int Floor(int i, int div) {
            double res = Convert.ToDouble(i) / Convert.ToDouble(div);
            return Convert.ToInt32(Math.Floor(res));
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to the even neighbour, so Round(5, 2) is 2 while
        /// Round(7, 2) is 4.
        /// </summary>
        public static int Round(int i, int div) {
            double res = Convert.ToDouble(i) / Convert.ToDouble(div);
            return Convert.ToInt32(Math.Round(res));
        }

        /// <summary>
        ///  割り切れる数か
        /// </summary>
        /// <param name="i"></param>
        /// <param name="div"></param>
        /// <returns></returns>
        public static bool IsMultiple(int i, int div) {
            // Uses the C# remainder, so div 0 throws DivideByZeroException; a negative i that
            // divides evenly still counts, e.g. IsMultiple(-6, 3) is true.
            return Remainder(i, div) == 0;
        }

        public static bool IsOddNumber(int i) {

            return i.odd();
        }

        /// <summary>
        /// 余りの数を返す
        /// </summary>
        public static int Remainder(int i, int div) {
            // The sign follows i: Remainder(-7, 2) is -1 and Remainder(7, -2) is 1.
            return i % div;
        }

        public static bool RangeCheck(int i, int from, int to) {
            return FwNumber.FwBtw(i, from, to);
        }

        public static bool RangeCheck(double d, double from, double to) {
            return FwNumber.FwBtw(d, from, to);
        }


        // 最小から最大に対するパーセント変換
        public static float Percent(Object min, Object max) {

            // 最小と最大が同じ場合は100%
            if (min.Equals(max)) return 100;

            // The equality test above compares the boxed values, so Percent(0, 0) is 100, but an
            // int 5 against a long 5 is not equal and falls through to the division. Percent(1, 4)
            // gives 0.25 * 100 = 25.
            double ddMin = Convert.ToDouble(min);
            double ddMax = Convert.ToDouble(max);

            // 最大が0の場合は0%とする
            if (ddMax == 0) return 0;

            double rate = ddMin / ddMax;
            return Convert.ToSingle(rate * 100);
        }


        #region IsNumber

        private static bool IsDecimal(object obj) {
            // decimal counts with the floating types; char, bool and null match neither test, so
            // IsNumber is false for them.
            return (obj is float || obj is double || obj is decimal);
        }

        private static bool IsInteger(object obj) {
            return (obj is int || obj is short || obj is long || obj is uint
                || obj is ulong || obj is ushort || obj is byte || obj is sbyte);
        }

        public static bool IsNumber(object obj) {
            return (IsInteger(obj) || IsDecimal(obj));
        }

        /// <summary>
        /// 文字列から変換できるかチェック。int.parseの代わり。
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool CanConvertToInteger(string s) {
            int res = 0;
            // The parsed value is discarded; "12.0", an out-of-range number or null all give
            // false.
            return int.TryParse(s, out res);
        }

        #endregion IsNumber

        #region average / variance / stddev / median / max /min

        #region average
        public static double Average(params int[] ints) {
            return Average(Int2Double(ints));
        }
        /// <summary>
        /// int 配列 を double配列へ
        /// </summary>
        /// <param name="ints"></param>
        /// <returns></returns>
        private static double[] Int2Double(params int[] ints) {
            // Array.Copy widens each int to double element by element, e.g. {1, 2} becomes {1.0,
            // 2.0}.
            double[] dst = new double[ints.Length];
            Array.Copy( ints ,dst, dst.Length );
            return dst;
        }

        /// <summary>
        /// 平均値
        /// Average( 5 , 10);
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        /// <remarks>※数値が無い場合は0を返す</remarks>
        public static double Average(params double[] ds) {
            double res = 0;
            // Enumerable.Average throws on an empty sequence, so empty input is caught here and
            // gives 0; Average(5, 10) is 7.5.
            if (!ds.empty()) {
                 res = ds.Average();
            }
            return res;
        }


        #endregion average

        #region standard deviation
        /// <summary>
        /// 分散
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        /// <remarks>
        /// ※items が empty の場合は0を返す
        /// ※sample nums are two , then 0
        /// </remarks>
        public static double Variance(params double[] ds){
            return FwStats.FwVariance(ds);
        }


        /// <summary>
        /// 標準偏差
        /// 分散の平方根
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static double StdDev(params double[] ds) {
            // Square root of whatever FwStats.FwVariance returns, so its rules for empty or small
            // input carry over.
            return Math.Sqrt(Variance(ds));
        }


        #endregion standard deviation

        #region median

        /// <summary>
        /// メディアン
        /// 中央値　数をsortした際に中央にくる値
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static double Median(params double[] ds) {
            return FwStats.FwMedian(ds);
        }
        #endregion median



        #region min max

        /// <summary>
        /// 最小値を取得
        /// </summary>
        /// <returns></returns>
        /// <remarks>※数値が無い場合は0を返す</remarks>
        public static double Min(params int[] ints) {
            return Min(Int2Double(ints));
        }

        /// <summary>
        /// 最小値を取得
        /// </summary>
        /// <returns></returns>
        /// <remarks>※数値が無い場合は0を返す</remarks>
        public static double Min(params double[] ds) {
            double res = 0;
            // Enumerable.Min and Max throw on empty input, hence the guard; an empty call gives 0,
            // which looks the same as a real 0.
            if (!ds.empty()) {
                res = ds.Min();
            }
            return res;
        }


        /// <summary>
        /// 最大値を取得
        /// </summary>
        /// <returns></returns>
        /// <remarks>※数値が無い場合は0を返す</remarks>
        public static double Max(params int[] ints) {
            return Max(Int2Double(ints));
        }

        /// <summary>
        /// 最大値を取得
        /// </summary>
        /// <returns></returns>
        /// <remarks>※数値が無い場合は0を返す</remarks>
        public static double Max(params double[] ds) {
            double res = 0;
            if (!ds.empty()) {
                res = ds.Max();
            }
            return res;
        }

        #endregion min max

        #endregion average / variance / stddev / median / max  /min


        #region value

        /// <summary>
        /// int
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static int IntV(string v) {
            return v.intOf(0);
        }

        [Obsolete("Use FwIntOf")]
        public static int IntHexV(string v) {
            return FwNumber.FwIntOf(v, true);
        }


        [Obsolete("Use FwDoubleOf")]
        public static double DoubleV(string v) {
            return FwNumber.FwDoubleOf(v);
        }

        [Obsolete("Use FwFloatOf")]
        public static float FloatV(string v) {
            return FwNumber.FwFloatOf(v);
        }

        #endregion value

    }
}
