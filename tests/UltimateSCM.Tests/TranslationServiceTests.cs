using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UltimateSCM.Core;
using UltimateSCM.Translation;
using UnityEngine;
using Xunit;
using State = UltimateSCM.Translation.TranslationService.State;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// The service in the running plug-in, through the real translators and the translation stand-in on a
    /// free 127.0.0.1 port; German is the interface language, DeepL the provider and MyMemory the fallback.
    /// </summary>
    public class TranslationServiceTests
    {
        /// <summary>
        /// Holds only the notification keys; the argument and error flag are dropped. Tests clear
        /// it before each step whose notes they compare exactly.
        /// </summary>
        private readonly List<string> _notes = new List<string>();

        /// <summary>Runs the body with these settings and the port STANDIN_WEB_BASE points at, then puts every setting back.</summary>
        private void Run(string deepLKey, Action<int> body)
        {
            TestHost.StartPlugin();
            string language = Plugin.LanguageSetting.Value, provider = Plugin.TranslationProvider.Value;
            string fallback = Plugin.TranslationFallback.Value, key = Plugin.DeepLKey.Value;
            // May be null; setting null back in the finally block removes the variable again.
            string web = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
            Action<string, string, bool> note = (k, arg, error) => _notes.Add(k);
            // No server is bound here yet, so any request fails until a test starts
            // TranslationServer.Server on this port.
            int port = TestHost.FreePort();
            try
            {
                Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + port);
                Plugin.LanguageSetting.Value = "German";
                Plugin.TranslationProvider.Value = "DeepL";
                Plugin.TranslationFallback.Value = "MyMemory";
                Plugin.DeepLKey.Value = deepLKey;
                TranslationService.Notify += note;
                body(port);
            }
            finally
            {
                // Runs even when an assertion throws, so the handler never keeps appending to this
                // list after the test.
                TranslationService.Notify -= note;
                Plugin.LanguageSetting.Value = language;
                Plugin.TranslationProvider.Value = provider;
                Plugin.TranslationFallback.Value = fallback;
                Plugin.DeepLKey.Value = key;
                Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", web);
            }
        }

        /// <summary>
        /// The random GUID gives each entry a new Id and text, so no answer can come from
        /// translation_cache.json left by earlier runs.
        /// </summary>
        private static EntryInfo Entry(string text) => new EntryInfo { Id = "t|S|" + Guid.NewGuid().ToString("N"), Description = text };

        private static State Translate(EntryInfo e)
        {
            TranslationService.Toggle(e);
            // Frames are pumped because the result only arrives while the engine runs. On timeout
            // the current state is returned and the caller's assertion fails.
            Wait(() => TranslationService.GetState(e) != State.Loading);
            return TranslationService.GetState(e);
        }

        private static void Wait(Func<bool> done)
        {
            // Allows at most 2000 rounds of one frame plus 5 ms, roughly ten seconds, and returns
            // without throwing if done never turns true.
            for (int i = 0; i < 2000 && !done(); i++) { EngineHost.RunFrame(); Thread.Sleep(5); }
        }

        /// <summary>The service test answers from both providers; a provider paused before is used again.</summary>
        private void TestServices()
        {
            _notes.Clear();
            TranslationService.TestServices();
            // One note is expected per provider, so the wait ends after the second answer.
            Wait(() => _notes.Count >= 2);
            Assert.Equal(new[] { "tr_test_ok", "tr_test_ok" }, _notes);
        }

        [Fact]
        public void WithoutADeepLKeyMyMemoryAnswersInPiecesUntilTheServiceTest()
        {
            Run("", port =>
            {
                using var server = new TranslationServer.Server(port);
                string last = "Last line " + Guid.NewGuid().ToString("N");
                // Twenty sentences with a non-ASCII letter plus a separate last line make the text
                // long enough that MyMemory answers it in several pieces.
                string text = string.Concat(Enumerable.Range(1, 20).Select(i => "Sentence " + i + " of a long text ü. ")) + "\n" + last;
                EntryInfo e = Entry(text);
                Assert.Equal(State.Translated, Translate(e));
                Assert.Equal("MyMemory", TranslationService.SourceOf(e));
                Assert.Equal(text, TranslationService.DisplayText(e).Replace("[DE] ", ""));
                Assert.True(Regex.Matches(TranslationService.DisplayText(e), @"\[DE\]").Count > 1);
                Assert.Contains("tr_provider_down", _notes);
                // The unique last line appears in the cache file only if the whole joined
                // translation was written.
                Assert.Contains(last, File.ReadAllText(Path.Combine(Plugin.DataDir, "translation_cache.json")));

                // DeepL is paused: the next request goes straight to MyMemory.
                _notes.Clear();
                EntryInfo next = Entry("Bye " + Guid.NewGuid());
                Assert.Equal(State.Translated, Translate(next));
                Assert.Equal("MyMemory", TranslationService.SourceOf(next));
                Assert.Empty(_notes);

                // A key alone does not lift the pause; DeepL is used again only after the service
                // test below.
                Plugin.DeepLKey.Value = "test-key:fx";
                TestServices();
                EntryInfo after = Entry("Again " + Guid.NewGuid());
                Assert.Equal(State.Translated, Translate(after));
                Assert.Equal("DeepL", TranslationService.SourceOf(after));

                TranslationService.Toggle(after);
                Assert.Equal(State.Original, TranslationService.GetState(after));
                Assert.Equal(after.Description, TranslationService.DisplayText(after));
            });
        }

        [Fact]
        public void AStoppedServicePausesBothProvidersUntilTheServiceTest()
        {
            Run("test-key:fx", port =>
            {
                // No server is running, so DeepL and then MyMemory both fail within one request.
                Assert.Equal(State.Failed, Translate(Entry("Hello " + Guid.NewGuid())));
                Assert.Equal(new[] { "tr_provider_down", "tr_all_paused", "tr_failed" }, _notes);

                // Every provider is paused: the next request reaches none and only says so.
                _notes.Clear();
                Assert.Equal(State.Failed, Translate(Entry("Bye " + Guid.NewGuid())));
                Assert.Equal(new[] { "tr_all_paused" }, _notes);

                // Starting the server is not enough while both providers are paused; TestServices
                // has to clear the pause first.
                using var server = new TranslationServer.Server(port);
                TestServices();
                EntryInfo e = Entry("Again " + Guid.NewGuid());
                Assert.Equal(State.Translated, Translate(e));
                Assert.Equal("[DE] " + e.Description, TranslationService.DisplayText(e));
            });
        }

        [Fact]
        public void AModIsTranslatedThroughTheStandInAndShownInTheOriginalAgain()
        {
            Run("test-key:fx", port =>
            {
                using var server = new TranslationServer.Server(port);
                List<EntryInfo> entries = ConfigCatalog.GetMods().First(m => m.Guid == "example.samplemod").Entries
                    .Where(e => !string.IsNullOrWhiteSpace(e.Description)).ToList();
                Assert.NotEmpty(entries);

                TranslationService.TranslateMany(entries);
                // Pending falls to zero only after every queued entry has been answered.
                Wait(() => TranslationService.Pending == 0);
                Assert.All(entries, e => Assert.Equal("[DE] " + e.Description, TranslationService.DisplayText(e)));
                Assert.All(entries, e => Assert.Equal("DeepL", TranslationService.SourceOf(e)));

                // No Wait here, since the display text is expected to switch back at once.
                TranslationService.ShowOriginalMany(entries);
                Assert.All(entries, e => Assert.Equal(e.Description, TranslationService.DisplayText(e)));
            });
        }
    }
}
