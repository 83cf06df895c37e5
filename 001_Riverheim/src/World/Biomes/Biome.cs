namespace Riverheim.World.Biomes
{
    // Values run from 0 with no gaps: renderers index arrays by (int)biome.
    public enum Biome
    {
        None,
        Ocean,
        Meadows,
        Marsh,
        Forest,
        ForestLowlands,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        Mistglade,
        Ashlands,
        Lavaplain,
        DeepNorth
    }
}
