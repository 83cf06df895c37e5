/*
 * Groups the per-region settings for the plateau and river-source splat stages.
 */
using System;
using Riverheim.Pipeline;

namespace Riverheim.World.Splats
{
    [Serializable]
    [CompositeConfig]
    public record SplatConfig
    {
        public RegionalConfig<PlateauConfig> plateaus;
        public RegionalConfig<RiverSourceSplatStage.Config> riverSourceSplats;
    }
}
