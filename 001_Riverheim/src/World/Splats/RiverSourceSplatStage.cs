/*
 * Places crags and ponds at river sources for one region. Each river's source is taken at the end
 * of its spline. It is kept only if it falls on a region tile whose biome is allowed. It is then
 * tested separately for a crag and for a pond: a configured frequency is scaled by height and
 * river-length affinity factors and compared with a per-tile random draw. Shapes come from the
 * crag and pond randomizers, keyed by the tile id, so the output is repeatable for a given seed.
 * Crags are returned before ponds.
 */
using System.Collections.Generic;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Interpolation;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.World.Biomes;
using Riverheim.World.Rivers;

namespace Riverheim.World.Splats
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverSourceSplatStage : IGeneratorStage<Splat[]>
    {
        public const string OUTPUT = "Splats/RiverSources";

        [Random(OUTPUT)]
        public RandomDirectory random;

        [LaneConfig]
        public Config config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;

        [Resource("Regions/Mapping")]
        public SubtilingMapping mapping;

        [Resource("MainTiling")]
        public Tiling mainTiling;

        [Resource("MainInterpolationMesh")]
        public TriangleMesh mesh;

        [Resource("Rivers/Splines")]
        public River[] rivers;

        [Resource("Biomes/PostprocessedHeightMap")]
        public TileData<InertFloat> heights;

        [Resource("Biomes")]
        public TileData<Biome> biomes;

        public Splat[] Compute()
        {
            List<Crag> cragList = new List<Crag>();
            List<Pond> pondList = new List<Pond>();

            // Spawn draws and shape draws use separately named random streams. A spawn decision
            // depends only on its indexer and the tile id, so changing shape settings never
            // changes which sources spawn.
            RandomIndexer cragIndexer = random.Indexer("Crags/Spawn");
            CragRandomizer cragRandomizer = new CragRandomizer(random.Sub("Crags"), config.crags.random);

            RandomIndexer pondIndexer = random.Indexer("Ponds/Spawn");
            PondRandomizer pondRandomizer = new PondRandomizer(random.Sub("Ponds"), config.ponds.random);

            BarycentricInterpolator interpolator = new BarycentricInterpolator(mainTiling, mesh);

            foreach (River river in rivers)
            {
                // The spline is evaluated at its end, parameter 1, which this stage treats as the
                // river source.
                Rfloat2 sourcePos = river.spline.EvaluatePosition(1d);

                // A source outside the region tiling yields no tile and is skipped, as is a tile
                // whose biome is not allowed.
                if (tiling.GetTile(sourcePos) is { } tile && config.allowedBiomes.Get(biomes[tile]))
                {
                    // Height at the exact source point is interpolated over the main mesh from the
                    // region height map, using the region mapping, rather than read from a single
                    // tile.
                    double sourceHeight = interpolator.InterpolateOnSubtilingData(sourcePos, heights, mapping);
                    double riverLength = river.spline.Length;

                    // Spawn probability is frequency times two affinity factors. For example,
                    // frequency 0.5 with both affinities set to None stays 0.5, so a draw of 0.3
                    // spawns a crag and a draw of 0.7 does not.
                    double cragProb = config.crags.frequency;
                    cragProb *= SpawnProb(sourceHeight, config.crags.height);
                    cragProb *= SpawnProb(riverLength, config.crags.riverLength);

                    // The draw is keyed only by tile id, so rivers whose sources share one tile
                    // get the same draw.
                    RandomBox32 cragRandom = cragIndexer.Single(tile.Id);

                    if (cragRandom.Value < cragProb)
                    {
                        cragList.Add(cragRandomizer.Generate(tile.Id, sourcePos, sourceHeight));
                    }

                    // The pond chance is computed independently of the crag result, so one source
                    // can receive both.
                    double pondProb = config.ponds.frequency;
                    pondProb *= SpawnProb(sourceHeight, config.ponds.height);
                    pondProb *= SpawnProb(riverLength, config.ponds.riverLength);

                    RandomBox32 pondRandom = pondIndexer.Single(tile.Id);

                    if (pondRandom.Value < pondProb)
                    {
                        // Steps back from the source by stepback / riverLength of the spline
                        // parameter. For example, stepback 20 on a river of length 200 evaluates
                        // at parameter 0.9.
                        Rfloat2 pondPos = river.spline.EvaluatePosition(1d - config.ponds.stepback / riverLength);

                        pondList.Add(pondRandomizer.Generate(tile.Id, pondPos));
                    }
                }
            }

            List<Splat> result = new List<Splat>();
            result.AddRange(cragList);
            result.AddRange(pondList);
            return result.ToArray();
        }

        /// <summary>
        /// Turns a measured value into a spawn factor. LowerBound smooths the inverse lerp over
        /// lowerBound, and UpperBound is one minus the same over upperBound. Both subtracts the
        /// upper ramp from the lower one, and None gives 1. Any other enum value gives 0, which
        /// blocks spawning entirely.
        /// </summary>
        private static double SpawnProb(double value, SpawnFeatureAffinityConfig config)
        {
            return config.type switch
            {
                SpawnFeatureAffinityConfig.AffinityType.LowerBound =>
                    Rmath.Smooth3(Rmath.InverseLerp(value, config.lowerBound)),
                SpawnFeatureAffinityConfig.AffinityType.UpperBound =>
                    1d - Rmath.Smooth3(Rmath.InverseLerp(value, config.upperBound)),
                SpawnFeatureAffinityConfig.AffinityType.Both =>
                    Rmath.Smooth3(Rmath.InverseLerp(value, config.lowerBound)) -
                    Rmath.Smooth3(Rmath.InverseLerp(value, config.upperBound)),
                SpawnFeatureAffinityConfig.AffinityType.None =>
                    1d,
                _ => 0d
            };
        }

        [System.Serializable]
        public struct Config
        {
            public AllBiomeConfig<bool> allowedBiomes;
            public CragConfig crags;
            public PondConfig ponds;
        }

        [System.Serializable]
        public struct CragConfig
        {
            public double frequency;
            public SpawnFeatureAffinityConfig height;
            public SpawnFeatureAffinityConfig riverLength;
            public CragRandomizer.Config random;
        }

        [System.Serializable]
        public struct PondConfig
        {
            public double frequency;
            public SpawnFeatureAffinityConfig height;
            public SpawnFeatureAffinityConfig riverLength;
            /// <summary>
            /// Distance back along the river where a pond is placed; it is divided by the river
            /// length to get a spline parameter.
            /// </summary>
            public double stepback;
            public PondRandomizer.Config random;
        }

        /// <summary>
        /// Affinity of a feature to one measured quantity; only the bounds selected by type are
        /// read.
        /// </summary>
        [System.Serializable]
        public struct SpawnFeatureAffinityConfig
        {
            public AffinityType type;
            public Rmath.Range lowerBound;
            public Rmath.Range upperBound;

            public enum AffinityType
            {
                None,
                LowerBound,
                UpperBound,
                Both
            }
        }
    }
}
