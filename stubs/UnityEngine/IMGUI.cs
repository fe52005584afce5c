// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event, Screen):
// nothing is rendered; each label, box and texture drawn is recorded in GUI.Drawn with its screen
// rectangle (after GUI.matrix and groups) and colour, so a host can print what the plug-in shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only; here a host may set them, starting from
        /// 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Event
    {
        /// <summary>
        /// Unity's Event.current is null outside OnGUI; here it always holds an event, a Repaint
        /// one until replaced.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent(string.Empty);
        public GUIContent() : this(string.Empty) { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize; fontStyle = other.fontStyle;
        }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }

        // Text is measured as if each character took half the font size across and lines 1.2 of
        // it down (13 points when the size is 0), wrapping at the width when wordWrap is on.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int perLine = Mathf.Max(1, (int)(width / (size * 0.5f)));
            int lines = 0;
            foreach (string line in (content?.text ?? string.Empty).Split('\n'))
                lines += wordWrap ? Mathf.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * size * 1.2f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true };
    }

    public static class GUI
    {
        public readonly struct DrawCall
        {
            public DrawCall(string kind, Rect rect, string text, Color color) { Kind = kind; Rect = rect; Text = text; Color = color; }
            public string Kind { get; }
            public Rect Rect { get; }
            public string Text { get; }
            public Color Color { get; }
        }

        // What was drawn since the host last cleared the list (once a frame).
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();
        private static readonly Stack<Vector2> groups = new Stack<Vector2>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        private static Rect ToScreen(Rect rect)
        {
            foreach (Vector2 offset in groups) { rect.x += offset.x; rect.y += offset.y; }
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(rect.x, rect.y, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        private static void Record(string kind, Rect rect, string text, Color tint) => Drawn.Add(new DrawCall(kind, ToScreen(rect), text, tint * color));

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, style.normal.textColor);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content.text, style);
        public static void Box(Rect position, string text) => Record("box", position, text, Color.white);
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored and the whole position is recorded, where Unity's
        /// ScaleToFit or ScaleAndCrop draw a fitted or cropped area.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("texture", position, image ? image.name : null, Color.white);
        public static void BeginGroup(Rect position) => groups.Push(new Vector2(position.x, position.y));
        public static void EndGroup() => groups.Pop();
    }
}
