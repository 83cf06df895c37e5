/*
 * Renders height, biome and surface masks for single world positions. The constructor builds warp
 * and profile noise, rebuilds a bicubic interpolator from the HeightMap grid, and creates the
 * sub-renderers with named random sub-directories. RenderPoint starts from the interpolated height
 * and adds weighted coarse biome relief. It blends in splats, rivers and cliffs, passing slope and
 * cliff through by reference. It adds weighted fine biome detail and clutter, then applies
 * terracing and the world-edge falloff.
 */
using System;
using Riverheim.Rendering.Rivers;
using Riverheim.Util;
using Riverheim.Util.Interpolation;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.World;
using Riverheim.World.Biomes;

namespace Riverheim.Rendering
{
    public class WorldRenderer : IWorldGen
    {
        /// <summary>
        /// HeightMapBuilder uses this key too, so both warps are requested with identical key,
        /// spacing and config.
        /// </summary>
        public const string RANDOM_KEY_WARP = "Warp";
        private readonly CommonConfig commonConfig;
        private readonly Config config;
        private readonly WorldState state;

        private readonly VectorNoiseField biomeWarpNoise;
        private readonly NoiseField profileNoise;

        private readonly BicubicInterpolator interpolator;

        private readonly RiverRenderer riverRenderer;
        private readonly CliffRenderer cliffRenderer;
        private readonly SplatRenderer splatRenderer;
        private readonly BiomeRenderer biomeRenderer;
        private readonly ClutterRenderer clutterRenderer;
        private readonly BarycentricInterpolator forestationInterpolator;


        [Serializable]
        public struct ProfileNoiseConfig
        {
            public double featureSize;
            public NoiseField.FractalConfig fractal;
            public double bias;
        }

        [Serializable]
        public struct ShapingConfig
        {
            public double terracingStep;
            public double worldEdgeWidth;
            public double offworldDepth;
        }

        [Serializable]
        public record Config
        {
            public BicubicInterpolator.Method interpolationMethod;
            public VectorNoiseField.RelativeWarpConfig biomeWarp;
            public RiverRenderer.Config rivers;
            public BiomeRenderer.Config biomes;
            public ShapingConfig shaping;
            public CliffRenderer.Config cliffs;
            public SplatConfig splats;
            public ProfileNoiseConfig profileNoise;
            public ClutterRenderer.Config clutter;
        }


        public WorldRenderer(RandomDirectory random, CommonConfig commonConfig, Config config, WorldState state,
            HeightMap heightMap)
        {
            this.commonConfig = commonConfig;
            this.config = config;
            this.state = state;

            biomeWarpNoise = random.WarpNoise(RANDOM_KEY_WARP, commonConfig.tileSpacing, config.biomeWarp);

            // Profile noise is the fractal biased noise shifted by a constant bias and feeds
            // splat, river and cliff rendering.
            profileNoise = config.profileNoise.bias +
                           random.BiasedNoise2D("ProfileNoise", config.profileNoise.featureSize)
                               .Fractal(config.profileNoise.fractal);


            interpolator = new BicubicInterpolator(heightMap.range, heightMap.resolution, heightMap.data,
                config.interpolationMethod);

            riverRenderer = new RiverRenderer(commonConfig.worldSize, config.rivers, state.rivers);
            // BiomeRenderer receives GetForestation as a callback, which reads state.forestation
            // through forestationInterpolator.
            biomeRenderer = new BiomeRenderer(random.Sub("BiomeRenderer"), config.biomes, GetForestation);
            splatRenderer = new SplatRenderer(random.Sub("SplatRenderer"), config.splats,
                commonConfig.tileSpacing, commonConfig.oceanDepth, state.splats);
            cliffRenderer = new CliffRenderer(random.Sub("CliffRenderer"), config.cliffs);
            clutterRenderer = new ClutterRenderer(random.Sub("ClutterNoise"), config.clutter);
            forestationInterpolator = new BarycentricInterpolator(state.tiling, state.interpolationMesh);
        }

        /// <summary>
        /// Warps the position before the tile lookup; a position outside every tile reports Ocean.
        /// </summary>
        public Biome GetBiome(Rfloat2 pos)
        {
            var tileOrNull = state.tiling.GetTile(pos + biomeWarpNoise.Sample(pos));
            return tileOrNull == null ? Biome.Ocean : tileOrNull.Value.Data(state.biomes);
        }

