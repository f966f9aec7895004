// Working replacement of BepInEx's ConfigDefinition, written for this project's callers.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Where a setting lives in its file: section and key. Two definitions are equal when both match.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }
}
