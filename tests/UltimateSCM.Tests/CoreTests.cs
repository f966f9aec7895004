/*
 * Unit tests for the plug-in's standalone pieces: the small JSON reader and writer, the value
 * codec that checks and normalizes typed text for a config entry, and the access policy that
 * stores what players may see or change. The MiniJson tests pass text straight to ParseObject and
 * Serialize. The codec tests bind a real BepInEx entry through Local and check the result and
 * error key of TryNormalize. The policy tests first point the game folder at a fresh temp
 * directory with NewGameRoot, so no file from one test reaches another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UltimateSCM.Core;
using UltimateSCM.Util;
using Xunit;

// The plug-in keeps its state in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateSCM.Tests
{
    public class CoreTests
    {
        /// <summary>A fresh game folder; the plug-in's data folder follows it.</summary>
        internal static string NewGameRoot()
        {
            // A new GUID per call gives each test its own folder. The root is set before any Load
            // or Save below, so their files land under it.
            string dir = Path.Combine(Path.GetTempPath(), "uscm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Paths.SetGameRoot(dir);
            return dir;
        }

        [Fact]
        public void MiniJsonReadsEveryKindOfValue()
        {
            // The key "s" appears twice, and the later value, "last", wins. Numbers always come
            // back as double, so -1.5e2 reads as -150.0.
            var d = MiniJson.ParseObject(" {\"s\":\"a\\\"b\\u00e9\\n\\/\",\"n\":-1.5e2,\"t\":true,\"f\":false,\"z\":null,\"l\":[1,{\"k\":[]}],\"s\":\"last\"} ");
            Assert.Equal("last", d["s"]);
            Assert.Equal(-150.0, d["n"]);
            Assert.Equal(true, d["t"]);
            Assert.Equal(false, d["f"]);
            Assert.Null(d["z"]);
            // Arrays come back as List<object> and objects as Dictionary<string, object>, so
            // nested values must be cast to those types; the integer 1 reads as 1.0.
            var l = Assert.IsType<List<object>>(d["l"]);
            Assert.Equal(1.0, l[0]);
            Assert.Empty(Assert.IsType<List<object>>(Assert.IsType<Dictionary<string, object>>(l[1])["k"]));
            Assert.Equal("a\"bé\n/", MiniJson.ParseObject("{\"s\":\"a\\\"b\\u00e9\\n\\/\"}")["s"]);
        }

        /// <summary>
        /// Each case must throw FormatException rather than return null: a missing value, a
        /// trailing comma, text after the closing brace, an unclosed string, a single-quoted key, a
        /// misspelt literal, a number with two points and an unknown escape.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":\"open}")]
        [InlineData("{'a':1}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":1.2.3}")]
        [InlineData("{\"a\":\"\\x\"}")]
        public void MiniJsonThrowsOnBadText(string text) => Assert.Throws<FormatException>(() => MiniJson.ParseObject(text));

        /// <summary>
        /// Well-formed JSON whose top level is not an object gives null instead of throwing, and so
        /// do blank text and null; a caller can tell "no object" from bad syntax.
        /// </summary>
        [Theory]
        [InlineData("[1,2]")]
        [InlineData("42")]
        [InlineData("\"s\"")]
        [InlineData("  ")]
        [InlineData(null)]
        public void MiniJsonGivesNullForTextThatIsNoObject(string text) => Assert.Null(MiniJson.ParseObject(text));

        [Fact]
        public void MiniJsonWritesWhatItReads()
        {
            // The keys go in as b, a, e, but the sorted dictionary yields them as a, b, e, which
            // is the order the expected text holds.
            var src = new SortedDictionary<string, object>
            {
                ["b"] = new List<object> { 1, 2.5, 0.1f, "x\t\"y\"\\", null, true },
                ["a"] = new Dictionary<string, object> { ["n"] = 1234567890123L },
                ["e"] = new List<object>()
            };
            // With false the output has no whitespace. The float 0.1f is written as 0.1, not as
            // the longer digits of its double value. The long keeps all its digits, and tab, quote
            // and backslash become \t, \" and \\.
            Assert.Equal("{\"a\":{\"n\":1234567890123},\"b\":[1,2.5,0.1,\"x\\t\\\"y\\\"\\\\\",null,true],\"e\":[]}",
                MiniJson.Serialize(src, false));
            // This round trip goes through the indented form (true). Ints, the float and the long
            // all come back as doubles, so 1 reads as 1.0.
            var back = MiniJson.ParseObject(MiniJson.Serialize(src, true));
            Assert.Equal(new object[] { 1.0, 2.5, 0.1, "x\t\"y\"\\", null, true }, (List<object>)back["b"]);
            Assert.Equal(1234567890123.0, ((Dictionary<string, object>)back["a"])["n"]);
        }

        /// <summary>
        /// Binds a real ConfigEntry&lt;T&gt; under section S, key K in a new temp .cfg; saveOnInit
        /// is false, so the file is not written when it is created. Min and Max are set apart from
        /// the acceptable-value rule, so callers pass matching bounds to both.
        /// </summary>
        private static EntryInfo Local<T>(T value, EditorKind kind, AcceptableValueBase accepts = null, double? min = null, double? max = null)
        {
            var cfg = new ConfigFile(Path.Combine(Path.GetTempPath(), "uscm-" + Guid.NewGuid().ToString("N") + ".cfg"), false);
            var entry = cfg.Bind("S", "K", value, new ConfigDescription("", accepts));
            return new EntryInfo { Id = "m|S|K", ModGuid = "m", Local = entry, Kind = kind, Min = min, Max = max, TypeName = typeof(T).Name };
        }

        /// <summary>
        /// Traced cases: "2,5" takes the comma as a decimal point and gives "2.5". " 3 " is trimmed
        /// to "3". "10" sits on the upper bound and passes, so the range is inclusive. "10.5"
        /// parses but is too large. "abc" and "NaN" are refused as numbers.
        /// </summary>
        [Theory]
        [InlineData("2,5", true, "2.5", null)]
        [InlineData(" 3 ", true, "3", null)]
        [InlineData("10", true, "10", null)]
        [InlineData("10.5", false, null, "err_out_of_range")]
        [InlineData("abc", false, null, "err_invalid_number")]
        [InlineData("NaN", false, null, "err_invalid_number")]
        public void ValueCodecFloatWithRange(string input, bool ok, string normalized, string error)
        {
            EntryInfo e = Local(1f, EditorKind.Float, new AcceptableValueRange<float>(0f, 10f), 0, 10);
            Assert.Equal(ok, ValueCodec.TryNormalize(e, input, out string n, out string key, out string arg));
            Assert.Equal(normalized, n);
            Assert.Equal(error, key);
            // The argument is the range text built from the bounds with an en dash.
            if (key == "err_out_of_range") Assert.Equal("0 – 10", arg);
        }

        [Fact]
        public void ValueCodecIntsListsEnumsAndBools()
        {
            // "3,0" passes as 3 because its fraction is zero, while "3,5" is refused as not an
            // integer rather than rounded. "0" lies below the inclusive range 1–100.
            EntryInfo i = Local(5, EditorKind.Int, new AcceptableValueRange<int>(1, 100), 1, 100);
            Assert.True(ValueCodec.TryNormalize(i, "3,0", out string n, out _, out _));
            Assert.Equal("3", n);
            Assert.False(ValueCodec.TryNormalize(i, "3,5", out _, out string key, out _));
            Assert.Equal("err_invalid_integer", key);
            Assert.False(ValueCodec.TryNormalize(i, "0", out _, out key, out _));
            Assert.Equal("err_out_of_range", key);

            // The list rule makes the choice closed: only its members pass, and anything else gets
            // err_not_in_list.
            EntryInfo list = Local("Low", EditorKind.Choice, new AcceptableValueList<string>("Low", "High"));
            Assert.True(ValueCodec.TryNormalize(list, "High", out n, out _, out _));
            Assert.Equal("High", n);
            Assert.False(ValueCodec.TryNormalize(list, "Medium", out _, out key, out _));
            Assert.Equal("err_not_in_list", key);

            // Enum names match without regard to case and come back in the enum's own casing, so
            // "friday" becomes "Friday".
            EntryInfo en = Local(DayOfWeek.Monday, EditorKind.Enum);
            Assert.True(ValueCodec.TryNormalize(en, "friday", out n, out _, out _));
            Assert.Equal("Friday", n);
            Assert.False(ValueCodec.TryNormalize(en, "Funday", out _, out key, out _));
            Assert.Equal("err_invalid_value", key);

            // Only true or false, in any case, is accepted, and it comes back lower case; "yes" is
            // refused.
            EntryInfo b = Local(false, EditorKind.Bool);
            Assert.True(ValueCodec.TryNormalize(b, "TRUE", out n, out _, out _));
            Assert.Equal("true", n);
            Assert.False(ValueCodec.TryNormalize(b, "yes", out _, out key, out _));
            Assert.Equal("err_invalid_value", key);

            // What TryNormalize accepts reaches the entry.
            Assert.True(ValueCodec.ApplyLocal(i, "42"));
            // The typed value is read back through ConfigEntry<int>, so "42" became the int 42,
            // which lies inside 1–100.
            Assert.Equal(42, ((ConfigEntry<int>)i.Local).Value);
        }

        [Fact]
        public void AccessPolicyStatesSurviveSaveAndLoad()
        {
            NewGameRoot();
            var p = new AccessPolicy();
            // Going by the assertions below: state 0 leaves an entry hidden, 1 shows it view only
            // and 2 shows it editable. True is passed with the bare mod id and false with entry
            // ids.
            p.SetState("modA", true, 2);
            p.SetState("modA|S|K", false, 0);
            p.SetState("modB|S|K", false, 1);
            p.SetState("modC|S|K", false, 2);
            p.AutoProcessed.Add("modC|S|K");
            p.Save();

            AccessPolicy q = AccessPolicy.Load();
            // E builds a bare EntryInfo whose ModGuid is the part of the id before the first '|'.
            EntryInfo E(string id) => new EntryInfo { Id = id, ModGuid = id.Split('|')[0] };
            // An entry's own exception wins over its mod's state.
            Assert.True(q.IsHidden(E("modA|S|K")));
            Assert.False(q.IsUnlocked(E("modA|S|K")));
            Assert.False(q.IsHidden(E("modA|S|L")));
            Assert.True(q.IsUnlocked(E("modA|S|L")));
            Assert.False(q.IsHidden(E("modB|S|K")));
            Assert.False(q.IsUnlocked(E("modB|S|K")));
            Assert.True(q.IsUnlocked(E("modC|S|K")));
            // modD never got a state, so an unknown mod counts as hidden and locked.
            Assert.True(q.IsHidden(E("modD|S|K")));
            Assert.False(q.IsUnlocked(E("modD|S|K")));
            Assert.Contains("modC|S|K", q.AutoProcessed);
            // A file written by Save is already in the current format, so loading it is no
            // upgrade.
            Assert.False(q.UpgradedFromOldVersion);

            // A decision about the whole mod clears the exceptions under it.
            q.SetState("modA", true, 1);
            Assert.False(q.IsHidden(E("modA|S|K")));
            Assert.False(q.IsUnlocked(E("modA|S|L")));
        }

        [Fact]
        public void AccessPolicyLoadsDefaultsFromMissingOldOrBrokenFiles()
        {
            NewGameRoot();
            // With no file, Load gives an empty policy and writes a new file.
            AccessPolicy first = AccessPolicy.Load();
            Assert.Empty(first.ShownMods);
            Assert.True(File.Exists(AccessPolicy.FilePath));

            // A file with only shownMods loads those mods and marks the policy as upgraded.
            File.WriteAllText(AccessPolicy.FilePath, "{\"shownMods\":[\"m\"]}");
            AccessPolicy old = AccessPolicy.Load();
            Assert.Contains("m", old.ShownMods);
            Assert.True(old.UpgradedFromOldVersion);

            // For truncated JSON, Load falls back to an empty policy. It moves the broken file
            // aside as exactly one access.json.bad-* copy instead of overwriting it, and leaves no
            // access.json behind.
            File.WriteAllText(AccessPolicy.FilePath, "{\"shownMods\":[\"m\"");
            AccessPolicy broken = AccessPolicy.Load();
            Assert.Empty(broken.ShownMods);
            Assert.False(File.Exists(AccessPolicy.FilePath));
            Assert.Single(Directory.GetFiles(Plugin.DataDir, "access.json.bad-*"));
        }
    }
}
