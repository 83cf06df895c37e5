/*
 * Renders mistlands from quad noise that is sharpened and scaled by saturation. The result sets
 * the height and a hilliness value, which RenderFine uses to blend clutter, shape fertility and
 * scale terracing.
 */
using System;
using Riverheim.Util;

namespace Riverheim.Rendering.Biomes
{

public class MistlandsRenderer: ISingleBiomeRenderer
{
	private readonly Config config;
	private readonly CommonBiomeRenderer.QuadNoise coarseNoise;

	[Serializable]
	public struct Config
	{
		public double coarseMagnitude;
		public CommonBiomeRenderer.QuadNoise.Config coarse;
		public double pow;
		
		public double bias;
		
		public ClutterRenderer.Params valleyClutter;
		public ClutterRenderer.Params hillClutter;
		
		public Rmath.Range slopeToFertilityRemap;
		
		public double terracingMult;
	}
	
	public MistlandsRenderer(Util.Random.RandomDirectory random, Config config)
	{
		this.config = config;
		coarseNoise = new CommonBiomeRenderer.QuadNoise(random.Sub("CoarseNoise"), config.coarse);
	}

	public double RenderCoarse(Rfloat2 pos, double _, double saturation, ref double hilliness)
	{
		double raw = coarseNoise.Sample(pos, false);
		// Only positive noise is raised to config.pow. For example, raw 0.5, pow 2 and saturation
		// 1 give 0.25, and hilliness is Clamp01(2) = 1.
		double warped = saturation * (raw > 0 ? Rmath.Pow(raw, config.pow) : raw);
		hilliness = Rmath.Clamp01(warped * 8);
		
		return config.coarseMagnitude * warped + config.bias;
	}

	public BiomeRenderer.RenderResult RenderFine(Rfloat2 _, double slope, double hilliness)
	{
		// The ramp from hilliness 0.1 to 0.3 is offset by a penalty of 1.2 per unit of hilliness.
		// For example, hilliness 0.2 gives 0.5 - 0.24 = 0.26.
		double fertilityCenter = Rmath.InverseLerp(hilliness, 0.1, 0.3) - 1.2 * hilliness;
		fertilityCenter = Rmath.Min(fertilityCenter, Rmath.InverseLerp(slope, config.slopeToFertilityRemap));

		return new BiomeRenderer.RenderResult()
		{
			clutter = (1 - hilliness)*config.valleyClutter + hilliness*config.hillClutter,
			fertility = fertilityCenter,
			terracing = config.terracingMult * hilliness,
		};
	}
}

}
