// Stand-in for the game's routed calls: a named call to one peer (or everybody) that travels through the
// server, which runs it when it is the target and passes it on to the target peer. A call to oneself is
// delivered locally.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

public partial class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    readonly bool m_server;
    long m_id;
    int m_rpcMsgID = 1;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Calls the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = ZDOID.None,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        return server != null ? server.m_uid : 0L;
    }

    void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            if (m_server && (peer.m_uid == data.m_senderPeerID || (data.m_targetPeerID != Everybody && peer.m_uid != data.m_targetPeerID))) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out Delegate f)) return;
        var args = new List<object> { data.m_senderPeerID };
        data.m_parameters.SetPos(0);
        ZRpc.Deserialize(f, 1, data.m_parameters, args);
        try { f.DynamicInvoke(args.ToArray()); }
        catch (TargetInvocationException e) { ZLog.Log("Exception in routed call: " + e.InnerException); }
    }
}
