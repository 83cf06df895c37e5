using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// Puts the Skald button on the inventory screen, in the row of the button that opens the texts.
    ///
    /// Placed by measuring the neighbouring icons rather than by assuming a fixed layout.
    /// </summary>
    internal static class PanelButton
    {
        static Sprite _icon;
        static GameObject _button;
        static bool _complained;

        public static void Reset()
        {
            _button = null;
            _complained = false;
        }

        static void TryAdd(InventoryGui gui)
        {
            if (!SkaldConfig.PanelIcon.Value) return;
            if (gui == null || _button != null) return;

            try
            {
                Button source = FindCompendiumButton(gui);
                if (source == null)
                {
                    // Logged once per session, not once per opening.
                    if (!_complained)
                    {
                        _complained = true;
                        SkaldPlugin.Log.LogInfo("No row of inventory icons found to join - another mod may have rearranged that screen. Use the Skald key (default F10) instead.");
                    }
                    return;
                }

                Transform row = source.transform.parent;
                RectTransform sourceRect = source.GetComponent<RectTransform>();

                var go = new GameObject("SkaldButton",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(row, false);
                _button = go;

                // Same icon space as its neighbours.
                var image = go.GetComponent<Image>();
                image.sprite = Icon(source);
                image.color = Color.white;
                image.preserveAspect = true;

                var rect = go.GetComponent<RectTransform>();
                rect.sizeDelta = (sourceRect != null) ? sourceRect.rect.size : new Vector2(48, 48);

                // The button tints the image on hover and press.
                var button = go.AddComponent<Button>();
                button.targetGraphic = image;
                ColorBlock colours = button.colors;
                colours.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
                colours.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
                button.colors = colours;

                button.onClick.AddListener(PanelClient.OpenPanel);

                Tooltip(go);

                Place(go, source);

                SkaldPlugin.Log.LogInfo("Added the Skald button to the inventory screen.");
            }
            catch (Exception e)
            {
                _button = null;
                if (_complained) return;
                _complained = true;
                SkaldPlugin.Log.LogWarning("Could not add the Skald button (" + e.Message + "). The Skald key (default F10) still works.");
            }
        }

        /// <summary>
        /// Attaches the vanilla hover tooltip.
        /// </summary>
        static void Tooltip(GameObject go)
        {
            try
            {
                UITooltip tooltip = go.AddComponent<UITooltip>();
                tooltip.m_topic = "Skald";
                tooltip.m_text = "Achievements, leaderboards and deaths";
            }
            catch (Exception)
            {
                // A button with no tooltip still works.
            }
        }

        /// <summary>
        /// The button that opens the texts, found by the method its persistent click listener calls.
        /// </summary>
        static Button FindCompendiumButton(InventoryGui gui)
        {
            foreach (Button b in gui.GetComponentsInChildren<Button>(true))
            {
                Button.ButtonClickedEvent click = b.onClick;
                for (int i = 0; i < click.GetPersistentEventCount(); i++)
                {
                    if (click.GetPersistentMethodName(i) == "OnOpenTexts")
                    {
                        return b;
                    }
                }
            }

            return null;
        }

        static void Place(GameObject clone, Button source)
        {
            // Last, so it draws on top if anything overlaps.
            clone.transform.SetAsLastSibling();

            Transform parent = source.transform.parent;
            if (parent == null || parent.GetComponent<LayoutGroup>() != null) return;

            RectTransform cloneRect = clone.GetComponent<RectTransform>();
            RectTransform sourceRect = source.GetComponent<RectTransform>();
            if (cloneRect == null || sourceRect == null) return;

            // The icons that are actually in that row, left to right.
            var row = Row(parent, clone, sourceRect);

            // Spacing learned from the row itself rather than assumed.
            Vector2 step = Step(row, sourceRect);

            RectTransform pivotRow = row.Count > 0 ? row[0] : sourceRect;
            Vector2 position = pivotRow.anchoredPosition - step;

            if (!SkaldConfig.PanelButtonExtendPanel.Value)
            {
                // On the right of the last icon. The row's backing panel may not reach that far.
                pivotRow = (row.Count > 0) ? row[row.Count - 1] : sourceRect;
                position = pivotRow.anchoredPosition + step;
            }
            else
            {
                // On the left of the first icon, with the backing panel widened by one step.
                Widen(parent, Mathf.Abs(step.x));
            }

            cloneRect.anchorMin = pivotRow.anchorMin;
            cloneRect.anchorMax = pivotRow.anchorMax;
            cloneRect.pivot = pivotRow.pivot;
            cloneRect.anchoredPosition = position +
                new Vector2(SkaldConfig.PanelButtonOffsetX.Value, SkaldConfig.PanelButtonOffsetY.Value);

            SkaldPlugin.Log.LogInfo("Skald button placed at " + cloneRect.anchoredPosition +
                " (row of " + row.Count + ", step " + step + "). Nudge it with PanelButtonOffsetX / PanelButtonOffsetY, or set PanelButtonExtendPanel = false to put it on the right.");
        }

        /// <summary>The icon buttons in that row, left to right, excluding the clone itself.</summary>
        static System.Collections.Generic.List<RectTransform> Row(Transform parent, GameObject clone, RectTransform source)
        {
            var row = new System.Collections.Generic.List<RectTransform>();
            Vector2 size = source.rect.size;

            foreach (Transform child in parent)
            {
                if (child == clone.transform) continue;
                if (!child.gameObject.activeSelf) continue;

                var r = child as RectTransform;
                if (r == null) continue;
                if (r.GetComponent<Graphic>() == null) continue;

                // Same slot size, within reason - but only when the source has a size at all.
                // An unmeasured (0,0) source would otherwise let every child through.
                if (size.x > 1f)
                {
                    if (r.rect.width < size.x * 0.6f) continue;
                    if (r.rect.width > size.x * 1.6f) continue;
                }
                if (size.y > 1f)
                {
                    if (r.rect.height < size.y * 0.6f) continue;
                    if (r.rect.height > size.y * 1.6f) continue;
                }

                row.Add(r);
            }

            row.Sort((a, b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
            return row;
        }

        /// <summary>
        /// How far apart the row's buttons actually are, or the source's width plus a small gap
        /// when that cannot be measured.
        /// </summary>
        static Vector2 Step(System.Collections.Generic.List<RectTransform> row, RectTransform source)
        {
            if (row.Count >= 2)
            {
                Vector2 span = row[row.Count - 1].anchoredPosition - row[0].anchoredPosition;
                Vector2 step = span / (row.Count - 1);

                // Sanity: buttons at the same position are clones, not a row.
                if (step.sqrMagnitude > 1f) return step;
            }
            return new Vector2(source.rect.width + 4f, 0f);
        }

        /// <summary>
        /// Widens the row's backing panel by one step to the left, so the button added there sits on it.
        /// </summary>
        static void Widen(Transform parent, float step)
        {
            var rect = parent as RectTransform;
            if (rect == null || step <= 0f) return;
            rect.sizeDelta += new Vector2(step, 0f);
            rect.anchoredPosition -= new Vector2(step * (1f - rect.pivot.x), 0f);
        }

        /// <summary>
        /// Skald's icon, made once at the size of the source's own: a blank (clear) placeholder.
        /// </summary>
        static Sprite Icon(Button source)
        {
            if (_icon != null) return _icon;

            var sourceImage = source.GetComponent<Image>();
            int size = sourceImage != null && sourceImage.sprite != null
                ? Mathf.Clamp(Mathf.RoundToInt(sourceImage.sprite.rect.width), 16, 128) : 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    tex.SetPixel(x, y, Color.clear);
            tex.Apply();
            _icon = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return _icon;
        }

        /// <summary>Tries to add the button each time the inventory opens, until it is there.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        static class ShowPatch
        {
            static void Postfix(InventoryGui __instance) => TryAdd(__instance);
        }
    }
}
