/*
 * Holds the shape values stored at one river vertex. Lerp blends each field linearly without
 * clamping t, so a t outside 0 to 1 extrapolates.
 */
using Riverheim.Util;

namespace Riverheim.World.Rivers
{
    public struct RiverVertexData
    {
        public InertFloat width;
        public InertFloat depth;
        public InertFloat steepness;
        public InertFloat blending;

        /// <summary>
        /// Used as the data polyline's interpolator. For example, t of 0.25 between widths 2 and 6
        /// gives 3.
        /// </summary>
        public static RiverVertexData Lerp(double t, RiverVertexData lhs, RiverVertexData rhs)
        {
            return new RiverVertexData()
            {
                blending = Rmath.UnclampedLerp(t, lhs.blending, rhs.blending),
                width = Rmath.UnclampedLerp(t, lhs.width, rhs.width),
                depth = Rmath.UnclampedLerp(t, lhs.depth, rhs.depth),
                steepness = Rmath.UnclampedLerp(t, lhs.steepness, rhs.steepness),
            };
        }
    }
}
