/*
 * Gathers the settings of the biome stages into one record, each wrapped in RegionalConfig; the
 * affinity entry uses the per-biome type that BiomeAffinityStage reads as its lane config.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes {
    [Serializable]
    [CompositeConfig]
    public record BiomeConfig {
        public RegionalConfig<AllBiomeConfig<BiomeAffinity.Config>> affinity;
        public RegionalConfig<ConditionalBiomePlacementStage.Config> conditionalPlacement;
        public RegionalConfig<CompetitiveBiomeScoreStage.Config> competitiveScoring;
        public RegionalConfig<CompetitiveBiomePlacementStage.Config> competitivePlacement;
        public RegionalConfig<BiomeReplacementScoreStage.Config> replacementScoring;
        public RegionalConfig<BiomeReplacementStage.Config> replacement;
        public RegionalConfig<BiomePostprocessingConfig> postprocessing;
    }

    /// <summary>
    /// Height shaping per biome, applied by BiomeHeightPostprocessor.
    /// </summary>
    [Serializable]
    public struct BiomePostprocessingConfig {
        public double meadowsShapingOffset;
        public double meadowsShapingIntensity;
        public double meadowsForestShapingIntensity;
        public double meadowsForestThreshold;
        public double forestLowlandsShapingOffset;
        public double forestLowlandsShapingIntensity;
        public double marshUnderwaterLerpingRangeMin;
        public double marshUnderwaterLerpingRangeMax;
        public double marshBaseHeight;
        public double swampUnderwaterLerpingRangeMin;
        public double swampUnderwaterLerpingRangeMax;
        public double swampBaseHeight;
        public double plainsShapingIntensity;
        public double plainsShapingOffset;
        public double plainSmoothingHeightThreshold;
        public double plainSmoothingRange;
        public double ashlandsHeightCeiling;
        public double ashlandsHeightSmoothing;
    }

    /// <summary>
    /// Curves added to a biome's affinity when it replaces another: over the distance to the
    /// source patch's boundary and over that patch's radius.
    /// </summary>
    [Serializable]
    public struct BiomeReplacementAffinityConfig {
        public StaticArray<Rpoint2> boundaryProximity;
        public StaticArray<Rpoint2> patchRadius;
    }
}
