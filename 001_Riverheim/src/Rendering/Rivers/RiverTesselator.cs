/*
 * Turns a river spline into a lazy sequence of sample vertices, each with its spline progress,
 * world position and interpolated river data. After each vertex is yielded, the step to the next
 * one is set from that vertex's own width and blending, clamped to the configured limits. For
 * example, width 10, blending 0.5 and stepRatio 0.2 give 1, which clamping to [2, 8] raises to 2.
 */
using System.Collections.Generic;
using Riverheim.Util;
using Riverheim.Util.Splines;
using Riverheim.World.Rivers;

namespace Riverheim.Rendering.Rivers {
    /// <summary>
    /// Step along a river's spline: width * blending * stepRatio, kept within [minStep, maxStep].
    /// </summary>
    [System.Serializable]
    public struct TesselationConfig {
        public double minStep;
        public double maxStep;
        public double stepRatio;
    }

    public class RiverTesselator {
        public readonly struct Vertex {
            /// <summary>
            /// Spline progress at this vertex; RiverRenderer stores it in each segment to
            /// interpolate progress along the segment.
            /// </summary>
            public readonly PolylineProgress splinePos;
            public readonly Rfloat2 position;
            public readonly RiverVertexData data;

            public Vertex(
                PolylineProgress splinePos,
                Rfloat2 position,
                RiverVertexData data
            ) {
                this.splinePos = splinePos;
                this.position = position;
                this.data = data;
            }
        }

        private readonly TesselationConfig config;

        public RiverTesselator(TesselationConfig config) {
            this.config = config;
        }

        public IEnumerable<Vertex> GenerateVertices(River river) {
            // The walk yields a parameter and a stepper; the step set on the stepper in this
            // iteration decides how far the walk moves before the next vertex.
            foreach (var (t, stepper) in SplineWalk.Walk(river.spline)) {
                Rfloat2 pos = river.spline.EvaluatePosition(t);
                RiverVertexData data = river.data.Evaluate(t);

                yield return new Vertex(t, pos, data);

                stepper.SetStep(
                    Rmath.Min(
                        config.maxStep,
                        Rmath.Max(
                            config.minStep,
                            data.width * data.blending * config.stepRatio
                        )
                    )
                );
            }
        }
    }
}
