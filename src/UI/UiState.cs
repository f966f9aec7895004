/*
 * Keeps the panel's own settings on this machine (window frame, last view, filter toggles, section
 * states, collapsed and pinned configs) and stores them as JSON through MiniJson. Load starts from
 * a new instance with field defaults and copies over each key whose JSON type matches. A key that
 * is missing or has the wrong type falls back to its default. Save writes every field back and
 * logs any failure instead of throwing, so the panel keeps working even when the file can't be
 * read or written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UltimateSCM.Util;

namespace UltimateSCM.UI
{
    /// <summary>
    /// Panel-local state saved to ui_state.json in the plugin's data folder -- window
    /// position/size, the last opened view, list filters, section states, collapsed and pinned configs.
    /// A missing/corrupt file simply returns the panel to defaults (never crashes on load).
    /// </summary>
    internal sealed class UiState
    {
        // --- window frame ---
        public float X, Y, W, H;                       // 0 = not saved

        // --- which view was open last time ---
        public string View = "";

        // --- filters (persisted across launches) ---
        public bool OnlyModified;
        public bool ShowAdvanced;
        /// <summary>
        /// True here and also as ReadBool's default in Load, so a fresh state and a file that lacks
        /// the key behave the same.
        /// </summary>
        public bool ShowHidden = true;
        public bool DraftMode;
        public bool ShowDetails;

        public readonly Dictionary<string, string> Sections = new Dictionary<string, string>(); // section name -> state
        public readonly HashSet<string> Collapsed = new HashSet<string>();                      // collapsed config names
        /// <summary>
        /// Order matters for pinned configs, so this is a list; Load drops repeated names.
        /// </summary>
        public readonly List<string> Pinned = new List<string>();                               // pinned config names, in order

        private static string FilePath =>
            Path.Combine(Plugin.DataDir, "ui_state.json");

        public static UiState Load()
        {
            var s = new UiState();
            try
            {
                // A missing file and a parse result of null both return the untouched defaults.
                if (!File.Exists(FilePath)) return s;
                Dictionary<string, object> o =
                    MiniJson.ParseObject(File.ReadAllText(FilePath));
                if (o == null) return s;

                // A value that is missing, not a JSON number, or NaN becomes 0, which marks the
                // frame as not saved; for example "x": 120.5 gives 120.5 and "x": "120" gives 0.
                s.X = ReadFloat(o, "x"); s.Y = ReadFloat(o, "y"); s.W = ReadFloat(o, "w"); s.H = ReadFloat(o, "h");
                s.View = o.TryGetValue("view", out object v) && v is string vs ? vs : "";
                s.OnlyModified = ReadBool(o, "onlyModified", false);
                s.ShowAdvanced = ReadBool(o, "showAdvanced", false);
                s.ShowHidden = ReadBool(o, "showHidden", true);
                s.DraftMode = ReadBool(o, "draftMode", false);
                s.ShowDetails = ReadBool(o, "showDetails", false);

                // Section entries whose value is not a string are skipped, and the other entries
                // are kept.
                if (o.TryGetValue("sections", out object sx) && sx is Dictionary<string, object> sm)
                    foreach (KeyValuePair<string, object> kv in sm)
                        if (kv.Value is string st) s.Sections[kv.Key] = st;
                if (o.TryGetValue("collapsed", out object cx) && cx is List<object> cl)
                    foreach (string n in cl.OfType<string>()) s.Collapsed.Add(n);
                // Keeps the first occurrence of each name, so ["a","b","a"] loads as a, b.
                if (o.TryGetValue("pinned", out object px) && px is List<object> pl)
                    foreach (string n in pl.OfType<string>())
                        if (!s.Pinned.Contains(n)) s.Pinned.Add(n);
            }
            catch (System.Exception e)
            {
                // The instance filled up to the failing step is returned after this, so fields
                // read before the error keep their loaded values.
                Plugin.Log.LogWarning("[Ultimate SCM] Unreadable ui_state.json (" + e.Message + "); the panel goes back to defaults.");
            }
            return s;
        }

        public void Save()
        {
            try
            {
                // Floats are stored as double because ReadFloat reads back only doubles. Collapsed
                // names are sorted because a HashSet has no stable order.
                var o = new Dictionary<string, object>
                {
                    ["_info"] = "Ultimate SCM: panel state on this PC (window, last opened mod, filters and pinned configs). Delete it to go back to defaults.",
                    ["x"] = (double)X,
                    ["y"] = (double)Y,
                    ["w"] = (double)W,
                    ["h"] = (double)H,
                    ["view"] = View ?? "",
                    ["onlyModified"] = OnlyModified,
                    ["showAdvanced"] = ShowAdvanced,
                    ["showHidden"] = ShowHidden,
                    ["draftMode"] = DraftMode,
                    ["showDetails"] = ShowDetails,
                    ["sections"] = Sections.ToDictionary(k => k.Key, k => (object)k.Value),
                    ["collapsed"] = Collapsed.OrderBy(x => x).Cast<object>().ToList(),
                    ["pinned"] = Pinned.Cast<object>().ToList(),
                };
                // Creating the data folder first lets the first save work on a machine where the
                // folder does not exist yet.
                System.IO.Directory.CreateDirectory(Plugin.DataDir);
                SafeFile.WriteAllText(FilePath, MiniJson.Serialize(o, true));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not save ui_state.json: " + e.Message);
            }
        }

        private static float ReadFloat(Dictionary<string, object> o, string k) =>
            o.TryGetValue(k, out object v) && v is double d && !double.IsNaN(d) ? (float)d : 0f;
        /// <summary>
        /// A value that is not a JSON boolean, such as the string "true" or the number 1, gives the
        /// default.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> o, string k, bool def) =>
            o.TryGetValue(k, out object v) && v is bool b ? b : def;
    }
}
