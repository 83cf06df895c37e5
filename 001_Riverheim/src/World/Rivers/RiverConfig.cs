/*
 * Gathers the regional settings of each river stage into one composite record, one RegionalConfig
 * per stage's config type.
 */
using Riverheim.Pipeline;

namespace Riverheim.World.Rivers {
    [System.Serializable]
    [CompositeConfig]
    public record RiverConfig {
        /// <summary>
        /// Its type matches the PrecipitationConfig that PrecipitationStage reads as its lane
        /// config.
        /// </summary>
        public RegionalConfig<PrecipitationConfig> precipitation;

        public RegionalConfig<RiverOriginFinder.Config> origins;

        public RegionalConfig<RiverFillStage.Config> floodfill;

        public RegionalConfig<RiverWidthConfig> width;

        public RegionalConfig<RiverPruneStage.Config> prune;

        public RegionalConfig<RiverCuriosityConfig> curiosities;

        /// <summary>
        /// The Config type of ChannelStage, whose width field sets channel width, and a width of
        /// zero or less gives no channels.
        /// </summary>
        public RegionalConfig<ChannelStage.Config> channels;

        public RegionalConfig<RiverPolylineIndexBuilder.Config> polylineIndex;

        public RegionalConfig<RiverMeanderer.Config> meander;

        public RegionalConfig<RiverSplineBuilder.Config> splines;
    }

    [System.Serializable]
    public struct PrecipitationConfig {
        public double noiseScale;
        public double variability;
        public double spawnMinRadius;
        public double spawnMaxRadius;
        public double basinContribution;
        public double minimum;
    }

    /// <summary>
    /// River width from discharge: scale * discharge^power + offset, never below zero.
    /// </summary>
    [System.Serializable]
    public struct RiverWidthConfig {
        public double scale;
        public double power;
        public double offset;
    }

    [System.Serializable]
    public struct RiverCuriosityConfig {
        public double sourceMult;
        public double sourceMinLength;
        public double sourceMaxLength;

        public double proximityMult;
        public double proximityScanRange;
        public double proximityDifferentBasinsMultiplier;
        public double proximityMinRatio;
        public double proximityMaxRatio;

        public double angleMult;
        public double angleMinDegrees;
        public double angleMaxDegrees;
        public double angleNormWidth;

        public double smoothingRange;
    }
}
