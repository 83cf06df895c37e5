namespace Skald
{
    internal static class Version
    {
        public const string SkaldVersion = "0.4.0";
    }

    /// <summary>Where this process stands, kept current by the plug-in each frame.</summary>
    internal static class SkaldRuntime
    {
        /// <summary>True while this process runs a server with Skald's server half started.</summary>
        public static bool IsServer;
        /// <summary>True while there is a local player, so messages for this process can be shown here.</summary>
        public static bool HasLocalPlayer;
    }

    /// <summary>How a Skald_Show message is shown; sent as an int.</summary>
    internal enum ShowStyle { Chat, Banner, Private }
}
