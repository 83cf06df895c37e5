// Stand-in for what a server's world holds: the scene's prefabs by name hash (each a GameObject carrying the
// component that makes it what it is), the zones that a server fills with trees, rocks, plants and creatures
// around each player as they come near, and the pieces a player builds. Each is a networked object (a ZDO).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    static readonly (string name, Type[] kinds)[] s_prefabs =
    {
        ("Player", new[] { typeof(Player) }), ("Player_tombstone", new[] { typeof(TombStone), typeof(Container) }),
        ("Wood", new[] { typeof(ItemDrop) }), ("piece_chest_wood", new[] { typeof(Container), typeof(Piece) }),
        ("wood_wall", new[] { typeof(Piece) }), ("wood_floor", new[] { typeof(Piece) }), ("Boar", new[] { typeof(Character) }),
        ("Greyling", new[] { typeof(Character) }), ("Pickable_Mushroom", new[] { typeof(Pickable) }),
        ("Beech1", new[] { typeof(TreeBase) }), ("Beech_log", new[] { typeof(TreeLog) }), ("Rock_3", new[] { typeof(MineRock) }),
        ("rock4_copper", new[] { typeof(MineRock5) }), ("Bush01", new[] { typeof(Destructible) }),
    };

    /// <summary>Registers the scene's prefabs under their names' hashes, as the scene does when it wakes.</summary>
    public void RegisterPrefabs()
    {
        foreach (var (name, kinds) in s_prefabs)
        {
            var prefab = new GameObject(name, kinds);
            prefab.SetActive(false);
            m_namedPrefabs[name.GetStableHashCode()] = prefab;
        }
    }
}

public partial class ZoneSystem
{
    public const float c_ZoneSize = 64f;
    const int c_activeArea = 2;

    // What one zone of each kind of land grows: prefab and how many.
    static readonly (string prefab, int count)[] s_zoneObjects =
    {
        ("Beech1", 6), ("Beech_log", 1), ("Rock_3", 2), ("rock4_copper", 1), ("Pickable_Mushroom", 2), ("Bush01", 3), ("Boar", 1), ("Greyling", 1),
    };

    readonly HashSet<(int, int)> m_generatedZones = new HashSet<(int, int)>();

    /// <summary>A server fills the zones around its local player and each peer that it has not filled yet.</summary>
    public void UpdateZones()
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer() || ZDOMan.instance == null || WorldGenerator.instance == null) return;
        if (Player.m_localPlayer != null) CreateZones(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in net.GetConnectedPeers()) CreateZones(peer.m_refPos);
    }

    void CreateZones(Vector3 point)
    {
        int cx = Mathf.FloorToInt(point.x / c_ZoneSize), cy = Mathf.FloorToInt(point.z / c_ZoneSize);
        for (int x = cx - c_activeArea; x <= cx + c_activeArea; x++)
            for (int y = cy - c_activeArea; y <= cy + c_activeArea; y++)
                if (m_generatedZones.Add((x, y))) SpawnZone(x, y);
    }

    /// <summary>The zone's objects, the same for the same world: none at sea, the forest thicker where it grows.</summary>
    void SpawnZone(int zx, int zy)
    {
        var random = new System.Random(WorldGenerator.instance.m_world.m_seed ^ (zx * 73856093) ^ (zy * 19349663));
        foreach (var (prefab, count) in s_zoneObjects)
            for (int i = 0; i < count; i++)
            {
                float x = (zx + (float)random.NextDouble()) * c_ZoneSize, z = (zy + (float)random.NextDouble()) * c_ZoneSize;
                if (WorldGenerator.instance.GetBiome(x, z) == Heightmap.Biome.Ocean) continue;
                if (prefab == "Beech1" && random.NextDouble() > WorldGenerator.GetForestFactor(new Vector3(x, 0f, z)) / 2f + 0.25f) continue;
                ZDOMan.instance.CreateNewZDO(new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z), prefab.GetStableHashCode());
            }
    }
}

public partial class Player
{
    /// <summary>Builds a piece of this prefab here: a networked object that names this player as its creator.</summary>
    public void PlacePiece(GameObject prefab, Vector3 position)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.Set(ZDOVars.s_creator, GetPlayerID());
    }
}
