/*
 * Height profiles that turn a distance from a transition point into a height, and turn a height
 * back into a distance, each set up by a small serializable config struct. Every profile pairs a
 * Profile function with an Inverse that solves the same formula for distance. The two rational
 * profiles also give the derivative with respect to distance. All functions are pure and static,
 * and they share only one constant.
 */
using System;
using System.Runtime.CompilerServices;

using static Riverheim.Util.Rmath;

namespace Riverheim.Util {

    public static class ProfileUtility {

        /// A smooth ramp for a river profile.
        public static class SmoothRamp {

            /// Convert a distance from a transition point to a profile height.
            public static double Profile(double distance, in Config config) {
                double reach = config.reach;
                double power = config.power;
                // Rises from zero at distance zero and approaches slope*(distance - reach) far
                // away. With slope 1, reach 3 and power 2, distance 4 gives sqrt(16 + 9) - 3 = 2.
                return config.slope * (Pow(Pow(distance, power) + Pow(reach, power), 1.0 / power) - reach);
            }

            /// Convert a profile height to a distance from a transition point.
            /// Returns zero if the height is of the wrong sign.
            public static double Inverse(double height, in Config config) {

                // A height whose sign differs from the slope's cannot come from Profile at a
                // non-negative distance, so it maps to zero.
                if (Sign(config.slope) != Sign(height))
                    return 0;

                double reach = config.reach;
                double power = config.power;
                // Solves Profile for distance: height 2 with slope 1, reach 3 and power 2 gives
                // sqrt((2 + 3)^2 - 9) = 4, matching the Profile example.
                return Pow(Pow(height / config.slope + reach, power) - Pow(reach, power), 1.0 / power);
            }

            [Serializable]
            public struct Config {

                /// Slope of the Ramp at an infinite distance.
                public double slope;

                /// Distance the ramp extends from its transition point, and an approximation of
                /// the distance the ramp takes to reach its limit.
                public double reach;

                /// Exponent controlling the abruptness of the ramp at the transition point.
                public double power;
            }
        }

        /// A saturated profile.
        public static class Saturated {

            /// <summary>
            /// Negative natural log of two, so Exp(nlog2 * x) equals 2^-x and the profile reaches
            /// exactly half its limit at distance reach.
            /// </summary>
            private static double nlog2 = -Log(2.0);

            /// Convert a distance from a transition point to a profile height.
            public static double Profile(double distance, in Config config) {
                // With limit 10, reach 5 and pow 2, distance 5 gives 10 * (1 - 0.5) = 5, and large
                // distances approach limit.
                return config.limit * (1.0 - Exp(nlog2 * Pow(distance / config.reach, config.pow)));
            }

            /// Convert a profile height to a distance from a transition point.
            /// Returns zero if the height is out of range.
            public static double Inverse(double height, in Config config) {

                // A height outside the range from zero to limit has no matching distance, so it
                // maps to zero.
                if (!Within(height, Rmath.Range.From(0, config.limit)))
                    return 0;

                // Undoes the exponential: height 5 with limit 10 gives Log(0.5) / nlog2 = 1, and 5
                // * 1^(1/2) = 5.
                return config.reach * Pow(Log(1.0 - height / config.limit) / nlog2, 1.0 / config.pow);
            }

            [Serializable]
            public struct Config {

                /// Radius of the saturated profile.
                public double reach;

                /// Limit of the saturated profile.
                public double limit;

                /// Power controlling the abruptness of the saturated profile near zero.
                public double pow;
            }
        }

        /// A rational profile suitable for channel carvings.
        public static class Rational {

            /// Convert a distance from a transition point to a profile height.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Profile(double distance, in Config config) {
                // Zero at distance zero and tends to slope*(distance - scale) far away. Slope 1,
                // scale 2 and distance 2 give 4 / 4 = 1.
                return config.slope * distance * distance / (distance + config.scale);
            }

