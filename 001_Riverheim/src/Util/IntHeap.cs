/*
 * A priority queue of integer ids, kept as a binary heap in a list, with a weight per id and a map
 * from id to list position. The position map lets AddOrUpdate and Remove find an id directly and
 * re-sift it in logarithmic time, and Swap keeps the map in step with every move. The heap orders
 * by largest or smallest weight, and equal weights fall back to comparing ids, so the same inputs
 * always give the same order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Riverheim.Util
{
    public class IntHeap
    {
        private readonly bool maxHeap;
        private readonly List<int> items = new();
        private readonly Dictionary<int, double> weights = new();
        private readonly Dictionary<int, int> indices = new();

        public IntHeap(HeapType type) => maxHeap = type == HeapType.Max;

        public int Count => items.Count;

        public bool Contains(int item) => indices.ContainsKey(item);
        /// <summary>
        /// Reads the stored weight without changing the heap.
        /// </summary>
        public bool Contains(int item, out double weight) => weights.TryGetValue(item, out weight);

        /// <summary>
        /// Returns true only when the id is newly inserted; an update returns false.
        /// </summary>
        public bool AddOrUpdate(int item, double weight)
        {
            if (indices.TryGetValue(item, out int idx))
            {
                weights[item] = weight;
                // A changed weight can move the item either way, so it is sifted up and then down,
                // and at most one of the two moves it.
                HeapifyUp(idx);
                HeapifyDown(idx);
                return false;
            }
            else
            {
                indices[item] = items.Count;
                items.Add(item);
                weights[item] = weight;

                HeapifyUp(items.Count - 1);
                return true;
            }
        }

        public bool Remove(int item)
        {
            if (!indices.TryGetValue(item, out int idx))
                return false;

            RemoveAt(idx);
            return true;
        }

        public int Peek()
        {
            // Peek and Pop throw InvalidOperationException on an empty heap.
            if (items.Count == 0)
                throw new InvalidOperationException("Heap is empty");

            return items[0];
        }

        public int Peek(out double weight)
        {
            if (items.Count == 0)
                throw new InvalidOperationException("Heap is empty");

            weight = weights[items[0]];
            return items[0];
        }

        public int Pop()
        {
            if (items.Count == 0)
                throw new InvalidOperationException("Heap is empty");

            return RemoveAt(0);
        }

        public int Pop(out double weight)
        {
            if (items.Count == 0)
                throw new InvalidOperationException("Heap is empty");

            weight = weights[items[0]];
            return RemoveAt(0);
        }

        private int RemoveAt(int index)
        {
            var removedItem = items[index];

            // by swapping the last element with the removed one, that becomes the only element in the wrong place, so we can replace it with pop
            Swap(index, Count - 1);
            weights.Remove(removedItem);
            indices.Remove(removedItem);
            items.RemoveAt(Count - 1);

            // once in a while the last item will also be the removed one, meaning there's nothing left to do here
            if (index < items.Count)
            {
                HeapifyDown(index);
                HeapifyUp(index);
            }

            return removedItem;
        }

        private void HeapifyUp(int index)
        {
            while (index > 0)
            {
                var parent = Parent(index);
                // Stops once the parent comes first; otherwise the item climbs one level per step.
                if (IsBefore(parent, index))
                    break;

                Swap(parent, index);
                index = parent;
            }
        }

        private void HeapifyDown(int index)
        {
            while (true)
            {
                var left = Left(index);
                var right = Right(index);

                // Picks whichever of the item and its two children should come first, ignoring any
                // child at or beyond Count.
                var curMax = index;

                if (left < Count && IsBefore(left, curMax))
                    curMax = left;

                if (right < Count && IsBefore(right, curMax))
                    curMax = right;

                if (curMax == index)
                    break;

                Swap(index, curMax);
                index = curMax;
            }
        }

        private bool IsBefore(int lhs, int rhs)
        {
            var lItem = items[lhs];
            var rItem = items[rhs];
            var lWeight = weights[lItem];
            var rWeight = weights[rItem];

            // In a min heap the smaller weight comes first, then the smaller id; in a max heap the
            // larger weight comes first, then the larger id, so equal weights for ids 3 and 7 put
            // 7 on top.
            if (!maxHeap)
            {
                if (lWeight < rWeight)
                    return true;
                if (lWeight > rWeight)
                    return false;
                return lItem < rItem;
            }
            else
            {
                if (lWeight > rWeight)
                    return true;
                if (lWeight < rWeight)
                    return false;
                return lItem > rItem;
            }
        }

        private void Swap(int i, int j)
        {
            // Positions are updated from the old slots before the items are exchanged.
            indices[items[i]] = j;
            indices[items[j]] = i;
            (items[j], items[i]) = (items[i], items[j]);
        }

        /// <summary>
        /// Array layout with the root at 0: the children of 2 are 5 and 6, and the parent of both
        /// is 2.
        /// </summary>
        private static int Parent(int index) => (index - 1) / 2;

        private static int Left(int index) => (index * 2) + 1;

        private static int Right(int index) => (index * 2) + 2;
    }
}
