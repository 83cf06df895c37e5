/*
 * Gathers the settings of the biome stages into one record, each wrapped in RegionalConfig; the
 * affinity entry uses the per-biome type that BiomeAffinityStage reads as its lane config.
 */
using System;
using Riverheim.Pipeline;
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
}
