using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skald.Server;

/// <summary>
/// Raids as an event: someone's base is about to be attacked, and the
/// server is allowed to say so.
///
/// Runs only on the server. Whether the announcements also go to Discord
/// is a decision the operator makes in the config.
/// </summary>
[HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
internal static class Raids
{
    private const float CasualtyRadius = 150f;
    private const string GenericStart = "Something is coming for {target}'s base.";

    /// <summary>A line per event, so "an army of eikthyr" reads like a raid on someone's prized base and not a weather report.</summary>
    private static readonly Dictionary<string, string> StartLines = new()
    {
        { "army_eikthyr", "Boar and neck are massing on {target}'s base. Eikthyr sent them." },
        { "army_theelder", "The forest itself is walking toward {target}'s base." },
        { "army_bonemass", "Something rotten is marching on {target}'s base." },
        { "army_moder", "Drakes are circling {target}'s base. Bring a bow." },
        { "army_goblin", "Fulings are marching on {target}'s base, torches lit." },
        { "foresttrolls", "The ground is shaking near {target}'s base. Trolls." },
        { "skeletons", "The dead are clawing out of the ground near {target}'s base." },
        { "blobs", "Something wet and hungry is oozing toward {target}'s base." },
        { "wolves", "Wolves are circling {target}'s base. They smell supper." },
        { "surtlings", "Fire is falling on {target}'s base." },
        { "bats", "Bats are pouring out of the dark over {target}'s base." },
        { "army_seekers", "Seekers are swarming {target}'s base." },
        { "army_charred", "The Charred are marching on {target}'s base." },
    };

    private static string _active;
    private static string _target;
    private static Vector3 _pos;
    private static long _started;

    public static void Reset() => _active = null;

    private static void Postfix(RandomEvent ev, Vector3 pos)
    {
        try
        {
            if (!SkaldRuntime.IsServer || !SkaldConfig.RaidAnnouncements.Value) return;

            if (ev == null) { if (_active != null) End(); return; }
            if (_active != null) End();
            Start(ev.m_name ?? "", pos);
        }
        catch (Exception ex)
        {
            SkaldPlugin.Log.LogWarning("Raid announcement failed: " + ex.Message);
        }
    }

    private static void Start(string eventName, Vector3 pos)
    {
        _active = eventName;
        _pos = pos;
        _started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The nearest named player is taken as the owner of the base under
        // attack.
        _target = ServerHub.NearestPlayerName(pos);

        string line;
        if (!StartLines.TryGetValue(eventName.ToLowerInvariant(), out line)) line = GenericStart;
        string msg = line.Replace("{target}", _target ?? "someone");
        Announcer.Public(msg);
        if (SkaldConfig.RaidsToDiscord.Value)
            DiscordNotifier.Alert(AlertLevel.Warning, "Raid", msg + " (" + eventName + ")");
    }

    private static void End()
    {
        List<string> dead = ServerHub.DeathsNear(_pos, CasualtyRadius, _started);
        string who = _target ?? "someone";
        string msg = dead.Count == 0
            ? "The raid on " + who + "'s base is over. Everyone lived, somehow."
            : "The raid on " + who + "'s base is over. Casualties: " + dead.Count + " (" + string.Join(", ", dead) + ").";
        _active = null;
        Announcer.Public(msg);
        if (SkaldConfig.RaidsToDiscord.Value)
            DiscordNotifier.Alert(AlertLevel.Info, "Raid over", msg);
    }
}
