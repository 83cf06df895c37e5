/*
 * Marks where landmasses may not be painted in the current region, both on the main tiling and on
 * every LOD tiling. Each main tile is tested against the world edge, the polar gap, and a set of
 * randomly oriented shapes: a harbor lobe, a spiral swirl and a reach circle around the region
 * midpoint. A hit marks the tile and the LOD tiles under its center. LandmassRestrictions pairs
 * these sets with the region maps, so IsTileRestricted also rejects bounds tiles and tiles of
 * other regions at any LOD.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using TileData = Riverheim.Util.Tilings.TileData<int>;

namespace Riverheim.World.Landmass {
[Producer(OUTPUT), Fork("Region")]
public class LandmassRestrictionStage : IGeneratorStage<LandmassRestrictions> {
	public const string OUTPUT = "LandmassRestrictions";
	
	[Lane] public Region region;
	[Random("LandmassRestrictions")] public RandomDirectory random;
	[Config] public CommonConfig commonConfig;
	[Config] public PolarBeltConfig polarBeltConfig;
	[LaneConfig] public LandmassRestrictionConfig config;
	
	[Resource("PolarProximity")] public PolarProximityMap polarProximity;
	[Resource("MainTiling")] public Tiling tiling;
	[Resource("TilingLods")] public Tiling[] tilingLods;
	[Resource("Regions")] public TileData<Region>[] regions;

	public LandmassRestrictions Compute() {
		var geometricRestrictions = new GeometricRestrictions(random.Sub("Geometric"), commonConfig.worldSize, config, RegionMidpoint());
		// Index 0 is the main tiling and index i is LOD tiling i-1; the regions array passed on
		// must follow the same indexing.
		var restrictedTileSets = new TileSet[tilingLods.Length + 1];
		for (var i = 0; i < restrictedTileSets.Length; i++) {
			restrictedTileSets[i] = new TileSet(i == 0 ? tiling : tilingLods[i - 1]);
		}
		var featureWarp = random.WarpNoise("FeatureWarp", config.featureWarp);
		foreach (var tile in tiling.Tiles) {
			if (!HasGeometricRestriction(tile, geometricRestrictions, featureWarp)) continue;
			restrictedTileSets[0].Add(tile);
			for (var lod = 0; lod < tilingLods.Length; lod++) {
				if (tilingLods[lod].GetTile(tile.Center) is not {} lodTile) continue;
				restrictedTileSets[lod + 1].Add(lodTile);
			}
		}
		return new LandmassRestrictions(region, regions, restrictedTileSets);
	}

	private Rfloat2 RegionMidpoint() {
		var beltRadius = Rmath.Lerp(0.5, commonConfig.worldSize, polarBeltConfig.radius - polarBeltConfig.offset);
		// The poles sit on the y axis at the polar belt radius; any other region throws.
		return region switch {
			Region.Main => Rfloat2.Zero,
			Region.NorthPole => new Rfloat2(0, beltRadius),
			Region.SouthPole => new Rfloat2(0, -beltRadius),
			_ => throw new ArgumentOutOfRangeException(nameof(region), region, null)
		};
	}

	private bool HasGeometricRestriction(Tile tile, GeometricRestrictions restrictions, VectorNoiseField featureWarp) {
		var pos = tile.Center;
		// World edge and polar gap use the unwarped position; the three shape tests use the warped
		// one, so their outlines wobble.
		if (restrictions.IsWorldEdge(pos)) return true;
		if (Rmath.Abs(polarProximity(pos, PolarProximityType.Any)) <= config.polarGapWidth) return true;
		
		var warpedPos = pos + featureWarp.Sample(pos);
		if (restrictions.IsInHarbor(warpedPos)) return true;
		if (restrictions.IsInSwirl(warpedPos)) return true;
		if (restrictions.OutOfRange(warpedPos)) return true;
		return false;
	}
	
	private class GeometricRestrictions {
		private readonly double worldSize;
		private readonly LandmassRestrictionConfig config;
		private readonly Rfloat2 midpoint;
		private readonly double swirlChirality;
		private readonly Direction swirlRotation;
		private readonly NoiseField swirlNoise;
		private readonly Direction harborRotation;
		
		public GeometricRestrictions(RandomDirectory random, double worldSize, LandmassRestrictionConfig config, Rfloat2 midpoint) {
			this.worldSize = worldSize;
			this.config = config;
			this.midpoint = midpoint;
			// A draw above 0.5 gives +1 and one below gives -1, setting the swirl's winding
			// direction.
			swirlChirality = Rmath.Sign(random.Single("Swirl/Chirality").Value - 0.5);
			swirlRotation = new Direction(random.Single("Swirl/Rotation").Range(Rmath.TWO_PI));
			swirlNoise = random.Noise2D("Swirl/Noise", config.swirl.noiseScale) + config.swirl.noiseOffset;
			harborRotation = new Direction(random.Single("Harbor/Rotation").Range(Rmath.TWO_PI));
		}

		public bool IsInHarbor(Rfloat2 pos) {
			var harborOffset = config.harbor.offset;
			var harborRadius = config.harbor.radius;
			var harborRotation = this.harborRotation.Angle;
			if (harborRadius <= 0) return false;
			// Moves the origin to the harbor center, offset plus radius along the harbor
			// direction.
			var newPosition = pos - (harborOffset + harborRadius) * this.harborRotation.ToVector();
			return newPosition.SqrLength <= HarborFunc(newPosition.x, newPosition.y, harborRotation);
		}

		private double HarborFunc(double x, double y, double angle) {
			var radius = config.harbor.radius;
			var circularity = config.harbor.circularity;
			// The bell argument is the offset across the harbor direction whose vector is the
			// angle's cos and sin. At 0 the limit is radius², and at radius·circularity it halves,
			// so lower circularity narrows the lobe sideways.
			return radius * radius * BellCurve((x * Rmath.Sin(angle) - y * Rmath.Cos(angle)) / (radius * circularity));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private static double BellCurve(double x) => 1 / (1 + x * x);

		public bool IsInSwirl(Rfloat2 pos) {
			if (config.swirl.rays <= 0) return false;
			
			var r = pos.Length;
			// Angle relative to the random swirl rotation, mirrored when chirality is negative.
			var theta = swirlChirality * (new Direction(pos) - swirlRotation);
			if (r < config.swirl.startRadius) return false;
			var tolerance = config.swirl.toleranceMult * swirlNoise.Sample(pos);
			// Tests up to 11 turns of each logarithmic spiral arm, rs = exponent^(theta + 2π(n +
			// k/rays)); with 2 rays the arms are π apart. A hit means r lies within rs·tolerance
			// of an arm.
			for (var n = 0; n <= 10; n++) {
				for (double rayIndex = 0; rayIndex < config.swirl.rays; rayIndex++) {
					var n0 = Rmath.TWO_PI * (n + rayIndex / config.swirl.rays);
					var rs = Rmath.Pow(config.swirl.exponent, theta + n0);
					if (Rmath.Abs(r - rs) < rs * tolerance) return true;
					// With exponent above 1, later candidates are larger still, so the search
					// stops.
					if (rs > worldSize) return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Measured from the region midpoint, while IsWorldEdge measures from the world origin.
		/// </summary>
		public bool OutOfRange(Rfloat2 pos) => (midpoint - pos).Length > config.reach;

		public bool IsWorldEdge(Rfloat2 pos) => pos.Length > worldSize - config.worldEdgeWidth;
	}
}

public readonly struct LandmassRestrictions {
	private readonly Region region;
	private readonly TileData<Region>[] regions;
	private readonly TileSet[] restrictedTiles;

	public LandmassRestrictions(Region region, TileData<Region>[] regions, TileSet[] restrictedTiles) {
		this.region = region;
		this.regions = regions;
		this.restrictedTiles = restrictedTiles;
	}

	/// <summary>
	/// lod indexes both the region maps and the restricted sets, with 0 meaning the main tiling.
	/// </summary>
	public bool IsTileRestricted(Tile tile, int lod) {
		if (tile.HopsToBounds == 0) return true;	// edge of the map
		if (region != regions[lod][tile]) return true; // other region
		if (restrictedTiles[lod].Contains(tile)) return true;   // manually restricted
		return false;
	}
}
}
