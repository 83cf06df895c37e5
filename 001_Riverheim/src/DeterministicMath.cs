/*
 * Provides math functions built only from plain double arithmetic, bit manipulation and fixed
 * polynomial series, without calling Math. Invalid input such as NaN or an out-of-domain value
 * goes to GuardNaN, which throws. The higher functions rest on a few primitives: Pow uses
 * squaring, Sqrt or Exp of Log; Cos and Tan reduce to Sin; Asin and Acos reduce to Atan2, which
 * reduces to Atan.
 */
using System;
using System.Runtime.CompilerServices;

namespace Riverheim {
    internal static class DeterministicMath {
        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;

        public const double PI = 3.141592653589793;
        public const double RELATIVE_ERROR = 1e-10;

        private const double TWO_PI = 6.283185307179586;
        private const double HALF_PI = 1.5707963267948966;
        private const double EIGHTH_OF_PI = 0.39269908169872414;
        
        private const double TAN_PI_OVER_8 = 0.4142135623730951;
        private const double SQRT2 = 1.4142135623730951;

        private const double LN2 = 0.6931471805599453;
        private const double LN2_INV = 1.4426950408889634;

        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double GuardNaN(double x) {
            // Always throws. The double return type only lets callers write return GuardNaN(x) in
            // expression position.
            throw new ArgumentOutOfRangeException($"Function input outside range: {x}");
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Abs(double x) {
            // Clears the sign bit without a branch, so -0.0 becomes 0.0 and every negative value
            // loses its sign.
            return BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(x) & long.MaxValue);
        }

