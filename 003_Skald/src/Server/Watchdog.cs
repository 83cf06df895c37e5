using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// The server's vital signs, sampled every few seconds.
    ///
    /// Everything here is read-only and cheap enough to run all day.
    /// </summary>
    internal static class Watchdog
    {
        // Frame alerts fire only after the condition has held for a configured number of
        // consecutive samples, so one long frame from a save doesn't page anyone.
        private static readonly Dictionary<string, Gate> Gates = new Dictionary<string, Gate>();

        private static bool _active;
        private static float _sampleTimer;
        private static float _frameAccum;
        private static int _frameCount;
        private static float _frameWorst;
        private static bool _saving;
        private static DateTime _saveStarted;
        private static Process _process;

        public static int LastZdos { get; private set; }
        public static long LastProcessMb { get; private set; }
        public static long LimitMb { get; private set; }
        public static float LastFrameMs { get; private set; }
        public static double LastSaveSeconds { get; private set; }
        public static bool HasSample { get; private set; }

        /// <summary>worst of anything we currently know about, for !why and !health</summary>
        public static AlertLevel Health
        {
            get
            {
                if (!HasSample) return AlertLevel.Info;
                if (LastFrameMs >= SkaldConfig.FrameCriticalMs.Value) return AlertLevel.Critical;
                if (LastProcessMb >= SkaldConfig.MemoryCriticalMb.Value) return AlertLevel.Critical;
                if (LastFrameMs >= SkaldConfig.FrameWarnMs.Value) return AlertLevel.Warning;
                if (LastProcessMb >= SkaldConfig.MemoryWarnMb.Value) return AlertLevel.Warning;
                if (LastSaveSeconds >= SkaldConfig.SaveWarnSeconds.Value) return AlertLevel.Warning;
                return AlertLevel.Recovery;   // green
            }
        }

        // ---- lifecycle ----

        public static void Start()
        {
            if (_active) return;
            _active = true;
            Gates.Clear();
            ResetSample();
            _sampleTimer = SkaldConfig.SampleIntervalSeconds.Value;

            try { _process = Process.GetCurrentProcess(); }
            catch (Exception) { _process = null; }

            ZNet.WorldSaveStarted += OnSaveStarted;
            ZNet.WorldSaveFinished += OnSaveFinished;
        }

        public static void Stop()
        {
            if (!_active) return;
            _active = false;

            ZNet.WorldSaveStarted -= OnSaveStarted;
            ZNet.WorldSaveFinished -= OnSaveFinished;
            _process = null;
            Gates.Clear();

            // A value you remember from another server is a lie when the arrow points at this one.
            HasSample = false;
        }

        /// <summary>Called every frame. Cheap: accumulates, and only samples on the interval.</summary>
        public static void Tick(float dt)
        {
            if (!_active || !SkaldConfig.WatchdogEnabled.Value) return;

            _frameAccum += dt;
            _frameCount++;
            if (dt > _frameWorst) _frameWorst = dt;

            _sampleTimer -= dt;
            if (_sampleTimer > 0f) return;
            _sampleTimer = SkaldConfig.SampleIntervalSeconds.Value;

            Sample();
            ResetSample();
        }

        private static void ResetSample()
        {
            _frameAccum = 0f;
            _frameCount = 0;
            _frameWorst = 0f;
        }

        // ---- sampling: the numbers the whole mod is built on ----

        private static void Sample()
        {
            if (_frameCount == 0) return;

            float avgMs = (_frameAccum / _frameCount) * 1000f;
            float worstMs = _frameWorst * 1000f;

            int zdos = 0;
            try { if (ZDOMan.instance != null) zdos = ZDOMan.instance.NrOfObjects(); }
            catch (Exception) { }

            // Who is actually on the server, and has to be simulated?
            int peers = 0;
            try { if (ZNet.instance != null) peers = ZNet.instance.GetPeerConnections(); }
            catch (Exception) { }

            // Managed memory vs the process's own working set.
            //
            // GetTotalMemory(false) only sees the C# heap, and Unity's native textures,
            // meshes and audio can be several times larger. The process number is the one
            // that has to drive alerts.
            long managedMb = GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024);
            long processMb = ProcessMemoryMb();

            LastZdos = zdos;
            LastProcessMb = processMb;
            LastFrameMs = avgMs;
            HasSample = true;

            HealthLog.Record(SkaldConfig.SampleIntervalSeconds.Value, zdos, processMb, avgMs, peers);

            SkaldPlugin.Log.LogDebug(
                $"frame avg {F(avgMs)}ms worst {F(worstMs)}ms | zdo {zdos} | peers {peers} | mem {processMb}MB (managed {managedMb}MB)");

            string load = $" (players {peers}, objects {N(zdos)})";

            // ---- frame time ----
            bool frameCritical = avgMs >= SkaldConfig.FrameCriticalMs.Value;
            bool frameWarn = avgMs >= SkaldConfig.FrameWarnMs.Value;
            Evaluate("frame", frameWarn, SkaldConfig.SustainedSamples.Value,
                frameCritical ? AlertLevel.Critical : AlertLevel.Warning,
                frameCritical ? "Server struggling" : "Server slowing down",
                $"Main loop averaged {F(avgMs)} ms per frame, worst {F(worstMs)} ms{load}.");

            // ---- memory ----
            // Only alert on it if we can actually read it. A reading of 0 means it's gone.
            if (processMb > 0)
            {
                bool memCritical = processMb >= SkaldConfig.MemoryCriticalMb.Value;
                bool memWarn = processMb >= SkaldConfig.MemoryWarnMb.Value;
                Evaluate("memory", memWarn, 1,
                    memCritical ? AlertLevel.Critical : AlertLevel.Warning,
                    memCritical ? "Server memory critical" : "Server memory high",
                    $"Using {N(processMb)} MB" + (LimitMb > 0 ? $" of the server's {N(LimitMb)} MB" : "") +
                    $" (warning at {N(SkaldConfig.MemoryWarnMb.Value)}, critical at {N(SkaldConfig.MemoryCriticalMb.Value)}), managed heap {N(managedMb)} MB{load}." +
                    (memCritical ? " A restart before it runs out is cheaper than a crash." : ""));
            }

            // ---- world growth ----
            // Once the count crosses the line, ask what it is made of. That only happens while no
            // census result exists yet, so it costs nothing in the steady state.
            int objectLimit = SkaldConfig.ObjectAlertCount.Value;
            if (objectLimit > 0)
            {
                bool tooMany = zdos >= objectLimit;
                if (tooMany && WorldCensus.Summary(top: 3) == null)
                    WorldCensus.RequestNow();

                string breakdown = WorldCensus.Summary(top: 3);
                CensusSnapshot snapshot = WorldCensus.Latest;
                Hotspot worst = snapshot != null && snapshot.Hotspots.Count > 0 ? snapshot.Hotspots[0] : null;

                Evaluate("zdo_count", tooMany, 1, AlertLevel.Warning,
                    "World object count high",
                    $"The world holds {N(zdos)} networked objects" +
                    (breakdown != null ? $", mainly {breakdown}. " : ". Skald is counting what they are; the next alert will say. ") +
                    (worst != null ? $"The busiest area is {worst.Describe()}. " : "") +
                    "This is what makes saves slow and memory climb. Use !world in game for the full breakdown.");
            }
        }

        // ---- world save duration ----

        private static void OnSaveStarted()
        {
            _saving = true;
            _saveStarted = DateTime.UtcNow;
        }

        private static void OnSaveFinished()
        {
            if (!_saving) return;
            _saving = false;
            if (!_active || !SkaldConfig.WatchdogEnabled.Value) return;

            double seconds = (DateTime.UtcNow - _saveStarted).TotalSeconds;
            LastSaveSeconds = seconds;

            SkaldPlugin.Log.LogDebug($"world save took {F((float)seconds)}s");

            HealthLog.RecordSave(seconds);

            Evaluate("save_slow", seconds >= SkaldConfig.SaveWarnSeconds.Value, 1, AlertLevel.Warning,
                "World save is slow",
                $"The last world save took {F((float)seconds)} seconds. Players feel this as a freeze.");
        }

        /// <summary>
        /// The whole alerting state machine lives here.
        ///
        /// A condition alerts only once it has been bad for the required number of consecutive
        /// samples, alerts once per episode and once more if it worsens to a higher level, respects
        /// the cooldown between episodes, and announces recovery when it clears.
        /// </summary>
        private static void Evaluate(string key, bool bad, int requiredSamples, AlertLevel level,
            string title, string message)
        {
            if (!Gates.TryGetValue(key, out Gate gate))
            {
                gate = new Gate();
                Gates[key] = gate;
            }

            if (!bad)
            {
                gate.Streak = 0;

                // Announce recovery only if we were alarming, and never hammer.
                if (gate.Firing)
                {
                    gate.Firing = false;
                    DiscordNotifier.Alert(AlertLevel.Recovery, "Recovered: " + title, "Back within normal limits.");
                    SkaldPlugin.Log.LogInfo($"Watchdog recovered: {key}");
                }
                return;
            }

            gate.Streak++;
            if (gate.Streak < requiredSamples) return;
            if (gate.Firing && level <= gate.Level) return;   // already told them, at this level or worse

            // Cooldown so a server hovering around a threshold can't send a steady stream,
            // even across a gap in the bad readings. A worsening within an episode is sent at once.
            TimeSpan cooldown = TimeSpan.FromMinutes(SkaldConfig.AlertCooldownMinutes.Value);
            if (!gate.Firing && DateTime.UtcNow - gate.LastSent < cooldown) return;

            gate.Firing = true;
            gate.Level = level;
            gate.LastSent = DateTime.UtcNow;
            SkaldPlugin.Log.LogWarning($"Watchdog: {title} - {message}");
            DiscordNotifier.Alert(level, title, message);
        }

        // ---- memory ----

        /// <summary>
        /// Process memory in MB, or 0 if it cannot be read. Also records the known limit, if any.
        /// </summary>
        private static long ProcessMemoryMb()
        {
            long mb = MemoryProbe.ReadMb(_process, out long limit);
            LimitMb = limit;
            return mb;
        }

        // ---- formatting ----

        private static string N(long v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        private static string F(float v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        private sealed class Gate
        {
            public int Streak;
            public bool Firing;
            public AlertLevel Level;
            public DateTime LastSent = DateTime.MinValue;
        }
    }
}
