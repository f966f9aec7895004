// Working replacement of BepInEx's BaseUnityPlugin, written for this project's callers.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base class of every plug-in. Created on its own GameObject, it gets its PluginInfo, a log
    /// source named after the plug-in and its config file Paths.ConfigPath/GUID.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");

            // The Chainloader registers the info before creating the plug-in; a plug-in created any
            // other way gets its own, pointing at its assembly.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance == null)
                info.Instance = this;
            else
                info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Info = info;

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
