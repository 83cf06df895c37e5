/*
 * Data for a crag feature, adding a radius, a terrace value and a cliffiness value to a Splat.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Splats
{
    public record Crag : Splat
    {
        public InertFloat radius;
        public InertFloat terrace;
        public InertFloat cliffiness;
    }
}
