/*
 * Evaluates a curve through points sorted by x, interpolating linearly between neighbouring points
 * and holding the end values outside the range. Both constructors copy the points and throw
 * ArgumentException if any x is smaller than the one before it; equal x values are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util
{
    public readonly struct PiecewiseCurve
    {
        private readonly Rfloat2[] points;

        public PiecewiseCurve(IEnumerable<Rpoint2> points)
        {
            this.points = points.Select(p => (Rfloat2)p).ToArray();

            for (var i = 0; i < this.points.Length - 1; i++)
            {
                if (this.points[i].x > this.points[i + 1].x)
                    throw new ArgumentException();
            }
        }

        public PiecewiseCurve(IEnumerable<Rfloat2> points)
        {
            this.points = points.ToArray();

            for (var i = 0; i < this.points.Length - 1; i++)
            {
                if (this.points[i].x > this.points[i + 1].x)
                    throw new ArgumentException();
            }
        }

        public bool IsTrivial => points.Length == 0;

        /// <summary>
        /// An empty curve evaluates to 0. For points (0, 0) and (10, 100), x = 2.5 falls on the
        /// first segment whose end reaches it, giving t = 0.25 and a result of 25; x = −1 gives 0
        /// and x = 12 gives 100.
        /// </summary>
        public double Eval(double x)
        {
            if (points.Length == 0)
                return 0;

            if (x <= points[0].x)
                return points[0].y;

            for (var i = 1; i < points.Length; i++)
            {
                if (x <= points[i].x)
                {
                    var p1 = points[i];
                    var p0 = points[i - 1];

                    var t = Rmath.InverseLerp(x, p0.x, p1.x);
                    return Rmath.Lerp(t, p0.y, p1.y);
                }
            }

            return points[^1].y;
        }
    }
}
