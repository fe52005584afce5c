// Stand-ins for UnityEngine.JsonUtility and UnityEngine.ImageConversion. JsonUtility writes and
// reads the public fields (and [SerializeField] private ones) of a serializable object, as Unity
// does, through System.Text.Json; enums are numbers and properties are left out. LoadImage
// decodes PNG or JPEG bytes with StbImageSharp into the texture, bottom row first as in Unity.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using StbImageSharp;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        private static void FieldsOnly(JsonTypeInfo info)
        {
            // Dictionaries and other collections pass through unchanged. A public Dictionary field
            // is therefore written here, whereas Unity's JsonUtility leaves it out.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            foreach (JsonPropertyInfo property in info.Properties.ToArray())
                if (!(property.AttributeProvider is FieldInfo field) || field.IsNotSerialized) info.Properties.Remove(property);
            foreach (FieldInfo field in info.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.GetCustomAttribute<SerializeField>() == null) continue;
                JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                info.Properties.Add(property);
            }
        }

        public static string ToJson(object obj) => obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), options);

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, options); }
            catch (JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message, error); }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            Color32[] pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int source = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            tex.SetPixels32(pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
