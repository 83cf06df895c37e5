// Stand-in for the game's fights: characters (creatures, bosses, other players' characters) spawned into the
// scene as networked objects of this session that ZNetScene.FindInstance finds, and a character's death by
// its last hit.
using UnityEngine;

public partial class ZNetScene
{
    /// <summary>
    /// The character of this name in the scene, or a new one beside the local player: a creature with its AI,
    /// a boss, or another player's character, joined to a new networked object that this session owns.
    /// </summary>
    public Character SpawnCharacter(string name, bool boss = false, bool player = false)
    {
        foreach (GameObject go in m_instances.Values)
            if (go != null && go.GetComponent<Character>() is Character c && c.m_name == name && c.m_boss == boss) return c;
        Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        var obj = new GameObject(name);
        obj.transform.position = pos;
        Character character = player ? obj.AddComponent<Player>() : obj.AddComponent<Character>();
        if (character is Player p) p.SetName(name);
        character.m_name = name;
        character.m_boss = boss;
        if (!player) obj.AddComponent<BaseAI>();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, name.GetStableHashCode());
        obj.AddComponent<ZNetView>().Attach(zdo);
        m_instances[zdo.m_uid] = obj;
        return character;
    }
}

public partial class Character
{
    /// <summary>The character's health runs out from this hit: it dies, as the game's damage has it.</summary>
    public void Die(HitData hit)
    {
        m_lastHit = hit;
        OnDeath();
    }
}

public partial class Player
{
    internal void SetName(string name) => m_playerName = name;
}

public partial class ZNetView
{
    internal void Attach(ZDO zdo) => m_zdo = zdo;
}
