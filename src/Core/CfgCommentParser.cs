/*
 * Reads the comment block above each key in a .cfg file and turns it into a per-setting record of
 * type, default, numeric range, allowed choices and description, stored under "section|key". Get
 * is the entry point: it checks that the file exists, reparses it through ParseFile when the
 * cached copy is missing or its UTC write time differs, then looks up the record. ParseFile walks
 * the lines in order and hands each comment line to TryMeta, which pulls recognised metadata out
 * so that only the remaining text becomes the description. Parsed results are shared through one
 * static cache keyed by path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UltimateSCM.Core
{
    // Parses the structured comments BepInEx generates above every setting, e.g.:
    // ## Setting type: String
    // ## Default value: 150
    // ## Acceptable value range: From 0 To 100
    // ## Acceptable values: Default, Alt1, Alt2
    // Description text here.
    // (also tolerates plain # / ; comments, so hand-written files keep working).
    public static class CfgCommentParser
    {
        public sealed class Parsed
        {
            public string TypeName;
            public string DefaultValue;
            public double? Min;
            public double? Max;
            public string[] Choices;
            public string Description = "";
        }

        /// <summary>
        /// Each path keeps the write time it was parsed at together with its whole map, and a
        /// change replaces both at once.
        /// </summary>
        private static readonly Dictionary<string, (DateTime mtime, Dictionary<string, Parsed> map)> Cache =
            new Dictionary<string, (DateTime, Dictionary<string, Parsed>)>();

        public static Parsed Get(string path, string section, string key)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var mtime = File.GetLastWriteTimeUtc(path);
            // Any difference in write time triggers a reparse, including a timestamp that moved
            // backwards.
            if (!Cache.TryGetValue(path, out var entry) || entry.mtime != mtime)
            {
                entry = (mtime, ParseFile(path));
                Cache[path] = entry;
            }
            // A key missing from the file leaves parsed null, so callers get null both for unknown
            // settings and for absent files.
            entry.map.TryGetValue(section + "|" + key, out var parsed);
            return parsed;
        }

        public static Dictionary<string, Parsed> ParseFile(string path)
        {
            var result = new Dictionary<string, Parsed>();
            var section = "";
            // Metadata collects in pending and description text collects in buffer until a key
            // line claims both.
            var pending = new Parsed();
            var buffer = new List<string>();

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    // A section header throws away comments gathered before it, so they never
                    // attach to the first key of the new section.
                    pending = new Parsed();
                    buffer.Clear();
                    continue;
                }
                if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("//"))
                {
                    // Strips any mix of leading '#', ';', '/' and spaces, so "## Default value:
                    // 150" becomes "Default value: 150".
                    var text = line.TrimStart('#', ';', '/', ' ');
                    if (!TryMeta(text, pending)) buffer.Add(text);
                    continue;
                }
                var eq = line.IndexOf('=');
                // Lines with no '=' or with '=' in first position are skipped, and the comments
                // gathered so far carry on to the next key.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                pending.Description = string.Join("\n", buffer).Trim();
                // If a key appears twice in one section, the later record overwrites the earlier
                // one.
                result[section + "|" + key] = pending;
                pending = new Parsed();
                buffer.Clear();
            }
            return result;
        }

        private static bool TryMeta(string text, Parsed p)
        {
            if (text.StartsWith("Setting type:", StringComparison.OrdinalIgnoreCase))
            {
                p.TypeName = text.Substring("Setting type:".Length).Trim();
                return true;
            }
            if (text.StartsWith("Default value:", StringComparison.OrdinalIgnoreCase))
            {
                p.DefaultValue = text.Substring("Default value:".Length).Trim();
                return true;
            }
            if (text.StartsWith("Acceptable value range:", StringComparison.OrdinalIgnoreCase))
            {
                // "From 0 To 100" splits into From, 0, To, 100, so parts[1] is the minimum and
                // parts[3] the maximum; a bound that fails to parse stays null.
                var parts = text.Substring("Acceptable value range:".Length).Trim().Split(' ');
                if (parts.Length >= 4)
                {
                    if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var min)) p.Min = min;
                    if (double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var max)) p.Max = max;
                }
                // Returns true even when the bounds fail to parse, so the range line never leaks
                // into the description.
                return true;
            }
            if (text.StartsWith("Acceptable values:", StringComparison.OrdinalIgnoreCase))
            {
                // "Default, Alt1, Alt2" becomes three trimmed choices.
                var list = text.Substring("Acceptable values:".Length).Split(',');
                for (int i = 0; i < list.Length; i++) list[i] = list[i].Trim();
                p.Choices = list;
                return true;
            }
            // Header lines are reported as handled without storing anything, which keeps them out
            // of descriptions.
            return text.StartsWith("Settings file was created by plugin", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("Plugin GUID:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("Multiple values can be set", StringComparison.OrdinalIgnoreCase);
        }
    }
}
