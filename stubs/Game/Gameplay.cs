// Stand-in for the game's play: the player's profile and stats, characters and their deaths, hits, creature AI,
// world keys, day length, random events, the scene's objects (ZNetScene, ZNetView, the kinds of world object),
// the platform user ids (Splatform), and the main scene that holds them (Game.Load).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, EnemyKills, ArrowsShot, TreeChops, MineHits, DistanceWalk, DistanceSail,
    PortalsUsed, CreatureTamed, FoodEaten, Sleep, TamedPetting, DeathByFall, DeathByDrowning, DeathByTurret,
    DeathByDrawBridge, DeathByEdgeOfWorld, DeathByTree, Dummy, DummySaved,
}

/// <summary>A character's profile: its name, its id (kept in the profile file, so the same in every session) and its stats.</summary>
public partial class PlayerProfile
{
    readonly string m_playerName;
    readonly long m_playerID;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName ?? "";
        m_playerID = m_playerName.GetStableHashCode() & 0x7fffffffL;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public float GetStat(PlayerStatType stat) => m_playerStats.TryGetValue(stat, out float v) ? v : 0f;
    public void IncrementStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] = GetStat(stat) + amount;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// Host: loads the game's main scene once the network is up: the game with this profile, its world systems
    /// and its hud, each setting its instance and registering its routed calls.
    /// </summary>
    public static Game Load(PlayerProfile profile)
    {
        var go = new GameObject("_GameMain");
        instance = go.AddComponent<Game>();
        instance.m_playerProfile = profile;
        ZNetScene.instance = go.AddComponent<ZNetScene>();
        ZoneSystem.instance = go.AddComponent<ZoneSystem>();
        EnvMan.instance = go.AddComponent<EnvMan>();
        RandEventSystem.instance = go.AddComponent<RandEventSystem>();
        Localization.instance = new Localization();
        Chat.instance = new GameObject("Chat").AddComponent<Chat>();
        MessageHud.instance = new GameObject("MessageHud").AddComponent<MessageHud>();
        InventoryGui.instance = InventoryGui.Load();
        ZoneSystem.instance.Register();
        Chat.instance.Register();
        return instance;
    }

    /// <summary>A kill of this creature, counted in the local profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RegisterKill(long sender, string enemyName) => m_playerProfile?.IncrementStat(PlayerStatType.EnemyKills);
}

public partial class Character
{
    public bool m_boss;
    HitData m_lastHit;

    public bool IsBoss() => m_boss;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    /// <summary>The character has died: it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => Destroy(gameObject);
}

public partial class Player
{
    public long GetPlayerID() => this == m_localPlayer && Game.instance?.GetPlayerProfile() is PlayerProfile p ? p.GetPlayerID() : 0L;

    /// <summary>The player has died: the death counts in the profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => Game.instance?.GetPlayerProfile()?.IncrementStat(PlayerStatType.Deaths);
}

public partial class HitData
{
    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, LavaDmg,
        Incinerator, Drawbridge,
    }

    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
}

public partial class BaseAI : MonoBehaviour
{
    readonly float m_spawnTime = Time.time;

    public TimeSpan GetTimeSinceSpawned() => TimeSpan.FromSeconds(Time.time - m_spawnTime);
}

/// <summary>The world's global keys (boss kills and the like); the server holds them.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>Sets a key: on the server directly, from a client through the server.</summary>
    public void SetGlobalKey(string name)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
        else GlobalKeyAdd(name);
    }

    internal void Register() => ZRoutedRpc.instance?.Register<string>("SetGlobalKey", (sender, name) => GlobalKeyAdd(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GlobalKeyAdd(string keyStr) => m_globalKeys.Add(keyStr);
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    public int GetDay() => ZNet.instance != null ? (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec) : 0;
}

public partial class RandomEvent
{
    public string m_name = "";
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    RandomEvent m_randomEvent;
    Vector3 m_randomEventPos;

    /// <summary>Starts this event at this place, or ends the running one with null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        m_randomEventPos = pos;
    }
}

/// <summary>The scene's prefabs by name hash, and the objects standing for networked objects.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out GameObject go) && go != null ? go : null;
}

/// <summary>Joins a scene object to its networked object; this session owns the objects it made.</summary>
public partial class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_uid.UserID == ZNet.GetUID();
}

// The kinds of world object the census tells apart.
public partial class TombStone : MonoBehaviour { }
public partial class ItemDrop : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class Piece : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }

public partial class ZNet
{
    Splatform.Platform m_steamPlatform = new Splatform.Platform("Steam");
}

namespace Splatform
{
    public readonly partial struct Platform
    {
        readonly string m_name;
        public Platform(string name) { m_name = name; }
        public override string ToString() => m_name ?? "";
    }

    /// <summary>A user id on a platform, written "Platform_id".</summary>
    public readonly partial struct PlatformUserID
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID; }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default;
            int sep = text == null ? -1 : text.IndexOf('_');
            if (sep <= 0 || sep == text.Length - 1) return false;
            id = new PlatformUserID(new Platform(text.Substring(0, sep)), text.Substring(sep + 1));
            return true;
        }

        public override string ToString() => m_userID == null ? "" : m_platform + "_" + m_userID;
    }
}
