/*
 * Renders swamp height by merging a product of two biased noises with a band of warped cellular
 * paths through SmoothMax.Cubic. RenderFine returns fixed clutter and full fertility, and the ref
 * value is not used.
 */
using Riverheim.Util;
using Riverheim.Util.Interpolation;
using Riverheim.Util.Random;

namespace Riverheim.Rendering.Biomes
{

public class SwampRenderer: ISingleBiomeRenderer
{
	private readonly Config config;
	private readonly Util.Random.Noise.VectorNoiseField warpNoise;
	private readonly Util.Random.Noise.NoiseField pathNoise;
	private readonly Util.Random.Noise.NoiseField coarseNoise1;
	private readonly Util.Random.Noise.NoiseField coarseNoise2;
	
	[System.Serializable]
	public struct Config
	{
		public double coarseMagnitude;
		public double coarseScale1;
		public double coarseScale2;
		public double pathVerticalCutoff;
		
		public double pathBandWidth;
		public double pathBandDepth;
		public double pathNoiseScale;
		public double pathNoiseIntensity;
		public Util.Random.Noise.VectorNoiseField.RelativeWarpConfig pathWarp;
		public double pathBlendingStrength;
		
		public ClutterRenderer.Params clutter;
	}

	public SwampRenderer(Util.Random.RandomDirectory random, Config config)
	{
		this.config = config;
		warpNoise = random.WarpNoise("Swamp/Warp", config.pathNoiseScale, config.pathWarp);
		pathNoise = random.CellularNoise2DDiv("Swamp/Paths", config.pathNoiseScale, config.pathNoiseIntensity);
		
		coarseNoise1 = random.BiasedNoise2D("CoarseNoise1", config.coarseScale1);
		coarseNoise2 = random.BiasedNoise2D("CoarseNoise2", config.coarseScale2);
	}

	private double Binoise(Rfloat2 pos)
	{
		// For example, samples of 0.5 and 0.5 give 0.25 - 0.25 = 0.
		return coarseNoise1.Sample(pos) * coarseNoise2.Sample(pos) - 0.25;
	}
	
	public double RenderCoarse(Rfloat2 pos, double _1, double _2, ref double _3)
	{
		double noise = config.coarseMagnitude * Binoise(pos);
		
		// Sampling at a warp-displaced position bends the path cells.
		double path = pathNoise.Sample(pos + warpNoise.Sample(pos));
		// Path values from 0 to pathVerticalCutoff are Smooth5-eased and mapped into pathBandDepth
		// ± half of pathBandWidth. For example, depth -1 and width 0.4 map eased 0 to -1.2 and
		// eased 1 to -0.8.
		path = Rmath.Lerp(Rmath.Smooth5(Rmath.InverseLerp(path, 0, config.pathVerticalCutoff)), config.pathBandDepth - 0.5 * config.pathBandWidth, config.pathBandDepth + 0.5 * config.pathBandWidth);
		
		return SmoothMax.Cubic(noise, path, config.pathBlendingStrength);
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
