/*
 * An immutable 4×4 matrix of doubles that multiplies a row vector placed on its left and can be
 * divided by a scalar. Fields are named by row then column, counting from 1.
 */
using System.Runtime.CompilerServices;

namespace Riverheim.Util
{
    public struct Rfloat4X4
    {
        private readonly double m11, m12, m13, m14;
        private readonly double m21, m22, m23, m24;
        private readonly double m31, m32, m33, m34;
        private readonly double m41, m42, m43, m44;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Rfloat4X4(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24, double m31, double m32, double m33, double m34, double m41, double m42, double m43, double m44)
        {
            this.m11 = m11;
            this.m12 = m12;
            this.m13 = m13;
            this.m14 = m14;

            this.m21 = m21;
            this.m22 = m22;
            this.m23 = m23;
            this.m24 = m24;

            this.m31 = m31;
            this.m32 = m32;
            this.m33 = m33;
            this.m34 = m34;

            this.m41 = m41;
            this.m42 = m42;
            this.m43 = m43;
            this.m44 = m44;
        }

        /// <summary>
        /// Each result component is the vector dotted with one column; with w = 1 the fourth row
        /// acts as an offset, so an otherwise identity matrix with (5, 0, 0, 0) as row 4 shifts x
        /// by 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat4 operator *(Rfloat4 lhs, Rfloat4X4 rhs)
            => new(
                (lhs.x * rhs.m11) + (lhs.y * rhs.m21) + (lhs.z * rhs.m31) + (lhs.w * rhs.m41),
                (lhs.x * rhs.m12) + (lhs.y * rhs.m22) + (lhs.z * rhs.m32) + (lhs.w * rhs.m42),
                (lhs.x * rhs.m13) + (lhs.y * rhs.m23) + (lhs.z * rhs.m33) + (lhs.w * rhs.m43),
                (lhs.x * rhs.m14) + (lhs.y * rhs.m24) + (lhs.z * rhs.m34) + (lhs.w * rhs.m44)
            );

        /// <summary>
        /// Divides all sixteen entries, including the fourth row and column.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rfloat4X4 operator /(Rfloat4X4 mat, double d)
            => new(mat.m11 / d, mat.m12 / d, mat.m13 / d, mat.m14 / d, mat.m21 / d, mat.m22 / d, mat.m23 / d, mat.m24 / d, mat.m31 / d, mat.m32 / d, mat.m33 / d, mat.m34 / d, mat.m41 / d, mat.m42 / d, mat.m43 / d, mat.m44 / d);
    }
}
