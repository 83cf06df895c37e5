/*
 * Scores river tiles for interest and spreads those scores into a per-tile map. Starting from
 * every river mouth, it walks upstream through the inlets in three full passes. The first pass
 * records, for each tile, the distance walked along each river id. The second adds weighted scores
 * for source length, nearness to other branches and branch angle. The third blurs the positive
 * scores onto nearby tiles with a Gaussian. All passes share the data field, and the lengths must
 * be complete before scoring, because proximity compares tiles on other branches.
 */
using System.Linq;
using System.Collections.Generic;

namespace Riverheim.World.Rivers {
	using Riverheim.Util;
	using Riverheim.Util.Mathematics;
	using static Riverheim.Util.Mathematics.Functions;
	using Riverheim.Util.Tilings;
	using Riverheim.Util.Tilings.Containers;
	using Riverheim.Pipeline;

	[Producer(OUTPUT)]
	[Fork("Region")]
	public class RiverCuriosityStage : IGeneratorStage<TileData<InertFloat>> {
		public const string OUTPUT = "Rivers/Curiosities";

		[Config]
        public CommonConfig commonConfig;

		[LaneConfig]
		public RiverCuriosityConfig config;

		[Resource("Regions/Tiling")]
		public Tiling tiling;

		[Resource("PrunedRivers")]
		public TileData<RiverTile> rivers;

		[Resource("RiverTileMetrics")]
		public TileData<RiverBasinTile> basins;

		/// <summary>
		/// Rebuilt on each Compute; tiles not reached from a mouth stay null, and proximity scoring
		/// skips those tiles.
		/// </summary>
		private MutableTileData<CuriosityData> data;

		public TileData<InertFloat> Compute() {
			data = tiling.CreateData<CuriosityData>();
			var result = tiling.CreateData<InertFloat>();

			var mouths = FindMouths();

			foreach (var mouth in mouths) {
				MarkLengths(mouth);
			}

			foreach (var mouth in mouths) {
				MarkScores(mouth);
			}

			foreach (var mouth in mouths) {
				SmoothScores(mouth, result);
			}

			return result;
		}

		TileList FindMouths() {
            var mouths = new TileList(tiling);

            foreach (var tile in tiling.Tiles) {
				// Tiles with no river data are null here and are left out.
				if (tile.Data(rivers) != null && tile.Data(rivers).isRiverMouth) {
                    mouths.Add(tile);
                }
            }

			return mouths;
		}

		/// <summary>
		/// Each tile copies its parent's lengths, so branches never share a dictionary, then adds
		/// the step to its own river id. Example: a mouth on river 1 gets {1:0}; an inlet 5
		/// upstream gets {1:5}; a river-2 inlet 3 further on gets {1:5, 2:3}.
		/// </summary>
		void MarkLengths(Tile tile, Dictionary<int, double> parentLengths = null, double segmentLength = 0) {
			tile.Data(data) = new CuriosityData(parentLengths);
			var lengths = tile.Data(data).lengthsById;

			var id = tile.Data(rivers).riverId;
			if (!lengths.ContainsKey(id)) {
				lengths[id] = segmentLength;
			} else {
				lengths[id] += segmentLength;
			}

			foreach (var inlet in GetInlets(tile)) {
				MarkLengths(inlet, lengths, (tile.Center - inlet.Center).Length);
			}
		}

		void MarkScores(Tile tile) {
			double score = tile.Data(data).score;

			score += config.sourceMult * ComputeSourceScore(tile);
			score += config.proximityMult * ComputeProximityScore(tile);
			score += config.angleMult * ComputeAngleScore(tile);

			tile.Data(data).score = score;

			foreach (var inlet in GetInlets(tile)) {
				MarkScores(inlet);
			}
		}

		double ComputeSourceScore(Tile tile) {
			// Only termination tiles score here, by where their total upstream distance falls
			// between sourceMinLength and sourceMaxLength.
			if (!tile.Data(rivers).IsRiverTermination()) {
				return 0;
			}

			return Rmath.InverseLerp(tile.Data(data).Length, config.sourceMinLength, config.sourceMaxLength);
		}

