using System;
using System.Collections.Generic;
using System.Linq;

namespace TORDAFEN.NET.LINQ
{
    public static class FwStats
    {
        /// <summary>
        /// Int list avg..
        /// </summary>
        public static double FwAvg<T>(this IEnumerable<T> source)
        {
            return source.avg();
        }

        /// <summary>
        /// Variance.FwAvg..
        /// 분산(variance)이 크다는 것은 데이터가 퍼져 있다는 것이다.
        /// </summary>
        public static double FwVariance<T>(this IEnumerable<T> source)
        {
            var count = source.Count();
            // Fewer than two items give 0, so count - 1 is never zero.
            if (count < 2) return 0;

            var xx = source.Select(x => Convert.ToDouble(x));
            var mean = xx.avg();
            // Sample variance divides by n - 1: [2,4,6] has mean 4, squared gaps 4 + 0 + 4 = 8,
            // and 8 / 2 = 4.
            return xx.Sum(x => Math.Pow(mean - x, 2)) / (count - 1);
        }

        /// <summary>
        /// StdDev.FwAvg..
        /// 표준편차(StdDev)
        /// </summary>
        public static double FwStdDev<T>(this IEnumerable<T> source)
        {
            return Math.Sqrt(source.FwVariance());
        }

        /// <summary>
        /// Median Average (중앙값);
        /// </summary>
        public static double FwMedian<T>(this IEnumerable<T> source)
        {
            if (source.empty()) return 0;

            int total = source.Count();
            // Items are sorted by their own order before conversion.
            var items = source.FwSort().Select(x => Convert.ToDouble(x));
            if (total == 1) return items.First();

            int middle = total / 2;
            // Odd [3,1,2] sorts to 1,2,3 and returns index 1, giving 2; even [5,1,3,2] sorts to
            // 1,2,3,5 and averages indexes 1 and 2, giving 2.5.
            if (total.odd())
                return items.ElementAt(middle);
            else
            {
                var middleSum = items.ElementAt(middle - 1) + items.ElementAt(middle);
                return middleSum / 2;
            }
        }
    }
}
