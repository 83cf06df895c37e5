using System.Collections.Generic;
using Skald.Net;
using Skald.Client;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Sends decoration to Skald clients.
    ///
    /// Broadcasts go only to connections that have proved they run Skald, and are shown locally when this process has
    /// a local player; a vanilla client is never sent the Skald display call by a broadcast.
    /// </summary>
    static class Announcer
    {
        static readonly HashSet<long> ModdedPeers = new HashSet<long>();

        /// <summary>This connection has proved it has Skald, so it may be told about Skald; the local player is shown locally.</summary>
        public static void MarkModded(long peerUid)
        {
            if (ZNet.instance != null && ZNet.instance.GetPeer(peerUid) != null) ModdedPeers.Add(peerUid);
        }

        /// <summary>Whoever has left is no longer in the announced set, so the set cannot grow with the server.</summary>
        public static void Retain(HashSet<long> connected) => ModdedPeers.RemoveWhere(uid => !connected.Contains(uid));

        /// <summary>Forgets every modded connection.</summary>
        public static void Reset() => ModdedPeers.Clear();

        /// <summary>To everyone using Skald, and on the server's own log.</summary>
        public static void Public(string text)
        {
            SkaldPlugin.Log.LogInfo("Announce: " + text);
            if (!SkaldConfig.AnnounceInChat.Value) return;
            Broadcast(ShowStyle.Chat, text, null);
        }

        /// <summary>An announcement with weight: title-card style, with a smaller line beneath.</summary>
        public static void Banner(string banner, string detail)
        {
            SkaldPlugin.Log.LogInfo("Banner: " + banner + " | " + detail);
            if (!SkaldConfig.AnnounceInChat.Value) return;
            Broadcast(ShowStyle.Banner, banner, detail);
        }

        /// <summary>To one person only; when the peer is not a remote connection, it is shown to the local player instead.</summary>
        public static void Private(long peerUid, string text)
        {
            var z = ZNet.instance;
            if (z == null) return;
            if (z.GetPeer(peerUid) == null)
            {
                if (SkaldRuntime.HasLocalPlayer) ClientDisplay.Show(ShowStyle.Private, Label(), text, null);
                return;
            }
            Send(peerUid, ShowStyle.Private, text, null);
        }

        /// <summary>A player earned an achievement; when they are the first to reach it, the banner names the biome they reached first.</summary>
        public static void PlayerUnlock(string playerName, Achievement achievement, bool firstToReach)
        {
            var who = string.IsNullOrEmpty(playerName) ? "Someone" : playerName;
            var detail = firstToReach
                ? who + " is the first on the server to set foot in the " + achievement.BiomeName + "."
                : achievement.Description;
            Banner(who + " earned \"" + achievement.Title + "\"", detail);
        }

        public static void WorldUnlock(Achievement achievement)
            => Banner(achievement.Title, achievement.Description);

        /// <summary>To every modded connection, and to the local player when there is one.</summary>
        static void Broadcast(ShowStyle style, string primary, string secondary)
        {
            foreach (var uid in ModdedPeers) Send(uid, style, primary, secondary);
            if (SkaldRuntime.HasLocalPlayer) ClientDisplay.Show(style, Label(), primary, secondary);
        }

        static void Send(long peerUid, ShowStyle style, string primary, string secondary)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;

            var pkg = new ZPackage();
            pkg.Write(Protocol.Version);
            pkg.Write((int)style);
            pkg.Write(Label());
            pkg.Write(primary ?? "");
            pkg.Write(secondary ?? "");
            routed.InvokeRoutedRPC(peerUid, Protocol.RpcShow, pkg);
        }

        /// <summary>The announcer's configured name, cleaned before it goes into a label.</summary>
        static string Label() => SafeText.Clean(SkaldConfig.AnnouncerName.Value, 24);
    }
}
