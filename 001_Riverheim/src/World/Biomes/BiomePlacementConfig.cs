/*
 * Holds one biome's weight and scoring settings for competitive placement; a weight of zero or
 * less marks it trivial.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.World.Biomes.Competitive;

namespace Riverheim.World.Biomes
{
    [Serializable]
    public struct BiomePlacementConfig
    {
        public double weight;
        public SingleBiomePlacement.Config scoring;

        public bool IsTrivial => weight <= 0;
    }
}
