// The host's part for Skald: loads the game's main scene once the network is up, prints what a player sees
// (chat lines, centre messages), and the commands that reach Skald's jobs: a profile stat, a world key, the
// player's position and a chat line.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Host
{
    public static partial class Commands
    {
        static readonly Regex Markup = new Regex("<[^>]*>");

        /// <summary>Before the start: the main scene loads once the network is up, as the game's scene holds both.</summary>
        [ModuleInitializer]
        internal static void LoadGameScene()
        {
            Program.BeforeUpdate += dt =>
            {
                if (ZNet.instance != null && Game.instance == null) Game.Load(new PlayerProfile(Program.Options?.Player));
            };
            Terminal.LineAdded += (terminal, line) => System.Console.WriteLine("[chat] " + Markup.Replace(line, ""));
            MessageHud.MessageShown += (type, text) => System.Console.WriteLine("[" + type + "] " + Markup.Replace(text, ""));
        }

        static partial void AddSkald()
        {
            Add("stat", "stat NAME VALUE", a =>
            {
                PlayerProfile profile = Game.instance?.GetPlayerProfile();
                if (Player.m_localPlayer == null || profile == null) { System.Console.WriteLine("No local player."); return; }
                var stat = Enum.Parse<PlayerStatType>(a[0], true);
                profile.m_playerStats[stat] = float.Parse(a[1], CultureInfo.InvariantCulture);
                System.Console.WriteLine(stat + " = " + profile.GetStat(stat).ToString(CultureInfo.InvariantCulture));
            });
            Add("globalkey", "globalkey KEY", a =>
            {
                if (ZoneSystem.instance == null) { System.Console.WriteLine("No world."); return; }
                ZoneSystem.instance.SetGlobalKey(a[0]);
            });
            Add("goto", "goto X Z", a =>
            {
                if (Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                float x = float.Parse(a[0], CultureInfo.InvariantCulture), z = float.Parse(a[1], CultureInfo.InvariantCulture);
                float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
                Player.m_localPlayer.transform.position = new Vector3(x, y, z);
                System.Console.WriteLine("At " + Player.m_localPlayer.transform.position +
                    (WorldGenerator.instance != null ? " in " + WorldGenerator.instance.GetBiome(x, z) : ""));
            });
            Add("chat", "chat TEXT", a =>
            {
                if (Chat.instance == null || Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                Chat.instance.SendText(string.Join(" ", a));
            });
        }
    }
}
