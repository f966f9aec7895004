// Working replacement of BepInEx's Chainloader, written for this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads the plug-ins: every [BepInPlugin] type found in the DLLs of a folder is created on its
    /// own GameObject (Awake runs at once, Start on the first frame) and listed in PluginInfos.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Loads every DLL in the folder and its subfolders. An assembly whose name is already loaded
        /// in the process is reused, not loaded twice. A GUID that is already loaded is skipped.
        /// </summary>
        public static void LoadPlugins(string folder)
        {
            foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string path = Path.GetFullPath(dll);
                Assembly asm;
                try
                {
                    // Loaded already, or found by name beside the host (so its types stay the
                    // host's), or else loaded from the folder.
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                          ?? LoadByName(name) ?? Assembly.LoadFrom(path);
                }
                catch (BadImageFormatException) { continue; }

                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning("Skipping " + metadata.Name + " from " + path + ": " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = path };
                    try
                    {
                        new GameObject(metadata.Name).AddComponent(type);
                    }
                    catch (Exception ex)
                    {
                        // A plug-in that failed in its constructor is dropped; one that failed in Awake stays.
                        if (PluginInfos[metadata.GUID].Instance == null) PluginInfos.Remove(metadata.GUID);
                        Log.LogError("Error loading [" + metadata.Name + "]: " + (ex.InnerException ?? ex));
                    }
                }
            }
        }

        private static Assembly LoadByName(string name)
        {
            try { return Assembly.Load(new AssemblyName(name)); }
            catch (FileNotFoundException) { return null; }
        }
    }
}
