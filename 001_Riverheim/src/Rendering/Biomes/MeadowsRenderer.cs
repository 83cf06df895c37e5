/*
 * Renders meadows as shared coarse quad noise plus cliffs that rise where the forestation map
 * passes a noise-shifted threshold. RenderFine returns fixed clutter and full fertility.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;

namespace Riverheim.Rendering.Biomes
{

public class MeadowsRenderer: ISingleBiomeRenderer
{
	private readonly Config config;
	private readonly Func<Rfloat2, double> forestationMap;
	private readonly CommonBiomeRenderer.QuadNoise commonCoarseNoise;
	private readonly Util.Random.Noise.NoiseField forestCliffNoise;

	[Serializable]
	public struct Config
	{
		public double coarseMagnitude;
		public double cliffDensityThreshold;
		public double cliffDensityMargin;
		public double cliffMaxHeight;
		public double cliffNoiseScale;
		public double cliffNoiseMargin;
		public Rmath.Range cliffHeightStartRange;
		public ClutterRenderer.Params clutter;
	}

	public MeadowsRenderer(Util.Random.RandomDirectory random, Config config, Func<Rfloat2, double> forestationMap, CommonBiomeRenderer.QuadNoise commonCoarseNoise)
	{
		this.config = config;
		this.forestationMap = forestationMap;
		this.commonCoarseNoise = commonCoarseNoise;
		forestCliffNoise = random.Noise2D("ForestCliff", config.cliffNoiseScale).Fractal(3);
	}

	/// <summary>
	/// Density ramps across threshold ± cliffDensityMargin, and height scale ramps across
	/// cliffHeightStartRange. Their product is Smooth3-eased and scaled by cliffMaxHeight and
	/// saturation. For example, an effective threshold of 0.5, margin 0.1 and forestation 0.55 give
	/// density 0.75.
	/// </summary>
	private double GetCliff(Rfloat2 pos, double baseHeight, double saturation)
	{
		double cliffNoise = config.cliffNoiseMargin * forestCliffNoise.Sample(pos);
		double threshold = config.cliffDensityThreshold + cliffNoise;

		double density = Rmath.InverseLerp(forestationMap(pos), threshold - config.cliffDensityMargin, threshold + config.cliffDensityMargin);
        
        double heightScale = Rmath.InverseLerp(baseHeight, config.cliffHeightStartRange);
        
        return config.cliffMaxHeight * saturation * Rmath.Smooth3(heightScale * density);
	}

	/// <summary>
	/// The ref value is left untouched, since meadows pass nothing on to RenderFine.
	/// </summary>
	public double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double _1)
	{
		return + config.coarseMagnitude * commonCoarseNoise.Sample(pos, true)
		       + GetCliff(pos, height, saturation);
	}

	public BiomeRenderer.RenderResult RenderFine(Rfloat2 _1, double _2, double _3)
	{
		return new BiomeRenderer.RenderResult()
		{
			clutter = config.clutter,
			fertility = 1,
		};
	}
}

}
