// The start: a console program that plays the game's part. It sets the loader's root, loads the plug-ins
// beside it, starts the game (a server, a client or neither), then runs frames and reads typed commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Host
{
    public sealed class HostOptions
    {
        public string Root = "run";
        public string ServerWorld;
        public int Seed;
        public int Port = 2456;
        public string Player;
        public string Connect;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i++])
                {
                    case "--root": o.Root = value; break;
                    case "--server": o.ServerWorld = value; break;
                    case "--seed": o.Seed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--port": o.Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--player": o.Player = value; break;
                    case "--connect": o.Connect = value; break;
                    default: throw new ArgumentException("unknown option " + args[i - 1]);
                }
            }
            return o;
        }
    }

    public static partial class Program
    {
        public static HostOptions Options { get; private set; }
        static readonly BlockingCollection<string> s_input = new BlockingCollection<string>();
        static volatile bool s_quit;
        static float s_waitUntil;
        static int s_lag;

        /// <summary>Per frame, before the plug-ins' Update: the game's own work (network, world).</summary>
        public static event Action<float> BeforeUpdate;
        /// <summary>Per frame, after the plug-ins' Update.</summary>
        public static event Action<float> AfterUpdate;

        public static int Main(string[] args)
        {
            try { Options = HostOptions.Parse(args); }
            catch (Exception e) { System.Console.Error.WriteLine(e.Message); return 2; }
            Paths.SetRoot(Options.Root);
            PluginLoader.LoadAll(AppContext.BaseDirectory);
            try { StartGame(Options); }
            catch (Exception e) { System.Console.WriteLine("Game start failed: " + e.Message); return 1; }
            new Thread(ReadInput) { IsBackground = true }.Start();
            Run();
            return 0;
        }

        static partial void StartGame(HostOptions options);
        static partial void StopGame();

        static void ReadInput()
        {
            string line;
            while ((line = System.Console.ReadLine()) != null) s_input.Add(line);
            s_input.Add("quit");
        }

        static void Run()
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!s_quit)
            {
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)Math.Min(now - last, 1.0 / 3.0));
                last = now;
                while (!s_quit && Time.realtimeSinceStartup >= s_waitUntil && s_input.TryTake(out string line))
                    Commands.Run(line);
                Thread.Sleep(15 + s_lag);
            }
            Quit();
        }

        /// <summary>One frame: keys, clock, the game's work, every plug-in's Update.</summary>
        public static void Frame(float dt)
        {
            Input.NextFrame();
            Time.Advance(dt);
            BeforeUpdate?.Invoke(dt);
            foreach (BaseUnityPlugin p in PluginLoader.Plugins) PluginLoader.Call(p, "Update");
            AfterUpdate?.Invoke(dt);
        }

        /// <summary>Holds the typed commands back for this many seconds while frames go on.</summary>
        public static void Wait(float seconds) => s_waitUntil = Time.realtimeSinceStartup + seconds;

        /// <summary>Makes each frame this many milliseconds longer, as a loaded server's are.</summary>
        public static void Lag(int ms) => s_lag = ms;

        public static void RequestQuit() => s_quit = true;

        static void Quit()
        {
            foreach (BaseUnityPlugin p in PluginLoader.Plugins) PluginLoader.Call(p, "OnApplicationQuit");
            StopGame();
            foreach (BaseUnityPlugin p in PluginLoader.Plugins) PluginLoader.Call(p, "OnDestroy");
        }
    }
}
