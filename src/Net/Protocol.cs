/*
 * Defines the message names for settings sync and the wire format behind them: each message is
 * written into an inner ZPackage, GZip-compressed into one byte array, and decompressed with size
 * and count limits on receipt. Paired Write/Read helpers serialize values, entry metadata, pending
 * edits, note/change records and the loaded plugin list; each reader must consume fields in
 * exactly the order its writer produced them. Reflection helpers find the server's peer id and
 * check a peer's host name against the admin list. These lookups are cached in static fields the
 * first time they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UltimateSCM.Core;
using UnityEngine;

namespace UltimateSCM.Net
{
    // Messages for synchronizing mod settings.
    public static class Protocol
    {
        public const int Version = 8;

        /// <summary>
        /// Message name strings. Renaming one changes the name on the wire, so both ends must use
        /// the same text.
        /// </summary>
        public const string Request = "USCM_Request";
        public const string Edit = "USCM_Edit";
        public const string SetAccess = "USCM_SetAccess";
        public const string SetNote = "USCM_SetNote";
        public const string Snapshot = "USCM_Snapshot";
        public const string Values = "USCM_Values";
        public const string Access = "USCM_Access";
        public const string Result = "USCM_Result";
        public const string Pending = "USCM_Pending";
        public const string Meta = "USCM_Meta";

        // Looked up once by reflection; the lookups are cached.
        private static bool _peerLooked;
        /// <summary>
        /// Cached reflection results for ServerPeerId. Any of them may stay null if the game lacks
        /// that member.
        /// </summary>
        private static System.Reflection.MethodInfo _rpcServerPeerId;
        private static System.Reflection.MethodInfo _znetServerPeerId;
        private static System.Reflection.MethodInfo _znetServerPeer;

        /// <summary>
        /// Upper bound on decompressed size: 32 * 1024 * 1024 = 33,554,432 bytes.
        /// </summary>
        private const int MaxUnpacked = 32 * 1024 * 1024; // 32 MB
        /// <summary>
        /// Largest list count ReadCount accepts.
        /// </summary>
        private const int MaxCount = 200000;

        // Build the outer package for a message: a GZip-compressed inner payload.
        // Callers write the inner content inside `write`; the result is what gets
        // sent. Pair with Unpack() on the receiving side.
        public static ZPackage Pack(Action<ZPackage> write)
        {
            // The inner package is filled completely before compression, so `write` must finish
            // all its writes synchronously.
            ZPackage inner = new ZPackage();
            write(inner);
            ZPackage outer = new ZPackage();
            // Written as one length-prefixed byte array, which is exactly what Unpack reads back
            // with ReadByteArray.
            outer.Write(Compress(inner.GetArray()));
            return outer;
        }

        // Open a packed message and return the inner package to read from.
        public static ZPackage Unpack(ZPackage outer)
        {
            // Can throw InvalidDataException from Decompress when the payload expands past
            // MaxUnpacked, so callers should expect failures on bad input.
            byte[] raw = outer.ReadByteArray();
            return new ZPackage(Decompress(raw));
        }

        private static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZip stream is disposed before ms.ToArray, which flushes its final block and
                // footer. Reading ms inside this inner block would return a truncated stream.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tries three routes in order: ZRoutedRpc.GetServerPeerID, then ZNet.GetServerPeerID, then
        /// ZNet.GetServerPeer().m_uid. It returns 0 when none is available, an instance is null, or
        /// a call throws.
        /// </summary>
        public static long ServerPeerId()
        {
            try
            {
                if (!_peerLooked)
                {
                    // The flag is set before the lookups, so they run only once. If they fail or
                    // return null, later calls reuse the nulls and never retry.
                    _peerLooked = true;
                    _rpcServerPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
                    _znetServerPeerId = AccessTools.Method(typeof(ZNet), "GetServerPeerID");
                    _znetServerPeer = AccessTools.Method(typeof(ZNet), "GetServerPeer");
                }
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                ZNet znet = ZNet.instance;
                if (_rpcServerPeerId != null && rpc != null)
                {
                    // Invoke returns a boxed value, and Convert.ToInt64 accepts whatever integer
                    // type the method returns.
                    return Convert.ToInt64(_rpcServerPeerId.Invoke(rpc, null));
                }
                if (_znetServerPeerId != null && znet != null)
                {
                    return Convert.ToInt64(_znetServerPeerId.Invoke(znet, null));
                }
                if (_znetServerPeer != null && znet != null)
                {
                    ZNetPeer pr = _znetServerPeer.Invoke(znet, null) as ZNetPeer;
                    if (pr != null) return pr.m_uid;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[Ultimate SCM] Could not find the server peer id: " + e.Message);
            }
            // 0 doubles as "unknown", so callers cannot tell it apart from a real id of 0.
            return 0;
        }

        // Reads a list count and rejects anything that isn't a plausible payload.
        public static int ReadCount(ZPackage pkg)
        {
            // Accepts 0 through 200000 inclusive. For example, -1 or 200001 throws before any list
            // is allocated.
            int n = pkg.ReadInt();
            if (n < 0 || n > MaxCount) throw new InvalidDataException("Invalid item count");
            return n;
        }

        private static byte[] Decompress(byte[] data)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                // Reads in 16 KB chunks and checks the size after each write. A small compressed
                // payload therefore cannot expand without bound; at most about one chunk past
                // 33,554,432 bytes is buffered before it throws. Output of exactly the limit is
                // accepted.
                byte[] chunk = new byte[16 * 1024];
                int read;
                while ((read = gz.Read(chunk, 0, chunk.Length)) > 0)
                {
                    ms.Write(chunk, 0, read);
                    if (ms.Length > MaxUnpacked)
                    {
                        throw new InvalidDataException("Message too large");
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes the count, then alternating key and value strings. A null value goes out as "",
        /// so null arrives as an empty string.
        /// </summary>
        public static void WriteValues(ZPackage pkg, ICollection<KeyValuePair<string, string>> values)
        {
            pkg.Write(values.Count);
            foreach (var kv in values)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }

        public static List<KeyValuePair<string, string>> ReadValues(ZPackage pkg)
        {
            int count = ReadCount(pkg);
            // Preallocating is bounded because ReadCount caps count at 200000.
            var list = new List<KeyValuePair<string, string>>(count);
            for (int i = 0; i < count; i++)
            {
                // C# evaluates arguments left to right, so the key is read before the value,
                // matching WriteValues.
                list.Add(new KeyValuePair<string, string>(pkg.ReadString(), pkg.ReadString()));
            }
            return list;
        }

        /// <summary>
        /// Field order here must match ReadMeta exactly. Null strings become "", and Min/Max go
        /// through Num, so a missing bound travels as "".
        /// </summary>
        public static void WriteMeta(ZPackage pkg, EntryInfo e)
        {
            pkg.Write(e.ModGuid ?? "");
            pkg.Write(e.ModName ?? "");
            pkg.Write(e.ModVersion ?? "");
            pkg.Write(e.Section ?? "");
            pkg.Write(e.Key ?? "");
            pkg.Write(e.DisplayName ?? "");
            pkg.Write(e.Description ?? "");
            pkg.Write(e.TypeName ?? "");
            pkg.Write((int)e.Kind);
            pkg.Write(e.DefaultValue ?? "");
            pkg.Write(Num(e.Min));
            pkg.Write(Num(e.Max));
            // Null and empty Choices both write 0. The reader then skips assignment, so both
            // arrive as an unassigned Choices.
            pkg.Write(e.Choices != null ? e.Choices.Length : 0);
            if (e.Choices != null)
            {
                foreach (string c in e.Choices) pkg.Write(c ?? "");
            }
            pkg.Write(e.Order);
            pkg.Write(e.Advanced);
            pkg.Write(e.Browsable);
        }

        /// <summary>
        /// id, value and external come from the caller, not from the package. An empty external
        /// becomes null.
        /// </summary>
        public static EntryInfo ReadMeta(ZPackage pkg, string id, string value, string external)
        {
            EntryInfo e = new EntryInfo
            {
                Id = id,
                RemoteValue = value,
                ExternalSync = string.IsNullOrEmpty(external) ? null : external,
                ModGuid = pkg.ReadString(),
                ModName = pkg.ReadString(),
                ModVersion = pkg.ReadString(),
                Section = pkg.ReadString(),
                Key = pkg.ReadString(),
                DisplayName = pkg.ReadString(),
                Description = pkg.ReadString(),
                TypeName = pkg.ReadString(),
                Kind = (EditorKind)pkg.ReadInt(),
                DefaultValue = pkg.ReadString(),
                Min = ParseNum(pkg.ReadString()),
                Max = ParseNum(pkg.ReadString())
            };
            // Checked through ReadCount, so a corrupt choice count throws instead of allocating a
            // huge array.
            int count = ReadCount(pkg);
            if (count > 0)
            {
                e.Choices = new string[count];
                for (int i = 0; i < count; i++) e.Choices[i] = pkg.ReadString();
            }
            // These are read after the choices, mirroring WriteMeta's trailing Order, Advanced and
            // Browsable.
            e.Order = pkg.ReadInt();
            e.Advanced = pkg.ReadBool();
            e.Browsable = pkg.ReadBool();
            // A missing display name is derived from the key.
            if (string.IsNullOrEmpty(e.DisplayName)) e.DisplayName = DescriptionAnalyzer.Prettify(e.Key);
            return e;
        }

        private static string Num(double? d)
        {
            // The "R" format with invariant culture round-trips exactly and always uses a dot. For
            // example, 0.1 is written as "0.1" even under a comma-decimal locale.
            return d.HasValue ? d.Value.ToString("R", CultureInfo.InvariantCulture) : "";
        }

        private static double? ParseNum(string s)
        {
            double v;
            // "" fails to parse and gives null, so an absent Min/Max written by Num comes back as
            // null. "2.5" comes back as 2.5.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }

        /// <summary>
        /// Each tuple is written as Item1 unchanged, Item2 with null turned into "", and the
        /// ApplyMode as its int value.
        /// </summary>
        public static void WritePending(ZPackage pkg, List<(string, string, ApplyMode)> list)
        {
            pkg.Write(list.Count);
            foreach (var p in list)
            {
                pkg.Write(p.Item1);
                pkg.Write(p.Item2 ?? "");
                pkg.Write((int)p.Item3);
            }
        }

        public static List<(string, string, ApplyMode)> ReadPending(ZPackage pkg)
        {
            int n = ReadCount(pkg);
            var list = new List<(string, string, ApplyMode)>(n);
            for (int i = 0; i < n; i++)
            {
                // The int is cast to ApplyMode without range checking, so an unknown number
                // arrives as an undefined enum value.
                list.Add((
                    pkg.ReadString(), pkg.ReadString(), (ApplyMode)pkg.ReadInt()));
            }
            return list;
        }

        /// <summary>
        /// EntryMetaStore.NowUtc goes first, before the count; ReadMetaRecords returns it as
        /// serverNow. With withNames false, NoteBy and ChangedBy are blanked but notes and
        /// timestamps are kept.
        /// </summary>
        public static void WriteMetaRecords(ZPackage pkg, ICollection<KeyValuePair<string, EntryMeta>> items, bool withNames)
        {
            pkg.Write(EntryMetaStore.NowUtc);
            pkg.Write(items.Count);
            foreach (var kv in items)
            {
                // A null record is serialized as a default EntryMeta instead of failing.
                EntryMeta m = kv.Value ?? new EntryMeta();
                pkg.Write(kv.Key);
                pkg.Write(m.Note ?? "");
                pkg.Write(withNames ? (m.NoteBy ?? "") : "");
                pkg.Write(m.NoteAt);
                pkg.Write(withNames ? (m.ChangedBy ?? "") : "");
                pkg.Write(m.ChangedAt);
            }
        }

        public static (long, List<KeyValuePair<string, EntryMeta>>) ReadMetaRecords(ZPackage pkg)
        {
            // Must be read before the count to match WriteMetaRecords' header order.
            long serverNow = pkg.ReadLong();
            int n = ReadCount(pkg);
            var list = new List<KeyValuePair<string, EntryMeta>>(n);
            for (int i = 0; i < n; i++)
            {
                string id = pkg.ReadString();
                EntryMeta m = new EntryMeta
                {
                    Note = pkg.ReadString(),
                    NoteBy = pkg.ReadString(),
                    NoteAt = pkg.ReadLong(),
                    ChangedBy = pkg.ReadString(),
                    ChangedAt = pkg.ReadLong()
                };
                list.Add(new KeyValuePair<string, EntryMeta>(id, m));
            }
            return (serverNow, list);
        }

        // item1 guid, item2 mod name, item3 version.
        public static List<(string, string, string)> LocalMods()
        {
            // Adds one tuple per plugin known to the BepInEx chainloader; a null version becomes
            // "".
            var list = new List<(string, string, string)>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                list.Add((
                    info.Metadata.GUID, info.Metadata.Name, info.Metadata.Version?.ToString() ?? ""));
            }
            return list;
        }

        public static void WriteMods(ZPackage pkg, List<(string, string, string)> mods)
        {
            pkg.Write(mods.Count);
            foreach (var m in mods)
            {
                // Item1 is written unchanged, while name and version are null-guarded.
                pkg.Write(m.Item1);
                pkg.Write(m.Item2 ?? "");
                pkg.Write(m.Item3 ?? "");
            }
        }

        public static List<(string, string, string)> ReadMods(ZPackage pkg)
        {
            int n = ReadCount(pkg);
            var list = new List<(string, string, string)>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add((pkg.ReadString(), pkg.ReadString(), pkg.ReadString()));
            }
            return list;
        }

        /// <summary>
        /// Cached reflection results for IsAdmin, looked up once just like the peer-id fields.
        /// </summary>
        private static bool _adminLooked;
        private static System.Reflection.FieldInfo _adminListField;
        private static System.Reflection.MethodInfo _listContainsId;
        private static System.Reflection.MethodInfo _znetIsAdmin;

        /// <summary>
        /// Returns false for a null ZNet or peer, a missing host name, or any exception. Otherwise
        /// it tries ZNet.ListContainsId(list, host), then ZNet.IsAdmin(host), then the list's own
        /// Contains(host), in that order.
        /// </summary>
        public static bool IsAdmin(ZNetPeer peer)
        {
            ZNet net = ZNet.instance;
            if (net == null || peer == null) return false;

            string host;
            try
            {
                // The socket's host name is the id matched against the admin list.
                host = peer.m_socket?.GetHostName();
            }
            catch { return false; }
            if (string.IsNullOrEmpty(host)) return false;

            try
            {
                if (!_adminLooked)
                {
                    _adminLooked = true;
                    _adminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
                    _listContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");
                    _znetIsAdmin = AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) });
                }
                object list = _adminListField?.GetValue(net);

                if (_listContainsId != null && list != null)
                {
                    // The result is unboxed to bool. A non-bool return throws
                    // InvalidCastException, which is caught, logged, and yields false.
                    return (bool)_listContainsId.Invoke(net, new object[] { list, host });
                }
                if (_znetIsAdmin != null)
                {
                    return (bool)_znetIsAdmin.Invoke(net, new object[] { host });
                }

                // Last resort: ask the list itself.
                System.Reflection.MethodInfo contains = list?.GetType().GetMethod("Contains", new[] { typeof(string) });
                // Used only when both ZNet routes are missing. It looks for a Contains(string)
                // method on the list's runtime type.
                if (contains != null) return (bool)contains.Invoke(list, new object[] { host });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Ultimate SCM] Admin check failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Gives "?" for a null peer. Otherwise it gives the player name followed by the host id in
        /// parentheses, which is left empty, as in "Name ()", when the socket is missing or throws.
        /// </summary>
        public static string PeerLabel(ZNetPeer peer)
        {
            if (peer == null) return "?";
            string id = "";
            try
            {
                id = peer.m_socket != null ? peer.m_socket.GetHostName() : "";
            }
            catch { }
            return peer.m_playerName + " (" + id + ")";
        }
    }
}
