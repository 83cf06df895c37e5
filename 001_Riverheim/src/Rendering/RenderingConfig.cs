using System;
using Riverheim.Pipeline;

namespace Riverheim.Rendering
{
    /// <summary>
    /// The configs of the rendering stages: the height map and the world renderer.
    /// </summary>
    [Serializable]
    [CompositeConfig]
    public record RenderingConfig
    {
        public HeightMapBuilder.Config heightmap;
        public WorldRenderer.Config renderer = null!;
    }
}
