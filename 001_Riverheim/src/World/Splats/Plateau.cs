/*
 * Plateau splat data; the plateau stage sets p1 and p2 as offsets from pos and never sets
 * maxNeighborHeight or inverted.
 */
using Riverheim.Util;

namespace Riverheim.World.Splats
{
    public record Plateau : Splat
    {
        public InertFloat2 p1, p2;
        public InertFloat radius;
        public InertFloat2 incline;

        public Direction bulgeDirection;
        public InertFloat2 bulgeMagnitude;

        public double maxNeighborHeight;
        public bool inverted;
    }
}
