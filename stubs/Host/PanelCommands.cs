// The host's part for the windows a player reads: opens the game's inventory and texts dialog, clicks a button,
// lets the player read a runestone, gives the chat the keyboard, and prints the windows that are open as they are
// shown: their texts, their buttons (with icon and tooltip) and their bars.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Commands
    {
        static partial void AddPanel()
        {
            Add("inventory", "inventory (opens the inventory, or closes it)", a =>
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                if (gui.IsVisible()) { gui.Hide(); System.Console.WriteLine("Inventory closed."); return; }
                gui.Show(null);
                PrintWindow("Inventory", gui.transform);
            });
            Add("texts", "texts", a =>
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || Player.m_localPlayer == null) { System.Console.WriteLine("No local player."); return; }
                gui.OnOpenTexts();
                System.Console.WriteLine("Texts: " + string.Join(", ", gui.m_textsDialog.Listed.Select(t => t.m_topic)));
            });
            Add("click", "click NAME (a button's name or its label)", a =>
            {
                string name = string.Join(" ", a);
                Button button = Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(b => Shown(b.transform) &&
                    (string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Label(b), name, StringComparison.OrdinalIgnoreCase)));
                if (button == null) { System.Console.WriteLine("No button '" + name + "' is shown."); return; }
                System.Console.WriteLine("Clicked " + button.name + ".");
                // Invoking onClick directly skips the interactable check that Unity's Button makes
                // on a real click, so a non-interactable button still runs its listeners here.
                button.onClick.Invoke();
            });
            Add("read", "read TOPIC TEXT (the local player reads a runestone)", a =>
            {
                if (Player.m_localPlayer == null || a.Length < 2) { System.Console.WriteLine("No local player."); return; }
                Player.m_localPlayer.AddKnownText(a[0], string.Join(" ", a.Skip(1)));
            });
            Add("chatfocus", "chatfocus on|off", a =>
            {
                if (Chat.instance == null) { System.Console.WriteLine("No chat."); return; }
                Chat.instance.SetFocus(a[0] == "on" ? true : a[0] == "off" ? false : throw new FormatException());
                System.Console.WriteLine("Chat focus " + a[0] + ".");
            });
            Add("ui", "ui (prints the windows that are open)", a =>
            {
                bool any = false;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && gui.IsVisible()) { PrintWindow("Inventory", gui.transform); any = true; }
                if (gui != null && gui.m_textsDialog.gameObject.activeSelf)
                {
                    PrintWindow("Texts", gui.m_textsDialog.transform);
                    foreach (TextsDialog.TextInfo t in gui.m_textsDialog.Listed)
                    {
                        System.Console.WriteLine("  " + t.m_topic);
                        foreach (string line in Markup.Replace(t.m_text, "").TrimEnd().Split('\n')) System.Console.WriteLine("    " + line);
                    }
                    any = true;
                }
                foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
                    if (canvas.transform.parent == null && canvas.gameObject.activeSelf) { PrintWindow(canvas.name, canvas.transform); any = true; }
                if (!any) System.Console.WriteLine("No window is open.");
            });
        }

        /// <summary>Active, and not on a closed inventory screen.</summary>
        static bool Shown(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            for (Transform p = t; p != null; p = p.parent)
                if (p.GetComponent<InventoryGui>() is InventoryGui gui && !gui.IsVisible()) return false;
            return true;
        }

        static string Label(Button b) => b.GetComponentInChildren<TextMeshProUGUI>() is TextMeshProUGUI t ? Markup.Replace(t.text, "").Trim() : null;

        static void PrintWindow(string title, Transform root)
        {
            System.Console.WriteLine("== " + title + " ==");
            Print(root, "  ");
        }

        /// <summary>What a player reads in this part of a window, in order; a layout row on one line.</summary>
        static void Print(Transform t, string indent)
        {
            if (t.GetComponent<LayoutElement>() != null)
            {
                string row = string.Join("  ", Parts(t).Where(p => p.Length > 0));
                if (row.Length > 0) System.Console.WriteLine(indent + row);
                return;
            }
            foreach (string part in Own(t))
                foreach (string line in part.Split('\n')) System.Console.WriteLine(indent + line);
            if (t.GetComponent<Button>() != null) return;
            foreach (Transform child in t) if (child.gameObject.activeSelf) Print(child, indent);
        }

        static IEnumerable<string> Parts(Transform t)
        {
            foreach (string p in Own(t)) yield return p;
            if (t.GetComponent<Button>() != null) yield break;
            foreach (Transform child in t)
                if (child.gameObject.activeSelf || Fill(child) != null)
                    foreach (string p in Parts(child)) yield return p;
        }

        /// <summary>A text, a button, a bar's fill, or a panel of buttons (with its width).</summary>
        static IEnumerable<string> Own(Transform t)
        {
            if (t.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) yield return Markup.Replace(text.text, "").TrimEnd();
            var rect = t as RectTransform;
            if (t.GetComponent<Button>() is Button button)
            {
                string label = Label(button);
                var image = t.GetComponent<Image>();
                var tip = t.GetComponent<UITooltip>();
                yield return "[" + (label ?? button.name) + "]" + (label != null || rect == null ? "" : " at " + rect.anchoredPosition + ", " + rect.rect.width + "x" + rect.rect.height) +
                    (image?.sprite != null ? ", icon " + image.sprite.rect.width + "x" + image.sprite.rect.height : "") +
                    (tip != null ? ", tooltip \"" + tip.m_topic + ": " + tip.m_text + "\"" : "");
            }
            else if (Fill(t) is float ratio)
            {
                // An inactive fill is drawn empty; otherwise the ratio is rounded to tenths, so a
                // fill anchored at 0.46 of the width prints [#####-----].
                int cells = (int)Math.Round((t.gameObject.activeSelf ? ratio : 0f) * 10);
                yield return "[" + new string('#', cells) + new string('-', 10 - cells) + "]";
            }
            else if (rect != null && t.GetComponent<Image>() != null && t.Cast<Transform>().Any(c => c.GetComponent<Button>() != null))
                yield return "(panel " + rect.rect.width + " wide)";
        }

        /// <summary>How full a bar's fill is: an image stretched over a part of its parent's width from the left.</summary>
        static float? Fill(Transform t) =>
            t is RectTransform r && t.GetComponent<Image>() != null && r.anchorMin.x == 0f && r.anchorMax.x < 1f &&
            r.anchorMin.y == 0f && r.anchorMax.y == 1f && r.sizeDelta.x <= 0f ? r.anchorMax.x : null;
    }
}
