/*
 * Groups the configs for the landmass stages (restrictions, painting, postprocessing and partition
 * merging), each wrapped in RegionalConfig.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util.Random.Noise;

namespace Riverheim.World.Landmass
{
    [Serializable, CompositeConfig]
    public record LandmassConfig
    {
        public RegionalConfig<LandmassRestrictionConfig> restrictions;
        public RegionalConfig<LandmassPainterConfig> painter;
        public RegionalConfig<LandmassPostprocessingConfig> postprocessing;
        public RegionalConfig<LandmassPartitionMerger.Config> partitionMerging;
    }

    /// <summary>
    /// Where LandmassRestrictionStage forbids land: the world edge, the polar gaps, a harbor bay,
    /// swirl rays, and beyond reach from the region's midpoint.
    /// </summary>
    [Serializable]
    public struct LandmassRestrictionConfig
    {
        public double worldEdgeWidth;
        public double polarGapWidth;
        public double reach;
        public SwirlConfig swirl;
        public HarborConfig harbor;
        public VectorNoiseField.AbsoluteWarpConfig featureWarp;

        [Serializable]
        public struct SwirlConfig
        {
            public int rays;
            public double exponent;
            public double startRadius;
            public double noiseScale;
            public double noiseOffset;
            public double toleranceMult;
        }

        [Serializable]
        public struct HarborConfig
        {
            public double offset;
            public double radius;
            public double circularity;
        }
    }

    [Serializable]
    public struct LandmassPainterConfig
    {
        public double temperature;
        public VectorNoiseField.RelativeWarpConfig layerWarp;
        public LayerPainter.Config layerPainter;
    }

    [Serializable]
    public struct LandmassLayerConfig
    {
        public double budget;
        public double greediness;
        public double variance;
    }

    [Serializable]
    public struct LandmassPostprocessingConfig
    {
        public double coastalTrimNoiseScale;
        public double coastalTrimDistance;
        public double coastalTrimVariance;
        public double effectiveSpawnRadius;
        public double smallIslandSizeThreshold;
    }
}
