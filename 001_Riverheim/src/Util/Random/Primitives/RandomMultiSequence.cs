/*
 * Keeps a separate counter per id, so each id has its own repeatable stream: the nth draw for an
 * id depends only on the seed, the id and n, not on draws made for other ids.
 */
using System.Collections.Generic;
using Riverheim.Util.Random;

namespace Riverheim.Util.Random.Primitives
{
    public class RandomMultiSequence
    {
        private readonly uint seed;
        private readonly Dictionary<int, uint> states;

        public RandomMultiSequence(uint seed)
        {
            this.seed = seed;
            this.states = new Dictionary<int, uint>();
        }

        private const uint HOP = 0x41C6_4E6D;

        private int GetAndAdvance(int id)
        {
            // A new id starts at 0; the stored counter advances by HOP and wraps mod 2^32, while
            // the value from before the advance is returned.
            if (!states.TryGetValue(id, out var state))
                state = 0;
            states[id] = state + HOP;
            return (int)state;
        }

        /// <summary>
        /// Only the low 32 bits of the 64-bit hash are kept.
        /// </summary>
        public RandomBox32 Single(int id) => new RandomBox32((uint)HashTools.IntHash64(seed, id, GetAndAdvance(id)));

        public RandomBox64 Double(int id) => new RandomBox64(HashTools.IntHash64(seed, id, GetAndAdvance(id)));
    }
}
