using System;
using Riverheim.Util.Random.Noise.Primitives;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Random.Noise
{
    public class NoiseField3d
    {
        private readonly uint seed;
        private readonly NoiseFunc func;
        
        private delegate double NoiseFunc(uint seed, Rfloat3 pos);

        private NoiseField3d(uint seed, NoiseFunc func)
        {
            this.seed = seed;
            this.func = func;
        }

        public double Sample(Rfloat3 pos) => func(seed, pos);
        public static NoiseField3d Flat() => new NoiseField3d(0, (a, b) => 0.0);

        /// <summary>
        /// Create scalar 3d perlin noise field based on given seed and frequency.
        /// </summary>
        /// <param name="frequency">noise frequency, where each translation of 1 is guaranteed to give a unique result</param>
        /// <param name="seed">random seed</param>
        /// <returns>A new NoiseField3d</returns>
        public static NoiseField3d Perlin(double frequency, uint seed) {
            var offset = RandomOffset(seed);
            return new NoiseField3d(seed, (s, pos) => GradientNoise.Sample3D(s, 
                frequency * pos.x + offset.x, 
                frequency * pos.y + offset.y, 
                frequency * pos.z + offset.z));
        }

        /// <summary>
        /// Creates a noise field based on given seed and period. A period of 0 returns Flat noise.
        /// </summary>
        /// <param name="period">period of time before noise repeats</param>
        /// <param name="seed">random seed</param>
        /// <returns>A new NoiseField3d</returns>
        public static NoiseField3d Create(double period, uint seed) => (period == 0.0) ? Flat() : Perlin(1.0 / period, seed);
        
        private static Rfloat3 RandomOffset(uint seed) => new Rfloat3(
            new RandomBox32(seed + 0xDEADBEEF).Value,
            new RandomBox32(seed + 0xDEADBEEF + 1).Value,
            new RandomBox32(seed + 0xDEADBEEF + 2).Value
        );
    }

    public readonly struct VectorNoiseField
    {
        private readonly uint seed;
        private readonly NoiseFunc func;
        
        private delegate Rfloat2 NoiseFunc(uint seed, Rfloat2 pos);
        
        private VectorNoiseField(uint seed, NoiseFunc func)
        {
            this.seed = seed;
            this.func = func;
        }
        
        public Rfloat2 Sample(Rfloat2 pos) => func(seed, pos);
        public static VectorNoiseField Flat() => new VectorNoiseField(0, (a, b) => Rfloat2.Zero);
        
        /// <summary>
        /// Create vector noise field based on given seed, frequency, and amplitude.
        /// </summary>
        /// <param name="seed">random seed</param>
        /// <param name="frequency">noise frequency, where each translation of 1 is guaranteed to give a unique result</param>
        /// <param name="amplitude">scale factor of noise result</param>
        /// <returns>A new VectorNoiseField</returns>
        public static VectorNoiseField Perlin(uint seed, double frequency, double amplitude)
        {
            var offset = NoiseField.RandomOffset(seed);
            return new VectorNoiseField(seed, (s, pos) =>
                amplitude * GradientNoise.SampleVector(s,
                    frequency * pos.x + offset.x,
                    frequency * pos.y + offset.y));
        }

        /// <summary>
        /// Creates a vector noise field based on given seed, period, and relative warp config.
        /// A period of 0 produces Flat vector noise.
        /// </summary>
        /// <param name="seed">random seed</param>
        /// <param name="period">period of time before noise should repeat</param>
        /// <param name="config">frequency and intensity for warp field</param>
        /// <returns>A new VectorNoiseField</returns>
        public static VectorNoiseField PerlinWarp(uint seed, double period, RelativeWarpConfig config) {
            return (period == 0.0)
                ? Flat()
                : Perlin(seed, config.frequency / period, config.intensity * period);
        }

        public static VectorNoiseField PerlinWarp(uint seed, AbsoluteWarpConfig config) {
            return (config.period == 0.0)
                ? Flat()
                : Perlin(seed, 1.0 / config.period, config.intensity * config.period);
        }
        
        /// <summary>Relative domain warp configured relatively to the noises period.
        /// This makes the config equally applicable for any noise period,
        /// since the sample location is scaled relative to the noises period instead of using a literal sample value.</summary>
        [Serializable]
        public struct RelativeWarpConfig
        {
            public double frequency;
            
            /// absolute intensity scale
            public double intensity;
        }

        /// <summary>
        /// Absolute domain warp configured relative to the noises period. This makes the warping
        /// dependent on ther period. A large period value will apply a dispersive warp over a larger area.
        /// A narrow period will apply a narrowly focused warping.
        /// For example, if you are adjusting the warp of a simple sin or cos function,
        /// the count of peaks will stay the same, but shift around more for larger periods since
        /// the range of positions samples by the sin/cos functions will increase.
        /// </summary>
        [Serializable]
        public struct AbsoluteWarpConfig
        {
            public double period;
            public double intensity;
        }
    }

    /// <summary>
    /// Generates a smooth noise pattern using seed data. The resulting integer refers to a cell number
    /// of a voronoi diagram.
    /// </summary>
    public class VoronoiCellIdNoise
    {
        private readonly uint seed;
        private readonly double frequency;
        private readonly double displacement;
        private readonly Rfloat2 offset;
        
        public VoronoiCellIdNoise(uint seed, double frequency, double displacement = 1.0)
        {
            this.seed = seed;
            this.frequency = frequency;
            this.displacement = displacement;
            offset = NoiseField.RandomOffset(seed);
        }
        
        /// <returns>A cell number as an integer.</returns>
        public int Sample(Rfloat2 pos) => unchecked((int)VoronoiNoise.ClosestCell(seed, frequency * pos.x + offset.x, frequency * pos.y + offset.y, displacement));
    }
}
