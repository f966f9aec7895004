using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UltimateSCM.Net;
using UltimateSCM.Util;

namespace UltimateSCM.Core
{
    public sealed class AccessPolicy
    {
        // Two layers, with similar names — read carefully. Targets are mod GUIDs or config IDs ("GUID|Section|Key").
        //  - ShownMods / ShownEntries: VISIBILITY. If the target is here, players see that mod/config in their panel
        //    (read-only, unless ALSO in Unlocked*). If it is NOT here, the mod/config is hidden from players
        //    entirely; only an admin sees it. This is independent of the value: a hidden config still applies.
        //  - UnlockedMods / UnlockedEntries: VALUE control. If the target is here, each player may change it
        //    locally; it does NOT change visibility by itself.
        public readonly HashSet<string> UnlockedEntries = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> UnlockedMods    = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ShownEntries    = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ShownMods       = new HashSet<string>(StringComparer.Ordinal);
        // Exceptions decided entry by entry, ignoring what its mod says: hidden / locked.
        public readonly HashSet<string> HiddenEntries   = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> LockedEntries   = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Player-only configs already evaluated by the automatic unlock, so they are not evaluated again.
        /// </summary>
        public readonly HashSet<string> AutoProcessed   = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set when access.json has no autoProcessed list (a file written by an older version).
        /// </summary>
        public bool UpgradedFromOldVersion;

        public bool IsUnlocked(EntryInfo e) => IsUnlocked(e.Id, e.ModGuid);

        public bool IsUnlocked(string id, string modGuid)
            => !LockedEntries.Contains(id)
            && (UnlockedEntries.Contains(id) || (modGuid != null && UnlockedMods.Contains(modGuid)));

        /// <summary>True if the entry (or its mod) is not shown to players (admin only).</summary>
        public bool IsHidden(EntryInfo e)
            => HiddenEntries.Contains(e.Id)
            || (!ShownEntries.Contains(e.Id) && (e.ModGuid == null || !ShownMods.Contains(e.ModGuid)));

        /// <summary>
        /// Sets how an entry or a whole mod is delivered to players; <paramref name="state"/> is the
        /// panel's three-way: 0 = hidden, 1 = shown read-only, 2 = shown and changeable.
        /// </summary>
        public void SetState(string target, bool isMod, int state)
        {
            if (string.IsNullOrEmpty(target)) return;

            if (isMod)
            {
                // A decision about the whole mod clears every per-config setting and exception under it.
                string pfx = target + "|";
                UnlockedEntries.RemoveWhere(id => id.StartsWith(pfx, StringComparison.Ordinal));
                ShownEntries.RemoveWhere(id => id.StartsWith(pfx, StringComparison.Ordinal));
                HiddenEntries.RemoveWhere(id => id.StartsWith(pfx, StringComparison.Ordinal));
                LockedEntries.RemoveWhere(id => id.StartsWith(pfx, StringComparison.Ordinal));

                if (state >= 1) ShownMods.Add(target); else ShownMods.Remove(target);
                if (state == 2) UnlockedMods.Add(target); else UnlockedMods.Remove(target);
            }
            else
            {
                switch (state)
                {
                    case 0:
                        UnlockedEntries.Remove(target);
                        ShownEntries.Remove(target);
                        HiddenEntries.Add(target);
                        LockedEntries.Add(target);
                        break;
                    case 1:
                        UnlockedEntries.Remove(target);
                        HiddenEntries.Remove(target);
                        ShownEntries.Add(target);
                        LockedEntries.Add(target);
                        break;
                    default:
                        HiddenEntries.Remove(target);
                        LockedEntries.Remove(target);
                        UnlockedEntries.Add(target);
                        ShownEntries.Add(target);
                        break;
                }
            }
        }

        public static string FilePath => Path.Combine(Plugin.DataDir, "access.json");

