/*
 * An immutable four-component vector of doubles with a dot product, multiplied as a row vector by
 * the 4×4 matrix type.
 */
using System.Runtime.CompilerServices;

namespace Riverheim.Util
{
    public struct Rfloat4
    {
        public readonly double x, y, z, w;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Rfloat4(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Dot(Rfloat4 lhs, Rfloat4 rhs)
            => (lhs.x * rhs.x) + (lhs.y * rhs.y) + (lhs.z * rhs.z) + (lhs.w * rhs.w);
    }
}
