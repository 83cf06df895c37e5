// Stand-in for the engine's UI graphics: they keep their state and render nothing.
namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
