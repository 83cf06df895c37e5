/*
 * Base record for all splats, holding their shared position and height.
 */
using Riverheim.Util;

namespace Riverheim.World.Splats
{
    public abstract record Splat
    {
        public InertFloat2 pos;
        public InertFloat height;
    }
}
