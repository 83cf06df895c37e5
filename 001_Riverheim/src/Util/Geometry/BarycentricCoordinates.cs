/*
 * Weights of a point relative to a triangle's three corners (u for the first, v for the second, w
 * for the third), summing to one. All three are non-negative when the point lies in the triangle.
 */
namespace Riverheim.Util.Geometry
{
    public readonly struct BarycentricCoordinates
    {
        public readonly double u, v, w;

        public BarycentricCoordinates(double v, double w)
        {
            this.u = 1 - v - w;
            this.v = v;
            this.w = w;
        }

        public double this[int i] => i == 0 ? u : i == 1 ? v : w;

        public bool IsInterior => u >= 0 && v >= 0 && w >= 0;
    }
}
