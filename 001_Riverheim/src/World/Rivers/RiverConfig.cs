/*
 * Gathers the regional settings of each river stage into one composite record, one RegionalConfig
 * per stage's config type.
 */
namespace Riverheim.World.Rivers {
    [System.Serializable]
    [Riverheim.Pipeline.CompositeConfig]
    public record RiverConfig {
        /// <summary>
        /// Its type matches the PrecipitationConfig that PrecipitationStage reads as its lane
        /// config.
        /// </summary>
        public RegionalConfig<Riverheim.World.Rivers.PrecipitationConfig> precipitation;

        public RegionalConfig<Riverheim.World.Rivers.RiverOriginFinder.Config> origins;

        public RegionalConfig<Riverheim.World.Rivers.RiverFillStage.Config> floodfill;

        public RegionalConfig<Riverheim.World.Rivers.RiverWidthConfig> width;

        public RegionalConfig<Riverheim.World.Rivers.RiverPruneStage.Config> prune;

        public RegionalConfig<Riverheim.World.Rivers.RiverCuriosityConfig> curiosities;

        /// <summary>
        /// The Config type of ChannelStage, whose width field sets channel width, and a width of
        /// zero or less gives no channels.
        /// </summary>
        public RegionalConfig<Riverheim.World.Rivers.ChannelStage.Config> channels;

        public RegionalConfig<Riverheim.World.Rivers.RiverPolylineIndexBuilder.Config> polylineIndex;

        public RegionalConfig<Riverheim.World.Rivers.RiverMeanderer.Config> meander;

        public RegionalConfig<Riverheim.World.Rivers.RiverSplineBuilder.Config> splines;
    }
}
