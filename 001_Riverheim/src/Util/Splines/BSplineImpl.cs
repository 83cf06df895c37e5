/*
 * Evaluates a uniform cubic B-spline through 2D control points, giving position, first derivative
 * and second derivative at a PolylineProgress. The constructor copies the input into an array
 * padded with one mirrored point at each end. Each Evaluate method asks the progress for a segment
 * index and a local t, then blends the four consecutive control points that start at that index.
 * Derivatives are taken with respect to the local t, not the overall progress.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util.Geometry;

namespace Riverheim.Util.Splines {
    public class BSplineImpl : ISplineImpl {
        private readonly Rfloat2[] points;

        public BSplineImpl(ICollection<Rfloat2> points) {
            if (points.Count < 2) throw new ArgumentException("Spline must have at least 2 points");
            // Two extra slots hold the mirrored end points.
            this.points = new Rfloat2[points.Count + 2];
            var j = 1; // first and last for boundary conditions
            foreach (var p in points) this.points[j++] = p;
            // Reflecting the second input point through the first makes the curve start exactly on
            // the first input point. At index 0 and t = 0 the blend is (P0 + 4·P1 + P2) / 6, and
            // with P0 = 2·P1 − P2 this reduces to P1. The next line does the same at the far end.
            this.points[0] = 2 * this.points[1] - this.points[2];
            this.points[j] = 2 * this.points[j - 1] - this.points[j - 2];
        }

        /// <summary>
        /// Each segment needs four consecutive control points, so n input points (n + 2 stored)
        /// give n − 1 segments, and two input points give one.
        /// </summary>
        public int SegmentCount => points.Length - 3;

        public Rfloat2 EvaluatePosition(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute powers of t
            var t2 = t * t;
            var t3 = t * t * t;

            // Evaluate position pos on the spline
            var P0 = points[index];
            var P1 = points[index + 1];
            var P2 = points[index + 2];
            var P3 = points[index + 3];
            return (1.0 / 6) * (
                P0 * (-1 * t3 + 3 * t2 - 3 * t + 1) +
                P1 * ( 3 * t3 - 6 * t2 + 0 * t + 4) +
                P2 * (-3 * t3 + 3 * t2 + 3 * t + 1) +
                P3 * ( t3)
            );
        }

        public Rfloat2 EvaluateTangent(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute powers of t
            var t2 = t * t;

            // Evaluate tangent at pos on the spline
            var P0 = points[index];
            var P1 = points[index + 1];
            var P2 = points[index + 2];
            var P3 = points[index + 3];
            return (1.0 / 6) * (
                P0 * (-3 * t2 +  6 * t + -3) +
                P1 * ( 9 * t2 + -12 * t +  0) +
                P2 * (-9 * t2 +  6 * t +  3) +
                P3 * ( 3 * t2)
            );
        }

        /// <summary>
        /// On the first segment at t = 0 this is P0 − 2·P1 + P2, which the mirrored point makes
        /// zero, so the second derivative vanishes at both ends of the curve.
        /// </summary>
        public Rfloat2 EvaluateAcceleration(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Evaluate acceleration at pos on the spline
            var P0 = points[index];
            var P1 = points[index + 1];
            var P2 = points[index + 2];
            var P3 = points[index + 3];
            return (1.0 / 6) * (
                P0 * (-6 * t +  6) +
                P1 * (18 * t + -12) +
                P2 * (-18 * t +  6) +
                P3 * ( 6 * t)
            );
        }

        Rfloat2 ISplineImpl.EvaluatePosition(in PolylineProgress pos) => EvaluatePosition(pos);
        Rfloat2 ISplineImpl.EvaluateTangent(in PolylineProgress pos) => EvaluateTangent(pos);
        Rfloat2 ISplineImpl.EvaluateAcceleration(in PolylineProgress pos) => EvaluateAcceleration(pos);
    }
}