        public static double Sqrt(double x) {
            if (x < 0 || double.IsNaN(x)) {
                return GuardNaN(x);
            }

            // Zero and positive infinity are returned as they are instead of going through
            // InvSqrt's estimate. For every other positive x, x times 1/sqrt(x) gives sqrt(x).
            if (x == 0.0 || double.IsPositiveInfinity(x)) {
                return x;
            }

            return x * InvSqrt(x);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double InvSqrt(double x) {
            double half = 0.5 * x;

            var i = BitConverter.DoubleToInt64Bits(x);
            i = 0x5FE6EB50C7B537A9 - (i >> 1);
            var y = BitConverter.Int64BitsToDouble(i);
            y *= 1.5 - half * y * y;
            y *= 1.5 - half * y * y;
            y *= 1.5 - half * y * y;

            return y;
        }

        public static double Exp(double x) {
            // https://en.wikipedia.org/wiki/Exponential_function#Computation
            if (double.IsNaN(x)) {
                return GuardNaN(x);
            }

            // Below about -745 the result underflows to zero, and above about 709.8 it overflows
            // past double.MaxValue, so both ends are returned directly.
            if (double.IsNegativeInfinity(x) || x < -745.133) {
                return 0;
            }

            if (double.IsPositiveInfinity(x) || x > 709.782) {
                return double.PositiveInfinity;
            }

            // Splits x as n·ln2 + r, with n the nearest integer to x/ln2 rounded half away from
            // zero, which keeps |r| at most about ln2/2. Example: x = 1 gives x/ln2 ≈ 1.4427, so n
            // = 1 and r ≈ 0.3069.
            long n = (long)(x * LN2_INV + (x * LN2_INV >= 0 ? 0.5 : -0.5));
            double r = x - n * LN2;

            double y;
            // Horner form of the Taylor series of e^r up to r^9, with the 1 + r terms added on the
            // next line. For r ≈ 0.3069 this gives y ≈ 1.3591.
            y = 0.5 + r * ((1.0 / 6.0) + r * ((1.0 / 24.0) + r * ((1.0 / 120.0) + r * ((1.0 / 720.0) + r * ((1.0 / 5040.0) + r * ((1.0 / 40320.0) + r * (1.0 / 362880.0)))))));
            y = 1 + r * (1 + r * y);

            // Scale the Taylor expansion of the fractional part above by 2^n, in two halves so that
            // each factor stays a normal double near both ends of the range
            long half = n / 2;
            // Builds 2^half directly from its biased exponent bits. For x = 1, half = 0 and n -
            // half = 1, so the result is 1.3591 · 1 · 2 ≈ 2.7183.
            y *= BitConverter.Int64BitsToDouble((half + 1023) << 52);
            y *= BitConverter.Int64BitsToDouble((n - half + 1023) << 52);

            return y;
        }

        public static double Log(double x) {
            // See https://en.wikipedia.org/wiki/Natural_logarithm
            if (double.IsNaN(x) || x < 0) {
                return GuardNaN(x);
            }

            if (x == 0.0) {
                return double.NegativeInfinity;
            }

            // Subtracted from the exponent below to undo the scaling-up of subnormal inputs.
            int denormOffset = 0;

            // scale subnormal values up so the exponent and mantissa bits can be read directly
            if (x < 2.2250738585072014e-308) {
                x *= 4503599627370496.0;
                denormOffset = -52;
            }

            long bits = BitConverter.DoubleToInt64Bits(x);
            // Reads the unbiased binary exponent and rebuilds the mantissa as a double in [1, 2)
            // by forcing in the exponent field of 1.0, so that x = mantissa · 2^exp. Example: x =
            // 10 gives exp = 3 and mantissa = 1.25.
            int exp = (int)((bits >> 52) & 0x7FF) - 1023 + denormOffset;
            double mantissa = BitConverter.Int64BitsToDouble((bits & 0xFFFFFFFFFFFFF) | 0x3FF0000000000000);

            // Keep the mantissa within [sqrt(2)/2, sqrt(2)] so the series below converges quickly
            if (mantissa > SQRT2) {
                mantissa *= 0.5;
                exp++;
            }

            // Uses ln(m) = 2·atanh((m-1)/(m+1)), expanded as an odd series in y, then adds
            // exp·ln2. For m = 1.25, y ≈ 0.1111 and the series gives ≈ 0.2231. Adding 3·ln2 ≈
            // 2.0794 yields ≈ 2.3026, which is ln 10.
            double y = (mantissa - 1) / (mantissa + 1);
            double y2 = y * y;

            return 2 * y * (1 + y2 * ((1.0 / 3.0) + y2 * (0.2 + y2 * ((1.0 / 7.0) + y2 * ((1.0 / 9.0) + y2 * (1.0 / 11.0)))))) + exp * LN2;
        }

        /// <summary>
        /// Computes an integer power by squaring. Each loop step multiplies y by the current square
        /// when the low bit of p is set, then squares and shifts. For p = 5 (binary 101), y picks
        /// up x and x^4 to give x^5. A negative p returns the reciprocal of the positive power.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Pow(double x, long p) {
            // https://en.wikipedia.org/wiki/Exponentiation_by_squaring
            bool negate = p < 0;
            if (negate) {
                p = -p;
            }

            double y = 1;
            double x2 = x;
            while (p > 0) {
                if ((p & 1) != 0) {
                    y *= x2;
                }

                x2 *= x2;
                p >>= 1;
            }

            if (!negate) {
                return y;
            }

            return 1.0 / y;
        }

        public static double Pow(double x, int p) {
            // A zero exponent returns 1 for any base, including 0 and NaN, before the zero-base
            // checks below.
            if (p == 0) {
                return 1.0;
            }

            if (x == 0) {
                if (p > 0) {
                    return 0;
                }

                // A zero base with a negative exponent yields positive infinity, whatever the
                // exponent's parity.
                return double.PositiveInfinity;
            }

            return Pow(x, (long)p);
        }

        public static double Pow(double x, double p) {
            // Negative bases are rejected here even when the exponent is an integer, unlike in the
            // int overload.
            if (x < 0) {
                return GuardNaN(x);
            }

            if (p == 0) {
                return 1.0;
            }

            if (x == 0) {
                if (p > 0) {
                    return 0;
                }

                return double.PositiveInfinity;
            }

            // Exponents that survive a round trip through long are integers and use exact
            // squaring. An exponent of 0.5 goes to Sqrt, and any other is computed as e^(p·ln x).
            long pInt = (long)p;
            if (p == pInt) {
                return Pow(x, pInt);
            }

            if (p == 0.5) {
                return Sqrt(x);
            }

            return Exp(p * Log(x));
        }

