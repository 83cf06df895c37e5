/*
 * Groups the per-region settings for the plateau and river-source splat stages.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.World.Biomes;

namespace Riverheim.World.Splats
{
    [Serializable]
    [CompositeConfig]
    public record SplatConfig
    {
        public RegionalConfig<PlateauConfig> plateaus;
        public RegionalConfig<RiverSourceSplatStage.Config> riverSourceSplats;
    }

    /// <summary>
    /// PlateauStage's three passes: mountain peaks, coastal cliffs and hills, each spawned where a
    /// noise of period spawnNoiseScale stays below its spawnRate.
    /// </summary>
    [Serializable]
    public struct PlateauConfig
    {
        public double spawnNoiseScale;
        public PlateauMountainPeakConfig mountainPeaks;
        public PlateauCoastalCliffConfig coastalCliffs;
        public PlateauHillConfig hills;
    }

    [Serializable]
    public struct PlateauMountainPeakConfig
    {
        public double spawnRate;
        public double minHeightDiff;
        public Rmath.Range size;
        public ClampingConfig gradientClamping;
        public Rpoint2 bulge;
        /// <summary>
        /// Below this gradient length a peak becomes a crag instead of a plateau.
        /// </summary>
        public double cragThreshold;
        public Rmath.Range cragHeight;
        public double cragRadius;
        public double cragTerrace;
        public AllBiomeConfig<bool> allowedBiomes;
    }

    [Serializable]
    public struct PlateauCoastalCliffConfig
    {
        public double spawnRate;
        public double neighborHeight;
        public double minHeight;
        public double maxHeight;
        public Rmath.Range size;
        public ClampingConfig gradientClamping;
        public Rmath.Range bulge;
    }

    [Serializable]
    public struct PlateauHillConfig
    {
        public double spawnRate;
        public double minHeightDiff;
        public Rmath.Range size;
        public double maxLength;
        public ClampingConfig gradientClamping;
        public Rpoint2 bulge;
        public AllBiomeConfig<bool> allowedBiomes;
    }

    /// <summary>
    /// How a gradient's length is brought into [min, max]: clamped, or saturating towards max.
    /// </summary>
    [Serializable]
    public struct ClampingConfig
    {
        public enum Mode
        {
            Linear,
            Asymptotic
        }

        public Mode mode;
        public double min;
        public double max;
        public double midpoint;
        public double pow;
        public double rate;
    }
}
