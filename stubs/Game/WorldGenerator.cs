// Stand-in for the game's world generator: a plain terrain from the world's seed (rolling hills in rings of
// biomes around the centre, ocean where the land dips), answering height, biome and forest queries.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public partial class WorldGenerator
{
    public const float worldSize = 10000f;
    public const float waterLevel = 30f;

    public static WorldGenerator instance;
    public World m_world;
    readonly float m_offsetX, m_offsetY;

    public WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetY = random.Next(-10000, 10000);
        instance = this;
    }

    /// <summary>Makes the generator of this world and prepares it, as the game does on entering a world.</summary>
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
        instance.Pregenerate();
    }

    /// <summary>Prepares the terrain (the plain generator needs nothing ahead of the queries).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pregenerate()
    {
    }

    /// <summary>Land between 0 and 1 (below about 0.25 is sea), falling off past the world's edge.</summary>
    float BaseHeight(float wx, float wy)
    {
        float x = wx + m_offsetX, y = wy + m_offsetY;
        float h = 0.45f + 0.35f * MathF.Sin(x * 0.0017f) * MathF.Cos(y * 0.0013f) + 0.15f * MathF.Sin((x + y) * 0.0061f);
        float edge = MathF.Sqrt(wx * wx + wy * wy) / worldSize;
        return edge > 1f ? h - (edge - 1f) * 10f : h;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = BaseHeight(wx, wy);
        if (h < oceanLevel + 0.23f) return Heightmap.Biome.Ocean;
        float dist = MathF.Sqrt(wx * wx + wy * wy);
        if (wy > 8000f) return Heightmap.Biome.DeepNorth;
        if (wy < -8000f) return Heightmap.Biome.AshLands;
        if (h > 0.85f) return Heightmap.Biome.Mountain;
        if (dist < 2000f) return Heightmap.Biome.Meadows;
        if (dist < 4000f) return h < 0.35f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (dist < 6000f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask)
    {
        mask = Color.black;
        float h = BaseHeight(wx, wy);
        float scale = biome == Heightmap.Biome.Mountain ? 120f : biome == Heightmap.Biome.Swamp ? 10f : 40f;
        return waterLevel + (h - 0.25f) * scale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out Color _);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAshlandsHeight(float wx, float wy, out Color mask, bool cheap = false) =>
        GetBiomeHeight(Heightmap.Biome.AshLands, wx, wy, out mask);

    /// <summary>How thick the forest grows here, from 0 (open) to about 2.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetForestFactor(Vector3 pos) => 1f + MathF.Sin(pos.x * 0.011f) * MathF.Cos(pos.z * 0.009f);
}
