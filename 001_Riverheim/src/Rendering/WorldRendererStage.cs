/*
 * Pipeline stage that builds the WorldRenderer from the shared "Rendering" random directory, the
 * configs, the world state and the HeightMap produced by HeightMapBuilder. The pipeline fills the
 * fields before Compute runs.
 */
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.World;

namespace Riverheim.Rendering
{
    [Pipeline.Producer(OUTPUT)]
    public class WorldRendererStage : Pipeline.IGeneratorStage<WorldRenderer>
    {
        public const string OUTPUT = "Rendering/WorldRenderer";
        public const string RANDOM_KEY = nameof(Rendering);

        [Pipeline.Random(RANDOM_KEY)]
        public RandomDirectory random = default!;


        [Pipeline.Config]
        public CommonConfig commonConfig = default!;

        [Pipeline.Config]
        public WorldRenderer.Config config = default!;


        [Pipeline.Resource("WorldState")]
        // ReSharper disable once NotAccessedField.Global
        public WorldState worldState = default!;

        /// <summary>
        /// Depending on HeightMapBuilder.OUTPUT makes this stage consume the grid HeightMapBuilder
        /// produces.
        /// </summary>
        [Pipeline.Resource(HeightMapBuilder.OUTPUT)]
        // ReSharper disable once NotAccessedField.Global
        public HeightMap heightMap = default!;

     
        public WorldRenderer Compute() =>
            new(random, commonConfig, config, worldState, heightMap);
    }
}
