/*
 * Shortcuts that build common NoiseField configs from a period: plain gradient noise with
 * amplitude 1, gradient noise remapped by amplitude 0.5 and bias 0.5, and two cellular variants
 * whose displacement comes from intensity.
 */
using Riverheim.Util.Random.Noise;

namespace Riverheim.Util.Random
{
    public static class RandomDirectoryExtensions
    {
        /// <summary>
        /// Setting Period stores 1 / period as the frequency; period 0 gives a constant field.
        /// </summary>
        public static NoiseField Noise2D(this RandomDirectory directory, string suffix, double period) => directory.Noise2D(suffix, new NoiseField.Config { type = NoiseField.Config.Type.Gradient, Period = period, amplitude = 1.0 });
        /// <summary>
        /// Maps a raw noise value x to 0.5 + 0.5x, so -1 becomes 0, 0 becomes 0.5 and 1 stays 1.
        /// </summary>
        public static NoiseField BiasedNoise2D(this RandomDirectory directory, string suffix, double period) => directory.Noise2D(suffix, new NoiseField.Config { type = NoiseField.Config.Type.Gradient, Period = period, amplitude = 0.5, bias = 0.5 });
        public static NoiseField CellularNoise2D(this RandomDirectory directory, string suffix, double period, double intensity = 1.0) => directory.Noise2D(suffix, new NoiseField.Config { type = NoiseField.Config.Type.Cellular, Period = period, amplitude = 1.0, displacement = intensity });
        public static NoiseField CellularNoise2DDiv(this RandomDirectory directory, string suffix, double period, double intensity = 1.0) => directory.Noise2D(suffix, new NoiseField.Config { type = NoiseField.Config.Type.CellularDiv, Period = period, amplitude = 1.0, displacement = intensity });
    }
}
