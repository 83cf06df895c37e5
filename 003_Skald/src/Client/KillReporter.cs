using System;
using HarmonyLib;

namespace Skald.Client
{
    /// <summary>
    /// Reports every kill registered on this client. Which are announced is the server's config,
    /// not the client's.
    /// </summary>
    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    internal static class KillReporter
    {
        static void Postfix(string enemyName)
        {
            try
            {
                if (string.IsNullOrEmpty(enemyName)) return;
                if (!SkaldConfig.DeathAnnouncements.Value || !ClientReporter.Acked) return;
                if (ZRoutedRpc.instance == null) return;

                // The internal key plus this client's own localisation of it.
                Localization loc = Localization.instance;
                string caption = loc != null ? loc.Localize(enemyName) : enemyName;

                var pkg = new ZPackage();
                pkg.Write(Net.Protocol.Version);
                pkg.Write(enemyName);
                pkg.Write(caption ?? "");

                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcKill, pkg);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not report kill: " + e.Message);
            }
        }
    }
}
