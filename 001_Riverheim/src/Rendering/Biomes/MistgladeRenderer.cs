/*
 * Renders mistglade terrain with raised slabs. RenderCoarse adds a slab bump to coarse noise and
 * passes the slab amount on through its ref parameter. RenderFine uses that amount to blend
 * clutter, cut fertility and carve cellular cracks into slabs.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;

namespace Riverheim.Rendering.Biomes
{

public class MistgladeRenderer: ISingleBiomeRenderer
{
	private readonly Config config;
	private readonly Util.Random.Noise.NoiseField coarseNoise;
	private readonly Util.Random.Noise.NoiseField slabNoise;
	private readonly Util.Random.Noise.NoiseField slabCrackNoise;

	[Serializable]
	public struct Config
	{
		public double courseScale;
		public double coarseMagnitude;
		
		public double slabScale;
		public double slabHeight;
		public Util.Random.Noise.NoiseField.FractalConfig slabFractal;
		public Rmath.Range slabHeightRemap;
		
		public double slabCrackScale;
		public double slabCrackDepth;

		public ClutterRenderer.Params clutter;
		public ClutterRenderer.Params slabClutter;
		
		public Rmath.Range slopeToFertilityRemap;
	}
	
	public MistgladeRenderer(Util.Random.RandomDirectory random, Config config)
	{
		this.config = config;
		coarseNoise = random.Noise2D("Coarse", config.courseScale);
		slabNoise = random.BiasedNoise2D("Slab", config.slabScale).Fractal(config.slabFractal);
		slabCrackNoise = random.CellularNoise2DDiv("SlabCracks", config.slabCrackScale, 1);
	}

	public double RenderCoarse(Rfloat2 pos, double _1, double _2, ref double slab)
	{
		double slabFinal = slabNoise.Sample(pos);
		// Normalized slab noise is square-rooted, which lifts low values (0.25 becomes 0.5), and
		// then Smooth3-eased.
		slab = Rmath.Smooth3(Rmath.Sqrt(Rmath.InverseLerp(slabFinal, config.slabHeightRemap)));
		
		return config.coarseMagnitude * coarseNoise.Sample(pos) +  config.slabHeight * slab;
	}

	public BiomeRenderer.RenderResult RenderFine(Rfloat2 pos, double slope, double slab)
	{
		// Fertility falls to 0 as slab goes from 0 to 0.1, then is capped by the slope remap.
		double fertilityCenter = 1 - Rmath.InverseLerp(slab, 0.0, 0.1);
		fertilityCenter = Rmath.Min(fertilityCenter, Rmath.InverseLerp(slope, config.slopeToFertilityRemap));

		double slabCrack = slabCrackNoise.Sample(pos);
		// Squared crack noise is ramped over 0.3 to 1, and fineDelta scales it by slab, so slab 0
		// means no crack.
		slabCrack = Rmath.InverseLerp(slabCrack * slabCrack, 0.3, 1.0);
		
		return new BiomeRenderer.RenderResult()
		{
			clutter = (1 - slab)*config.clutter + slab*config.slabClutter,
			fertility = fertilityCenter,
			fineDelta = -slab * config.slabCrackDepth *slabCrack,
		};
	}
}

}
