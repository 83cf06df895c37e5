using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Platform = Splatform.Platform;
using PlatformUserID = Splatform.PlatformUserID;

namespace Skald.Server
{
    /// <summary>
    /// The server's brain. Joins player stats into permanent records, evaluates the catalogue, and
    /// announces what is worth announcing  -  privately when a returning player has missed something,
    /// server-wide when something real happens.
    /// </summary>
    internal static class ServerHub
    {
        private static bool _active;
        private static float _graceRemaining; // counts down from startup before announcements go live
        private static float _saveTimer;
        private static float _sampleTimer;
        private static float _recapTimer;

        private static double _lastWorldTime = -1;

        private const float SampleInterval = 5f; // seconds between playtime samples
        private const float AutoSaveInterval = 120f;
        private const float RecapCheckInterval = 60f;
        private const int MaxRecentDeaths = 200;

        private static readonly HashSet<long> KnownPeers = new HashSet<long>(); // peers whose character we have seen
        private static readonly HashSet<long> HeldPeers = new HashSet<long>(); // peers that connected before their character spawned
        private static readonly HashSet<long> MismatchPeers = new HashSet<long>(); // peers whose reported ID differed from their character's
        private static readonly HashSet<long> SessionPeers = new HashSet<long>(); // connections seen at least once this session
        private static readonly List<DeathSpot> RecentDeaths = new List<DeathSpot>(); // bounded, for DeathsNear

        // ---------------------------------------------------------------------------------------------------
        // Exposure for other parts of the server

        /// <summary>
        /// True once the state is loaded and the startup grace has run out.
        /// </summary>
        public static bool AnnouncementsLive => _active && SkaldStore.Loaded && _graceRemaining <= 0f;

        public static void Start()
        {
            if (_active) return;
            _active = true;

            _graceRemaining = SkaldConfig.StartupGraceSeconds.Value;
            _saveTimer = AutoSaveInterval;
            _sampleTimer = SampleInterval;
            _recapTimer = RecapCheckInterval;
            _lastWorldTime = -1;
            KnownPeers.Clear();
            HeldPeers.Clear();
            MismatchPeers.Clear();
            SessionPeers.Clear();
            RecentDeaths.Clear();
            Announcer.Reset();
            Raids.Reset();

            LiveStatus.Start();

            ZNet.WorldSaveFinished += OnWorldSaveFinished;
        }

        public static void Stop()
        {
            if (!_active) return;
            _active = false;
            ZNet.WorldSaveFinished -= OnWorldSaveFinished;
            Throttle.Reset();
            Net.SenderGuard.Reset();

            // Mark the Discord status offline before the state is unloaded.
            try { LiveStatus.Stop(); }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not mark the Discord status offline: " + e.Message); }

            if (SkaldStore.Loaded)
            {
                SkaldStore.World.Seeded = true; // a partial state must never re-baseline the world
                SkaldStore.Save(force: true);
            }

            SkaldStore.Unload();
            HealthLog.Reset();
            WorldCensus.Reset();
            Announcer.Reset();
        }

        private static void OnWorldSaveFinished()
        {
            SkaldStore.World.Seeded = true; // the server's own save is a clean moment in time
            SkaldStore.MarkDirty();
            SkaldStore.Save(force: false);
        }

        // ---------------------------------------------------------------------------------------------------
        // The clock

