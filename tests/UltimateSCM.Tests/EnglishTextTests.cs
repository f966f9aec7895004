using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using UltimateSCM.Localization;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// Every key that the sources pass literally to UiText (directly, or through the messages, errors and
    /// evidence that end up there) has an English text in the embedded English.json.
    /// </summary>
    public class EnglishTextTests
    {
        private const string Key = "\"([a-z][a-z0-9]*_[a-z0-9_]*[a-z0-9])\"";

        [Fact]
        public void EveryLiteralKeyHasAnEnglishText()
        {
            var asm = typeof(UiText).Assembly;
            Dictionary<string, string> english;
            using (var s = asm.GetManifestResourceStream("UltimateSCM.translations.English.json"))
            {
                Assert.NotNull(s);
                english = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
            }

            // Comments are dropped, so keys named in them don't count.
            string code = Regex.Replace(string.Join("\n", Directory.GetFiles(Path.Combine(RepoRoot(), "src"), "*.cs",
                SearchOption.AllDirectories).Select(File.ReadAllText)), "//[^\n]*", "");
            var keys = new HashSet<string>();
            // UiText.T("key") and UiText.Has("key"); a prefix such as "inline_" + reason ends in '_' and is skipped.
            foreach (Match m in Regex.Matches(code, @"UiText\.(?:T|Has)\(\s*""([a-z][a-z0-9_]*[a-z0-9])"""))
                keys.Add(m.Groups[1].Value);
            // Keys inside those calls (a ? "a_key" : "b_key") and the keys that reach UiText later: message keys
            // handed on (Notify, Result, Reply, TrError.Make), error keys, apply evidence, tuple results, key lists.
            foreach (Match m in Regex.Matches(code, @"(?:UiText\.T|Invoke|Reply|TrError\.Make|VisButton|errorKey\s*=|" +
                                                    @"ApplyEvidence\s*=|return\s*\((?:true|false),|string key in new\[\]\s*\{)([^;]*)"))
                foreach (Match k in Regex.Matches(m.Groups[1].Value, Key))
                    keys.Add(k.Groups[1].Value);

            Assert.True(keys.Count > 300, "only " + keys.Count + " keys found");
            var missing = keys.Where(k => !english.TryGetValue(k, out string t) || string.IsNullOrWhiteSpace(t))
                              .OrderBy(k => k, StringComparer.Ordinal).ToList();
            Assert.True(missing.Count == 0, "No English text for: " + string.Join(", ", missing));
            Assert.Equal("English", english["_language"]);
        }

        /// <summary>
        /// Up from the test's base directory; with the build output elsewhere (--artifacts-path), up from this file.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string thisFile = "")
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(thisFile) })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "UltimateSCM.sln"))) return d.FullName;
            throw new DirectoryNotFoundException("UltimateSCM.sln not found above " + AppContext.BaseDirectory);
        }
    }
}
