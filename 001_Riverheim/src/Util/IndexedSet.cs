/*
 * Keeps distinct items in a list together with a map from item to position, so membership, add,
 * remove and access by position all avoid searching. Order is insertion order until a removal
 * moves the last item into the freed slot.
 */
using System.Collections;
using System.Collections.Generic;

namespace Riverheim.Util
{
    public class IndexedSet<T> : IEnumerable<T>
    {
        private readonly List<T> items = new();
        private readonly Dictionary<T, int> index = new();

        public int Count => items.Count;

        public bool Contains(T item) => index.ContainsKey(item);

        public void Add(T item)
        {
            // Adding an item that is already present does nothing.
            if (Contains(item))
                return;

            index[item] = items.Count;
            items.Add(item);
        }

        public void Remove(T item)
        {
            if (!Contains(item))
                return;

            // Removal fills the gap with the last item and updates that item's position, so the
            // map stays valid but the order changes.
            var idx = index[item];
            if (idx != items.Count - 1)
            {
                items[idx] = items[^1];
                index[items[idx]] = idx;
            }
            items.RemoveAt(items.Count - 1);
            index.Remove(item);
        }

        public T Get(int idx) => items[idx];

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
