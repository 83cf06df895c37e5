/*
 * Fixed-capacity list of up to eight values stored inline in the fields p0 to p7, so no heap array
 * is allocated. count marks how many leading slots are in use, and the indexer, ToArray, the
 * enumerator and Add all keep to that bound. Because it is a struct, copies are independent, so
 * Add has to be called on a variable and not on a copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Riverheim.Util {
    [Serializable]
    public struct StaticArray<T> : IEnumerable<T> {
        public const int CAPACITY = 8;

        public int count;

        public T p0;
        public T p1;
        public T p2;
        public T p3;
        public T p4;
        public T p5;
        public T p6;
        public T p7;

        public StaticArray(int count = 0) {
            // Clears every slot before count is set, since a struct constructor must assign all
            // fields.
            this = default;
            if (count > CAPACITY)
                throw new ArgumentOutOfRangeException(nameof(count));
            this.count = count;
        }

        public StaticArray(T[] items) : this(items.Length) {
            for (int i = 0; i < items.Length; i++)
                this[i] = items[i];
        }

        public T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // Slots at or past count are rejected even though their fields exist.
                if (index < 0 || index >= count)
                    throw new IndexOutOfRangeException();
                return index switch {
                    0 => this.p0,
                    1 => this.p1,
                    2 => this.p2,
                    3 => this.p3,
                    4 => this.p4,
                    5 => this.p5,
                    6 => this.p6,
                    7 => this.p7,
                    _ => throw new IndexOutOfRangeException(),
                };
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (index < 0 || index >= count)
                    throw new IndexOutOfRangeException();
                switch (index) {
                case 0: this.p0 = value; break;
                case 1: this.p1 = value; break;
                case 2: this.p2 = value; break;
                case 3: this.p3 = value; break;
                case 4: this.p4 = value; break;
                case 5: this.p5 = value; break;
                case 6: this.p6 = value; break;
                case 7: this.p7 = value; break;
                default:
                    throw new IndexOutOfRangeException();
                }
            }
        }

        public T[] ToArray() {
            var objects = new T[this.count];
            // Falls through from the highest used slot down to slot zero: count 3 copies p2, then
            // p1, then p0, and count 0 returns an empty array.
            switch (this.count) {
            case 8: objects[7] = this.p7; goto case 7;
            case 7: objects[6] = this.p6; goto case 6;
            case 6: objects[5] = this.p5; goto case 5;
            case 5: objects[4] = this.p4; goto case 4;
            case 4: objects[3] = this.p3; goto case 3;
            case 3: objects[2] = this.p2; goto case 2;
            case 2: objects[1] = this.p1; goto case 1;
            case 1: objects[0] = this.p0; break;
            default: break;
            }

            return objects;
        }

        /// <summary>
        /// An iterator in a struct works on a copy of the value, so items added after enumeration
        /// starts are not seen.
        /// </summary>
        public IEnumerator<T> GetEnumerator() {
            for (int i = 0; i < count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(T value) {
            if (count == CAPACITY)
                throw new IndexOutOfRangeException();
            // count is incremented before the setter runs, so the setter's bound check accepts the
            // new last slot. With count 2, the value lands in p2 and count becomes 3.
            this[count++] = value;
        }
    }
}
