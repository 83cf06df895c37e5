using System;
using Riverheim.Util.Random.Noise;
using static Riverheim.Util.ProfileUtility;

namespace Riverheim.Rendering
{
    /// <summary>
    /// How SplatRenderer draws the world's splats: plateaus and crags blend by smooth max (or min
    /// when inverted) within their blend range, ponds mix into the terrain.
    /// </summary>
    [Serializable]
    public struct SplatConfig
    {
        public bool isEnabled;
        public double smaxBlendRange;
        public double sminBlendRange;
        public VectorNoiseField.AbsoluteWarpConfig warp;
        public double rangeOvershoot;
        public PlateauSplatConfig plateaus;
        public CragSplatConfig crags;
        public PondSplatConfig ponds;

        [Serializable]
        public struct PlateauSplatConfig
        {
            public double noiseAmplitude;
            public Rational.Config profile;
        }

        [Serializable]
        public struct CragSplatConfig
        {
            public Rational.Config profile;
            public double profileVariability;
            public double terraceVariability;
        }

        [Serializable]
        public struct PondSplatConfig
        {
            public double blendRange;
            public double contourVarianceRange;
        }
    }
}
