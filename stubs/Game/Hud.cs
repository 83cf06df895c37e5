// Stand-in for the game's hud: the chat and console (Terminal), centre messages (MessageHud), text fields,
// localisation, the inventory screen, the texts dialog and tooltips. They keep their state and draw nothing;
// what a player would see is raised as an event (Terminal.LineAdded, MessageHud.MessageShown) for the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    /// <summary>Every line put in a chat or console window (the host prints them).</summary>
    public static event Action<Terminal, string> LineAdded;

    protected readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        LineAdded?.Invoke(this, text);
    }
}

public partial class Chat : Terminal
{
    public static Chat instance;
    float m_hideTimer = 10f;
    bool m_focused;

    /// <summary>True while the chat's input field has the keyboard.</summary>
    public bool HasFocus() => m_focused;

    internal void Register() => ZRoutedRpc.instance?.Register<ZPackage>("ChatMessage", RPC_ChatMessage);

    /// <summary>Says a line: it goes to everybody, this player included, through the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(string text)
    {
        if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(Player.m_localPlayer.GetPlayerName());
        pkg.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pkg);
    }

    void RPC_ChatMessage(long sender, ZPackage pkg)
    {
        string name = pkg.ReadString();
        AddString(name + ": " + pkg.ReadString());
        m_hideTimer = 0f;
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown (the host prints them).</summary>
    public static event Action<MessageType, string> MessageShown;

    public void ShowMessage(MessageType type, string text) => MessageShown?.Invoke(type, text);
}

/// <summary>Turns $tokens into words of the player's language, where it has them.</summary>
public partial class Localization
{
    public static Localization instance;
    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text) =>
        text == null ? null : Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool m_visible;

    public bool IsVisible() => m_visible;

    /// <summary>Opens the inventory, with a container beside it or none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) => m_visible = true;

    public void Hide() => m_visible = false;
}

public partial class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    List<TextInfo> m_texts = new List<TextInfo>();
    readonly List<string> m_listed = new List<string>();

    /// <summary>Opens the dialog for this player and lists the topics of the texts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        FillTextList();
    }

    /// <summary>Gathers the texts the local player knows (read from runestones).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        foreach (KeyValuePair<string, string> t in Player.m_localPlayer?.GetKnownTexts() ?? new List<KeyValuePair<string, string>>())
            m_texts.Add(new TextInfo(t.Key, t.Value));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FillTextList()
    {
        UpdateTextsList();
        m_listed.Clear();
        foreach (TextInfo t in m_texts) m_listed.Add(t.m_topic);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose() => gameObject.SetActive(false);
}

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
}
