// The host's part of the plug-in loader: finds every [BepInPlugin] class in the assemblies beside the host,
// honours [BepInIncompatibility], puts each plug-in on a GameObject of its own and calls its private Awake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class PluginLoader
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        static readonly string[] NotPlugins = { "Host", "Game", "UnityEngine", "BepInEx", "0Harmony" };

        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>Loads and starts the plug-ins found in <paramref name="folder"/>; returns those started.</summary>
        public static List<BaseUnityPlugin> LoadAll(string folder)
        {
            var types = new List<(Type type, BepInPlugin meta)>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(dll);
                if (NotPlugins.Contains(name) || name.StartsWith("System.") || name.StartsWith("Microsoft.") || name.StartsWith("xunit") || name.StartsWith("testhost")) continue;
                Assembly asm;
                try { asm = Assembly.LoadFrom(dll); }
                catch (BadImageFormatException) { continue; }
                Type[] found;
                try { found = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { found = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in found)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        types.Add((t, meta));
            }

            var guids = new HashSet<string>(types.Select(t => t.meta.GUID));
            var started = new List<BaseUnityPlugin>();
            foreach (var (type, meta) in types)
            {
                if (Plugins.Any(p => p.Info.GUID == meta.GUID)) continue;
                string clash = type.GetCustomAttributes<BepInIncompatibility>().Select(i => i.IncompatibilityGUID).FirstOrDefault(guids.Contains);
                if (clash != null)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it is incompatible with: {clash}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                // Each plug-in gets a GameObject of its own, named by its GUID; BepInEx 5 puts
                // every plug-in on one manager object and also orders them by [BepInDependency],
                // which is skipped here.
                var go = new GameObject(meta.GUID);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                Plugins.Add(plugin);
                started.Add(plugin);
                Call(plugin, "Awake");
            }
            return started;
        }

        /// <summary>Calls a plug-in's message method (Awake, Update, OnDestroy ...) as the engine does, if it has one.</summary>
        public static void Call(BaseUnityPlugin plugin, string method)
        {
            MethodInfo m = plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // A disabled plug-in gets no call here, Awake included, while Unity runs Awake whether
            // the component is enabled or not.
            if (m == null || !plugin.enabled) return;
            try { m.Invoke(plugin, null); }
            catch (TargetInvocationException e) { Log.LogError($"{plugin.Info.Name}.{method}: {e.InnerException}"); }
        }
    }
}
