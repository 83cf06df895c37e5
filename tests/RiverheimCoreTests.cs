/*
 * Computes Riverheim worlds in the test process with its own generator pipeline: ComputeWorld
 * builds a pipeline for the WorldRenderer output, runs it on a seed with the default preset and
 * returns the renderer, and Sample renders a grid of points from it. The tests compare such
 * samples across seeds and parallel settings, feed a config holding an array to a small test
 * stage, and compare the standard and experimental presets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim;
using Riverheim.Configuration;
using Riverheim.Pipeline;
using Riverheim.Rendering;
using Riverheim.World.Biomes;
using Xunit;

namespace Tests
{
    [Serializable] public struct ArrayConfig { public double[] values; }

    [Producer(OUTPUT)]
    public class ArrayConfigStage : IGeneratorStage<double>
    {
        public const string OUTPUT = "Tests/ArrayConfigSum";
        /// <summary>
        /// The pipeline fills this field from the config objects passed to Compute; the test passes
        /// values {1, 2} and expects a sum of 3.
        /// </summary>
        [Config] public ArrayConfig config;
        public double Compute() => config.values.Sum();
    }

    /// <summary>Riverheim's core computes a world through its own pipeline, as the plug-in builds it.</summary>
    public class RiverheimCoreTests
    {
        static WorldRenderer ComputeWorld(int seed, bool parallel)
        {
            var pipeline = new GeneratorPipeline.Builder("Rendering/WorldRenderer").SetParallel(parallel).Build();
            pipeline.Compute(seed, ConfigManager.GetConfig(ConfigManager.DefaultWorldSettings()));
            return pipeline.GetResult<WorldRenderer>("Rendering/WorldRenderer");
        }

        static List<IWorldGen.PointData> Sample(WorldRenderer world)
        {
            var points = new List<IWorldGen.PointData>();
            // x and y each run from -10000 to 10000 in steps of 800, 26 values apiece, so a sample
            // holds 676 points.
            for (var x = -10000; x <= 10000; x += 800)
                for (var y = -10000; y <= 10000; y += 800)
                    points.Add(world.RenderPoint(new Rfloat2(x, y)));
            return points;
        }

        [Fact]
        public void DefaultPresetComputesAWorldFromItsSeed()
        {
            var world = ComputeWorld(12345, false);
            var points = Sample(world);

            for (var i = 0; i < 12; i++)
            {
                // Twelve points 30° apart on a circle of radius 12000 each have a coordinate
                // beyond 10000, outside the sampled square, and must all be ocean below zero
                // height.
                var beyondEdge = world.RenderPoint(new Rfloat2(12000 * Math.Cos(i * Math.PI / 6), 12000 * Math.Sin(i * Math.PI / 6)));
                Assert.Equal(Biome.Ocean, beyondEdge.biome);
                Assert.True(beyondEdge.height < 0);
            }
            Assert.True(points.Select(p => p.biome).Where(b => b != Biome.Ocean && b != Biome.None).Distinct().Count() >= 5);
            Assert.Contains(points, p => p.biome != Biome.Ocean && p.height > 50);
            Assert.Contains(points, p => p.height < -20);

            // The same seed must give the same points whether or not the pipeline runs in
            // parallel, and another seed must not.
            Assert.Equal(points, Sample(ComputeWorld(12345, true)));
            Assert.NotEqual(points, Sample(ComputeWorld(54321, false)));
        }

        [Fact]
        public void AConfigHoldingAnArrayReachesItsStage()
        {
            // AddAssembly lets the builder find ArrayConfigStage, which lives in this test
            // assembly.
            var pipeline = new GeneratorPipeline.Builder(ArrayConfigStage.OUTPUT).AddAssembly(typeof(ArrayConfigStage).Assembly).Build();
            pipeline.Compute(1, new List<object> { new ArrayConfig { values = new[] { 1.0, 2.0 } } });
            Assert.Equal(3, pipeline.GetResult<double>(ArrayConfigStage.OUTPUT));
        }

        [Fact]
        public void ExperimentalPresetDiffersOnlyInItsLava()
        {
            var standard = ConfigManager.GetConfig(ConfigManager.DefaultWorldSettings());
            var experimental = ConfigManager.GetConfig(new WorldSettings(ConfigManager.PRESET_EXPERIMENTAL, 0));

            Assert.False(standard.rendering.renderer.biomes.lavaplain.useNewLava);
            Assert.True(experimental.rendering.renderer.biomes.lavaplain.useNewLava);
            // With the one expected difference set back, the two configs must compare equal.
            experimental.rendering.renderer.biomes.lavaplain.useNewLava = false;
            Assert.Equal(standard, experimental);
        }
    }
}
