// Stand-in for TextMesh Pro (TMPro: TextMeshProUGUI and its font and layout types): a UI text
// that holds its string and style. textBounds is estimated from the string's length and the
// font size (half a font size per character), since nothing lays the glyphs out.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Bottom = 1026, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds(Vector3.zero, Vector3.zero);
                Rect area = rectTransform.rect;
                float width = text.Length * fontSize * 0.5f;
                return new Bounds(new Vector3(area.xMin + width / 2f, area.center.y, 0f), new Vector3(width, fontSize, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
