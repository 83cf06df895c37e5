using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skald.Net
{
    /// <summary>
    /// Drops Skald RPCs that are not from whoever their claimed sender is.
    ///
    /// Runs on the server only. The sender id a routed RPC declares is compared with the peer whose
    /// connection it actually arrived on, and a mismatch is dropped before the original handler sees it.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class SenderGuard
    {
        static HashSet<int> _hashes;

        /// <summary>Hashed lazily, on first use.</summary>
        static HashSet<int> Hashes =>
            _hashes ?? (_hashes = GeneratedHashes());

        static HashSet<int> GeneratedHashes()
        {
            var set = new HashSet<int>();
            foreach (var method in new[] { Protocol.RpcHello, Protocol.RpcReport, Protocol.RpcDeath,
                                           Protocol.RpcKill, Protocol.RpcBossDown, Protocol.RpcCommand,
                                           Protocol.RpcPanel, Protocol.RpcAck, Protocol.RpcShow,
                                           Protocol.RpcPanelData })
                set.Add(method.GetStableHashCode());
            return set;
        }

        /// <summary>Who has been warned, so a spammer costs one log line, not thousands.</summary>
        static readonly HashSet<long> Warned = new HashSet<long>();

        static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || rpc == null || pkg == null) return true;

            // Peek rather than trust: the sender and method come from the package itself.
            long declared;
            int hash;
            int start = pkg.GetPos();
            try
            {
                pkg.ReadLong();
                declared = pkg.ReadLong();        // sender
                pkg.ReadLong();                   // target peer
                pkg.ReadZDOID();                  // target ZDO
                hash = pkg.ReadInt();
            }
            catch (Exception)
            {
                return true;                      // malformed: let the original code handle it
            }
            finally
            {
                pkg.SetPos(start);
            }

            if (!Hashes.Contains(hash)) return true;

            // The peer this RPC actually arrived from.
            ZNetPeer peer = null;
            foreach (ZNetPeer p in znet.GetPeers())
            {
                if (p.m_rpc == rpc) { peer = p; break; }
            }

            if (peer != null && peer.m_uid == declared) return true;

            // Key the warning by the connection it arrived on rather than by what was claimed.
            long offender = peer != null ? peer.m_uid : 0L;
            if (Warned.Add(offender))
            {
                SkaldPlugin.Log.LogWarning("Dropped a Skald message from " +
                    (peer != null ? peer.m_playerName : "an unknown connection") +
                    " claiming to come from someone else (" + declared +
                    "). That takes a modified client; further attempts from them are dropped quietly.");
            }

            return false;
        }

        /// <summary>Forget who has been warned, so a new world starts counting from scratch.</summary>
        public static void Reset() => Warned.Clear();

        /// <summary>
        /// True when a Skald message really came from this session's authority: the server when this
        /// client is a player, or this same process when it is the host.
        /// </summary>
        public static bool FromServer(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return false;

            // This session is the host: only its own uid counts.
            if (znet.IsServer()) return sender == ZNet.GetUID();

            // This session is a player: only the server connection counts.
            ZNetPeer server = znet.GetServerPeer();
            return server != null && sender == server.m_uid;
        }
    }
}
