/*
 * Evaluates a piecewise quintic Hermite spline in 2D, where each input point carries a tangent and
 * an acceleration. Each evaluation splits the progress into a segment index and a local t. It then
 * blends the two end points, their tangents and their accelerations with six quintic basis
 * weights. The tangent and acceleration methods use the first and second derivatives of those
 * weights. As a result, position, first derivative and second derivative at every input point
 * equal the supplied values, with derivatives taken with respect to the local t.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util.Geometry;

namespace Riverheim.Util.Splines {
    public class QuinticHermiteSplineImpl : ISplineImpl {
        private readonly Rfloat2[] points;
        private readonly Rfloat2[] tangents;
        private readonly Rfloat2[] accelerations;

        public QuinticHermiteSplineImpl(ICollection<Rfloat2> points, ICollection<Rfloat2> tangents, ICollection<Rfloat2> accelerations) {
            if (points.Count < 2) throw new ArgumentException("Spline must have at least 2 points");
            if (points.Count != tangents.Count) throw new ArgumentException("Number of points and tangents must be the same");
            // All three collections are matched by enumeration order, one entry per point.
            if (points.Count != accelerations.Count) throw new ArgumentException("Number of points and accelerations must be the same");

            this.points = points.ToArray();
            this.tangents = tangents.ToArray();
            this.accelerations = accelerations.ToArray();
        }

        /// <summary>
        /// n points give n − 1 segments.
        /// </summary>
        public int SegmentCount => points.Length - 1;

        public Rfloat2 EvaluatePosition(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute the parameter powers
            var t2 = t * t;
            var t3 = t * t * t;
            var t4 = t * t * t * t;
            var t5 = t * t * t * t * t;

            // quintic hermite basis functions
            var h00 = 1 - 10 * t3 + 15 * t4 - 6 * t5;
            var h10 = t - 6 * t3 + 8 * t4 - 3 * t5;
            // The 0.5 factor makes the second derivative of h20 equal to 1 at t = 0, so a0 is
            // reproduced exactly as the acceleration there.
            var h20 = 0.5 * (t2 - 3 * t3 + 3 * t4 - t5);
            var h01 = 10 * t3 - 15 * t4 + 6 * t5;
            var h11 = -4 * t3 + 7 * t4 - 3 * t5;
            var h21 = 0.5 * (t3 - 2 * t4 + t5);

            // Evaluate position pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            var a0 = accelerations[index];
            var a1 = accelerations[index + 1];
            return h00 * p0 + h10 * m0 + h20 * a0 + h01 * p1 + h11 * m1 + h21 * a1;
        }

        public Rfloat2 EvaluateTangent(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute the parameter powers
            var t2 = t * t;
            var t3 = t * t * t;
            var t4 = t * t * t * t;

            // Derivative of quintic hermite basis functions
            var h00 = -30 * t2 + 60 * t3 - 30 * t4;
            var h10 = 1 - 18 * t2 + 32 * t3 - 15 * t4;
            var h20 = 0.5 * (2 * t - 9 * t2 + 12 * t3 - 5 * t4);
            var h01 = 30 * t2 - 60 * t3 + 30 * t4;
            var h11 = -12 * t2 + 28 * t3 - 15 * t4;
            var h21 = 0.5 * (3 * t2 - 8 * t3 + 5 * t4);

            // Evaluate tangent at pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            var a0 = accelerations[index];
            var a1 = accelerations[index + 1];
            return h00 * p0 + h10 * m0 + h20 * a0 + h01 * p1 + h11 * m1 + h21 * a1;
        }

        public Rfloat2 EvaluateAcceleration(in PolylineProgress pos) {
            var index = pos.SegmentIndex(SegmentCount, out var t);

            // Compute the parameter powers
            var t2 = t * t;
            var t3 = t * t * t;

            // Second derivative of quintic hermite basis functions
            var h00 = -60 * t + 180 * t2 - 120 * t3;
            var h10 = -36 * t + 96 * t2 - 60 * t3;
            var h20 = 0.5 * (2 - 18 * t + 36 * t2 - 20 * t3);
            var h01 = 60 * t - 180 * t2 + 120 * t3;
            var h11 = -24 * t + 84 * t2 - 60 * t3;
            var h21 = 0.5 * (6 * t - 24 * t2 + 20 * t3);

            // Evaluate acceleration at pos on the spline
            var p0 = points[index];
            var p1 = points[index + 1];
            var m0 = tangents[index];
            var m1 = tangents[index + 1];
            var a0 = accelerations[index];
            var a1 = accelerations[index + 1];
            return h00 * p0 + h10 * m0 + h20 * a0 + h01 * p1 + h11 * m1 + h21 * a1;
        }

        Rfloat2 ISplineImpl.EvaluatePosition(in PolylineProgress pos) => EvaluatePosition(pos);
        Rfloat2 ISplineImpl.EvaluateTangent(in PolylineProgress pos) => EvaluateTangent(pos);
        Rfloat2 ISplineImpl.EvaluateAcceleration(in PolylineProgress pos) => EvaluateAcceleration(pos);
    }
}
