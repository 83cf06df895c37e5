/*
 * Cuts at most one channel for each pair of neighbouring land partitions. It first gathers the
 * land tiles that touch another partition into one fault line per partition pair. Along each line
 * it finds the ocean tiles next to coastal tiles and splits them into a group near the first such
 * tile and the rest. It then paths from a random pick in that group to a random pick in the rest.
 * A fault line with no ocean on either side, or with no route, gives no channel.
 */
using System.Collections.Generic;

namespace Riverheim.World.Rivers {
	using Riverheim.Util;
	using Riverheim.Util.Mathematics;
	using Riverheim.Util.Random;
	using Riverheim.Util.Random.Primitives;
	using Riverheim.Util.Tilings;
	using Riverheim.Util.Tilings.Containers;
	using Riverheim.Pipeline;

	// A strait cut along a fault line between two partitions, from ocean to ocean.
	public struct Channel {
		public TileList path;
		public double width;
	}

	[Producer(OUTPUT)]
	[Fork("Region")]
	public class ChannelStage : IGeneratorStage<Channel[]> {
		public const string OUTPUT = "Rivers/Channels";

		[LaneConfig]
		public Config config;

		[Random(OUTPUT)]
		public RandomDirectory random;

		[Resource("Regions/Tiling")]
		public Tiling tiling;

		[Resource("Flags/Base")]
		public TileData<TileFlags> flags;

		[Resource("Landmasses/MergedPartitions")]
		public TileData<int> partitions;

		public Channel[] Compute() {
			var result = new List<Channel>();

			// A zero or negative width turns channels off for the region, and the stage returns
			// before any random draw.
			if (config.width <= 0) {
				return result.ToArray();
			}

			var selectionRandom = random.Indexer("Selection");
			var faultLines = GetFaultLines();

			foreach (var faultLine in faultLines) {
				if (MakeChannel(faultLine, selectionRandom, out var channel)) {
					result.Add(channel);
				}
			}

			return result.ToArray();
		}

		private List<TileSet> GetFaultLines() {
			// The keys are sorted partition pairs, so both sides of one border share a set:
			// partitions 5 and 2 give key (2,5) from either side.
			var faultLines = new Dictionary<Rint2, TileSet>();

			foreach (var tile in tiling.Tiles) {
				if (tile.Data(flags).IsOcean) {
					continue;
				}

				var partition = partitions[tile];
				foreach (var neighbor in tile.GetNeighbors()) {
					if (neighbor.Data(flags).IsOcean) {
						continue;
					}

					var otherPartition = partitions[neighbor];

					if (partition != otherPartition) {
						var key = partition > otherPartition ? 
							new Rint2(otherPartition, partition) : 
							new Rint2(partition, otherPartition);
						if (!faultLines.ContainsKey(key)) {
							faultLines[key] = new TileSet(tiling);
						}
						// Each tile adds only itself, but the neighbour is visited in turn too, so
						// the set holds the border tiles of both partitions. A tile that touches
						// two other partitions joins two fault lines.
						faultLines[key].Add(tile);
					}
				}
			}

			return new List<TileSet>(faultLines.Values);
		}

		private bool MakeChannel(TileSet faultLine, RandomIndexer selectionRandom, out Channel channel) {
			var (fromTiles, toTiles) = GetOceanCoastalTiles(faultLine);
			// A channel needs ocean at both ends, so an empty group on either side skips this
			// fault line.
			if (fromTiles.Count == 0 || toTiles.Count == 0) {
				channel = default;
				return false;
			}

			var from = Select(fromTiles, selectionRandom);
			var to = Select(toTiles, selectionRandom);

			// The predicate keeps the route on fault-line tiles, plus the target ocean tile, so
			// the channel follows the partition border.
			var path = TilingUtility.FindPathToTile(from, to, tile => faultLine.Contains(tile) || tile == to);
			if (path == null) {
				channel = default;
				return false;
			}

			channel = new Channel() {
				path = path,
				width = config.width,
			};
			return true;
		}

		private Tile Select(TileSet tiles, RandomIndexer selectionRandom) {
			// Each tile is keyed by a random value seeded from its id, and the min-heap pops the
			// smallest. The pick therefore does not depend on set order and repeats for the same
			// random directory.
			var heap = new TileHeap(tiling, HeapType.Min);
			foreach (var tile in tiles.Unordered()) {
				heap.AddOrUpdate(tile, selectionRandom.Single(tile.Id).Value);
			}
			return heap.Pop();
		}

		private (TileSet, TileSet) GetOceanCoastalTiles(TileSet faultLine) {
			// A list, so an ocean tile that touches several coastal tiles may appear more than
			// once.
			var oceanTiles = new TileList(tiling);
			foreach (var tile in faultLine.Unordered()) {
				if (tile.Data(flags).IsCoast) {
					foreach (var neighbor in tile.GetNeighbors()) {
						if (neighbor.Data(flags).IsOcean) {
							oceanTiles.Add(neighbor);
						}
					}
				}
			}

			var fromTiles = new TileSet(tiling);
			var toTiles = new TileSet(tiling);

			if (oceanTiles.Count == 0) {
				return (fromTiles, toTiles);
			}

			// The first ocean tile and the ocean tiles that GetNeighbors(3, ...) returns for it
			// form the source group. If every coastal ocean tile falls inside it, toTiles stays
			// empty and no channel is made.
			var sourceGroup = TileSet.Of(oceanTiles[0]);
			foreach (var neighbor in oceanTiles[0].GetNeighbors(3, neighbor => neighbor.Data(flags).IsOcean)) {
				sourceGroup.Add(neighbor);
			}

			foreach (var tile in oceanTiles) {
				(sourceGroup.Contains(tile) ? fromTiles : toTiles).Add(tile);
			}

			return (fromTiles, toTiles);
		}

		[System.Serializable]
		public record Config {
			public double width;
		}
	}
}
