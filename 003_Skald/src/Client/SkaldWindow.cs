/*
 * Keeps one lazily built window in static fields shared by every method. Open builds the window on
 * first use, shows it, asks PanelClient for fresh data and draws whatever entries it holds now.
 * Refresh rebuilds every tab from PanelClient.Entries and hands the chosen entry's value to
 * ProgressBars. Reset destroys the window so the next Open builds it anew.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client;

/// <summary>
/// Skald's own window: a tab for each section the server sent, and the chosen
/// section's page below, with its bars. Opened by the panel key or the
/// inventory button.
/// </summary>
internal static class SkaldWindow
{
    private static GameObject _root;
    private static RectTransform _tabs;
    private static RectTransform _content;
    private static TMP_FontAsset _font;
    private static int _page;

    public static bool IsOpen => _root != null && _root.activeSelf;

    public static void Reset()
    {
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _tabs = _content = null;
        _page = 0;
    }

    public static void Open()
    {
        Build();
        _root.SetActive(true);
        // Refresh below draws the entries PanelClient already holds.
        PanelClient.Request();
        Refresh();
    }

    public static void Toggle()
    {
        // Hiding keeps the built objects, so a later Open reuses them.
        if (IsOpen) _root.SetActive(false);
        else Open();
    }

    public static void Tick()
    {
        // Unscaled time keeps the bars animating while game time is paused.
        if (IsOpen) ProgressBars.Animate(Time.unscaledDeltaTime);
    }

    /// <summary>Shows the sections as they stand now, keeping the chosen tab.</summary>
    public static void Refresh()
    {
        if (!IsOpen) return;
        var entries = PanelClient.Entries().ToList();
        // A page past the end, as after a shorter reply, falls back to the first tab.
        if (_page >= entries.Count) _page = 0;

        for (int i = _tabs.childCount - 1; i >= 0; i--)
        {
            var child = _tabs.GetChild(i).gameObject;
            // Object.Destroy only takes effect at the end of the frame; detaching first keeps the
            // old tabs out of this frame's layout next to the new ones.
            child.transform.SetParent(null, false);
            Object.Destroy(child);
        }
        for (int i = 0; i < entries.Count; i++)
        {
            // A per-iteration copy: the lambda would otherwise capture the shared loop variable
            // and see its final value.
            int page = i;
            var tab = new GameObject("Tab", typeof(RectTransform), typeof(LayoutElement));
            tab.transform.SetParent(_tabs, false);
            tab.GetComponent<LayoutElement>().preferredHeight = 30f;
            var label = Label(tab.transform, _font, entries[i].Key, 18,
                i == _page ? new Color(1f, 0.82f, 0.38f) : new Color(0.6f, 0.57f, 0.52f), TextAlignmentOptions.Left);
            var button = tab.AddComponent<Button>();
            button.targetGraphic = label;
            button.onClick.AddListener(() => { _page = page; Refresh(); });
        }

        // With no entries, the page is drawn from an empty string.
        ProgressBars.Render(_content, _font, entries.Count > 0 ? entries[_page].Value : "");
    }

    public static TextMeshProUGUI Label(Transform parent, TMP_FontAsset font, string text, float size,
                                       Color colour, TextAlignmentOptions align)
    {
        var go = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = size;
        label.color = colour;
        label.alignment = align;
        label.raycastTarget = false;
        return label;
    }

    private static void Build()
    {
        // Built once; later calls keep the existing objects and font.
        if (_root != null) return;

        // The game's own font, where there is one.
        _font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();

        _root = new GameObject("SkaldWindow", typeof(RectTransform), typeof(Canvas), typeof(CanvasRenderer), typeof(Image));
        var rect = _root.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(900f, 640f);
        _root.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.94f);

        _tabs = Area("Tabs", new Vector2(0f, 0f), new Vector2(0.25f, 1f));
        _content = Area("Page", new Vector2(0.25f, 0f), new Vector2(1f, 1f));
        // Clips page content to its area.
        _content.gameObject.AddComponent<RectMask2D>();
    }

    private static RectTransform Area(string name, Vector2 min, Vector2 max)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
        go.transform.SetParent(_root.transform, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = min; rect.anchorMax = max;
        // Insets each area by 16 units from its anchored fraction of the window.
        rect.offsetMin = new Vector2(16f, 16f); rect.offsetMax = new Vector2(-16f, -16f);
        return rect;
    }
}