        public static void Tick(float dt)
        {
            if (!_active) return;

            if (!SkaldStore.Loaded)
            {
                // Keep trying to load until it succeeds or has failed for good.
                if (SkaldStore.Failed) return;
                if (SkaldStore.TryLoad() != LoadResult.Loaded) return;
                OnStateLoaded();
            }

            if (_graceRemaining > 0f)
            {
                _graceRemaining -= dt;
                if (_graceRemaining <= 0f)
                {
                    SkaldStore.World.Seeded = true;
                    SkaldStore.MarkDirty();
                    SkaldPlugin.Log.LogInfo("Skald startup grace over; announcements live.");
                }
            }

            _sampleTimer -= dt;
            if (_sampleTimer <= 0f)
            {
                // Catch any global keys missed between samples.
                if (SkaldConfig.AchievementsEnabled.Value) SyncGlobalKeys();
                SamplePeers(SampleInterval);
                _sampleTimer = SampleInterval;
            }

            WorldCensus.Tick(dt);
            LiveStatus.Tick(dt);

            _recapTimer -= dt;
            if (_recapTimer <= 0f)
            {
                _recapTimer = RecapCheckInterval;
                CheckRecap();
            }

            _saveTimer -= dt;
            if (_saveTimer <= 0f)
            {
                _saveTimer = AutoSaveInterval;
                SkaldStore.Save(force: false);
            }
        }

        private static void OnStateLoaded()
        {
            _graceRemaining = SkaldConfig.StartupGraceSeconds.Value;
            _sampleTimer = 0f; // sample promptly; peers may already be connected
            _lastWorldTime = -1;
            AchievementCatalog.Use(CatalogFile.Load());

            WorldCensus.Reset();
            BackfillFirstBiomes();

            long now = Now();
            if (Recap.Initialize(SkaldStore.World, SkaldStore.Players.Values, now)) SkaldStore.MarkDirty();

            HealthLog.TryInit();
        }

        /// <summary>
        /// A server adopting a data set it already had must not have its first clear claimed by whoever
        /// players happen to be near it this week: credit the earliest player who is already unlocked.
        /// </summary>
        private static void BackfillFirstBiomes()
        {
            foreach (Achievement a in AchievementCatalog.All)
            {
                if (a.BiomeId == 0 || SkaldStore.World.FirstBiome.ContainsKey(a.BiomeId)) continue;
                PlayerRecord first = SkaldStore.Players.Values
                    .Where(p => p.Unlocked.Contains(a.Id))
                    .OrderBy(p => p.UnlockTimes.TryGetValue(a.Id, out long t) ? t : long.MaxValue)
                    .FirstOrDefault();
                if (first != null)
                {
                    SkaldStore.World.FirstBiome[a.BiomeId] = first.Name;
                    SkaldStore.MarkDirty();
                }
            }
        }

        // ---------------------------------------------------------------------------------------------------
        // Sampling connected players

        private static void SamplePeers(float elapsed)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;

            List<ZNetPeer> peers;
            try { peers = net.GetConnectedPeers(); }
            catch (Exception) { return; }
            if (peers == null) return;

            // World time drives the streaks. A rewind is clamped to zero and a skipped night is capped at
            // a day; the reference is cleared on restart.
            double dayLength = DayLength();
            double worldTime = net.GetTimeSeconds();
            double gained = _lastWorldTime >= 0 ? Math.Min(Math.Max(0.0, worldTime - _lastWorldTime), dayLength) : 0.0;
            _lastWorldTime = worldTime;

            long now = Now();
            WorldGenerator gen = WorldGenerator.instance;

            var connected = new HashSet<long>();
            foreach (ZNetPeer peer in peers)
            {
                if (peer == null || !peer.IsReady()) continue;
                connected.Add(peer.m_uid);

                long id = ResolveCharacterId(peer);
                if (id == 0) continue;

                PlayerRecord rec = SkaldStore.GetOrCreate(id, SafeText.Clean(peer.m_playerName, 40));

                if (SessionPeers.Add(peer.m_uid))
                {
                    OnArrived(rec, peer.m_uid, now);
                }

                rec.LastSeen = now;
                rec.PlaytimeSeconds += elapsed;
                SkaldStore.MarkDirty();

                if (SkaldConfig.StreaksEnabled.Value)
                {
                    string streak = Streaks.Advance(rec, gained, dayLength);
                    if (streak != null && AnnouncementsLive) Announcer.Public(streak);
                }

                // Biomes derive from the server's own world, never from the report itself. A false
                // report claiming you stood in the Plains reads no better than not reporting at all.
                if (gen != null)
                {
                    Vector3 pos = peer.m_refPos;
                    if (pos.sqrMagnitude > 1f)
                    {
                        try
                        {
                            int biome = (int)gen.GetBiome(pos);
                            if (biome != 0 && rec.Biomes.Add(biome)) SkaldStore.MarkDirty();
                        }
                        catch (Exception) { /* no world yet */ }
                    }
                }

                if (SkaldConfig.AchievementsEnabled.Value) Evaluate(rec);
            }

