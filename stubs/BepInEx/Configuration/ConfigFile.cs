// Working replacement of BepInEx's ConfigFile, written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file and the settings bound in it. Bind reads the value back from the file; Save
    /// writes every section with each setting's comments and "key = value" line; Reload re-reads it.
    /// Values in the file that no Bind has claimed yet are kept and written back on Save.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for definitions that are not bound (yet), in file order.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();
        private bool _reloading;

        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every value set and every new Bind saves the whole file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any entry of this file changed value, with that entry. Field-like on purpose.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload has read the file again.</summary>
        public event EventHandler ConfigReloaded;

        public int Count => _entries.Count;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Creates the setting, or returns the one already bound under this definition. Its value is
        /// the one in the file when the file has it, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException(configDefinition + " is already bound with type " + existing.SettingType.Name);
                }
                // The file's value is taken over quietly: binding raises no SettingChanged.
                T value = defaultValue;
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    _orphans.Remove(configDefinition);
                    try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                    catch (Exception e) { Chainloader.Log.LogWarning("Could not read " + configDefinition + " = '" + text + "' from " + ConfigFilePath + ": " + e.Message); }
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, value, configDescription);
                _entries[configDefinition] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// Reads the file again: bound settings take the file's values (raising SettingChanged where a
        /// value changed, without saving), the others are kept for a later Bind; then ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
                _reloading = true;
                try
                {
                    foreach (ConfigEntryBase entry in _entries.Values)
                    {
                        if (!_orphans.TryGetValue(entry.Definition, out string text)) continue;
                        _orphans.Remove(entry.Definition);
                        try { entry.SetSerializedValue(text); }
                        catch (Exception e) { Chainloader.Log.LogWarning("Could not read " + entry.Definition + " = '" + text + "' from " + ConfigFilePath + ": " + e.Message); }
                    }
                }
                finally { _reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the whole file: an owner header, then each section (by name) with its settings in
        /// bind order, each as description, type, default, acceptable values and "key = value".
        /// </summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var w = new StringWriter();
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    w.WriteLine("[" + section + "]");
                    foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                    {
                        w.WriteLine();
                        entry.WriteDescription(w);
                        w.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }
                    foreach (var kv in _orphans.Where(o => o.Key.Section == section))
                    {
                        w.WriteLine();
                        w.WriteLine(kv.Key.Key + " = " + kv.Value);
                    }
                    w.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Called by an entry whose value changed: raises SettingChanged, then saves if asked to.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