            /// Compute the slope angle of the profile for a given distance from a
            /// transition point.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Derivative(double distance, in Config config) {
                double m = distance + config.scale;
                // Derivative of Profile with respect to distance. For slope 1, scale 2 and
                // distance 2 it is 2 * 6 / 16 = 0.75, and it tends to slope as distance grows.
                return config.slope * distance * (distance + 2.0 * config.scale) / (m * m);
            }

            /// Convert a profile height to a distance from a transition point.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Inverse(double height, in Config config) {
                double m = height * height + 4.0 * height * config.slope * config.scale;
                // Root of slope*d^2 - height*d - height*scale = 0. Multiplying the square root by
                // the slope's sign picks the root with a positive distance for either slope
                // direction. Height 1, slope 1 and scale 2 give (1 + 3) / 2 = 2.
                return (height + Sign(config.slope) * Sqrt(m)) / (2.0 * config.slope);
            }

            [Serializable]
            public struct Config {

                /// Slope of the profile at an infinite distance.
                public double slope;

                /// Distance scale of the profile.
                /// Dictate the distance the profile takes to reach its limit and
                /// steepness of the profile near zero.
                public double scale;

                /// Return a copy of this profile configuration, but with its slope
                /// direction inverted.
                public Config Inverted => new Config {
                    slope = -slope,
                    scale = scale,
                };
            }
        }

        /// A biased rational profile suitable for channel carvings.
        /// Differs from the `Rational` profile in that it accepts various metrics to define the
        /// resulting channel shape.
        public static class BiasedRational {

            /// Convert a distance from a transition point to a profile height.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Profile(double distance, in Config config) {
                double m = distance / config.scale;
                // Distance is measured in units of scale, and at distance zero the height is
                // -scale, the channel's depth.
                return config.scale * (config.slope * m * m / (m + config.w) - 1.0);
            }

            /// Compute the slope angle of the profile for a given distance from a
            /// transition point.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Derivative(double distance, in Config config) {
                double m = distance / config.scale;
                // Derivative with respect to the unscaled distance, because the scale factors
                // cancel.
                return config.slope * m * (m + 2.0 * config.w) / ((m + config.w) * (m + config.w));
            }

            /// Convert a profile height to a distance from a transition point.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double Inverse(double height, in Config config) {
                double m = (height + config.scale) / config.scale;
                // Solves slope*m^2 - k*m - k*w = 0, where k = (height + scale) / scale and m is
                // the distance in units of scale, taking the root with the plus sign.
                return config.scale / (2 * config.slope) * (m + Sqrt(m * m + 4 * m * config.slope * config.w));
            }

            [Serializable]
            public struct Config {
                /// <summary>
                /// Slope the profile approaches far from the transition point.
                /// </summary>
                public double slope;
                /// <summary>
                /// Shape term set by FromMetrics so that the profile crosses zero height at the
                /// requested width.
                /// </summary>
                public double w;
                /// <summary>
                /// Depth at distance zero, and the unit of distance inside the formulas.
                /// </summary>
                public double scale;
                
                /// Create a biased rational profile configuration from user-defined metrics.
                /// `width` - tangental length at the transition.
                /// `depth` - depth of the profile at the tangent, so to speak.
                /// `steepness` - just steepness.
                public static Config FromMetrics(double width, double depth, double steepness) {
                    // With a = width / depth, setting w = a*(a*steepness - 1) makes Profile(width)
                    // zero, because then m + w = a^2*steepness. For width 4, depth 2 and steepness
                    // 1: a = 2, w = 2, Profile(0) = -2 and Profile(4) = 0.
                    double a = width / depth;
                    return new Config {
                        slope = steepness,
                        w = a * (a * steepness - 1),
                        scale = depth,
                    };
                }

                public static Config Lerp(double t, in Config lhs, in Config rhs) {
                    // Interpolates the stored fields one by one, not the width, depth and
                    // steepness metrics, so a midway config need not equal FromMetrics applied to
                    // midway metrics.
                    return new Config {
                        slope = Rmath.Lerp(t, lhs.slope, rhs.slope),
                        w = Rmath.Lerp(t, lhs.w, rhs.w),
                        scale = Rmath.Lerp(t, lhs.scale, rhs.scale),
                    };
                }
            }
        }
    }
}
