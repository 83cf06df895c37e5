// Stand-in for the parts of the game's hud that a texts page is read through: the inventory screen as the game's
// scene holds it (a row of icon buttons on a backing panel, the texts button's saved click calling OnOpenTexts),
// the texts dialog that it opens (with its close button), the texts the player has read, and the chat's input
// field taking the keyboard.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui
{
    public TextsDialog m_textsDialog;

    /// <summary>Host: the screen with its parts, closed; the trophies and skills buttons open nothing here.</summary>
    public static InventoryGui Load()
    {
        var gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        var row = new GameObject("Buttons", typeof(RectTransform), typeof(Image));
        row.transform.SetParent(gui.transform, false);
        row.GetComponent<RectTransform>().sizeDelta = new Vector2(164f, 56f);
        string[] names = { "Trophies", "Skills", "Texts" };
        for (int i = 0; i < names.Length; i++)
        {
            var go = new GameObject(names[i], typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(row.transform, false);
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(48f, 48f);
            rect.anchoredPosition = new Vector2((i - 1) * 52f, 0f);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
        }
        row.transform.Find("Texts").GetComponent<Button>().onClick.AddPersistentListener(gui.OnOpenTexts);

        var dialog = new GameObject("TextsDialog", typeof(RectTransform)).AddComponent<TextsDialog>();
        var close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
        close.transform.SetParent(dialog.transform, false);
        close.GetComponent<Button>().onClick.AddPersistentListener(dialog.OnClose);
        dialog.gameObject.SetActive(false);
        gui.m_textsDialog = dialog;
        return gui;
    }

    public void OnOpenTexts() => m_textsDialog.Setup(Player.m_localPlayer);
}

public partial class TextsDialog
{
    /// <summary>Host: the entries listed, each with its text, as a reader opens them one by one.</summary>
    public IEnumerable<TextInfo> Listed => m_listed.Select(topic => m_texts.FirstOrDefault(t => t.m_topic == topic)).Where(t => t != null);
}

public partial class Player
{
    readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    /// <summary>The player has read a text (a runestone's): the texts dialog lists it from now on.</summary>
    public void AddKnownText(string label, string text) => m_knownTexts[label] = text;

    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();
}

public partial class Chat
{
    /// <summary>Host: the chat's input field takes the keyboard (or gives it back).</summary>
    public void SetFocus(bool focus) => m_focused = focus;
}
