/*
 * Wraps an IndexedSet so a RandomSequence can pick members uniformly by position. Sample draws an
 * index in [0, Count) and Pop samples and then removes the picked item. Each sample advances the
 * shared sequence, so the results depend on the order of calls.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Random
{
    public class RandomSet<T>
    {
        private readonly RandomSequence random;
        private readonly IndexedSet<T> items = new IndexedSet<T>();

        public int Count => items.Count;

        public RandomSet(RandomSequence random)
        {
            this.random = random;
        }

        public RandomSet(RandomSequence random, IEnumerable<T> collection) : this(random)
        {
            foreach (var x in collection)
                Add(x);
        }

        public void Add(T item)
        {
            items.Add(item);
        }

        public void Remove(T item)
        {
            items.Remove(item);
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        public T Sample()
        {
            // Throws before the sequence advances, so a failed call consumes no draw.
            if (items.Count == 0)
                throw new KeyNotFoundException("attempt to sample random value from an empty set!");
            
            // The draw is mapped to [0, Count) by multiply-shift; e.g. Count 3 gives 0, 1 or 2.
            var i = random.Single.Range(items.Count);
            return items.Get(i);
        }

        public T Pop()
        {
            var item = Sample();
            Remove(item);
            return item;
        }
    }
}
