/*
 * Splits mountain terrain into separate mountains and then rates their tiles.
 * MountainPartitioningStage labels connected groups of mountain tiles whose edge proximity is
 * non-negative. It then grows those labels outward over the remaining mountain tiles and records
 * how far each grown tile lies from its label's core. Mountain tiles the growth never reaches are
 * marked FULLY_TRIMMED. MountainQualityStage reads those labels and gathers each label's area,
 * span and neighbouring labels. It combines them with each tile's height, roughness and distance
 * from the origin into a sigmoid-squashed score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Height.Mountains {
    // Separate different mountains into separate partitions and identify which
    // mountain tiles are completely trimmed, which is useful for score.

    [Producer(PARTITIONS, OVERSTRETCH)]
    [Fork("Region")]
    public class MountainPartitioningStage : IGeneratorStage<(TileData<int>, TileData<InertFloat>)> {
        public const string PARTITIONS = "Heights/MountainPartitions";
        public const string OVERSTRETCH = "Heights/MountainPartitionsOverstretch";

        /// <summary>
        /// Both markers are compared by value throughout both stages, so a real mountain label that
        /// equalled either one would be treated as lowland or trimmed.
        /// </summary>
        public const int LOWLAND = -1;
        public const int FULLY_TRIMMED = -2;

        [Config]
        public CommonConfig commonConfig;

        [Resource("Regions/Tiling")]
        public Tiling tiling;

        [Resource("Heights/ShapedHeights")]
        public TileData<InertFloat> heights;

        [Resource("Heights/MountainEdgeProximity")]
        public TileData<InertFloat> proximity;

        /// <summary>
        /// Partitions must exist before expansion, because the expansion queue is seeded only from
        /// tiles next to an existing label; core tiles keep the default overstretch value from
        /// CreateData.
        /// </summary>
        public (TileData<int>, TileData<InertFloat>) Compute() {
            var result = CreatePartitions();
            var overstretch = tiling.CreateData<InertFloat>();
            ExpandPartitions(result, overstretch);
            return (result, overstretch);
        }

        // Create the initial partitions
        private MutableTileData<int> CreatePartitions() {
            // Mountain tiles with non-negative edge proximity are grouped into
            // connected components; all other tiles receive ID LOWLAND.
            return TilingUtility.MarkConnectedComponents(tiling, (tile) => IsMountain(tile) && proximity[tile] >= 0);
        }

        // Expands partitions out to make the edges aesthetically nicer.
        private void ExpandPartitions(MutableTileData<int> mountainIds, MutableTileData<InertFloat> overstretch) {
            // Every tile put in the queue is removed from this set first, so by the end it holds
            // exactly the mountain tiles that expansion never reached.
            var active = new TileSet(tiling);

            // Collect mountain tiles that are not yet part of any partition.
            foreach (var tile in tiling.Tiles)
                if (IsMountain(tile) && mountainIds[tile] == LOWLAND)
                    active.Add(tile);

            // A queue of tiles that need to be assigned to a neighboring partition.
            var toAssign = new TileQueue(tiling);

            // Only tiles touching a labelled tile seed the queue, so labels grow in rings: seeds
            // are one step from a core, the tiles they enqueue are two steps away, and so on.
            foreach (var tile in active.ConsistentOrdering()) {
                // Any such tile that has a neighbor within a partition is
                // a candidate for expansion.
                if (tile.GetNeighbors().Any(neighbor => mountainIds[neighbor] != LOWLAND)) {
                    active.Remove(tile);
                    toAssign.Enqueue(tile);
                }
            }

            // Expand the mountains out greedily.
            while (toAssign.Count > 0) {
                var tile = toAssign.Dequeue();

                // These track the nearest already-labelled mountain neighbour by squared centre
                // distance; the comparison is strict, so on a tie the first neighbour found wins.
                var bestNeighbor = default(Tile);
                var smallestDistance = double.MaxValue;
                var closestId = FULLY_TRIMMED;

                foreach (var neighbor in tile.GetNeighbors()) {
                    if (!IsMountain(neighbor)) continue;
                    // A neighbour counts as labelled for any value other than LOWLAND, so a tile
                    // grown earlier in this loop can pass its label on just as a core tile can.
                    if (mountainIds[neighbor] != LOWLAND) {
                        var distance = (tile.Center - neighbor.Center).SqrLength;
                        if (distance < smallestDistance) {
                            bestNeighbor = neighbor;
                            smallestDistance = distance;
                            closestId = mountainIds[neighbor];
                        }
                    } else {
                        // This tile is next in the expansion queue, unless it is queued already.
                        // Unlabelled neighbours are queued before the current tile is labelled, so
                        // by the time they are dequeued this tile already carries a label they can
                        // take.
                        if (active.Remove(neighbor))
                            toAssign.Enqueue(neighbor);
                    }
                }

                // Overstretch adds up path length: if a seed's nearest core neighbour has
                // overstretch 0 and lies 1.5 units away (squared distance 2.25), the seed gets
                // 1.5, and a tile 2 units beyond that seed gets 3.5.
                mountainIds[tile] = closestId;
                overstretch[tile] = overstretch[bestNeighbor] +
                    Rmath.Sqrt(smallestDistance);
            }

            // What is left was never next to any grown tile: mountain tiles that no chain of
            // mountain neighbours links to a partition.
            foreach (var tile in active.Unordered())
                mountainIds[tile] = FULLY_TRIMMED;
        }

        /// <summary>
        /// A tile is mountain exactly when its height is at or above mountainHeight, the same
        /// threshold that MountainQualityStage subtracts in its height terms.
        /// </summary>
        private bool IsMountain(Tile tile) {
            return heights[tile] >= commonConfig.mountainHeight;
        }
    }

    // Score for mountain tiles, combining traits of the tile's partition
    // with local height and roughness scores.

    [Producer(OUTPUT)]
    [Fork("Region")]
    public class MountainQualityStage : IGeneratorStage<TileData<InertFloat>> {
        public const string OUTPUT = "Heights/MountainQuality";

        [Config]
        public CommonConfig commonConfig;

        [LaneConfig]
        public Config config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;

        [Resource("Heights/ShapedHeights")]
        public TileData<InertFloat> heights;

        [Resource("Heights/MountainEdgeProximity")]
        public TileData<InertFloat> proximity;

        [Resource(MountainPartitioningStage.PARTITIONS)]
        public TileData<int> partitions;

        [Resource("Heights/RoughnessAnalyzer")]
        public RoughnessAnalyzer roughnessAnalyzer;

        [Serializable]
        public struct PartitionScoringConfig {
            public double trimmed;
            public double area;
            public double span;
            public double neighbors;
        }

        /// <summary>
        /// Because a record is a reference type, ComputeTraits can fetch an entry and update its
        /// fields in place without storing it back into the dictionary.
        /// </summary>
        private record PartitionTraits {
            public double area;
            public double span;
            public HashSet<int> neighbors;
        }

        [Serializable]
        public struct Config {
            public PartitionScoringConfig partitionScoring;

            public double heightScoringMultiplier;
            public MountainUtility.HeightScoreConfig heightScoring;

            public double localScoreMultiplier;
            public MountainUtility.RoughnessScoreConfig roughnessScoring;

            public double distanceScoreMultiplier;
            public double temperature;
            public bool useNewScore;
            public MountainUtility.MountainScoringConfig localScoring;
        }

        public TileData<InertFloat> Compute() {
            var traits = ComputeTraits();

            // ComputeTraits creates an entry for every label except LOWLAND, including
            // FULLY_TRIMMED, so this lookup cannot miss; LOWLAND tiles score 0 and skip the
            // sigmoid.
            return tiling.CreateData<InertFloat>((tile) => partitions[tile] != MountainPartitioningStage.LOWLAND
                ? Score(tile, partitions[tile], traits[partitions[tile]])
                : 0.0);
        }

        private double Score(Tile tile, int partitionId, PartitionTraits traits) {
            var score = 0.0;

            // All trimmed tiles share one label, so their pooled traits are ignored and they get
            // one flat weight instead.
            if (partitionId == MountainPartitioningStage.FULLY_TRIMMED) {
                score += config.partitionScoring.trimmed;
            } else {
                // Area enters as its square root, so a mountain four times larger adds only twice
                // as much; an area of 100 contributes 10 times the area weight.
                score += config.partitionScoring.area * Rmath.Sqrt(traits.area);
                score += config.partitionScoring.span * traits.span;
                score += config.partitionScoring.neighbors * traits.neighbors.Count;
            }

            // Both branches compute roughness from the same heights; the new one uses the
            // analyzer-based MountainScore, and the old one adds height above threshold plus the
            // older roughness score.
            if (config.useNewScore) {
                score += config.localScoreMultiplier * MountainUtility.MountainScore(
                    heights[tile], commonConfig.mountainHeight,
                    HeightUtility.ComputeRoughness(tile, heights), roughnessAnalyzer,
                    config.localScoring);
            } else {
                score += config.heightScoringMultiplier * (heights[tile] - commonConfig.mountainHeight);
                score += config.localScoreMultiplier * MountainUtility.MountainRoughnessScore(HeightUtility.ComputeRoughness(tile, heights),
                    config.roughnessScoring);
            }
            
            // This adds a term proportional to the distance of the tile's centre from the origin
            // of the tiling's coordinates.
            score += config.distanceScoreMultiplier * tile.Center.Length;

            // Temperature controls how sharply the summed score is squashed by the sigmoid.
            return Functions.Sigmoid(score, config.temperature);
        }

        private Dictionary<int, PartitionTraits> ComputeTraits() {
            var result = new Dictionary<int, PartitionTraits>();

            foreach (var tile in tiling.Tiles) {
                var id = partitions[tile];
                if (id == MountainPartitioningStage.LOWLAND) continue;
                if (!result.ContainsKey(id))
                    result[id] = new PartitionTraits() { area = 0.0, span = double.MinValue, neighbors = new() };

                var partition = result[id];
                partition.area += tile.Area;
                // Span is the largest edge proximity found in the partition, not a geometric
                // width.
                partition.span = Rmath.Max(partition.span, proximity[tile]);

                foreach (var neighbor in tile.GetNeighbors()) {
                    // Neighbour IDs go into a set, so a partition touching another along many
                    // tiles counts it once; FULLY_TRIMMED also counts as a neighbour here.
                    if (partitions[neighbor] != id && partitions[neighbor] != MountainPartitioningStage.LOWLAND)
                        partition.neighbors.Add(partitions[neighbor]);
                }
            }

            return result;
        }
    }
}
