/*
 * Flattens the plateau and river-source splat arrays of every region into one array, plateau
 * splats first, each group keeping its region order.
 */
using System.Linq;
using System.Collections.Generic;

namespace Riverheim.World.Splats {
	using Riverheim.Util.Tilings;
	using Riverheim.Pipeline;

	[Producer(OUTPUT)]
	public class SplatJoinStage : IGeneratorStage<Splat[]> {
		public const string OUTPUT = "Splats";

        [Resource("Splats/Plateaus")]
        public Splat[][] regionalPlateauSplats;

		[Resource("Splats/RiverSources")]
		public Splat[][] regionalRiverSourceSplats;

		public Splat[] Compute() {
			var result = new List<Splat>();

			result.AddRange(regionalPlateauSplats.SelectMany(splats => splats));
		    // Appending after the plateaus puts every river-source splat behind all plateau
		    // splats.
		    result.AddRange(regionalRiverSourceSplats.SelectMany(splats => splats));

			return result.ToArray();
		}
	}
}
