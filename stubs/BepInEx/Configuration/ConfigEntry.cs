// Working replacement of BepInEx's ConfigEntry<T>, written for this project's callers.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A typed setting. Setting Value to something new raises this entry's SettingChanged, then the
    /// file's, and saves the file when SaveOnConfigSet is on.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Field-like on purpose: its backing field is read by reflection.</summary>
        public event EventHandler SettingChanged;

        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(value);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                // Setting the same value again changes nothing and raises nothing.
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
