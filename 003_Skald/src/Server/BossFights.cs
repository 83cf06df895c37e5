using System;
using System.Collections.Generic;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Announces a boss reported down by a client: how long the fight took, when that is believable, and who died near
    /// the boss while it lasted.
    /// </summary>
    static class BossFights
    {
        /// <summary>
        /// How close to the boss a death must be to count as a casualty. Deliberately generous: too wide and somebody
        /// fighting something else nearby gets counted; too tight and a genuine fatality is missed.
        /// </summary>
        const float CasualtyRadius = 120f;

        /// <summary>A duration beyond this is not believed, and the fight is treated as unmeasured.</summary>
        const double MaxFightSeconds = 7200;

        /// <summary>How far back deaths are counted when the fight's duration is not known.</summary>
        const double UnknownFightWindow = 1800;

        static readonly Dictionary<string, long> RecentlyReported = new Dictionary<string, long>();

        /// <summary>
        /// A client reports that a boss went down. Each trophy is announced at most once a minute.
        /// </summary>
        public static void OnBossDown(long sender, ZPackage pkg)
        {
            if (!SkaldConfig.BossSummaries.Value || !SkaldStore.Loaded) return;
            if (!Throttle.Allow(sender, "boss", Throttle.Boss)) return;

            string trophy, boss;
            double seconds;
            Vector3 position;
            try
            {
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                trophy = SafeText.Clean(pkg.ReadString(), 60);
                boss = SafeText.Clean(pkg.ReadString(), 40);
                seconds = pkg.ReadDouble();
                position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            }
            catch (Exception e) { SkaldPlugin.Log.LogError("Bad Skald boss report: " + e.Message); return; }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (RecentlyReported.TryGetValue(trophy, out var last) && now - last < 60) return;
            RecentlyReported[trophy] = now;

            // A missing or implausible duration falls back to the fixed window and is left out of the message.
            var measured = seconds > 0 && seconds <= MaxFightSeconds;
            var window = measured ? seconds : UnknownFightWindow;
            var dead = ServerHub.DeathsNear(position, CasualtyRadius, now - (long)window - 15);

            var name = string.IsNullOrEmpty(boss) ? "The boss" : boss;
            var message = Describe(name, measured ? seconds : -1, dead);

            Announcer.Public(message);
            if (SkaldConfig.DiscordAnnounceAchievements.Value)
                DiscordNotifier.Alert(AlertLevel.Info, "Boss down", message);
        }

        public static string Describe(string boss, double seconds, List<string> dead)
        {
            var head = seconds > 0 ? boss + " fell after a " + Duration(seconds) + " fight." : boss + " has fallen.";
            if (dead.Count == 0) return head + " No one died. Suspicious.";
            return head + " Casualties: " + dead.Count + " (" + string.Join(", ", dead) + ").";
        }

        /// <summary>Seconds under ninety seconds, minutes under ninety minutes, then hours.</summary>
        static string Duration(double seconds)
        {
            if (seconds < 90) return Math.Max(1, (int)Math.Round(seconds)) + "-second";
            if (seconds < 90 * 60) return ((int)Math.Round(seconds / 60.0)) + "-minute";
            return ((int)Math.Round(seconds / 3600.0)) + "-hour";
        }
    }
}