        public static double Sin(double x) {
            if (!double.IsFinite(x)) {
                return GuardNaN(x);
            }

            // The remainder lies in (-2PI, 2PI), and one shift of TWO_PI brings it into [-PI, PI].
            // The reflections below use sin(PI - x) = sin(x) to reach [-PI/2, PI/2]; for example,
            // 3PI/4 becomes PI/4.
            x %= TWO_PI;
            if (x > PI) {
                x -= TWO_PI;
            } else if (x < -PI) {
                x += TWO_PI;
            }

            if (x > HALF_PI) {
                x = PI - x;
            } else if (x < -HALF_PI) {
                x = -PI - x;
            }

            double y = x * x;

            // Taylor series of sin up to x^15 in Horner form, evaluated only on arguments of
            // magnitude at most PI/2.
            return x * (1 - y * ((1.0 / 6.0) - y * ((1.0 / 120.0) - y * ((1.0 / 5040.0) - y * ((1.0 / 362880.0) - y * ((1.0 / 39916800.0) - y * ((1.0 / 6227020800.0) - y * (1.0 / 1307674368000.0))))))));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Cos(double x) {
            // Uses cos(x) = sin(x + PI/2), so Cos inherits Sin's range reduction and its rejection
            // of non-finite input.
            return Sin(x + HALF_PI);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Tan(double x) {
            return Sin(x) / Cos(x);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Asin(double x) {
            if (x < -1 || x > 1) {
                return GuardNaN(x);
            }

            // Takes the angle whose sine is x and whose cosine is sqrt(1 - x²) ≥ 0, so Atan2
            // returns it in [-PI/2, PI/2].
            return Atan2(x, Sqrt(1 - x * x));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Acos(double x) {
            if (x < -1 || x > 1) {
                return GuardNaN(x);
            }

            // With cosine x and sine sqrt(1 - x²) ≥ 0, Atan2 returns an angle in [0, PI]; for
            // example, x = -1 gives Atan(0) + PI = PI.
            return Atan2(Sqrt(1 - x * x), x);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Atan(double x) {
            // https://en.wikipedia.org/wiki/Atan#Arctangent_function, the Taylor expansion of Atan only converges
            // for arguments within [-1, 1]
            if (!double.IsFinite(x)) {
                return GuardNaN(x);
            }

            // The sign is stripped here and restored at the end, since atan is odd.
            bool isNeg = false;
            if (x < 0) {
                isNeg = true;
            }
            x = Abs(x);

            bool recovery = false;
            // Range reduction, step 1
            if (x > 1) {
                recovery = true;
                x = 1 / x;
            }

            bool offset = false;
            // Range reduction, step 2
            if (x > TAN_PI_OVER_8) {
                offset = true;
                x = (x - TAN_PI_OVER_8) / (1 + x * TAN_PI_OVER_8);
            }

            double x2 = x * x;

            // After the range reduction above, the argument lies within [0, tan(pi/8)]
            double y = x * (1 - x2 * ((1.0 / 3.0) - x2 * (0.2 - x2 * ((1.0 / 7.0) - x2 * ((1.0 / 9.0) - x2 * ((1.0 / 11.0) - x2 * ((1.0 / 13.0) - x2 * ((1.0 / 15.0) - x2 * ((1.0 / 17.0) - x2 * ((1.0 / 19.0) - x2 * ((1.0 / 21.0) - x2 * (1.0 / 23.0))))))))))));

            if (offset) {
                y += EIGHTH_OF_PI;
            }

            if (recovery) {
                y = HALF_PI - y;
            }

            if (isNeg) {
                y = -y;
            }

            return y;
        }

        /// <summary>
        /// Moves the arctangent of the quotient into the right quadrant. For x &lt; 0 it adds PI
        /// when y ≥ 0 and subtracts PI otherwise. On the y axis it returns ±PI/2 by the sign of y,
        /// and 0 at the origin.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Atan2(double y, double x) {
            // https://en.wikipedia.org/wiki/Atan2
            if (x > 0) {
                return Atan(y / x);
            }

            if (x < 0) {
                if (y >= 0) {
                    return Atan(y / x) + PI;
                }

                return Atan(y / x) - PI;
            }

            if (y > 0) {
                return HALF_PI;
            }

            if (y < 0) {
                return -HALF_PI;
            }

            return 0;
        }
    }
}
