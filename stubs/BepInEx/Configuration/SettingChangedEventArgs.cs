// Working replacement of BepInEx's SettingChangedEventArgs, written for this project's callers.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Names the entry whose value changed, for ConfigFile.SettingChanged.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
