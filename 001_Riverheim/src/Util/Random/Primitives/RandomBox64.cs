/*
 * Pairs two RandomBox32 states so one draw yields a 2D value, with each axis mapped by its own
 * 32-bit state.
 */
using System;
using System.Runtime.CompilerServices;

namespace Riverheim.Util.Random.Primitives
{
    public readonly struct RandomBox64
    {
        private readonly RandomBox32 box1;
        private readonly RandomBox32 box2;

        public RandomBox64(uint state1, uint state2)
        {
            box1 = new RandomBox32(state1);
            box2 = new RandomBox32(state2);
        }

        public RandomBox64(ulong state)
        {
            // The low 32 bits feed the x box and the high 32 bits the y box; a state below 2^32
            // leaves the y state at 0.
            box1 = new RandomBox32((uint)(state & 0xffffffff));
            box2 = new RandomBox32((uint)(state >> 32));
        }

        public Rfloat2 Value => new Rfloat2(box1.Value, box2.Value);
        public Rfloat2 Range(double max) => new Rfloat2(box1.Range(max), box2.Range(max));
        public Rfloat2 Range(double min, double max) => new Rfloat2(box1.Range(min, max), box2.Range(min, max));
        public Rfloat2 Range(Rmath.Range range) => new Rfloat2(box1.Range(range), box2.Range(range));
        /// <summary>
        /// Integer ranges use RandomBox32's multiply-shift mapping independently on each axis.
        /// </summary>
        public Rint2 Range(int max) => new Rint2(box1.Range(max), box2.Range(max));
        public Rint2 Range(int min, int max) => new Rint2(box1.Range(min, max), box2.Range(min, max));
    }
}
