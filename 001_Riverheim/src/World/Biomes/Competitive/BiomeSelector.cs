/*
 * Picks which biome claims each tile in turn, so that each biome ends up with a share of the free
 * tiles in proportion to its weight. A biome's priority is its remaining quota divided by its
 * remaining affinity score over the tiles still free. A biome with many tiles left to place but
 * little matching land left is therefore served first. First picks the opening biome, and each
 * later call to Next takes the tile just assigned, removes its scores from every biome's total and
 * picks again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Biomes.Competitive
{
    public class BiomeSelector
    {
        private readonly IntHeap heap;
        private readonly Dictionary<Biome, TileData<InertFloat>> scores;
        private readonly Dictionary<Biome, int> leftToPlace;
        private readonly Dictionary<Biome, double> totalScores;

        public BiomeSelector(Tiling tiling, TileSet freeTiles, Dictionary<Biome, double> weights, Dictionary<Biome, TileData<InertFloat>> scores, double limit)
        {
            // Number of tiles to hand out; for example, 200 free tiles with a limit of 0.5 gives
            // 100.
            var multStart = freeTiles.Count * limit;
            var weightSum = weights.Sum(kv => kv.Value);
            this.scores = scores;

            heap = new IntHeap(HeapType.Max);
            leftToPlace = new Dictionary<Biome, int>();
            totalScores = new Dictionary<Biome, double>();

            var tileList = new TileList(tiling);
            foreach (var tile in freeTiles.ConsistentOrdering())
                tileList.Add(tile);

            foreach (var biome in weights.Keys)
            {
                // The quota is the floored weighted share: with 100 to place and weights 3 and 1,
                // the biomes get 75 and 25, and flooring can leave the sum slightly under the
                // total.
                leftToPlace[biome] = Rmath.FloorToInt(multStart * weights[biome] / weightSum);
                totalScores[biome] = 0;

                foreach (var tile in tileList)
                    totalScores[biome] += scores[biome][tile];

                if (leftToPlace[biome] > 0)
                    heap.AddOrUpdate((short)biome, leftToPlace[biome] / totalScores[biome]);
            }
        }

        public bool First(out Biome selectedBiome)
        {
            if (heap.Count == 0)
            {
                selectedBiome = Biome.None;
                return false;
            }

            selectedBiome = (Biome)(short)heap.Peek();

            // First does not re-rank the heap after this decrement; Next recomputes every priority
            // before it picks.
            leftToPlace[selectedBiome]--;
            if (leftToPlace[selectedBiome] <= 0)
                heap.Remove((short)selectedBiome);

            return true;
        }

        public bool Next(in Tile tile, out Biome selectedBiome)
        {
            if (heap.Count == 0)
            {
                selectedBiome = Biome.None;
                return false;
            }

            // The keys are copied first so the loop never enumerates the dictionary it writes
            // into.
            foreach (var biome in totalScores.Keys.ToArray())
            {
                totalScores[biome] -= scores[biome][tile];

                // Only biomes still in the heap are re-ranked, so a biome whose quota is used up
                // keeps losing score but is never added back.
                if (heap.Contains((short)biome))
                    heap.AddOrUpdate((short)biome, leftToPlace[biome] / totalScores[biome]);
            }

            selectedBiome = (Biome)(short)heap.Peek();
            leftToPlace[selectedBiome]--;
            if (leftToPlace[selectedBiome] <= 0)
                heap.Remove((short)selectedBiome);

            return true;
        }
    }
}
