/*
 * Groups the configs for the landmass stages (restrictions, painting, postprocessing and partition
 * merging), each wrapped in RegionalConfig.
 */
using System;
using Riverheim.Pipeline;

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
}
