// Stand-in for Unity's asset types (Texture2D, AudioClip, Material and their small value types
// Color32, Rect, Bounds): plain objects that hold their pixels, samples and settings. Nothing is
// uploaded to a GPU or sound device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 point) => point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        public void Encapsulate(Vector3 point) { Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point); center = (low + high) * 0.5f; extents = (high - low) * 0.5f; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }
        public bool isReadable { get; private set; } = true;
        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture pixel count does not match.");
            pixels = (Color32[])colors.Clone();
        }
        public Color32[] GetPixels32() => isReadable ? (Color32[])pixels.Clone() : throw new InvalidOperationException("Texture is not readable.");
        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates by wrapMode and refuses an unreadable
        /// texture; this indexes y * width + x directly with no check, so an x past either edge
        /// reads a neighbouring row.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int newWidth, int newHeight) { width = newWidth; height = newHeight; pixels = new Color32[newWidth * newHeight]; return true; }
    }

    public class AudioClip : Object
    {
        private float[] data;
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Material source) { if (source != null) { shader = source.shader; color = source.color; foreach (var p in source.properties) properties[p.Key] = p.Value; } }
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// True only for names set on this material or copied from its source; Unity's HasProperty
        /// asks the shader, whatever has been set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => properties["keyword:" + keyword] = true;
        public void DisableKeyword(string keyword) => properties.Remove("keyword:" + keyword);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        // Every shader the game ships is found by name.
        public static Shader Find(string name)
        {
            // Unity returns null for a name it does not know; this creates and caches a Shader for
            // any name, so it never returns null.
            if (!known.TryGetValue(name, out Shader shader)) known[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>
        /// IDs come from string hashing, so two names may share one, and no Material method here
        /// takes an ID; Unity gives each name its own.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }
}
