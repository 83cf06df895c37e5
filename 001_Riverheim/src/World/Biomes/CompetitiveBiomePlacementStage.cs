/*
 * Fills the tiles the conditional placement left as Biome.None by letting the configured biomes
 * compete for them. With no non-trivial config the gaps stay and a warning is logged; with one,
 * that biome takes every gap. With several, biomes first claim free land tiles through
 * SingleBiomePlacement, driven by the selector chosen in config. Each placed biome then grows into
 * the remaining gaps by nearest distance, and any tile still empty takes the biome with the best
 * adjusted score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util.Debug;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class CompetitiveBiomePlacementStage : IGeneratorStage<TileData<Biome>>
    {
        public const string OUTPUT = "Biomes/CompetitivePlacement";

        [Lane]
        public Region region;
        [LaneConfig]
        public Config config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;
        [Resource("Flags/Base")]
        public TileData<TileFlags> flags;
        [Resource("Biomes/CompetitivePlacement/Scores")]
        public Dictionary<Biome, TileData<InertFloat>> scores;
        [Resource("Biomes/CompetitivePlacement/Origins")]
        public Dictionary<Biome, TileList> origins;
        [Resource("Biomes/ConditionalPlacement")]
        public TileData<Biome> biomes;

        public TileData<Biome> Compute() {
            // Tiles already assigned by the conditional stage are kept; only Biome.None tiles are
            // filled.
            MutableTileData<Biome> result = biomes.Copy();

            List<(Biome, BiomePlacementConfig)> configs = GetNonTrivialConfigs();

            switch (configs.Count) {
                case 0:
                    if (tiling.Tiles.Any(tile => result[tile] == Biome.None))
                        Logger.LogWarning($"No viable biome placement config found for region {region}");
                    break;
                case 1:
                    FillWithSingleBiome(configs[0].Item1, result);
                    break;
                default:
                    PlaceBiomesOnLand(result, configs);
                    ExpandBiomes(result, configs);
                    FillEmptyBiomesByAffinity(result);
                    break;
            }

            return result;
        }

        private List<(Biome, BiomePlacementConfig)> GetNonTrivialConfigs() =>
            config.biomes.All().Where(p => !p.Item2.IsTrivial).ToList();

        /// <summary>
        /// Fills water and land gaps alike, since no land flag is checked.
        /// </summary>
        private void FillWithSingleBiome(Biome biome, MutableTileData<Biome> result) {
            foreach (Tile tile in tiling.Tiles)
                if (result[tile] == Biome.None)
                    result[tile] = biome;
        }

        private void PlaceBiomesOnLand(MutableTileData<Biome> result, List<(Biome, BiomePlacementConfig)> configs) {
            // One TileSet of free land tiles is shared by every biome's placement.
            TileSet availableTiles = new TileSet(tiling);
            foreach (Tile tile in tiling.Tiles)
                if (flags[tile].IsLand && result[tile] == Biome.None)
                    availableTiles.Add(tile);

            var weights = new Dictionary<Biome, double>();
            var selectors = new Dictionary<Biome, SingleBiomePlacement>();
            foreach ((Biome biome, BiomePlacementConfig biomeConfig) in configs) {
                weights[biome] = biomeConfig.weight;
                selectors[biome] = new SingleBiomePlacement(biome, biomeConfig.scoring, scores[biome], origins[biome], availableTiles);
            }

            switch (config.selectionMethod) {
                case Config.SelectionMethod.Proportional: {
                    SimpleBiomeSelector selector = new SimpleBiomeSelector(availableTiles, weights, this.config.limit);
                    // Stops when no free land is left, the selector returns no biome, or the
                    // chosen biome's placement yields no tile.
                    while (availableTiles.Count > 0 && selector.Next(out Biome biome) && selectors[biome].Next(out Tile tile))
                        result[tile] = biome;
                    break;
                }
                case Config.SelectionMethod.MostUrgent: {
                    BiomeSelector selector = new BiomeSelector(tiling, availableTiles, weights, scores, this.config.limit);
                    // The selector is told about each placed tile through Next, and a false return
                    // from First or Next ends placement.
                    if (!selector.First(out var biome)) return;
                    while (availableTiles.Count > 0 && selectors[biome].Next(out Tile tile)) {
                        result[tile] = biome;
                        if (!selector.Next(tile, out biome)) break;
                    }
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ExpandBiomes(MutableTileData<Biome> result, List<(Biome, BiomePlacementConfig)> configs) {
            // Free tiles here include water, because the first pass only placed biomes on land.
            TileSet freeTiles = new TileSet(tiling);
            foreach (Tile tile in tiling.Tiles)
                if (result[tile] == Biome.None)
                    freeTiles.Add(tile);

            // (biome, distance)
            Dictionary<int, (Biome, double)> expansions = new Dictionary<int, (Biome, double)>();
            foreach ((Biome biome, _) in configs) {
                // Seeds are free tiles next to this biome, and distances run only through free
                // tiles. Tiles the biome cannot reach come out at double.MaxValue or more and are
                // skipped.
                TileData<InertFloat> distanceTransform = TilingUtility.DistanceTransform(tiling,
                    tile => tile.GetNeighbors().Any(neighbor => result[neighbor] == biome),
                    tile => freeTiles.Contains(tile));
                foreach (Tile tile in freeTiles.Unordered()) {
                    double distance = distanceTransform[tile];
                    if (distance >= double.MaxValue) continue;
                    if (expansions.ContainsKey(tile.Id)) {
                        // A biome only wins a tile with a strictly smaller distance, so ties go to
                        // the biome listed first in configs.
                        if (distance >= expansions[tile.Id].Item2) continue;
                    }
                    expansions[tile.Id] = (biome, distance);
                }
            }
            
            // Results are written only after every biome is measured, so one biome's expansion
            // does not seed another's in the same pass.
            foreach (int tileId in expansions.Keys)
                result[tiling.GetTile(tileId)] = expansions[tileId].Item1;
        }

        /// <summary>
        /// Tiles are filled in tiling order and written at once, so a tile filled earlier counts as
        /// a neighbour for later ones.
        /// </summary>
        private void FillEmptyBiomesByAffinity(MutableTileData<Biome> result) {
            HashSet<Biome> neighbors = new HashSet<Biome>();
            foreach (Tile tile in tiling.Tiles)
                if (result[tile] == Biome.None) {
                    foreach (Tile neighbor in tile.GetNeighbors())
                        neighbors.Add(result[neighbor]);
                    Biome bestBiome = Biome.None;
                    double bestScore = double.MinValue;
                    foreach (Biome biome in scores.Keys) {
                        InertFloat score = scores[biome][tile];
                        // A biome already present among the neighbours gets its score multiplied
                        // by 1 + overfillNeighborBonus: a score of 0.4 with bonus 0.5 becomes 0.6
                        // and beats an unbonused 0.55.
                        if (neighbors.Contains(biome)) score = score * (1 + config.overfillNeighborBonus);
                        if (score > bestScore) {
                            bestBiome = biome;
                            bestScore = score;
                        }
                    }
                    // The neighbour set is reused across tiles, so it is cleared after each one.
                    neighbors.Clear();
                    // If scores is empty, the tile stays Biome.None.
                    result[tile] = bestBiome;
                }
        }

        /// <summary>
        /// The selection of biomes is a process with callbacks. The <see cref="BiomeSelector"/>
        /// keeps a shortlist of biomes, to avoid calling the callback every time, which is important.
        /// The <see cref="SimpleBiomeSelector"/> is meant as a debugging fallback.
        /// </summary>
        [Serializable]
        public struct Config
        {
            public double limit;
            public double overfillNeighborBonus;
            public SelectionMethod selectionMethod;
            public AllBiomeConfig<BiomePlacementConfig> biomes;

            public enum SelectionMethod
            {
                Proportional,
                MostUrgent
            }
        }
    }
}
