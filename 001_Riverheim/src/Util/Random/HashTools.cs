/*
 * Provides seeded 32- and 64-bit integer hashes built on the MurmurHash finalizers, plus seeded
 * Jenkins one-at-a-time hashes for strings and byte spans. Integer inputs are first folded into
 * one word. PairMix32 multiplies each int by a different constant and XORs them, and three ints
 * are handled by nesting it. PairMix64 packs two ints side by side into a ulong without loss. The
 * seed is XORed in and the word multiplied by an odd constant before the finalizer spreads the
 * bits. The generic byte hash reinterprets any unmanaged span as raw bytes, so its result follows
 * the platform's byte order.
 */
using System;
using System.Runtime.CompilerServices;

namespace Riverheim.Util.Random
{
    public static class HashTools
    {
        private const MethodImplOptions INLINE = MethodImplOptions.AggressiveInlining;
        // Murmur (Int)

        /// <summary>Quick 32-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static uint IntHash32(uint seed, uint x) { return Murmur32Mix(seed, x); }

        /// <summary>Quick 32-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static uint IntHash32(uint seed, int x, int y) { return Murmur32Mix(seed, PairMix32(x, y)); }

        /// <summary>Quick 32-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static uint IntHash32(uint seed, int x, int y, int z) { return Murmur32Mix(seed, PairMix32(x, (int)PairMix32(y, z))); }

        /// <summary>Quick 32-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static uint IntHash32(uint seed, Rint2 pos) { return IntHash32(seed, pos.x, pos.y); }

        /// <summary>Quick 64-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static ulong IntHash64(uint seed, ulong x) { return Murmur64Mix(seed, x); }

        /// <summary>Quick 64-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static ulong IntHash64(uint seed, int x, int y) { return Murmur64Mix(seed, PairMix64(x, y)); }

        /// <summary>Quick 64-bit hash</summary>
        /// <see href="https://en.wikipedia.org/wiki/MurmurHash">MurmurHash on wikipedia</see>
        public static ulong IntHash64(uint seed, Rint2 pos) { return IntHash64(seed, pos.x, pos.y); }

        // Murmur (Implementation)
        // See https://en.wikipedia.org/wiki/MurmurHash
        [MethodImpl(INLINE)]
        private static uint Murmur32Mix(uint seed, uint x)
        {
            // XOR with the seed, the odd multiply and every finalizer step are bijections on uint,
            // so for a fixed seed two different x never produce the same hash.
            x ^= seed;
            x *= 0x9e37_79b9;
            return Murmur32Mix(x);
        }

        [MethodImpl(INLINE)]
        private static uint Murmur32Mix(uint x)
        {
            // MurmurHash3 fmix32 finalizer: alternating xor-shifts and odd multiplies make each
            // input bit affect every output bit.
            x ^= x >> 16;
            x *= 0x85eb_ca6b;
            x ^= x >> 13;
            x *= 0xc2b2_ae35;
            x ^= x >> 16;
            return x;
        }

        [MethodImpl(INLINE)]
        private static ulong Murmur64Mix(uint seed, ulong x)
        {
            // Only the low 32 bits of x are touched by the uint seed; the odd multiply and
            // finalizer then spread it across all 64 bits, and the mapping stays one-to-one in x
            // for a fixed seed.
            x ^= seed;
            x *= 0x9e37_79b9_7f4a_7c15;
            return Murmur64Mix(x);
        }

        [MethodImpl(INLINE)]
        private static ulong Murmur64Mix(ulong x)
        {
            // MurmurHash3 fmix64 finalizer, the 64-bit counterpart of the 32-bit mix above.
            x ^= x >> 33;
            x *= 0xff51afd7ed558ccd;
            x ^= x >> 33;
            x *= 0xc4ceb9fe1a85ec53;
            x ^= x >> 33;
            return x;
        }

        [MethodImpl(INLINE)]
        private static uint PairMix32(int x, int y)
        {
            // Folds 64 bits of input into 32, so distinct (x, y) pairs can share a value; the 2D
            // and 3D 32-bit hashes inherit this, unlike the lossless 64-bit pairing.
            return (uint)((x * -1640531527) ^ (y * 1852272827));
        }

        [MethodImpl(INLINE)]
        private static ulong PairMix64(int x, int y)
        {
            // x goes in the low half, cast through uint so a negative x does not sign-extend over
            // y, and y in the high half; e.g. (1, 2) becomes 0x0000_0002_0000_0001.
            return (uint)x | ((ulong)y << 32);
        }

        // OAAT (String)

        /// 32 bit hash function.
        /// <see href="https://en.wikipedia.org/wiki/Jenkins_hash_function">Jenkins_hash_function at Wikipedia</see>
        public static uint StringHash32(string s) => JenkinsOAATHash(0u, s);

        /// 32 bit hash function.
        /// <see href="https://en.wikipedia.org/wiki/Jenkins_hash_function">Jenkins_hash_function at Wikipedia</see>
        public static uint StringHash32(uint seed, string s) => JenkinsOAATHash(seed, s);

        /// 32 bit hash function.
        /// <see href="https://en.wikipedia.org/wiki/Jenkins_hash_function">Jenkins_hash_function at Wikipedia</see>
        public static uint ByteHash32(uint seed, ReadOnlySpan<byte> data) => JenkinsOAATHash(seed, data);

        /// 32 bit hash function.
        /// <see href="https://en.wikipedia.org/wiki/Jenkins_hash_function">Jenkins_hash_function at Wikipedia</see>
        public static uint ByteHash32<T>(uint seed, ReadOnlySpan<T> data) where T: unmanaged
            => ByteHash32(seed, System.Runtime.InteropServices.MemoryMarshal.AsBytes(data));

        // OAAT (Implementation)
        [MethodImpl(INLINE)]
        private static uint JenkinsOAATHash(uint seed, string s)
        {
            // Mixes one UTF-16 char per step rather than one byte, so this and the byte-span
            // overload give different hashes for the same text; empty input skips the loop and
            // only the final mix runs on the seed.
            var hash = seed;
            foreach (var b in s)
            {
                hash += b;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            // Final avalanche so that the last characters added also reach the high bits.
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        [MethodImpl(INLINE)]
        private static uint JenkinsOAATHash(uint seed, ReadOnlySpan<byte> data)
        {
            // Same mixing as the string overload, one byte per step.
            var hash = seed;
            foreach (var b in data)
            {
                hash += b;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }
    }
}
