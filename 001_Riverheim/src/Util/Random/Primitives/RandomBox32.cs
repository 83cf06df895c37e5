using System;
using System.Runtime.CompilerServices;

namespace Riverheim.Util.Random.Primitives
{
    public readonly struct RandomBox32
    {
        private const uint UNIT_EXPONENT = 0x3F800000;
        private const int NON_FRACT_BIT_COUNT = 9;

        private readonly uint state;

        private static float Utof(uint u) => BitConverter.Int32BitsToSingle((int)u);

        public RandomBox32(uint state) { this.state = state; }

        public uint Bytes { get => state; }
        public double Value { get => AsFloat01(); }

        /// <summary>Converts the internal state as float in range [0,1)</summary>
        private float AsFloat01() => Utof(UNIT_EXPONENT | (state >> NON_FRACT_BIT_COUNT)) - 1f;

        /// <summary>Give random value in range [0,max)</summary>
        public double Range(double max) => AsFloat01() * max;

        /// <summary>Give random value in range [min,max)</summary>
        public double Range(double min, double max) => min + (AsFloat01() * (max - min));

        /// <summary>Give random value in range [range.min,range.max)</summary>
        public double Range(Rmath.Range range) => Range(range.min, range.max);

        /// <summary>Maps the internal 32bit state in range [0, max) to avoid modulo bias. Which is better than just doing state % max.
        /// <see href="https://lemire.me/blog/2016/06/27/a-fast-alternative-to-the-modulo-reduction/">Source, an in depth explanation</see>
        /// </summary>
        private int AsInt(int offset, uint range) => offset + (int)(((ulong)state * range) >> 32);

        /// <summary>Give random value in range [0,max)</summary>
        public int Range(int max) => AsInt(0, (uint)max);

        /// <summary>Give random value in range [min,max)</summary>
        public int Range(int min, int max) => AsInt(min, (uint)(max - min));
    }
}
