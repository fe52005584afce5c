// Stand-in for the Easy Save 3 library (ES3) that the game saves with: each save slot is a real
// JSON file of keys and values in the working directory's Saves folder.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    public static string Folder { get; set; } = Path.Combine(System.Environment.CurrentDirectory, "Saves");
    private static string PathOf(string file) => Path.Combine(Folder, file);

    private static Dictionary<string, JsonElement> Read(string file) =>
        File.Exists(PathOf(file)) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathOf(file))) : new Dictionary<string, JsonElement>();

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, JsonElement> data = Read(filePath);
        // The value goes through System.Text.Json, which by default skips public fields, so types
        // that keep their data in fields lose it. ES3 stores fields.
        data[key] = JsonSerializer.SerializeToElement(value);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(data));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out JsonElement value) ? value.Deserialize<T>() : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        Dictionary<string, JsonElement> data = Read(filePath);
        if (!data.Remove(key)) return;
        File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(data));
    }

    public static void DeleteFile(string filePath) { if (File.Exists(PathOf(filePath))) File.Delete(PathOf(filePath)); }
}
