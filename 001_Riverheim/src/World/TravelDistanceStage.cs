/*
 * Computes a travel distance for every tile of one region's sub-tiling, running once per region
 * lane. It first picks seed tiles: the tile at the origin if this region holds it, otherwise the
 * tiles that rays marched out from the origin first reach. Each seed starts at its noisy
 * straight-line distance from the origin. A distance transform then spreads outward along tile
 * edges, weighting each edge by whether it crosses a coast, ocean, river or plain land. The result
 * can be rescaled by a factor measured on boundary tiles.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Rivers;
using Riverheim.World.Tilings;

namespace Riverheim.World
{
    [Producer(OUTPUT)]
    [Fork(RegionStage.FORK_DIMENSION)]
    public class TravelDistanceStage : IGeneratorStage<TileData<InertFloat>>
    {
        public const string OUTPUT = "TravelDistance";

        [Lane]
        public Region region;
        [Random(OUTPUT)]
        public RandomDirectory random;
        [LaneConfig]
        public Config config;

        [Resource(MainTilingStage.TILING)]
        public Tiling mainTiling;
        [Resource(RegionTilingStage.TILING)]
        public Tiling tiling;

        [Resource("Regions")]
        public TileData<Region>[] regions;
        [Resource("Flags/Base")]
        public TileData<TileFlags> flags;
        [Resource("PrunedRivers")]
        public TileData<RiverTile> rivers;

        public TileData<InertFloat> Compute()
        {
            TileSet frontier = Frontier();
            // With no seed tiles, the distance transform has nothing to start from, so each tile
            // falls back to its plain Euclidean distance from the origin.
            if (frontier.Count == 0)
            {
                return tiling.CreateData(tile => (InertFloat)(tile.Center.Length));
            }
            // A seed's starting value is its length times (1 + noise). For example, a seed 100
            // from the origin with a noise sample of 0.1 starts at 110.
            NoiseField noise = config.frontier.noiseMagnitude * random.Noise2D("FrontierNoise", config.frontier.noiseScale);

            // Tiles outside the frontier return null and so are not seeds. Every tile is passable,
            // and each edge costs its centre-to-centre length times the terrain multiplier.
            TileData<InertFloat> distances = TilingUtility.DistanceTransform(tiling,
                tile => frontier.Contains(tile) ? tile.Center.Length * (1 + noise.Sample(tile.Center)) : default(double?),
                _ => true,
                (t1, t2) => Rfloat2.Distance(t1.Center, t2.Center) * EdgeCostMultiplier(t1, t2)
            );
            if (!config.normalize) return distances;

            // The whole field is multiplied by one factor taken from the boundary tiles.
            double correction = GetAverageRealDistanceRate(distances);
            return distances.Transform(distance => (InertFloat)(correction * distance));
        }

        /// <summary>
        /// Averages squared straight distance over squared travel distance for tiles with
        /// HopsToBounds &lt;= 0. For example, a tile 100 from the origin with a travel distance of
        /// 200 contributes 0.25.
        /// </summary>
        private double GetAverageRealDistanceRate(TileData<InertFloat> distances)
        {
            double rateSum = 0;
            int rateCount = 0;
            foreach (Tile tile in tiling.Tiles)
            {
                if (tile.HopsToBounds <= 0)
                {
                    rateSum += tile.Center.SqrLength / (distances[tile] * distances[tile]);
                    rateCount++;
                }
            }
            return rateSum / rateCount;
        }

        private TileSet Frontier()
        {
            {
                // When this region's tiling contains the origin, that single tile is the whole
                // frontier and no rays are cast.
                Tile? center = tiling.GetTile(Rfloat2.Zero);
                if (center.HasValue)
                {
                    return TileSet.Of(center.Value);
                }
            }

            var frontier = new TileSet(tiling);
            // With zero rays the frontier stays empty, which makes Compute use the Euclidean
            // fallback.
            if (config.frontier.rays == 0) return frontier;

            var regions = this.regions[0];
            // Distance on the main tiling to the nearest tile of this region. It is zero inside
            // the region and is used to size ray steps.
            TileData<InertFloat> cityLimits = TilingUtility.DistanceTransform(mainTiling,
              tile => regions[tile] == region ? 0 : default(double?),
              _ => true,
              (t1, t2) => Rfloat2.Distance(t1.Center, t2.Center)
            );

            double meanStep = tiling.Spacing;

            for (int ray = 0; ray < config.frontier.rays; ray++)
            {
                // Rays are evenly spaced in angle. For example, 4 rays point at 0, π/2, π and
                // 3π/2.
                var rayDir = new Direction(Rmath.TWO_PI * ray / config.frontier.rays);
                Rfloat2 pos = Rfloat2.Zero;

                // A ray that does not reach the region within maxSteps adds nothing to the
                // frontier.
                for (int step = 0; step < config.frontier.maxSteps; step++)
                {
                    Tile? center = tiling.GetTile(pos);
                    if (center.HasValue)
                    {
                        frontier.Add(center.Value);
                        break;
                    }
                    center = mainTiling.GetTile(pos);
                    // The step is max(spacing, distance-to-region × stepRate), so it shrinks near
                    // the region but never drops below one spacing. For example, spacing 10,
                    // distance 200 and stepRate 0.5 give a step of 100. Off the main tiling the
                    // step is always one spacing.
                    double limit =
                        center.HasValue ? (double) cityLimits[center.Value] : meanStep;
                    pos += Rmath.Max(meanStep, limit * config.frontier.stepRate) * rayDir.ToVector();
                }
            }

            return frontier;
        }

        /// <summary>
        /// The checks run in a fixed order: a land/water change is charged as embarking even when
        /// ocean or river is involved, then ocean, then river, then land.
        /// </summary>
        private double EdgeCostMultiplier(Tile t1, Tile t2)
        {
            if (flags[t1].IsLand != flags[t2].IsLand) return config.embarkCost;
            if (flags[t1].IsOcean || flags[t2].IsOcean) return config.oceanCost;
            if (rivers[t1].IsRiver() || rivers[t2].IsRiver())
                return config.riverCost;
            return config.landCost;
        }

        [System.Serializable]
        public struct Config
        {
            public bool normalize;
            public double landCost;
            public double riverCost;
            public double oceanCost;
            public double embarkCost;
            public FrontierRaymarchingConfig frontier;
        }

        [System.Serializable]
        public struct FrontierRaymarchingConfig
        {
            public int rays;
            public int maxSteps;
            public double stepRate;
            public double noiseScale;
            public double noiseMagnitude;
        }
    }
}
