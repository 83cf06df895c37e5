using System;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// Reports boss deaths to the server.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossReporter
    {
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsBoss()) return;
                if (!ClientReporter.Acked || ZRoutedRpc.instance == null) return;

                // Only the owner reports, or a multiplayer kill is announced once per client.
                ZNetView zview = __instance.GetComponent<ZNetView>();
                if (zview == null || !zview.IsOwner()) return;

                // Seconds since the boss spawned; -1 when it has no AI to ask.
                double seconds = -1.0;
                BaseAI ai = __instance.GetComponent<BaseAI>();
                if (ai != null) seconds = ai.GetTimeSinceSpawned().TotalSeconds;

                Vector3 where = __instance.transform.position;

                var pkg = new ZPackage();
                pkg.Write(Net.Protocol.Version);
                pkg.Write(__instance.m_name ?? "");
                pkg.Write(__instance.GetHoverName() ?? "");
                pkg.Write(seconds);
                pkg.Write(where.x);
                pkg.Write(where.y);
                pkg.Write(where.z);

                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcBossDown, pkg);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not report boss death: " + e.Message);
            }
        }
    }
}
