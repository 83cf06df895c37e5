/*
 * Merges the partitions grown from distance-field local maxima into larger landmass regions,
 * greedily and smallest first. ComputePartitionInfos turns per-tile partition ids into
 * per-partition tile and border sets. Compute then pops the smallest pending partition, scores
 * each pending neighbor with AffinityScore, and if the best score reaches config.mergeThreshold,
 * folds it into that neighbor with DoMerge. Each merge removes the absorbed id from the shared
 * dictionary and rewrites its neighbors' border keys. Surviving partitions keep their original
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using TileData = Riverheim.Util.Tilings.TileData<int>;

namespace Riverheim.World.Landmass {
[Producer(OUTPUT), Fork("Region")]
public class LandmassPartitionMerger : IGeneratorStage<TileData> {
	public const string OUTPUT = "Landmasses/MergedPartitions";
	private const int OCEAN = -1;

	[LaneConfig] public Config config;

	[Resource("Regions/Tiling")] public Tiling tiling;
	[Resource("Landmasses/Distances/LocalMaxima")] public TileList localMaxima;
	[Resource("Landmasses/Partitions")] public TileData partitions;
	[Resource("CoastalProximity")] public TileData<InertFloat> coastalProximity;

	public TileData Compute() {
		var partitionInfos = ComputePartitionInfos();

		// Priority is tile count, so the smallest pending partition is popped first.
		var heap = new IntHeap(HeapType.Min);
		foreach (var partitionId in partitionInfos.Keys) {
			heap.AddOrUpdate(partitionId, partitionInfos[partitionId].MergePriority);
		}

		while (heap.Count > 0) {
			var fromId = heap.Pop();
			var intoId = OCEAN;
			var bestScore = double.MinValue;

			foreach (var neighborId in partitionInfos[fromId].border.Keys) {
				// OCEAN is never added to the heap, so it fails this check too, as does any
				// partition already popped and left unmerged.
				if (!heap.Contains(neighborId)) continue; // ignore elements we have already merged
				var score = AffinityScore(fromId, neighborId, partitionInfos);

				if (score > bestScore) {
					bestScore = score;
					intoId = neighborId;
				}
			}

			// A rejected partition stays in partitionInfos as final unless a later merge beside it
			// puts it back in the heap.
			if (bestScore < config.mergeThreshold) continue;
			DoMerge(fromId, intoId, partitionInfos);

			heap.Remove(fromId);
			heap.AddOrUpdate(intoId, partitionInfos[intoId].MergePriority);
			// Re-adding the grown partition's neighbors, including earlier rejects, lets them be
			// rescored against its new size and borders.
			foreach (var neighborId in partitionInfos[intoId].border.Keys) {
				if (neighborId == OCEAN) continue;
				heap.AddOrUpdate(neighborId, partitionInfos[neighborId].MergePriority);
			}
		}

		var mergedPartitions = tiling.CreateData(OCEAN);
		foreach (var id in partitionInfos.Keys) {
			foreach (var tile in partitionInfos[id].tiles.Unordered()) {
				mergedPartitions[tile] = id;
			}
		}
		return mergedPartitions;
	}

	/// <summary>
	/// Ids are localMaxima indices, so every non-OCEAN value in partitions must lie in 0..Count-1.
	/// </summary>
	private Dictionary<int, PartitionInfo> ComputePartitionInfos() {
		var infos = new Dictionary<int, PartitionInfo>();
		foreach (var partitionId in Enumerable.Range(0, localMaxima.Count)) {
			infos.Add(partitionId, new PartitionInfo {
				origin = localMaxima[partitionId],
				tiles = new TileSet(tiling),
				border = new Dictionary<int, TileSet>()
			});
		}
		foreach (var tile in tiling.Tiles) {
			var partitionId = partitions[tile];
			if (partitionId == OCEAN) continue;
			var info = infos[partitionId];
			info.tiles.Add(tile);
			// border[n] holds this partition's own tiles touching n or OCEAN; a tile touching two
			// others sits in both sets, and each side records its own tiles.
			foreach (var neighbor in tile.GetNeighbors()) {
				var neighborPartitionId = partitions[neighbor];
				if (neighborPartitionId == partitionId) continue;
				if (!info.border.ContainsKey(neighborPartitionId)) {
					info.border[neighborPartitionId] = new TileSet(tiling);
				}
				info.border[neighborPartitionId].Add(tile);
			}
		}
		return infos;
	}

	private double AffinityScore(int fromId, int intoId, Dictionary<int, PartitionInfo> partitionInfos) {
		var from = partitionInfos[fromId];
		var into = partitionInfos[intoId];
		// Spacing times the square root of the geometric mean of the tile counts: 16 and 81 tiles
		// give sqrt(4·9) = 6 spacings.
		var partitionSizeGeometricMean = tiling.Spacing * Rmath.Sqrt(Rmath.Sqrt(from.tiles.Count) * Rmath.Sqrt(into.tiles.Count));

		var score = 0.0;
		// The larger share wins, so a small partition wrapped by a big one scores high.
		score += config.neighborAffinity * Rmath.Max(from.NeighborAffinity(intoId), into.NeighborAffinity(fromId));
		// The full coastAffinity applies when either partition has no ocean border.
		score += config.coastAffinity * (1 - Rmath.Min(from.NeighborAffinity(OCEAN), into.NeighborAffinity(OCEAN)));
		score += Rmath.Remap(partitionSizeGeometricMean, config.sizeAffinity);
		score += Rmath.Remap(tiling.Spacing * from.border[intoId].Count, config.borderLengthAffinity);
		return score;
	}

	private void DoMerge(int fromId, int intoId, Dictionary<int, PartitionInfo> partitionInfos) {
		var from = partitionInfos[fromId];
		var into = partitionInfos[intoId];
		
		foreach (var neighborId in from.border.Keys) {
			if (neighborId == intoId) continue;
			if (!into.border.ContainsKey(neighborId)) {
				into.border[neighborId] = new TileSet(tiling);
			}

			foreach (var tile in from.border[neighborId].Unordered()) {
				into.border[neighborId].Add(tile);
			}

			if (neighborId != OCEAN) {
				var neighbor = partitionInfos[neighborId];
				if (!neighbor.border.ContainsKey(intoId)) {
					neighbor.border[intoId] = new TileSet(tiling);
				}
				// This key exists because borders are recorded on both sides; the tiles move under
				// intoId so no border names a removed id.
				foreach (var tile in neighbor.border[fromId].Unordered()) {
					neighbor.border[intoId].Add(tile);
				}
				neighbor.border.Remove(fromId);
			}
		}

		into.border.Remove(fromId);
		foreach (var tile in from.tiles.Unordered()) {
			into.tiles.Add(tile);
		}
		var fromOriginProximity = (double) from.origin.Data(coastalProximity);
		var intoOriginProximity = (double) into.origin.Data(coastalProximity);
		if (fromOriginProximity > intoOriginProximity) {
			into.origin = from.origin;
			// PartitionInfo is a struct, so the new origin must be written back; tiles and border
			// are shared references.
			partitionInfos[intoId] = into;
		}

		partitionInfos.Remove(fromId);
	}

	private struct PartitionInfo {
		public Tile origin;
		public TileSet tiles;
		public Dictionary<int, TileSet> border;
		
		public double MergePriority => tiles.Count;

		public double NeighborAffinity(int neighborId) {
			// if there is no border with the given neighbor, then the result is 0.
			var borderSizeToNeighbor = border.TryGetValue(neighborId, out var tileSet) ? tileSet.Count : 0;
			var totalBorderSize = border.Sum(pair => pair.Value.Count);
			// Fraction of border tiles facing the given neighbor, from 0 to 1.
			return borderSizeToNeighbor / (double) totalBorderSize;
		}
	}

	[Serializable]
	public struct Config {
		public double mergeThreshold;
		public double coastAffinity;
		public double neighborAffinity;
		public Rmath.RemapConfig sizeAffinity;
		public Rmath.RemapConfig borderLengthAffinity;
	}
}
}
