// The host's portrait part: keys, the local player's equipment, and the player's preview as the game's
// inventory UI shows it (a RawImage named AzuEPI_PlayerPreviewImg whose RenderTexture this stand-in for the
// renderer paints each frame: a plain figure coloured by what the player wears).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Commands
    {
        static partial void AddPortrait()
        {
            // Unity's Input has no Press method; this stub's takes the key named by the command,
            // parsed into a KeyCode without regard to case.
            Add("key", "key KEYNAME", a => Input.Press(Enum.Parse<KeyCode>(a[0], true)));
            Add("equip", "equip ITEM (helmet, chest, legs, shoulder, utility, hands, customization)", a => Equip(a[0], true));
            Add("unequip", "unequip ITEM", a => Equip(a[0], false));
        }

        /// <summary>Puts on (or takes off) the local player's item of this type; the first of a type is made at once.</summary>
        static void Equip(string typeName, bool on)
        {
            var type = Enum.Parse<ItemType>(typeName, true);
            Player player = Player.m_localPlayer;
            if (player == null) { System.Console.WriteLine("No local player."); return; }
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == type);
            if (on)
            {
                if (item == null)
                {
                    item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(type + "Leather") };
                    item.m_shared.m_itemType = type;
                    item.m_shared.m_name = "$item_" + type.ToString().ToLowerInvariant() + "_leather";
                }
                player.EquipItem(item);
            }
            else player.UnequipItem(item);
            System.Console.WriteLine((on ? "Equipped: " : "Unequipped: ") + (item == null ? "nothing" : item.m_shared.m_name));
        }
    }

    static class PlayerPreview
    {
        const int Size = 64;
        static readonly Color32 Sky = new Color32(70, 90, 120, 255), Skin = new Color32(225, 180, 150, 255), Linen = new Color32(200, 190, 160, 255);

        // Where each slot sits on the figure (x0, y0, x1, y1 inclusive, row 0 at the bottom) and its colour when bare.
        static readonly (ItemType slot, Color32 bare, int[] rect)[] s_figure =
        {
            (ItemType.Legs, Linen, new[] { 24, 6, 30, 25, 33, 6, 39, 25 }),
            (ItemType.Chest, Linen, new[] { 22, 26, 41, 41, 17, 28, 21, 41, 42, 28, 46, 41 }),
            (ItemType.Hands, Skin, new[] { 17, 22, 21, 27, 42, 22, 46, 27 }),
            (ItemType.Utility, Linen, new[] { 22, 26, 41, 28 }),
            (ItemType.Shoulder, Linen, new[] { 18, 38, 45, 41 }),
            (ItemType.Customization, Skin, new[] { 28, 42, 35, 45 }),
            (ItemType.Helmet, new Color32(120, 80, 40, 255), new[] { 27, 53, 36, 57 }),
        };

        [ModuleInitializer]
        internal static void Subscribe() => Player.LocalPlayerSpawned += Show;

        static void Show(Player player)
        {
            var go = new GameObject("AzuEPI_PlayerPreviewImg", typeof(RawImage));
            var texture = new RenderTexture(Size, Size, 24) { name = "AzuEPI_PlayerPreviewRT" };
            go.GetComponent<RawImage>().texture = texture;
            Action<float> paint = null;
            paint = dt =>
            {
                if (player == null) { Program.AfterUpdate -= paint; UnityEngine.Object.Destroy(go); UnityEngine.Object.Destroy(texture); return; }
                Paint(player, texture);
            };
            Paint(player, texture);
            Program.AfterUpdate += paint;
        }

        /// <summary>
        /// Where Unity would render the player's model through a camera, this writes flat colours
        /// straight into the pixel array that this stub's RenderTexture exposes and Unity's lacks:
        /// sky over all 64x64, a face, then each slot's rectangles in the worn item's colour or the
        /// bare one.
        /// </summary>
        static void Paint(Player player, RenderTexture texture)
        {
            Color32[] px = texture.pixels;
            Fill(px, new[] { 0, 0, Size - 1, Size - 1 }, Sky);
            Fill(px, new[] { 27, 42, 36, 55 }, Skin);
            var worn = player.GetInventory().GetEquippedItems();
            foreach (var (slot, bare, rect) in s_figure)
            {
                ItemDrop.ItemData item = worn.FirstOrDefault(i => i.m_shared.m_itemType == slot);
                Fill(px, rect, item == null ? bare : ColourOf(item));
            }
        }

        static Color32 ColourOf(ItemDrop.ItemData item)
        {
            uint h = 2166136261;
            foreach (char c in (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") + item.m_shared.m_name + item.m_quality + "/" + item.m_variant)
                h = (h ^ c) * 16777619;
            return new Color32((byte)(60 + h % 190), (byte)(60 + (h >> 8) % 190), (byte)(60 + (h >> 16) % 190), 255);
        }

        static void Fill(Color32[] px, int[] r, Color32 c)
        {
            for (int i = 0; i < r.Length; i += 4)
                for (int y = r[i + 1]; y <= r[i + 3]; y++)
                    for (int x = r[i]; x <= r[i + 2]; x++) px[y * Size + x] = c;
        }
    }
}
