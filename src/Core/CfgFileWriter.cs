/*
 * Replaces the value of one key in one section of an existing .cfg file and writes every line back
 * as UTF-8 without a byte order mark. Returns true only when a line was rewritten; a missing file,
 * an absent key or an exception all give false, and exceptions are logged as a warning.
 */
using System;
using System.IO;

namespace UltimateSCM.Core
{
    // Rewrites exactly one existing key inside one section of a .cfg file.
    // Comments and ordering of everything else are preserved.
    public static class CfgFileWriter
    {
        public static bool WriteValue(string path, string section, string key, string serialized)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var lines = File.ReadAllLines(path);
                string current = null;
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    // Section names are compared exactly, and lines before any header have a null
                    // section, so they never match a non-null section.
                    if (current != section) continue;
                    // Only '#' comments are skipped here, while the parser also treats ';' and
                    // '//' lines as comments.
                    if (line.StartsWith("#")) continue;
                    var eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim() != key) continue;
                    // The rewritten line loses its original indentation and spacing and always
                    // takes the form "key = value".
                    lines[i] = key + " = " + serialized;
                    // Writes and returns on the first match, so any later duplicate of the key is
                    // left unchanged.
                    File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not write " + section + "/" + key + " to " + path + ": " + e.Message);
            }
            return false;
        }
    }
}
