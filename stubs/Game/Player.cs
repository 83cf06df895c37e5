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
