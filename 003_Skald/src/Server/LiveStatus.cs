using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Skald.Util;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Keeps a Discord message up to date with the server's state.
    ///
    /// One message showing who is on and what state the server is in, edited in place on
    /// each update. The "Updated" stamp uses Discord's `<t:UNIX:R>` format, so each viewer
    /// sees it relative to their own clock.
    /// </summary>
    internal static class LiveStatus
    {
        static float _timer;
        static DateTime _started;
        static int _busy;

        // Learned on the background thread, stored by the main one: SkaldStore is
        // not safe to touch from elsewhere.
        static volatile string _learnedId;
        static volatile bool _forgetId;

        static FieldInfo _serverName;
        static bool _warned;

        public static void Start()
        {
            _started = DateTime.UtcNow;
            _timer = 20; // first update shortly after the world is up, without waiting a full cycle
            _learnedId = null;
            _forgetId = false;
        }

        public static void Stop()
        {
            if (!Enabled() || !SkaldStore.Loaded) return;
            Collect();
            string id = CurrentId();
            if (id == null) return;

            // Synchronous, abort after 4s. This runs at Shutdown, often with the process
            // already on its way out - a queued request would just die with it.
            try
            {
                string response;
                DiscordNotifier.Http("PATCH", MessageUrl(Url(), id), Build(offline: true), 4000, out response);
            }
            catch (Exception)
            {
                // Going down anyway.
            }
        }

        public static void Tick(float dt)
        {
            Collect();
            if (!Enabled()) return;

            _timer -= dt;
            if (_timer > 0) return;
            _timer = Math.Max(30, SkaldConfig.LiveStatusIntervalSeconds.Value);

            // One at a time. If an update overruns the interval we wait for it rather than
            // queueing a stack of them.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;

            string url = Url();
            string id = CurrentId();
            string json;
            try
            {
                json = Build(false);
            }
            catch (Exception e)
            {
                _busy = 0;
                SkaldPlugin.Log.LogWarning("Could not build the Discord status: " + e.Message);
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => Send(url, id, json));
        }

        static bool Enabled()
        {
            if (!SkaldConfig.LiveStatus.Value) return false;
            string url = Url();
            return !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        static string Url()
        {
            string own = SkaldConfig.StatusWebhookUrl.Value;
            if (!string.IsNullOrEmpty(own)) return own;
            return SkaldConfig.DiscordWebhookUrl.Value;
        }

        static string CurrentId()
        {
            WorldRecord world = SkaldStore.World;
            if (string.IsNullOrEmpty(world.StatusMessage)) return null;

            // A different webhook gets a fresh message rather than patching one posted
            // through another.
            if (world.StatusWebhook != Fingerprint(Url())) return null;

            return world.StatusMessage;
        }

        /// <summary>
        /// Stores on the main thread what the background send learned, since SkaldStore
        /// cannot be touched off the main thread.
        /// </summary>
        static void Collect()
        {
            if (!SkaldStore.Loaded) return;

            if (_forgetId)
            {
                _forgetId = false;
                SkaldStore.World.StatusMessage = "";
                SkaldStore.MarkDirty();
            }

            string id = _learnedId;
            if (id == null) return;
            _learnedId = null;
            SkaldStore.World.StatusMessage = id;
            SkaldStore.World.StatusWebhook = Fingerprint(Url());
            SkaldStore.MarkDirty();
        }

        static void Send(string url, string id, string json)
        {
            try
            {
                string response;
                if (id != null)
                {
                    int status = DiscordNotifier.Http("PATCH", MessageUrl(url, id), json, 10000, out response);
                    if (status >= 200 && status < 300) return;

                    if (status != 404)
                    {
                        Warn("Discord refused the status update (HTTP " + status + ").");
                        return;
                    }
                    _forgetId = true; // the message was deleted - post a new one, once
                }

                int posted = DiscordNotifier.Http("POST", WithQuery(url, "wait=true"), json, 10000, out response);
                if (posted < 200 || posted >= 300)
                {
                    Warn("Discord refused the status message (HTTP " + posted + "). Check the webhook URL.");
                    return;
                }

                // Pinning is left to the host.
                string newId = Json.Parse(response).GetString("id", null);
                if (!string.IsNullOrEmpty(newId))
                {
                    _learnedId = newId;
                    SkaldPlugin.Log.LogInfo("Posted the Discord status message. Pin it in Discord to keep it handy.");
                }
            }
            catch (Exception e)
            {
                Warn("Discord status update failed: " + e.Message);
            }
            finally
            {
                _busy = 0;
            }
        }

        /// <summary>Warns once per session; later failures stay quiet.</summary>
        static void Warn(string message)
        {
            if (_warned) return;
            _warned = true;
            SkaldPlugin.Log.LogWarning(DiscordNotifier.Redact(message) + " Further failures stay quiet.");
        }

        static string MessageUrl(string url, string messageId)
        {
            // The query string comes off before the message address is built, and goes back on.
            int q = url.IndexOf('?');
            string baseUrl = (q >= 0 ? url.Substring(0, q) : url).TrimEnd('/');
            string query = q >= 0 ? url.Substring(q) : "";
            return baseUrl + "/messages/" + messageId + query;
        }

        static string WithQuery(string url, string pair)
        {
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + pair;
        }

        /// <summary>FNV-1a, 32-bit - readable and far more than enough to compare two strings.</summary>
        public static string Fingerprint(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char c in url)
                {
                    hash = (hash ^ c) * 16777619u;
                }
                return hash.ToString("x8");
            }
        }

        public static string Build(bool offline)
        {
            string name = ServerName();
            AlertLevel level = Watchdog.Health;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            string dot, word;
            int color;
            if (offline) { dot = "⚫"; word = "offline"; color = 0x4F545C; }
            else switch (level)
            {
                case AlertLevel.Critical: dot = "🔴"; word = "struggling"; color = 0xD1495B; break;
                case AlertLevel.Warning:  dot = "🟡"; word = "under strain"; color = 0xE0A458; break;
                case AlertLevel.Recovery: dot = "🟢"; word = "running smoothly"; color = 0x5B8C5A; break;
                default:                  dot = "⚪"; word = "starting up"; color = 0x5A7D9A; break;
            }

            var embed = JsonValue.NewObject();
            embed.Set("title", JsonValue.Of(dot + " " + name + " is " + word));
            embed.Set("color", JsonValue.Of(color));

            var fields = JsonValue.NewArray();

            if (offline)
            {
                // Once it is gone there is nothing worth the noise beyond when it went.
                embed.Set("description", JsonValue.Of("Shut down <t:" + now + ":R>."));
            }
            else
            {
                List<string> players = OnlinePlayers();
                embed.Set("description", JsonValue.Of(
                    (players.Count == 0 ? "Nobody online." : "**" + players.Count + " online:** " + string.Join(", ", players))
                    + "\nUpdated <t:" + now + ":R>"));

                int day = Day();
                if (day > 0) fields.Add(Field("Day", day.ToString(CultureInfo.InvariantCulture), true));
                fields.Add(Field("Uptime", Uptime(DateTime.UtcNow - _started), true));

                if (Watchdog.HasSample)
                {
                    fields.Add(Field("Frame time", Watchdog.LastFrameMs.ToString("0", CultureInfo.InvariantCulture) + " ms", true));

                    if (Watchdog.LastProcessMb > 0)
                        fields.Add(Field("Memory", N(Watchdog.LastProcessMb) + " / "
                                   + N(Watchdog.LimitMb > 0 ? Watchdog.LimitMb : SkaldConfig.MemoryCriticalMb.Value) + " MB", true));

                    fields.Add(Field("World objects", N(Watchdog.LastZdos), true));
                }

                if (Watchdog.LastSaveSeconds > 0)
                    fields.Add(Field("Last save", Watchdog.LastSaveSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s", true));

                CensusSnapshot snapshot = WorldCensus.Latest;
                if (snapshot != null && snapshot.Hotspots.Count > 0)
                    fields.Add(Field("Busiest area", snapshot.Hotspots[0].Describe(), false));
            }

            embed.Set("fields", fields);

            var footer = JsonValue.NewObject();
            footer.Set("text", JsonValue.Of("Skald " + Skald.Version.SkaldVersion
                                            + (offline ? "" : " · updates every few minutes; if it stops, the server is down")));
            embed.Set("footer", footer);

            var embeds = JsonValue.NewArray();
            embeds.Add(embed);

            var payload = JsonValue.NewObject();
            payload.Set("embeds", embeds);

            // No mentions: names in the message must not ping anyone.
            var noMentions = JsonValue.NewObject();
            noMentions.Set("parse", JsonValue.NewArray());
            payload.Set("allowed_mentions", noMentions);

            return Json.Write(payload, 0);
        }

        static JsonValue Field(string name, string value, bool inline)
        {
            var f = JsonValue.NewObject();
            f.Set("name", JsonValue.Of(name));
            f.Set("value", JsonValue.Of(value.Length > 1000 ? value.Substring(0, 1000) : value));
            f.Set("inline", JsonValue.Of(inline));
            return f;
        }

        static List<string> OnlinePlayers()
        {
            var names = new List<string>();
            try
            {
                ZNet net = ZNet.instance;
                if (net != null)
                {
                    foreach (ZNetPeer peer in net.GetPeers())
                        if (!string.IsNullOrEmpty(peer.m_playerName))
                            names.Add(SafeText.Clean(peer.m_playerName, 40));
                }

                // On a listen/singleplayer host the host itself is not in the peer list.
                Player local = Player.m_localPlayer;
                if (local != null) names.Add(SafeText.Clean(local.GetPlayerName(), 40));
            }
            catch (Exception)
            {
                // Whatever was gathered so far is still shown.
            }

            return names
                .Distinct()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        static int Day()
        {
            try { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The configured status name, else ZNet's private m_ServerName, else the world name,
        /// else a generic fallback.
        /// </summary>
        static string ServerName()
        {
            string set = SkaldConfig.StatusServerName.Value;
            if (!string.IsNullOrEmpty(set)) return SafeText.Clean(set, 60);

            try
            {
                if (_serverName == null) _serverName = AccessTools.Field(typeof(ZNet), "m_ServerName");
                string name = _serverName != null ? _serverName.GetValue(null) as string : null;
                if (!string.IsNullOrEmpty(name)) return SafeText.Clean(name, 60);
            }
            catch (Exception) { }

            try
            {
                string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
                if (!string.IsNullOrEmpty(world)) return SafeText.Clean(world, 60);
            }
            catch (Exception) { }

            return "The server";
        }

        public static string Uptime(TimeSpan span)
        {
            if (span.TotalMinutes < 1) return "just started";
            if (span.TotalHours < 1) return ((int)span.TotalMinutes) + " min";
            if (span.TotalDays < 1) return ((int)span.TotalHours) + " h " + span.Minutes + " min";
            return ((int)span.TotalDays) + " d " + span.Hours + " h";
        }

        static string N(long v) { return v.ToString("N0", CultureInfo.InvariantCulture); }
    }
}
