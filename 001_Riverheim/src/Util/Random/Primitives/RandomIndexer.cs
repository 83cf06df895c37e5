/*
 * Gives stateless random boxes addressed by an index or a 2D coordinate, so the same seed and
 * index always return the same value whatever the call order.
 */
using Riverheim.Util.Random;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Riverheim.Util.Random.Primitives
{
    public class RandomIndexer
    {
        private readonly uint seed;

        public RandomIndexer(uint seed) { this.seed = seed; }

        private const uint HOP32 = 0x41C6_4E6D;
        private const ulong HOP64 = 0x5851_F42D_4C95_7F2D;

        /// <summary>
        /// Multiplies the index by an odd constant before hashing so consecutive indices are spread
        /// apart; the product wraps mod 2^32.
        /// </summary>
        public RandomBox32 Single(int index) => new RandomBox32(HashTools.IntHash32(seed, unchecked((uint)index * HOP32)));
        public RandomBox32 Single(int x, int y) => new RandomBox32(HashTools.IntHash32(seed, x, y));
        public RandomBox32 Single(Rint2 index) => new RandomBox32(HashTools.IntHash32(seed, index));

        /// <summary>
        /// (ulong)index sign-extends a negative index to 64 bits before the multiply.
        /// </summary>
        public RandomBox64 Double(int index) => new RandomBox64(HashTools.IntHash64(seed, (ulong)index * HOP64));
        public RandomBox64 Double(int x, int y) => new RandomBox64(HashTools.IntHash64(seed, x, y));
        public RandomBox64 Double(Rint2 index) => new RandomBox64(HashTools.IntHash64(seed, index));
    }
}
