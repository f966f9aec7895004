// Working replacement of BepInEx's plug-in attribute, written for this project's callers.
using System;

namespace BepInEx
{
    /// <summary>
    /// Marks a BaseUnityPlugin class as a plug-in that the Chainloader creates: its GUID, name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that does not parse is kept as null, like an unknown one.
            System.Version.TryParse(Version, out System.Version v);
            this.Version = v;
        }
    }
}
