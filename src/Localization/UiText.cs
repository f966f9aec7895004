using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UltimateSCM.Util;

namespace UltimateSCM.Localization
{
    /// <summary>
    /// Interface strings. Translations are embedded in the DLL, and one JSON file per language can also live in
    /// the translations folder next to the DLL.
    ///
    /// File name: the language code or name (for example pt-BR.json or Spanish.json).
    /// Missing keys fall back to English, and missing English keys fall back to the key itself, so a partial
    /// translation still works. Text can contain {0} {1} placeholders.
    ///
    /// To translate: copy English.json, rename it, translate the values, drop it in the folder, and set
    /// the interface language in the config to that language.
    /// </summary>
    public static class UiText
    {
        /// <summary>
        /// Keys are canonical language names, matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// English until Load resolves the real language.
        /// </summary>
        public static string CurrentName { get; private set; } = GameLanguage.English;
        public static IEnumerable<string> Available => Languages.Keys;

        public static void Load()
        {
            // Everything is rebuilt, and _english is reassigned below, so Load can run again.
            Languages.Clear();

            // Embedded translations first (always available, even with nothing in the folder).
            var asm = Assembly.GetExecutingAssembly();
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith("UltimateSCM.translations.", StringComparison.Ordinal) ||
                    !res.EndsWith(".json", StringComparison.Ordinal)) continue;
                // For example, "UltimateSCM.translations.pt-BR.json" yields "pt-BR", which
                // normalizes to Portuguese_Brazilian.
                string code = res.Substring("UltimateSCM.translations.".Length,
                                            res.Length - "UltimateSCM.translations.".Length - ".json".Length);
                using (var s = asm.GetManifestResourceStream(res))
                using (var sr = new StreamReader(s))
                    Merge(GameLanguage.Normalize(code), sr.ReadToEnd(), res);
            }

            // Folder files merge after the embedded ones, so they override key by key. Keys a file
            // lacks keep the embedded text.
            string dir = Path.Combine(Plugin.PluginDir, "translations");
            if (Directory.Exists(dir))
            {
                // Load from the file NAME (not the "_language" field, which can be missing or wrong). A file also
                // overrides the embedded translation of the same language.
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    string code = Path.GetFileNameWithoutExtension(file);
                    // An unrecognised file name stays as-is and becomes its own language key.
                    string name = GameLanguage.Normalize(code);
                    // Two files that resolve to the same language (for example en.json and English.json) would
                    // merge twice; keep the one whose name was recognised as a language.
                    if (!code.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(dir, name + ".json"))) continue;
                    Merge(name, File.ReadAllText(file), file);
                }
            }

            // With no English translation loaded, _english is null and T falls back to the key
            // itself.
            Languages.TryGetValue(GameLanguage.English, out _english);
            // Load never reads the game's language: "Auto" resolves to English until Refresh() is
            // called.
            Refresh(false);
        }

        private static void Merge(string language, string json, string source)
        {
            try
            {
                var dict = MiniJson.ParseObject(json);
                if (dict == null) return;
                // The language is registered before its keys are copied, so a file with no usable
                // strings still appears in Available.
                if (!Languages.TryGetValue(language, out var target))
                    Languages[language] = target = new Dictionary<string, string>();
                // Keys starting with "_" are metadata, and non-string values are skipped. A later
                // source overwrites the same key.
                foreach (var kv in dict)
                    if (kv.Value is string s && !kv.Key.StartsWith("_", StringComparison.Ordinal))
                        target[kv.Key] = s;
            }
            catch (Exception e)
            {
                // A bad file is logged and skipped; earlier sources for that language keep their
                // text.
                Plugin.Log.LogError($"[Ultimate SCM] Invalid language file {source}: {e.Message}");
            }
        }

        /// <summary>Re-resolves the language (for example after the player changes the interface language).</summary>
        public static void Refresh() => Refresh(true);

        /// <summary>
        /// Re-resolves the language. While <paramref name="allowGameLanguage"/> is false, "Auto" means English
        /// and the game's own language setting is not read.
        /// </summary>
        public static void Refresh(bool allowGameLanguage)
        {
            string wanted = GameLanguage.CurrentName(allowGameLanguage);
            if (!Languages.TryGetValue(wanted, out _current))
            {
                // Try a match on the part before '_' (Portuguese_European -> Portuguese_Brazilian) before giving up.
                string basePart = wanted.Split('_')[0];
                // The first key with the same part before '_' wins. If several qualify, the winner
                // depends on dictionary enumeration order.
                string hit = null;
                foreach (string k in Languages.Keys)
                    if (k.Split('_')[0].Equals(basePart, StringComparison.OrdinalIgnoreCase)) { hit = k; break; }
                if (hit != null) { _current = Languages[hit]; wanted = hit; }
                else { _current = _english; wanted = GameLanguage.English; }
            }
            // Records the language actually used, not the one requested; TimeText picks its
            // culture from this.
            CurrentName = wanted;

            // Changing the interface language relabels the configs already shown onscreen.
            try { Core.ConfigCatalog.RelocalizeOwn(); } catch { }
        }

        public static string T(string key)
        {
            if (key == null) return "";
            // Lookup order is current language, then English, then the key. A missing translation
            // never throws.
            if (_current != null && _current.TryGetValue(key, out string v)) return v;
            if (_english != null && _english.TryGetValue(key, out v)) return v;
            return key;
        }

        /// <summary>True when the current language or English has a translation for this key.</summary>
        public static bool Has(string key)
            => key != null && ((_current != null && _current.ContainsKey(key)) ||
                               (_english != null && _english.ContainsKey(key)));

        public static string T(string key, params object[] args)
        {
            string template = T(key);
            // A malformed template or too few args (e.g. "{1}" with one argument) returns the raw
            // template instead of throwing.
            try { return string.Format(template, args); }
            catch { return template; }
        }

        /// <summary>
        /// Null until Load and Refresh run; T and Has check for that.
        /// </summary>
        private static Dictionary<string, string> _current;
        private static Dictionary<string, string> _english;
    }
}
