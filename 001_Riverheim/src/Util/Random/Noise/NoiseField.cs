/*
 * Builds a 2D scalar noise sampler from a seed and a Config by composing closures once, at
 * construction. The base closure scales the position by frequency, adds a seed-derived offset,
 * evaluates gradient or Voronoi noise, and maps the result to bias + amplitude * noise. When the
 * fractal config has more than one octave, that closure is wrapped in an fBm, max or min layering.
 * Config is a struct, so the Fractal methods and the arithmetic operators copy it, change fields
 * and build a new field with the same seed, leaving the original untouched.
 */
using System;
using Riverheim.Util.Interpolation;
using Riverheim.Util.Random.Noise.Primitives;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Random.Noise
{
    public class NoiseField
    {
        /// <summary>
        /// Passed to the closure at each sample; the fractal wrappers add the octave index to it so
        /// each octave hashes a different noise stream.
        /// </summary>
        private readonly uint seed;
        private readonly NoiseFunc func;
        /// <summary>
        /// Kept only so Fractal and the operators can derive new fields; the sampling closures
        /// already hold their own copy of it.
        /// </summary>
        private readonly Config config;
        
        private delegate double NoiseFunc(uint seed, Rfloat2 pos);

        private NoiseField(uint seed, Config config)
        {
            this.seed = seed;
            this.config = config;
            
            // The offset is fixed from the construction seed, so changing the per-octave seed
            // later does not move it; the base closure must exist before Fractal can wrap it.
            func = BaseFunc(config, RandomOffset(seed));
            // One octave or fewer uses the base closure directly.
            if (!config.fractal.IsTrivial)
                func = Fractal(config.fractal, func);
        }

        public double Sample(Rfloat2 pos) => func(seed, pos);
        
        /// <summary>
        /// Create noise field based on given seed and configuration.
        /// </summary>
        /// <param name="seed">random seed</param>
        /// <param name="config">configuration parameters</param>
        /// <returns>A new NoiseField</returns>
        public static NoiseField Create(uint seed, Config config) => new NoiseField(seed, config);

        private static NoiseFunc BaseFunc(Config config, Rfloat2 offset)
        {
            // Zero frequency or amplitude collapses the field to the constant bias without
            // evaluating any noise.
            if (config.frequency == 0.0 || config.amplitude == 0.0)
                return (seed, pos) => config.bias;
                
            switch (config.type)
            {
                case Config.Type.Gradient:
                    // Offset is added after frequency scaling; e.g. frequency 0.1 at pos.x 25
                    // samples the noise at 2.5 + offset.x.
                    return (seed, pos) => config.bias + config.amplitude * GradientNoise.Sample(seed, config.frequency * pos.x + offset.x, config.frequency * pos.y + offset.y);
                case Config.Type.Cellular:
                    return (seed, pos) => config.bias + config.amplitude * VoronoiNoise.SampleSimple(seed, config.frequency * pos.x + offset.x, config.frequency * pos.y + offset.y, config.displacement);
                case Config.Type.CellularDiv:
                    return (seed, pos) => {
                        var result = VoronoiNoise.Sample(seed, config.frequency * pos.x + offset.x, config.frequency * pos.y + offset.y, config.displacement);
                        // Divides the squared nearest distance by the squared second-nearest one,
                        // then applies amplitude and bias.
                        return config.bias + config.amplitude * result.d1Sqr / result.d2Sqr;
                    };
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static NoiseFunc Fractal(FractalConfig fractal, NoiseFunc func)
        {
            switch (fractal.type)
            {
                case FractalConfig.FractalType.Fbm:
                    // Starting amplitude 1 / GetMultiplier makes the octave weights sum to 1; e.g.
                    // 3 octaves with gain 0.5 give multiplier 1.75 and weights about 0.571, 0.286
                    // and 0.143.
                    return (seed, pos) => FbmFractal(seed, func, pos, 1.0 / fractal.GetMultiplier(), fractal.octaves, fractal.lacunarity, fractal.gain);
                case FractalConfig.FractalType.Max:
                    // Max and Min start at amplitude 1 and are not normalized.
                    return (seed, pos) => MaxFractal(seed, func, pos, fractal.octaves, fractal.lacunarity, fractal.gain, fractal.smoothing);
                case FractalConfig.FractalType.Min:
                    return (seed, pos) => MinFractal(seed, func, pos, fractal.octaves, fractal.lacunarity, fractal.gain, fractal.smoothing);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Serializable settings; for a single octave the output is bias + amplitude * noise.
        /// </summary>
        [Serializable]
        public struct Config
        {
            public enum Type { Gradient, Cellular, CellularDiv }

            public Type type;
            public double frequency;

            /// Noise intensity
            public double amplitude;

            /// Noise bias, used to translate noise intensity range
            public double bias;

            /// For voronoi noise, this sets intensity of position displacement
            public double displacement;

            /// <summary>
            /// Period and frequency are reciprocals, with 0 mapped to 0 in both directions instead
            /// of dividing, so period 0 yields frequency 0 and hence a constant field.
            /// </summary>
            public double Period
            {
                get => frequency == 0.0 ? 0.0 : 1.0 / frequency ;
                set => frequency = (value == 0.0) ? 0.0 : (1.0 / value);
            }

            public FractalConfig fractal;
        }

        [Serializable]
        public struct FractalConfig
        {
            public enum FractalType { Fbm, Max, Min }

            /// <summary>
            /// Fbm is the first enum value, so a default FractalConfig, including the one built by
            /// Fractal(int), uses fBm.
            /// </summary>
            public FractalType type;
            
            /// How many layers of noise are accumulated. 1 or less acts as regular noise
            public int octaves;
            
            /// Frequency multiplier applied per octave.
            public double lacunarity;
            
            /// Amplitude multiplier applied per octave.
            public double gain;
            
            /// <summary>
            /// Used only by Max and Min; zero or less gives a hard max or min.
            /// </summary>
            public double smoothing;

            public bool IsTrivial => octaves <= 1;
            
            /// <summary>
            /// This can be multiplied with the noises amplitude and bias to compensate for
            /// drift away from the given range based on the FractalConfigs gain and octaves.
            /// If the fractal is configured as max or min, then this is a no-op.
            /// </summary>
            public double GetMultiplier()
            {
                // Sums the geometric series 1 + gain + gain² + … over the octaves.
                if (type != FractalType.Fbm)
                    return 1.0; // Multiplier for max or min fractal types is 1.

                // E.g. octaves 4 with gain 0.5: 1 + 0.5 + 0.25 + 0.125 = 1.875.
                var v = 0.0;
                var g = 1.0;
                for (var i = 0; i < octaves; i++)
                {
                    v += g;
                    g *= gain;
                }
                return v;
            }
        }
        
        /// <summary>
        /// Fractal noise is a noise that combines several octaves (layers of noise),
        /// where each successive layer has increasing frequency and reducing amplitude.
        ///
        /// For a fractal, the domain is warped between octaves, but the range is typically left intact.
        /// </summary>
        /// <param name="fractal">Configuration parameters.</param>
        /// <returns>A new noise field</returns>
        public NoiseField Fractal(FractalConfig fractal)
        {
            // Copies the struct, so this field keeps its config; the new field rebuilds its
            // closures from the same seed and offset.
            var newConfig = config;
            newConfig.fractal = fractal;
            return new NoiseField(seed, newConfig);
        }

        /// <summary>
        /// See <see cref="Fractal(NoiseField.FractalConfig)" />
        /// This invocation uses gain=0.5 and lacunarity=2.0.
        /// </summary>
        public NoiseField Fractal(int octaves) => Fractal(new FractalConfig
        {
            octaves = octaves,
            gain = 0.5,
            lacunarity = 2.0,
        });

        private static double FbmFractal(uint seed, NoiseFunc func, Rfloat2 pos, double amplitude, int octaves,
            double lacunarity, double gain)
        {
            // Each octave samples at pos * f with f = 1, lacunarity, lacunarity², …, weights it by
            // a = amplitude, amplitude * gain, …, and uses seed + i. Because the base closure adds
            // its offset after its own frequency scaling, the offset is not multiplied by f.
            double v = 0.0, f = 1.0, a = amplitude;
            for (var i = 0u; i < octaves; i++)
            {
                v += a * func(seed + i, pos * f);
                f *= lacunarity;
                a *= gain;
            }
            return v;
        }

        private static double MaxFractal(uint seed, NoiseFunc func, Rfloat2 pos, int octaves,
            double lacunarity, double gain, double smoothing)
        {
            // Zero octaves returns 0 instead of the start value below.
            if (octaves == 0)
                return 0.0;
            
            // Starting at double.MinValue lets the first octave win under a plain Math.Max.
            double v = double.MinValue, f = 1.0, a = 1.0;
            for (var i = 0; i < octaves; i++)
            {
                var n = a * func(seed + (uint)i, pos * f);
                // Positive smoothing blends the running maximum with the new octave through
                // SmoothMax.Cubic instead of taking a hard maximum.
                v = smoothing > 0.0 ? SmoothMax.Cubic(v, n, smoothing) : Math.Max(v, n);
                f *= lacunarity;
                a *= gain;
            }
            return v;
        }

        private static double MinFractal(uint seed, NoiseFunc func, Rfloat2 pos, int octaves,
            double lacunarity, double gain, double smoothing)
        {
            if (octaves == 0)
                return 0.0;
            
            // Mirror of MaxFractal: starting at double.MaxValue lets the first octave win under a
            // plain Math.Min.
            double v = double.MaxValue, f = 1.0, a = 1.0;
            for (var i = 0; i < octaves; i++)
            {
                var n = a * func(seed + (uint)i, pos * f);
                v = smoothing > 0 ? SmoothMin.Cubic(v, n, smoothing) : Math.Min(v, n);
                f *= lacunarity;
                a *= gain;
            }
            return v;
        }

        #region Operators
        // intensity scaling
        public static NoiseField operator *(NoiseField noise, double scalar)
        {
            // Scaling both fields scales the output linearly: a * n + b becomes s * a * n + s * b.
            var p = noise.config;
            p.amplitude *= scalar;
            p.bias *= scalar;
            return new NoiseField(noise.seed, p);
        }
        /// <summary>
        /// Same as the operator above with the operands swapped.
        /// </summary>
        public static NoiseField operator *(double scalar, NoiseField noise)
        {
            var p = noise.config;
            p.amplitude *= scalar;
            p.bias *= scalar;
            return new NoiseField(noise.seed, p);
        }
        public static NoiseField operator /(NoiseField noise, double scalar)
        {
            var p = noise.config;
            // These are doubles, so dividing by zero gives infinite or NaN parameters rather than
            // an exception.
            p.amplitude /= scalar;
            p.bias /= scalar;
            return new NoiseField(noise.seed, p);
        }

        // bias
        public static NoiseField operator +(NoiseField noise, double scalar)
        {
            // Only the bias moves, so the noise shape is unchanged and the whole output shifts by
            // scalar.
            var p = noise.config;
            p.bias += scalar;
            return new NoiseField(noise.seed, p);
        }
        public static NoiseField operator +(double scalar, NoiseField noise)
        {
            var p = noise.config;
            p.bias += scalar;
            return new NoiseField(noise.seed, p);
        }

        // negative bias
        public static NoiseField operator -(NoiseField noise, double scalar)
        {
            var p = noise.config;
            p.bias -= scalar;
            return new NoiseField(noise.seed, p);
        }
        public static NoiseField operator -(double scalar, NoiseField noise)
        {
            // scalar - (a * n + b) = (-a) * n + (scalar - b), so amplitude is negated and bias
            // becomes scalar - bias.
            var p = noise.config;
            p.amplitude *= -1;
            p.bias = scalar - p.bias;
            return new NoiseField(noise.seed, p);
        }
        public static NoiseField operator -(NoiseField noise)
        {
            // Negating both fields negates every sample.
            var p = noise.config;
            p.amplitude *= -1;
            p.bias *= -1;
            return new NoiseField(noise.seed, p);
        }
        #endregion

        /// <summary>
        /// Shared by the vector and cell noise types, so any field built from the same seed gets
        /// the same offset; the seed plus constant wraps as uint before it reaches RandomBox64.
        /// </summary>
        public static Rfloat2 RandomOffset(uint seed) => new RandomBox64(seed + 0xDEADBEEF).Value;
    }
}
