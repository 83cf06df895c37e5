/*
 * Evaluates a piecewise cubic Hermite spline in 2D, where each input point carries its own
 * tangent. A progress value is split into a segment index and a local t. The segment is then
 * blended from its two end points and their two tangents using the cubic Hermite basis. The
 * tangent and acceleration methods use the first and second derivatives of the same basis, and the
 * curve passes through every input point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util.Geometry;

namespace Riverheim.Util.Splines {
    public class HermiteSplineImpl : ISplineImpl {
        private readonly Rfloat2[] points;
        private readonly Rfloat2[] tangents;

        public HermiteSplineImpl(ICollection<Rfloat2> points, ICollection<Rfloat2> tangents) {
            if (points.Count < 2) throw new ArgumentException("Spline must have at least 2 points");
            // Tangents are paired with points by position in each collection's enumeration order,
            // so both must list the same vertices in the same order.
            if (points.Count != tangents.Count) throw new ArgumentException("Number of points and tangents must be the same");
            this.points = points.ToArray();
            this.tangents = tangents.ToArray();
        }

        /// <summary>
        /// A segment joins two neighbouring points, so n points give n − 1 segments.
        /// </summary>
        public int SegmentCount => points.Length - 1;

        public Rfloat2 EvaluatePosition(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute the parameter powers
            var t2 = t * t;
            var t3 = t * t * t;

            // Hermite basis functions
            var h00 = 2 * t3 - 3 * t2 + 1;
            var h10 = t3 - 2 * t2 + t;
            var h01 = -2 * t3 + 3 * t2;
            var h11 = t3 - t2;

            // Evaluate position pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            return h00 * p0 + h10 * m0 + h01 * p1 + h11 * m1;
        }

        public Rfloat2 EvaluateTangent(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute the parameter powers
            var t2 = t * t;

            // Derivative of Hermite basis functions
            var h00 = 6 * t2 - 6 * t;
            // At t = 0 the weights are 0, 1, 0, 0, so the result is exactly m0, and at t = 1 it is
            // exactly m1. The stored tangents are therefore derivatives with respect to the local
            // t in [0, 1].
            var h10 = 3 * t2 - 4 * t + 1;
            var h01 = -6 * t2 + 6 * t;
            var h11 = 3 * t2 - 2 * t;

            // Evaluate tangent at pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            return h00 * p0 + h10 * m0 + h01 * p1 + h11 * m1;
        }

        public Rfloat2 EvaluateAcceleration(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Second derivative of Hermite basis functions
            var h00 = 12 * t - 6;
            var h10 = 6 * t - 4;
            var h01 = -12 * t + 6;
            var h11 = 6 * t - 2;

            // Evaluate acceleration at pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            return h00 * p0 + h10 * m0 + h01 * p1 + h11 * m1;
        }

        Rfloat2 ISplineImpl.EvaluatePosition(in PolylineProgress pos) => EvaluatePosition(pos);
        Rfloat2 ISplineImpl.EvaluateTangent(in PolylineProgress pos) => EvaluateTangent(pos);
        Rfloat2 ISplineImpl.EvaluateAcceleration(in PolylineProgress pos) => EvaluateAcceleration(pos);
    }
}
