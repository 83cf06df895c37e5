using System.Collections.Generic;
using Skald.Net;

namespace Skald.Client
{
    /// <summary>
    /// The client half of stat collection.
    ///
    /// Handshakes with the server, then periodically sends the local player's changed stats over
    /// routed RPCs.
    /// </summary>
    internal static class ClientReporter
    {
        /// <summary>
        /// Give up on the handshake after this many attempts, so a server without Skald is not
        /// retried for the whole session.
        /// </summary>
        const int MaxHelloAttempts = 6;

        static bool _active;
        static bool _acked;
        static int _helloAttempts;
        static float _helloTimer;
        static float _reportTimer;
        static PlayerStatType[] _tracked;

        /// <summary>The values this client last sent, so nothing is sent twice.</summary>
        static readonly Dictionary<int, float> LastSent = new Dictionary<int, float>();

        public static bool Acked => _active && _acked;

        /// <summary>
        /// Starts a new handshake.
        /// </summary>
        public static void Start()
        {
            _active = true;
            _acked = false;
            _helloAttempts = 0;
            _helloTimer = 3f;
            _reportTimer = 0f;
            LastSent.Clear();

            if (_tracked == null) _tracked = BuildTrackedStats();
        }

        public static void Stop()
        {
            _active = false;
            _acked = false;
            LastSent.Clear();
        }

        /// <summary>Advances the handshake and report timers.</summary>
        public static void Tick(float dt)
        {
            if (!_active) return;

            // Wait for a game and a local player.
            if (Game.instance == null || Player.m_localPlayer == null) return;
            if (ZRoutedRpc.instance == null) return;

            if (!_acked)
            {
                _helloTimer -= dt;
                if (_helloTimer <= 0f)
                {
                    if (_helloAttempts >= MaxHelloAttempts)
                    {
                        _active = false;
                        SkaldPlugin.Log.LogInfo("Server did not answer the Skald handshake; stat reporting off.");
                        return;
                    }
                    SendHello();
                    _helloAttempts++;
                    // Retry every five seconds.
                    _helloTimer = 5f;
                }
                return;
            }

            _reportTimer -= dt;
            if (_reportTimer <= 0f)
            {
                _reportTimer = SkaldConfig.ReportIntervalSeconds.Value;
                SendReport();
            }
        }

        public static void OnAck(long sender, ZPackage pkg)
        {
            if (_acked) return;   // Duplicate ack; ignore.

            // Only the server may acknowledge the handshake.
            if (!SenderGuard.FromServer(sender)) return;

            int version = pkg.ReadInt();
            if (version != Protocol.Version)
            {
                _active = false;
                SkaldPlugin.Log.LogWarning("Skald protocol mismatch: server speaks v" + version +
                                           ", this client speaks v" + Protocol.Version +
                                           ". Stat reporting off.");
                return;
            }

            _acked = true;
            _reportTimer = 2f;   // First report quickly rather than waiting a full interval.
            SkaldPlugin.Log.LogInfo("Server accepted the Skald handshake; reporting stats.");
        }

        static void SendHello()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;

            var pkg = new ZPackage();
            pkg.Write(Protocol.Version);
            pkg.Write(Version.SkaldVersion);
            pkg.Write(profile.GetPlayerID());
            pkg.Write(profile.GetName() ?? "");

            ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.RpcHello, pkg);
        }

        static void SendReport()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;

            // Only positive values that changed since the last report.
            var changed = new List<KeyValuePair<int, float>>();
            for (int i = 0; i < _tracked.Length; i++)
            {
                PlayerStatType stat = _tracked[i];
                float value;
                try { value = profile.GetStat(stat); }
                catch { continue; }   // A stat the profile cannot read; skip it.

                if (value <= 0f) continue;

                int key = (int)stat;
                float prev;
                if (LastSent.TryGetValue(key, out prev) &&
                    System.Math.Abs(prev - value) < 0.0001f) continue;

                changed.Add(new KeyValuePair<int, float>(key, value));
            }

            if (changed.Count == 0) return;

            var pkg = new ZPackage();
            pkg.Write(Protocol.Version);
            pkg.Write(profile.GetPlayerID());
            pkg.Write(profile.GetName() ?? "");
            pkg.Write(changed.Count);
            foreach (KeyValuePair<int, float> kv in changed)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.RpcReport, pkg);

            foreach (KeyValuePair<int, float> kv in changed) LastSent[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Discovered at runtime rather than hard-coded, so a game update that adds stats is
        /// reported without a recompile. The two Dummy entries are sentinels, not real stats.
        /// </summary>
        static PlayerStatType[] BuildTrackedStats()
        {
            PlayerStatType[] all = (PlayerStatType[])System.Enum.GetValues(typeof(PlayerStatType));
            var keep = new List<PlayerStatType>(all.Length);
            foreach (PlayerStatType s in all)
                if (s != PlayerStatType.Dummy && s != PlayerStatType.DummySaved) keep.Add(s);
            return keep.ToArray();
        }
    }
}
