/*
 * Immutable two-component int vector: grid cells and lattice coordinates. Compared by value, so
 * it serves as a dictionary key.
 */
using System;
using System.Runtime.CompilerServices;

namespace Riverheim.Util {

    /// <summary>
    /// Values come from Rfloat2's FloorToInt, CeilToInt and RoundToInt, and the scalar product
    /// turns one back into a Rfloat2, such as a cell index times a spacing.
    /// </summary>
    public readonly struct Rint2 : IEquatable<Rint2> {

        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;

        public readonly int x, y;

        public Rint2(int x, int y) {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// FrozenSpatialGrid.Builder adds this to a floored cell count so a point on the far edge
        /// still has a cell.
        /// </summary>
        public static Rint2 One => new Rint2(1, 1);

        [MethodImpl(INLINE)] public static Rint2 operator +(Rint2 lhs, Rint2 rhs) => new Rint2(lhs.x + rhs.x, lhs.y + rhs.y);
        [MethodImpl(INLINE)] public static Rint2 operator -(Rint2 lhs, Rint2 rhs) => new Rint2(lhs.x - rhs.x, lhs.y - rhs.y);
        [MethodImpl(INLINE)] public static Rfloat2 operator *(double scalar, Rint2 vec) => new Rfloat2(scalar * vec.x, scalar * vec.y);

        public bool Equals(Rint2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Rint2 other && Equals(other);
        /// <summary>
        /// Scales each component by a large constant before the XOR, so neighbouring cells such as
        /// (1, 0) and (0, 1) hash apart; overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    }
}
