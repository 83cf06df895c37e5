using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client;

/// <summary>
/// Lines of the form <c>[####----]  Title  reading</c>: brackets of cells
/// (<c>#</c> filled, <c>-</c> empty, <c>=</c> gauge fill), a title, two or
/// more spaces, then the reading. The title and the reading stay as words and
/// a real bar is drawn for the cells. The fill eases in, a glint passes
/// across it every few seconds once it has settled, and a reading that is a
/// count against a total is counted up rather than shown at once.
///
/// Everything is drawn in code. The textures are made on first use and
/// marked so they are neither shown nor saved.
/// </summary>
internal static class ProgressBars
{
    private const float RowHeight = 48f;
    private const float TrackHeight = 12f;
    private const float FillSeconds = 0.9f;
    private const float Stagger = 0.07f;
    private const float GlintEvery = 3.2f;

    private const float GlintSeconds = 0.9f;
    private const float GlintWidth = 70f;

    private static readonly Regex BarLine =
        new(@"^(?<indent>\s*)\[(?<cells>[#=\-]+)\]\s+(?<title>.+?)\s{2,}(?<value>.+)$",
            RegexOptions.Compiled);

    private static readonly Regex Fraction =
        new(@"(?<a>\d[\d,]*(?:\.\d+)?)\s*/\s*(?<b>\d[\d,]*(?:\.\d+)?)",
            RegexOptions.Compiled);

    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.Compiled);

    private static readonly Color Gold      = new(0.890f, 0.700f, 0.250f);
    private static readonly Color BrightGold = new(1.000f, 0.820f, 0.380f);
    private static readonly Color Green     = new(0.470f, 0.720f, 0.420f);
    private static readonly Color Amber     = new(0.920f, 0.630f, 0.250f);
    private static readonly Color Red       = new(0.840f, 0.300f, 0.300f);
    private static readonly Color Parchment = new(0.880f, 0.840f, 0.760f);
    private static readonly Color Dim       = new(0.600f, 0.570f, 0.520f);

    /// <summary>One bar's parts.</summary>
    private sealed class Bar
    {
        public RectTransform Fill;
        public RectTransform Glint;
        public Image GlintImage;
        public RectTransform Glow;
        public Image GlowImage;
        public Color Colour;
        public float Target;   // 0..1
        public float Delay;    // seconds after the first paint
        public TextMeshProUGUI Value;
        public string Prefix, Suffix;
        public double Number;  // when the reading is one number
        public int Decimals;
        public bool Grouped;
    }

    private static readonly List<Bar> Bars = new();

    private static float _time;
    private static Sprite _pill;
    private static Sprite _glint;
    private static Sprite _glow;

    /// <summary>Replaces whatever is in the content with the page and any
    /// bars it has.</summary>
    public static void Render(RectTransform content, TMP_FontAsset font, string page)
    {
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i).gameObject;
            child.SetActive(false);                // gone now, not at the frame's end
            child.transform.SetParent(null, false); // so nothing is skipped in its place
            UnityEngine.Object.Destroy(child);
        }
        Bars.Clear();
        _time = 0f;

        var text = new StringBuilder();
        foreach (var line in (page ?? "").Replace("\r", "").Split('\n'))
        {
            var m = BarLine.Match(line);
            if (!m.Success) { if (text.Length > 0) text.Append('\n'); text.Append(line); continue; }

            Flush(content, font, text);
            AddBar(content, font, m);
        }
        Flush(content, font, text);
    }

    private static void Flush(RectTransform content, TMP_FontAsset font, StringBuilder text)
    {
        if (text.Length == 0) return;
        SkaldWindow.Label(content, font, text.ToString(), 18, Parchment,
            TextAlignmentOptions.TopLeft).richText = true;
        text.Length = 0;
    }

    private static void AddBar(RectTransform content, TMP_FontAsset font, Match match)
    {
        string cells = match.Groups["cells"].Value;
        bool gauge = cells.IndexOf('=') >= 0;

        int filled = 0;
        foreach (char c in cells) if (c == '#' || c == '=') filled++;
        float ratio = cells.Length > 0 ? (float)filled / cells.Length : 0f;

        string value = Tags.Replace(match.Groups["value"].Value, "").Trim();
        string title = Tags.Replace(match.Groups["title"].Value, "").Trim();
        float indent = match.Groups["indent"].Value.Length * 7f;

        // Read the reading apart when it is a count against a total, so the
        // number can be counted rather than snapped. Anything else is left
        // to read for itself.
        double number = double.NaN;
        var fraction = Fraction.Match(value);
        string prefix = value, suffix = "";
        int decimals = 0;
        bool grouped = false;
        double total = 0;
        if (fraction.Success
            && TryNumber(fraction.Groups["a"].Value, out var top)
            && TryNumber(fraction.Groups["b"].Value, out total)
            && total > 0)
        {
            number = top;
            ratio = (float)(top / total);
            var g = fraction.Groups["a"];
            prefix = value.Substring(0, g.Index);
            suffix = value.Substring(g.Index + g.Length);
            int dot = g.Value.IndexOf('.');
            decimals = dot >= 0 ? g.Value.Length - dot - 1 : 0;
            grouped = g.Value.IndexOf(',') >= 0;
        }

        var bar = new Bar
        {
            Delay = 0.12f + Bars.Count * Stagger,
            Target = Mathf.Clamp01(ratio),
            Colour = gauge ? GaugeColour(ratio) : (ratio >= 0.9f ? BrightGold : Gold),
            Prefix = prefix,
            Suffix = suffix,
            Number = number,
            Decimals = decimals,
            Grouped = grouped,
        };

        // Each bar is one row: the title and the reading above, the track below.
        var row = new GameObject("Bar",
            typeof(RectTransform), typeof(LayoutElement));
        row.transform.SetParent(content, false);
        var layout = row.GetComponent<LayoutElement>();
        layout.minHeight = RowHeight; layout.preferredHeight = RowHeight;

        // Title on the left, kept short of the right edge so it never runs
        // into the reading.
        var name = SkaldWindow.Label(row.transform, font, title, 18, Parchment,
            TextAlignmentOptions.Left);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        name.overflowMode = TextOverflowModes.Ellipsis;
        Anchor(name.rectTransform,
            new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            new Vector2(indent, -2f), new Vector2(-(indent + 220f), 24f));

        bar.Value = SkaldWindow.Label(row.transform, font, value, 16, Dim,
            TextAlignmentOptions.Right);
        bar.Value.textWrappingMode = TextWrappingModes.NoWrap;
        Anchor(bar.Value.rectTransform,
            new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-6f, -3f), new Vector2(210f, 24f));

        // The track, a dark groove inset inside it, and the fill in the groove.
        var track = MakeImage("Track", row.transform, Pill(),
            new Color(Gold.r, Gold.g, Gold.b, 0.30f), TrackHeight);
        Anchor(track.rectTransform,
            new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            new Vector2(indent, -29f),
            new Vector2(-(indent + 6f), TrackHeight));

        var well = MakeImage("Groove", track.transform, Pill(),
            new Color(0.045f, 0.040f, 0.035f, 0.95f), 10f);
        Stretch(well.rectTransform, 1f);

        var fillImage = MakeImage("Fill", well.transform, Pill(), bar.Colour, 8f);
        bar.Fill = fillImage.rectTransform;
        bar.Fill.anchorMin = new Vector2(0f, 0f);
        bar.Fill.anchorMax = new Vector2(0f, 1f);
        bar.Fill.pivot = new Vector2(0f, 0.5f);
        bar.Fill.offsetMin = new Vector2(1f, 1f);
        bar.Fill.offsetMax = new Vector2(0f, -1f);

        // The fill clips the glint that runs along it.
        fillImage.gameObject.AddComponent<RectMask2D>();

        bar.GlintImage = MakeImage("Glint", fillImage.transform, Glint(),
            new Color(1f, 0.97f, 0.85f, 0f), 0f);
        bar.Glint = bar.GlintImage.rectTransform;
        bar.Glint.anchorMin = new Vector2(0f, 0f);
        bar.Glint.anchorMax = new Vector2(0f, 1f);
        bar.Glint.pivot = new Vector2(0.5f, 0.5f);
        bar.Glint.sizeDelta = new Vector2(GlintWidth, 0f);

        // A soft glow in the bar's colour at the end of the fill.
        bar.GlowImage = MakeImage("Glow", track.transform, Glow(),
            new Color(bar.Colour.r, bar.Colour.g, bar.Colour.b, 0f), 0f);
        bar.Glow = bar.GlowImage.rectTransform;
        bar.Glow.sizeDelta = new Vector2(26f, 26f);
        bar.Glow.pivot = new Vector2(0.5f, 0.5f);

        Bars.Add(bar);
        Apply(bar, 0f);
    }

    /// <summary>Green, amber and red by how full the bar is, in
    /// <c>[=-----]</c>, which is a gauge rather than a count.</summary>
    private static Color GaugeColour(float ratio)
        => ratio >= 0.9f ? Red : ratio >= 0.75f ? Amber : Green;

    public static void Animate(float dt)
    {
        if (Bars.Count == 0) return;
        _time += dt;

        foreach (var bar in Bars)
        {
            if (bar.Fill == null) continue;

            float t = Mathf.Clamp01((_time - bar.Delay) / FillSeconds);
            float eased = 1f - Mathf.Pow(1f - t, 3f);

            Apply(bar, eased);

            // The sheen runs across each bar every few seconds, left to
            // right, only once the bar has settled.
            float since = _time - bar.Delay - FillSeconds;
            float phase = since < 0f ? 2f : (since % GlintEvery) / GlintSeconds;
            if (phase <= 1f && bar.Target > 0.02f)
            {
                float width = bar.Fill.rect.width;
                bar.Glint.anchoredPosition =
                    new Vector2(Mathf.Lerp(-GlintWidth, width + GlintWidth, phase), 0f);
                // A sine pulse rather than a linear fade, so it does not
                // begin or end as an edge.
                float g = Mathf.Sin(phase * Mathf.PI);
                bar.GlintImage.color = new Color(1f, 0.97f, 0.85f, 0.55f * g);
            }
            else
                bar.GlintImage.color = new Color(1f, 0.97f, 0.85f, 0f);
        }
    }

    private static void Apply(Bar bar, float eased)
    {
        float ratio = bar.Target * eased;
        bar.Fill.anchorMax = new Vector2(ratio, 1f);
        bar.Fill.gameObject.SetActive(ratio > 0.004f);
        bar.Glow.anchorMin = bar.Glow.anchorMax = new Vector2(ratio, 0.5f);

        float pulse = 0.35f + 0.20f * Mathf.Sin(_time * 2.6f + bar.Delay * 10f);
        bar.GlowImage.color = new Color(bar.Colour.r, bar.Colour.g, bar.Colour.b,
            ratio > 0.004f ? pulse * Mathf.Min(1f, eased * 2f) : 0f);

        if (!double.IsNaN(bar.Number) && bar.Value != null)
            bar.Value.text = bar.Prefix + Format(bar.Number * eased, bar.Decimals,
                                                 bar.Grouped) + bar.Suffix;
    }

    private static string Format(double v, int decimals, bool grouped)
    {
        string spec = (grouped ? "#,0" : "0") + (decimals > 0 ? "." + new string('0', decimals) : "");
        return v.ToString(spec, CultureInfo.InvariantCulture);
    }

    private static bool TryNumber(string s, out double value)
        => double.TryParse(s.Replace(",", ""), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out value);

    private static Image MakeImage(string name, Transform parent, Sprite sprite,
                                   Color colour, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = colour;
        img.raycastTarget = false;
        if (sprite == _pill && height > 0f)
        {
            // The pill is 16 pixels tall; scaling its border to the height
            // keeps the rounded ends round at any size.
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 16f / height;
        }
        return img;
    }

    private static void Anchor(RectTransform rect, Vector2 min, Vector2 max,
                               Vector2 pivot, Vector2 pos, Vector2 size)
    {
        rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot;
        rect.anchoredPosition = pos; rect.sizeDelta = size;
    }

    private static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private static Sprite Pill()
    {
        if (_pill != null) return _pill;

        // A 32x16 stadium with rounded ends of radius 8, lighter towards the
        // top with a faint band of light across its upper part.
        var tex = NewTexture(32, 16);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float px = x + 0.5f, py = y + 0.5f;
                float cx = Mathf.Clamp(px, 8f, 24f);
                float distance = Vector2.Distance(new Vector2(px, py),
                                                  new Vector2(cx, 8f)) - 8f;
                float edge = Mathf.Clamp01(0.5f - distance);

                float across = py / 16f;
                float level = Mathf.Lerp(0.74f, 1f, across);
                float shade = Mathf.Exp(-Mathf.Pow((across - 0.72f) / 0.12f, 2f)) * 0.22f;
                float value = Mathf.Clamp01(level + shade);
                tex.SetPixel(x, y, new Color(value, value, value, edge));
            }
        }
        tex.Apply();
        _pill = Sprite.Create(tex, new Rect(0, 0, 32, 16),
            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(8f, 0, 8f, 0));
        return _pill;
    }

    private static Sprite Glint()
    {
        if (_glint != null) return _glint;

        var tex = NewTexture(64, 4);
        for (int x = 0; x < 64; x++)
        {
            float v = Mathf.Pow(Mathf.Sin((x + 0.5f) / 64f * Mathf.PI), 3f);
            for (int y = 0; y < 4; y++) tex.SetPixel(x, y, new Color(1f, 1f, 1f, v));
        }
        tex.Apply();
        _glint = Sprite.Create(tex, new Rect(0, 0, 64, 4), new Vector2(0.5f, 0.5f));
        return _glint;
    }

    private static Sprite Glow()
    {
        if (_glow != null) return _glow;

        var tex = NewTexture(32, 32);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f),
                                           new Vector2(16f, 16f)) / 16f;
                float v = Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, v));
            }
        }
        tex.Apply();
        _glow = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        return _glow;
    }

    private static Texture2D NewTexture(int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;
        return tex;
    }

    public static void Reset()
    {
        Bars.Clear();
    }
}
