namespace Riverheim.Rendering.Biomes
{
    /// <summary>
    /// Renders one biome in two passes: RenderCoarse gives a height offset and may write meta,
    /// which BiomeRenderer later hands to RenderFine.
    /// </summary>
    public interface ISingleBiomeRenderer
    {
        double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double meta);
        BiomeRenderer.RenderResult RenderFine(Rfloat2 pos, double slope, double meta);
    }
}
