/*
 * Keeps the admin's note and the last panel change for each entry id in a static dictionary,
 * filled from a JSON file the first time any public member touches it. Every accessor goes through
 * EnsureLoaded, so the file is read once unless Load is called again. Load always clears the
 * dictionary before rebuilding it, and if reading throws, the file goes to SafeFile.Quarantine and
 * the store stays empty. StampChange only marks the store dirty and leaves the write to
 * SaveIfDirty, while SetNote saves at once. Records that hold neither a note nor a change time are
 * dropped on load and when a note is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UltimateSCM.Util;

namespace UltimateSCM.Core
{
    /// <summary>What the admin wrote about one entry, and when it last changed. Server-side, never synced.</summary>
    public sealed class EntryMeta
    {
        public string Note = "";
        public string NoteBy = "";        // display name of whoever wrote it
        public long NoteAt;               // Unix seconds UTC; 0 = never written
        public string ChangedBy = "";
        public long ChangedAt;            // Unix seconds UTC; 0 = never changed through the panel

        public bool HasNote => !string.IsNullOrWhiteSpace(Note);
        /// <summary>
        /// NoteBy and ChangedBy play no part here: with a blank note and ChangedAt of 0, a record
        /// counts as empty whatever names it still holds.
        /// </summary>
        public bool IsEmpty => !HasNote && ChangedAt == 0;
        /// <summary>
        /// A shallow copy is enough because every field is a string or a long, so the clone shares
        /// nothing that can be changed in place.
        /// </summary>
        public EntryMeta Clone() => (EntryMeta)MemberwiseClone();
    }

    /// <summary>
    /// Admin notes and change log, server-only, in <c>server_meta.json</c> under the plugin's data folder.
    /// <para>Deliberately separate from the committed config file, so a damaged notes file can never
    /// touch committed values. Times are UTC; the client formats them in its own time zone.</para>
    /// </summary>
    public static class EntryMetaStore
    {
        public const int MaxNoteLength = 300;

        /// <summary>
        /// Ordinal comparison, so two ids that differ only in letter case are kept as separate
        /// records.
        /// </summary>
        private static readonly Dictionary<string, EntryMeta> Items = new Dictionary<string, EntryMeta>(StringComparer.Ordinal);
        private static bool _loaded;
        private static bool _dirty;

        public static long NowUtc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static string FilePath => Path.Combine(Plugin.DataDir, "server_meta.json");

        public static bool TryGet(string id, out EntryMeta meta) { EnsureLoaded(); return Items.TryGetValue(id, out meta); }
        public static IEnumerable<KeyValuePair<string, EntryMeta>> All { get { EnsureLoaded(); return Items; } }

        private static EntryMeta GetOrAdd(string id)
        {
            EnsureLoaded();
            // The new record is stored before it is returned, so callers change it in place and
            // need not put it back.
            if (!Items.TryGetValue(id, out var m)) Items[id] = m = new EntryMeta();
            return m;
        }

        /// <summary>The value moved through the panel. Written to disk on the next <see cref="SaveIfDirty"/>.</summary>
        public static void StampChange(string id, string by)
        {
            var m = GetOrAdd(id);
            m.ChangedBy = by ?? "";
            m.ChangedAt = NowUtc;
            _dirty = true;
        }

        public static void SetNote(string id, string text, string by)
        {
            text = CleanNote(text);
            var m = GetOrAdd(id);
            m.Note = text;
            // Clearing a note also clears its author and time, which lets IsEmpty turn true for a
            // record that has no change time.
            m.NoteBy = text.Length == 0 ? "" : (by ?? "");
            m.NoteAt = text.Length == 0 ? 0 : NowUtc;
            if (m.IsEmpty) Items.Remove(id);
            _dirty = true;
            Save();                        // a note written by hand should reach the disk now, not on the autosave
        }

        public static string CleanNote(string text)
        {
            // Carriage returns are removed and the text is trimmed before it is cut, so a
            // 350-character note keeps its first 300 characters after trimming.
            text = (text ?? "").Replace("\r", "").Trim();
            return text.Length <= MaxNoteLength ? text : text.Substring(0, MaxNoteLength);
        }

        public static void Load()
        {
            // Set before anything is read, so a missing or broken file is not read again on every
            // access, and the dictionary is cleared so a reload replaces the old records instead
            // of merging with them.
            _loaded = true;
            Items.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                var root = MiniJson.ParseObject(File.ReadAllText(FilePath));
                // A root that is missing or has no "entries" object gives an empty store without
                // quarantining the file.
                if (root == null || !root.TryGetValue("entries", out var ev) || !(ev is Dictionary<string, object> entries))
                    return;
                foreach (var kv in entries)
                {
                    if (!(kv.Value is Dictionary<string, object> o)) continue;
                    var m = new EntryMeta
                    {
                        Note = Str(o, "note"),
                        NoteBy = Str(o, "noteBy"),
                        NoteAt = Num(o, "noteAt"),
                        ChangedBy = Str(o, "changedBy"),
                        ChangedAt = Num(o, "changedAt")
                    };
                    if (!m.IsEmpty) Items[kv.Key] = m;
                }
            }
            catch (Exception ex)
            {
                SafeFile.Quarantine(FilePath);
                Plugin.Log.LogWarning("[Ultimate SCM] Unreadable server_meta.json (" + ex.Message + "). Notes and history start empty.");
            }
        }

        public static void SaveIfDirty() { if (_dirty) Save(); }

        public static void Save()
        {
            // The flag is cleared before writing, so if the write fails, SaveIfDirty will not try
            // again until another change sets it.
            _dirty = false;
            try
            {
                // Sorted by id in ordinal order, so the file's layout does not depend on the order
                // in which records were added.
                var entries = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in Items)
                {
                    var m = kv.Value;
                    entries[kv.Key] = new Dictionary<string, object>
                    {
                        { "note", m.Note ?? "" }, { "noteBy", m.NoteBy ?? "" }, { "noteAt", m.NoteAt },
                        { "changedBy", m.ChangedBy ?? "" }, { "changedAt", m.ChangedAt }
                    };
                }
                var root = new Dictionary<string, object>
                {
                    { "_info", "Ultimate SCM: admin notes and last change of each config. Times in UTC (Unix seconds); the panel shows them in each player's time zone." },
                    { "entries", entries }
                };
                Directory.CreateDirectory(Plugin.DataDir);
                SafeFile.WriteAllText(FilePath, MiniJson.Serialize(root, true));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not save server_meta.json: " + ex.Message); }
        }

        private static void EnsureLoaded() { if (!_loaded) Load(); }
        private static string Str(Dictionary<string, object> o, string k) => o.TryGetValue(k, out var v) && v is string s ? s : "";
        private static long Num(Dictionary<string, object> o, string k)
        {
            // Any numeric form the parser returns is accepted; a value that is missing, null or
            // can't be converted reads as 0, meaning never written or never changed.
            if (!(o.TryGetValue(k, out var v)) || v == null) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }
    }
}
