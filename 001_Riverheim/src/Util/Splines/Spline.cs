/*
 * Wraps a spline implementation and adds arc-length handling. At construction, every segment is
 * sampled at 33 evenly spaced local t values, and the chord lengths between samples are
 * accumulated into a table. Length sums the table totals, and Walk uses the tables to turn a
 * sequence of distances into progress values. Evaluation calls pass straight through to the
 * implementation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util.Geometry;

namespace Riverheim.Util.Splines {
    public class Spline {
        private struct SegmentLengthInfo {
            /// <summary>
            /// Each segment is cut into this many equal-t pieces. distances[i] is the cumulative
            /// chord length from the segment start to the end of piece i, so the last entry is the
            /// segment's approximate length.
            /// </summary>
            public const int SUBSEGMENT_COUNT = 32;
            public double[] distances;
            public double Total => distances[SUBSEGMENT_COUNT - 1];
        }
        private readonly ISplineImpl impl;
        private readonly SegmentLengthInfo[] segmentLengths;

        public Spline(ISplineImpl impl) {
            this.impl = impl;
            this.segmentLengths = new SegmentLengthInfo[this.impl.SegmentCount];
            for (var i = 0; i < segmentLengths.Length; i++) {
                segmentLengths[i] = CalculateSegmentLength(i);
            }
        }

        public int SegmentCount => impl.SegmentCount;

        /// <summary>
        /// Recomputed on every access by summing the per-segment totals.
        /// </summary>
        public double Length => segmentLengths.Sum(lengthInfo => lengthInfo.Total);

        public Rfloat2 EvaluatePosition(PolylineProgress pos) => impl.EvaluatePosition(pos);

        public Rfloat2 EvaluateTangent(PolylineProgress pos) => impl.EvaluateTangent(pos);

        public Rfloat2 EvaluateAcceleration(PolylineProgress pos) => impl.EvaluateAcceleration(pos);

        private SegmentLengthInfo CalculateSegmentLength(int index) {
            var lengthInfo = new SegmentLengthInfo();

            // Approximate the length of each section of the segment
            const int n = SegmentLengthInfo.SUBSEGMENT_COUNT;
            var points = new Rfloat2[n+1];
            for (var i = 0; i <= n; i++) {
                // Sample i of segment index uses the overall progress (index + i/32) /
                // SegmentCount. The final sample addresses t = 0 of the next segment, or t = 1 for
                // the last segment via the fold-back in SegmentIndex.
                points[i] = impl.EvaluatePosition(new(SegmentCount, index, i / (double) n));
            }

            lengthInfo.distances = new double[n];
            var dist = 0d;
            for (var i = 0; i < n; i++) {
                dist += (points[i+1] - points[i]).Length;
                lengthInfo.distances[i] = dist;
            }
            return lengthInfo;
        }

        private double SegmentLength(int index) {
            if (index < 0 || index > segmentLengths.Length - 1) throw new IndexOutOfRangeException();
            return segmentLengths[index].Total;
        }

        /// <summary>
        /// Returns the segment's local t at which the sampled arc length reaches segmentDistance; a
        /// distance at or below 0 gives 0, and one beyond the total gives 1.
        /// </summary>
        private double InverseEvaluate(int segmentIndex, double segmentDistance) {
            var lengthInfo = segmentLengths[segmentIndex];
            if (segmentDistance <= 0) return 0;

            // Search for the subsegment (binary might be faster for n=32, but we'll just do linear)
            for (var i = 0; i < lengthInfo.distances.Length; i++) {
                if (segmentDistance <= lengthInfo.distances[i]) {
                    // Example: with distances[0] = 0.5, distances[1] = 1.0 and segmentDistance
                    // 0.75, the search stops at i = 1 with fraction 0.5, returning 1.5 / 32.
                    var t = Rmath.InverseLerp(segmentDistance, i > 0 ? lengthInfo.distances[i - 1] : 0d, lengthInfo.distances[i]);
                    return (i + t) / SegmentLengthInfo.SUBSEGMENT_COUNT;
                }
            }
            return 1;
        }

        /// <summary>
        /// Each step is a distance along the curve from the previous position, tracked relative to
        /// the start of the current segment. Steps are pulled lazily one at a time, so the source
        /// may be endless. The walk ends only when a step passes the end of the last segment, which
        /// yields progress 1 once.
        /// </summary>
        public IEnumerable<PolylineProgress> Walk(IEnumerable<double> steps) {
            var segmentIndex = 0;
            var segmentDistance = 0d;
            foreach (var step in steps) {
                var newSegmentDistance = segmentDistance + step;
                // A long step can cross several segments; each full segment length is subtracted
                // before moving to the next.
                while (newSegmentDistance > SegmentLength(segmentIndex)) {
                    if (segmentIndex == SegmentCount - 1) {
                        yield return 1;
                        yield break;
                    }
                    newSegmentDistance -= SegmentLength(segmentIndex);
                    segmentIndex++;
                }
                segmentDistance = newSegmentDistance;
                yield return new(SegmentCount, segmentIndex, InverseEvaluate(segmentIndex, segmentDistance));
            }
        }
    }
}
