using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skald.Client;

/// Adds Skald's pages to the game's texts dialog, and feeds the same pages
/// to Skald's own window.
internal static class PanelClient
{
    /// <summary>The sections the server last sent.</summary>
    private static readonly List<KeyValuePair<string, string>> Sections = new();

    public static void Reset()
    {
        Sections.Clear();
        _openDialog = null;
        _requested = 0f;
        _preferFirst = false;
        SkaldWindow.Reset();
    }

    /// <summary>Opens Skald's window.</summary>
    public static void OpenPanel() => SkaldWindow.Open();

    /// <summary>Runs the window and toggles it when the panel key is pressed.</summary>
    public static void Tick(float dt)
    {
        if (Player.m_localPlayer == null) return;

        try
        {
            SkaldWindow.Tick();

            if (!SkaldConfig.PanelKey.Value.IsDown()) return;
            // Chat, console and text fields swallow keys, so a keypress there
            // is meant for them rather than for us.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible()) return;
            if (TextInput.IsVisible()) return;
            SkaldWindow.Toggle();
        }
        catch (Exception e) { SkaldPlugin.Log.LogWarning("Panel key failed: " + e.Message); }
    }

    /// <summary>Asks the server for the pages, at most once a second.</summary>
    public static void Request()
    {
        if (!ClientReporter.Acked || ZRoutedRpc.instance == null) return;

        float now = Time.realtimeSinceStartup;
        if (now - _requested < 1f) return;
        _requested = now;

        var pkg = new ZPackage();
        pkg.Write(Net.Protocol.Version);
        ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcPanel, pkg);
    }

    public static void OnPanel(long sender, ZPackage pkg)
    {
        try
        {
            if (!Net.SenderGuard.FromServer(sender)) return;
            if (pkg.ReadInt() != Net.Protocol.Version) return;

            Sections.Clear();

            int count = pkg.ReadInt();
            for (int i = 0; i < count && i < 16; i++)
                Sections.Add(new KeyValuePair<string, string>(pkg.ReadString(), pkg.ReadString()));

            // If someone is already reading the page, put the new sections in
            // front of them too rather than waiting for them to reopen it.
            if (_openDialog != null) Refresh();

            SkaldWindow.Refresh();
        }
        catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not read the Skald panel: " + e.Message); }
    }

    private static void Refresh()
    {
        try
        {
            AccessTools.Method(typeof(TextsDialog), "FillTextList")
                .Invoke(_openDialog, null);
        }
        catch (Exception e)
        {
            SkaldPlugin.Log.LogDebug("Could not refresh the texts list: " + e.Message);
        }
    }

    /// <summary>This player's sections, or the message to show them while
    /// there are none. Shared with the window so both read the same words.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Entries()
    {
        if (Sections.Count > 0) return Sections;

        return new[]
        {
            new KeyValuePair<string, string>("Skald",
                ClientReporter.Acked
                    ? "Fetching your records from the server...\n\nClose this and open it again in a moment."
                    : "Skald is not running on this server, or has not connected yet.")
        };
    }

    /// <summary>The texts dialog while it is open.</summary>
    private static TextsDialog _openDialog;
    private static float _requested;
    private static bool _preferFirst;

    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Setup))]
    private static class SetupPatch
    {
        private static void Postfix(TextsDialog __instance)
        {
            _openDialog = __instance;
            Request();
        }
    }

    /// <summary>Forgets the dialog once it closes.</summary>
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.OnClose))]
    private static class ClosePatch
    {
        private static void Postfix() { _openDialog = null; _preferFirst = false; }
    }

    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
    private static class ListPatch
    {
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>>
            Texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        /// <summary>Appends the sections, each in its own entry, so the
        /// panel's existing scrolling and tabs cover them too.</summary>
        private static void Postfix(TextsDialog __instance)
        {
            try
            {
                var texts = Texts(__instance);
                if (texts == null) return;

                // The server's pages lead when asked to; otherwise they go below.
                if (_preferFirst)
                {
                    var entries = new List<KeyValuePair<string, string>>(Entries());
                    for (int k = entries.Count - 1; k >= 0; k--)
                        texts.Insert(0, new TextsDialog.TextInfo(entries[k].Key, entries[k].Value));
                }
                else
                {
                    foreach (var entry in Entries())
                        texts.Add(new TextsDialog.TextInfo(entry.Key, entry.Value));
                }
            }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not add Skald's pages: " + e.Message); }
        }
    }
}
