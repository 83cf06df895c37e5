// The host's commands for the fights that Skald tells of: the local player's death by a cause (and a killer),
// a creature's kill, a boss's fall and a raid's start and end.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Host
{
    static class SkaldGameplayCommands
    {
        static Vector3 s_raidPos;

        [ModuleInitializer]
        internal static void AddCommands()
        {
            Commands.Add("die", "die CAUSE [KILLER] (EnemyHit, PlayerHit, Fall, Drowning ... any HitData.HitType)", a =>
            {
                if (Player.m_localPlayer == null || ZNetScene.instance == null) { System.Console.WriteLine("No local player."); return; }
                var hit = new HitData { m_hitType = Enum.Parse<HitData.HitType>(a[0], true) };
                string killer = string.Join(" ", a.Skip(1));
                if (killer.Length > 0)
                {
                    Character attacker = ZNetScene.instance.SpawnCharacter(killer, player: hit.m_hitType == HitData.HitType.PlayerHit);
                    hit.m_attacker = attacker.GetComponent<ZNetView>().GetZDO().m_uid;
                }
                Player.m_localPlayer.Die(hit);
                System.Console.WriteLine("Died: " + hit.m_hitType + (killer.Length > 0 ? " by " + killer : ""));
            });
            Commands.Add("kill", "kill CREATURE", a =>
            {
                if (Game.instance == null || Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                // The kill goes straight to the RPC handler on this process with the local UID,
                // not through the network.
                Game.instance.RPC_RegisterKill(ZNet.GetUID(), string.Join(" ", a));
                System.Console.WriteLine("Killed: " + string.Join(" ", a));
            });
            Commands.Add("boss", "boss NAME [SECONDS]", a =>
            {
                if (ZNetScene.instance == null || Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                Character boss = ZNetScene.instance.SpawnCharacter(a[0], boss: true);
                float fight = a.Length > 1 ? float.Parse(a[1], CultureInfo.InvariantCulture) : 0f;
                System.Console.WriteLine("Boss fight: " + boss.m_name + " falls in " + fight.ToString(CultureInfo.InvariantCulture) + " s");
                Action<float> fall = null;
                fall = dt =>
                {
                    // With no SECONDS the boss falls on the first frame after spawning; a boss
                    // already gone only unhooks, and the Die call is skipped.
                    if (boss != null && boss.GetComponent<BaseAI>().GetTimeSinceSpawned().TotalSeconds < fight) return;
                    Program.AfterUpdate -= fall;
                    boss?.Die(new HitData { m_hitType = HitData.HitType.PlayerHit });
                };
                Program.AfterUpdate += fall;
            });
            Commands.Add("raid", "raid EVENT | raid end", a =>
            {
                if (RandEventSystem.instance == null || !ZNet.instance.IsServer()) { System.Console.WriteLine("Only a server starts raids."); return; }
                if (a[0].Equals("end", StringComparison.OrdinalIgnoreCase)) { RandEventSystem.instance.SetRandomEvent(null, s_raidPos); return; }
                ZNetPeer peer = ZNet.instance.GetConnectedPeers().FirstOrDefault();
                s_raidPos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : peer != null ? peer.m_refPos : Vector3.zero;
                RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = a[0] }, s_raidPos);
                System.Console.WriteLine("Raid: " + a[0] + " at " + s_raidPos);
            });
        }
    }
}
