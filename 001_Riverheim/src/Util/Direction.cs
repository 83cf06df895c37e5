/*
 * Stores a direction as an angle in radians wrapped into one turn, and converts it to and from 2D
 * vectors. Every assignment goes through Clamped, so arithmetic on angles can overshoot the range
 * freely.
 */
using System;
using System.Runtime.CompilerServices;
using Riverheim.Util.Tilings;

namespace Riverheim.Util
{
    // Invariant: -pi <= angleValue < pi
    public struct Direction : IEquatable<Direction>
    {
        private double angleValue;

        /// <summary>
        /// Subtracts a whole number of turns, found by flooring (1 + angle/π)/2: for 3π/2 that
        /// number is 1, giving −π/2, and π itself maps to −π.
        /// </summary>
        private static double Clamped(double angle) => angle - Rmath.TWO_PI * Rmath.FloorToInt(0.5 * (1.0 + (angle / Math.PI)));

        public double Angle
        {
            get => angleValue;
            set => angleValue = Clamped(value);
        }

        public Direction(double angle) => angleValue = Clamped(angle);
        public Direction(Rfloat2 v) => angleValue = Clamped(Rmath.Atan2(v.y, v.x));

        public static Direction Average(Direction lhs, Direction rhs)
            => rhs.Rotate((lhs - rhs) / 2);

        public Direction Rotate(double angle) => new(Angle + angle);

        public Rfloat2 ToVector() => new(Rmath.Cos(angleValue), Rmath.Sin(angleValue));

        /// <summary>
        /// Gives the signed turn from rhs to lhs in the same range; 3 minus −3 gives 6 − 2π, about
        /// −0.28.
        /// </summary>
        public static double operator -(Direction lhs, Direction rhs) => Clamped(lhs.Angle - rhs.Angle);

        public static Direction operator ~(Direction d) => new(d.angleValue + Math.PI);

        /// <summary>
        /// Equality allows a difference of up to 1e-6 radians between the stored angles.
        /// </summary>
        public bool Equals(Direction other)
            => Rmath.Abs(angleValue - other.angleValue) < 0.000001;

        public override bool Equals(object obj)
        {
            if (obj is Direction d)
                return Equals(d);
            return false;
        }

        public static bool operator ==(Direction d1, Direction d2) => d1.Equals(d2);
        public static bool operator !=(Direction d1, Direction d2) => !(d1 == d2);

        public override int GetHashCode() => angleValue.GetHashCode();
    }
}
