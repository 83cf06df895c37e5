/*
 * Holds one tile's outlet, its Couple of inlet tiles and a loss stored as an InertFloat made from
 * the given double, all read-only.
 */
using Riverheim.Util.Tilings;

namespace Riverheim.World.Rivers {
	using Riverheim.Util;

	public class RiverFillTile {
		public readonly Tile outlet;
		public readonly Couple<Tile> inlets;
		public readonly InertFloat loss;

		public RiverFillTile(Tile outlet, Couple<Tile> inlets, double loss) {
			this.outlet = outlet;
			this.inlets = inlets;
			this.loss = loss;
		}
	}
}
