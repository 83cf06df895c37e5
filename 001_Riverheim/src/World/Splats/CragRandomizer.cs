/*
 * Builds a crag from per-id random draws: a height offset above the given base, a radius, and a
 * terrace proportional to that offset. Each property reads its own indexer with the same id, so a
 * given id always yields the same crag.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.World.Splats
{
    public class CragRandomizer
    {
        private readonly Config config;

        private readonly RandomIndexer height;
        private readonly RandomIndexer radius;
        private readonly RandomIndexer terrace;

        public CragRandomizer(RandomDirectory random, Config config)
        {
            this.config = config;

            height = random.Indexer(nameof(Height));
            radius = random.Indexer("Radius");
            terrace = random.Indexer("Terrace");
        }

        public Crag Generate(int id, Rfloat2 pos, double baseHeight)
        {
            // The extra height is kept apart because terrace scales with it: extraHeight 10 with a
            // terrace factor of 0.4 gives terrace 4.
            double extraHeight = height.Single(id).Range(config.height);
            return new Crag
            {
                pos = pos,
                height = baseHeight + extraHeight,
                radius = radius.Single(id).Range(config.radius),
                terrace = extraHeight * terrace.Single(id).Range(config.terrace),
                cliffiness = 0d
            };
        }

        [Serializable]
        public struct Config
        {
            public Rmath.Range height;
            public Rmath.Range radius;
            public Rmath.Range terrace;
        }
    }
}
