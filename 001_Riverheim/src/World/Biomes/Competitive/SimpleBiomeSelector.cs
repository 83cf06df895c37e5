/*
 * Hands out one biome per call until each reaches a tile target in proportion to its weight,
 * interleaving biomes by how much of their target is still unfilled. Every biome starts at
 * priority 1, and ties go to the larger biome value, because that is how the heap breaks ties.
 */
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Biomes.Competitive
{
    public class SimpleBiomeSelector
    {
        private readonly IntHeap heap;
        private readonly Dictionary<Biome, int> currentCounts;
        private readonly Dictionary<Biome, int> targetCounts;

        public SimpleBiomeSelector(TileSet freeTiles, Dictionary<Biome, double> weights, double usage)
        {
            var multStart = freeTiles.Count * usage;
            var weightSum = weights.Sum(kv => kv.Value);

            currentCounts = new Dictionary<Biome, int>();
            targetCounts = new Dictionary<Biome, int>();
            heap = new IntHeap(HeapType.Max);

            foreach (var biome in weights.Keys)
            {
                currentCounts[biome] = 0;
                targetCounts[biome] = Rmath.FloorToInt(multStart * weights[biome] / weightSum);

                // A biome whose floored target is 0 never enters the heap and is never returned.
                if (targetCounts[biome] > 0)
                    heap.AddOrUpdate((short)biome, 1);
            }
        }

        public bool Next(out Biome biome)
        {
            if (heap.Count == 0)
            {
                biome = Biome.None;
                return false;
            }

            biome = (Biome)(short)heap.Peek();
            currentCounts[biome]++;

            // A target of 4 drops to 0.75 after one pick and a target of 2 drops to 0.5, so the
            // larger target is picked next.
            if (currentCounts[biome] >= targetCounts[biome])
                heap.Remove((short)biome);
            else
                heap.AddOrUpdate((short)biome, (double)(targetCounts[biome] - currentCounts[biome]) / targetCounts[biome]);

            return true;
        }
    }
}
