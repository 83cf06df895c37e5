// Stand-in for the game's characters and its local player.
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";
}

public partial class Player : Character
{
    public static Player m_localPlayer;
    string m_playerName = "";

    public string GetPlayerName() => m_playerName;
}

public partial class Player
{
    /// <summary>Raised when the local player has spawned (the host shows what the game's UI would).</summary>
    public static event System.Action<Player> LocalPlayerSpawned;

    /// <summary>Spawns the local player with this name, as the game does once a world is entered.</summary>
    public static Player SpawnLocal(string name)
    {
        var go = new GameObject("Player");
        var player = go.AddComponent<Player>();
        player.m_playerName = name ?? "";
        player.m_name = name ?? "";
        m_localPlayer = player;
        LocalPlayerSpawned?.Invoke(player);
        return player;
    }
}
