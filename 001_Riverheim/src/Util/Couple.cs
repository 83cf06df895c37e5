/*
 * Holds zero, one or two values of the same type as a small immutable value with a count, and can
 * be enumerated or used as a dictionary key. The default value is the empty couple. Values are
 * read by index or mapped with Transform, which keeps the count. AllPairings lists every couple of
 * up to two distinct positions in a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Riverheim.Util
{
    public readonly struct Couple<T> : IEnumerable<T>, IEquatable<Couple<T>>
    {
        public int Count { get; }

        /// <summary>
        /// An unused slot holds the default of T, and Equals and GetHashCode still include it
        /// alongside Count.
        /// </summary>
        private readonly T v1, v2;

        public Couple(T v1)
        {
            this.v1 = v1;
            v2 = default;
            Count = 1;
        }

        public Couple(T v1, T v2)
        {
            this.v1 = v1;
            this.v2 = v2;
            Count = 2;
        }

        /// <summary>
        /// A list longer than two throws ArgumentException.
        /// </summary>
        public static Couple<T> MakeCouple(IList<T> list) => list.Count switch
        {
            0 => default,
            1 => new Couple<T>(list[0]),
            2 => new Couple<T>(list[0], list[1]),
            _ => throw new ArgumentException("Couple must have 0, 1 or 2 elements!"),
        };

        public Couple<V> Transform<V>(Func<T, V> transform) => Count switch
        {
            0 => default,
            1 => new Couple<V>(transform(v1)),
            2 => new Couple<V>(transform(v1), transform(v2)),
            _ => throw new Exception(),
        };

        /// <summary>
        /// This overload passes the position, 0 or 1, to the mapping instead of the value.
        /// </summary>
        public Couple<V> Transform<V>(Func<int, V> transform) => Count switch
        {
            0 => default,
            1 => new Couple<V>(transform(0)),
            2 => new Couple<V>(transform(0), transform(1)),
            _ => throw new Exception(),
        };

        public T this[int index]
        {
            get
            {
                // An index at or past Count throws, so the unused slot of a one-element couple
                // cannot be read; a negative index throws through the switch.
                if (index >= Count)
                    throw new IndexOutOfRangeException();

                return index switch
                {
                    0 => v1,
                    1 => v2,
                    _ => throw new IndexOutOfRangeException(),
                };
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Count is compared too, so a one-element couple differs from a two-element one whose
        /// second value is the default.
        /// </summary>
        public bool Equals(Couple<T> other) => EqualityComparer<T>.Default.Equals(v1, other.v1) && EqualityComparer<T>.Default.Equals(v2, other.v2) && Count == other.Count;

        public override bool Equals(object obj)
        {
            if (obj is Couple<T> c)
                return Equals(c);
            return false;
        }

        public override int GetHashCode() => HashCode.Combine(v1, v2, Count);
    }

    public static class CoupleExtensions
    {
        /// <summary>
        /// Yields the empty couple, then each single item followed by its pairs with later items;
        /// for a, b, c that is empty, a, a-b, a-c, b, b-c, c, which is 1 + n + n(n-1)/2 couples in
        /// all.
        /// </summary>
        public static IEnumerable<Couple<T>> AllPairings<T>(this IList<T> items)
        {
            yield return default;

            for (int i = 0; i < items.Count; i++)
            {
                yield return new Couple<T>(items[i]);

                for (int j = i + 1; j < items.Count; j++)
                {
                    yield return new Couple<T>(items[i], items[j]);
                }
            }
        }
    }
}
