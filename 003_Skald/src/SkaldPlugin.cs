using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Skald.Client;
using Skald.Net;
using Skald.Server;
using UnityEngine;

namespace Skald
{
    /// <summary>
    /// The plug-in: binds the config, applies the patches, and starts, ticks and stops the server half
    /// and the client half as the game comes and goes.
    /// </summary>
    [BepInPlugin(Guid, "Skald", Version.SkaldVersion)]
    public class SkaldPlugin : BaseUnityPlugin
    {
        public const string Guid = "skald";

        internal static ManualLogSource Log;

        private bool _serverUp;
        private bool _clientUp;

        private void Awake()
        {
            Log = Logger;
            SkaldConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(SkaldPlugin).Assembly);
            Log.LogInfo("Skald " + Version.SkaldVersion + " loaded.");
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            ZNet net = ZNet.instance;
            bool online = net != null && ZRoutedRpc.instance != null;
            bool server = online && net.IsServer() && net.GetWorld() != null;
            bool local = online && Player.m_localPlayer != null;

            if ((_serverUp && !server) || (_clientUp && !online)) Leave();

            if (server && !_serverUp)
            {
                _serverUp = true;
                SkaldRuntime.IsServer = true;
                Protocol.Register(true, !net.IsDedicated());
                ServerHub.Start();
                Watchdog.Start();
            }

            SkaldRuntime.HasLocalPlayer = local;
            if (local && !_clientUp)
            {
                _clientUp = true;
                Protocol.Register(server, true);
                ClientReporter.Start();
            }

            if (_serverUp)
            {
                ServerHub.Tick(dt);
                Watchdog.Tick(dt);
            }
            if (local)
            {
                ClientReporter.Tick(dt);
                PanelClient.Tick(dt);
            }
        }

        /// <summary>Stops both halves while the world still exists, and forgets the session.</summary>
        private void Leave()
        {
            if (_serverUp) ServerHub.Stop();
            Watchdog.Stop();
            ClientReporter.Stop();
            Protocol.Reset();
            PanelClient.Reset();
            PanelButton.Reset();
            ProgressBars.Reset();
            _serverUp = _clientUp = false;
            SkaldRuntime.IsServer = SkaldRuntime.HasLocalPlayer = false;
        }

        private void OnApplicationQuit() => Leave();

        private void OnDestroy() => Leave();
    }
}
