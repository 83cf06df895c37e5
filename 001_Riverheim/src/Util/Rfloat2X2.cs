/*
 * An immutable 2×2 matrix of doubles that supports scaling and multiplication by a column vector
 * or another matrix. Fields are named by row then column, so m01 is the first row, second column.
 */
using System.Runtime.CompilerServices;

namespace Riverheim.Util
{
    public struct Rfloat2X2
    {
        private readonly double m00, m01, m10, m11;

        public Rfloat2X2(double m00, double m01, double m10, double m11)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m10 = m10;
            this.m11 = m11;
        }

        /// <summary>
        /// Treats v as a column, so result x is the first row dotted with v; the matrix (0, −1, 1,
        /// 0) turns (1, 0) into (0, 1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat2 operator *(Rfloat2X2 m, Rfloat2 v)
            => new(m.m00 * v.x + m.m01 * v.y, m.m10 * v.x + m.m11 * v.y);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat2X2 operator *(double s, Rfloat2X2 m)
            => new(s * m.m00, s * m.m01, s * m.m10, s * m.m11);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat2X2 operator *(Rfloat2X2 m, double s)
            => new(m.m00 * s, m.m01 * s, m.m10 * s, m.m11 * s);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat2X2 operator /(Rfloat2X2 m, double s)
            => new(m.m00 / s, m.m01 / s, m.m10 / s, m.m11 / s);

        /// <summary>
        /// Row-by-column product, so (m1 * m2) * v equals m1 * (m2 * v).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat2X2 operator *(Rfloat2X2 m1, Rfloat2X2 m2)
            => new(
                (m1.m00 * m2.m00) + (m1.m01 * m2.m10), (m1.m00 * m2.m01) + (m1.m01 * m2.m11),
                (m1.m10 * m2.m00) + (m1.m11 * m2.m10), (m1.m10 * m2.m01) + (m1.m11 * m2.m11)
            );
    }
}
