using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UltimateSCM.Util;

namespace UltimateSCM.Core
{
    /// <summary>
    /// One config entry known to the panel: either a REAL local ConfigEntry (Local != null) or a remote
    /// one reported over RPC (synthetic: no ConfigFile).
    /// </summary>
    public sealed class EntryInfo
    {
        public string Id;           // "guid|section|key"
        public string ModGuid;
        public string ModName;
        public string ModVersion;
        public string Section;
        public string SectionDisplay;
        public string Key;
        public string DisplayName;
        public string Description = "";
        public string TypeName = "";
        public EditorKind Kind = EditorKind.Text;
        public int Order;
        public bool Browsable = true;
        public bool Advanced;
        public bool ReadOnlyByMod;
        public double? Min;
        public double? Max;
        public string[] Choices;
        public string DefaultValue = "";
        public bool HintRequiresRestart;
        public bool HintWarning;
        public bool HintClientSide;
        public ApplyMode Apply;
        public ApplyMode ServerApply;
        public string ApplyEvidence = "evidence_pending";
        public string ApplyEvidenceArg = "";
        public string ExternalSync;          // null | "Jotunn" | ... (who tells the players)
        public bool Mirror;                  // second .cfg of the mod
        public bool IsOwnConfig;
        public string ExtraFile;             // "file.cfg::Section" in id for mirror
        public Action<ConfigEntryBase> CustomDrawer;
        public bool CustomDrawerBroken;

        public ConfigEntryBase Local;        // null for synthetic
        public string RemoteValue;           // last known value (synthetic or for context)

        /// <summary>
        /// SyncServer.IsSensitive's cached verdict.
        ///   0 Unknown  not judged yet
        ///   1 Public   its value may be sent to every player
        ///   2 Secret   admin-only: its value never leaves the server
        /// </summary>
        internal byte SensitiveFlag;

        private object _valueBoxed;      // cache: boxed value the string matches, for cacheable types
        private string _valueSerialized;
        private Type _cacheType;
        private bool _cacheTypeOk;       // computed once per concrete Type
        private string _defaultRaw;      // key of the normalized default cache
        private string _defaultNorm;

        public bool IsLocal => Local != null;
        public string CurrentValue
        {
            get
            {
                // A synthetic entry shows the last reported value, or its default when none has
                // arrived yet.
                if (Local == null) return RemoteValue ?? DefaultValue;
                // GetSerializedValue re-serializes on EVERY call and a grid row asks it at every frame. For
                // VALUE types we keep the serialized string keyed by the boxed value (BoxedValue returns the
                // same boxed object as long as nothing changed).
                // For reference types (array/list/custom) the "change" is a Set that replaces the object - we
                // don't cache, everything like before.
                object box = null;
                bool cacheable = Cacheable(Local.SettingType);
                if (cacheable)
                {
                    try { box = Local.BoxedValue; } catch { box = null; }
                    // The cached string is reused only while the current boxed value is
                    // bit-identical to the one it was made from.
                    if (box != null && _valueSerialized != null && SameBoxed(box, _valueBoxed)) return _valueSerialized;
                }
                string v;
                try { v = Local.GetSerializedValue(); }
                catch { v = Convert.ToString(Local.BoxedValue); }
                // A null box is never cached, so the next call serializes afresh.
                if (cacheable && box != null) { _valueBoxed = box; _valueSerialized = v; }
                return v;
            }
        }
        // Bit-level for IEEE types: -0.0 and 0.0 are Equal but serialize differently.
        private static bool SameBoxed(object a, object b)
        {
            // A float widens to double exactly, so its sign bit survives: -0.0f and 0.0f give
            // different bits and never share a cached string.
            if (a is float fa) return b is float fb && BitConverter.DoubleToInt64Bits(fa) == BitConverter.DoubleToInt64Bits(fb);
            if (a is double da) return b is double db && BitConverter.DoubleToInt64Bits(da) == BitConverter.DoubleToInt64Bits(db);
            return a.Equals(b);
        }
        private bool Cacheable(Type t)
        {
            if (t == null) return false;
            // The verdict is kept for the last type seen and recomputed only when SettingType
            // changes. String is the one reference type allowed, being immutable.
            if (t != _cacheType) { _cacheType = t; _cacheTypeOk = t.IsPrimitive || t.IsEnum || t == typeof(string); }
            return _cacheTypeOk;
        }
        /// <summary>
        /// Ordinal compare after trimming: " 5 " matches a default of "5", but "5.0" does not.
        /// </summary>
        public bool IsDefault => string.Equals(Normalize(CurrentValue), NormalizedDefault, StringComparison.Ordinal);
        // Normalize(DefaultValue) would be called by EVERY IsDefault check - and a grid asks per row,
        // per frame. The default almost never changes: we keep it keyed on the input string.
        private string NormalizedDefault
        {
            get
            {
                // Compared by reference, so assigning an equal but new string only costs one
                // recompute. A null default normalizes to "".
                if (!ReferenceEquals(_defaultRaw, DefaultValue) || _defaultNorm == null)
                    { _defaultRaw = DefaultValue; _defaultNorm = Normalize(DefaultValue); }
                return _defaultNorm;
            }
        }
        /// <summary>
        /// Null for a synthetic entry, which has no config file.
        /// </summary>
        public string FilePath => Local?.ConfigFile?.ConfigFilePath;

        /// <summary>
        /// Surrounding whitespace would otherwise make a value that equals its default look changed.
        /// </summary>
        private static string Normalize(string s) => (s ?? "").Trim();

        /// <summary>
        /// Example: guid "a", section "S", key "K" gives "a|S|K". With extra file "b.cfg" it gives
        /// "a|b.cfg::S|K", which keeps a mirror entry apart from the main file's entry with the
        /// same section and key.
        /// </summary>
        public static string MakeId(string guid, string section, string key) => guid + "|" + section + "|" + key;
        public static string MakeId(string guid, string section, string key, string extraFile)
            => string.IsNullOrEmpty(extraFile) ? MakeId(guid, section, key) : guid + "|" + extraFile + "::" + section + "|" + key;
    }

    public sealed class ModInfo
    {
        public string Guid;
        public string Name;
        public string Version;
        public string ExternalSync;   // set if a mod does config syncing itself (so as not to warn)
        public bool OnlyOnServer;     // the server holds the config, the player has it empty
        public readonly List<EntryInfo> Entries = new List<EntryInfo>();
    }
}
