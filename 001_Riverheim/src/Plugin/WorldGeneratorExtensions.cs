/*
 * Keeps the renderer built during pregeneration attached to its WorldGenerator, weakly keyed so it
 * goes away with the generator; a later SetRenderer replaces the earlier one.
 */
using System.Runtime.CompilerServices;
using Riverheim.Plugin.Rendering;

namespace Riverheim.Plugin;

public static class WorldGeneratorExtensions
{
    private static readonly ConditionalWeakTable<WorldGenerator, ValheimWorldRenderer> Renderers = [];

    public static void SetRenderer(this WorldGenerator worldGenerator, ValheimWorldRenderer renderer)
    {
        Renderers.AddOrUpdate(worldGenerator, renderer);
    }

    public static ValheimWorldRenderer? GetRenderer(this WorldGenerator worldGenerator)
    {
        // A null generator yields null, which the query prefixes treat as no renderer.
        if (worldGenerator == null!)
        {
            return null;
        }

        Renderers.TryGetValue(worldGenerator, out ValheimWorldRenderer? renderer);
        return renderer;
    }
}