            // Forget session state for peers that have left.
            Announcer.Retain(connected);
            SessionPeers.RemoveWhere(uid => !connected.Contains(uid));
        }

        /// <summary>Greets a player on their first sample this session: a public return message and a
        /// private catch-up of what happened while they were away.</summary>
        private static void OnArrived(PlayerRecord rec, long peerUid, long now)
        {
            // The public greeting waits for the live signal like every other announcement.
            if (SkaldConfig.ReturnMessages.Value && AnnouncementsLive)
                if (Returns.Check(rec, now, SkaldConfig.ReturnAfterDays.Value) is string ret)
                    Announcer.Public(ret);

            if (!SkaldConfig.WhileYouWereAway.Value) return;
            if (rec.LastSeen <= 0L) return;
            if (now - rec.LastSeen < SkaldConfig.CatchupMinHours.Value * 3600f) return;

            foreach (string line in Catchup.Build(rec, SkaldStore.World, SkaldStore.Players.Values,
                                                  rec.LastSeen, now, DayLength()))
                Announcer.Private(peerUid, line);
        }

        // ------------ The in-game panel

        public static void OnPanelRequest(long sender, ZPackage pkg)
        {
            if (!_active || !SkaldStore.Loaded) return;
            if (!Throttle.Allow(sender, "panel", Throttle.Panel)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                List<PanelSection> sections = Panel.Build(RecordForSender(sender), DayLength());

                ZPackage resp = new ZPackage();
                resp.Write(Net.Protocol.Version);
                resp.Write(sections.Count);
                foreach (PanelSection s in sections) { resp.Write(s.Topic); resp.Write(s.Body); }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Net.Protocol.RpcPanelData, resp);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Could not build the Skald panel: " + e.Message); }
        }

        // ------------ World state report

        /// <summary>
        /// Counts what the world is made of and reports it back in the console. If there is no count on
        /// record yet, one is requested and the client is told to ask again in a moment.
        /// </summary>
        public static List<string> WorldReport()
        {
            if (WorldCensus.Latest == null)
            {
                WorldCensus.RequestNow();
                return new List<string> { "Counting the world now. Ask again in a moment." };
            }

            // The week-ago side comes from the Health log, which is the only history there is.
            Dictionary<string, int> baseline = HealthLog.Ready
                ? HealthLog.CensusAt(Now() - 7L * 86400L)
                : null;
            return WorldCensus.Report(WorldCensus.Latest, baseline, "this week");
        }

        // ---------------------------------------------------------------------------------------------------
        // Incoming client messages (RPC handlers)

        // ------------ Handshake

        public static void OnHello(long sender, ZPackage pkg)
        {
            if (!_active) return;
            if (!Throttle.Allow(sender, "hello", Throttle.Hello)) return;
            try
            {
                int version = pkg.ReadInt();
                string modVersion = pkg.ReadString();
                pkg.ReadLong();
                string name = SafeText.Clean(pkg.ReadString(), 40);

                if (version != Net.Protocol.Version)
                {
                    SkaldPlugin.Log.LogWarning("Rejecting Skald handshake from " + name + ": protocol v" + version +
                        ", server speaks v3. They need the same Skald version as the server.");
                    return;
                }

                Announcer.MarkModded(sender);

                ZPackage ack = new ZPackage();
                ack.Write(Net.Protocol.Version);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Net.Protocol.RpcAck, ack);

                SkaldPlugin.Log.LogInfo("Skald handshake with " + name + " (mod " + modVersion + ").");
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald hello: " + e.Message); }
        }

