/*
 * Grows one biome outward from its seed tiles and returns one newly claimed tile per call to Next.
 * Candidate tiles sit in a PatchHeap with one patch per seed. Each pop yields the best patch and
 * tile, and once the tile is claimed its free neighbours are queued or reweighted. A neighbour's
 * weight starts at its affinity and grows each time another tile of the same patch touches it,
 * which favours compact patches. The patch-size score lowers a patch's priority once its area
 * passes the reference size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Biomes.Competitive
{
    public class SingleBiomePlacement
    {
        [Serializable]
        public struct Config
        {
            public double cohesionBonusAdd;
            public double cohesionBonusMul;
            public double targetPatchSize;
            public double patchSizeTemp;
        }

        private readonly PatchHeap heap;
        private readonly Biome biome;
        private readonly Config config;
        private readonly TileData<InertFloat> affinity;
        private readonly TileSet freeTiles;
        private readonly Dictionary<int, double> patchAreas;

        public SingleBiomePlacement(Biome biome, Config config, TileData<InertFloat> affinity, TileList seedingPoints, TileSet freeTiles)
        {
            this.biome = biome;
            this.config = config;
            this.affinity = affinity;
            this.freeTiles = freeTiles;

            // Each seed's origin weight is its own affinity.
            heap = new PatchHeap(
                seedingPoints.Count,
                patchId =>
                {
                    var tile = seedingPoints[patchId];
                    return (tile, (double)affinity[tile]);
                }
            );

            patchAreas = new Dictionary<int, double>();
        }

        public bool Next(out Tile tile)
        {
            while (heap.Count() > 0)
            {
                var (patchId, newTile) = heap.Pop();

                // A tile can be queued by several patches, so any popped entry whose tile is no
                // longer free is dropped and the loop pops again.
                if (freeTiles.Contains(newTile))
                {
                    tile = newTile;
                    freeTiles.Remove(tile);

                    patchAreas.TryAdd(patchId, 0);
                    patchAreas[patchId] += tile.Area;

                    foreach (var t in tile.GetNeighbors())
                    {
                        if (freeTiles.Contains(t))
                        {
                            double newWeight;
                            if (heap.Contains(patchId, t, out var oldWeight))
                            {
                                // Each repeat contact adds the affinity scaled by
                                // cohesionBonusMul, plus cohesionBonusAdd, with a floor of 0; old
                                // 1.0, affinity 0.5, mul 2 and add 0.1 give 2.1.
                                newWeight = Rmath.Max(0, oldWeight + affinity[t] * config.cohesionBonusMul + config.cohesionBonusAdd);
                            }
                            else
                            {
                                newWeight = affinity[t];
                            }

                            // Vary tile affinity by patch size
                            heap.AddOrUpdate(patchId, t, newWeight, PatchAreaScore(patchId));
                        }
                    }

                    return true;
                }
            }

            Util.Debug.Logger.LogWarning($"SingleBiomePlacement[{biome}]: no patches left");
            tile = default;
            return false;
        }

        private double PatchAreaScore(int patchId)
        {
            // A temperature of 0 falls back to tau 1 instead of dividing by zero.
            var tau = config.patchSizeTemp == 0 ? 1 : 1 / config.patchSizeTemp;
            // The reference area is the target size squared, and a result of 0 turns the score
            // into a constant 1.
            var patchRefSize = config.targetPatchSize * config.targetPatchSize;

            if (patchRefSize != 0)
                return Rmath.Exp(-tau * ((patchAreas[patchId] / patchRefSize) - 1));
            else
                return 1;
        }
    }
}
