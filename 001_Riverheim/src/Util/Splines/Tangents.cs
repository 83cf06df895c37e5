/*
 * Computes per-knot tangent and acceleration vectors for Catmull-Rom style splines from a list of
 * points. Endpoints use one-sided differences. Each interior knot averages its two neighbouring
 * chords, divides each by its length raised to alpha, and rescales by the mean of those lengths.
 * Tension then scales every tangent by 1 - tension and every acceleration by 2 * tension.
 */
using System.Collections.Generic;

namespace Riverheim.Util.Splines
{
    /// Compute tangents for catmull rom splines
    public static class Tangents
    {
        /// Calculate tangents using centripetal finite difference.
        /// <param name="alpha">
        ///     Alpha parameter controls the centripetiness.
        ///     0 would be the same as simple finite difference.
        ///     Formula suggests 0.5.
        /// </param>
        public static Rfloat2[] FiniteDifference(IList<Rfloat2> points, double tension = 0.5, double alpha = 0.5)
        {
            var tangents = new Rfloat2[points.Count];
            // Requires at least two points, since the first knot reads points[1].
            var knotIntervals = new double[points.Count - 1];

            // With alpha 0.5, a chord of length 4 gives an interval of 2.
            for (var k = 0; k < points.Count - 1; k++)
                knotIntervals[k] = Rmath.Pow(Rfloat2.Distance(points[k + 1], points[k]), alpha);

            for (var k = 0; k < points.Count; k++)
            {
                if (k == 0)
                    tangents[k] = points[k + 1] - points[k];
                else if (k == points.Count - 1)
                    tangents[k] = points[k] - points[k - 1];
                else
                {
                    // Assumes consecutive points are distinct, because each chord is divided by
                    // its interval.
                    var t12 = (points[k] - points[k - 1]) / knotIntervals[k - 1];
                    var t23 = (points[k + 1] - points[k]) / knotIntervals[k];
                    // E.g. points (0,0), (1,0), (2,0) with alpha 0 give intervals 1 and a middle
                    // tangent of (2,0), the full central difference, which the default tension 0.5
                    // halves to (1,0).
                    tangents[k] = (t12 + t23) * (knotIntervals[k] + knotIntervals[k - 1]) / 2;
                }

                tangents[k] *= 1 - tension;
            }

            return tangents;
        }

        /// Calculate accelerations at each spline knot.
        public static Rfloat2[] FiniteDifferenceAccelerations(IList<Rfloat2> knots, double tension = 0.5)
        {
            var accelerations = new Rfloat2[knots.Count];
            for (var k = 0; k < knots.Count; k++)
            {
                if (k == 0)
                    accelerations[k] = Rfloat2.Zero;
                else if (k == knots.Count - 1)
                    accelerations[k] = Rfloat2.Zero;
                else
                {
                    // v1 + v2 is the second difference P[k-1] - 2P[k] + P[k+1]; the end knots keep
                    // zero acceleration.
                    var v1 = knots[k - 1] - knots[k];
                    var v2 = knots[k + 1] - knots[k];

                    accelerations[k] = v1 + v2;
                }

                accelerations[k] *= 2 * tension;
            }

            return accelerations;
        }
    }
}
