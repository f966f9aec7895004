using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UltimateSCM.Core;
using UltimateSCM.Localization;

namespace UltimateSCM.Net
{
    /// <summary>
    /// Single entry point for changing a setting. Decides what happens to each kind of value: a
    /// host/offline applies it locally; a synchronized client sends it to the server; a client without
    /// the mod keeps it locally (single player). Confirms risky ("extreme") bulk edits, and can undo.
    /// </summary>
    public static class EditService
    {
        /// <summary>How an entry may be edited in the current session.</summary>
        public enum Access { Editable, Locked, ReadOnlyByMod, Waiting }

        /// <summary>
        /// Arguments are the message key, its argument, and whether it is an error; every message
        /// from this class goes through here.
        /// </summary>
        public static event Action<string, string, bool> Notify;

        public static void Init()
        {
            // A server answer maps onto a notification with the error flag inverted. Subscribing
            // twice would show every answer twice, so call this once.
            SyncClient.Result += (ok, key, arg) => Notify?.Invoke(key, arg, !ok);
        }

        // ---------------- access ----------------

        /// <summary>
        /// The access matrix. Decided live from the role and whether the entry is synchronized, so it
        /// already reflects a grant or a revocation before the next file is written.
        /// </summary>
        public static Access GetAccess(EntryInfo e)
        {
            // Checked before the session mode, so a mod's own read-only flag wins everywhere, on a
            // host too.
            if (e.ReadOnlyByMod) return Access.ReadOnlyByMod;

            switch (SyncClient.Mode)
            {
                case SessionMode.Offline:
                case SessionMode.ClientNoMod:
                    // Without a local slot there is nothing here to write to, so the entry can
                    // only be looked at.
                    return e.Local == null ? Access.Locked : Access.Editable;

                case SessionMode.Host:
                    if (e.Local == null)
                        return Access.Locked;
                    // Their own configuration belongs to each client, host included: the host plays a
                    // game too, and must run their own. Locking his own list out would leave nobody who
                    // can open it. Synchronized or not, it never goes out — see OwnConfigEditable.
                    if (e.IsOwnConfig)
                        return SyncClient.OwnConfigEditable(e) ? Access.Editable : Access.Locked;
                    // A host playing acts as an administrator: they set what the group uses.
                    return !SyncClient.ActsAsAdmin && SyncClient.IsLockedOnServer(e)
                        ? Access.Locked
                        : Access.Editable;

                case SessionMode.ClientWaiting:
                    // The snapshot has not arrived: never show a value that is about to be replaced.
                    return Access.Waiting;

                default: // ClientSynced
                    if (e.IsOwnConfig)
                        return SyncClient.OwnConfigEditable(e) ? Access.Editable : Access.Locked;
                    // The host does not synchronize it: it is the player's own setting, always local.
                    if (e.Local != null && !SyncClient.ServerKnows(e))
                        return Access.Editable;
                    // An administrator works on the copy of the world going out: every specific switch
                    // is theirs to set, the group's included.
                    if (SyncClient.ActsAsAdmin)
                        return Access.Editable;
                    // Another mod keeps this value itself: it cannot be locked (the host never drew a
                    // lock on it), so it stays editable — the value only goes to the server, which keeps
                    // its copy beside the real one. This is what makes it appear in exports.
                    if (e.Local != null && SyncClient.ExternalSyncOf(e) != null)
                        return Access.Editable;
                    return SyncClient.IsLockedOnServer(e) ? Access.Locked : Access.Editable;
            }
        }

        /// <summary>
        /// Waiting counts as not editable, so SetMany refuses every change until the snapshot
        /// arrives.
        /// </summary>
        public static bool CanEdit(EntryInfo e) => GetAccess(e) == Access.Editable;

        /// <summary>Would a change to this entry be sent to the server rather than staying local?</summary>
        public static bool GoesToServer(EntryInfo e)
        {
            // Own configuration never leaves this machine, and nothing is sent outside a
            // synchronized session.
            if (SyncClient.Mode != SessionMode.ClientSynced || e.IsOwnConfig) return false;
            // Also for a switch this mod does not synchronize: it leaves this client, and the server
            // keeps it as a value separate from the one in its config, so that it still appears in
            // exports — the one the host sets, or the vanilla default. Only for a switch kept by
            // another mod, so that mod can make use of it.
            if (e.Local == null) return true;
            if (!SyncClient.ServerKnows(e)) return false; // the mod's own union keeps it alongside
            // A non-administrator gets false here, so their change to an entry the server knows is
            // applied locally.
            return SyncClient.ActsAsAdmin
                && (SyncClient.IsLockedOnServer(e) || SyncClient.ExternalSyncOf(e) != null);
        }

        // ---------------- applying ----------------

