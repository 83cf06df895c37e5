/*
 * Mutable serializable 2D point that converts implicitly from a (double, double) tuple and to
 * Rfloat2, and to InertFloat2 by way of Rfloat2 and its explicit cast.
 */
using System;

namespace Riverheim.Util {

    [Serializable]
    public struct Rpoint2 {
        public double x, y;

        public Rpoint2(double x, double y) {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Rpoint2((double, double) p)
            => new Rpoint2(p.Item1, p.Item2);

        public static implicit operator Rfloat2(Rpoint2 p)
            => new Rfloat2(p.x, p.y);

        public static implicit operator InertFloat2(Rpoint2 p)
            => (InertFloat2)(Rfloat2)p;
    }
}
