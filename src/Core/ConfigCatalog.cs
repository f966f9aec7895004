/*
 * Keeps one static catalog of configuration entries: those bound by locally loaded BepInEx plugins
 * and metadata that arrives from the server for mods that may not be installed here. RefreshLocal
 * walks the chainloader's plugins, reads each plugin's main ConfigFile plus any further ConfigFile
 * objects found by reflection, turns every new entry into an EntryInfo through Build, and
 * registers it with Add. AddRemote registers server metadata, a local entry with the same id later
 * replaces it, and ClearRemote drops all remote entries again. Entries are indexed by id, by the
 * BepInEx entry object and by mod GUID, and every change to the set bumps Revision, which GetMods
 * and FilesOf compare against to invalidate their cached results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateSCM.Core
{
    /// <summary>
    /// Indexes the configs of the local mods and those from the server, and groups them by mod.
    /// </summary>
    public static class ConfigCatalog
    {
        /// <summary>
        /// DeclaredOnly means inherited fields are not returned, which is why FindExtraFiles walks
        /// the base types of a plugin itself.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Incremented whenever the set of entries changes (for the GUI to redraw).
        /// </summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// This is the live value collection of the dictionary, so a caller enumerating it must not
        /// call RefreshLocal, AddRemote or ClearRemote inside the loop, since a Dictionary changed
        /// during enumeration throws.
        /// </summary>
        public static IEnumerable<EntryInfo> All { get { return Entries.Values; } }
        /// <summary>
        /// Covers both local and remote entries, because both kinds live in Entries under the id
        /// built by EntryInfo.MakeId.
        /// </summary>
        public static bool TryGet(string id, out EntryInfo e) => Entries.TryGetValue(id, out e);

        /// <summary>
        /// Looks up the catalog entry that belongs to a BepInEx config entry.
        /// </summary>
        public static EntryInfo Find(ConfigEntryBase entry)
        {
            EntryInfo e;
            // Only local entries are in ByEntry, so remote entries and entries recorded in Skipped
            // yield null here.
            ByEntry.TryGetValue(entry, out e);
            return e;
        }

        public static List<ModInfo> GetMods()
        {
            // The cached list is valid as long as Revision has not moved, and the same list
            // instance is handed to every caller until then.
            if (_modsSorted != null && _modsRevision == Revision) return _modsSorted;
            // Mods whose entries were all removed by ClearRemote or RemoveFromMod stay in Mods but
            // are filtered out here.
            List<ModInfo> mods = Mods.Values.Where(m => m.Entries.Count > 0).ToList();
            // Ordinal, case-insensitive comparison, so "alpha" sorts before "Beta" regardless of
            // culture.
            mods.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _modsSorted = mods;
            _modsRevision = Revision;
            return mods;
        }
        private static List<ModInfo> _modsSorted;
        /// <summary>
        /// Starts at -1 so the first call never matches Revision, which starts at 0.
        /// </summary>
        private static int _modsRevision = -1;

        /// <summary>
        /// Configuration files present locally (for saving and syncing).
        /// </summary>
        public static IEnumerable<ConfigFile> LocalConfigFiles()
        {
            // Remote entries have no Local and are left out; Distinct collapses the many entries
            // that share one ConfigFile object.
            return Entries.Values.Where(e => e.Local != null).Select(e => e.Local.ConfigFile).Distinct();
        }

        // ---- Scanning local mods ------------------------------------------

        private static readonly Dictionary<ConfigFile, int> ScannedCount = new Dictionary<ConfigFile, int>();
        /// <summary>
        /// Full paths of every plugin's main config file, used by ConsiderCfg to refuse a file that
        /// belongs to some plugin as its main file.
        /// </summary>
        private static HashSet<string> _mainPaths;
        /// <summary>
        /// Plugin count when _mainPaths was built; a different count triggers a rebuild.
        /// </summary>
        private static int _mainPathsPlugins = -1;

        /// <summary>
        /// Compares the entry count of the file now with the count recorded by MarkScanned. For
        /// example, a file scanned with 12 entries whose mod binds one more now reports 13, so it
        /// is scanned again, and the 12 known entries are skipped through ByEntry. A count that
        /// cannot be read also counts as changed.
        /// </summary>
        private static bool Unchanged(ConfigFile cfg)
        {
            int count;
            try { count = cfg.Count; } catch { return false; }
            int scanned;
            return ScannedCount.TryGetValue(cfg, out scanned) && scanned == count;
        }

        private static void MarkScanned(ConfigFile cfg, int count)
        {
            ScannedCount[cfg] = count;
        }

        /// <summary>
        /// Safe to call repeatedly: each entry is built at most once, because entries already in
        /// ByEntry or Skipped are passed over and unchanged files are not read at all.
        /// </summary>
        public static void RefreshLocal()
        {
            bool added = false;
            // The path set is rebuilt only when the number of loaded plugins differs from the last
            // build.
            if (_mainPaths == null || _mainPathsPlugins != Chainloader.PluginInfos.Count)
            {
                HashSet<string> p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    // Paths are normalized with GetFullPath and the set ignores case, so
                    // differently written paths to the same file match.
                    try { string path = info.Instance?.Config?.ConfigFilePath; if (!string.IsNullOrEmpty(path)) p.Add(FullPath(path)); } catch { }
                }
                _mainPaths = p;
                _mainPathsPlugins = Chainloader.PluginInfos.Count;
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                BaseUnityPlugin plugin = info.Instance;
                if (plugin == null) continue;
                ConfigFile cfg;
                try { cfg = plugin.Config; } catch { continue; }
                if (cfg == null) continue;
                // The entries of this mod itself are flagged and get their texts from UiText
                // through LocalizeOwn.
                bool isOwn = info.Metadata.GUID == Plugin.PluginGuid;
                string myExternal = null;
                // The assembly's sync framework is looked up lazily, at most once per plugin per
                // refresh, and only when some new entry or extra file needs it.
                bool externalComputed = false;
                if (!Unchanged(cfg))
                {
                KeyValuePair<ConfigDefinition, ConfigEntryBase>[] defs;
                // Taking a snapshot array means the loop is not disturbed if the mod binds further
                // entries meanwhile; a failing read skips the whole plugin for this pass.
                try { defs = cfg.ToArray(); } catch { continue; }
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in defs)
                {
                    ConfigEntryBase entry = kv.Value;
                    if (entry == null) continue;
                    // Skip entries that are already catalogued or were rejected before.
                    if (ByEntry.ContainsKey(entry) || Skipped.Contains(entry)) continue;
                    if (!externalComputed)
                    {
                        myExternal = ExternalSyncOf(plugin.GetType().Assembly);
                        externalComputed = true;
                    }
                    EntryInfo e = Build(info, entry, myExternal, null);
                    e.IsOwnConfig = isOwn;
                    if (isOwn) LocalizeOwn(e);
                    // Add refuses an entry whose id is already held by a local entry; recording it
                    // in Skipped stops it being built again on later scans.
                    if (Add(e, true)) added = true; else Skipped.Add(entry);
                }
                // Records the count of the snapshot actually read, so entries bound after the
                // snapshot make Unchanged report a change next time.
                MarkScanned(cfg, defs.Length);
                }
                // Also scan extra .cfg files of plugins that are not reachable through their main Config.
                if (!isOwn)
                foreach (ConfigFile extra in FindExtraFiles(info, cfg, _mainPaths))
                {
                    if (Unchanged(extra)) continue;
                    if (!externalComputed)
                    {
                        myExternal = ExternalSyncOf(plugin.GetType().Assembly);
                        externalComputed = true;
                    }
                    KeyValuePair<ConfigDefinition, ConfigEntryBase>[] defs;
                    try { defs = extra.ToArray(); } catch { continue; }
                    // The file name becomes part of the entry id, which keeps a section and key in
                    // an extra file apart from the same pair in the main file.
                    string fileName = SafeFileName(extra.ConfigFilePath);
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in defs)
                    {
                        ConfigEntryBase entry = kv.Value;
                        if (entry == null || ByEntry.ContainsKey(entry) || Skipped.Contains(entry)) continue;
                        EntryInfo e = Build(info, entry, myExternal, fileName);
                        // Shows the source file next to the section, e.g. "General  (extra.cfg)".
                        e.SectionDisplay = e.Section + "  (" + fileName + ")";
                        if (Add(e, true)) added = true; else Skipped.Add(entry);
                    }
                    MarkScanned(extra, defs.Length);
                }
            }
            // Revision moves only when at least one entry was registered, so the caches in GetMods
            // and FilesOf survive refreshes that find nothing new.
            if (added) Revision++;
        }

        /// <summary>
        /// Falls back to the raw path, or "?" for null, when Path rejects the string.
        /// </summary>
        private static string SafeFileName(string path)
        {
            try { return Path.GetFileName(path); }
            catch { return path ?? "?"; }
        }

        /// <summary>
        /// Falls back to the raw path, or an empty string for null, when the path cannot be
        /// resolved.
        /// </summary>
        private static string FullPath(string path)
        {
            try { return Path.GetFullPath(path); } catch { return path ?? ""; }
        }

        /// <summary>
        /// Time, by plugin GUID, of the last read of that plugin's static ConfigFile fields.
        /// </summary>
        private static readonly Dictionary<string, float> ExtraScanAt = new Dictionary<string, float>();
        /// <summary>
        /// Seconds between two reads of the static fields of one plugin.
        /// </summary>
        private const float ExtraScanInterval = 20f;

        /// <summary>
        /// Static ConfigFile fields of every type in a plugin's assembly, collected once per GUID.
        /// </summary>
        private static readonly Dictionary<string, List<FieldInfo>> ExtraFields = new Dictionary<string, List<FieldInfo>>();
        /// <summary>
        /// ConfigFile fields of the plugin class and its base classes, collected once per GUID.
        /// </summary>
        private static readonly Dictionary<string, List<FieldInfo>> PluginFields = new Dictionary<string, List<FieldInfo>>();
        /// <summary>
        /// Extra files found per GUID; the lists only grow, so a file found once keeps being
        /// returned even when the static fields are not read again.
        /// </summary>
        private static readonly Dictionary<string, List<ConfigFile>> ExtraFiles = new Dictionary<string, List<ConfigFile>>();

        /// <summary>
        /// Extra local configuration files of the plugin (those not accessible via the main Config).
        /// Found through reflection over the fields of the plugin and, for static ones, the types of its assembly.
        /// </summary>
        private static IEnumerable<ConfigFile> FindExtraFiles(PluginInfo info, ConfigFile main, HashSet<string> mainPaths)
        {
            // The state groups what ConsiderCfg needs for its checks and is passed by ref to it.
            CatalogExtraScanState state = default(CatalogExtraScanState);
            state.main = main;
            state.mainPaths = mainPaths;
            string guid = info.Metadata.GUID;
            // Reuses the list from earlier calls so new finds are added to what was already found
            // for this GUID.
            if (!ExtraFiles.TryGetValue(guid, out state.found))
                ExtraFiles[guid] = state.found = new List<ConfigFile>();
            BaseUnityPlugin plugin = info.Instance;
            // The full path of the plugin's own main file, so another object pointing at the same
            // file is refused.
            state.myMain = FullPath(state.main.ConfigFilePath);
            try
            {
                List<FieldInfo> pluginFields;
                if (!PluginFields.TryGetValue(guid, out pluginFields))
                {
                    pluginFields = new List<FieldInfo>();
                    // Walks up the class hierarchy because AnyMember only returns declared fields;
                    // fields declared by BaseUnityPlugin itself are not collected.
                    for (Type t = plugin.GetType(); t != null && t != typeof(BaseUnityPlugin) && t != typeof(object); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(AnyMember))
                            if (typeof(ConfigFile).IsAssignableFrom(f.FieldType)) pluginFields.Add(f);
                    }
                    PluginFields[guid] = pluginFields;
                }
                foreach (FieldInfo f in pluginFields)
                {
                    // Instance fields are read on every call; static ones among them are read with
                    // a null target.
                    try { ConsiderCfg(f.GetValue(f.IsStatic ? null : plugin), ref state); } catch { }
                }

                List<FieldInfo> staticFields;
                if (!ExtraFields.TryGetValue(guid, out staticFields))
                {
                    staticFields = new List<FieldInfo>();
                    Type[] types;
                    // When some types fail to load, the types that did load are still searched.
                    try { types = plugin.GetType().Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                    foreach (Type t in types)
                    {
                        // Static fields of an open generic type cannot be read, so such types are
                        // skipped.
                        if (t.IsGenericTypeDefinition) continue;
                        try
                        {
                            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                                if (typeof(ConfigFile).IsAssignableFrom(f.FieldType)) staticFields.Add(f);
                        }
                        catch { }
                    }
                    ExtraFields[guid] = staticFields;
                }

                // Static fields are read again at most every ExtraScanInterval seconds.
                float now = Time.realtimeSinceStartup;
                float last;
                // Example: last read at 100 seconds, now 115, difference 15 is below 20 so nothing
                // is read; at 121 the fields are read again and the time is stored.
                if (staticFields.Count > 0 && (!ExtraScanAt.TryGetValue(guid, out last) || now - last >= ExtraScanInterval))
                {
                    ExtraScanAt[guid] = now;
                    foreach (FieldInfo f in staticFields)
                    {
                        try { ConsiderCfg(f.GetValue(null), ref state); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure only logs at debug level; the files found so far are
                // still returned.
                Plugin.Log.LogDebug("[Ultimate SCM] Could not look for extra .cfg files of " + guid + ": " + ex.Message);
            }
            // Returns a copy, so the caller's loop is not affected when a later call adds to the
            // cached list.
            return state.found.ToArray();
        }

        /// <summary>
        /// Adds the object to the found list only if it is a ConfigFile that is neither the
        /// plugin's main object nor already listed, has a path, is not any plugin's main file, and
        /// does not share its full path with a file already found.
        /// </summary>
        private static void ConsiderCfg(object o, ref CatalogExtraScanState state)
        {
            ConfigFile f = o as ConfigFile;
            if (f == null || ReferenceEquals(f, state.main) || state.found.Contains(f)) return;
            string path = f.ConfigFilePath;
            if (string.IsNullOrEmpty(path)) return;
            string fp = FullPath(path);
            // Skip the files of the mods themselves and the plugin's main file (even if it is in a different object).
            if (state.mainPaths.Contains(fp) || string.Equals(fp, state.myMain, StringComparison.OrdinalIgnoreCase)) return;
            // Two different ConfigFile objects on the same file on disk would give duplicate
            // entries, so a path match counts as already found.
            foreach (ConfigFile g in state.found) if (string.Equals(FullPath(g.ConfigFilePath), fp, StringComparison.OrdinalIgnoreCase)) return;
            state.found.Add(f);
        }

        /// <summary>
        /// Bundles the inputs and the result list of one FindExtraFiles call.
        /// </summary>
        private struct CatalogExtraScanState
        {
            public ConfigFile main;
            public List<ConfigFile> found;
            public HashSet<string> mainPaths;
            public string myMain;
        }

        /// <summary>
        /// Returns the distinct local ConfigFile objects holding entries of the mod; a null GUID is
        /// treated as an empty string.
        /// </summary>
        public static IEnumerable<ConfigFile> FilesOf(string modGuid)
        {
            // The whole per-mod cache is dropped as soon as Revision has changed since it was
            // filled.
            if (_filesRevision != Revision) { FilesByMod.Clear(); _filesRevision = Revision; }
            List<ConfigFile> cached;
            if (FilesByMod.TryGetValue(modGuid ?? "", out cached)) return cached;
            ModInfo m;
            // An unknown GUID, or a mod with only remote entries, gives an empty list that is
            // cached as well.
            cached = Mods.TryGetValue(modGuid ?? "", out m) ? m.Entries.Where(e => e.Local != null).Select(e => e.Local.ConfigFile).Distinct().ToList() : new List<ConfigFile>();
            FilesByMod[modGuid ?? ""] = cached;
            return cached;
        }
        private static readonly Dictionary<string, List<ConfigFile>> FilesByMod = new Dictionary<string, List<ConfigFile>>();
        private static int _filesRevision = -1;

        // ---- Built-in localization of this mod's own configs ----

        /// <summary>
        /// Translates the name, description and section of the mod's own configurations. UI keys:
        /// cfg_{key} → name, cfgd_{key} → description, cfgs_{section without number prefix} → section.
        /// </summary>
        public static void LocalizeOwn(EntryInfo e)
        {
            // Example: key "Max Players" gives slug "max_players" and name key "cfg_max_players".
            string k = Slug(e.Key);
            string nameKey = "cfg_" + k;
            string descKey = "cfgd_" + k;
            // A leading number prefix is stripped first, so section "1 - General" gives "general"
            // and key "cfgs_general".
            string sectionKey = "cfgs_" + Slug(Regex.Replace(e.Section ?? "", @"^\d+\s*-\s*", ""));
            // Each text is replaced only when UiText has the key; otherwise the value from Build
            // stays.
            if (UltimateSCM.Localization.UiText.Has(nameKey)) e.DisplayName = UltimateSCM.Localization.UiText.T(nameKey);
            if (UltimateSCM.Localization.UiText.Has(descKey)) e.Description = UltimateSCM.Localization.UiText.T(descKey);
            if (UltimateSCM.Localization.UiText.Has(sectionKey)) e.SectionDisplay = UltimateSCM.Localization.UiText.T(sectionKey);
        }

        /// <summary>
        /// Runs LocalizeOwn again over every entry flagged IsOwnConfig; keys missing from UiText
        /// leave the current text.
        /// </summary>
        public static void RelocalizeOwn()
        {
            foreach (EntryInfo e in Entries.Values) if (e.IsOwnConfig) LocalizeOwn(e);
        }

        /// <summary>
        /// Example: "Max  Players!" is lowercased, each non letter or digit becomes '_' to give
        /// "max__players_", runs of '_' collapse to "max_players_", and trimming gives
        /// "max_players".
        /// </summary>
        private static string Slug(string s)
        {
            var b = new StringBuilder();
            string t = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++) { char c = t[i]; b.Append(char.IsLetterOrDigit(c) ? c : '_'); }
            return Regex.Replace(b.ToString(), @"_+", "_").Trim('_');
        }

        // ---- Internal registration ----------------------------------------

        private static readonly Dictionary<string, EntryInfo> Entries = new Dictionary<string, EntryInfo>();
        /// <summary>
        /// Mods keyed by GUID; each ModInfo lists its entries, local and remote.
        /// </summary>
        private static readonly Dictionary<string, ModInfo> Mods = new Dictionary<string, ModInfo>();
        /// <summary>
        /// Maps the BepInEx entry object to its catalog entry; only local entries are stored here.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, EntryInfo> ByEntry = new Dictionary<ConfigEntryBase, EntryInfo>();
        // Entries that could not be registered (their id is already taken by a local entry): recorded so as not to retry them on every scan.
        private static readonly HashSet<ConfigEntryBase> Skipped = new HashSet<ConfigEntryBase>();

        /// <summary>
        /// Registers the entry. <paramref name="replaceRemote"/>: a local version supersedes the remote metadata.
        /// </summary>
        private static bool Add(EntryInfo e, bool replaceRemote)
        {
            EntryInfo existing;
            if (Entries.TryGetValue(e.Id, out existing))
            {
                // Fails when a local entry already has this id, or when a remote one has it and
                // replacing is not allowed.
                if (existing.Local != null || !replaceRemote) return false;
                // A remote entry is replaced by the local version.
                RemoveFromMod(existing);
            }

            // Overwrites the remote entry under the same id, so the id always leads to the local
            // version once one exists.
            Entries[e.Id] = e;
            if (e.Local != null) ByEntry[e.Local] = e;

            ModInfo mod;
            // The ModInfo takes name and version from the first entry registered for that GUID;
            // later entries do not change them.
            if (!Mods.TryGetValue(e.ModGuid, out mod))
            {
                mod = new ModInfo { Guid = e.ModGuid, Name = e.ModName, Version = e.ModVersion };
                Mods[e.ModGuid] = mod;
            }
            // Once set by any entry, the sync framework of the mod is kept; a null value never
            // clears it.
            if (e.ExternalSync != null) mod.ExternalSync = e.ExternalSync;
            // True only while every entry so far and the new one are remote. Example: a mod with
            // three remote entries is OnlyOnServer; the first local entry added sets it to false.
            mod.OnlyOnServer = mod.Entries.All(x => x.Local == null) && e.Local == null;
            mod.Entries.Add(e);
            return true;
        }

        /// <summary>
        /// The ModInfo stays in Mods even when its list becomes empty; GetMods filters those out.
        /// </summary>
        private static void RemoveFromMod(EntryInfo e)
        {
            ModInfo mod;
            if (Mods.TryGetValue(e.ModGuid, out mod)) mod.Entries.Remove(e);
        }

        // ---- Building one entry -------------------------------------------

        private static EntryInfo Build(PluginInfo info, ConfigEntryBase entry, string externalByAssembly, string extraFile)
        {
            ConfigDefinition def = entry.Definition;
            Type t = entry.SettingType;

            // The id combines GUID, section, key and extra file name, so equal section and key in
            // different files stay separate entries.
            var e = new EntryInfo
            {
                Id = EntryInfo.MakeId(info.Metadata.GUID, def.Section, def.Key, extraFile),
                ExtraFile = extraFile,
                ModGuid = info.Metadata.GUID,
                ModName = info.Metadata.Name,
                ModVersion = info.Metadata.Version?.ToString(),
                Section = def.Section,
                Key = def.Key,
                Local = entry,
                TypeName = t.Name,
                Description = entry.Description?.Description ?? "",
                ExternalSync = externalByAssembly
            };

            // The default is shown in TOML form; a type the converter cannot handle falls back to
            // Convert.ToString.
            try { e.DefaultValue = TomlTypeConverter.ConvertToString(entry.DefaultValue, t); }
            catch { e.DefaultValue = Convert.ToString(entry.DefaultValue); }

            // Type.
            if (t == typeof(bool)) e.Kind = EditorKind.Bool;
            else if (t.IsEnum)
            {
                // Enums carrying [Flags] get an editor for combined values, others a single
                // choice; both use the enum names.
                e.Kind = t.IsDefined(typeof(FlagsAttribute), false) ? EditorKind.Flags : EditorKind.Enum;
                e.Choices = Enum.GetNames(t);
            }
            else if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                  || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte)) e.Kind = EditorKind.Int;
            else if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) e.Kind = EditorKind.Float;
            else e.Kind = EditorKind.Text;

            // Acceptable values run after the type choice because a value list switches the kind
            // to Choice; the attributes run next so a DispName or Description from them comes
            // before the fallbacks below.
            ReadAcceptableValues(entry, e);
            ReadConfigManagerAttributes(entry, e);

            // When the mod's own comment is missing from the description, read it from the file itself.
            if (string.IsNullOrWhiteSpace(e.Description))
            {
                try
                {
                    // Values from the file comment only fill Min and Max where the acceptable
                    // values left them empty.
                    var parsed = CfgCommentParser.Get(entry.ConfigFile.ConfigFilePath, def.Section, def.Key);
                    if (parsed != null)
                    {
                        e.Description = parsed.Description;
                        if (!e.Min.HasValue) e.Min = parsed.Min;
                        if (!e.Max.HasValue) e.Max = parsed.Max;
                    }
                }
                catch { }
            }
            // The key is prettified only when no display name came from the attributes.
            if (string.IsNullOrEmpty(e.DisplayName)) e.DisplayName = DescriptionAnalyzer.Prettify(def.Key);
            // Analysis runs last, on the final description and limits.
            DescriptionAnalyzer.Analyze(e);
            return e;
        }

        private static void ReadAcceptableValues(ConfigEntryBase entry, EntryInfo e)
        {
            // Types are matched by name prefix because the range and list types are generic, e.g.
            // the name of a range type ends in a backtick and arity.
            AcceptableValueBase av = entry.Description?.AcceptableValues;
            if (av == null) return;
            Type avType = av.GetType();

            if (avType.Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
            {
                // A missing property or a value that cannot be converted leaves Min or Max null.
                e.Min = ToDouble(avType.GetProperty("MinValue")?.GetValue(av, null));
                e.Max = ToDouble(avType.GetProperty("MaxValue")?.GetValue(av, null));
            }
            else if (avType.Name.StartsWith("AcceptableValueList", StringComparison.Ordinal))
            {
                IEnumerable list = avType.GetProperty("AcceptableValues")?.GetValue(av, null) as IEnumerable;
                if (list != null)
                {
                    var items = new List<string>();
                    foreach (object o in list)
                    {
                        // Each allowed value is rendered with the setting's own type, the same way
                        // as the default value.
                        try { items.Add(TomlTypeConverter.ConvertToString(o, entry.SettingType)); }
                        catch { items.Add(Convert.ToString(o)); }
                    }
                    e.Choices = items.ToArray();
                    // Boolean entries keep their checkbox even with a value list.
                    if (e.Kind != EditorKind.Bool) e.Kind = EditorKind.Choice;
                }
            }
        }

        /// <summary>
        /// Reads the attributes attached via Bind(..., new ConfigurationManagerAttributes { ... }): display name, sort order, Browsable/IsAdvanced, ReadOnly, Description, IsAdminOnly (= ExternalSync), CustomDrawer.
        /// </summary>
        private static void ReadConfigManagerAttributes(ConfigEntryBase entry, EntryInfo e)
        {
            object[] tags = entry.Description?.Tags;
            if (tags == null) return;
            foreach (object tag in tags)
            {
                // Matching by type name accepts any class of that name, whatever assembly declares
                // it.
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;
                Type t = tag.GetType();
                // Looks for a field first, then a property of the same name, and returns null when
                // neither exists.
                object Get(string name)
                {
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null) return f.GetValue(tag);
                    PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    return p == null ? null : p.GetValue(tag, null);
                }
                string dn = Get("DispName") as string;
                if (!string.IsNullOrWhiteSpace(dn)) e.DisplayName = dn.Trim();
                object o = Get("Order");
                // The type patterns leave the current value when the member is missing, null or of
                // another type.
                if (o is int order) e.Order = order;
                o = Get("Browsable"); if (o is bool browsable) e.Browsable = browsable;
                o = Get("IsAdvanced"); if (o is bool advanced) e.Advanced = advanced;
                o = Get("ReadOnly"); if (o is bool readOnly) e.ReadOnlyByMod = readOnly;
                // A description from the attributes is used only when the entry's own description
                // is empty.
                if (string.IsNullOrWhiteSpace(e.Description))
                {
                    string desc = Get("Description") as string;
                    if (desc != null) e.Description = desc;
                }
                o = Get("IsAdminOnly");
                // An admin-only flag overrides the framework found from the assembly.
                if (o is bool admin && admin) e.ExternalSync = "Jotunn";
                // A drawer of any other delegate type gives null here and is ignored.
                Action<ConfigEntryBase> cd = Get("CustomDrawer") as Action<ConfigEntryBase>;
                if (cd != null) e.CustomDrawer = cd;
            }
        }

        /// <summary>
        /// Null results are cached too, so an assembly with no known framework is not inspected
        /// again.
        /// </summary>
        private static readonly Dictionary<Assembly, string> ExternalByAssembly = new Dictionary<Assembly, string>();

        /// <summary>
        /// Indicates the sync framework the mod's assembly uses: ServerSync or ConditionalConfigSync (cached per assembly).
        /// </summary>
        private static string ExternalSyncOf(Assembly asm)
        {
            if (asm == null) return null;
            string cached;
            if (ExternalByAssembly.TryGetValue(asm, out cached)) return cached;
            string result = DetectExternalSyncByAssembly(asm);
            ExternalByAssembly[asm] = result;
            return result;
        }

        private static string DetectExternalSyncByAssembly(Assembly asm)
        {
            try
            {
                // ServerSync classes (ServerSynced/ConfigSync) are part of the assembly
                // of the consuming mod and are not exposed as separate dependencies: we
                // detect them from the types present in the assembly itself.
                if (asm.GetType("ServerSync.ConfigSync", false) != null) return "ServerSync";
                // Otherwise look at the assemblies it references.
                foreach (AssemblyName ar in asm.GetReferencedAssemblies())
                {
                    // The reference must be named exactly "ServerSync", while
                    // ConditionalConfigSync matches anywhere in the name, ignoring case.
                    if (ar.Name == "ServerSync") return "ServerSync";
                    if (ar.Name.IndexOf("ConditionalConfigSync", StringComparison.OrdinalIgnoreCase) >= 0) return "ConditionalConfigSync";
                }
            }
            catch { }
            // Null when no framework is found or inspection throws.
            return null;
        }

        private static double? ToDouble(object o)
        {
            if (o == null) return null;
            // Invariant culture keeps string values independent of the local number format; values
            // that cannot be converted give null.
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        // ---- Entries coming from the server -------------------------------

        /// <summary>
        /// Adds (or updates) the remote description of an entry.
        /// </summary>
        public static void AddRemote(EntryInfo meta)
        {
            EntryInfo existing;
            // Ids are shared with local entries, so metadata for an installed mod finds the local
            // entry here.
            if (Entries.TryGetValue(meta.Id, out existing))
            {
                // Already known: only the remote value is taken over, and only for entries without a local version.
                if (existing.Local == null) existing.RemoteValue = meta.RemoteValue;
                // Returns without bumping Revision because the set of entries is unchanged.
                return;
            }
            // Remote metadata is analyzed here since it does not pass through Build.
            DescriptionAnalyzer.Analyze(meta);
            // With the id known to be free, Add registers the entry as remote-only; passing false
            // keeps it from replacing anything.
            Add(meta, false);
            Revision++;
        }

        public static void ClearRemote()
        {
            // Collected into a list first because removing from Entries while enumerating its
            // values would throw.
            var remote = Entries.Values.Where(e => e.Local == null).ToList();
            // Nothing removed means no Revision bump, so caches stay valid.
            if (remote.Count == 0) return;
            foreach (EntryInfo e in remote)
            {
                Entries.Remove(e.Id);
                RemoveFromMod(e);
            }
            // Every mod is reset, including those now left without entries, which GetMods then
            // hides.
            foreach (ModInfo m in Mods.Values) m.OnlyOnServer = false;
            Revision++;
        }
    }
}
