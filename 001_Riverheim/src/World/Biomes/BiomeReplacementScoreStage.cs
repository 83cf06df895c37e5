/*
 * Scores, per tile, how well each replacement biome fits to take over parts of its source biome,
 * and picks seed tiles where it fits best. Compute inverts the replacement config into a
 * source-to-targets map. It builds one ReplacementAffinity per target from the patch geometry of
 * its source biome, and turns those into randomized, normalized scores over the source's land
 * tiles. It then takes spaced local maxima of each score map as origins. Both dictionaries are
 * keyed by target biome and are read by BiomeReplacementStage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes
{
    [Producer(SCORES, ORIGINS)]
    [Fork("Region")]
    public class BiomeReplacementScoreStage : IGeneratorStage<(Dictionary<Biome, TileData<InertFloat>> scores, Dictionary<Biome, TileList> origins)>
    {
        public const string SCORES = "Biomes/Replacement/Scores";
        public const string ORIGINS = "Biomes/Replacement/Origins";

        [Random("Biomes/ReplacementScoring")]
        public RandomDirectory random;
        [LaneConfig]
        public Config config;
        [LaneConfig]
        public BiomeReplacementStage.Config replacementConfig;

        [Resource("Regions/Tiling")]
        public Tiling tiling;
        [Resource("Flags/Extended")]
        public TileData<ExtendedTileFlags> flags;
        [Resource(CompetitiveBiomePlacementStage.OUTPUT)]
        public TileData<Biome> biomes;
        [Resource("Biomes/Affinities")]
        public Dictionary<Biome, BiomeAffinity> baseAffinities;

        public (Dictionary<Biome, TileData<InertFloat>> scores, Dictionary<Biome, TileList> origins) Compute() {
            Dictionary<Biome, List<Biome>> replacementMap = replacementConfig.ReplacementMap();
            Dictionary<Biome, ReplacementAffinity> affinities = ComputeAffinities(replacementMap);
            Dictionary<Biome, TileData<InertFloat>> scores = ComputeScores(replacementMap, affinities);
            Dictionary<Biome, TileList> origins = ComputeOrigins(scores);
            return (scores, origins);
        }

        private Dictionary<Biome, ReplacementAffinity> ComputeAffinities(Dictionary<Biome, List<Biome>> replacementMap) {
            Dictionary<Biome, ReplacementAffinity> result = new Dictionary<Biome, ReplacementAffinity>();
            // The patch geometry input is computed once per source biome and shared by every
            // target that replaces it.
            foreach (Biome sourceBiome in replacementMap.Keys) {
                ReplacementAffinity.Input input = ComputeInput(sourceBiome);
                // The target is looked up in baseAffinities with the dictionary indexer, so a
                // target without a base affinity throws KeyNotFoundException.
                foreach (Biome targetBiome in replacementMap[sourceBiome])
                    result[targetBiome] = new ReplacementAffinity(input, baseAffinities[targetBiome],
                        config.affinity.Get(targetBiome));
            }
            return result;
        }

        private ReplacementAffinity.Input ComputeInput(Biome biome) {
            // Patches are connected components of land tiles of the source biome; every other tile
            // is left UNMARKED.
            MutableTileData<int> patchIds = TilingUtility.MarkConnectedComponents(tiling,
                tile => flags[tile].IsLand && biomes[tile] == biome);

            // Sums tile areas per patch id, creating the entry the first time an id is seen. The
            // radius is later the square root of the area, so a patch of area 400 gets radius 20.
            Dictionary<int, double> patchAreas = new Dictionary<int, double>();
            foreach (Tile tile in tiling.Tiles) {
                int patchId = patchIds[tile];
                if (patchId == TilingUtility.UNMARKED) continue;
                if (!patchAreas.ContainsKey(patchId))
                    patchAreas[patchId] = 0;
                patchAreas[patchId] += tile.Area;
            }

            // The distance transform is seeded at source-biome tiles that touch water or another
            // biome and is limited to source-biome land. This gives each tile its distance inward
            // from its patch edge.
            return new ReplacementAffinity.Input {
                boundaryProximity = TilingUtility.DistanceTransform(tiling,
                    tile => tile.GetNeighbors().Any(neighbor =>
                        flags[neighbor].IsWater || biomes[neighbor] != biome),
                    tile => flags[tile].IsLand && biomes[tile] == biome),
                patchIds = patchIds,
                patchRadii = patchAreas.ToDictionary(pair => pair.Key, pair => Rmath.Sqrt(pair.Value))
            };
        }

        private Dictionary<Biome, TileData<InertFloat>> ComputeScores(Dictionary<Biome, List<Biome>> replacementMap,
            Dictionary<Biome, ReplacementAffinity> affinities) {
            Dictionary<Biome, TileData<InertFloat>> result = new Dictionary<Biome, TileData<InertFloat>>();

            // Noise amplitude never drops below 0.01; a configured 0 becomes 0.01.
            double randomness = Rmath.Max(0.01, config.randomness);

            foreach (Biome sourceBiome in replacementMap.Keys) {
                var scoringFunctions = new Dictionary<Biome, Func<Tile, double>>();
                foreach (Biome targetBiome in replacementMap[sourceBiome]) {
                    // Targets whose replacement config is trivial get no scoring function, and
                    // therefore no score map and no origins.
                    if (replacementConfig.biomes.Get(targetBiome).IsTrivial) continue;
                    // Each target gets its own random stream, keyed by its name, and noise is
                    // drawn by tile id. This keeps each tile's noise fixed for that target and
                    // separate from the noise of other targets.
                    var indexer = random.Indexer($"AffinityRandomization/{targetBiome}");
                    scoringFunctions[targetBiome] = (tile) => affinities[targetBiome].Get(tile) + indexer.Single(tile.Id).Range(randomness);
                }

                // Normalization compares only the targets of this source, over the land tiles of
                // the source biome.
                Dictionary<Biome, TileData<InertFloat>> normalizedScores = BiomeAffinityNormalization.Normalize(config.normalization,
                    tiling, tile => flags[tile].IsLand && biomes[tile] == sourceBiome, scoringFunctions);

                // Targets of different sources are merged into one dictionary keyed by target
                // biome.
                foreach (Biome targetBiome in normalizedScores.Keys)
                    result[targetBiome] = normalizedScores[targetBiome];
            }

            return result;
        }

        private Dictionary<Biome, TileList> ComputeOrigins(Dictionary<Biome, TileData<InertFloat>> scores) {
            Dictionary<Biome, TileList> result = new Dictionary<Biome, TileList>();
            foreach (Biome biome in scores.Keys) {
                // Origins are local maxima of a target's score map, with config.originSpacing
                // passed as the spacing between them.
                result[biome] = TilingUtility.FindLocalMaxima(tiling, scores[biome], config.originSpacing);
            }
            return result;
        }

        /// <summary>
        /// Per-target affinity: the base biome affinity plus two curve terms, one on the tile's
        /// distance from its patch edge and one on the radius of its patch.
        /// </summary>
        private class ReplacementAffinity
        {
            private readonly BiomeAffinity baseAffinity;
            private readonly PiecewiseCurve boundaryProximityCurve;
            private readonly PiecewiseCurve patchRadiusCurve;
            private readonly Input input;

            public ReplacementAffinity(Input input, BiomeAffinity baseAffinity, BiomeReplacementAffinityConfig affinityConfig) {
                this.input = input;
                this.baseAffinity = baseAffinity;
                this.boundaryProximityCurve = new PiecewiseCurve(affinityConfig.boundaryProximity);
                this.patchRadiusCurve = new PiecewiseCurve(affinityConfig.patchRadius);
            }

            /// <summary>
            /// Callers must pass tiles inside a source patch, because patchRadii only holds entries
            /// for marked patch ids.
            /// </summary>
            public double Get(Tile tile) {
                return baseAffinity.Get(tile)
                       + boundaryProximityCurve.Eval(input.boundaryProximity[tile])
                       + patchRadiusCurve.Eval(input.patchRadii[input.patchIds[tile]]);
            }

            /// <summary>
            /// Geometry of one source biome's patches, shared by the affinities of all its targets.
            /// </summary>
            public class Input
            {
                public TileData<InertFloat> boundaryProximity;
                public TileData<int> patchIds;
                public Dictionary<int, double> patchRadii;
            }
        }

        /// <summary>
        /// Specifies an additive contribution for each biome affinity function,
        /// to be added to the core biome affinity when evaluating the scores for
        /// biome replacement.
        /// </summary>
        [Serializable]
        public struct Config
        {
            /// <summary>
            /// Specifies additive contributions of extra affinity functions.
            /// </summary>
            public AllBiomeConfig<BiomeReplacementAffinityConfig> affinity;

            /// <summary>
            /// Specifies how the various affinity functions combine.
            /// </summary>
            public BiomeAffinityNormalization.Config normalization;

            /// <summary>
            /// Specifies the expected spacing of replacement biomes.
            /// </summary>
            public double originSpacing;

            /// <summary>
            /// Specifies the percentage of adjusted affinity in random noise.
            /// </summary>
            public double randomness;
        }
    }
}
