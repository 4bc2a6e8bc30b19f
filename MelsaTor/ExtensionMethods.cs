/*
 * Generic helpers written as extension methods: statistics over scored sequences, wrapping index
 * access to lists, search for the best-scoring item, random doubles and booleans, and averages of
 * vectors. Each method works only on its arguments, and none keeps state between calls. The scorer
 * or yielder delegates are called once per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaTor
{
    public static class ExtensionMethods
    {
        public static double Median<T>(this IEnumerable<T> l, Func<T, double> scorer)
        {
            var items = l.Select(i => scorer(i)).ToList();
            // An empty sequence gives -1 instead of throwing.
            if (items.Count == 0)
                return -1;
            items.Sort();
            if (items.Count % 2 == 0)
            {
                // With 4 scores c is 1.5, so Floor and Ceiling pick indices 1 and 2, the two
                // middle values.
                double c = items.Count / 2.0 - 0.5;
                return (items[(int) Math.Floor(c)] + items[(int) Math.Ceiling(c)]) / 2.0;
            }
            return items[items.Count / 2];
        }

        public static T GetLast<T>(this List<T> l)
        {
            return l[l.Count - 1];
        }

        public static T PreviousWrapping<T>(this List<T> l, int index)
        {
            // Adding Count before the modulo keeps index 0 from becoming -1: with 5 items, index 0
            // gives (0-1+5)%5 = 4, the last item.
            return l[(index - 1 + l.Count) % l.Count];
        }

        public static T NextWrapping<T>(this List<T> l, int index)
        {
            return l[(index + 1) % l.Count];
        }

        public static T GetCircularOffset<T>(this List<T> l, T obj, int offset)
        {

            int index = l.IndexOf(obj) + offset;
            // Floor division subtracts whole list lengths, so negative results wrap too: with 5
            // items, IndexOf 1 and offset -3 give -2, Floor(-2/5) is -1, and -2+5 = 3.
            index -= (int) Math.Floor((double) index/l.Count)*l.Count;

            return l[index];
        }

        /// <summary>
        /// index of the first element within the list that the checker returns true for
        /// </summary>
        /// <returns>-1 if not found</returns>
        public static int IndexOfFirst<T>(this List<T> l, Func<T, bool> checker)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (checker(l[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        public static IEnumerable<T> ReversedCopy<T>(this IEnumerable<T> l)
        {
            // Enumerable.Reverse is deferred, so the source is read when the result is enumerated,
            // not here.
            var copy = l.Reverse();
            return copy;
        }

        /// <summary>
        /// Checks that the counts are equal and that each element of l is found in r; how many
        /// times an element occurs is not compared, so [a, a, b] matches [a, b, b].
        /// </summary>
        public static bool SameElements<T>(this List<T> l, List<T> r)
        {
            if (l.Count != r.Count)
                return false;
            foreach (T item in l)
            {
                if (!r.Contains(item))
                    return false;
            }
            return true;
        }

        public static double NextDouble(this Random r, double max)
        {
            return r.NextDouble() * max;
        }

        /// <summary>
        /// similar to random.next
        /// </summary>
        public static double NextDouble(this Random r, double min, double max)
        {
            return min + r.NextDouble() * (max - min);
        }

        public static bool NextBool(this Random r)
        {
            // Next(2) returns 0 or 1, so each outcome has an equal chance.
            return r.Next(2) == 0;
        }

        public static UniqueList<T> ToUniqueList<T>(this IEnumerable<T> r)
        {
            var l = new UniqueList<T>();
            l.AddRangeUnique(r);
            return l;
        }

        /// <summary>
        ///  returns the item in the list for which the 'scorer' returns the max value
        /// </summary>
        public static T ArgMax<T>(this IEnumerable<T> list, Func<T, double> scorer)
        {
            // Starting below every real score means the first item is taken; ties keep the
            // earliest item, and an empty sequence returns default(T).
            var bestScore = double.MinValue;
            var best = default(T);
            foreach (var item in list)
            {
                var score = scorer(item);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            return best;
        }

        public static T ArgMin<T>(this IEnumerable<T> list, Func<T, double> scorer)
        {
            var bestScore = double.MaxValue;
            var best = default(T);
            foreach (var item in list)
            {
                var score = scorer(item);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            return best;
        }

        public static T ArgMinCutoff<T>(this IEnumerable<T> list, Func<T, double> scorer, double cutoff)
        {
            // Only an item scoring strictly below cutoff can win; if none does, default(T) is
            // returned.
            var bestScore = cutoff;
            var best = default(T);
            foreach (var item in list)
            {
                var score = scorer(item);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            return best;
        }

        public static Vector3 Average<T>(this IEnumerable<T> list, Func<T, Vector3> yielder)
        {
            var average = Vector3.ZERO;
            var n = 0;
            foreach (var e in list)
            {
                average += yielder(e);
                n++;
            }
            average /= n;
            return average;
        }

        public static Vector2 Average<T>(this IEnumerable<T> list, Func<T, Vector2> yielder)
        {
            var average = Vector2.ZERO;
            var n = 0;
            foreach (var e in list)
            {
                average += yielder(e);
                n++;
            }
            average /= n;
            return average;
        }

        public static bool AllSame<T, U>(this IEnumerable<T> list, Func<T, U> yielder)
        {
            // The sequence is materialized once, so the first element and the rest come from the
            // same pass. An empty sequence counts as all the same, and each value is compared with
            // Equals against the first item's value.
            var l = list.ToList();
            if (l.Count == 0)
                return true;
            var t = yielder(l[0]);
            return l.All((i) => yielder(i).Equals(t));
        }
    }

}
