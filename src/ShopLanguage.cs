/*
 * Holds the shop's text language. Until LoadPolish finds Strings.tsv, T returns its English key
 * unchanged, amounts use en-US formatting, and graphics come only from embedded resources. After a
 * successful load, T uses the tab-separated table, the culture becomes pl-PL, and graphics are
 * looked up in the Graphics subfolder before the embedded copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZabkowySklep
{
    internal static class ShopLanguage
    {
        internal const string PolishPlugin = "local.lethalcompany.polskiterminal";
        private static Dictionary<string, string> translations;
        private static string graphicDirectory;

        internal static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

        internal static void LoadPolish(string directory)
        {
            string path = Path.Combine(directory, "Strings.tsv");
            // A missing file leaves the English state untouched.
            if (!File.Exists(path))
            {
                return;
            }

            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                int separator = line.IndexOf('\t');
                // A line with no tab (-1), with an empty key (tab at 0) or with an empty value
                // (tab last) rejects the whole file. A duplicate key makes Add throw as well.
                if (separator <= 0 || separator == line.Length - 1)
                {
                    throw new InvalidDataException("Invalid Bummer Mart translation entry.");
                }

                loaded.Add(line.Substring(0, separator), line.Substring(separator + 1));
            }

            // Shared state changes only after every line has parsed, so a failed load leaves the
            // previous state in place.
            translations = loaded;
            graphicDirectory = Path.Combine(directory, "Graphics");
            Culture = CultureInfo.GetCultureInfo("pl-PL");
        }

        internal static string T(string english)
        {
            return translations != null && translations.TryGetValue(english, out string polish) ? polish : english;
        }

        internal static string Amount(long cents, bool whole = false)
        {
            decimal value = cents / 100m;
            // The pattern itself goes through T, so its English form is the key. Example: 12345
            // cents gives "123.45 BM" under en-US and "123,45" under pl-PL; with whole it gives
            // "123 BM".
            return string.Format(Culture, T("{0} BM"), value.ToString(whole ? "0" : "N2", Culture));
        }

        internal static Stream OpenGraphic(string name)
        {
            if (graphicDirectory != null)
            {
                string path = Path.Combine(graphicDirectory, name + ".png");
                if (File.Exists(path))
                {
                    // An external PNG takes precedence over the embedded resource with the same
                    // name. The caller owns the returned stream.
                    return File.OpenRead(path);
                }
            }

            // GetManifestResourceStream returns null when no resource has that name.
            return typeof(ShopLanguage).Assembly.GetManifestResourceStream(name + ".png");
        }
    }
}
