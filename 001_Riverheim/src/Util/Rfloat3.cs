/*
 * Immutable three-component double vector with length, normalization, scaling by a scalar on
 * either side, and component-wise addition.
 */
using System.Runtime.CompilerServices;

using static Riverheim.Util.Rmath;

namespace Riverheim.Util {

    public readonly struct Rfloat3 {

        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;

        public readonly double x, y, z;

        public Rfloat3(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Builds a new zero vector on each access.
        /// </summary>
        public static Rfloat3 Zero => new Rfloat3(0, 0, 0);

        public double Length {
            [MethodImpl(INLINE)] get => Sqrt(x * x + y * y + z * z);
        }

        public Rfloat3 Normalized {
            [MethodImpl(INLINE)] get {
                double d = Length;
                // Divides each component by the length, so the zero vector yields NaN components.
                return new Rfloat3(x / d, y / d, z / d);
            }
        }

        [MethodImpl(INLINE)] public static Rfloat3 operator *(Rfloat3 vec, double scalar) => new Rfloat3(vec.x * scalar, vec.y * scalar, vec.z * scalar);
        [MethodImpl(INLINE)] public static Rfloat3 operator *(double scalar, Rfloat3 vec) => new Rfloat3(scalar * vec.x, scalar * vec.y, scalar * vec.z);
        [MethodImpl(INLINE)] public static Rfloat3 operator +(Rfloat3 lhs, Rfloat3 rhs) => new Rfloat3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);
    }
}
