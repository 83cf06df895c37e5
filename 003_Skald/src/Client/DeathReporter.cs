using System;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// Reports the local player's own deaths, with the type of the last hit and who dealt it.
    /// Only the local player is reported, so each death is reported once.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathReporter
    {
        static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (!SkaldConfig.DeathAnnouncements.Value) return;
                if (!ClientReporter.Acked) return;
                if (ZRoutedRpc.instance == null) return;

                var hitType = HitData.HitType.Undefined;
                string attackerName = null;
                string attackerKey = null;

                HitData lastHit = LastHit(__instance);
                if (lastHit != null)
                {
                    hitType = lastHit.m_hitType;
                    ResolveKiller(lastHit, out attackerName, out attackerKey);
                }

                var pkg = new ZPackage();
                pkg.Write(Net.Protocol.Version);
                pkg.Write((int)hitType);
                pkg.Write(attackerName ?? "");
                pkg.Write(attackerKey ?? "");

                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcDeath, pkg);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not report death: " + e.Message);
            }
        }

        /// <summary>
        /// The attacker's hover name, and a key: "player:" and the name for players, otherwise the
        /// character's internal name.
        /// </summary>
        static void ResolveKiller(HitData hit, out string name, out string key)
        {
            name = null;
            key = null;

            if (hit.m_attacker == ZDOID.None) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            GameObject go = scene.FindInstance(hit.m_attacker);
            if (go == null) return;

            Character character = go.GetComponent<Character>();
            if (character == null) return;

            name = character.GetHoverName();
            key = character is Player p ? "player:" + p.GetPlayerName() : character.m_name;
        }
    }
}