        public static AccessPolicy Load()
        {
            var p = new AccessPolicy();
            try
            {
                if (!File.Exists(FilePath))
                {
                    // First run: write the defaults (everything hidden and locked).
                    p.Save();
                    return p;
                }
                var dict = MiniJson.ParseObject(File.ReadAllText(FilePath));
                if (dict == null) return p;

                if (dict.TryGetValue("unlockedMods", out var um) && um is List<object> umList)
                    foreach (var id in umList.OfType<string>()) p.UnlockedMods.Add(id);
                if (dict.TryGetValue("unlockedEntries", out var ue) && ue is List<object> ueList)
                    foreach (var id in ueList.OfType<string>()) p.UnlockedEntries.Add(id);
                if (dict.TryGetValue("shownMods", out var sm) && sm is List<object> smList)
                    foreach (var id in smList.OfType<string>()) p.ShownMods.Add(id);
                if (dict.TryGetValue("shownEntries", out var se) && se is List<object> seList)
                    foreach (var id in seList.OfType<string>()) p.ShownEntries.Add(id);
                if (dict.TryGetValue("hiddenEntries", out var he) && he is List<object> heList)
                    foreach (var id in heList.OfType<string>()) p.HiddenEntries.Add(id);
                if (dict.TryGetValue("lockedEntries", out var le) && le is List<object> leList)
                    foreach (var id in leList.OfType<string>()) p.LockedEntries.Add(id);
                if (dict.TryGetValue("autoProcessed", out var ap) && ap is List<object> apList)
                    foreach (var id in apList.OfType<string>()) p.AutoProcessed.Add(id);
                else
                    p.UpgradedFromOldVersion = true;  // old file without it
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Ultimate SCM] Invalid access.json ({e.Message}). Using the default: everything hidden and locked.");
                SafeFile.Quarantine(FilePath);
            }
            return p;
        }

        public void Save()
        {
            try
            {
                var root = new Dictionary<string, object>
                {
                    ["_info"] = "Ultimate SCM: by default everything is HIDDEN and locked (players don't see it, " +
                                "the server enforces the value, only admins change it). " +
                                "shown* = visible to players but read-only. unlocked* = visible and each player changes " +
                                "them locally. Config IDs: \"mod GUID|Section|Key\".",
                    ["unlockedMods"]    = UnlockedMods.OrderBy(x => x).Cast<object>().ToList(),
                    ["unlockedEntries"] = UnlockedEntries.OrderBy(x => x).Cast<object>().ToList(),
                    ["_shown_info"]     = "Shown: players see these in the panel (read-only unless also unlocked). " +
                                          "Anything not listed here or unlocked stays hidden; its value still applies to everyone.",
                    ["shownMods"]       = ShownMods.OrderBy(x => x).Cast<object>().ToList(),
                    ["shownEntries"]    = ShownEntries.OrderBy(x => x).Cast<object>().ToList(),
                    ["_exceptions_info"]= "Per-config exceptions that win over the mod's state: hiddenEntries = hidden " +
                                          "even if the mod is shown; lockedEntries = locked even if the mod is unlocked.",
                    ["hiddenEntries"]   = HiddenEntries.OrderBy(x => x).Cast<object>().ToList(),
                    ["lockedEntries"]   = LockedEntries.OrderBy(x => x).Cast<object>().ToList(),
                    ["_autoProcessed_info"] = "Player-only configs (hotkeys, UI, sound) already evaluated by the " +
                                              "automatic unlock. Do not edit.",
                    ["autoProcessed"]   = AutoProcessed.OrderBy(x => x).Cast<object>().ToList(),
                };
                Directory.CreateDirectory(Plugin.DataDir);
                SafeFile.WriteAllText(FilePath, MiniJson.Serialize(root, true));
            }
            catch (Exception e) { Plugin.Log.LogError($"[Ultimate SCM] Could not save access.json: {e.Message}"); }
        }

        public void Write(ZPackage pkg)
        {
            pkg.Write(UnlockedMods.Count); foreach (var s in UnlockedMods) pkg.Write(s);
            pkg.Write(UnlockedEntries.Count); foreach (var s in UnlockedEntries) pkg.Write(s);
            pkg.Write(ShownMods.Count); foreach (var s in ShownMods) pkg.Write(s);
            pkg.Write(ShownEntries.Count); foreach (var s in ShownEntries) pkg.Write(s);
            pkg.Write(HiddenEntries.Count); foreach (var s in HiddenEntries) pkg.Write(s);
            pkg.Write(LockedEntries.Count); foreach (var s in LockedEntries) pkg.Write(s);
        }

        public static AccessPolicy Read(ZPackage pkg)
        {
            var p = new AccessPolicy();
            int n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.UnlockedMods.Add(pkg.ReadString());
            n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.UnlockedEntries.Add(pkg.ReadString());
            n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.ShownMods.Add(pkg.ReadString());
            n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.ShownEntries.Add(pkg.ReadString());
            n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.HiddenEntries.Add(pkg.ReadString());
            n = Protocol.ReadCount(pkg); for (int i = 0; i < n; i++) p.LockedEntries.Add(pkg.ReadString());
            return p;
        }
    }
}
