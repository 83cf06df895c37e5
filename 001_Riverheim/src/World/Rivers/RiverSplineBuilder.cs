/*
 * Turns each river polyline from the polyline index into a finished River. Rivers are visited
 * breadth first, from the principal rivers down through their tributaries. Each river is resampled
 * along a first spline with meander offsets and noisy widths, and the resampled points are then
 * fitted with a second spline. All rivers share one width noise field and a private copy of the
 * vertex positions. Building a river moves the vertices named by its tributary entries in that
 * copy onto its new spline, and a tributary is queued only when its parent is dequeued, so it is
 * always resampled after those moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Splines;

namespace Riverheim.World.Rivers
{
    // A finished river: its spline and the vertex data along it.
    public class River
    {
        public Spline spline = null!;
        public PolylineData<RiverVertexData> data = null!;
    }

    /// <summary>
    /// Reads river polyline data (vertices and metadata), samples values from the polyline,
    /// resamples the polylines, meanders them, and creates new splines.
    /// </summary>
    [Fork("Region"), Producer(OUTPUT)]
    public class RiverSplineBuilder : IGeneratorStage<River[]>
    {
        public const string OUTPUT = "Rivers/Splines";

        [Serializable]
        public record Config
        {
            public enum SplineType
            {
                Hermite,
                BSpline
            }

            /// <summary>
            /// Step length per unit of river width; values below 0.1 are raised to 0.1 in Resample.
            /// </summary>
            public double resamplingRate;
            public double widthVariationScale;
            /// <summary>
            /// Multiplies the noise sample, and the width is then scaled by one plus the product.
            /// </summary>
            public double widthVariability;
            /// <summary>
            /// Zero or less turns off the curvature damping of meander offsets.
            /// </summary>
            public double meanderCurvatureMultiplier;
            public SplineType initialSplineType;
            public SplineType resampledSplineType;
        }

        [Random("Rivers/SplineBuilder")] public RandomDirectory random;
        [LaneConfig] public Config config;
        [LaneConfig] public RiverMeanderer.Config meanderConfig;
        [Resource("Rivers/PolylineIndex")] public RiverPolylineIndex index;

        public River[] Compute()
        {
            var rivers = new List<River>();

            // Make a local copy of vertices and _only_ update the copy.
            var vertices = index.Vertices().ToArray();

            var queue = new Queue<int>();
            foreach (var riverId in index.Principals())
            {
                queue.Enqueue(riverId);
            }

            // One field serves every river and is sampled by position, so rivers at the same place
            // get the same width factor.
            var widthWiggle = config.widthVariability * random.Noise2D(
                "Resampling/WidthWiggle",
                config.widthVariationScale);

            while (queue.Count > 0)
            {
                var riverId = queue.Dequeue();
                foreach (var tributary in index.GetRiverData(riverId).Tributaries())
                {
                    queue.Enqueue(tributary.riverId);
                }

                // Resample reads the vertex copy and MakeRiver then writes tributary positions
                // into it, in that order for each river.
                var resampledRiver = Resample(riverId, vertices, widthWiggle);
                rivers.Add(MakeRiver(riverId, resampledRiver, vertices));
            }

            return rivers.ToArray();
        }

        /// <summary>
        /// "Resamples" a river, this meaning three things.
        /// 1. Resampling. The step rate is adjustable with the config and scales with the river width.
        /// 2. Meandering displacement, damped where the spline is strongly curved.
        /// 3. Width variation from the noise field.
        /// </summary>
        private ResampledRiver Resample(int riverId, Rfloat2[] vertexIndex, NoiseField noise)
        {
            // The floor keeps the step above zero; for example, a rate of 0.5 at width 8 gives a
            // step of 4.
            var resamplingRate = Rmath.Max(config.resamplingRate, 0.1);
            var riverData = index.GetRiverData(riverId);
            var input = riverData.vertices.Select(id => vertexIndex[id]).ToArray();
            var spline = new Spline(CreateSplineImpl(config.initialSplineType, input));

            var meanderer = new RiverMeanderer(meanderConfig);
            var result = new ResampledRiver();
            foreach (var (progress, step) in SplineWalk.Walk(spline))
            {
                // Width and other vertex data interpolated at this point of the polyline.
                var vertexData = riverData.Data().Evaluate(progress);
                var tangent = spline.EvaluateTangent(progress);
                var curvature = Rmath.Curvature(tangent, spline.EvaluateAcceleration(progress));

                var stepSize = resamplingRate * vertexData.width;
                step.SetStep(stepSize);

                // The river's meander profile at this progress scales the meanderer's offset for
                // the step.
                var displacement =
                    riverData.Meander().Evaluate(progress) *
                    meanderer.Displacement(stepSize, vertexData.width, tangent);

                if (curvature > 0 && config.meanderCurvatureMultiplier > 0)
                {
                    // Divides by max(1, m·|d|·k), so damping can only shrink the offset. For
                    // example, m 2, length 3 and curvature 0.5 give divisor 3 and an offset of
                    // length 1, while a product below 1 leaves the offset unchanged.
                    displacement /= Rmath.Max(1, config.meanderCurvatureMultiplier * displacement.Length * curvature);
                }

                // Noise is sampled at the undisplaced spline position, not the meandered one.
                vertexData.width *= 1 + noise.Sample(spline.EvaluatePosition(progress));

                result.Add(spline.EvaluatePosition(progress) + displacement, vertexData);
            }

            return result;
        }

        private River MakeRiver(int riverId, ResampledRiver input, Rfloat2[] vertexIndex)
        {
            var riverData = index.GetRiverData(riverId);
            var spline = new Spline(CreateSplineImpl(config.resampledSplineType, input.points));
            var tributaries = riverData.Tributaries().ToArray();
            // Gaps between consecutive tributary positions in list order; for example, progress
            // 0.25 and 0.6 on a spline of length 100 give 25, then 35.
            var deltaDistances = new double[tributaries.Length];
            {
                var distance = 0.0;
                for (var i = 0; i < tributaries.Length; i++)
                {
                    deltaDistances[i] = tributaries[i].progress * spline.Length - distance;
                    distance += deltaDistances[i];
                }
            }

            // -1 means no tributary has been reached yet, so the first walk point only sets the
            // first gap as the step.
            var tributaryIndex = -1;
            foreach (var (progress, step) in SplineWalk.Walk(spline))
            {
                if (tributaryIndex >= 0)
                {
                    // Moves this tributary's vertex in the shared copy onto the resampled spline.
                    vertexIndex[tributaries[tributaryIndex].vertexId] = spline.EvaluatePosition(progress);
                }

                // Stops after the last tributary is placed, or at once when there are none.
                if (tributaryIndex == tributaries.Length - 1)
                {
                    break;
                }

                tributaryIndex++;
                step.SetStep(deltaDistances[tributaryIndex]);
            }

            return new River
            {
                spline = spline,
                data = new PolylineData<RiverVertexData>(input.data, RiverVertexData.Lerp)
            };
        }

        private static ISplineImpl CreateSplineImpl(Config.SplineType splineType, IList<Rfloat2> points)
        {
            switch (splineType)
            {
                case Config.SplineType.Hermite:
                {
                    // Hermite tangents come from finite differences of the points themselves.
                    return new HermiteSplineImpl(points, Tangents.FiniteDifference(points, 0.5, 0.5));
                }
                case Config.SplineType.BSpline:
                {
                    return new BSplineImpl(points);
                }
                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(splineType), splineType, null);
                }
            }
        }

        /// <summary>
        /// Parallel lists: points[i] and data[i] describe the same resampled point.
        /// </summary>
        private class ResampledRiver
        {
            public readonly List<Rfloat2> points = new List<Rfloat2>();
            public readonly List<RiverVertexData> data = new List<RiverVertexData>();

            public void Add(Rfloat2 point, RiverVertexData vertexData)
            {
                this.points.Add(point);
                this.data.Add(vertexData);
            }
        }
    }
}