        /// <summary>Asked before a bulk edit that produced extreme values. Wired by the UI.</summary>
        public static event Action<List<string>, Action> ConfirmNeeded;

        /// <summary>
        /// Same validation, confirmation and undo rules as a bulk edit. False also means it is
        /// waiting on the confirmation.
        /// </summary>
        public static bool Set(EntryInfo e, string value)
            => SetMany(new List<KeyValuePair<EntryInfo, string>> { new KeyValuePair<EntryInfo, string>(e, value) });

        /// <summary>
        /// A change is shown as affecting others when it goes to the server, or when the host, playing,
        /// is setting a value the others are using: locking one, or changing what a switch another mod
        /// synchronizes will give them. That second case is why exporting is gated while anybody is
        /// connected, just like lock files and synchronized changes.
        /// </summary>
        public static bool AffectsOthers(EntryInfo e)
        {
            if (e.IsOwnConfig) return false;
            if (SyncClient.Mode == SessionMode.ClientSynced) return GoesToServer(e);
            if (SyncClient.Mode == SessionMode.Host)
            {
                // The host only counts as affecting others while at least one peer is connected.
                bool others = ZNet.instance != null && ZNet.instance.GetPeers().Count > 0;
                return others && (SyncClient.IsLockedOnServer(e) || SyncClient.ExternalSyncOf(e) != null);
            }
            return false;
        }

        /// <summary>
        /// Reason this change is worth confirming, or null.
        /// </summary>
        public static string ExtremeReason(EntryInfo e, string newValue)
        {
            // A factor of 1 or less turns the check off. Only numeric kinds can form a ratio.
            double factor = Plugin.ExtremeValueFactor.Value;
            if (factor <= 1.0 || (e.Kind != EditorKind.Int && e.Kind != EditorKind.Float)) return null;
            if (!ValueCodec.TryParseNumber(e.DefaultValue, out double def)
                || !ValueCodec.TryParseNumber(newValue, out double cur)) return null;

            // A default of 0 gives no ratio, so such entries are never flagged.
            if (def == 0) return null;
            if (cur == def) return null;

            // Example with factor 10 and default 50: 500 gives ratio 10 (bigger); 5 gives 0.1,
            // shown as 10 times smaller; -50 gives a negative ratio (sign).
            double ratio = cur / def;
            // At most two decimals, invariant culture: 1.0/3 prints as "0.33", 2.5 as "2.5".
            string F(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);

            // Zero is tested before the ratio bounds, since 1.0 / ratio would be infinite.
            if (cur == 0) return UiText.T("extreme_zero", e.DisplayName, F(def));
            if (ratio < 0) return UiText.T("extreme_sign", e.DisplayName, F(cur), F(def));
            if (ratio >= factor) return UiText.T("extreme_bigger", e.DisplayName, F(cur), F(ratio), F(def));
            if (ratio <= 1.0 / factor) return UiText.T("extreme_smaller", e.DisplayName, F(cur), F(1.0 / ratio), F(def));
            return null;
        }

        /// <summary>Sends every entry that is not at its default back to the default.</summary>
        public static void ResetToDefault(IEnumerable<EntryInfo> entries)
        {
            // Locked or waiting entries are skipped here, because SetMany would stop the whole
            // batch at the first one it cannot edit.
            var changes = entries.Where(e => CanEdit(e) && !e.IsDefault)
                                 .Select(e => new KeyValuePair<EntryInfo, string>(e, e.DefaultValue))
                                 .ToList();
            if (changes.Count == 0)
            {
                Notify?.Invoke("msg_nothing_to_reset", "", false);
                return;
            }
            // Reaching here means every one of them is editable and not at its default, so the list is
            // exactly the work and SetMany cannot come up empty on a count it cannot explain.
            SetMany(changes);
        }

