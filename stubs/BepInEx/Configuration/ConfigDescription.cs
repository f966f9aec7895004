// Working replacement of BepInEx's ConfigDescription, written for this project's callers.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// What a mod tells about a setting: its text, the values it accepts and free tags (strings or
    /// objects such as a ConfigurationManagerAttributes).
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
