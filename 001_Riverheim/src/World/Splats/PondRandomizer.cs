/*
 * Builds a pond at a given position from two per-id draws, height and radius, each taken from its
 * configured range.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.World.Splats
{
    public class PondRandomizer
    {
        private readonly Config config;

        private readonly RandomIndexer height;
        private readonly RandomIndexer radius;

        public PondRandomizer(RandomDirectory random, Config config)
        {
            this.config = config;

            height = random.Indexer(nameof(Height));
            radius = random.Indexer("Radius");
        }

        /// <summary>
        /// Unlike a crag, pond height comes from config.height alone and is not offset by the
        /// terrain height at the position.
        /// </summary>
        public Pond Generate(int id, Rfloat2 pos)
        {
            return new Pond
            {
                pos = pos,
                height = height.Single(id).Range(config.height),
                radius = radius.Single(id).Range(config.radius)
            };
        }

        [Serializable]
        public struct Config
        {
            public Rmath.Range height;
            public Rmath.Range radius;
        }
    }
}
