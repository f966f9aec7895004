using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UltimateSCM.Util;
using UnityEngine;

namespace UltimateSCM.Net
{
    /// <summary>
    /// Remembers which server we last joined and, when that one reports an exported configuration, joins
    /// it again by itself so it gets applied.
    ///
    /// Why this exists: the values the host sends are applied when the client's settings files are
    /// written — i.e. at game start. A client that pressed "Join Server" from the main menu is applied
    /// when the menu starts, and the startup scene is not reloaded, so those values would show in the
    /// Ultimate SCM window but the game would keep using its own until the next start. Leaving to the
    /// menu and joining again runs the whole start-up sequence with the server's values in place. The
    /// repeated join happens only when the server explicitly published an export, so ordinary transfers
    /// and unsynchronized servers keep the game's normal join behavior.
    /// </summary>
    public static class JoinTracker
    {
        /// <summary>
        /// Kept as object and handed back untouched, so its game-side type never has to be named
        /// here.
        /// </summary>
        private static object _joinData;
        private static string _fingerprint;
        /// <summary>
        /// Set by RelogNow and consumed by the next OnMainMenu only.
        /// </summary>
        private static bool _reconnectPending;

        public static string CurrentServerKey { get; private set; }
        public static bool CanReconnect => _joinData != null;

        // ---------------- capturing the join (main menu sequence) ----------------

        public static void OnJoinServer(FejdStartup menu)
        {
            try
            {
                // Stored as object, this is the one the AutoJoin coroutine reuses by handing it back
                // to SetValue.
                var data = AccessTools.Field(typeof(FejdStartup), "m_joinServer")?.GetValue(menu);
                // With no join target, the earlier captured join is left as it was.
                if (data == null) return;

                _joinData = data;
                _fingerprint = Fingerprint(data);

                // Before it joins: the server we know about, so we start this computer's session with
                // it already enforced — one session, one set of values.
                var known = LoadIndex();
                // Only a target seen before has a server key; a first join pre-applies nothing.
                if (_fingerprint != null && known.TryGetValue(_fingerprint, out var key))
                    SyncClient.PreApply(key);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not identify the server: " + e.Message);
            }
        }

        public static void OnMainMenu(FejdStartup menu)
        {
            SyncClient.OnMainMenu();
            // Cleared on every return to the menu, before a pending reconnect keeps the join data
            // for AutoJoin.
            CurrentServerKey = null;
            if (_reconnectPending)
            {
                _reconnectPending = false;
                Plugin.Instance.StartCoroutine(AutoJoin(menu));
                return;
            }
            // Anything else counts as a fresh start, so the stored join must never be reused later.
            _joinData = null;
            _fingerprint = null;
        }

        /// <summary>
        /// The server reported this world. From now on it is the one that joins bring back, and the
        /// join that led to it is remembered under its key.
        /// </summary>
        public static void OnServerIdentified(string serverId)
        {
            // An empty or "unknown" id is treated as no identity and writes nothing to the index.
            if (string.IsNullOrEmpty(serverId) || serverId == "unknown")
            {
                CurrentServerKey = null;
                return;
            }

            CurrentServerKey = SafeName(serverId);

            if (_fingerprint == null) return;
            var index = LoadIndex();
            // Skips rewriting the file when the mapping is already the same.
            if (index.TryGetValue(_fingerprint, out var prev) && prev == CurrentServerKey) return;
            index[_fingerprint] = CurrentServerKey;
            SaveIndex(index);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', so the result can serve as a file name: "my
        /// server:2456" becomes "myserver2456". Null when nothing is left.
        /// </summary>
        private static string SafeName(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : null;
        }

        // ---------------- relog ----------------

        private static string IndexFile => Path.Combine(Path.Combine(Plugin.DataDir, "servers"), "index.json");

        /// <summary>
        /// A missing or unreadable file gives an empty map, and non-string values are dropped.
        /// </summary>
        private static Dictionary<string, string> LoadIndex()
        {
            var map = new Dictionary<string, string>();
            try
            {
                if (File.Exists(IndexFile))
                {
                    var j = MiniJson.ParseObject(File.ReadAllText(IndexFile));
                    if (j != null)
                        foreach (var kv in j)
                            if (kv.Value is string s) map[kv.Key] = s;
                }
            }
            catch { }
            return map;
        }

        private static void SaveIndex(Dictionary<string, string> index)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(IndexFile));
                SafeFile.WriteAllText(IndexFile, MiniJson.Serialize(index.ToDictionary(k => k.Key, k => (object)k.Value), true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not save the server index: " + e.Message);
            }
        }

