using Skald.Server;
using Skald.Client;

namespace Skald.Net
{
    /// <summary>
    /// The wire format.
    ///
    /// Server and every client must be the same build. Bump Version on any change to the
    /// ZPackage layout.
    /// </summary>
    internal static class Protocol
    {
        public const int Version = 3;

        public const string RpcHello = "Skald_Hello";
        public const string RpcReport = "Skald_Report";
        public const string RpcDeath = "Skald_Death";
        public const string RpcKill = "Skald_Kill";
        public const string RpcBossDown = "Skald_BossDown";
        public const string RpcCommand = "Skald_Command";
        public const string RpcPanel = "Skald_Panel";
        public const string RpcAck = "Skald_Ack";
        public const string RpcShow = "Skald_Show";
        public const string RpcPanelData = "Skald_PanelData";

        private static bool _registered;

        /// <summary>
        /// Register the handlers this peer is prepared to receive: the server half on the server,
        /// the client half where there is a local player. Runs once until Reset.
        /// </summary>
        public static void Register(bool isServer, bool hasLocalPlayer)
        {
            if (_registered) return;

            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            if (isServer)
            {
                rpc.Register<ZPackage>(RpcHello, ServerHub.OnHello);
                rpc.Register<ZPackage>(RpcReport, ServerHub.OnReport);
                rpc.Register<ZPackage>(RpcDeath, ServerHub.OnDeath);
                rpc.Register<ZPackage>(RpcKill, ServerHub.OnKill);
                rpc.Register<ZPackage>(RpcBossDown, BossFights.OnBossDown);
                rpc.Register<ZPackage>(RpcCommand, Commands.OnCommand);
                rpc.Register<ZPackage>(RpcPanel, ServerHub.OnPanelRequest);
            }

            if (hasLocalPlayer)
            {
                rpc.Register<ZPackage>(RpcAck, ClientReporter.OnAck);
                rpc.Register<ZPackage>(RpcShow, ClientDisplay.OnShow);
                rpc.Register<ZPackage>(RpcPanelData, PanelClient.OnPanel);
            }

            _registered = true;
        }

        public static void Reset() => _registered = false;
    }
}
