/*
 * Holds the optional Polish strings, graphics folder and number culture, which stay English until
 * LoadPolish succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;

namespace ZabkowySklep;

static class ShopLanguage
{
    internal const string PolishPlugin = "local.lethalcompany.polskiterminal";
    static Dictionary<string, string>? translations;
    static string? graphicDirectory;
    internal static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Each non-blank line must be a key, a tab and a non-empty value. A line with no tab, or with
    /// its first tab at the start or the end, throws, and a repeated key throws from Add. State is
    /// assigned only after the whole file parses.
    /// </summary>
    internal static void LoadPolish(string directory)
    {
        var path = Path.Combine(directory, "Strings.tsv");
        if (!File.Exists(path)) return;
        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var separator = line.IndexOf('\t');
            if (separator <= 0 || separator == line.Length - 1) throw new InvalidDataException("Invalid Bummer Mart translation entry.");
            loaded.Add(line.Substring(0, separator), line.Substring(separator + 1));
        }
        translations = loaded;
        graphicDirectory = Path.Combine(directory, "Graphics");
        Culture = CultureInfo.GetCultureInfo("pl-PL");
    }

    internal static string T(string english) => translations != null && translations.TryGetValue(english, out var value) ? value : english;

    /// <summary>
    /// Cents are converted to a decimal. 12345 gives 123.45 in en-US or 123,45 in pl-PL with N2, or
    /// 123 when whole. The result then fills the translated "{0} BM" pattern.
    /// </summary>
    internal static string Amount(long cents, bool whole = false) => string.Format(
        Culture, T("{0} BM"), (cents / 100m).ToString(whole ? "0" : "N2", Culture));

    /// <summary>
    /// The caller disposes the returned stream. Null comes back when neither the file nor the
    /// embedded resource exists.
    /// </summary>
    internal static Stream? OpenGraphic(string name)
    {
        if (graphicDirectory != null)
        {
            var path = Path.Combine(graphicDirectory, name + ".png");
            if (File.Exists(path)) return File.OpenRead(path);
        }
        // The side file is optional for English players; preserve the embedded English art.
        return typeof(ShopLanguage).Assembly.GetManifestResourceStream(name + ".png");
    }
}
