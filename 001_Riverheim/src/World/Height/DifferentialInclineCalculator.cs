/*
 * Computes the cost of a step between two neighboring tiles for the height spread. A base
 * multiplier is scaled by factors for river catchment, wind alignment, flat areas and relative
 * noise. Additive terms are then applied for partition crossings, absolute noise, barrier cells,
 * flatland edges and river contact. Steps touching a river can be capped, and the result is
 * clamped at zero. All noise fields are created once in the constructor from named random
 * substreams, so repeated calls with the same tiles give the same value.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Rivers;

namespace Riverheim.World.Height;

public class DifferentialInclineCalculator
{
	private readonly Config config;
	private readonly Predicate<Tile> predefinedFlatland;

	private readonly TileData<int> landmassPartitions;

	// River Metrics
	private readonly TileData<RiverTile> riverGraph;
	private readonly TileData<RiverBasinTile> basins;

	// Noise Overlays
	private readonly NoiseField relativeNoise, absoluteNoise;
	private readonly VectorNoiseField windNoise;
	private readonly PiecewiseCurve windNoiseCurve;
	private readonly NoiseField flatNoise;
	private readonly VoronoiCellIdNoise barrierNoise;
	private readonly RandomIndexer barrierRandom;

	public DifferentialInclineCalculator(RandomDirectory random, Config config,
		Predicate<Tile> predefinedFlatland,
		TileData<int> landmassPartitions,
		TileData<RiverTile> riverGraph, TileData<RiverBasinTile> basins)
	{
		this.config = config;
		this.predefinedFlatland = predefinedFlatland;

		this.landmassPartitions = landmassPartitions;

		this.riverGraph = riverGraph;
		this.basins = basins;

		this.relativeNoise = random.BiasedNoise2D("InclineRelative", config.relativeNoiseScale);
		this.absoluteNoise = random.Noise2D("InclineAbsolute", config.absoluteNoiseScale);
		// Wind warp noise is built only for a positive scale, with intensity equal to the inverse
		// of that scale; otherwise a flat field is used.
		this.windNoise = config.wind.noiseScale > 0 ? random.WarpNoise("Wind", new VectorNoiseField.AbsoluteWarpConfig { period = config.wind.noiseScale, intensity = 1 / config.wind.noiseScale }) : VectorNoiseField.Flat();
		this.windNoiseCurve = new PiecewiseCurve(config.wind.noiseCurve);
		this.flatNoise = random.BiasedNoise2D("Flat", config.flats.noiseScale);
		this.barrierNoise = random.CellNoise("BarrierCells", config.penalties.barrierScale);
		this.barrierRandom = random.Indexer("BarrierValues");
	}

	/// <summary>
	/// Directional height change, going from <paramref name="from"/> to <paramref name="to"/>
	/// Never negative
	/// </summary>
	public double Incline(Tile from, Tile to)
	{
		// Multiplicative factors come first and additive penalties after, so penalties are not
		// scaled by noise, wind or flats.
		double incline = config.mult;

		var midpoint = 0.5 * (from.Center + to.Center);
		var unitDirection = (to.Center - from.Center).Normalized;

		incline *= RiverMultiplier(from, to);
		// A unit wind along the step doubles the incline and a unit wind against it brings it to
		// zero; a stronger opposing wind makes it negative until the final clamp.
		incline *= 1 + Rfloat2.Dot(GetWind(midpoint), unitDirection);

		// Flats apply when the noise is below the threshold or when both ends are predefined
		// flatland; the factor is applied once even if both hold.
		if (flatNoise.Sample(midpoint) < config.flats.threshold ||
		    predefinedFlatland(from) && predefinedFlatland(to))
			incline *= config.flats.multiplier;

		// The noise is clamped to [0,1] and doubled, so 0.5 leaves the incline unchanged; a sample
		// of 0.75 with power 2 gives a factor of 1.5² = 2.25.
		incline *= Math.Pow(2 * Rmath.Clamp01(relativeNoise.Sample(midpoint)), config.relativeNoisePower);

		if (landmassPartitions[from] != landmassPartitions[to])
			incline += config.penalties.partition;

		incline += config.absoluteNoiseMagnitude * absoluteNoise.Sample(midpoint);

		incline += BarrierPenalty(from, to);

		// Extra incline if one is flatland but the other isn't
		if (predefinedFlatland(from) != predefinedFlatland(to))
			incline += config.penalties.flatlandPenalty;
		
		// Steps along a river link get riverConnection; other steps touching a river tile get
		// riverAdjacency, never both.
		if (riverGraph[from].IsOutletOf(to) || riverGraph[to].IsOutletOf(from))
			incline += config.penalties.riverConnection;
		else if (riverGraph[from].IsRiver() || riverGraph[to].IsRiver())
			incline += config.penalties.riverAdjacency;

		// The cap applies after every additive term, so it can override the partition, barrier and
		// flatland penalties on river steps.
		if (config.penalties.riverAdjacencyCap > 0)
			if (riverGraph[from].IsRiver() || riverGraph[to].IsRiver())
				incline = Math.Min(config.penalties.riverAdjacencyCap, incline);

		// The clamp keeps the height spread valid, since it assumes costs are never negative.
		return Math.Max(0, incline);
	}

	/// <summary>
	/// Catchment values come from RiverStrength. For example, with GeoMean, catchments 4 and 9,
	/// scale 2 and meanPower 1: √36 / 4 = 1.5, giving 1 / 2.5 = 0.4. NormDiff for the same tiles is
	/// (5/13)^diffPower. Hybrid blends 0.5 with the GeoMean factor, using the NormDiff factor as
	/// the weight. An unknown method returns 0.
	/// </summary>
	private double RiverMultiplier(Tile from, Tile to)
	{
		double s_from = RiverStrength(from);
		double s_to = RiverStrength(to);

		switch (config.rivers.method)
		{
			case RiverConfig.Method.None:
				return 1;
			case RiverConfig.Method.GeoMean:
			{
				double val = Math.Sqrt(s_from * s_to) / (config.rivers.scale * config.rivers.scale);
				return 1 / (1 + Math.Pow(val, config.rivers.meanPower));
			}
			case RiverConfig.Method.NormDiff:
				return Math.Pow(Math.Abs(s_from - s_to) / (s_from + s_to), config.rivers.diffPower);
			case RiverConfig.Method.Hybrid:
			{
				double meanFactor = Math.Sqrt(s_from * s_to) / (config.rivers.scale * config.rivers.scale);
				meanFactor = Math.Pow(meanFactor, config.rivers.meanPower);

				double diffFactor = Math.Abs(s_from - s_to) / (s_from + s_to);
				diffFactor = Math.Pow(diffFactor, config.rivers.diffPower);

				return Rmath.Lerp(0.5, 1 / (1 + meanFactor), diffFactor);
			}
			default:
				return 0;
		}
	}

	private double RiverStrength(Tile tile) =>
		basins[tile].catchment;

	/// <summary>
	/// The wind is a radial part along the midpoint direction plus a noise vector. The noise vector
	/// keeps its direction, but its length is remapped through windNoiseCurve.
	/// </summary>
	private Rfloat2 GetWind(Rfloat2 midpoint)
	{
		Rfloat2 curlFreeWind = config.wind.radialStrength * midpoint.Normalized;
		Rfloat2 curlWind = windNoise.Sample(midpoint);

		double length = curlWind.Length;

		// Near-zero noise vectors are skipped so that the length division cannot blow up.
		if (length < 1e-6)
			return curlFreeWind;

		Rfloat2 curlWindCorrected = windNoiseCurve.Eval(length) / length * curlWind;

		return curlWindCorrected + curlFreeWind;
	}

	/// <summary>
	/// Applies a penalty when crossing between barrier cells whose random values
	/// lie within the barrier margin, which disincentivizes movement across those cell borders.
	/// </summary>
	private double BarrierPenalty(Tile from, Tile to)
	{
		int fromCell = barrierNoise.Sample(from.Center);
		int toCell = barrierNoise.Sample(to.Center);
		
		double difference =
			Math.Abs(barrierRandom.Single(fromCell).Value - barrierRandom.Single(toCell).Value);
		
		if (fromCell != toCell && difference < config.penalties.barrierMargin)
			return config.penalties.barrierPenalty;

		return 0;
	}

	[Serializable]
	public struct Config
	{
		/// <summary>
		/// Base incline that the multiplicative factors scale.
		/// </summary>
		public double mult;

		public double relativeNoiseScale, relativeNoisePower;
		public double absoluteNoiseScale, absoluteNoiseMagnitude;

		public RiverConfig rivers;
		public WindConfig wind;
		public FlatConfig flats;
		public PenaltyConfig penalties;
	}

	[Serializable]
	public struct RiverConfig
	{
		public Method method;
		public double scale, meanPower, diffPower;
		public double mix;

		public enum Method
		{
			None,
			GeoMean,
			NormDiff,
			Hybrid
		}
	}

	[Serializable]
	public struct WindConfig
	{
		public double noiseScale;
		public StaticArray<Rpoint2> noiseCurve;
		public double radialStrength;
	}

	[Serializable]
	public struct FlatConfig
	{
		public double noiseScale;
		public double threshold;
		public double multiplier;
	}

	[Serializable]
	public struct PenaltyConfig
	{
		public double partition;
		/// <summary>
		/// barrierScale sets the cell size of the barrier noise; barrierMargin is the largest
		/// difference between two cells' random values that still triggers barrierPenalty.
		/// </summary>
		public double barrierScale;
		public double barrierMargin;
		public double barrierPenalty;
		public double flatlandPenalty;
		public double riverConnection;
		public double riverAdjacency;
		public double riverAdjacencyCap;
	}
}
