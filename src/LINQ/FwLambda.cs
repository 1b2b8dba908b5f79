/*
 * Extension helpers over sequences: index-based filtering, ordering, grouping, iterating for side
 * effects, filtering by a comparison list and ordering by that list, slicing between two matching
 * elements, and distinct by a projected key. FwContains filters and then hands off to the params
 * FwSort, which ranks items by their position in the comparison list. FwDistinct relies on the
 * nested comparer. Results built on Where, OrderBy, Skip and Distinct are lazy and run on
 * enumeration, while the FwOrd and FwGroup methods build lists at once.
 */
using TORDAFEN.NET.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORDAFEN.NET.LINQ
{
    public static class FwLambda
    {
        #region Filter

        public static IEnumerable<TSource> FwNth<TSource>(this IEnumerable<TSource> source, int div, int rest)
        {
            // rest must be below div, checked before the lazy filter is built.
            Assert.IsTrue(rest < div, "Rest value less than div, {0}/{1}", div, rest);
            // The indexed Where overload passes each element's position, starting at 0.
            return source.Where((v, idx) => idx.remain(div) == rest);
        }

        /// <summary>
        /// FwContains, FwNth, FwEmpty(IEnu or string)
        /// </summary>
        public static bool FwEmpty<TSource>(this IEnumerable<TSource> source)
        {
            return source.empty();
        }

        public static bool FwEmpty(this string source, bool trim = false)
        {
            return source.empty(trim);
        }

        #endregion // Filter

        #region Group

        public static List<TSource> FwOrdAsc<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // OrderBy is stable, so equal keys keep source order; ToList runs the sort
            // immediately.
            return source.OrderBy(keySelector).ToList();
        }

        public static List<TSource> FwOrdDesc<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return source.OrderByDescending(keySelector).ToList();
        }

        /// <summary>
        /// Only grouping, It is not group by.. just group items..
        /// this.FwGroupKey(v => v);
        /// </summary>
        public static List<TKey> FwGroupKey<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            Assert.NotNull(source, "FwGroupKey source null");
            // GroupBy yields keys in order of first appearance, so keys [3,1,3,2] give [3,1,2].
            return source.GroupBy(keySelector).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Group items into dictionary..
        /// this.FwGroupList(v => v);
        /// </summary>
        public static Dictionary<TKey, List<TSource>> FwGroupList<TSource, TKey>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            Assert.NotNull(source, "FwGroupList source null");
            // Each group's list keeps source order; a key selector returning null makes
            // ToDictionary throw.
            return source.GroupBy(keySelector)
                .ToDictionary(x => x.Key, x => x.ToList());
        }

        #endregion // Group

        /// <summary>
        /// Invoke action from each items..
        /// this.FwEach(v => Log.d(v));
        /// </summary>
        public static IEnumerable<TSource> FwEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            Assert.NotNull(source, "FwEach source null");
            // Runs eagerly and returns the same source, so chaining over a lazy source enumerates
            // it again.
            foreach (var v in source) action(v);
            return source;
        }

        public static IEnumerable<TSource> FwEach<TSource>(this IEnumerable<TSource> source, Action<TSource, int> action)
        {
            // The index counts from 0 and rises by one per element.
            var idx = 0;
            foreach (var v in source) action(v, idx++);
            return source;
        }


        #region Selection

        /// <summary>
        /// Filter items with comp list.
        /// this.FwContains(v => v, comp);
        /// </summary>
        public static IEnumerable<TSource> FwContains<TSource, TComp>(this IEnumerable<TSource> source,
            Func<TSource, TComp> selector, IEnumerable<TComp> comp)
        {
            Assert.NotNull(source, "FwContains source null");
            // Example: keys [b,a,c] with comp [a,b] keep b and a, and the sort then returns a, b.
            return source.Where(x => comp.Contains(selector(x))).FwSort(selector, comp);
        }

        /// <summary>
        /// String enumerable will be sorted by ordinal number types.
        /// Ex var sort = new [] { "3", "2", "1", "5", "4" }.FwSort();
        /// </summary>
        public static IEnumerable<TSource> FwSort<TSource>(this IEnumerable<TSource> source)
        {
            Assert.NotNull(source, "FwSort source null");
            // Uses the default comparer for TSource.
            return source.OrderBy(x => x);
        }

        /// <summary>
        /// Sorting items by selector values with comp order..
        /// </summary>
        public static IEnumerable<TSource> FwSort<TSource, TComp>(this IEnumerable<TSource> source,
            Func<TSource, TComp> selector, IEnumerable<TComp> comp)
        {
            // Copies comp into an array to reach the params overload.
            return source.FwSort(selector, comp.ToArray());
        }

        /// <summary>
        /// Sorting items by selector values with comp order..
        /// </summary>
        public static IEnumerable<TSource> FwSort<TSource, TComp>(this IEnumerable<TSource> source,
            Func<TSource, TComp> selector, params TComp[] comp)
        {
            Assert.NotNull(source, "FwSort source null");
            // With no comparison values the items are ordered by the selected value itself.
            if (comp.empty())
                return source.OrderBy(selector);
            else
            {
                // A list copy gives IndexOf for ranking.
                var ll = comp.ToList();
                return source.OrderBy(x =>
                {
                    var idx = ll.IndexOf(selector(x));
                    // Values missing from comp rank int.MaxValue and go last in source order; comp
                    // [x,y] with keys [z,y,x] ranks [Max,1,0], giving x, y, z.
                    return idx < 0 ? int.MaxValue : idx;
                });
            }
        }

        /// <summary>
        /// Take items from 'from' value to 'to' value.,,
        /// </summary>
        public static IEnumerable<TSource> FwTake<TSource, T>(this IEnumerable<TSource> source, Func<TSource, T> selector, T from, T to)
        {
            // Count enumerates the whole source before anything else.
            Assert.IsTrue(source.Count() > 0, "FwTake source empty");
            var ll = source.ToList();
            var fromIdx = ll.FindIndex(x => selector(x).Equals(from));
            Assert.IsTrue(fromIdx > -1, "FwTake from '{0}' not found", from);

            // The search for 'to' starts at fromIdx, so one element can match both; keys [a,b,c,d]
            // from b to d give fromIdx 1, toIdx 3 and take 3 items: b, c, d.
            var toIdx = ll.FindIndex(fromIdx, x => selector(x).Equals(to));
            Assert.IsTrue(toIdx > -1, "FwTake to '{0}' not found or after from", to);
            // The list is used only for indexes; the result skips and takes over the source again.
            return source.Skip(fromIdx).Take(toIdx - fromIdx + 1);
        }

        /// <summary>
        /// Check condition nothing match in predication..
        /// </summary>
        public static bool FwNothing<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
        {
            // Stops at the first match; an empty source gives true.
            return !source.Any(predicate);
        }

        /// <summary>
        /// Compare the values sent by the selector expression and select the distinct from the source.
        /// </summary>
        public static IEnumerable<TSource> FwDistinct<TSource, TCompare>(this IEnumerable<TSource> source, Func<TSource, TCompare> selector)
        {
            Assert.NotNull(source, "FwContains source null");
            // Distinct keeps the first element seen for each projected key.
            return source.Distinct(new DistEqualityComparer<TSource, TCompare>(selector));
        }

        #endregion

        /// <summary>
        /// Equality and hash both come from the selected value, so equal keys always share a hash,
        /// as Distinct's hashing needs.
        /// </summary>
        class DistEqualityComparer<TSource, TComp> : IEqualityComparer<TSource>
        {
            Func<TSource, TComp> _selector;
            public DistEqualityComparer(Func<TSource, TComp> selector)
            {
                _selector = selector;
            }

            public bool Equals(TSource source, TSource other)
            {
                // The default comparer for TComp handles null keys, so two null keys count as
                // equal.
                return EqualityComparer<TComp>.Default.Equals(_selector(source), _selector.Invoke(other));
            }

            public int GetHashCode(TSource source)
            {
                return EqualityComparer<TComp>.Default.GetHashCode(_selector(source));
            }
        }
    }
}
