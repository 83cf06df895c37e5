/*
 * Names the source biome that a configured biome replaces, the share to convert and the placement
 * settings; having no source or a non-positive rate makes it trivial.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes
{
    [Serializable]
    public struct BiomeReplacementConfig
    {
        public Biome source;
        public double rate;
        public SingleBiomePlacement.Config placement;

        public bool IsTrivial => Biome.None == source || rate <= 0;
    }
}
