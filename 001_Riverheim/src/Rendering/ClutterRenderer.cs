/*
 * Produces fine clutter height as layered 2D noise, gated by a large-scale envelope noise. The
 * constructor makes one noise field per octave, each with a smaller feature size than the last.
 * Clutter adds a constant ultrafine layer and scales the octave result by the caller's amplitude.
 * Sample merges the octaves with a smooth maximum instead of a sum. The per-call Params support
 * scaling and addition, so several biomes' settings can be blended before sampling.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering
{
    public class ClutterRenderer
    {
        private readonly Config config;
        private readonly NoiseField envelope;
        private readonly NoiseField[] octaves;
        private readonly NoiseField ultrafine;

        public ClutterRenderer(RandomDirectory random, Config config)
        {
            this.config = config;
            var featureSize = config.featureSize;
            octaves = new NoiseField[config.octaves];
            for (var i = 0; i < octaves.Length; ++i)
            {
                octaves[i] = random.Noise2D($"Octaves/{i}", featureSize);
                // The feature size shrinks geometrically: featureSize 8 with lacunarity 2 gives 8,
                // 4 and 2 for three octaves.
                featureSize /= config.lacunarity;
            }
            envelope = random.BiasedNoise2D("Envelope", config.envelopeScale)
                .Fractal(config.envelopeFractal);

            ultrafine = random.Noise2D("Ultrafine", config.ultrafineScale);
        }

        [Serializable]
        public struct Config
        {
            public bool isEnabled;
            public double envelopeScale;
            public NoiseField.FractalConfig envelopeFractal;

            public int octaves;
            public double featureSize;
            public double lacunarity;
            public double envelopeOctaveOffset;
            public double envelopeTransitionWindow;

            public double smoothingRange;

            public double ultrafineScale;
            public double ultrafineAmplitude;
        }

        [Serializable]
        public struct Params
        {
            public double amplitude;
            public double ubiquity;
            public double gain;
            public double clamping;
            public double offset;
            public double bias;

            public static Params operator *(Params p, double m) => m * p;
            public static Params operator *(double m, Params p) => new()
            {
                amplitude = m * p.amplitude,
                ubiquity = m * p.ubiquity,
                gain = m * p.gain,
                clamping = m * p.clamping,
                offset = m * p.offset,
                bias = m * p.bias,
            };
            public static Params operator +(Params lhs, Params rhs) => new()
            {
                amplitude = lhs.amplitude + rhs.amplitude,
                ubiquity = lhs.ubiquity + rhs.ubiquity,
                gain = lhs.gain + rhs.gain,
                clamping = lhs.clamping + rhs.clamping,
                offset = lhs.offset + rhs.offset,
                bias = lhs.bias + rhs.bias,
            };
        }

        public double Clutter(Rfloat2 pos, Params parameters)
        {
            if (!config.isEnabled) return 0;
            // The ultrafine layer is added only when amplitude is positive, so zero or negative
            // amplitude also drops it.
            var ultrafineComponent = parameters.amplitude > 0
                ? config.ultrafineAmplitude * ultrafine.Sample(pos)
                : 0;
            return ultrafineComponent + parameters.amplitude * Sample(pos, parameters.ubiquity, parameters.gain, parameters.clamping, parameters.offset, parameters.bias, config.envelopeTransitionWindow,
                config.envelopeOctaveOffset, config.smoothingRange);
        }

        private double Sample(Rfloat2 pos, double ubiquity, double gain, double clampingReduction,
            double clampingOffset, double bias, double envelopeTransitionWidth, double envelopeOctaveOffset, double smoothingRange)
        {
            var env = envelope.Sample(pos);
            // Each octave is remapped over a window centred on clampingOffset with half-width 1 -
            // clampingReduction, so a larger reduction narrows the window.
            var clamp = 1 - clampingReduction;
            var weight = 1d;
            // The envelope threshold is 1 - ubiquity, so higher ubiquity lowers it and lets more
            // area pass.
            var windowB = 1 - ubiquity;
            double sample = 0;
            for (uint i = 0; i < octaves.Length; ++i)
            {
                var octaveSample = weight * octaves[i].Sample(pos)
                    .InverseLerp(-clamp + clampingOffset, clamp + clampingOffset)
                    .Smooth3();

                // The gate window runs from windowB minus the transition width to windowB plus it.
                // For example, ubiquity 0.3, a transition width of 0.1 and an octave offset of
                // 0.05 give 0.6..0.8 for octave 0 and 0.65..0.85 for octave 1.
                octaveSample *= env.InverseLerp(new Rmath.Range { min = windowB - envelopeTransitionWidth, max = windowB + envelopeTransitionWidth })
                                   .Smooth3();

                // The octaves are merged by a smooth maximum, not a sum, and smoothingRange is
                // subtracted after each merge. When the range is zero or negative the merge is a
                // plain maximum.
                sample = SMax(sample, octaveSample, smoothingRange) - smoothingRange;
                // The octave weights fall geometrically: gain 0.5 gives 1, 0.5 and 0.25.
                weight *= gain;
                windowB += envelopeOctaveOffset;
            }

            return sample - bias;
        }

        private static double SMax(double a, double b, double k)
        {
            return k > 0 ? Util.Interpolation.SmoothMax.Cubic(a, b, k) : Rmath.Max(a, b);
        }
    }
}
