/*
 * Derives named random sources from one seed and a slash-separated path. Each request hashes the
 * path plus suffix under the seed, so the same name always gives the same stream and different
 * names give different ones. Sub, Abs and Root return new directories and never change this one.
 * The combo methods pass a 32-bit seed derived from the suffix into the noise types.
 */
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random.Primitives;
using static Riverheim.Util.Random.HashTools;

namespace Riverheim.Util.Random
{
    public class RandomDirectory
    {
        private readonly uint seed;
        public string Path { get; }

        public override string ToString() => $"RandomDirectory({seed}:{Path})";

        /// <summary>
        /// The int seed is reinterpreted as uint, so negative seeds are kept as distinct values.
        /// </summary>
        public RandomDirectory(int seed) : this((uint)seed, "") { }
        private RandomDirectory(uint seed, string path)
        {
            this.seed = seed;
            Path = path;
        }

        /// <summary>
        /// E.g. path "/terrain" with suffix "height" hashes the string "/terrain/height".
        /// </summary>
        private uint Seed(string suffix) => StringHash32(seed, $"{Path}/{suffix}");

        public RandomDirectory Sub(string path) => new RandomDirectory(seed, $"{Path}/{path}");
        /// <summary>
        /// Discards the current path, so Abs("a") equals Root().Sub("a"), both with path "/a".
        /// </summary>
        public RandomDirectory Abs(string absPath) => new RandomDirectory(seed, $"/{absPath}");
        public RandomDirectory Root() => new RandomDirectory(seed, "");

        public RandomBox32 Single(string suffix) => new RandomBox32(Seed(suffix));
        /// <summary>
        /// Hashes a fixed constant under the suffix seed to widen 32 bits of seed into a 64-bit
        /// state.
        /// </summary>
        public RandomBox64 Double(string suffix) => new RandomBox64(IntHash64(Seed(suffix), 0x5851_F42D_4C95_7F2D)); // arbitrary constant for 64bit hash seed
        public RandomSequence Sequence(string suffix) => new RandomSequence(Seed(suffix));
        public RandomMultiSequence MultiSequence(string suffix) => new RandomMultiSequence(Seed(suffix));
        public RandomIndexer Indexer(string suffix) => new RandomIndexer(Seed(suffix));

        // Combos
        public NoiseField Noise2D(string suffix, NoiseField.Config config) => NoiseField.Create(Single(suffix).Bytes, config);
        public VectorNoiseField WarpNoise(string suffix, double period, VectorNoiseField.RelativeWarpConfig config) => VectorNoiseField.PerlinWarp(Single(suffix).Bytes, period, config);
        public VectorNoiseField WarpNoise(string suffix, VectorNoiseField.AbsoluteWarpConfig config) => VectorNoiseField.PerlinWarp(Single(suffix).Bytes, config);
        /// <summary>
        /// featureSize is the cell spacing, and its reciprocal becomes the frequency.
        /// </summary>
        public VoronoiCellIdNoise CellNoise(string suffix, double featureSize, double displacement = 1.0) => new VoronoiCellIdNoise(Single(suffix).Bytes, 1.0 / featureSize, displacement);
        /// <summary>
        /// A featureSize of 0 produces a flat field through NoiseField3d.Create.
        /// </summary>
        public NoiseField3d Noise3D(string suffix, double featureSize) => NoiseField3d.Create(featureSize, Single(suffix).Bytes);
    }
}
