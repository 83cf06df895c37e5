// The host's part for what Skald's watchdog and census count: the scene's prefabs once the main scene is loaded,
// a server's zones filled around its players each frame, and the command that builds pieces.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Host
{
    static class SkaldWorldCommands
    {
        static ZNetScene s_scene;

        [ModuleInitializer]
        internal static void Start()
        {
            Program.BeforeUpdate += dt =>
            {
                if (ZNetScene.instance != null && ZNetScene.instance != s_scene) (s_scene = ZNetScene.instance).RegisterPrefabs();
                ZoneSystem.instance?.UpdateZones();
            };
            Commands.Add("build", "build PIECE COUNT (wood_wall, wood_floor, piece_chest_wood)", a =>
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null) { System.Console.WriteLine("No local player."); return; }
                GameObject prefab = ZNetScene.instance.GetPrefab(a[0].GetStableHashCode());
                if (prefab?.GetComponent<Piece>() == null) throw new ArgumentException("not a piece: " + a[0]);
                int count = int.Parse(a[1], CultureInfo.InvariantCulture), side = (int)Math.Ceiling(Math.Sqrt(count));
                Vector3 at = player.transform.position;
                for (int i = 0; i < count; i++)
                    player.PlacePiece(prefab, new Vector3(at.x + 2f * (i % side - side / 2), at.y, at.z + 2f * (i / side - side / 2)));
                System.Console.WriteLine("Built " + count + " " + a[0] + " around " + at);
            });
        }
    }
}