		double ComputeProximityScore(Tile tile) {
			var score = 0.0;

			foreach (var close in tile.Scan(config.proximityScanRange, false)) {
				if (close.Data(data) == null) {
					continue;
				}

				var euclidean = (tile.Center - close.Center).Length;
				var graph = GraphDistance(tile, close);

				var proximity = tile.Data(basins).basinId == close.Data(basins).basinId ? 1.0 : config.proximityDifferentBasinsMultiplier;
				// The graph-to-straight distance ratio is large for tiles near in space but far
				// apart along the rivers. A different basin scales it by the configured
				// multiplier.
				var ratio = Rmath.InverseLerp((graph / euclidean) * proximity, config.proximityMinRatio, config.proximityMaxRatio);

				score += ratio * Gauss(euclidean / config.proximityScanRange, 3);
			}

			// Dividing by the squared ratio of scan range to tile spacing offsets the growth of
			// the scanned tile count with area.
			var normalization = commonConfig.tileSpacing / config.proximityScanRange;
			return score * normalization * normalization;
		}

		double ComputeAngleScore(Tile tile) {
			var score = 0.0;

			var intoDirection = tile.DirectionTo(GetOutlet(tile));
			foreach (var inlet in GetInlets(tile)) {
				// The difference between the outlet direction and this inlet's direction, in
				// radians, is turned into degrees. Nicety then falls as the angle moves from
				// angleMinDegrees toward angleMaxDegrees.
				var diff = Rmath.Abs(tile.DirectionTo(inlet) - intoDirection);
				var nicety = 1 - Rmath.InverseLerp(diff * (180 / System.Math.PI), config.angleMinDegrees, config.angleMaxDegrees);

				score += nicety * tile.Data(basins).width / config.angleNormWidth;
			}

			return score;
		}

		void SmoothScores(Tile tile, MutableTileData<InertFloat> result) {
			var radius = config.smoothingRange;
			InertFloat score = tile.Data(data).score;

			if (score > 0) {
				tile.Data(result) += score;

				foreach (var neighbor in tile.Scan(radius, false)) {
					// Dividing by the radius makes SqrLength the squared distance as a fraction of
					// the smoothing range.
					var offset = (tile.Center - neighbor.Center) / radius;
					neighbor.Data(result) += score * Gauss2(offset.SqrLength, 3);
				}
			}

			foreach (var inlet in GetInlets(tile))  {
				SmoothScores(inlet, result);
			}
		}

		/// <summary>
		/// Subtracting per-id lengths cancels the shared path to the mouth. For example, {1:5, 2:3}
		/// against {1:5, 3:4} gives 0 + 3 + 4 = 7, the distance along the rivers through their
		/// junction.
		/// </summary>
		double GraphDistance(Tile from, Tile to) {
			var lengths = new Dictionary<int, double>(from.Data(data).lengthsById);
			foreach (var kvp in to.Data(data).lengthsById) {
				if (!lengths.ContainsKey(kvp.Key)) {
					lengths[kvp.Key] = -kvp.Value;
				} else {
					lengths[kvp.Key] -= kvp.Value;
				}
			}

			var sum = 0d;
			foreach (var length in lengths.Values) {
				sum += Rmath.Abs(length);
			}
			return sum;
		}

		Tile GetOutlet(Tile tile) {
			return tiling.GetTile(tile.Data(rivers).outletId);
		}

		IEnumerable<Tile> GetInlets(Tile tile) {
			return tile.Data(rivers).inletIds.Select(inletId => tiling.GetTile(inletId));
		}

		class CuriosityData {
			public readonly Dictionary<int, double> lengthsById;
			public InertFloat score;

			public CuriosityData(Dictionary<int, double> lengths) {
				// The copy stops later additions from changing the parent's dictionary.
				this.lengthsById = lengths == null ? new Dictionary<int, double>() : new Dictionary<int, double>(lengths);
				this.score = 0;
			}

			public double Length {
				// The sum over all river ids is the distance walked upstream from the mouth.
				get {
					var length = 0d;
					foreach (var child in lengthsById.Values) {
						length += child;
					}
					return length;
				}
			}
		}
	}
}
