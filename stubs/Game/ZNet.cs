// Stand-in for the game's network manager: a server listens on 127.0.0.1, a client connects to it, and each
// connection (a ZNetPeer) goes through the game's steps: OnNewConnection on both sides, the server's and the
// client's handshake, then each side's peer info (the server's carries its world). The host calls Update
// every frame, which accepts connections and runs the calls that arrived, on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public const int c_networkVersion = 1;

    public static ZNet instance;
    public static Action WorldSaveStarted;
    public static Action WorldSaveFinished;

    static World m_world;
    static string m_ServerName = "";
    static long m_uid;
    static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    static ConnectionStatus m_externalError = ConnectionStatus.None;

    bool m_isServer;
    bool m_isDedicated;
    string m_playerName = "";
    double m_netTime;
    float m_periodicTimer;
    ZDOID m_characterID = ZDOID.None;
    TcpListener m_listener;
    readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    ZRoutedRpc m_routedRpc;
    ZDOMan m_zdoMan;

    /// <summary>The world this session plays in (the server's, received by a client).</summary>
    public static World World => m_world;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static long GetUID() => m_uid;
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world?.m_name;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(p => p.IsReady());
    public int GetPeerConnections() => GetConnectedPeers().Count;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance != null && instance.IsServer()) return ConnectionStatus.Connected;
        return m_externalError != ConnectionStatus.None ? m_externalError : m_connectionStatus;
    }

    public static void SetExternalError(ConnectionStatus error) => m_externalError = error;

    /// <summary>Starts a server of this world on 127.0.0.1:port; dedicated when no player plays on it.</summary>
    public static ZNet StartServer(World world, int port, string serverName, bool dedicated)
    {
        ZNet net = Create(true, serverName);
        m_world = world;
        m_ServerName = serverName;
        net.m_isDedicated = dedicated;
        // Listens only on the loopback address, so only this machine can connect; the game's
        // server takes connections from other machines.
        net.m_listener = new TcpListener(IPAddress.Loopback, port);
        net.m_listener.Start();
        net.m_listener.BeginAcceptTcpClient(net.OnAccept, null);
        ZLog.Log($"Server '{serverName}' started on {net.m_listener.LocalEndpoint}, world '{world.m_name}' (seed {world.m_seed})");
        return net;
    }

    /// <summary>Connects to the server at host:port as this player.</summary>
    public static ZNet Connect(string host, int port, string playerName)
    {
        ZNet net = Create(false, playerName);
        m_connectionStatus = ConnectionStatus.Connecting;
        ZSocket socket;
        try { socket = ZSocket.Connect(host, port); }
        catch (SocketException e)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            ZLog.Log($"Failed to connect to {host}:{port}: {e.Message}");
            return net;
        }
        ZNetPeer peer = new ZNetPeer(socket, true);
        net.m_peers.Add(peer);
        net.OnNewConnection(peer);
        peer.m_rpc.Invoke("ServerHandshake");
        return net;
    }

    static ZNet Create(bool server, string playerName)
    {
        ZNet net = new GameObject("_NetSceneRoot").AddComponent<ZNet>();
        instance = net;
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
        m_connectionStatus = ConnectionStatus.None;
        m_externalError = ConnectionStatus.None;
        net.m_isServer = server;
        net.m_playerName = playerName ?? "";
        net.m_routedRpc = new ZRoutedRpc(server);
        net.m_routedRpc.SetUID(m_uid);
        net.m_zdoMan = new ZDOMan(m_uid);
        return net;
    }

    void OnAccept(IAsyncResult result)
    {
        try
        {
            m_accepted.Enqueue(m_listener.EndAcceptTcpClient(result));
            m_listener.BeginAcceptTcpClient(OnAccept, null);
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Register<Vector3>("RefPos", RPC_RefPos);
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
            peer.m_rpc.Register<ZPackage>("ZDOData", m_zdoMan.RPC_ZDOData);
        }
        else
        {
            peer.m_rpc.Register<bool>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerHandshake(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        ZLog.Log("Got handshake from client " + peer.m_socket.GetEndPointString());
        // The reply always says no password is needed; the game's server asks for one when a
        // password is set.
        rpc.Invoke("ClientHandshake", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword)
    {
        // The password request is ignored and an empty password is sent; the game asks the player
        // to type the password when one is needed.
        SendPeerInfo(rpc, "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage zpackage = new ZPackage();
        zpackage.Write(GetUID());
        zpackage.Write(c_networkVersion);
        zpackage.Write(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        zpackage.Write(m_isServer ? m_ServerName : m_playerName);
        if (IsServer())
        {
            zpackage.Write(m_world.m_name);
            zpackage.Write(m_world.m_seed);
            zpackage.Write(m_world.m_worldGenVersion);
            zpackage.Write(m_netTime);
        }
        else
        {
            zpackage.Write(password);
            zpackage.Write(new PlayerProfile(m_playerName).GetPlayerID());
        }
        rpc.Invoke("PeerInfo", zpackage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        int version = pkg.ReadInt();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        if (IsServer())
        {
            if (version != c_networkVersion)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            // The client's password is read and dropped; the game's server checks it, and also
            // refuses banned players and joins to a full server, which this stub never does.
            pkg.ReadString();
            peer.m_playerID = pkg.ReadLong();
            peer.m_uid = uid;
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            SendPeerInfo(rpc, "");
            m_routedRpc.AddPeer(peer);
            ZLog.Log($"Peer joined: {name} ({uid}) from {peer.m_socket.GetEndPointString()}");
        }
        else
        {
            string worldName = pkg.ReadString();
            int seed = pkg.ReadInt();
            m_world = new World(worldName, seed);
            m_world.m_worldGenVersion = pkg.ReadInt();
            m_netTime = pkg.ReadDouble();
            peer.m_uid = uid;
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            m_connectionStatus = ConnectionStatus.Connected;
            m_routedRpc.AddPeer(peer);
            ZLog.Log($"Peer joined: server {name} ({uid}) at {peer.m_socket.GetEndPointString()}, world '{worldName}'");
            WorldGenerator.Initialize(m_world);
            SpawnPlayer(m_playerName);
        }
    }

    /// <summary>Spawns the local player and makes its character object, as entering the world does.</summary>
    public void SpawnPlayer(string playerName)
    {
        Player player = Player.SpawnLocal(playerName);
        ZDO zdo = m_zdoMan.CreateNewZDO(player.transform.position, "Player".GetStableHashCode());
        zdo.Set(ZDOVars.s_playerID, new PlayerProfile(playerName).GetPlayerID());
        m_characterID = zdo.m_uid;
    }

    void RPC_RefPos(ZRpc rpc, Vector3 pos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_refPos = pos;
    }

    void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        ZNetPeer peer = GetPeer(rpc);
        ZLog.Log("Got connection error msg " + (ConnectionStatus)error);
        if (!m_isServer) m_connectionStatus = (ConnectionStatus)error;
        if (peer != null) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        m_zdoMan.RemovePeer(peer.m_uid);
        string who = peer.m_server ? "server " + peer.m_playerName : peer.m_playerName;
        ZLog.Log(peer.IsReady() ? $"Peer left: {who} ({peer.m_uid}) from {peer.m_socket.GetEndPointString()}"
            : "Connection closed before joining: " + peer.m_socket.GetEndPointString());
        peer.Dispose();
        if (peer.m_server && m_connectionStatus <= ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        if (peer.m_server && Player.m_localPlayer != null)
        {
            // The game goes back to its menu: the client's player is gone.
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
        }
    }

    /// <summary>One frame: the clock, new connections, the calls that arrived, the client's periodic data.</summary>
    public void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_accepted.TryDequeue(out TcpClient client))
        {
            ZNetPeer peer = new ZNetPeer(new ZSocket(client), false);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
        m_periodicTimer += Time.deltaTime;
        if (m_periodicTimer >= 2f)
        {
            m_periodicTimer = 0f;
            SendPeriodicData();
        }
    }

    /// <summary>A client tells the server where its player is and which object is its character.</summary>
    void SendPeriodicData()
    {
        ZNetPeer server = GetServerPeer();
        if (server == null || !server.IsReady() || Player.m_localPlayer == null) return;
        Vector3 pos = Player.m_localPlayer.transform.position;
        m_zdoMan.GetZDO(m_characterID)?.SetPosition(pos);
        m_zdoMan.SendZDOs(server.m_rpc);
        server.m_rpc.Invoke("RefPos", pos);
        server.m_rpc.Invoke("CharacterID", m_characterID);
    }

    /// <summary>Saves the world's metadata, between the WorldSaveStarted and WorldSaveFinished events.</summary>
    public void Save()
    {
        if (!m_isServer) return;
        WorldSaveStarted?.Invoke();
        // Only the world's metadata is written; the game's save also writes the world's objects to
        // disk.
        m_world.SaveWorldMetaData(DateTime.Now);
        ZLog.Log("World saved: " + m_world.GetMetaPath());
        WorldSaveFinished?.Invoke();
    }

    /// <summary>Leaves: tells every peer, closes the connections and stops listening.</summary>
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
        }
        m_listener?.Stop();
        if (instance == this) instance = null;
    }

    public List<string> GetAdminList()
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt");
        var list = new List<string>();
        if (File.Exists(path))
            foreach (string line in File.ReadAllLines(path))
                if (line.Trim().Length > 0 && !line.StartsWith("//")) list.Add(CanonicalId(line.Trim()));
        return list;
    }

    public bool IsAdmin(string hostName) => GetAdminList().Contains(CanonicalId(hostName));

    /// <summary>An id as the game keeps it, "Platform_id"; one without a platform is the Steam platform's.</summary>
    string CanonicalId(string id) => (Splatform.PlatformUserID.TryParse(id, out var pid) ? pid : new Splatform.PlatformUserID(m_steamPlatform, id)).ToString();
}

/// <summary>Stand-in for one connection of the game's network: the other end's ids, name, position and character.</summary>
public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public long m_playerID;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
    public void Dispose() => m_rpc.Dispose();
}

/// <summary>Stand-in for the game's log: lines on the console.</summary>
public static partial class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
}
