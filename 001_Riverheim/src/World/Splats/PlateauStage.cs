/*
 * Places plateaus and crags on region tiles in three passes: mountain peaks, then coastal cliffs,
 * then hills. The passes share one occupied tile set, so a tile claimed by an earlier pass is
 * skipped by later ones, and the call order in Compute sets that priority. Each pass gates tiles
 * by sampling a biased noise field at the tile center against a spawn rate, plus height tests
 * against neighbors. Shape comes from the local height gradient, scaled by Clamp. Sizes come from
 * indexers keyed by tile id, so the output is repeatable per seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Biomes;
using Riverheim.World.Height;

namespace Riverheim.World.Splats
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class PlateauStage : IGeneratorStage<Splat[]>
    {
        public const string OUTPUT = "Splats/Plateaus";

        [Random("Plateaus")]
        public RandomDirectory random;

        [LaneConfig]
        public PlateauConfig config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;

        [Resource("Biomes/PostprocessedHeightMap")]
        public TileData<InertFloat> heights;

        [Resource("Biomes")]
        public TileData<Biome> biomes;

        public Splat[] Compute()
        {
            List<Splat> result = new List<Splat>();
            // Shared by all three passes; a tile enters it at most once, so no two passes build on
            // the same tile.
            TileSet occupiedTiles = new TileSet(tiling);

            AddMountainPeaks(result, occupiedTiles);
            AddCoastalCliffs(result, occupiedTiles);
            AddHills(result, occupiedTiles);

            return result.ToArray();
        }

        private void AddMountainPeaks(List<Splat> result, TileSet occupied)
        {
            PlateauMountainPeakConfig cfg = config.mountainPeaks;

            NoiseField spawnNoise = random.BiasedNoise2D("SpawnRate/MountainPeaks", config.spawnNoiseScale);
            RandomIndexer sizes = random.Indexer("Size");

            foreach (Tile tile in tiling.Tiles)
            {
                // A peak tile needs an allowed biome and a noise sample at or below spawnRate. All
                // its neighbors must also have allowed biomes, and each must lie at least
                // minHeightDiff below it.
                if (cfg.allowedBiomes.Get(biomes[tile]) && spawnNoise.Sample(tile.Center) <= cfg.spawnRate)
                {
                    if (tile.GetNeighbors().Any(neighbor => !cfg.allowedBiomes.Get(biomes[neighbor])))
                        continue;

                    // For example, a tile at height 100 with minHeightDiff 5 is rejected by a
                    // neighbor at 96 and accepted with one at 95.
                    if (tile.GetNeighbors().Any(neighbor => neighbor.Data(heights) > tile.Data(heights) - cfg.minHeightDiff))
                        continue;

                    // The tile is claimed only after every other test, so rejected tiles stay free
                    // for later passes; a tile already claimed is skipped.
                    if (!occupied.Add(tile))
                        continue;

                    // The gradient decides between plateau and crag, and it also supplies the
                    // plateau's incline and bulge direction.
                    Rfloat2 gradient = tile.ComputeRoughness(heights).Gradient;

                    // A steep enough peak becomes a plateau tilted and bulged along its gradient.
                    // A flatter one becomes a crag with cliffiness 1, raised by a random
                    // cragHeight drawn from the same Size stream.
                    if (gradient.Length >= cfg.cragThreshold)
                    {
                        result.Add(new Plateau
                        {
                            pos = tile.Center,
                            height = tile.Data(heights),
                            radius = Rmath.Lerp(sizes.Single(tile.Id).Value, cfg.size),
                            incline = Clamp(gradient, cfg.gradientClamping),
                            bulgeDirection = new Direction(gradient),
                            bulgeMagnitude = cfg.bulge
                        });
                    }
                    else
                    {
                        result.Add(new Crag
                        {
                            pos = tile.Center,
                            height = tile.Data(heights) + sizes.Single(tile.Id).Range(cfg.cragHeight),
                            radius = cfg.cragRadius,
                            terrace = cfg.cragTerrace,
                            cliffiness = 1d
                        });
                    }
                }
            }
        }

        private void AddCoastalCliffs(List<Splat> result, TileSet occupied)
        {
            NoiseField spawnNoise = random.BiasedNoise2D("SpawnRate/CoastalCliffs", config.spawnNoiseScale);
            RandomIndexer sizes = random.Indexer("Size");
            RandomIndexer bulges = random.Indexer("PlateauBulge");

            TileSet candidates = new TileSet(tiling);
            List<(Tile a, Tile b)> pairs = new List<(Tile, Tile)>();

            // Candidates lie within [minHeight, maxHeight] and pass the noise test. They also need
            // at least one neighbor below neighborHeight and must not be claimed already.
            foreach (Tile tile in tiling.Tiles)
            {
                if (tile.Data(heights) < config.coastalCliffs.minHeight)
                    continue;

                if (tile.Data(heights) > config.coastalCliffs.maxHeight)
                    continue;

                if (spawnNoise.Sample(tile.Center) > config.coastalCliffs.spawnRate)
                    continue;

                if (tile.GetNeighbors().All(neighbor => neighbor.Data(heights) >= config.coastalCliffs.neighborHeight))
                    continue;

                // Tiles are claimed as soon as they become candidates, so they stay occupied even
                // if their pair never produces a plateau.
                if (!occupied.Add(tile))
                    continue;

                candidates.Add(tile);

                // Each adjacent candidate pair is recorded once, when its later tile is visited,
                // because the earlier tile is already in candidates.
                foreach (Tile neighbor in tile.GetNeighbors())
                {
                    if (candidates.Contains(neighbor))
                    {
                        pairs.Add((tile, neighbor));
                    }
                }
            }

            foreach ((Tile a, Tile b) in pairs)
            {

                Rfloat2 pos = 0.5 * (a.Center + b.Center);
                double height = 0.5 * (a.Data(heights) + b.Data(heights));

                // Length and bulge draws are keyed by both tile ids, so each pair gets its own
                // values; the base incline runs between the two tiles.
                double length = Rmath.Lerp(sizes.Single(a.Id, b.Id).Value, config.coastalCliffs.size);
                Rfloat2 incline = HeightUtility.InclineVector(heights, a, b);

                List<Tile> commonNeighbors = a.GetNeighbors().Intersect(b.GetNeighbors()).ToList();

                // Only pairs sharing exactly two neighbors become plateaus, and a pair whose two
                // shared neighbors are both at or above neighborHeight is dropped by the default
                // case.
                if (commonNeighbors.Count == 2)
                {
                    switch (commonNeighbors.Count(neighbor => neighbor.Data(heights) >= config.coastalCliffs.neighborHeight))
                    {
                        // With both shared neighbors low, the incline across them is added, signed
                        // by which side of the a–b line they run toward. For example, a at (0,0)
                        // and b at (1,0) give normal (0,-1), and neighbors at (0.5,1) then
                        // (0.5,-1) give sign +1.
                        case 0:
                            int sign = Rmath.Sign(Rfloat2.Dot(Normal(a.Center, b.Center), commonNeighbors[1].Center - commonNeighbors[0].Center));
                            incline += sign * HeightUtility.InclineVector(heights, commonNeighbors[0], commonNeighbors[1]);
                            break;
                        // With exactly one high neighbor, the incline from the pair midpoint
                        // toward that neighbor is clamped and then added.
                        case 1:
                            Tile validNeighbor = commonNeighbors.First(neighbor => neighbor.Data(heights) >= config.coastalCliffs.neighborHeight);
                            incline += Clamp(HeightUtility.InclineVector(pos, height, validNeighbor.Center, validNeighbor.Data(heights)),
                                config.coastalCliffs.gradientClamping);
                            break;
                        default:
                            continue;
                    }

                    // Equals pos, so p1 and p2 are half the a-to-b vector, pointing in opposite
                    // directions.
                    Rfloat2 center = 0.5 * (a.Center + b.Center);

                    result.Add(new Plateau
                    {
                        pos = center,
                        p1 = a.Center - center,
                        p2 = b.Center - center,
                        height = height,
                        radius = length,
                        incline = incline,
                        bulgeDirection = new Direction(incline),
                        bulgeMagnitude = bulges.Double(a.Id, b.Id).Range(config.coastalCliffs.bulge)
                    });
                }
            }
        }

        private void AddHills(List<Splat> result, TileSet occupied)
        {
            NoiseField spawnNoise = random.BiasedNoise2D("SpawnRate/Hills", config.spawnNoiseScale);
            RandomIndexer sizes = random.Indexer("Size");
            RandomIndexer lengths = random.Indexer("Length");

            foreach (Tile tile in tiling.Tiles)
            {
                // A hill tile needs an allowed biome, a passing noise sample and every neighbor at
                // least minHeightDiff lower, like a mountain peak.
                if (!config.hills.allowedBiomes.Get(tile.Data(biomes)))
                    continue;

                if (spawnNoise.Sample(tile.Center) > config.hills.spawnRate)
                    continue;

                if (tile.GetNeighbors().Any(neighbor => neighbor.Data(heights) > tile.Data(heights) - config.hills.minHeightDiff))
                    continue;

                if (!occupied.Add(tile))
                    continue;

                Rfloat2 gradient = Clamp(tile.ComputeRoughness(heights).Gradient, config.hills.gradientClamping);
                // The span from p1 to p2 is the random value times maxLength along the clamped
                // gradient. For example, a value of 0.6 with maxLength 40 gives an extent of 12
                // and a span of 24.
                Rfloat2 extent = gradient.Normalized * lengths.Single(tile.Id).Value * 0.5 * config.hills.maxLength;

                result.Add(new Plateau
                {
                    pos = tile.Center,
                    p1 = extent,
                    p2 = -extent,
                    height = tile.Data(heights),
                    radius = Rmath.Lerp(sizes.Single(tile.Id).Value, config.hills.size),
                    incline = gradient,
                    bulgeDirection = new Direction(gradient),
                    bulgeMagnitude = config.hills.bulge
                });
            }
        }

        /// <summary>
        /// Rotates v2 - v1 a quarter turn clockwise; for example, a difference of (1,0) becomes
        /// (0,-1).
        /// </summary>
        private static Rfloat2 Normal(Rfloat2 v1, Rfloat2 v2)
        {
            Rfloat2 difference = v2 - v1;
            return new Rfloat2(difference.y, -difference.x);
        }

        /// <summary>
        /// Rescales a vector to a length set by the config while keeping its direction. A
        /// negligible vector has no direction, so the result is length min pointing along -x.
        /// Linear clamps the length to [min, max]: with min 0.1, max 0.5 and length 0.8 the factor
        /// is 0.5, which scales the vector by 0.625. Any unknown mode throws.
        /// </summary>
        private static Rfloat2 Clamp(Rfloat2 vector, ClampingConfig config)
        {
            if (vector.IsNegligible)
            {
                return config.min * new Rfloat2(-1d, 0d);
            }

            double length = vector.Length;
            double spread = config.max - config.min;

            double factor = config.mode switch
            {
                ClampingConfig.Mode.Linear => Rmath.Clamp(length, config.min, config.max),
                ClampingConfig.Mode.Asymptotic => config.min + spread * Functions.Saturation(length / spread, config.midpoint, config.pow),
                _ => throw new ArgumentOutOfRangeException()
            };

            return factor / length * vector;
        }
    }
}
