/*
 * Converts part of each source biome's land into its configured replacement biome, using the
 * scores and origins from BiomeReplacementScoreStage. Compute copies the competitive placement and
 * gathers the land tiles of every source biome into a TileSet. It then runs ReplaceBiome once per
 * source, which draws tiles from a SingleBiomePlacement over that set until a rate-based budget
 * runs out.
 */
using System;
using System.Collections.Generic;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class BiomeReplacementStage : IGeneratorStage<TileData<Biome>>
    {
        public const string OUTPUT = "Biomes";

        [LaneConfig]
        public Config config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;
        [Resource("Flags/Extended")]
        public TileData<ExtendedTileFlags> flags;
        [Resource(BiomeReplacementScoreStage.SCORES)]
        public Dictionary<Biome, TileData<InertFloat>> scores;
        [Resource(BiomeReplacementScoreStage.ORIGINS)]
        public Dictionary<Biome, TileList> origins;
        [Resource(CompetitiveBiomePlacementStage.OUTPUT)]
        public TileData<Biome> biomes;

        public TileData<Biome> Compute() {
            // Working on a copy leaves the input map untouched. Sources are read from biomes, so a
            // tile replaced earlier does not change which tiles count as source.
            MutableTileData<Biome> result = biomes.Copy();

            Dictionary<Biome, List<Biome>> replacementMap = config.ReplacementMap();
            Dictionary<Biome, TileSet> sourceTiles = new Dictionary<Biome, TileSet>();
            foreach (Biome sourceBiome in replacementMap.Keys)
                sourceTiles[sourceBiome] = new TileSet(tiling);

            foreach (Tile tile in tiling.Tiles) {
                Biome biome = biomes[tile];
                if (!replacementMap.TryGetValue(biome, out List<Biome> replacements)) continue;
                // Water tiles of a source biome are never candidates.
                if (!flags[tile].IsLand) continue;
                sourceTiles[biome].Add(tile);
            }

            foreach (Biome sourceBiome in replacementMap.Keys)
                ReplaceBiome(result, sourceTiles[sourceBiome], replacementMap[sourceBiome]);

            return result;
        }

        private void ReplaceBiome(MutableTileData<Biome> result, TileSet sourceTiles, List<Biome> targetBiomes) {
            // Only one target per source is handled; a second target throws.
            if (targetBiomes.Count > 1)
                throw new NotImplementedException("Multiple replacement targets not supported yet.");

            Biome targetBiome = targetBiomes[0];
            var replacementConfig = config.biomes.Get(targetBiome);

            SingleBiomePlacement placement = new SingleBiomePlacement(targetBiome, replacementConfig.placement,
                scores[targetBiome], origins[targetBiome], sourceTiles);

            // The budget is the floor of rate times the number of source land tiles: rate 0.25
            // over 103 tiles gives 25.
            int candidatesLeft = Rmath.FloorToInt(replacementConfig.rate * sourceTiles.Count);

            while (sourceTiles.Count > 0 && placement.Next(out Tile tile)) {
                // The budget is checked after Next has drawn a tile. With 25 left, exactly 25
                // tiles change and the 26th drawn tile is dropped; a budget of 0 replaces nothing.
                if (candidatesLeft-- <= 0) break;
                result[tile] = targetBiome;
            }
        }

        /// <summary>
        /// Source biomes are where the configured, rarer biomes are supposed to be.
        /// The configured biomes act as biomes to replace others with.
        /// </summary>
        [Serializable]
        public struct Config
        {
            public AllBiomeConfig<BiomeReplacementConfig> biomes;

            /// <summary>
            /// Inverts the per-target config into a source-to-targets map and skips trivial
            /// entries. If Swamp names Marsh as its source, the map holds Marsh mapped to a list
            /// containing Swamp.
            /// </summary>
            public Dictionary<Biome, List<Biome>> ReplacementMap() {
                Dictionary<Biome, List<Biome>> result = new Dictionary<Biome, List<Biome>>();
                foreach ((Biome targetBiome, var biomeConfig) in biomes.All()) {
                    if (biomeConfig.IsTrivial) continue;
                    Biome sourceBiome = biomeConfig.source;
                    if (!result.ContainsKey(sourceBiome))
                        result[sourceBiome] = new List<Biome>();
                    result[sourceBiome].Add(targetBiome);
                }
                return result;
            }
        }
    }
}