        /// <param name="record">Whether this change goes in the undo history. The undo itself does not.</param>
        public static bool SetMany(List<KeyValuePair<EntryInfo, string>> items, bool record = true, bool confirmed = false)
        {
            // What is actually going to happen, ahead of time: validate everything, dedup, and only then pack.
            var toServer = new List<KeyValuePair<string, string>>();
            var changes = new List<ChangeHistory.Change>();
            int applied = 0;

            // Normalize everything first, so a bad value anywhere stops the whole thing before any of
            // it is applied — never half a fix. Values a preset or an ini copy produced ("true", "1",
            // " 100 ") are settled against the declared type on the way in.
            var prepared = new List<(EntryInfo entry, string value, string old)>();
            // The first refused or invalid item ends the call before anything is applied or
            // recorded.
            foreach (var it in items)
            {
                var e = it.Key;
                if (!CanEdit(e))
                {
                    Notify?.Invoke("msg_denied_locked", e.DisplayName, true);
                    return false;
                }
                if (!ValueCodec.TryNormalize(e, it.Value, out string value, out string reason, out string detail))
                {
                    Notify?.Invoke(reason, e.DisplayName + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"), true);
                    return false;
                }
                // No-ops are dropped before the confirmation, so a bulk edit never asks about changing
                // something to the same value it already has. Compared against what the player would
                // overwrite: the server's value for a synchronized entry, not its local slot.
                string wouldReplace = GoesToServer(e) ? SyncClient.ServerValueOf(e) ?? e.CurrentValue : e.CurrentValue;
                // An ordinal string compare on the normalized value. With no server value known,
                // the local one stands in.
                if (value == wouldReplace)
                    continue;
                prepared.Add((e, value, wouldReplace));
            }

            // All no-ops: reported as success, and nothing goes into the undo history.
            if (prepared.Count == 0)
                return true;

            // Ask once, for the whole bulk, and only about what would be sent to the server: a local
            // extreme is a choice the player made for themselves, not something to stop them over.
            if (!confirmed && ConfirmNeeded != null)
            {
                var extreme = prepared
                    .Where(x => AffectsOthers(x.entry))
                    .Select(x => ExtremeReason(x.entry, x.value))
                    .Where(w => w != null)
                    .ToList();
                if (extreme.Count > 0)
                {
                    // The retry runs on the original items, so validation and no-op filtering
                    // repeat against the values current when the player accepts. Until then
                    // nothing is applied or recorded.
                    ConfirmNeeded.Invoke(extreme, delegate { SetMany(items, record, true); });
                    return false;
                }
            }

            var hostExempt = new List<KeyValuePair<string, string>>();
            var local = new List<(EntryInfo entry, string value)>();
            foreach (var (e, value, old) in prepared)
            {
                // OldValue is the value the change replaces, the server's for a change that goes to
                // the server; that is what Undo restores.
                changes.Add(new ChangeHistory.Change { Id = e.Id, OldValue = old, NewValue = value });

                // The host in SYNCED plays with its own configuration. Its copy is whatever it writes — the
                // clients receive the server's values, and the exempt switches they keep locally — so a
                // value set on the host is the one the group already has; there is nothing to sync.
                if (SyncClient.Mode == SessionMode.Host && !e.IsOwnConfig && !Plugin.IsExcluded(e.ModGuid))
                    hostExempt.Add(new KeyValuePair<string, string>(e.Id, value));
                else if (GoesToServer(e))
                    toServer.Add(new KeyValuePair<string, string>(e.Id, value));
                else
                    local.Add((e, value));
            }

            if (hostExempt.Count > 0)
            {
                string host = HostName();
                var r = SyncServer.ApplyEdits(hostExempt, host + " (host)", host);
                // A refusal returns before any local value is written or the history is pushed, so
                // nothing from this call is left half applied.
                if (!r.ok) { Notify?.Invoke(r.errorKey, r.arg, true); return false; }
                applied += hostExempt.Count;
            }
            foreach (var (e, value) in local)
                if (ApplyLocalAndPersist(e, value))
                    applied++;

            if (toServer.Count > 0)
            {
                var pkg = Protocol.Pack(p => Protocol.WriteValues(p, toServer));
                // The server answers each value through USCM_Result, which Init turns into
                // notifications.
                ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.ServerPeerId(), Protocol.Edit, pkg);
                // Predict it locally: the original value comes back in the answer, and if the server
                // refuses the file is rewritten — the change is never left half applied by a guess.
                SyncClient.MarkSeen(toServer);
                Notify?.Invoke("msg_sent_to_server", "" + toServer.Count, false);
            }
            // When something is being sent, the answer is the notification, "applied" or "rejected" for
            // each one in turn; saying "value sent" in between invited a reaction to something that had
            // not been decided yet — which is how a correct rejection got reported as a bug.
            if (applied > 0 && toServer.Count == 0)
                Notify?.Invoke(applied == 1 ? "msg_applied" : "msg_applied_count", "" + applied, false);

            // Undo passes false, so undoing never pushes itself back as a new step.
            if (record)
                ChangeHistory.Push(changes);

            return true;
        }

        private static bool ApplyLocalAndPersist(EntryInfo e, string value)
        {
            // A value ValueCodec refuses leaves the file untouched and is not counted as applied.
            if (!ValueCodec.ApplyLocal(e, value))
                return false;

            var file = e.Local.ConfigFile;
            // Only entries that are saved when changed belong in the file; the rest rewrite it anyway,
            // from every registered entry, the moment anything else changes.
            if (file != null && !file.SaveOnConfigSet)
                CfgFileWriter.WriteValue(file.ConfigFilePath, e.Section, e.Key, value);
            return true;
        }

