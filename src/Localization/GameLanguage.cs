using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UltimateSCM.Localization
{
    /// <summary>
    /// Detects the language the player has selected in the Valheim main menu and turns it into the code the
    /// interface uses (for example English -> en). We read the selected language through reflection; if we
    /// cannot find it we always fall back to English.
    /// </summary>
    public static class GameLanguage
    {
        /// <summary>Canonical English name (also the game's default).</summary>
        public const string English = "English";

        /// <summary>Cached reflection for Localization.instance and GetSelectedLanguage(), so the lookup is done only once.</summary>
        private static bool _looked;
        private static PropertyInfo _instProp;
        private static FieldInfo _instField;
        private static MethodInfo _selected;
        /// <summary>Back-off for inspecting the localization system when the type is not there yet.</summary>
        private static float _nextLook;

        public static string ValheimName()
        {
            try
            {
                if (!_looked)
                {
                    // Before the Localization type exists, the lookup runs at most once per
                    // real-time second, and calls in between return English without trying.
                    if (Time.realtimeSinceStartup < _nextLook) return English;
                    _nextLook = Time.realtimeSinceStartup + 1f;
                    Type t = HarmonyLib.AccessTools.TypeByName("Localization");
                    if (t == null) return English;
                    // Set only once the type is found. The members are resolved a single time, so
                    // a missing GetSelectedLanguage means English for the rest of the session.
                    _looked = true;
                    _instProp  = HarmonyLib.AccessTools.Property(t, "instance");
                    // The field is tried only when there is no "instance" property, so at most one
                    // of the two is non-null.
                    _instField = _instProp == null ? HarmonyLib.AccessTools.Field(t, "instance") : null;
                    _selected  = HarmonyLib.AccessTools.Method(t, "GetSelectedLanguage");
                }
                if (_selected == null) return English;
                // The instance itself is not cached. While it is null this call returns English
                // and the next call reads it again.
                object inst = _instProp != null ? _instProp.GetValue(null, null) : _instField?.GetValue(null);
                if (inst != null)
                {
                    // A non-string or blank result falls through to English.
                    string sel = _selected.Invoke(inst, null) as string;
                    if (!string.IsNullOrWhiteSpace(sel)) return sel;
                }
            }
            catch { }

            return English;
        }

        /// <summary>
        /// An explicit config language wins. Empty or "Auto" (any case) defers to the game, or to
        /// English when allowGame is false.
        /// </summary>
        public static string CurrentName(bool allowGame = true)
        {
            string setting = Plugin.LanguageSetting.Value;
            // Unknown names are not rejected here; Normalize hands them back trimmed.
            if (!string.IsNullOrWhiteSpace(setting) && !setting.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return Normalize(setting);

            return allowGame ? ValheimName() : English;
        }

        /// <summary>Converts a Valheim language name or a 2-letter code to the canonical name; unknown values are returned unchanged.</summary>
        public static string Normalize(string nameOrCode)
        {
            if (string.IsNullOrWhiteSpace(nameOrCode)) return English;
            nameOrCode = nameOrCode.Trim();

            // Matches the canonical name first, then the exact ISO code, case-insensitively and with
            // "_" read as "-": "de", "PT-br" and "pt_PT" give German, Portuguese_Brazilian and
            // Portuguese_European.
            foreach (var kv in Map)
                if (kv.Key.Equals(nameOrCode, StringComparison.OrdinalIgnoreCase)) return kv.Key;
                else if (kv.Value.Iso.Equals(nameOrCode.Replace('_', '-'), StringComparison.OrdinalIgnoreCase)) return kv.Key;

            // Maybe a full iso like "pt-br" or "zh-cn".
            string basePart = nameOrCode.Split(new[] { '-', '_' })[0];
            // pt and zh are the only bases shared by two entries, so any form not matched above
            // (bare "pt", "pt-AO", "zh-HK") is pinned here. That keeps the first-match search
            // below unambiguous.
            if (basePart.Equals("pt", StringComparison.OrdinalIgnoreCase)) return "Portuguese_Brazilian";
            if (basePart.Equals("zh", StringComparison.OrdinalIgnoreCase)) return "Chinese";

            // For example, "en-US" gives English and "es_MX" gives Spanish.
            var byBase = Map.FirstOrDefault(kv => kv.Value.Iso.Split('-')[0].Equals(basePart, StringComparison.OrdinalIgnoreCase));
            // With no match the default pair has a null Key, so the trimmed input comes back
            // unchanged.
            return byBase.Key ?? nameOrCode;
        }

        /// <summary>
        /// A null or unknown name gives "en"; Native returns the name itself, including null.
        /// </summary>
        public static string ToIso(string name) => Map.TryGetValue(name ?? "", out var m) ? m.Iso : "en";
        public static string Native(string name) => Map.TryGetValue(name ?? "", out var m) ? m.Native : name;

        /// <summary>
        /// Valheim language name -> (ISO code, native name). The names match Valheim's own localization folders
        /// (English, Portuguese_Brazilian, Spanish, ...) so detection falls straight out of the game's setting.
        /// </summary>
        private static readonly Dictionary<string, (string Iso, string Native)> Map =
            new Dictionary<string, (string Iso, string Native)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys are compared case-insensitively. The ISO values also pick the formatting
            // culture in TimeText.
            ["English"]              = ("en",    "English"),
            ["Portuguese_Brazilian"] = ("pt-BR", "Português (Brasil)"),
            ["Portuguese_European"]  = ("pt-PT", "Português (Portugal)"),
            ["Spanish"]              = ("es",    "Español"),
            ["French"]               = ("fr",    "Français"),
            ["German"]               = ("de",    "Deutsch"),
            ["Italian"]              = ("it",    "Italiano"),
            ["Russian"]              = ("ru",    "Русский"),
            ["Ukrainian"]            = ("uk",    "Українська"),
            ["Polish"]               = ("pl",    "Polski"),
            ["Czech"]                = ("cs",    "Čeština"),
            ["Slovak"]               = ("sk",    "Slovenčina"),
            ["Hungarian"]            = ("hu",    "Magyar"),
            ["Romanian"]             = ("ro",    "Română"),
            ["Bulgarian"]            = ("bg",    "Български"),
            ["Macedonian"]           = ("mk",    "Македонски"),
            ["Serbian"]              = ("sr",    "Српски"),
            ["Croatian"]             = ("hr",    "Hrvatski"),
            ["Greek"]                = ("el",    "Ελληνικά"),
            ["Turkish"]              = ("tr",    "Türkçe"),
            ["Dutch"]                = ("nl",    "Nederlands"),
            ["Swedish"]              = ("sv",    "Svenska"),
            ["Norwegian"]            = ("no",    "Norsk"),
            ["Danish"]               = ("da",    "Dansk"),
            ["Finnish"]              = ("fi",    "Suomi"),
            ["Icelandic"]            = ("is",    "Íslenska"),
            ["Estonian"]             = ("et",    "Eesti"),
            ["Latvian"]              = ("lv",    "Latviešu"),
            ["Lithuanian"]           = ("lt",    "Lietuvių"),
            ["Georgian"]             = ("ka",    "ქართული"),
            ["Chinese"]              = ("zh-CN", "简体中文"),
            ["Chinese_Trad"]         = ("zh-TW", "繁體中文"),
            ["Japanese"]             = ("ja",    "日本語"),
            ["Korean"]               = ("ko",    "한국어"),
            ["Thai"]                 = ("th",    "ไทย"),
            ["Vietnamese"]           = ("vi",    "Tiếng Việt"),
            ["Hindi"]                = ("hi",    "हिन्दी"),
            ["Arabic"]               = ("ar",    "العربية"),
            ["Indonesian"]           = ("id",    "Bahasa Indonesia"),
        };
    }
}
