// Stand-in for Unity's UI graphics (UnityEngine.UI: Graphic, MaskableGraphic, RawImage, Image):
// components that hold what they would draw.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool enabledIcon { get; set; }
    }

    /// <summary>
    /// Unity's Sprite lives in UnityEngine, not UnityEngine.UI, and its texture cannot be set.
    /// </summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }
}