        /// <summary>
        /// Merges the three mesh vertices around pos into at most three distinct (biome, weight)
        /// pairs and returns the biome of the first sorted vertex. Vertices with an id at or past
        /// tiling.Count are skipped, so their weight is lost and the stored weights can sum to less
        /// than one. For example, A 0.5, B 0.3, A 0.2 gives (A, 0.7), (B, 0.3) with count 2. If the
        /// mesh lookup fails, count stays 0 and Ocean is returned.
        /// </summary>
        private Biome GetBiome(
            Rfloat2 pos,
            ref Span<(Biome biome, double weight)> weights,
            out int count
        )
        {
            count = 0;
            // Three slots are enough because a triangle has three vertices.
            Span<(int vertexId, double weight)> vertexWeights = stackalloc (int, double)[3];

            if (!state.interpolationMesh.GetSortedVertices(pos, ref vertexWeights)) return Biome.Ocean;

            foreach (var (vertexId, weight) in vertexWeights)
            {
                if (vertexId >= state.tiling.Count) continue;

                var biome = state.biomes.GetByVertexId(vertexId);

                // Merging biomes
                switch (count)
                {
                    case 0:
                        // The first item is certainly the right biome
                        weights[count++] = (biome, weight);
                        continue;
                    case > 0 when weights[0].biome == biome:
                        weights[0] = (biome, weights[0].weight + weight);
                        continue;
                    case > 1 when weights[1].biome == biome:
                        weights[1] = (biome, weights[1].weight + weight);
                        continue;
                }

                // A biome matching neither slot 0 nor slot 1 takes the next free slot; with only
                // three vertices count never exceeds three.
                weights[count++] = (biome, weight);
            }


            // Ok, no tile was close-enough for us to use biome's vertex, sorry.
            if (vertexWeights[0].vertexId >= state.tiling.Count) return Biome.Ocean;
            return state.biomes.GetByVertexId(vertexWeights[0].vertexId);
        }

        public IWorldGen.PointData RenderPoint(Rfloat2 pos)
        {
            var warp = biomeWarpNoise.Sample(pos);
            var profileVariance = profileNoise.Sample(pos);
            // Sized to match the at most three merged biomes GetBiome can write.
            Span<(Biome biome, double weight)> biomeWeights = stackalloc (Biome, double)[3];
            var biome = GetBiome(pos + warp, ref biomeWeights, out var biomeCount);


            double height;
            Rfloat2 gradient;
            // Slope starts as the length of the base gradient, and cliff starts at full strength;
            // later stages overwrite both by reference.
            height = interpolator.Interpolate(pos, out gradient, commonConfig.oceanDepth);
            var slope = gradient.Length;
            var cliff = 1.0;

            // Each biome slot's terracing is written by RenderCoarse and read back by RenderFine,
            // so the coarse pass must run first.
            Span<double> terracing = stackalloc double[3];
            var biomeHeight = 0.0;
            for (var i = 0; i < biomeCount; i++)
            {
                var (b, w) = biomeWeights[i];
                biomeHeight += w * biomeRenderer.RenderCoarse(b, pos, height, w, ref terracing[i]);
            }

            height += biomeHeight;


            // Splats are blended before rivers, so rivers cut through splatted terrain, and the
            // cliff pass then sees the height, slope and cliff left by both.
            height = splatRenderer.BlendSplats(pos, height, profileVariance, ref slope, ref cliff);
            height = riverRenderer.BlendRivers(pos, height, profileVariance, ref slope, ref cliff);

            height += cliff * cliffRenderer.Render(pos, height, slope, profileVariance);


            var biomeRes = new BiomeRenderer.RenderResult();
            for (var i = 0; i < biomeCount; i++)
            {
                var (b, w) = biomeWeights[i];
                // Fine results are summed with the same biome weights as the coarse pass, and
                // fertility, lava, snow and terracing come from this combined result.
                biomeRes += w * biomeRenderer.RenderFine(b, pos, slope, terracing[i]);
            }

            height += biomeRes.fineDelta;


            height += clutterRenderer.Clutter(pos, biomeRes.clutter);


            // Shaping runs last so terracing and the edge falloff act on the fully assembled
            // height.
            height = ShapeHeight(pos, height, biomeRes.terracing);

            return new IWorldGen.PointData
            {
                biome = biome,
                height = height,
                fertility = biomeRes.fertility,
                lava = biomeRes.lava,
                snow = biomeRes.snow,
                dirt = 0,
                pave = 0
            };
        }

        public double GetForestation(Rfloat2 pos)
        {
            return forestationInterpolator.Interpolate(pos, state.forestation, 0);
        }


        private double ShapeHeight(Rfloat2 pos, double height, double terracing)
        {
            height = ApplyTerracing(height, terracing);
            height = ApplyWorldEdge(height, pos.Length);
            return height;
        }


        private double ApplyTerracing(double height, double terracing)
        {
            // A step of zero or less turns terracing off.
            if (config.shaping.terracingStep <= 0) return height;
            // Snaps height to the nearest step and blends toward it by terracing. With step 4 and
            // height 9.7, the discrete value is 8, and terracing 0.5 gives 8.85.
            var discrete = Rmath.RoundToInt(height / config.shaping.terracingStep) * config.shaping.terracingStep;
            return Rmath.Lerp(terracing, height, discrete);
        }

        private double ApplyWorldEdge(double height, double distanceFromCenter)
        {
            // Blends from the rendered height to offworldDepth across the last worldEdgeWidth
            // before worldSize. With worldSize 1000 and width 100, a point at 950 lands halfway
            // between them.
            return Rmath.Lerp(
                Rmath.InverseLerp(distanceFromCenter, commonConfig.worldSize - config.shaping.worldEdgeWidth,
                    commonConfig.worldSize), height, config.shaping.offworldDepth);
        }
    }
}
