/*
 * Checks that the sync writers and readers agree. Each test fills a package through Protocol's
 * writers and packs it, then builds a new package from the raw bytes as a receiver would. It reads
 * the fields back in the order they were written, since each reader consumes exactly what its
 * writer produced. Values, pending changes, mod lists, access policy, entry metadata and per-entry
 * records are all covered, along with a count that the reader must refuse.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UltimateSCM.Core;
using UltimateSCM.Net;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// Every case passes through a real byte array, so a writer and reader that disagree show up as
    /// wrong values or a failed read.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>Packs like a sender and opens the bytes like a receiver.</summary>
        private static ZPackage RoundTrip(System.Action<ZPackage> write)
            => Protocol.Unpack(new ZPackage(Protocol.Pack(write).GetArray()));

        [Fact]
        public void ValuesPendingModsAndAccessRoundTrip()
        {
            // A null value, and a value with non-ASCII characters and a newline, exercise the
            // string encoding; the keys must come back in the order they were written.
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("m|S|A", "1.5"),
                new KeyValuePair<string, string>("m|S|B", null),
                new KeyValuePair<string, string>("m|S|C", "ü ✓\nline"),
            };
            // Pending entries cover both apply modes and an empty name, and the mod list includes
            // one with an empty name and version.
            var pending = new List<(string, string, ApplyMode)> { ("m|S|A", "A", ApplyMode.RestartGame), ("m|S|B", "", ApplyMode.Relog) };
            var mods = new List<(string, string, string)> { ("g1", "Mod One", "1.2.3"), ("g2", "", "") };
            var access = new AccessPolicy();
            // One unlocked mod and one entry-level state; after the round trip, the unlocked,
            // hidden and locked sets must all equal the originals.
            access.SetState("g1", true, 2);
            access.SetState("g2|S|K", false, 0);

            ZPackage p = RoundTrip(w =>
            {
                Protocol.WriteValues(w, values);
                Protocol.WritePending(w, pending);
                Protocol.WriteMods(w, mods);
                access.Write(w);
            });
            Assert.Equal(new[] { "m|S|A", "m|S|B", "m|S|C" }, Protocol.ReadValues(p).Select(v => v.Key));
            Assert.Equal(pending, Protocol.ReadPending(p));
            Assert.Equal(mods, Protocol.ReadMods(p));
            AccessPolicy back = AccessPolicy.Read(p);
            Assert.Equal(access.UnlockedMods, back.UnlockedMods);
            Assert.Equal(access.HiddenEntries, back.HiddenEntries);
            Assert.Equal(access.LockedEntries, back.LockedEntries);

            // A second round trip checks the values: null returns as an empty string, and the
            // Unicode text and newline come through intact.
            ZPackage again = RoundTrip(w => Protocol.WriteValues(w, values));
            Assert.Equal(new[] { "1.5", "", "ü ✓\nline" }, Protocol.ReadValues(again).Select(v => v.Value));
        }

        [Fact]
        public void MetaAndRecordsRoundTrip()
        {
            // DisplayName is empty and Max is null, so the round trip has to carry an absent bound
            // and let the reader build a name.
            var e = new EntryInfo
            {
                ModGuid = "g", ModName = "Mod", ModVersion = "1.0", Section = "S", Key = "maxSpeed", DisplayName = "",
                Description = "How fast", TypeName = "Single", Kind = EditorKind.Float, DefaultValue = "0.5",
                Min = 0.1, Max = null, Choices = new[] { "a", "b" }, Order = -3, Advanced = true, Browsable = false
            };
            var rec = new EntryMeta { Note = "note", NoteBy = "admin", NoteAt = 100, ChangedBy = "bob", ChangedAt = 200 };
            ZPackage p = RoundTrip(w =>
            {
                Protocol.WriteMeta(w, e);
                Protocol.WriteMetaRecords(w, new[] { new KeyValuePair<string, EntryMeta>("g|S|maxSpeed", rec) }, false);
            });

            // ReadMeta takes the id, the value and one more string from the caller. The value
            // becomes RemoteValue, the empty fourth argument leaves ExternalSync null, and the
            // empty display name is rebuilt from the key, maxSpeed becoming "Max speed".
            EntryInfo r = Protocol.ReadMeta(p, "g|S|maxSpeed", "0.7", "");
            Assert.Equal(("g", "Mod", "1.0", "S", "maxSpeed", "How fast", "Single", EditorKind.Float, "0.5"),
                (r.ModGuid, r.ModName, r.ModVersion, r.Section, r.Key, r.Description, r.TypeName, r.Kind, r.DefaultValue));
            Assert.Equal((0.1, (double?)null, -3, true, false), (r.Min.Value, r.Max, r.Order, r.Advanced, r.Browsable));
            Assert.Equal(new[] { "a", "b" }, r.Choices);
            Assert.Equal(("0.7", null, "Max speed"), (r.RemoteValue, r.ExternalSync, r.DisplayName));

            (long now, List<KeyValuePair<string, EntryMeta>> list) = Protocol.ReadMetaRecords(p);
            // The records arrive with the sender's current time, which must be positive; the
            // client uses it to place the record times on its own clock.
            Assert.True(now > 0);
            EntryMeta m = Assert.Single(list).Value;
            // Without names, who wrote and who changed stay at the server.
            Assert.Equal(("note", "", 100L, "", 200L), (m.Note, m.NoteBy, m.NoteAt, m.ChangedBy, m.ChangedAt));
        }

        [Fact]
        public void BadCountIsRefused()
        {
            // A lone count of 200001 with nothing after it; ReadValues refuses that count with
            // InvalidDataException.
            ZPackage p = RoundTrip(w => w.Write(200001));
            Assert.Throws<InvalidDataException>(() => Protocol.ReadValues(p));
        }
    }
}
