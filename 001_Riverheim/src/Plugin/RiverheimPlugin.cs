/*
 * Plugs a custom world generator into the game through Harmony patches and keeps saves and
 * multiplayer peers consistent with it. Awake applies the patches and binds the two performance
 * settings that BuildPipeline later reads. When a custom, non-menu world is pregenerated, a
 * pipeline turns the seed and stored settings into a renderer that is attached to the
 * WorldGenerator. The height, biome and forest-factor prefixes answer from that renderer and fall
 * back to vanilla when none is attached. The save and load transpilers add a header and settings
 * to the world file, and the network patches exchange plugin versions and the server's world
 * settings during the handshake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Riverheim.Configuration;
using Riverheim.Pipeline;
using Riverheim.Plugin.Rendering;
using Riverheim.Rendering;
using UnityEngine;
using DebugLogger = Riverheim.Util.Debug.Logger;

namespace Riverheim.Plugin;
using World = global::World;

[BepInPlugin(GUID, PLUGIN_NAME, PLUGIN_VERSION)]
[BepInIncompatibility(GUID_INCOMPATIBLE)]
[BepInIncompatibility("BetterContinents")]
public class RiverheimPlugin : BaseUnityPlugin
{
    /// <summary>
    /// This build uses the stable GUID and declares the unstable one incompatible, so BepInEx will
    /// not load the two side by side.
    /// </summary>
    private const string GUID_STABLE = "dev.weldetia.riverheim.stable";
    private const string GUID_UNSTABLE = "dev.weldetia.riverheim.unstable";

    private const string GUID = GUID_STABLE;
    private const string GUID_INCOMPATIBLE = GUID_UNSTABLE;
    private const string PLUGIN_NAME = "Riverheim";
    private const string PLUGIN_VERSION = "1.2.0";
    /// <summary>
    /// The generator id is the plugin GUID. It is written into world files and peer info and
    /// compared verbatim on read, so changing GUID makes existing saves and servers fail ReadHeader
    /// and ReadWorldData.
    /// </summary>
    private const string WORLDGEN_ID = GUID;

    private static ConfigEntry<bool> parallelGeneration = null!;
    private static ConfigEntry<bool> pipelineCaching = null!;


    public void Awake()
    {
        new Harmony(GUID).PatchAll();

        parallelGeneration = Config.Bind(
            "Performance",
            "Parallel generation",
            true,
            "Whether world generation should compute across multiple threads in parallel. Disabling this makes generation slower but easier to debug.");

        pipelineCaching = Config.Bind(
            "Performance",
            "Pipeline caching",
            false,
            "Significantly increases memory usage to cache generation intermediates. Doesn't speed up generation unless you're using another mod to reload");

        // Routes the generator's logger into this plugin's BepInEx log. A level other than Info,
        // Warning or Error throws instead of being dropped.
        DebugLogger.SetLogger((level, message) =>
        {
            switch (level)
            {
                case DebugLogger.LogLevel.Info:
                    Logger.LogInfo(message);
                    break;
                case DebugLogger.LogLevel.Warning:
                    Logger.LogWarning(message);
                    break;
                case DebugLogger.LogLevel.Error:
                    Logger.LogError(message);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        });
    }

    [HarmonyPatch(typeof(WorldGenerator))]
    private static class WorldGeneratorPatch
    {
        /// <summary>
        /// A fresh pipeline is built for each custom pregeneration and exports only the renderer
        /// stage output. With caching off (the default), the pipeline is told to clear
        /// intermediates it no longer needs, trading recomputation for memory.
        /// </summary>
        private static GeneratorPipeline BuildPipeline()
        {
            string[] exports = [WorldRendererStage.OUTPUT];

            GeneratorPipeline pipeline = new GeneratorPipeline.Builder(exports)
                .SetParallel(parallelGeneration.Value)
                .SetClearUnneededCache(!pipelineCaching.Value)
                .Build();

            pipeline.PipelineCompleted += evt =>
            {
                DebugLogger.LogInfo($"World generation completed in {evt.duration.TotalMilliseconds:0.}ms");
            };

            pipeline.TaskCompleted += evt =>
            {
                string giveUpString = "";
                string names = string.Join(", ", evt.resources);
                string duration = evt.duration.TotalMilliseconds.ToString("0.");

                DebugLogger.LogInfo(evt.cached
                    ? $"[{evt.progress} / {pipeline.Length}] {names} retrieved from cache"
                    : $"[{evt.progress} / {pipeline.Length}] {names} computed in {duration}ms {giveUpString}");
            };

            return pipeline;
        }

        /// <summary>
        /// Returning true lets vanilla pregeneration run, for menu worlds and worlds flagged
        /// non-custom. Returning false skips it once a renderer is attached.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.Pregenerate))]
        private static bool Pregenerate(WorldGenerator __instance)
        {
            World world = __instance.m_world;

            if (world.m_menu)
            {
                return true;
            }

            if (!world.IsCustomWorldgen())
            {
                DebugLogger.LogInfo($"World '{world.m_name}' does not use Riverheim worldgen, generating with vanilla");
                return true;
            }

            // Zero aborts generation with an exception instead of being passed to
            // pipeline.Compute.
            if (world.m_seed == 0)
            {
                throw new InvalidOperationException(
                    $"Seed is 0 for world '{world.m_name}', but it is not a menu world");
            }

            GeneratorPipeline pipeline = BuildPipeline();

            WorldSettings settings = world.GetSettings();

            DebugLogger.LogInfo(
                $"Generating world '{world.m_name}'/{world.m_seed} with preset: '{settings.Preset}' v.{settings.PresetVersion}...");
            // The config is resolved from the world's preset and version. GetResult reads the
            // exported renderer as soon as Compute returns.
            pipeline.Compute(world.m_seed, ConfigManager.GetConfig(settings));

            // Storing the renderer on this WorldGenerator is what activates every query prefix
            // below; worlds that never reach this line keep vanilla behaviour.
            __instance.SetRenderer(new ValheimWorldRenderer(
                pipeline.GetResult<WorldRenderer>(WorldRendererStage.OUTPUT),
                30f));

            return false;
        }

        /// <summary>
        /// The biome argument is ignored, so the height and mask come from the renderer alone for
        /// every biome.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetBiomeHeight))]
        private static bool GetBiomeHeight(WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy,
            out Color mask, ref float __result)
        {
            // Out parameters must be assigned before any return, including the return true that
            // hands control back to vanilla.
            mask = Color.black;

            ValheimWorldRenderer? renderer = __instance.GetRenderer();
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetHeight(wx, wy, out mask);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetHeight), typeof(float), typeof(float))]
        private static bool GetHeight(WorldGenerator __instance, float wx, float wy, ref float __result)
        {
            ValheimWorldRenderer? renderer = __instance.GetRenderer();
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetHeight(wx, wy, out _);
            return false;
        }

        /// <summary>
        /// The argument types and the Out marker select the three-parameter overload, so this
        /// prefix does not bind to the two-float one.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetHeight), new[] { typeof(float), typeof(float), typeof(Color) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        private static bool GetHeightWithMask(WorldGenerator __instance, float wx, float wy, out Color mask,
            ref float __result)
        {
            mask = Color.black;

            ValheimWorldRenderer? renderer = __instance.GetRenderer();
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetHeight(wx, wy, out mask);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetBiome), typeof(float), typeof(float), typeof(float), typeof(bool))]
        private static bool GetBiome(WorldGenerator __instance, float wx, float wy, ref Heightmap.Biome __result)
        {
            ValheimWorldRenderer? renderer = __instance.GetRenderer();
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetBiome(wx, wy);
            return false;
        }

        /// <summary>
        /// This prefix takes no __instance and reads the generator from WorldGenerator.instance.
        /// The position's x and z are passed as the renderer's two horizontal coordinates.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetForestFactor))]
        private static bool GetForestFactor(ref Vector3 pos, ref float __result)
        {
            ValheimWorldRenderer? renderer = WorldGenerator.instance.GetRenderer(); // ugly but hey?
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetForestFactor(pos.x, pos.z);
            return false;
        }

        /// <summary>
        /// Answered by the same renderer.GetHeight call as GetHeight, not by a dedicated Ashlands
        /// path.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetAshlandsHeight))]
        private static bool GetAshlandsHeight(WorldGenerator __instance, float wx, float wy, out Color mask,
            ref float __result)
        {
            mask = Color.black;

            ValheimWorldRenderer? renderer = __instance.GetRenderer();
            if (renderer == null)
            {
                return true;
            }

            __result = renderer.GetHeight(wx, wy, out mask);
            return false;
        }
    }


    /// <summary>
    /// Extends the world file format. Saving inserts a header after the package is created and the
    /// settings after the world version. Loading checks both at the same positions and jumps away
    /// from normal loading when either check fails.
    /// </summary>
    [HarmonyPatch(typeof(World))]
    private static class WorldSaveLoadPatch
    {
        /// <summary>
        /// ReadHeader compares the first int of the package against this value, so a file saved
        /// without the header is rejected at this step.
        /// </summary>
        private const int CUSTOM_WORLDGEN_MARKER = -1;

        private static void Log(string message)
        {
            DebugLogger.LogInfo(message);
        }

        private static void WriteHeader(ZPackage package)
        {
            package.Write(CUSTOM_WORLDGEN_MARKER); // 0
            package.Write(WORLDGEN_ID); // 1 
        }

        /// <summary>
        /// Reads in write order: the marker int, then the generator id string. A mismatch in either
        /// logs and returns false, which the load transpiler turns into a branch.
        /// </summary>
        private static bool ReadHeader(ZPackage package)
        {
            int marker = package.ReadInt();

            if (marker != CUSTOM_WORLDGEN_MARKER)
            {
                Log($"World doesn't have custom worldgen marker {CUSTOM_WORLDGEN_MARKER}, instead got: {marker}, skipping");
                return false;
            }

            string gen = package.ReadString();

            if (gen != WORLDGEN_ID)
            {
                Log($"Custom worldgen '{gen}' does not match '{WORLDGEN_ID}', skipping");
                return false;
            }

            return true;
        }

        private static void WriteWorldSettings(ZPackage package, World world)
        {
            package.Write(world.GetSettings());
        }

        /// <summary>
        /// Only WorldSettingSerialization.Error becomes a false result. Any other exception from
        /// reading or SetSettings propagates.
        /// </summary>
        private static bool ReadWorldSettings(ZPackage package, World world)
        {
            try
            {
                world.SetSettings(package.ReadWorldSettings());
            }
            catch (WorldSettingSerialization.Error e)
            {
                Log($"World settings malformed or unsupported: {e.Message}, skipping");
                return false;
            }

            return true;
        }


        [HarmonyTranspiler]
        [HarmonyPatch(nameof(World.SaveWorldFWLData), new[] { typeof(DateTime), typeof(FileWriter) },
            new[] { ArgumentType.Normal, ArgumentType.Out })]
        private static IEnumerable<CodeInstruction> TranspileWorldSave(IEnumerable<CodeInstruction> instructions)
        {
            // The helpers hand back the instructions that load the package and the world, and
            // re-emitting those loads supplies the arguments for the inserted calls. The load
            // transpiler must read the header and settings at the matching positions.
            CodeMatcher matcher = new CodeMatcher(instructions)
                .AdvanceToAfterZPackageConstructor(out CodeInstruction package)
                .InsertAndAdvance(package)
                .InsertAndAdvance(CodeInstruction.Call(() => WriteHeader(default!)))
                .AdvanceToAfterWorldVersionWrite(out CodeInstruction world)
                .InsertAndAdvance(package)
                .InsertAndAdvance(world)
                .InsertAndAdvance(CodeInstruction.Call(() => WriteWorldSettings(default!, default!)))
                .DebugLog();

            return matcher.InstructionEnumeration();
        }

        [HarmonyTranspiler]
        [HarmonyPatch(nameof(World.LoadWorld))]
        private static IEnumerable<CodeInstruction> TranspileWorldLoad(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            // MatchBadVersionWorldConstructor captures the failure label, and Start rewinds so the
            // later searches begin at the first instruction. Each Brfalse_S consumes the bool from
            // ReadHeader or ReadWorldSettings and jumps to that label when it is false.
            CodeMatcher matcher = new CodeMatcher(instructions, generator)
                .MatchBadVersionWorldConstructor(out Label label)
                .Start()
                .AdvanceToAfterZPackageConstructor(out CodeInstruction package)
                .InsertAndAdvance(package)
                .InsertAndAdvance(CodeInstruction.Call(() => ReadHeader(default!)))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Brfalse_S, label))
                .AdvanceToAfterDefaultWorldConstructor(out CodeInstruction world)
                .InsertAndAdvance(package)
                .InsertAndAdvance(world)
                .InsertAndAdvance(CodeInstruction.Call(() => ReadWorldSettings(default!, default!)))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Brfalse_S, label))
                .DebugLog();

            return matcher.InstructionEnumeration();
        }
    }

    /// <summary>
    /// Makes a by-name lookup load an existing, non-deleted save through the patched LoadWorld. A
    /// missing save leaves __result untouched.
    /// </summary>
    [HarmonyPatch(typeof(World))]
    private static class WorldServerLoadPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(World.GetCreateWorld))]
        private static void GetCreateWorld(ref World __result, string name, FileHelpers.FileSource source)
        {
            if (!SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) || save.IsDeleted)
            {
                return;
            }

            __result = World.LoadWorld(save);
            if (__result.m_dataError == World.SaveDataError.None)
            {
                return;
            }

            // Any data error other than None throws instead of returning a world that failed to
            // load.
            throw new Exception($"Failed to load world with name \"{name}\", data error {__result.m_dataError}.");
        }
    }


    /// <summary>
    /// Requires both peers to run a build with the same major and minor version, and carries the
    /// server's world settings in the peer info package.
    /// </summary>
    [HarmonyPatch(typeof(ZNet))]
    private static class ZNetPatch
    {
        private static readonly Version LocalVersion = new Version(PLUGIN_VERSION);

        /// <summary>
        /// Holds the remote version for each connection. The table is keyed by the ZRpc object and
        /// does not keep closed connections alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ZRpc, Version?> PeerVersions = [];

        /// <summary>
        /// The patch level is ignored: local 1.2.0 accepts 1.2.7 but rejects 1.3.0 or 2.2.0.
        /// </summary>
        private static bool VersionIsCompatible(Version remoteVersion)
        {
            return LocalVersion.Major == remoteVersion.Major && LocalVersion.Minor == remoteVersion.Minor;
        }

        /// <summary>
        /// Records the version before checking it, so the peer info gates can look it up later. A
        /// mismatch sends ErrorVersion back through the Error RPC.
        /// </summary>
        private static void RPC_AssertModVersion(ZRpc sender, string versionString)
        {
            Version remoteVersion = new Version(versionString);
            PeerVersions.Add(sender, remoteVersion);

            if (VersionIsCompatible(remoteVersion))
            {
                return;
            }

            DebugLogger.LogWarning($"Riverheim plugin version mismatch! Local version: {LocalVersion}, remote: {remoteVersion}");
            sender.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        }

        /// <summary>
        /// VeryHigh priority runs these prefixes ahead of lower-priority prefixes on the same
        /// methods. Both handshake sides announce the local version to the other.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZNet.OnNewConnection))]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            peer.m_rpc.Register("AssertRiverheimVersion",
                new Action<ZRpc, string>(RPC_AssertModVersion));
        }

        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZNet.RPC_ClientHandshake))]
        private static void RPC_ClientHandshake(ZNet __instance, ZRpc rpc)
        {
            rpc.Invoke("AssertRiverheimVersion", PLUGIN_VERSION);
        }

        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZNet.RPC_ServerHandshake))]
        private static void RPC_ServerHandshake(ZNet __instance, ZRpc rpc)
        {
            rpc.Invoke("AssertRiverheimVersion", PLUGIN_VERSION);
        }

        /// <summary>
        /// This is the client-side gate. Peer info is sent only when the server's version was
        /// recorded and is compatible. Otherwise the client disconnects and vanilla SendPeerInfo is
        /// skipped. When no version has been recorded, TryGetValue fails and the peer counts as a
        /// mismatch.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZNet.SendPeerInfo))]
        private static bool SendPeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (ZNet.instance.IsServer())
            {
                return true;
            }

            if (PeerVersions.TryGetValue(rpc, out Version? remoteVersion) && VersionIsCompatible(remoteVersion))
            {
                return true;
            }

            DebugLogger.LogWarning($"Riverheim plugin version mismatch! Local version: {LocalVersion}, remote: {remoteVersion}");
            rpc.Invoke("Disconnect");
            return false;
        }

        /// <summary>
        /// Mirrors SendPeerInfo on the server. A client with a missing or incompatible version gets
        /// ErrorVersion, and vanilla handling is skipped.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ZNet.RPC_PeerInfo))]
        private static bool RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (!ZNet.instance.IsServer())
            {
                return true;
            }

            // server: got the client version, check if its correct
            if (PeerVersions.TryGetValue(rpc, out Version? remoteVersion) && VersionIsCompatible(remoteVersion))
            {
                return true;
            }

            DebugLogger.LogWarning($"Riverheim plugin version mismatch! Local version: {LocalVersion}, remote: {remoteVersion}");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }


        /// <summary>
        /// Writes a bool for custom worldgen, followed by the generator id and settings only when
        /// that bool is true. ReadWorldData reads the same fields in the same order.
        /// </summary>
        private static void WriteWorldData(ZPackage package)
        {
            World world = ZNet.World;
            bool customWorldgen = world.IsCustomWorldgen();

            package.Write(customWorldgen);

            if (!customWorldgen)
            {
                return;
            }

            package.Write(WORLDGEN_ID);
            package.Write(world.GetSettings());
        }

        /// <summary>
        /// Returning false means the connection was refused, and the transpiled RPC_PeerInfo then
        /// returns at once.
        /// </summary>
        private static bool ReadWorldData(ZPackage package, ZRpc rpc)
        {
            World world = ZNet.World;

            // The seed check runs before any read, so a refused world leaves the rest of the
            // package unread.
            if (world.m_seed == 0)
            {
                return RefuseWorld(rpc, $"Server world '{world.m_name}' has no seed");
            }

            bool serverCustomWorldgen = package.ReadBool();

            // Clears the local flag, so Pregenerate and the query prefixes fall back to vanilla
            // for this world.
            if (!serverCustomWorldgen)
            {
                DebugLogger.LogInfo("Server world does not use custom worldgen, deferring to vanilla generation");
                world.SetCustomWorldgen(false);
                return true;
            }

            string genId = package.ReadString();

            if (genId != WORLDGEN_ID)
            {
                return RefuseWorld(rpc, $"Server custom worldgen '{genId}' does not match '{WORLDGEN_ID}'");
            }

            WorldSettings settings;
            try
            {
                settings = package.ReadWorldSettings();
            }
            catch (WorldSettingSerialization.Error e)
            {
                return RefuseWorld(rpc, $"World settings malformed or unsupported: {e.Message}");
            }

            // Replaces the settings chosen from the world name, so the client generates with the
            // server's preset and version.
            world.SetSettings(settings);

            DebugLogger.LogInfo(
                $"Joining world '{world.m_name}' with preset '{settings.Preset}' v.{settings.PresetVersion}");
            return true;
        }

        /// <summary>
        /// Reports the refusal as a version error, asks the peer to disconnect, and returns false
        /// for the caller to pass on.
        /// </summary>
        private static bool RefuseWorld(ZRpc rpc, string reason)
        {
            DebugLogger.LogError($"Refusing to join server world: {reason}");
            ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
            rpc.Invoke("Disconnect");
            return false;
        }


        [HarmonyTranspiler]
        [HarmonyPatch(nameof(ZNet.SendPeerInfo))]
        private static IEnumerable<CodeInstruction> TranspileSendPeerInfo(IEnumerable<CodeInstruction> instructions)
        {
            // Inserts WriteWorldData right after the world generator version is written, reloading
            // the package captured at its constructor. No branch is needed because writing never
            // refuses.
            CodeMatcher matcher = new CodeMatcher(instructions)
                .AdvanceToAfterZPackageConstructor(out CodeInstruction package)
                .AdvanceToAfterWorldGenVersionWrite()
                .InsertAndAdvance(package)
                .InsertAndAdvance(CodeInstruction.Call(() => WriteWorldData(default!)))
                .DebugLog();

            return matcher.InstructionEnumeration();
        }

        [HarmonyTranspiler]
        [HarmonyPatch(nameof(ZNet.RPC_PeerInfo))]
        private static IEnumerable<CodeInstruction> TranspileRpcPeerInfo(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            // CreateLabel marks the instruction after the vanilla read. The inserted code passes
            // argument 2 as the package and argument 1 as the rpc, and Brtrue_S jumps over the
            // inserted Ret to the label. A false result reaches Ret, which ends RPC_PeerInfo
            // before the rest of vanilla handling.
            CodeMatcher matcher = new CodeMatcher(instructions, generator)
                .AdvanceToAfterWorldGenVersionRead()
                .CreateLabel(out Label label)
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_2))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_1))
                .InsertAndAdvance(CodeInstruction.Call(() => ReadWorldData(default!, default!)))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Brtrue_S, label))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ret))
                .DebugLog();

            return matcher.InstructionEnumeration();
        }
    }
}
