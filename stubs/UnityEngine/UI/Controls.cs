// Stand-in for the engine's UI controls and layout components (Image, Button, layout groups, masks) and its
// events (UnityEvent): they keep their state, a click is an Invoke, and nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract partial class UnityEventBase
    {
        /// <summary>Listeners set up with the object, as the editor saves them: each named by its method.</summary>
        protected readonly List<UnityAction> m_persistent = new List<UnityAction>();

        public int GetPersistentEventCount() => m_persistent.Count;
        public string GetPersistentMethodName(int index) => m_persistent[index].Method.Name;

        /// <summary>Adds a listener that belongs to the object itself (what the editor saves with a prefab).</summary>
        public void AddPersistentListener(UnityAction call) => m_persistent.Add(call);
    }

    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction a in m_persistent.ToArray()) a();
            foreach (UnityAction a in m_calls.ToArray()) a();
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    public partial class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock { highlightedColor = Color.white, pressedColor = Color.white };
    }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public abstract partial class LayoutGroup : Behaviour { }

    public partial class VerticalLayoutGroup : LayoutGroup { }

    public partial class LayoutElement : Behaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public partial class RectMask2D : Behaviour { }
}
