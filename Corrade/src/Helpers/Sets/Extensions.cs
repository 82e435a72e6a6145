/*
 * Compares sequences by position rather than as sets, pairing items by index and testing them with
 * IEquatable. SubsetEquals sorts both sides first, so order stops mattering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corrade.Helpers.Sets
{
    public static class Extensions
    {
        public static IEnumerable<T> SequenceExceptAny<T>(this IEnumerable<T> o, IEnumerable<T> p)
            where T : IEquatable<T>
        {
            var l0 = new List<T>(o);
            var l1 = new List<T>(p);
            // On a mismatch the item from the shorter list is kept, then the longer list's tail is
            // added, and default values are dropped: [1,2,3] against [1,5] gives 5, 3.
            return l0.Count <= l1.Count
                ? l1.Zip(l0, (x, y) => !x.Equals(y) ? y : default)
                    .Concat(l1.Skip(l0.Count))
                    .Where(q => q != null && !q.Equals(default(T)))
                : l0.Zip(l1, (x, y) => !x.Equals(y) ? y : default)
                    .Concat(l0.Skip(l1.Count))
                    .Where(q => q != null && !q.Equals(default(T)));
        }

        public static IEnumerable<T> SequenceExcept<T>(this IEnumerable<T> a, IEnumerable<T> b)
            where T : IEquatable<T>
        {
            using var e0 = a.GetEnumerator();
            using var e1 = b.GetEnumerator();
            while (e0.MoveNext())
            {
                // An item of a is skipped only if b has an equal item at the same index, and a
                // null in a counts as equal; once b runs out, all the rest of a is yielded:
                // [1,2,3] against [1,4] gives 2, 3.
                if (e1.MoveNext() && (e0.Current == null || e0.Current.Equals(e1.Current)))
                    continue;
                yield return e0.Current;
            }
        }

        public static bool IsSubsetOf<T>(this IEnumerable<T> a, IEnumerable<T> b)
            where T : IEquatable<T>
        {
            using var e0 = a.GetEnumerator();
            using var e1 = b.GetEnumerator();
            while (e0.MoveNext())
            {
                // An empty a gives true; b may be longer.
                if (!e1.MoveNext() || (e0.Current != null && !e0.Current.Equals(e1.Current)))
                    return false;
            }

            return true;
        }

        public static int SequentialIntersect<T>(this IEnumerable<T> a, IEnumerable<T> b)
            where T : IEquatable<T>
        {
            var i = 0;
            using var e0 = a.GetEnumerator();
            using var e1 = b.GetEnumerator();
            // Counts matching leading positions: [1,2,3] against [1,2,9] gives 2.
            while (e0.MoveNext() && e1.MoveNext() && (e0.Current == null || e0.Current.Equals(e1.Current)))
                i++;
            return i;
        }

        public static bool SubsetEquals<T>(this IEnumerable<T> a, IEnumerable<T> b)
            where T : IEquatable<T>
        {
            // Returns true when sorted a is a prefix of sorted b: [2] against [1,2] gives false.
            return !a.OrderBy(s => s).SequenceExcept(b.OrderBy(s => s)).Any();
        }
    }
}