        // ------------ Player stat reports

        public static void OnReport(long sender, ZPackage pkg)
        {
            if (!_active) return;
            // With achievements switched off, client stat reports are ignored entirely.
            if (!SkaldConfig.AchievementsEnabled.Value) return;
            if (!SkaldStore.Loaded) return;
            if (!Throttle.Allow(sender, "report", Throttle.Report)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                long claimedId = pkg.ReadLong();
                string nameHint = pkg.ReadString();
                int count = pkg.ReadInt();

                if (count < 0 || count > PlayerStatTypeCount()) return; // cannot be genuine: nobody owns that many stats
                long id = ResolvePlayerId(sender, claimedId);
                if (id == 0) return; // resolve failed; hold for another attempt rather than split

                string name = ResolvePeerName(sender);
                if (string.IsNullOrEmpty(name)) name = SafeText.Clean(nameHint, 40);
                PlayerRecord rec = SkaldStore.GetOrCreate(id, name);

                bool firstReport = !rec.Baselined;
                int knownTypes = PlayerStatTypeCount();
                for (int i = 0; i < count; i++)
                {
                    int type = pkg.ReadInt();
                    float value = pkg.ReadSingle();
                    if (type < 0 || type >= knownTypes || float.IsNaN(value) || float.IsInfinity(value)) continue;
                    rec.Totals[type] = value;
                    if (firstReport) rec.Baseline[type] = value; // progress counts from here, not from the client's history
                }

                SkaldStore.MarkDirty();

                if (firstReport)
                {
                    rec.Baselined = true;
                    SkaldPlugin.Log.LogInfo("Baselined " + name + " at " + count + " stat(s); achievements count progress from here.");
                    SkaldStore.Save(false); // commit the baseline promptly
                }

                Evaluate(rec);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald report: " + e.Message); }
        }

        // ------------ Deaths

        public static void OnDeath(long sender, ZPackage pkg)
        {
            if (!_active) return;
            if (!SkaldConfig.DeathAnnouncements.Value) return;
            if (!Throttle.Allow(sender, "death", Throttle.Death)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                int hitType = pkg.ReadInt();
                string killerName = SafeText.Clean(pkg.ReadString(), 40);
                string killerKey = SafeText.Clean(pkg.ReadString(), 60);

                string victim = ResolvePeerName(sender);
                if (string.IsNullOrEmpty(victim)) return;

                HitData.HitType type = HitData.HitType.Undefined;
                if (hitType >= 0 && hitType <= 255 && Enum.IsDefined(typeof(HitData.HitType), (byte)hitType))
                    type = (HitData.HitType)(byte)hitType;

                // For a player kill the key is derived from the killer's name rather than taken from the client.
                if (type == HitData.HitType.PlayerHit && killerName.Length > 0)
                    killerKey = Nemesis.PlayerKey(killerName);

                long now = Now();
                string text = DeathMessages.Pick(type, victim, killerName, killerKey);

                var events = new List<string>();
                PlayerRecord rec = SkaldStore.Loaded ? RecordForSender(sender) : null;
                if (rec != null)
                {
                    rec.DeathCount++;
                    rec.DeathsByCause.TryGetValue((int)type, out int existing);
                    rec.DeathsByCause[(int)type] = existing + 1;

                    SkaldStore.World.AddDeath(new DeathEvent
                    {
                        Time = now,
                        PlayerId = rec.PlayerId,
                        HitType = (int)type,
                        KillerKey = killerKey,
                        KillerName = killerName,
                    });

                    if (SkaldConfig.StreaksEnabled.Value)
                    {
                        int ended = Streaks.End(rec, DayLength());
                        if (ended >= SkaldConfig.StreakEndMentionDays.Value)
                            text += " That ends a " + ended + "-day streak.";
                    }

                    if (SkaldConfig.NemesisEnabled.Value)
                    {
                        if (Nemesis.OnDeath(rec, killerKey, killerName, SkaldConfig.NemesisThreshold.Value) is string grudge) events.Add(grudge);
                        if (type == HitData.HitType.PlayerHit)
                        {
                            // The killer may be offline, so their record is looked up by name.
                            PlayerRecord killerRec = FindExact(killerName);
                            if (killerRec != null && !ReferenceEquals(killerRec, rec))
                                if (Nemesis.OnKill(killerRec, Nemesis.PlayerKey(victim), victim) is string avenged) events.Add(avenged);
                        }
                    }

                    SkaldStore.MarkDirty();
                    SkaldStore.Save(false);
                }

                RecentDeaths.Add(new DeathSpot { Time = now, Name = victim, Pos = PositionOf(sender) });
                if (RecentDeaths.Count > MaxRecentDeaths) RecentDeaths.RemoveAt(0);

                Announcer.Public(text);
                foreach (string ev in events) Announcer.Public(ev);

                if (SkaldConfig.DeathsToDiscord.Value)
                {
                    DiscordNotifier.Alert(AlertLevel.Info, "Death", text);
                    foreach (string ev in events) DiscordNotifier.Alert(AlertLevel.Info, "Grudge", ev);
                }
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald death report: " + e.Message); }
        }

        // ------------ Kills

        public static void OnKill(long sender, ZPackage pkg)
        {
            if (!_active || !SkaldConfig.NemesisEnabled.Value || !SkaldStore.Loaded) return;
            if (!Throttle.Allow(sender, "kill", Throttle.Kill)) return;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                string creatureKey = SafeText.Clean(pkg.ReadString(), 60);
                string creatureName = SafeText.Clean(pkg.ReadString(), 40);

                PlayerRecord rec = RecordForSender(sender);
                if (rec == null) return;

                string text = Nemesis.OnKill(rec, creatureKey, creatureName);
                if (text == null) return;
                SkaldStore.MarkDirty();
                SkaldStore.Save(false);
                Announcer.Public(text);
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald kill report: " + e.Message); }
        }

        // ---------------------------------------------------------------------------------------------------
        // World state

        /// <summary>Re-read every global key. Catches anything missed between samples, at negligible cost.</summary>
        private static void SyncGlobalKeys()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            List<string> keys;
            try { keys = zs.GetGlobalKeys(); }
            catch (Exception) { return; }
            if (keys == null) return;

            foreach (string key in keys) OnGlobalKey(key);
        }

        public static void OnGlobalKey(string key)
        {
            if (!_active) return;
            if (!SkaldConfig.AchievementsEnabled.Value) return;
            if (string.IsNullOrEmpty(key)) return;
            if (!SkaldStore.Loaded) return;
            if (!SkaldStore.World.GlobalKeys.Add(key)) return;

            SkaldStore.MarkDirty();
            EvaluateWorld();
        }

        // ---------------------------------------------------------------------------------------------------
        // Evaluation

        private static void Evaluate(PlayerRecord rec)
        {
            bool changed = false;
            long now = Now();

            foreach (Achievement a in AchievementCatalog.All)
            {
                if (a.Scope != AchievementScope.Player) continue;
                if (rec.Unlocked.Contains(a.Id)) continue;

                bool earned;
                try { earned = a.PlayerTest(rec); }
                catch (Exception) { continue; } // one broken test must not sink the rest
                if (!earned) continue;

                rec.Unlocked.Add(a.Id);
                rec.UnlockTimes[a.Id] = now;
                SkaldStore.MarkDirty();
                changed = true;

                bool first = false;
                if (a.BiomeId != 0 && !SkaldStore.World.FirstBiome.ContainsKey(a.BiomeId))
                {
                    SkaldStore.World.FirstBiome[a.BiomeId] = rec.Name;
                    first = SkaldConfig.FirstToReach.Value;
                }

                // The unlock is recorded either way, so a restart does not replay it; the words wait for
                // the live signal.
                if (AnnouncementsLive)
                {
                    Announcer.PlayerUnlock(rec.Name, a, first);
                    DiscordNotifier.Achievement(rec.Name, a);
                }
            }

            if (changed) SkaldStore.Save(false); // unlocks are promises; commit promptly
        }

        private static void EvaluateWorld()
        {
            WorldRecord w = SkaldStore.World;
            bool changed = false;
            long now = Now();

            foreach (Achievement a in AchievementCatalog.All)
            {
                if (a.Scope != AchievementScope.World) continue;
                if (w.Unlocked.Contains(a.Id)) continue;

                bool earned;
                try { earned = a.WorldTest(w); }
                catch (Exception) { continue; }
                if (!earned) continue;

                w.Unlocked.Add(a.Id);
                w.UnlockTimes[a.Id] = now;
                SkaldStore.MarkDirty();
                changed = true;

                // As for the per-player unlocks: the mutation above stands, the words and the Discord
                // send wait for the live signal.
                if (AnnouncementsLive)
                {
                    Announcer.WorldUnlock(a);
                    DiscordNotifier.Achievement(null, a);
                }
            }

            if (changed) SkaldStore.Save(false);
        }

        // ---------------------------------------------------------------------------------------------------
        // Weekly recap

        private static void CheckRecap()
        {
            if (!SkaldConfig.WeeklyRecap.Value || !SkaldStore.Loaded) return;

            WorldRecord w = SkaldStore.World;
            if (!Recap.IsDue(w.LastRecap, DateTime.Now, SkaldConfig.RecapDay.Value, SkaldConfig.RecapHour.Value)) return;

            long now = Now();

            if (DiscordNotifier.Configured)
            {
                string text = BuildRecap(w.LastRecap, now, preview: false);
                DiscordNotifier.Alert(AlertLevel.Info, "Weekly recap", text);
                SkaldPlugin.Log.LogInfo("Posted weekly recap.");
            }

            // Rolls on regardless of whether Discord is configured, so an admin who enables
            // the webhook later doesn't get a backlog dump of several weeks at once.
            Recap.MarkPosted(w, SkaldStore.Players.Values, now);
            SkaldStore.MarkDirty();
            SkaldStore.Save(force: true);
        }

        /// <summary>
        /// Preview the recap on demand, without consuming the weekly window. Returns the recap text
        /// for the console; if a Discord webhook is configured it is also posted there. The proper
        /// weekly recap still posts on its own schedule afterwards.
        /// </summary>
        public static List<string> RecapPreview()
        {
            long now = Now();
            long since = SkaldStore.World.LastRecap > 0 ? SkaldStore.World.LastRecap : now - 7L * 86400L;
            string text = BuildRecap(since, now, preview: true);

            var result = new List<string>();
            if (DiscordNotifier.Configured)
            {
                DiscordNotifier.Alert(AlertLevel.Info, "Weekly recap (preview)", text);
                result.Add("Posted this week's recap so far to Discord. Here it is:");
            }
            else
                result.Add("No Discord webhook is set, so here is the recap so far:");

            foreach (string line in text.Split('\n'))
            {
                string display = line.Replace("**", "").Trim();
                if (display.Length > 0) result.Add(display);
            }
            return result;
        }

        private static string BuildRecap(long since, long now, bool preview)
        {
            HealthSummary health = HealthLog.Ready
                ? HealthLog.Summarize(since, SkaldConfig.ObjectAlertCount.Value, Watchdog.LastZdos, Watchdog.LastProcessMb)
                : null;
            string text = Recap.Build(SkaldStore.World, SkaldStore.Players.Values, health, since, now,
                                      DayLength(), SkaldConfig.ObjectAlertCount.Value, SkaldConfig.MemoryWarnMb.Value, preview);

            // What the world holds as a census rather than stats. Compared with what it held a week ago,
            // so an admin sees what the week did rather than only what stands now.
            if (WorldCensus.Latest != null)
            {
                Dictionary<string, int> baseline = HealthLog.Ready ? HealthLog.CensusAt(since) : null;
                text += "\n\n**What the world is made of**\n"
                      + string.Join("\n", WorldCensus.Report(WorldCensus.Latest, baseline, "this week"));
            }
            return text;
        }

        // ---------------------------------------------------------------------------------------------------
        // Small queries for the other Server files

        /// <summary>Seconds in a Valheim day, read from the running world so a changed day length is respected.</summary>
        public static double DayLength()
        {
            try
            {
                EnvMan env = EnvMan.instance;
                if (env != null && env.m_dayLengthSec > 0) return env.m_dayLengthSec;
            }
            catch (Exception) { /* no world yet */ }
            return 1800.0;
        }

        /// <summary>The permanent player record behind an RPC sender, creating it if this is their first contact.</summary>
        public static PlayerRecord RecordForSender(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null || !SkaldStore.Loaded) return null;

            ZNetPeer peer = net.GetPeer(sender);
            if (peer != null)
            {
                long id = ResolveCharacterId(peer);
                return id != 0 ? SkaldStore.GetOrCreate(id, SafeText.Clean(peer.m_playerName, 40)) : null;
            }

            if (!net.IsDedicated() && Player.m_localPlayer != null)
            {
                long id = Player.m_localPlayer.GetPlayerID();
                return id != 0 ? SkaldStore.GetOrCreate(id, SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40)) : null;
            }

