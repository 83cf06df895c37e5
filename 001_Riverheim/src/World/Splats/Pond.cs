/*
 * Data for a pond feature, adding only a radius to a Splat.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Splats
{
    public record Pond : Splat
    {
        public InertFloat radius;
    }
}
