/*
 * Renders the lava-plain biome in two passes. RenderCoarse returns a height offset and writes a
 * lava amount through its ref parameter, and RenderFine turns that amount into clutter and lava
 * output. config.useNewLava chooses between two renderers: LavaRenderer, which is fed a shaped
 * gradient, and CustomLavaRenderer, whose indicator is true where the same lavaNoise is below
 * config.threshold.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;

namespace Riverheim.Rendering.Biomes
{

public class LavaplainRenderer: ISingleBiomeRenderer
{
	private readonly Config config;
	private readonly Util.Random.Noise.NoiseField lavaNoise;
	private readonly LavaRenderer lavaRenderer;
	private readonly CustomLavaRenderer customLavaRenderer;

	[Serializable]
	public struct Config
	{
		public double lavaGradScale;
		public Util.Random.Noise.NoiseField.FractalConfig lavaGradFractal;
		public double lavaGradRemapMin;
		public double lavaGradRemapMax;
		public int lavaGradPower;
		public Rmath.RemapConfig lavaGradHeightRemap;
		public LavaRenderer.Config lava;
		public ClutterRenderer.Params clutter;
		public bool useNewLava;
		public double threshold;
		public CustomLavaRenderer.Config customLava;
	}

	public LavaplainRenderer(Util.Random.RandomDirectory random, Config config)
	{
		this.config = config;
		lavaNoise = config.lavaGradFractal.GetMultiplier()* random.BiasedNoise2D("LavaPlacement", config.lavaGradScale).Fractal(config.lavaGradFractal);
		lavaRenderer = new LavaRenderer(random.Sub("Lava"), config.lava);
		customLavaRenderer = new CustomLavaRenderer(random.Sub("CustomLava"), config.customLava, pos => lavaNoise.Sample(pos) < config.threshold);
	}

	public double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double lava)
	{
		double rawLava = lavaNoise.Sample(pos);
		// The noise times a height remap is normalized between lavaGradRemapMin and
		// lavaGradRemapMax, then raised to lavaGradPower. For example, min 0, max 1 and power 2
		// turn 0.5 into 0.25.
		double finalHeight = rawLava * Rmath.Remap(height, config.lavaGradHeightRemap);
		finalHeight = Rmath.InverseLerp(finalHeight ,config.lavaGradRemapMin, config.lavaGradRemapMax);
		finalHeight = Rmath.Pow(finalHeight, config.lavaGradPower);
		
		// With useNewLava, the custom renderer supplies both height and lava, and finalHeight is
		// passed only to LavaRenderer.
		if (config.useNewLava)
			return customLavaRenderer.Render(pos, out lava);
		
		return lavaRenderer.Render(pos, finalHeight, height, saturation, ref lava);
	}

	/// <summary>
	/// Clutter fades as lava rises: lava 0 keeps full clutter and lava 1 removes it.
	/// </summary>
	public BiomeRenderer.RenderResult RenderFine(Rfloat2 _1, double _2, double lava)
	{
		return new BiomeRenderer.RenderResult()
		{
			clutter = (1 - lava)*config.clutter,
			lava = lava,
		};
	}

	public class CustomLavaRenderer
	{
		private readonly Config config;
		private readonly Util.Random.Noise.Primitives.BubbleNoise distanceNoise;
		private readonly Util.Random.Noise.NoiseField wiggleNoise; 
		
		[Serializable]
		public struct Config
		{
			public Util.Random.Noise.Primitives.BubbleNoise.Config bubble;
			public double wigglePeriod;
			public double wiggleMagnitude;
			public Rmath.Range transition;
			public double depression;
			public double weirdness;
			public double lavaAmp;
		}
		
		public CustomLavaRenderer(Util.Random.RandomDirectory random, Config config, Util.Random.Noise.Primitives.BubbleNoise.Indicator indicator)
		{
			this.config = config;
			distanceNoise = new Util.Random.Noise.Primitives.BubbleNoise(random.Single("DistanceNoise").Bytes, indicator, config.bubble);
			wiggleNoise = random.Noise2D("Wiggle", config.wigglePeriod);
		}
		
		/// <summary>
		/// Wiggle noise shifts the bubble distance, and transition maps the result to t. t sets
		/// both the depression and the lava amount, which is 0 at t 0.5 and full at t 1 (t 0.75
		/// gives 0.5).
		/// </summary>
		public double Render(Rfloat2 pos, out double lava)
		{
			double distance = distanceNoise.Sample(pos);
			double wigglePos = distance + config.wiggleMagnitude * wiggleNoise.Sample(pos);
			double t = Rmath.InverseLerp(wigglePos, config.transition);
			
			double depressionFac = config.depression * Rmath.Smooth3(t);
			lava = Rmath.InverseLerp(t, 0.5, 1);
			
			// Uses a literal seed instead of the random directory, so this term is the same for
			// every RandomDirectory; a larger config.weirdness stretches it.
			double weirdness = 0.5 * Util.Random.Noise.Primitives.GradientNoise.Sample(23123u, pos.x/config.weirdness, pos.y/config.weirdness) + 0.5;
			
			// The relief term ramps in from wigglePos 0 to transition.max, grows with |distance|,
			// and changes sign where weirdness squared crosses 0.5.
			return -(depressionFac + Rmath.InverseLerp(wigglePos, 0, config.transition.max) * config.lavaAmp * (0.75 + Rmath.Abs(distance)) * (weirdness * weirdness - 0.5));
		}
	}
}

}