        public static void Undo()
        {
            var changes = ChangeHistory.Pop();
            if (changes == null)
            {
                Notify?.Invoke("msg_nothing_to_undo", "", false);
                return;
            }

            var items = new List<KeyValuePair<EntryInfo, string>>();
            foreach (var c in changes)
                if (ConfigCatalog.TryGet(c.Id, out var e)) items.Add(new KeyValuePair<EntryInfo, string>(e, c.OldValue));

            // Confirmed, so restoring old values never asks about extremes. If any entry is now
            // locked, the whole step fails and is kept.
            if (SetMany(items, record: false, confirmed: true))
                Notify?.Invoke("msg_undone", "" + changes.Count, false);
            else
                ChangeHistory.Push(changes); // keep it: still undoable
        }

        /// <summary>
        /// Sends a batch of visibility operations.
        /// </summary>
        public static void SetVisibility(List<(string id, bool group, int state)> ops)
        {
            SendAccess(ops);
        }

        private static void SendAccess(List<(string id, bool group, int state)> ops)
        {
            // An empty batch sends nothing and shows nothing.
            if (ops.Count == 0) return;
            if (!SyncClient.ActsAsAdmin)
            {
                Notify?.Invoke("msg_denied_not_admin", "", true);
                return;
            }

            if (SyncClient.Mode == SessionMode.Host)
            {
                string host = HostName() + " (host)";
                var p = new ZPackage();
                WriteAccess(p, ops);
                // Rewound so ApplyAccess reads the package from its start, as it would read one
                // that arrived over the network.
                p.SetPos(0);
                SyncServer.ApplyAccess(p, host);
                Notify?.Invoke("msg_access_saved", "", false);
                return;
            }

            // Offline, waiting and no-mod clients get the same refusal as a non-administrator.
            if (SyncClient.Mode != SessionMode.ClientSynced || !SyncClient.ActsAsAdmin)
            {
                Notify?.Invoke("msg_denied_not_admin", "", true);
                return;
            }
            var pkg = Protocol.Pack(w => WriteAccess(w, ops));
            ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.ServerPeerId(), Protocol.SetAccess, pkg);
        }

        private static void WriteAccess(ZPackage p, List<(string id, bool group, int state)> ops)
        {
            // Wire layout: count, then id, group and state for each op. The reader must use
            // this order.
            p.Write(ops.Count);
            foreach (var op in ops) { p.Write(op.id); p.Write(op.group); p.Write(op.state); }
        }

        /// <summary>
        /// Falls back to "host" when there is no local player yet.
        /// </summary>
        private static string HostName() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "host";

        /// <summary>Checks a value without applying it, giving a message when it is refused.</summary>
        public static bool Validate(EntryInfo e, string value, out string normalized, out string message)
        {
            message = null;
            if (ValueCodec.TryNormalize(e, value, out normalized, out var reason, out var detail))
                return true;
            // The inline message key is "inline_" plus the reason key, with an empty argument when
            // there is no detail.
            message = UiText.T("inline_" + reason, detail ?? "");
            return false;
        }

        // ---------------- notes ----------------

        /// <summary>
        /// Who may manage access: an administrator on a host with other players, or on a synchronized
        /// client.
        /// </summary>
        public static bool CanManageAccess
        {
            // A host alone in its world has nobody to manage access for.
            get => SyncClient.ActsAsAdmin
                && ((SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost)
                    || SyncClient.Mode == SessionMode.ClientSynced);
        }

        public static bool CanNote(EntryInfo e)
        {
            // Notes never attach to own configuration or to excluded mods.
            if (e == null || e.IsOwnConfig || Plugin.IsExcluded(e.ModGuid)) return false;
            if (SyncClient.Mode == SessionMode.Host)
                return e.Local != null && !SyncClient.SoloHost && SyncClient.ActsAsAdmin;
            return SyncClient.Mode == SessionMode.ClientSynced
                && SyncClient.ActsAsAdmin
                && SyncClient.ServerKnows(e);
        }

        public static void SetNote(EntryInfo e, string text)
        {
            if (!CanNote(e))
            {
                Notify?.Invoke("msg_denied_not_admin", "", true);
                return;
            }
            // Cleaned once here, so the host path and the RPC carry the same text.
            text = EntryMetaStore.CleanNote(text);

            if (SyncClient.Mode == SessionMode.Host)
            {
                string host = HostName();
                var (ok, key) = SyncServer.SetNote(e.Id, text, host + " (host)", host);
                // The display name is only passed on failure; a success message takes no argument.
                Notify?.Invoke(key, ok ? "" : e.DisplayName, !ok);
                return;
            }

            string id = e.Id;
            var p = Protocol.Pack(w => { w.Write(id); w.Write(text); });
            ZRoutedRpc.instance.InvokeRoutedRPC(Protocol.ServerPeerId(), Protocol.SetNote, p);
        }
    }
}
