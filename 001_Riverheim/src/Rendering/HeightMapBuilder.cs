/*
 * Builds the terrain height grid from per-tile heights in a pipeline stage. Compute chooses one of
 * three interpolators from config.method. It wraps the interpolator in a function that first moves
 * each query point by warp noise scaled by warpIntensity. It then samples that function over the
 * world range at the configured resolution through BicubicInterpolator.PrepareData. The pipeline
 * fills the attributed fields before Compute runs.
 */
using System;
using Riverheim.Rendering.Rivers;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Interpolation;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;

namespace Riverheim.Rendering
{
    [Pipeline.Producer(OUTPUT)]
    public class HeightMapBuilder : Pipeline.IGeneratorStage<HeightMap>
    {
        /// <summary>
        /// WorldRendererStage requests this same name as a resource, so it receives the HeightMap
        /// returned here.
        /// </summary>
        public const string OUTPUT = "Rendering/HeightMap";


        [Pipeline.Random(nameof(Rendering))]
        public RandomDirectory random = default!;


        [Pipeline.Config]
        public CommonConfig commonConfig = default!;

        [Pipeline.Config]
        public Config config;

        [Pipeline.Config]
        public WorldRenderer.Config rendererConfig = default!;


        [Pipeline.Resource("MainTiling")]
        // ReSharper disable once NotAccessedField.Global
        public Tiling tiling = default!;

        [Pipeline.Resource("MainInterpolationMesh")]
        // ReSharper disable once NotAccessedField.Global
        public TriangleMesh interpolationMesh = default!;

        [Pipeline.Resource("Heights/JoinedHeights")]
        // ReSharper disable once NotAccessedField.Global
        public TileData<InertFloat> input = default!;


        [Serializable]
        public struct Config
        {
            public enum Method
            {
                InverseDistanceWeighted,
                GaussianWeighted,
                Barycentric
            }

            public double resolution;
            public Method method;
            public DistanceWeightedInterpolator.Config distanceWeighted;
            public RadialKernels.InverseDistanceConfig inverseDistance;
            public RadialKernels.GaussianConfig gaussian;
            public double warpIntensity;
        }


        public HeightMap Compute()
        {
            // The warp is requested with the same random directory name, key, tile spacing and
            // biomeWarp config that WorldRenderer uses for its biome warp.
            var warp = random.WarpNoise(WorldRenderer.RANDOM_KEY_WARP, commonConfig.tileSpacing, rendererConfig.biomeWarp);


            Func<Rfloat2, double> func;
            // Any value outside the three listed methods reaches the default branch and throws.
            switch (config.method)
            {
                case Config.Method.Barycentric:
                {
                    var ip = new BarycentricInterpolator(tiling, interpolationMesh);
                    // The warp offset is added before interpolation, so the grid stores heights
                    // read from displaced positions rather than displaced heights.
                    func = pos => ip.Interpolate(pos + config.warpIntensity * warp.Sample(pos),
                        0.0, input, commonConfig.oceanDepth);
                    break;
                }
                // The inverse-distance and Gaussian branches differ only in the radial kernel they
                // pass in; both share config.distanceWeighted and the same warped lambda.
                case Config.Method.InverseDistanceWeighted:
                {
                    var ip = new DistanceWeightedInterpolator(
                        RadialKernels.InverseDistance(config.inverseDistance, commonConfig.tileSpacing),
                        config.distanceWeighted, tiling, input);

                    func = pos => ip.Interpolate(pos + config.warpIntensity * warp.Sample(pos),
                        commonConfig.oceanDepth);
                    break;
                }
                case Config.Method.GaussianWeighted:
                {
                    var ip = new DistanceWeightedInterpolator(
                        RadialKernels.Gaussian(config.gaussian, commonConfig.tileSpacing),
                        config.distanceWeighted, tiling, input);

                    func = pos => ip.Interpolate(pos + config.warpIntensity * warp.Sample(pos),
                        commonConfig.oceanDepth);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Range and resolution are kept on the result so WorldRenderer can rebuild a
            // BicubicInterpolator over the same grid from the data.
            var range = new Rfloat2(commonConfig.worldSize);
            var resolution = new Rfloat2(config.resolution);

            return new HeightMap
            {
                range = range, resolution = resolution,
                data = BicubicInterpolator.PrepareData(range, resolution, func)
            };
        }
    }
}
