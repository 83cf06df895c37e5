/*
 * Provides land-mask helpers for the landmass stages: an area flood fill, bounds and coastline
 * trimming, lake filling, growing a starting area, and culling small islands. Each helper edits a
 * mask or id map in place, so the order callers apply them changes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using TileData = Riverheim.Util.Tilings.TileData<int>;

namespace Riverheim.World.Landmass {
public static class LandmassUtility {
	/// <summary>
	/// Breadth-first flood over tiles where isLand holds, summing tile areas; returns 0 when origin
	/// is not land.
	/// </summary>
	public static double CalcLandmassArea(Tile origin, Predicate<Tile> isLand) {
		var area = 0d;
		if (!isLand(origin)) return area;

		var searchQueue = new TileQueue(origin.Tiling);
		var visited = new TileSet(origin.Tiling);
		visited.Add(origin);
		searchQueue.Enqueue(origin);

		while (searchQueue.Count > 0) {
			var tile = searchQueue.Dequeue();
			area += tile.Area;

			foreach (var neighbor in tile.GetNeighbors()) {
				// visited.Add doubles as the seen check, so each tile is counted once.
				if (!isLand(neighbor) || !visited.Add(neighbor)) continue;
				searchQueue.Enqueue(neighbor);
			}
		}
		
		return area;
	}
	
	public static void Trim(Tiling tiling, MutableTileData<bool> land, int distance = 1) {
		foreach (var tile in tiling.Tiles) {
			if (tile.HopsToBounds >= distance) continue;
			tile.Data(land) = false;
		}
	}
	
	public static void TrimCoastline(Tiling tiling, MutableTileData<bool> land, NoiseField noise, double threshold, double variance) {
		// Distance through land from the coast, seeded at half a spacing on land tiles touching
		// water.
		var distanceTransform = TilingUtility.DistanceTransform(tiling,
			tile => {
				foreach (var neighbor in tile.GetNeighbors()) {
					if (neighbor.Data(land)) continue;
					
					// Tile neighbors ocean. Trim it.
					return 0.5 * tiling.Spacing;
				}
				return null;
			},
			tile => tile.Data(land)
		);

		foreach (var tile in tiling.Tiles) {
			// With threshold 2, variance 0.5 and noise 0.4, the cutoff is 2.4; land nearer the
			// coast than that becomes water.
			if (tile.Data(distanceTransform) >= (1 + variance * noise.Sample(tile.Center)) * threshold) continue;
			tile.Data(land) = false;
		}
	}
	
	public static void EnsureStartingAreaIsLand(Tiling tiling, MutableTileData<bool> land, double minArea = 0) {
		if (tiling.GetTile(Rfloat2.Zero) is not {} start) return;
		start.Data(land) = true;
		
		var landDistance = 1;
		// The area is recomputed each pass while land spreads to the next hop distance, until it
		// reaches minArea.
		while (CalcLandmassArea(start, tile => tile.Data(land)) < minArea) {
			foreach (var tile in start.GetNeighbors(landDistance++)) {
				tile.Data(land) = true;
			}
		}
	}
	
	public static void RemoveLakes(Tiling tiling, MutableTileData<bool> land, out TileSet removed) {
		var openQueue = new TileQueue(tiling);
		var notOpen = new TileSet(tiling);
		foreach (var tile in tiling.Tiles) {
			if (tile.Data(land)) continue;
			if (tile.HopsToBounds == 0) openQueue.Enqueue(tile);
			else notOpen.Add(tile);
		}
		// Without bounds ocean nothing floods, and every water tile becomes land below.
		if (tiling.Count > 0 && openQueue.Count == 0)
			Logger.LogError("landmass doesn't contain any ocean at bounds!");

		while (openQueue.Count > 0) {
			var tile = openQueue.Dequeue();
			foreach (var neighbor in tile.GetNeighbors()) {
				if (!notOpen.Contains(neighbor)) continue;
				notOpen.Remove(neighbor);
				openQueue.Enqueue(neighbor);
			}
		}

		// Water the flood never reached is enclosed; it becomes land and is reported as removed.
		removed = notOpen;
		foreach (var tile in removed.ConsistentOrdering()) {
			tile.Data(land) = true;
		}
	}

	public static void CullSmallIslandsInRegion(Tiling tiling, MutableTileData<int> landmassIds,
		Predicate<Tile> isInRegion, double minArea) {

		var seenLandmassIds = new HashSet<int>();
		var landmassIdsToRemove = new HashSet<int>();

		foreach (var tile in tiling.Tiles) {
			var landmassId = tile.Data(landmassIds);
			if (!isInRegion(tile) || landmassId == -1) continue;
			// Each id is measured once, from its first in-region tile, but culling clears it
			// everywhere.
			if (!seenLandmassIds.Add(landmassId)) continue;
			if (CalcLandmassArea(tile, t => t.Data(landmassIds) == landmassId) >= minArea) continue;
			landmassIdsToRemove.Add(landmassId);
		}
		
		foreach (var tile in tiling.Tiles) {
			if (!landmassIdsToRemove.Contains(tile.Data(landmassIds))) continue;
			tile.Data(landmassIds) = -1;
		}
	}
} 
}
