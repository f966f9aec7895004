// Working replacement of BepInEx's PluginInfo, written for this project's callers.
namespace BepInEx
{
    /// <summary>
    /// One loaded plug-in: its attribute, the created instance and the path of its DLL.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }
}
