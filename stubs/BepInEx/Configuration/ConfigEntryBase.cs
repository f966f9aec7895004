// Working replacement of BepInEx's ConfigEntryBase, written for this project's callers.
using System;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A setting bound in a ConfigFile, seen without its type: definition, description, default and
    /// the current value as an object or as its text form in the file.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        /// <summary>The current value; setting it converts, clamps and raises SettingChanged.</summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        /// <summary>Keeps a value inside the description's acceptable values.</summary>
        protected T ClampValue<T>(T value)
        {
            AcceptableValueBase av = Description.AcceptableValues;
            return av == null ? value : (T)av.Clamp(value);
        }

        /// <summary>Raises the file's SettingChanged (and saves the file when it saves on every set).</summary>
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>
        /// Writes the comment block and the "key = value" line of this setting, e.g.
        /// "## text", "# Setting type: Int32", "# Default value: 5", "# Acceptable value range: From 1 to 10", "Key = 5".
        /// </summary>
        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    w.WriteLine("## " + line);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                string[] names = Enum.GetNames(SettingType);
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. "
                        + string.Join(", ", names.Where(n => Convert.ToInt64(Enum.Parse(SettingType, n)) != 0).Take(2)) + ")");
                w.WriteLine("# Acceptable values: " + string.Join(", ", names));
            }
        }
    }
}
