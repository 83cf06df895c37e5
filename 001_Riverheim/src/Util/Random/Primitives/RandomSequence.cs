/*
 * Produces a repeatable stream by hashing a counter that advances by a fixed odd step before each
 * draw, so the first draw hashes HOP and not 0.
 */
using System;
using System.Runtime.CompilerServices;
using Riverheim.Util.Random;

namespace Riverheim.Util.Random.Primitives
{
    public class RandomSequence
    {
        private readonly uint seed;
        private ulong state;

        public RandomSequence(uint seed)
        {
            this.seed = seed;
            this.state = 0;
        }

        private const ulong HOP = 0x5851_F42D_4C95_7F2D;

        /// <summary>
        /// Single and Double share one counter, so interleaving them changes every later value.
        /// </summary>
        public RandomBox32 Single => new RandomBox32((uint)HashTools.IntHash64(seed, state += HOP));

        public RandomBox64 Double => new RandomBox64(HashTools.IntHash64(seed, state += HOP));
    }
}
