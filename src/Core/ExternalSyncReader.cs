using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace UltimateSCM.Core
{
    /// <summary>
    /// Locks that other sync libraries enforce on config entries: the ServerSync family keeps the
    /// server's value for a locked entry, so the panel must not offer to change it. The library does not
    /// expose its registry publicly, so `ConfigSync.configSyncs` and its members are read by reflection.
    /// </summary>
    public static class ExternalSyncReader
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static HashSet<ConfigEntryBase> EnforcedEntries()
        {
            var result = new HashSet<ConfigEntryBase>();
            // Plugins sharing one assembly share one ConfigSync type, and its static registry is
            // read only once.
            var seen = new HashSet<Type>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null) continue;
                Type t;
                // Looked up in each plugin's own assembly, because each assembly can carry its own
                // copy of the type.
                try { t = info.Instance.GetType().Assembly.GetType("ServerSync.ConfigSync", false); }
                catch { continue; }
                if (t == null || !seen.Add(t)) continue;
                // A failure skips only this copy; entries it added before failing stay in the
                // result.
                try { ReadServerSync(t, result); }
                catch (Exception ex)
                { Plugin.Log.LogDebug("[Ultimate SCM] Could not read ServerSync of " + info.Metadata.Name + ": " + ex.Message); }
            }
            // Entries flagged as synced by Jotunn are enforced as well.
            foreach (var e in ConfigCatalog.All)
                if (e.Local != null && e.ExternalSync == "Jotunn") result.Add(e.Local);
            return result;
        }

        private static void ReadServerSync(Type configSyncType, HashSet<ConfigEntryBase> result)
        {
            // configSyncs is static, so it is read with a null instance. A missing field means no
            // syncs for this copy.
            var syncs = configSyncType.GetField("configSyncs", All)?.GetValue(null) as IEnumerable;
            if (syncs == null) return;
            foreach (var sync in syncs)
            {
                if (sync == null) continue;
                var syncType = sync.GetType();
                // Without an IsLocked property the sync is treated as locking.
                bool locking = true;
                var lockingProp = syncType.GetProperty("IsLocked", All);
                if (lockingProp != null)
                {
                    // Prefer the mod's OWN flag over the session property; failing that, the value of the
                    // locking config entry; only then the property itself.
                    var ownFlag = syncType.GetField("forceConfigLocking", All)?.GetValue(sync) as bool?;
                    var lockedConfig = syncType.GetField("lockedConfig", All)?.GetValue(sync);
                    if (ownFlag != null) locking = ownFlag.Value;
                    else if (lockedConfig != null)
                    {
                        var baseConfig = lockedConfig.GetType().GetProperty("BaseConfig", All)?.GetValue(lockedConfig, null) as ConfigEntryBase;
                        // Any non-zero value of the locking entry (true, 1, a non-zero enum
                        // member) means locked. No BaseConfig means unlocked.
                        locking = baseConfig != null && Convert.ToInt32(baseConfig.BoxedValue) != 0;
                    }
                    else locking = (bool)lockingProp.GetValue(sync, null);
                }
                if (!locking) continue; // not locking: the client commands everything again
                var allConfigs = syncType.GetField("allConfigs", All)?.GetValue(sync) as IEnumerable;
                if (allConfigs == null) continue;
                foreach (var c in allConfigs)
                {
                    if (c == null) continue;
                    var ct = c.GetType();
                    // SynchronizedConfig==false means "this entry is not synced, no lock".
                    if (ct.GetField("SynchronizedConfig", All)?.GetValue(c) is bool s && !s) continue;
                    // The REAL ConfigEntryBase behind the synced config.
                    var bcProp = ct.GetProperty("BaseConfig", All);
                    // Configs without a readable BaseConfig are skipped.
                    if (bcProp?.GetValue(c, null) is ConfigEntryBase b) result.Add(b);
                }
            }
        }
    }
}
