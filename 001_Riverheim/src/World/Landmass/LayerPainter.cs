/*
 * Paints random landmasses onto one LOD layer of a region within an area budget. PaintLayer orders
 * free tiles by a random value, takes the lowest as a seed, and grows a landmass with
 * PaintLandmass. PaintLandmass favors tiles near the seed and next to painted tiles. Painted tiles
 * and their neighbors leave the seed heap, which also bounds growth, so landmasses stay apart. Ids
 * come from a counter passed by reference, keeping them unique across layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using TileData = Riverheim.Util.Tilings.TileData<int>;

namespace Riverheim.World.Landmass {
public class LayerPainter {
	private const int NO_LANDMASS_ID = -1;
	
	public readonly Region region;
	private readonly RandomDirectory random;
	private readonly Config config;
	private readonly LandmassRestrictions restrictions;
	private readonly double regionArea;
	private readonly double temperature;

	public LayerPainter(Region region, RandomDirectory random, Config config,
		LandmassRestrictions restrictions, double regionArea, double temperature) {
		this.region = region;
		this.random = random;
		this.config = config;
		this.restrictions = restrictions;
		this.regionArea = regionArea;
		this.temperature = temperature;
	}

	public void PaintLayer(Layer layer, ref int currentLandmassId, double existingArea) {
		if (layer.lod >= config.layers.count) return;
		
		var layerConfig = config.layers[layer.lod];
		var netBudget = GetTotalBudget(layer) - existingArea;
		
		var budgetVarianceRandom = random.Indexer($"BudgetVariance/{layer.lod}");

		var heap = MakeAvailableTiles(layer);
		while (netBudget > 0 && heap.Count > 0) {
			var tile = heap.Pop();
			// The scalar lies in 1 ± variance: netBudget 1000, greediness 0.3, variance 0.5 and a
			// draw of -0.4 give 1000·0.3·0.8 = 240.
			var varianceScalar = 1 + budgetVarianceRandom.Single(tile.Id).Range(-1, 1) * layerConfig.variance;
			var budget = netBudget * layerConfig.greediness * varianceScalar;
			if (budget <= 0) throw new InvalidOperationException("landmass budget is negative");
			foreach (var paintedTile in PaintLandmass(layer, tile, budget, heap).ConsistentOrdering()) {
				paintedTile.Data(layer.landmassIds) = currentLandmassId;
				// Dropping painted tiles and their neighbors keeps a one-tile gap to later
				// landmasses.
				heap.Remove(paintedTile);
				foreach (var toRemove in paintedTile.GetNeighbors()) {
					heap.Remove(toRemove);
				}
				// A landmass's last tile can overshoot its budget, so netBudget can fall below
				// zero and end the loop.
				netBudget -= paintedTile.Area;
			}
			currentLandmassId++;
		}
	}

	private TileHeap MakeAvailableTiles(Layer layer) {
		// Min heap based on noise data (i.e. lower noise value -> higher chance of being expanded)
		var heap = new TileHeap(layer.tiling, HeapType.Min);
		var availableTiles = AvailableTileSet(layer.lod, layer.tiling, layer.landmassIds);
		foreach (var tile in availableTiles.Unordered()) {
			heap.AddOrUpdate(tile, layer.orderingRandom.Single(tile.Id).Value);
		}
		return heap;
	}

	private TileSet AvailableTileSet(int lod, Tiling tiling, TileData landmassIds) {
		// start with all tiles
		var available = TileSet.All(tiling);

		// remove restricted tiles and their neighbors
		foreach (var tile in tiling.Tiles) {
			if (restrictions.IsTileRestricted(tile, lod)) {
				available.Remove(tile);
			}
			
			if (tile.Data(landmassIds) != NO_LANDMASS_ID) {
				available.Remove(tile);
				foreach (var neighbor in tile.GetNeighbors()) {
					available.Remove(neighbor);
				}
			}
		}

		return available;
	}

	private double GetTotalBudget(Layer layer) {
		var bonus = 0.0;
		// Sums this layer's budget fraction and those of all later layers: budgets 0.1, 0.2, 0.3
		// give regionArea·0.5 for lod 1.
		for (var lod = config.layers.count - 1; lod >= layer.lod; lod--) {
			bonus += config.layers[lod].budget;
		}
		return regionArea * bonus;
	}

	private TileSet PaintLandmass(Layer layer, Tile origin, double budget, TileHeap available) {
		var tileSet = new TileSet(origin.Tiling);
		var cohesionMap = new Dictionary<int, int>();

		var heap = new RandomTileHeap(layer.tiling, layer.weighingRandom, temperature);
		heap.AddOrUpdate(origin, 0);
		// The origin is always painted, since budget is positive on entry.
		while (heap.Count > 0 && budget > 0) {
			var tile = heap.Pop();
			budget -= tile.Area;
			tileSet.Add(tile);
			
			foreach (var neighbor in tile.GetNeighbors()) {
				// The seed heap serves as the free set, so growth never enters restricted tiles or
				// gaps around earlier landmasses.
				if (!available.Contains(neighbor) || tileSet.Contains(neighbor)) continue;
				var cohesion = cohesionMap.GetValueOrDefault(neighbor.Id, 0);
				heap.AddOrUpdate(neighbor, Loss(origin, neighbor, cohesion));
				// Counts painted tiles this neighbor touches; each extra contact lowers its loss.
				cohesionMap[neighbor.Id] = cohesion + 1;
			}
		}

		return tileSet;
	}

	// smaller better
	private double Loss(Tile origin, Tile tile, int cohesion) {
		var distLoss = config.distanceWeighting * (origin.Center - tile.Center).Length / origin.Tiling.Spacing;
		var cohesionLoss = cohesion * config.cohesionWeighting;
		// Distance 3 spacings with distanceWeighting 1, plus cohesion 2 with cohesionWeighting
		// 0.5, gives log(4/2) ≈ 0.69.
		return Rmath.Log((1 + distLoss) / (1 + cohesionLoss));
	}
	
	/// <summary>
	/// Holds a fresh id map filled with NO_LANDMASS_ID and two random streams: one for seed order,
	/// one for growth.
	/// </summary>
	public struct Layer {
		public readonly int lod;
		public readonly Tiling tiling;
		public readonly MutableTileData<int> landmassIds;
		public readonly RandomIndexer orderingRandom;
		public readonly RandomIndexer weighingRandom;

		public Layer(int lod, Tiling tiling, RandomDirectory random) {
			this.lod = lod;
			this.tiling = tiling;
			landmassIds = tiling.CreateData(NO_LANDMASS_ID);
			orderingRandom = random.Indexer("Ordering");
			weighingRandom = random.Indexer("Weighing");
		}
	}
	
	[Serializable]
	public struct Config {
		public double distanceWeighting;
		public double cohesionWeighting;
		public StaticArray<LandmassLayerConfig> layers;
	}
}
}
