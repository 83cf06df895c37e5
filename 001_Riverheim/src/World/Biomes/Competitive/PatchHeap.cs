/*
 * Keeps a max-heap of candidate tiles for each patch and a heap of patch heads, so Pop always
 * returns the best tile across all patches. A head's priority is its patch's best tile weight
 * times the patch weight last passed to AddOrUpdate. A patch heap is built lazily from the origin
 * callback the first time the patch is touched, and until then its head uses the origin's own
 * weight. The same tile may be queued in several patches, so the count is of queued entries, not
 * of distinct tiles.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Biomes.Competitive
{
    public class PatchHeap
    {
        public delegate (Tile, double) GetOrigin(int patchId);

        private readonly IntHeap heads;
        private readonly Dictionary<int, TileHeap> patches;
        private readonly Dictionary<int, double> patchWeights;
        private readonly GetOrigin getOrigin;
        private int uninitCount;
        private int tileCount;

        public PatchHeap(int patchCount, GetOrigin getOrigin)
        {
            heads = new IntHeap(HeapType.Max);
            patches = new Dictionary<int, TileHeap>();
            patchWeights = new Dictionary<int, double>();

            uninitCount = patchCount;
            // Each patch starts with its origin pending, so the count begins at one per patch even
            // though no tile heap exists yet.
            tileCount = uninitCount;
            for (var i = 0; i < patchCount; i++)
                heads.AddOrUpdate(i, getOrigin(i).Item2);

            this.getOrigin = getOrigin;
        }

        public int Count() => tileCount;

        /// <summary>
        /// Calling this on an untouched patch builds its heap from the origin as a side effect.
        /// </summary>
        public bool Contains(int patchId, Tile tile, out double weight)
            => GetPatch(patchId).Contains(tile, out weight);

        public (int, Tile) Pop()
        {
            // Throws when no patch has tiles left, so callers check Count first.
            var patchId = heads.Peek();
            var tile = GetPatch(patchId).Pop();
            UpdateHead(patchId);
            --tileCount;

            return (patchId, tile);
        }

        public void AddOrUpdate(int patchId, Tile tile, double weight, double patchWeight)
        {
            if (GetPatch(patchId).AddOrUpdate(tile, weight))
                ++tileCount;
            patchWeights[patchId] = patchWeight;
            UpdateHead(patchId);
        }

        private TileHeap GetPatch(int patchId)
        {
            if (!patches.ContainsKey(patchId))
            {
                var (tile, weight) = getOrigin(patchId);
                patches[patchId] = TileHeap.InitMax(tile, weight);
                // A new patch weighs 0, so any head recomputed by UpdateHead scores 0 until
                // AddOrUpdate supplies a patch weight.
                patchWeights[patchId] = 0;
                --uninitCount;
            }

            return patches[patchId];
        }

        private void UpdateHead(int patchId)
        {
            // An emptied patch leaves the head heap and rejoins only when AddOrUpdate queues a
            // tile for it again.
            if (patches[patchId].Count == 0)
            {
                heads.Remove(patchId);
                return;
            }

            patches[patchId].Peek(out var weight);
            heads.AddOrUpdate(patchId, weight * patchWeights[patchId]);
        }
    }
}
