/*
 * Builds the world's tilings from layers of Poisson-disc vertices. WorldVerticesCalculator makes 1
 * + lodLevels layers, each coarser than the last. Layer 0 becomes the main barycentric dual tiling
 * and its interpolation mesh. RegionTilingStage cuts that main tiling into one sub-tiling per
 * region. TilingLodStage builds Voronoi tilings from layers 1 onward, so entry i of its output
 * matches vertex layer i + 1.
 */
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Tilings
{
    // One layer of Poisson-disc vertices, all within boundingRadius of the origin.
    public struct WorldVertices
    {
        public InertFloat2[] vertices;
        public double spacing;
        public double boundingRadius;
    }

    [Producer(TILING, MESH)]
    public class MainTilingStage : IGeneratorStage<(Tiling, TriangleMesh)>
    {
        public const string TILING = "MainTiling";
        public const string MESH = "MainInterpolationMesh";

        [Resource(WorldVerticesCalculator.OUTPUT)]
        public WorldVertices[] vertexLayers;

        public (Tiling, TriangleMesh) Compute()
        {
            WorldVertices vs = vertexLayers[0];
            var builder = new BarycentricDualTilingBuilder(vs.vertices, vs.spacing);
            return (builder.Build(), builder.BuildMesh());
        }
    }

    [Producer(TILING, MAPPING)]
    [Fork(RegionStage.FORK_DIMENSION)]
    public class RegionTilingStage : IGeneratorStage<(Tiling, SubtilingMapping)>
    {
        public const string TILING = "Regions/Tiling";
        public const string MAPPING = "Regions/Mapping";

        [Lane]
        public Region region;
        [Resource(MainTilingStage.TILING)]
        public Tiling tiling;
        [Resource("Regions")]
        public TileData<Region>[] regions;

        public (Tiling, SubtilingMapping) Compute()
        {
            // C# evaluates tuple elements left to right, so the out mapping is set by
            // CreateSubTiling before the second element reads it. Only tiles whose entry in the
            // first regions array equals this lane's region are kept.
            return (
                tiling.CreateSubTiling(tile => regions[0][tile] == region, out SubtilingMapping mapping),
                mapping
            );
        }
    }

    [Producer(OUTPUT)]
    public class TilingLodStage : IGeneratorStage<Tiling[]>
    {
        public const string OUTPUT = "TilingLods";

        [Resource(WorldVerticesCalculator.OUTPUT)]
        public WorldVertices[] worldVertices;

        public Tiling[] Compute()
        {
            // Layer 0 is left out here because it already serves the main tiling. With lodLevels 0
            // the array is empty.
            Tiling[] tilings = new Tiling[worldVertices.Length - 1];
            for (int i = 0; i < tilings.Length; i++)
            {
                WorldVertices vs = worldVertices[i + 1];
                var builder = new VoronoiTilingBuilder(vs.vertices, vs.spacing, vs.boundingRadius);
                tilings[i] = builder.Build();
            }
            return tilings;
        }
    }

    [Producer(OUTPUT)]
    public class WorldVerticesCalculator : IGeneratorStage<WorldVertices[]>
    {
        public const string OUTPUT = "WorldVertices";

        [Random(OUTPUT)]
        public RandomDirectory random;
        [Config]
        public CommonConfig commonConfig;
        [Config]
        public Config config;

        public WorldVertices[] Compute()
        {
            WorldVertices[] vertices = new WorldVertices[1 + config.lodLevels];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Spacing grows geometrically per layer. For example, tileSpacing 10 and lodScale
                // 2 give spacings 10, 20 and 40.
                double spacing = commonConfig.tileSpacing * Rmath.Pow(config.lodScale, i);
                // The sampling disc is padded past worldSize by √3 × spacing, so the coarser
                // layers extend further out.
                double boundingRadius = commonConfig.worldSize + Rmath.Sqrt(3) * spacing;
                // Each layer draws from its own sequence, named by its index, and uses a minimum
                // point distance of spacing/√2.
                var sampler = new PoissonDiscSampler(
                    random.Sequence(i.ToString()),
                    boundingRadius,
                    spacing / Rmath.Sqrt(2)
                );
                // Points outside the bounding circle are dropped, so every vertex lies strictly
                // within boundingRadius.
                var vs = sampler
                    .GetPoints()
                    .Where(point => point.SqrLength < boundingRadius * boundingRadius)
                    .Select(point => (InertFloat2)point)
                    .ToArray();
                vertices[i] = new WorldVertices
                {
                    spacing = spacing,
                    boundingRadius = boundingRadius,
                    vertices = vs,
                };
            }
            return vertices;
        }

        [System.Serializable]
        public struct Config
        {
            public int lodLevels;
            public double lodScale;
        }
    }
}