        /// <summary>
        /// Leave to the main menu and join this server again, so its values are applied from the start.
        /// </summary>
        public static void RelogNow()
        {
            if (Game.instance == null) return;

            // Only when a join was captured and the setting is on. A server never rejoins itself.
            _reconnectPending = CanReconnect && Plugin.AutoReconnect.Value
                && !(ZNet.instance != null && ZNet.instance.IsServer());

            try
            {
                // Game.Logout leaves back to the main menu; calling it from our own code avoids
                // synthesizing a key press.
                var m = AccessTools.Method(typeof(Game), "Logout");
                // Each parameter gets its declared default, or null, which reflection turns into
                // the type's default for value parameters.
                var args = m.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                m.Invoke(Game.instance, args);
            }
            catch (Exception e)
            {
                // Cleared so a failed logout does not start a join on the next visit to the menu.
                _reconnectPending = false;
                Plugin.Log.LogError("[Ultimate SCM] Failed to leave the world: " + e.Message);
            }
        }

        private static IEnumerator AutoJoin(FejdStartup menu)
        {
            // Give the menu a moment to finish its own start-up before joining. Real time rather than
            // scaled time: scaled time can be frozen right after the main menu appears.
            yield return new WaitForSecondsRealtime(1.5f);
            // Nothing happens if the menu was destroyed or the join data cleared during the wait.
            if (menu == null || _joinData == null) yield break;

            try
            {
                // JoinServer reads its target from this field, so it is restored first.
                AccessTools.Field(typeof(FejdStartup), "m_joinServer")?.SetValue(menu, _joinData);
                var m = AccessTools.Method(typeof(FejdStartup), "JoinServer");
                if (m == null) throw new MissingMethodException("FejdStartup.JoinServer");
                var args = m.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                m.Invoke(menu, args);
                Plugin.Log.LogInfo("[Ultimate SCM] Reconnecting to the server to apply the changes...");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Ultimate SCM] Automatic reconnect failed ({e.Message}). Join the server manually.");
            }
        }

        // ---------------- fingerprint and cache ----------------

        /// <summary>
        /// Identity of the join target, taken from the fields the game builds itself (socket or Steam
        /// pair, number of the connection), never the text field — so jumble or Steam-tag name tricks
        /// change nothing.
        ///
        /// Named fields only, on purpose: the whole struct also carries the password, which varies
        /// between otherwise identical joins, and reflection order is not guaranteed between builds.
        /// If none of them is found, the fallback is the struct's own string form.
        /// </summary>
        private static string Fingerprint(object data)
        {
            var type = data.GetType();
            // Unwrap the optional wrapper so its fields are reached.
            var raw = type.GetField("m_joinData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(data) ?? data;
            var t = raw.GetType();
            var sb = new StringBuilder(t.Name);

            var stable = new HashSet<string> { "m_host", "m_port", "m_joinUserID", "m_remotePlayerId", "m_ipHost", "m_address" };
            // Sorted by name so the string, and so the hash, does not depend on reflection order.
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                               .OrderBy(f => f.Name))
            {
                if (!stable.Contains(f.Name)) continue;
                var v = f.GetValue(raw);
                if (v != null) sb.Append('|').Append(f.Name).Append('=').Append(v);
            }

            string identity = sb.ToString();
            // The fallback uses the struct's ToString.
            if (identity == t.Name) identity = identity + "|" + raw; // nothing recognizable: compare whole

            using (var sha = SHA1.Create())
            {
                var h = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
                // Keeps the first 16 of SHA-1's 40 hex characters (64 bits) as the index key.
                return h.Substring(0, 16).ToLowerInvariant();
            }
        }

        private static string CacheFile(string key)
            => Path.Combine(Path.Combine(Plugin.DataDir, "servers"), key + ".json");

        /// <summary>Values this server enforces, in id to value form. Empty if there is none yet.</summary>
        public static Dictionary<string, string> LoadCache(string key)
        {
            var map = new Dictionary<string, string>();
            try
            {
                var file = CacheFile(key);
                // With no cache yet the map is empty. Only string entries under "values" are
                // taken.
                if (!File.Exists(file)) return map;

                var j = MiniJson.ParseObject(File.ReadAllText(file));
                if (j != null && j.TryGetValue("values", out var v) && v is Dictionary<string, object> values)
                    foreach (var kv in values)
                        if (kv.Value is string s) map[kv.Key] = s;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Unreadable server cache: " + e.Message);
            }
            return map;
        }

        public static void SaveCache(string key, Dictionary<string, string> values)
        {
            // A null key (an unidentified server) writes nothing.
            if (key == null) return;
            try
            {
                Directory.CreateDirectory(Path.Combine(Plugin.DataDir, "servers"));
                var j = new Dictionary<string, object>
                {
                    ["_info"] = "Ultimate SCM: values this server enforces, applied before the world loads on the next join.",
                    ["saved"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["values"] = new SortedDictionary<string, object>(values.ToDictionary(k => k.Key, k => (object)k.Value))
                };
                SafeFile.WriteAllText(CacheFile(key), MiniJson.Serialize(j, pretty: true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not save the server cache: " + e.Message);
            }
        }
    }
}
