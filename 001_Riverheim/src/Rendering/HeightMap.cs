/*
 * Holds a float grid of heights along with its range and resolution. Record equality compares the
 * grid array by reference, not by contents.
 */
namespace Riverheim.Rendering
{
    [System.Serializable]
    public record HeightMap
    {
        public Rfloat2 range;
        public Rfloat2 resolution;
        public float[,] data;
    }
}
