/*
 * Immutable two-component double vector: the position and direction type of the whole generator.
 * Component-wise arithmetic with vectors and scalars on either side, dot and 2D cross products,
 * length and normalization through Rmath, and rounding to integer vectors per component.
 */
using System.Runtime.CompilerServices;
using Riverheim.Util;

using static Riverheim.Util.Rmath;

namespace Riverheim {

    /// <summary>
    /// Every derived quantity is built from a few primitives. Distance subtracts and takes Length,
    /// Normalized divides by Length, and UnclampedLerp combines subtraction, scalar product and
    /// addition. IsNegligible compares SqrLength with a threshold, so callers can check for a
    /// usable direction before normalizing. A scalar on either side of + or - applies to both
    /// components, so pos - margin shifts a point diagonally. Equality compares components exactly,
    /// with no tolerance.
    /// </summary>
    public readonly struct Rfloat2 {

        /// <summary>
        /// Marks the small accessors and operators below for aggressive inlining.
        /// </summary>
        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;

        /// <summary>
        /// Squared length below which a vector has no usable direction.
        /// </summary>
        private const double NEGLIGIBLE_SQR_LENGTH = 1e-18;

        public readonly double x, y;

        public Rfloat2(double x, double y) {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Fills both components with v; SquareGrid passes -halfSize to get the low corner of a
        /// square centred on the origin.
        /// </summary>
        public Rfloat2(double v) {
            this.x = v;
            this.y = v;
        }

        /// <summary>
        /// Properties, so each access builds a fresh value.
        /// </summary>
        public static Rfloat2 Zero => new Rfloat2(0, 0);
        public static Rfloat2 One => new Rfloat2(1, 1);

        /// <summary>
        /// Goes through Rmath.Sqrt, keeping the result identical on every machine.
        /// </summary>
        public double Length {
            [MethodImpl(INLINE)] get => Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Skips the square root, so it suits comparisons: (3, 4) gives 25 where Length gives 5.
        /// </summary>
        public double SqrLength {
            [MethodImpl(INLINE)] get => x * x + y * y;
        }

        public Rfloat2 Normalized {
            [MethodImpl(INLINE)] get {
                double d = Length;
                // Divides each component by the length, so the zero vector yields NaN components.
                return new Rfloat2(x / d, y / d);
            }
        }

        /// <summary>
        /// Below 1e-18 the length is under 1e-9; test this before Normalized to avoid NaN
        /// components.
        /// </summary>
        public bool IsNegligible {
            [MethodImpl(INLINE)] get => SqrLength < NEGLIGIBLE_SQR_LENGTH;
        }

        [MethodImpl(INLINE)] public static double Dot(Rfloat2 a, Rfloat2 b) => a.x * b.x + a.y * b.y;

        /// <summary>
        /// The z component of the 3D cross product: positive when b lies counter-clockwise of a.
        /// </summary>
        [MethodImpl(INLINE)] public static double Cross(Rfloat2 a, Rfloat2 b) => a.x * b.y - a.y * b.x;

        [MethodImpl(INLINE)] public static double Distance(Rfloat2 a, Rfloat2 b) => (a - b).Length;

        /// <summary>
        /// t is not clamped: t = 2 with a = (0, 0) and b = (1, 1) gives (2, 2).
        /// </summary>
        [MethodImpl(INLINE)] public static Rfloat2 UnclampedLerp(double t, Rfloat2 a, Rfloat2 b) => a + t * (b - a);

        /// <summary>
        /// Math.Floor rounds toward negative infinity, so (-0.5, 1.5) gives (-1, 1); points left of
        /// a grid's origin thus get negative indices that the grids' bounds checks reject.
        /// </summary>
        [MethodImpl(INLINE)] public Rint2 FloorToInt() => new Rint2(Rmath.FloorToInt(x), Rmath.FloorToInt(y));
        [MethodImpl(INLINE)] public Rint2 CeilToInt() => new Rint2(Rmath.CeilToInt(x), Rmath.CeilToInt(y));
        /// <summary>
        /// Math.Round rounds halves to even by default: 2.5 gives 2, 3.5 gives 4.
        /// </summary>
        [MethodImpl(INLINE)] public Rint2 RoundToInt() => new Rint2(Rmath.RoundToInt(x), Rmath.RoundToInt(y));

        [MethodImpl(INLINE)] public static explicit operator Rfloat2(Rint2 v) => new Rfloat2(v.x, v.y);

        [MethodImpl(INLINE)] public static Rfloat2 operator -(Rfloat2 v) => new Rfloat2(-v.x, -v.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator +(Rfloat2 lhs, Rfloat2 rhs) => new Rfloat2(lhs.x + rhs.x, lhs.y + rhs.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator -(Rfloat2 lhs, Rfloat2 rhs) => new Rfloat2(lhs.x - rhs.x, lhs.y - rhs.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator +(Rfloat2 vec, double scalar) => new Rfloat2(vec.x + scalar, vec.y + scalar);
        [MethodImpl(INLINE)] public static Rfloat2 operator -(Rfloat2 vec, double scalar) => new Rfloat2(vec.x - scalar, vec.y - scalar);
        [MethodImpl(INLINE)] public static Rfloat2 operator *(Rfloat2 lhs, Rfloat2 rhs) => new Rfloat2(lhs.x * rhs.x, lhs.y * rhs.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator *(Rfloat2 vec, double scalar) => new Rfloat2(vec.x * scalar, vec.y * scalar);
        [MethodImpl(INLINE)] public static Rfloat2 operator *(double scalar, Rfloat2 vec) => new Rfloat2(scalar * vec.x, scalar * vec.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator /(Rfloat2 lhs, Rfloat2 rhs) => new Rfloat2(lhs.x / rhs.x, lhs.y / rhs.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator /(Rfloat2 vec, double scalar) => new Rfloat2(vec.x / scalar, vec.y / scalar);
        /// <summary>
        /// Divides the scalar by each component; a zero component gives an infinity.
        /// </summary>
        [MethodImpl(INLINE)] public static Rfloat2 operator /(double scalar, Rfloat2 vec) => new Rfloat2(scalar / vec.x, scalar / vec.y);
        /// <summary>
        /// Exact comparison; a vector with a NaN component never equals anything, itself included.
        /// </summary>
        [MethodImpl(INLINE)] public static bool operator ==(Rfloat2 lhs, Rfloat2 rhs) => lhs.x == rhs.x && lhs.y == rhs.y;
        [MethodImpl(INLINE)] public static bool operator !=(Rfloat2 lhs, Rfloat2 rhs) => !(lhs == rhs);

        public override bool Equals(object obj) => obj is Rfloat2 other && this == other;
        /// <summary>
        /// Multiplying x's hash by 397 before the XOR keeps swapped vectors such as (1, 2) and (2,
        /// 1) from colliding as a plain XOR would.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() * 397 ^ y.GetHashCode();
    }
}