            return null;
        }

        /// <summary>True when the sender is the listen-server host or is named in the server's adminlist.</summary>
        public static bool IsAdminSender(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;

            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null) return !net.IsDedicated(); // no peer means the listen-server host itself
            try { return peer.m_socket != null && net.IsAdmin(peer.m_socket.GetHostName()); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Works out why admin access was refused and reports it twice: once to the server log in full, and
        /// once as lines safe to send back to the player. A connection ID that differs from the canonical
        /// Steam ID by exactly its platform prefix is almost always this, and nothing else points at it.
        /// </summary>
        public static List<string> AdminDiagnosis(long sender)
        {
            ZNet net = ZNet.instance;
            ZNetPeer peer = net != null ? net.GetPeer(sender) : null;
            if (peer == null || peer.m_socket == null) return new List<string>();

            string hostName;
            try { hostName = peer.m_socket.GetHostName(); }
            catch (Exception) { return new List<string>(); }

            List<string> adminList = null;
            try { adminList = net.GetAdminList(); }
            catch (Exception) { }

            string adminFile = "adminlist.txt";
            try { adminFile = Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + "/adminlist.txt"; }
            catch (Exception) { }

            string canonical = CanonicalAdminId(hostName);
            AdminListProblem problem = AdminHelp.Diagnose(hostName, canonical, adminList);
            SkaldPlugin.Log.LogWarning("Refused !recap for " + peer.m_playerName + ": connection ID '" + hostName + "' is not in " +
                                       adminFile + " (" + (adminList != null ? adminList.Count : 0) + " entries loaded). Diagnosis: " + problem + ".");

            return AdminHelp.Explain(hostName, canonical, problem);
        }

        /// <summary>
        /// The canonical form of a ZNet connection ID ("steam_‹64-bit id›"), which is what the dedicated
        /// server writes when it saves the adminlist. An ID without a platform prefix is paired with ZNet's
        /// private Steam platform, read through a field reference; parsing already-canonical input gives
        /// back the same string.
        /// </summary>
        private static string CanonicalAdminId(string hostName)
        {
            try
            {
                PlatformUserID pid;
                if (!PlatformUserID.TryParse(hostName, out pid))
                {
                    if (_steamPlatform == null)
                        _steamPlatform = AccessTools.FieldRefAccess<ZNet, Platform>("m_steamPlatform");
                    pid = new PlatformUserID(_steamPlatform(ZNet.instance), hostName);
                }
                string canonical = pid.ToString();
                return string.IsNullOrEmpty(canonical) ? null : canonical;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Distinct names recently killed within a radius, most recent first.</summary>
        public static List<string> DeathsNear(Vector3 pos, float radius, long sinceUnix)
        {
            float r2 = radius * radius;
            return RecentDeaths
                .Where(d => d.Time >= sinceUnix && (d.Pos - pos).sqrMagnitude <= r2)
                .GroupBy(d => d.Name)
                .Select(g => g.Count() == 1 ? g.Key : g.Key + " x" + g.Count())
                .ToList();
        }

        /// <summary>The name of the connected player nearest to a point, if anyone is close enough to trust.</summary>
        public static string NearestPlayerName(Vector3 pos)
        {
            ZNet net = ZNet.instance;
            if (net == null) return null;

            string best = null;
            float bestSq = float.MaxValue;
            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                if (peer == null || peer.m_refPos.sqrMagnitude < 1f) continue;
                float d = (peer.m_refPos - pos).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = SafeText.Clean(peer.m_playerName, 40); }
            }

            if (best == null && !net.IsDedicated() && Player.m_localPlayer != null)
                best = SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40);
            return best;
        }

        private static Vector3 PositionOf(long sender)
        {
            ZNet net = ZNet.instance;
            ZNetPeer peer = net != null ? net.GetPeer(sender) : null;
            if (peer != null) return peer.m_refPos;
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        private sealed class DeathSpot
        {
            public long Time;
            public string Name;
            public Vector3 Pos;
        }

        private static PlayerRecord FindExact(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (PlayerRecord r in SkaldStore.Players.Values)
                if (string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        // ---------------------------------------------------------------------------------------------------
        // Identity

        private static long ResolveCharacterId(ZNetPeer peer)
        {
            long id = 0;
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan != null && peer.m_characterID != ZDOID.None)
            {
                ZDO zdo = zdoMan.GetZDO(peer.m_characterID);
                if (zdo != null) id = zdo.GetLong(ZDOVars.s_playerID, 0L);
            }
            if (id == 0) id = peer.m_playerID;

            if (id != 0 && KnownPeers.Add(peer.m_uid))
                SkaldPlugin.Log.LogInfo("Tracking " + peer.m_playerName + " as character " + id + ".");
            return id;
        }

        private static long ResolvePlayerId(long sender, long claimedId)
        {
            ZNet net = ZNet.instance;
            if (net == null) return 0;

            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null)
            {
                // The host playing their own world is asking about themselves. Their character exists,
                // so their reported identity can be trusted as it was before the handshake.
                return net.IsDedicated() ? 0 : claimedId;
            }

            long characterId = ResolveCharacterId(peer);
            if (characterId == 0)
            {
                // Character not spawned yet (early login). Holding one report until the next cycle is
                // the difference between a merged player and two split ones.
                if (HeldPeers.Add(sender))
                    SkaldPlugin.Log.LogWarning("Holding stats from " + peer.m_playerName + " until their character has spawned.");
                return 0;
            }

            if (claimedId != 0 && claimedId != characterId && MismatchPeers.Add(sender))
                SkaldPlugin.Log.LogWarning("Note: " + peer.m_playerName + " reported ID " + claimedId +
                    " but their character carries " + characterId + "; using the character's so all their progress stays on one profile.");

            return characterId;
        }

        private static string ResolvePeerName(long peerId)
        {
            ZNet net = ZNet.instance;
            if (net == null) return null;
            ZNetPeer peer = net.GetPeer(peerId);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) return SafeText.Clean(peer.m_playerName, 40);
            if (!net.IsDedicated() && Player.m_localPlayer != null)
                return SafeText.Clean(Player.m_localPlayer.GetPlayerName(), 40);
            return null;
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static int _statCount = -1;
        private static int PlayerStatTypeCount()
        {
            if (_statCount < 0) _statCount = Enum.GetValues(typeof(PlayerStatType)).Length;
            return _statCount;
        }

        private static AccessTools.FieldRef<ZNet, Platform> _steamPlatform;
    }
}
