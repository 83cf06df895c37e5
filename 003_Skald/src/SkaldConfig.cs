using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Skald
{
    /// <summary>Every setting Skald reads, bound to the plug-in's .cfg file.</summary>
    internal static class SkaldConfig
    {
        // General
        public static ConfigEntry<bool> AnnounceInChat;
        public static ConfigEntry<string> AnnouncerName;
        public static ConfigEntry<float> StartupGraceSeconds;
        public static ConfigEntry<bool> DeathAnnouncements;
        public static ConfigEntry<bool> ChatCommands;
        public static ConfigEntry<bool> BossSummaries;
        public static ConfigEntry<bool> RaidAnnouncements;
        public static ConfigEntry<bool> ReturnMessages;
        public static ConfigEntry<float> ReturnAfterDays;
        public static ConfigEntry<bool> WhileYouWereAway;
        public static ConfigEntry<float> CatchupMinHours;

        // Achievements
        public static ConfigEntry<bool> AchievementsEnabled;
        public static ConfigEntry<bool> CountLifetimeStats;
        public static ConfigEntry<bool> FirstToReach;
        public static ConfigEntry<bool> StreaksEnabled;
        public static ConfigEntry<int> StreakEndMentionDays;
        public static ConfigEntry<bool> NemesisEnabled;
        public static ConfigEntry<int> NemesisThreshold;

        // Discord
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<bool> DiscordAnnounceAchievements;
        public static ConfigEntry<bool> DeathsToDiscord;
        public static ConfigEntry<bool> RaidsToDiscord;
        public static ConfigEntry<bool> WeeklyRecap;
        public static ConfigEntry<DayOfWeek> RecapDay;
        public static ConfigEntry<int> RecapHour;
        public static ConfigEntry<bool> LiveStatus;
        public static ConfigEntry<string> StatusWebhookUrl;
        public static ConfigEntry<string> StatusServerName;
        public static ConfigEntry<int> LiveStatusIntervalSeconds;

        // Watchdog
        public static ConfigEntry<bool> WatchdogEnabled;
        public static ConfigEntry<float> SampleIntervalSeconds;
        public static ConfigEntry<float> FrameWarnMs;
        public static ConfigEntry<float> FrameCriticalMs;
        public static ConfigEntry<int> SustainedSamples;
        public static ConfigEntry<int> MemoryWarnMb;
        public static ConfigEntry<int> MemoryCriticalMb;
        public static ConfigEntry<int> ObjectAlertCount;
        public static ConfigEntry<float> SaveWarnSeconds;
        public static ConfigEntry<float> AlertCooldownMinutes;
        public static ConfigEntry<bool> WorldCensus;
        public static ConfigEntry<float> CensusIntervalHours;

        // Client
        public static ConfigEntry<float> ReportIntervalSeconds;
        public static ConfigEntry<KeyboardShortcut> PanelKey;
        public static ConfigEntry<bool> PanelIcon;
        public static ConfigEntry<bool> PanelButtonExtendPanel;
        public static ConfigEntry<float> PanelButtonOffsetX;
        public static ConfigEntry<float> PanelButtonOffsetY;

        public static void Bind(ConfigFile cfg)
        {
            const string G = "1. General", A = "2. Achievements", D = "3. Discord", W = "4. Watchdog", C = "5. Client";

            AnnounceInChat = cfg.Bind(G, "AnnounceInChat", true, "Show Skald's announcements (achievements, deaths, streaks, raids) in every Skald player's chat.");
            AnnouncerName = cfg.Bind(G, "AnnouncerName", "Skald", "The name announcements are shown under (up to 24 characters).");
            StartupGraceSeconds = cfg.Bind(G, "StartupGraceSeconds", 30f, "Seconds after the state loads before achievements, streaks and return greetings are announced, so a restart does not replay them.");
            DeathAnnouncements = cfg.Bind(G, "DeathAnnouncements", true, "Announce each death with a line about how it happened, and report deaths and kills from this client.");
            ChatCommands = cfg.Bind(G, "ChatCommands", true, "Answer !skald, !deaths, !top, !world and !recap typed in chat.");
            BossSummaries = cfg.Bind(G, "BossSummaries", true, "Announce how long a boss fight took and who died in it.");
            RaidAnnouncements = cfg.Bind(G, "RaidAnnouncements", true, "Announce raids as they start and end.");
            ReturnMessages = cfg.Bind(G, "ReturnMessages", true, "Greet a player who comes back after a long absence.");
            ReturnAfterDays = cfg.Bind(G, "ReturnAfterDays", 7f, "Days away before a returning player is greeted.");
            WhileYouWereAway = cfg.Bind(G, "WhileYouWereAway", true, "Tell a returning player privately what happened while they were away.");
            CatchupMinHours = cfg.Bind(G, "CatchupMinHours", 12f, "Hours away before the private catch-up is sent.");

            AchievementsEnabled = cfg.Bind(A, "AchievementsEnabled", true, "Track achievements. The catalogue is config/Skald/achievements.json, written on the first start.");
            CountLifetimeStats = cfg.Bind(A, "CountLifetimeStats", false, "Count a character's whole history towards stat achievements, instead of the progress made on this server since Skald first saw them.");
            FirstToReach = cfg.Bind(A, "FirstToReach", true, "Name the first player on the server to set foot in each biome.");
            StreaksEnabled = cfg.Bind(A, "StreaksEnabled", true, "Count in-game days survived without dying, with a line at each milestone.");
            StreakEndMentionDays = cfg.Bind(A, "StreakEndMentionDays", 5, "A death that ends a streak at least this many days long says so.");
            NemesisEnabled = cfg.Bind(A, "NemesisEnabled", true, "Declare a nemesis when the same kind of killer claims a player again and again.");
            NemesisThreshold = cfg.Bind(A, "NemesisThreshold", 3, "Deaths to the same killer before it becomes a nemesis.");

            DiscordWebhookUrl = cfg.Bind(D, "DiscordWebhookUrl", "", "Discord webhook URL (https://...) for announcements and alerts. Empty: no Discord.");
            DiscordAnnounceAchievements = cfg.Bind(D, "DiscordAnnounceAchievements", true, "Post achievements and boss kills to Discord.");
            DeathsToDiscord = cfg.Bind(D, "DeathsToDiscord", false, "Post deaths and grudges to Discord.");
            RaidsToDiscord = cfg.Bind(D, "RaidsToDiscord", true, "Post raids to Discord.");
            WeeklyRecap = cfg.Bind(D, "WeeklyRecap", true, "Post a weekly recap to Discord.");
            RecapDay = cfg.Bind(D, "RecapDay", DayOfWeek.Sunday, "Day of the weekly recap.");
            RecapHour = cfg.Bind(D, "RecapHour", 18, "Hour of the weekly recap (0-23, server local time).");
            LiveStatus = cfg.Bind(D, "LiveStatus", false, "Keep one Discord message up to date with the server's state and who is on.");
            StatusWebhookUrl = cfg.Bind(D, "StatusWebhookUrl", "", "Webhook URL for the live status message. Empty: use DiscordWebhookUrl.");
            StatusServerName = cfg.Bind(D, "StatusServerName", "", "Server name shown in the live status. Empty: the server's own name, else the world's.");
            LiveStatusIntervalSeconds = cfg.Bind(D, "LiveStatusIntervalSeconds", 300, "Seconds between live status updates (at least 30).");

            WatchdogEnabled = cfg.Bind(W, "WatchdogEnabled", true, "Sample frame time, memory, objects and saves, and alert on Discord when they go bad.");
            SampleIntervalSeconds = cfg.Bind(W, "SampleIntervalSeconds", 10f, "Seconds between watchdog samples.");
            FrameWarnMs = cfg.Bind(W, "FrameWarnMs", 50f, "Average frame time (ms) that raises a warning.");
            FrameCriticalMs = cfg.Bind(W, "FrameCriticalMs", 100f, "Average frame time (ms) that is critical.");
            SustainedSamples = cfg.Bind(W, "SustainedSamples", 3, "Consecutive bad samples before a frame time alert, so one long frame from a save does not alert.");
            MemoryWarnMb = cfg.Bind(W, "MemoryWarnMb", 8192, "Process memory (MB) that raises a warning.");
            MemoryCriticalMb = cfg.Bind(W, "MemoryCriticalMb", 12288, "Process memory (MB) that is critical.");
            ObjectAlertCount = cfg.Bind(W, "ObjectAlertCount", 1000000, "World object count that raises an alert. 0: off.");
            SaveWarnSeconds = cfg.Bind(W, "SaveWarnSeconds", 10f, "World save duration (seconds) that raises a warning.");
            AlertCooldownMinutes = cfg.Bind(W, "AlertCooldownMinutes", 30f, "Minutes before the same alert is posted again.");
            WorldCensus = cfg.Bind(W, "WorldCensus", true, "Count what the world is made of now and then, for !world and the recap.");
            CensusIntervalHours = cfg.Bind(W, "CensusIntervalHours", 6f, "Hours between world counts (at least 0.25).");

            ReportIntervalSeconds = cfg.Bind(C, "ReportIntervalSeconds", 30f, "Seconds between this client's stat reports.");
            PanelKey = cfg.Bind(C, "PanelKey", new KeyboardShortcut(KeyCode.F10), "Key that opens and closes the Skald panel.");
            PanelIcon = cfg.Bind(C, "PanelIcon", true, "Put a Skald button on the inventory screen.");
            PanelButtonExtendPanel = cfg.Bind(C, "PanelButtonExtendPanel", true, "Put the button on the left of the row of inventory icons, widening its panel; false puts it on the right.");
            PanelButtonOffsetX = cfg.Bind(C, "PanelButtonOffsetX", 0f, "Nudges the button sideways (pixels).");
            PanelButtonOffsetY = cfg.Bind(C, "PanelButtonOffsetY", 0f, "Nudges the button up or down (pixels).");
        }
    }
}
