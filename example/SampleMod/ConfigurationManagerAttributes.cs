using System;
using BepInEx.Configuration;

namespace SampleMod
{
    /// <summary>
    /// Display hints that a settings panel reads by name, passed as a tag in a ConfigDescription.
    /// Only the hints this mod uses; a null field means "no preference".
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Name shown instead of the key.</summary>
        public string DispName;
        /// <summary>Shown only when the panel shows advanced settings.</summary>
        public bool? IsAdvanced;
        /// <summary>Draws the value editor in place of the panel's own.</summary>
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
