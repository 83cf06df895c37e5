/*
 * The generator's math: constants, transcendental functions, clamping, rounding, interpolation and
 * smoothing on doubles. Every transcendental function goes through DeterministicMath, so that the
 * server and every client compute the same world bit for bit. Lerp and InverseLerp clamp their
 * parameter to [0, 1]; UnclampedLerp does not.
 */
using System;
using System.Runtime.CompilerServices;

namespace Riverheim.Util {

    public static class Rmath {

        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;

        public const double PI = DeterministicMath.PI;
        public const double Pi = PI;
        public const double TWO_PI = 2 * PI;

        /// <summary>
        /// Closed interval [min, max].
        /// </summary>
        [Serializable]
        public struct Range {
            public double min, max;

            public static Range From(double min, double max) => new Range { min = min, max = max };
        }

        /// <summary>
        /// Linear map of [fromA, fromB] onto [toA, toB], clamped at both ends. fromA may be greater
        /// than fromB: river width 50 → 8 onto 3 → 30 gives 3 for width 50 and beyond. A default
        /// value has an empty source range and is empty.
        /// </summary>
        [Serializable]
        public struct RemapConfig {
            public double fromA, fromB, toA, toB;

            public Range From {
                get => Range.From(fromA, fromB);
                set {
                    fromA = value.min;
                    fromB = value.max;
                }
            }

            public Range To {
                get => Range.From(toA, toB);
                set {
                    toA = value.min;
                    toB = value.max;
                }
            }

            public bool IsEmpty => fromA == fromB;
        }

        [MethodImpl(INLINE)] public static double Abs(double x) => DeterministicMath.Abs(x);
        [MethodImpl(INLINE)] public static double Sqrt(double x) => DeterministicMath.Sqrt(x);
        [MethodImpl(INLINE)] public static double Pow(double x, double p) => DeterministicMath.Pow(x, p);
        [MethodImpl(INLINE)] public static double Exp(double x) => DeterministicMath.Exp(x);
        [MethodImpl(INLINE)] public static double Log(double x) => DeterministicMath.Log(x);
        [MethodImpl(INLINE)] public static double Sin(double x) => DeterministicMath.Sin(x);
        [MethodImpl(INLINE)] public static double Cos(double x) => DeterministicMath.Cos(x);
        [MethodImpl(INLINE)] public static double Atan2(double y, double x) => DeterministicMath.Atan2(y, x);

        [MethodImpl(INLINE)] public static int Sign(double x) => Math.Sign(x);

        [MethodImpl(INLINE)] public static double Max(double a, double b) => a > b ? a : b;
        [MethodImpl(INLINE)] public static double Min(double a, double b) => a < b ? a : b;
        [MethodImpl(INLINE)] public static int Max(int a, int b) => a > b ? a : b;
        [MethodImpl(INLINE)] public static int Min(int a, int b) => a < b ? a : b;

        [MethodImpl(INLINE)] public static double Clamp(double x, double min, double max) => x < min ? min : x > max ? max : x;
        [MethodImpl(INLINE)] public static double Clamp01(double x) => Clamp(x, 0, 1);

        [MethodImpl(INLINE)] public static int FloorToInt(double x) => (int)Math.Floor(x);
        [MethodImpl(INLINE)] public static int CeilToInt(double x) => (int)Math.Ceiling(x);
        [MethodImpl(INLINE)] public static int RoundToInt(double x) => (int)Math.Round(x);

        [MethodImpl(INLINE)] public static double UnclampedLerp(double t, double a, double b) => a + (b - a) * t;
        [MethodImpl(INLINE)] public static double Lerp(double t, double a, double b) => UnclampedLerp(Clamp01(t), a, b);
        [MethodImpl(INLINE)] public static double Lerp(double t, Range range) => Lerp(t, range.min, range.max);

        /// <summary>
        /// Where x lies between a and b, clamped to [0, 1]; 0 when a equals b.
        /// </summary>
        [MethodImpl(INLINE)] public static double InverseLerp(double x, double a, double b) => a == b ? 0 : Clamp01((x - a) / (b - a));
        [MethodImpl(INLINE)] public static double InverseLerp(double x, Range range) => InverseLerp(x, range.min, range.max);

        [MethodImpl(INLINE)] public static double Remap(double x, RemapConfig config) => Lerp(InverseLerp(x, config.fromA, config.fromB), config.toA, config.toB);

        [MethodImpl(INLINE)] public static bool Within(double x, Range range) => x >= range.min && x <= range.max;

        /// <summary>
        /// Cubic smoothstep of t in [0, 1], with zero slope at both ends.
        /// </summary>
        [MethodImpl(INLINE)] public static double Smooth3(double t) => t * t * (3 - 2 * t);

        /// <summary>
        /// Quintic smootherstep of t in [0, 1], with zero slope and curvature at both ends.
        /// </summary>
        [MethodImpl(INLINE)] public static double Smooth5(double t) => t * t * t * (t * (6 * t - 15) + 10);

        /// <summary>
        /// Interpolates from a to b with t clamped and eased by Smooth3.
        /// </summary>
        [MethodImpl(INLINE)] public static double SmoothStep(double t, double a, double b) => UnclampedLerp(Smooth3(Clamp01(t)), a, b);

        [MethodImpl(INLINE)] public static double Rectifier(double x) => Max(x, 0);

        /// <summary>
        /// Unsigned curvature of a curve from its first and second derivative: |t × a| / |t|³.
        /// </summary>
        [MethodImpl(INLINE)]
        public static double Curvature(Rfloat2 tangent, Rfloat2 acceleration) {
            double speed = tangent.Length;
            return Abs(Rfloat2.Cross(tangent, acceleration)) / (speed * speed * speed);
        }
    }

    /// <summary>
    /// Rmath's functions written after their argument, such as t.Lerp(a, b) or x.Smooth3().
    /// </summary>
    public static class RmathExtensions {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static int FloorToInt(this double x) => Rmath.FloorToInt(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Exp(this double x) => Rmath.Exp(x);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Lerp(this double t, double a, double b) => Rmath.Lerp(t, a, b);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Smooth3(this double t) => Rmath.Smooth3(t);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Smooth5(this double t) => Rmath.Smooth5(t);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double InverseLerp(this double x, double a, double b) => Rmath.InverseLerp(x, a, b);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double InverseLerp(this double x, Rmath.Range range) => Rmath.InverseLerp(x, range);
    }
}
