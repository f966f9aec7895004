using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UltimateSCM.Core;
using UnityEngine;

namespace UltimateSCM.Net
{
    /// <summary>
    /// Runs ONLY on a dedicated server (or hosting server). Observes the server's own configs
    /// and pushes any change to every player — even changes typed into the .cfg file. Accepts
    /// admin edits, access changes and notes from the panel.
    /// Performance: BepInEx's SettingChanged / ConfigReloaded events mark changes; a small deferred
    /// flusher batches bursts of changes, and the config files are checked on disk at a fixed interval.
    /// </summary>
    public static class SyncServer
    {
        public static AccessPolicy Policy { get; private set; } = new AccessPolicy();
        public static string ServerId { get; private set; }

        /// <summary>
        /// Reuses the stored id if the trimmed file text is at least 8 characters; an empty or
        /// shorter file is replaced by a fresh 32-character GUID. Any I/O failure yields "unknown",
        /// so the snapshot identity becomes "unknown_&lt;world&gt;".
        /// </summary>
        private static string LoadServerId()
        {
            string f = Path.Combine(Plugin.DataDir, "server_id.txt");
            try
            {
                if (File.Exists(f))
                {
                    string s = File.ReadAllText(f).Trim();
                    if (s.Length >= 8) return s;
                }
                string id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Plugin.DataDir);
                File.WriteAllText(f, id);
                return id;
            }
            catch { return "unknown"; }
        }
        private static readonly Dictionary<string, string> LastSent = new Dictionary<string, string>();
        // LAUNCH-SIDE (not-applied) baseline per entry, preserved across gameplay flushes. A change that only applies
        // after a restart is still pending while the live value keeps moving, so we compare to this, not LastSent.
        private static readonly Dictionary<string, string> StartupValues = new Dictionary<string, string>();
        // ConfigFiles already given a SettingChanged hook — hooked exactly once for the whole session
        private static readonly HashSet<ConfigFile> Hooked = new HashSet<ConfigFile>();
        private static readonly Dictionary<string, DateTime> FileStamps = new Dictionary<string, DateTime>();
        private static readonly Regex SecretName = new Regex(
            "(token|webhook|password|passwd|secret|api[ _-]?key|connection ?string)",
            RegexOptions.IgnoreCase);

        public static bool Active
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Order matters: the policy and note store load before anything reads them, and LastSent
        /// is filled before any flush so the first flush sends only real changes, not every value.
        /// Auto-unlock runs without broadcasting here.
        /// </summary>
        public static void Start()
        {
            Policy = AccessPolicy.Load();
            EntryMetaStore.Load();
            ServerId = LoadServerId();
            LastSent.Clear();
            ConfigCatalog.RefreshLocal();
            HookFiles();
            foreach (EntryInfo e in SyncedEntries())
                LastSent[e.Id] = e.CurrentValue;
            // Baseline each entry's LAUNCH-SIDE value so "change applies at restart" is detected even while we push
            // changes out as they're typed. Each entry's startup value is only ever recorded once.
            CaptureStartupValues();
            AutoUnlockPlayerOnly(false);
            Plugin.Log.LogInfo("[Ultimate SCM] Server active: " + LastSent.Count + " configs under control. " +
                               "Unlocked: " + Policy.UnlockedMods.Count + " mods, " + Policy.UnlockedEntries.Count + " configs.");
        }

        /// <summary>
        /// Hooked and FileStamps are kept, so a later Start does not subscribe files a second time.
        /// </summary>
        public static void Stop()
        {
            LastSent.Clear();
            StartupValues.Clear();
            LastRequest.Clear();
            ChangedByPanel.Clear();
            // Settle pending note / change-count records once on shutdown.
            EntryMetaStore.SaveIfDirty();
            _dirty = false;
        }

        /// <summary>Admin-only: entries whose value never leaves the server.</summary>
        public static bool IsSensitive(EntryInfo e)
        {
            // SensitiveFlag caches the verdict on the entry: 0 = not judged yet, 1 = public, 2 =
            // admin-only. An entry is judged once, so a later change to its key or kind is not
            // re-evaluated. Hotkey types never count as secret, even if the key name matches.
            if (e.SensitiveFlag == 0)
                e.SensitiveFlag = (byte)((e.Kind == EditorKind.Text &&
                    e.TypeName != "KeyboardShortcut" && e.TypeName != "KeyCode" &&
                    SecretName.IsMatch(e.Key ?? "")) ? 2 : 1);
            return e.SensitiveFlag == 2;
        }

