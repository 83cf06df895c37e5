// Stand-in for the game's networked objects: ids, objects with named values, and their manager.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;
    /// <summary>
    /// Only long values are kept here; the game's objects also hold ints, floats, strings, vectors
    /// and other kinds, and track revisions.
    /// </summary>
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    Vector3 m_position;
    int m_prefab;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
    }
}

public static partial class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>Keeps the objects; a client sends the ones it made to the server.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly long m_sessionID;
    uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public int NrOfObjects() => m_objectsByID.Count;

    /// <summary>Sends this session's own objects to the other end.</summary>
    public void SendZDOs(ZRpc rpc)
    {
        // Every object this session made is sent on each call; the game sends only the objects
        // that changed since the other end last got them.
        ZPackage pkg = new ZPackage();
        int n = 0;
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.m_uid.UserID == m_sessionID) n++;
        pkg.Write(n);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.m_uid.UserID != m_sessionID) continue;
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
        }
        rpc.Invoke("ZDOData", pkg);
    }

    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            // A received object always overwrites the local copy; the game keeps its own copy when
            // that one has the newer revision.
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) m_objectsByID[id] = zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(pkg);
        }
    }

    /// <summary>Forgets the objects a departed session made.</summary>
    public void RemovePeer(long uid)
    {
        foreach (ZDOID id in new List<ZDOID>(m_objectsByID.Keys)) if (id.UserID == uid) m_objectsByID.Remove(id);
    }
}
