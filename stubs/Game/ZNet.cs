// Stand-in for the game's network manager.
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    bool m_isServer;

    public bool IsServer() => m_isServer;
}