        /// <summary>First local value of every entry, while the entry is still at its launch-time value.</summary>
        public static void CaptureStartupValues()
        {
            // Only ids without a recorded value are added, so later calls pick up new entries but
            // never move an existing baseline.
            foreach (EntryInfo e in ConfigCatalog.All)
                if (e.Local != null && !StartupValues.ContainsKey(e.Id))
                    StartupValues[e.Id] = e.CurrentValue;
        }

        /// <summary>
        /// Entries whose LAUNCH-SIDE value now differs from what the server user actually got at startup. Returns
        /// (entryId, "Mod › Name", requirement) for every entry marked Relog or RestartGame.
        /// </summary>
        public static List<(string entryId, string name, ApplyMode apply)> PendingRestart()
        {
            var outList = new List<(string, string, ApplyMode)>();
            foreach (EntryInfo e in SyncedEntries())
            {
                if (e.Apply != ApplyMode.Relog && e.Apply != ApplyMode.RestartGame) continue;
                string startup;
                // Entries without a recorded startup value are never reported as pending.
                if (StartupValues.TryGetValue(e.Id, out startup) && startup != e.CurrentValue)
                    outList.Add((e.Id, e.ModName + " › " + e.DisplayName, e.Apply));
            }
            return outList;
        }

        /// <summary>Re-broadcasts the banner only when the set of pending entries actually changed — no per-flush network work.</summary>
        private static int _lastPendingHash;
        private static void SendPendingToAdminsIfChanged()
        {
            var p = PendingRestart();
            // An empty set hashes to 0, the starting value, so nothing is sent while nothing was
            // ever pending. The ids are joined in enumeration order, so the same set in another
            // order gives another hash.
            int h = p.Count == 0 ? 0 : string.Join(",", p.Select(x => x.entryId).ToArray()).GetHashCode();
            if (h == _lastPendingHash) return;                              // still the same set — nothing to send
            _lastPendingHash = h;
            if (p.Count > 0)
                Plugin.Log.LogWarning("[Ultimate SCM] " + p.Count + " change(s) only apply after RESTARTING THE SERVER: " +
                    string.Join(", ", p.Select(x => x.name).Take(10).ToArray()));
            // This still runs when the set has just become empty, so admins receive an empty list
            // that clears their banner.
            ZPackage pkg = null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || !Protocol.IsAdmin(peer)) continue;
                // Packed lazily and only once, and only if at least one ready admin exists; every
                // admin gets the same package.
                if (pkg == null) pkg = Protocol.Pack(pp => Protocol.WritePending(pp, p));
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Protocol.Pending, pkg);
            }
        }

        /// <summary>
        /// Player-only entries (client settings, paging, hotkeys, send-to-server) are safe
        /// to open up automatically. Each entry counts ONCE: the first time the server sees it,
        /// it is unlocked if its description proves it player-only, otherwise left alone from then on.
        /// </summary>
        private static void AutoUnlockPlayerOnly(bool broadcast)
        {
            if (!Plugin.AutoUnlockPlayerOnly.Value) return;
            var unlocked = new List<string>();
            bool any = false;
            // On the first run after an upgrade, entries not yet processed are only marked as
            // processed, never unlocked, so existing access decisions are not overridden.
            bool upgrade = Policy.UpgradedFromOldVersion;
            // Cleared before the loop so the upgrade path runs for one pass only.
            Policy.UpgradedFromOldVersion = false;
            foreach (EntryInfo e in SyncedEntries())
            {
                if (Policy.AutoProcessed.Contains(e.Id)) continue;
                Policy.AutoProcessed.Add(e.Id);
                any = true;
                if (!upgrade && e.ExternalSync == null && DescriptionAnalyzer.IsSafePlayerOnly(e) && !Policy.IsUnlocked(e))
                {
                    // State 2 is CAN EDIT, set for this single entry (group = false).
                    Policy.SetState(e.Id, false, 2);
                    unlocked.Add(e.ModName + " › " + e.DisplayName);
                }
            }
            // Saves only when at least one new entry was evaluated.
            if (!any) return;                // nothing new to evaluate — no file write on every restart
            Policy.Save();
            if (unlocked.Count > 0)
            {
                Plugin.Log.LogInfo("[Ultimate SCM] " + unlocked.Count + " player-only config(s) unlocked automatically: " +
                                   string.Join(", ", unlocked.Take(15).ToArray()));
                Audit("auto", unlocked.Count + " player-only configs", "", "UNLOCKED");
                if (broadcast) BroadcastAccess();
            }
        }

        /// <summary>Entries that may be shown to clients (not the access panel's own settings).</summary>
        public static IEnumerable<EntryInfo> SyncedEntries()
        {
            return ConfigCatalog.All.Where(e => e.Local != null && !e.IsOwnConfig && !Plugin.IsExcluded(e.ModGuid));
        }

        private static void HookFiles()
        {
            // Hooked.Add is false for a file already hooked, so repeated calls from Flush and
            // SendSnapshot never subscribe the same handlers twice.
            foreach (ConfigFile cfg in ConfigCatalog.LocalConfigFiles())
                if (Hooked.Add(cfg))
                {
                    cfg.SettingChanged += (s, a) => MarkDirty();
                    cfg.ConfigReloaded += (s, a) => MarkDirty();
                    // The stamp is taken at hook time so the first disk check does not reload a
                    // file nobody edited.
                    RememberStamp(cfg);
                }
        }

        public static void MarkDirty()
        {
            // The start time is kept only on the first mark of a burst, so a flush follows 0.15 s
            // after the first change; further changes do not postpone it.
            if (!_dirty) _dirtySince = Time.unscaledTime;
            _dirty = true;
        }
        private static bool _dirty;
        private static float _dirtySince;
        private static float _nextFileCheck;

        public static void Update()
        {
            if (!Active) return;

            // Config files edited while the server runs are picked up by this periodic check
            // (at least every second), gated by the WatchConfigFiles setting.
            if (Plugin.WatchConfigFiles.Value && Time.unscaledTime >= _nextFileCheck)
            {
                // The interval never drops below one second; a setting of 0.2 gives 1 s.
                _nextFileCheck = Time.unscaledTime + Mathf.Max(1f, Plugin.FileCheckInterval.Value);
                CheckFilesOnDisk();
            }

            if (_dirty && Time.unscaledTime - _dirtySince > 0.15f)
                Flush();

            if (Time.unscaledTime >= _nextMetaSave)
            {
                _nextMetaSave = Time.unscaledTime + 5f;
                EntryMetaStore.SaveIfDirty();
            }
        }

        private static float _nextMetaSave;

        private static void CheckFilesOnDisk()
        {
            foreach (ConfigFile cfg in Hooked)
            {
                string path = cfg.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                DateTime now = File.GetLastWriteTimeUtc(path);
                DateTime before;
                // An unchanged stamp means no edit. A file seen for the first time is only
                // recorded, not reloaded.
                if (FileStamps.TryGetValue(path, out before) && before == now) continue;
                FileStamps[path] = now;
                if (before == default(DateTime)) continue;   // never seen — nothing of ours to reload over
                try
                {
                    // Reload raises ConfigReloaded, whose hook marks dirty, so the reloaded values
                    // go out with the next flush.
                    cfg.Reload();                            // re-reads typed edits into memory
                    Plugin.Log.LogInfo("[Ultimate SCM] " + Path.GetFileName(path) + " changed on disk — reloaded and synced.");
                    Audit("file", Path.GetFileName(path), "(reloaded from disk)", "");
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not reload " + path + ": " + ex.Message); }
            }
        }

        private static void RememberStamp(ConfigFile cfg)
        {
            string path = cfg.ConfigFilePath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                FileStamps[path] = File.GetLastWriteTimeUtc(path);
        }

        private static void Flush()
        {
            // Cleared before the work, so a SettingChanged raised during this flush marks dirty
            // again and schedules another flush instead of being lost.
            _dirty = false;
            ConfigCatalog.RefreshLocal();
            HookFiles();

            var changed = new List<KeyValuePair<string, string>>();
            var changedIds = new List<string>();
            foreach (EntryInfo e in SyncedEntries())
            {
                string now = e.CurrentValue;
                string before;
                bool known = LastSent.TryGetValue(e.Id, out before);
                // An id not in LastSent is sent but not stamped or counted as a change; this
                // covers late-loading entries and ids removed by ApplyEdits.
                if (known && before == now) continue;
                LastSent[e.Id] = now;
                changed.Add(new KeyValuePair<string, string>(e.Id, now));
                if (known)
                {
                    string by;
                    ChangedByPanel.TryGetValue(e.Id, out by);
                    // With no panel editor recorded, the change came from outside the panel and is
                    // stamped with an empty name.
                    EntryMetaStore.StampChange(e.Id, by ?? "");
                    changedIds.Add(e.Id);
                }
            }
            if (changedIds.Count >= 20)
                Plugin.Log.LogWarning("[Ultimate SCM] " + changedIds.Count + " configs changed at once (by: " +
                    (ChangedByPanel.Values.FirstOrDefault() ?? "outside the panel") + "). " +
                    "First ones: " + string.Join(", ", changedIds.Take(5).ToArray()) +
                    ". See BepInEx/config/Ultimate_SCM/changes.log.");
            // Cleared every flush so an editor's name is never attached to a later change made
            // outside the panel.
            ChangedByPanel.Clear();
            if (changedIds.Count > 0)
                BroadcastMeta(changedIds);
            // Re-stamps every file after the flush, so a file saved while these values were
            // applied is not reloaded as an outside edit on the next disk check.
            foreach (ConfigFile cfg in Hooked)
                RememberStamp(cfg);
            CaptureStartupValues();                          // pick up entries added by late-loading mods
            AutoUnlockPlayerOnly(true);
            SendPendingToAdminsIfChanged();                  // restart-required banner updates as our own baseline moves
            // The local client view is refreshed even when no value changed, because the access,
            // note or pending state may have moved.
            if (changed.Count == 0) { SyncClient.OnLocalServerChanged(); return; }

            // Sensitive values (a mod may keep a webhook URL or a token in its config) go to
            // admins only; every other player gets only the non-sensitive changes.
            var publicChanges = changed.Where(kv =>
            {
                EntryInfo info;
                return !ConfigCatalog.TryGet(kv.Key, out info) || !IsSensitive(info);
            }).ToList();

            ZPackage pkg = null, pubPkg = null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                bool admin = Protocol.IsAdmin(peer);
                List<KeyValuePair<string, string>> set = admin ? changed : publicChanges;
                if (set.Count == 0) continue;              // restricted peer and nothing public changed
                ZPackage p = admin
                    ? (pkg = pkg ?? Protocol.Pack(pp => Protocol.WriteValues(pp, changed)))
                    : (pubPkg = pubPkg ?? Protocol.Pack(pp => Protocol.WriteValues(pp, publicChanges)));
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Protocol.Values, p);
            }
            Plugin.Log.LogInfo("[Ultimate SCM] " + changed.Count + " config(s) synced with all players.");
            SyncClient.OnLocalServerChanged();
        }

        // ---------------- replies to clients ----------------

        public static void SendSnapshot(ZNetPeer peer)
        {
            if (peer == null || !Active || !peer.IsReady()) return;
            ConfigCatalog.RefreshLocal();
            HookFiles();
            AutoUnlockPlayerOnly(true);      // evaluates entries not processed yet
            bool admin = Protocol.IsAdmin(peer);
            var entries = SyncedEntries().Where(e => admin || !IsSensitive(e)).ToList();
            var enforcedByMod = ExternalSyncReader.EnforcedEntries();
            ZPackage pkg = Protocol.Pack(p =>
            {
                // The admin flag is also written per entry: metadata follows only when it is true,
                // and the reader must use it to know whether to read it.
                p.Write(Protocol.Version);
                p.Write((ServerId ?? "unknown") + "_" + ZNet.instance.GetWorldName());  // server + save identity
                p.Write(admin);
                Policy.Write(p);
                p.Write(entries.Count);
                foreach (EntryInfo e in entries)
                {
                    p.Write(e.Id);
                    p.Write(e.CurrentValue);
                    p.Write(e.ExternalSync ?? "");
                    p.Write(enforcedByMod.Contains(e.Local));                   // read-only for EVERYONE, admin included
                    p.Write((int)e.Apply);                                       // what a change to this entry needs
                    p.Write(admin);
                    if (admin) Protocol.WriteMeta(p, e);
                }
                if (admin) Protocol.WritePending(p, PendingRestart());
                var syncedMods = new HashSet<string>(entries.Select(x => x.ModGuid));
                // Non-admins only receive mods that have at least one entry visible to them.
                Protocol.WriteMods(p, admin ? Protocol.LocalMods()
                                            : Protocol.LocalMods().Where(m => syncedMods.Contains(m.Item1)).ToList());
                // META ONLY for entries this peer can actually have — never notes about hidden admin configs.
                var visible = new HashSet<string>(entries.Select(x => x.Id));
                var metas = EntryMetaStore.All.Where(kv => visible.Contains(kv.Key) && MetaVisibleTo(kv.Key, admin)).ToList();
                Protocol.WriteMetaRecords(p, metas, admin);
            });
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Protocol.Snapshot, pkg);
            Plugin.Log.LogInfo("[Ultimate SCM] Snapshot sent to " + Protocol.PeerLabel(peer) + " (" + entries.Count + " configs, admin=" + admin + ").");
        }

        public static IEnumerator SendSnapshotDelayed(ZNetPeer peer)
        {
            // Waits one real-time second; the peer may have left meanwhile, so it must still be in
            // the peer list.
            yield return new WaitForSecondsRealtime(1f);
            if (peer != null && ZNet.instance != null && ZNet.instance.GetPeers().Contains(peer))
                SendSnapshot(peer);
        }

        /// <summary>Time of each sender's last snapshot request, to throttle repeated requests.</summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();

        public static void RPC_Request(long sender, ZPackage pkg)
        {
            if (!Active) return;
            float last;
            // A sender asking again within 2 s is ignored without a reply. Entries are only
            // removed on Stop.
            if (LastRequest.TryGetValue(sender, out last) && Time.unscaledTime - last < 2f) return;
            LastRequest[sender] = Time.unscaledTime;
            // GetPeer may yield no peer; SendSnapshot returns on null.
            SendSnapshot(ZNet.instance.GetPeer(sender));
        }

        public static void RPC_Edit(long sender, ZPackage pkg)
        {
            if (!Active) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!Protocol.IsAdmin(peer))
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Edit refused: " + Protocol.PeerLabel(peer) + " is not an admin.");
                Reply(sender, false, "msg_denied_not_admin", "");
                return;
            }
            ZPackage inner = Protocol.Unpack(pkg);
            var values = Protocol.ReadValues(inner);
            var r = ApplyEdits(values, Protocol.PeerLabel(peer), peer.m_playerName);
            // The reported count includes edits that left the value unchanged.
            Reply(sender, r.ok, r.ok ? "msg_applied_count" : r.errorKey, r.ok ? values.Count.ToString() : r.arg);
        }

        /// <summary>
        /// Validates EVERY edit before writing ANY of them, so a failed request can never leave
        /// the server half-modified.
        /// </summary>
        public static (bool ok, string errorKey, string arg) ApplyEdits(List<KeyValuePair<string, string>> values,
            string who, string displayName = null)
        {
            var normalized = new List<(EntryInfo info, string value)>();
            foreach (KeyValuePair<string, string> kv in values)
            {
                EntryInfo info;
                // The first invalid edit returns before anything is written.
                if (!ConfigCatalog.TryGet(kv.Key, out info) || info.Local == null)
                    return (false, "err_unknown_config", kv.Key);
                // The server's OWN panel settings, entries a mod keeps read-only and excluded mods
                // are never editable from a client.
                if (info.IsOwnConfig || info.ReadOnlyByMod || Plugin.IsExcluded(info.ModGuid))
                    return (false, "msg_denied_locked", info.DisplayName);
                string norm, key, detail;
                if (!ValueCodec.TryNormalize(info, kv.Value, out norm, out key, out detail))
                    return (false, key, info.DisplayName + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
                normalized.Add((info, norm));
            }
            foreach (var kv in normalized)
            {
                EntryInfo info = kv.info;
                string norm = kv.value;
                string old = info.CurrentValue;
                // Dropping LastSent makes the next flush resend the current value to everyone
                // without stamping a change, so the editor's panel gets the server's value back.
                if (old == norm) { LastSent.Remove(info.Id); continue; }
                // Recorded before ApplyLocal because applying can raise SettingChanged, and the
                // later flush reads this name.
                ChangedByPanel[info.Id] = displayName ?? who;   // the flush names the editor in changes.log
                if (ValueCodec.ApplyLocal(info, norm))
                {
                    bool secret = IsSensitive(info);
                    // Secret values are masked as "***" in the log, both before and after.
                    Audit(who, info.Id, secret ? "***" : old, secret ? "***" : norm);
                }
            }
            // The changes go out with the next deferred flush.
            MarkDirty();
            return (true, null, null);
        }

        public static void RPC_SetAccess(long sender, ZPackage pkg)
        {
            if (!Active) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!Protocol.IsAdmin(peer)) { Reply(sender, false, "msg_denied_not_admin", ""); return; }
            ApplyAccess(Protocol.Unpack(pkg), Protocol.PeerLabel(peer));
            Reply(sender, true, "msg_access_saved", "");
        }

        /// <summary>Validates every operation before touching anything, then applies them together.</summary>
        public static void ApplyAccess(ZPackage pkg, string who)
        {
            int n = Protocol.ReadCount(pkg);
            var ops = new List<(string key, bool group, int state)>();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                bool group = pkg.ReadBool();
                // States are clamped to 0..2 (0 HIDDEN, 1 VIEW ONLY, 2 CAN EDIT); a sent 5 becomes
                // 2.
                int state = Mathf.Clamp(pkg.ReadInt(), 0, 2);
                ops.Add((key, group, state));
            }
            // Visibility can change for every entry of a mod or a prefix, not just ones changed directly.
            var affected = EntryMetaStore.All.Select(kv => kv.Key).Where(id =>
                ops.Any(o => o.group ? id.StartsWith(o.key + "|", StringComparison.Ordinal) : id == o.key)).ToList();
            // Visibility is captured before the policy changes so the difference can be computed
            // afterwards.
            var visibleBefore = new HashSet<string>(affected.Where(id => MetaVisibleTo(id, false)));
            foreach (var o in ops)
            {
                Policy.SetState(o.key, o.group, o.state);   // CanEdit / ViewOnly / Hidden — see AccessPolicy
                Audit(who, (o.group ? "mod:" : "") + o.key, "", o.state == 2 ? "CAN EDIT" :
                                                                 o.state == 1 ? "VIEW ONLY" : "HIDDEN");
            }
            // Saved before broadcasting so the file and what clients receive agree.
            Policy.Save();
            BroadcastAccess();
            // NOTES follow the same rule as configs: a player must not read a note about a hidden admin
            // config, and they must DISAPPEAR when that config is hidden. Push a fresh record for every
            // affected note to whoever can now see it, and a cleared one to whoever can no longer.
            var changedIds = affected.Where(id => visibleBefore.Contains(id) != MetaVisibleTo(id, false)).ToList();
            if (changedIds.Count > 0) BroadcastMeta(changedIds, true);
        }

        public static void RPC_SetNote(long sender, ZPackage pkg)
        {
            if (!Active) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!Protocol.IsAdmin(peer)) { Reply(sender, false, "msg_denied_not_admin", ""); return; }
            ZPackage inner = Protocol.Unpack(pkg);
            string id = inner.ReadString();
            string text = inner.ReadString();
            var r = SetNote(id, text, Protocol.PeerLabel(peer), peer.m_playerName);
            Reply(sender, r.ok, r.errorKey, r.ok ? "" : id);
        }

        /// <summary>
        /// Single place where a note is validated, stored, audited and broadcast.
        /// </summary>
        public static (bool ok, string errorKey) SetNote(string id, string text, string who, string displayName)
        {
            EntryInfo info;
            // Unlike edits, a note may be set on an entry a mod keeps read-only; only unknown, own
            // and excluded entries are refused.
            if (!ConfigCatalog.TryGet(id, out info) || info.Local == null || info.IsOwnConfig || Plugin.IsExcluded(info.ModGuid))
                return (false, "err_unknown_config");
            // A note that is empty after cleaning removes the note, and the result key says so.
            text = EntryMetaStore.CleanNote(text);
            EntryMetaStore.SetNote(id, text, displayName ?? who);
            // Newlines are flattened so each event stays on one log line.
            Audit(who, id, "", text.Length == 0 ? "(note removed)" : "NOTE: " + text.Replace("\n", " "));
            BroadcastMeta(new[] { id });
            return (true, text.Length == 0 ? "msg_note_removed" : "msg_note_saved");
        }

        /// <summary>
        /// Whether a note about <paramref name="id"/> may go to a peer. A note about a sensitive
        /// config is never shown to a non-admin, and notes about hidden / not-yet-unlocked public
        /// configs are not either — a note is part of the entry's public face.
        /// </summary>
        private static bool MetaVisibleTo(string id, bool admin)
        {
            if (admin) return true;
            EntryInfo info;
            if (!ConfigCatalog.TryGet(id, out info)) return false;
            if (IsSensitive(info)) return false;
            // A hidden entry stays visible when it is unlocked.
            return !Policy.IsHidden(info) || Policy.IsUnlocked(info);
        }

        /// <summary>
        /// Re-sends note/change-count records for exactly the given entries. Admins get everything;
        /// every other peer only gets entries that are visible to them. A peer that USED to see an
        /// entry but no longer does gets an empty record, which clears its copy on the client.
        /// </summary>
        public static void BroadcastMeta(IEnumerable<string> ids, bool clearForHidden = false)
        {
            var all = new List<KeyValuePair<string, EntryMeta>>();
            // Duplicate ids are sent once; an id with no stored record is sent as an empty record.
            foreach (string id in ids.Distinct())
            {
                EntryMeta m;
                all.Add(new KeyValuePair<string, EntryMeta>(id, EntryMetaStore.TryGet(id, out m) ? m : new EntryMeta()));
            }
            if (all.Count == 0 || ZNet.instance == null) return;
            // Visibility must be judged PER ID: two configs can share a key and differ only in the file.
            var pub = new List<KeyValuePair<string, EntryMeta>>();
            foreach (KeyValuePair<string, EntryMeta> kv in all)
            {
                if (MetaVisibleTo(kv.Key, false)) pub.Add(kv);
                else if (clearForHidden) pub.Add(new KeyValuePair<string, EntryMeta>(kv.Key, new EntryMeta()));
            }
            ZPackage adminPkg = null, pubPkg = null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                bool admin = Protocol.IsAdmin(peer);
                // A non-admin with nothing public to receive gets no message.
                if (!admin && pub.Count == 0) continue;
                ZPackage p = admin
                    ? (adminPkg = adminPkg ?? Protocol.Pack(pp => Protocol.WriteMetaRecords(pp, all, true)))
                    : (pubPkg = pubPkg ?? Protocol.Pack(pp => Protocol.WriteMetaRecords(pp, pub, false)));
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Protocol.Meta, p);
            }
            SyncClient.OnLocalServerChanged();
        }

        public static void BroadcastAccess()
        {
            ZPackage p = Protocol.Pack(pp => Policy.Write(pp));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Protocol.Access, p);    // 0 = everyone
            SyncClient.OnLocalServerChanged();
        }

        private static void Reply(long target, bool ok, string key, string arg)
        {
            ZPackage p = new ZPackage();
            // Reply layout: success flag, message key, argument; null key and argument are written
            // as empty strings.
            p.Write(ok);
            p.Write(key ?? "");
            p.Write(arg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Protocol.Result, p);
        }

        private static void Audit(string who, string what, string oldValue, string newValue)
        {
            if (!Plugin.AuditLog.Value) return;
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                // One line per event: local time with UTC offset, then who, what, old -> new,
                // separated by " | ".
                File.AppendAllText(Path.Combine(Plugin.DataDir, "changes.log"),
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " | " + who + " | " + what + " | " + oldValue + " -> " + newValue + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>Who changed each entry through the panel, named in the next flush.</summary>
        private static readonly Dictionary<string, string> ChangedByPanel = new Dictionary<string, string>();
    }
}
