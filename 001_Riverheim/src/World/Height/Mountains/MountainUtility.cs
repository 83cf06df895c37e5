/*
 * Scoring helpers that turn a mountain tile's height or roughness into a weighted number.
 * MountainHeightScore measures how far a height falls short of a headroom mark.
 * MountainRoughnessScore is the older roughness term MountainQualityStage uses when useNewScore is
 * off. MountainScore is the analyzer-based alternative, and NormalizedMountainScore passes it
 * through the same sigmoid.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Mathematics;

namespace Riverheim.World.Height.Mountains {
    public static class MountainUtility {
        [Serializable]
        public struct HeightScoreConfig {
            public double headroom;
            public double power;
        }

        [Serializable]
        public struct RoughnessScoreConfig {
            public double flatnessScale;
            public double peakinessMidpoint;
            public double peakinessStrength;

            public double kFlatness;
            public double kPeakiness;
            public double kSaddle;
        }

        [Serializable]
        public struct MountainScoringConfig {
            public double headroom;
            public double k0;
            public double kFlat;
            public double kSpine;
            public double kValley;
            public double kSaddle;
            public double kHeight;
            public double kOvershoot;
        }

        // Gives the score of a tile whose height is above the mountain height minus
        // some headroom, which increases to one once the height of the tile has cleared
        // the mountain height with the headroom.
        public static double MountainHeightScore(double height, CommonConfig commonConfig, HeightScoreConfig config) {
            // Saturation receives the shortfall below mountainHeight + headroom: with
            // mountainHeight 0.5 and headroom 0.2, a height of 0.6 passes 0.1, and any height
            // above 0.7 passes a negative value.
            var withHeadroom = commonConfig.mountainHeight + config.headroom;
            return 1.0 - Functions.Saturation(withHeadroom - height, config.headroom, config.power);
        }

        // Weighted combination of flatness, peakiness and saddle terms
        // derived from the roughness of a tile.
        public static double MountainRoughnessScore(HeightUtility.Roughness roughness, RoughnessScoreConfig config) {
            // With a positive flatnessScale, flatness is 1 at zero variance and decays
            // exponentially as variance grows.
            var flatness = Rmath.Exp(-config.flatnessScale * roughness.variance);
            // A negative Laplacian, as at a local peak, gives positive peakiness, and a positive
            // one gives negative; a zero Laplacian gives 0 whatever Saturation returns.
            var peakiness = -Rmath.Sign(roughness.laplacian) * 
                Functions.Saturation(Rmath.Abs(roughness.laplacian), config.peakinessMidpoint, config.peakinessStrength);
            // The saddle term is large only where the tile is rough (low flatness) yet has little
            // peakiness of either sign.
            var saddle = (1.0 - flatness) * (1.0 - Rmath.Abs(peakiness));

            return config.kFlatness * flatness + config.kPeakiness * peakiness + config.kSaddle * saddle;
        }

        public static double MountainScore(double height, double thresholdHeight, 
            HeightUtility.Roughness roughness, RoughnessAnalyzer analyzer, MountainScoringConfig config) {
                // Height counts twice: linearly above the threshold, and through kOvershoot only
                // past threshold + headroom; threshold 0.5, headroom 0.2 and height 0.8 give
                // kHeight·0.3 + kOvershoot·0.1.
                return config.k0 + config.kFlat * analyzer.FlatScore(roughness) + config.kSpine * analyzer.SpineScore(roughness) +
                    config.kValley * analyzer.ValleyScore(roughness) + config.kSaddle * analyzer.SaddleScore(roughness) +
                    config.kHeight * (height - thresholdHeight) + config.kOvershoot * Rmath.Max(0.0, height - thresholdHeight - config.headroom);
        }

        public static double NormalizedMountainScore(double height, double thresholdHeight,
            HeightUtility.Roughness roughness, RoughnessAnalyzer analyzer, MountainScoringConfig config, double temp) {
                return Functions.Sigmoid(MountainScore(height, thresholdHeight, roughness, analyzer, config), temp);
        }
    }
}
