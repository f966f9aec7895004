using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UltimateSCM.Core;
using UltimateSCM.Translation;
using UnityEngine;
using Xunit;
using State = UltimateSCM.Translation.TranslationService.State;

namespace UltimateSCM.Tests
{
    public class TranslationServiceTests
    {
        /// <summary>A provider of the test's own: it answers "[iso] text" a frame later, or fails with FailWith.</summary>
        private sealed class Fake : ITranslator
        {
            public string Name { get; set; }
            public string Label => Name;
            public int MaxBytes { get; set; } = 1000;
            public string FailWith;
            public readonly List<string> Texts = new List<string>();

            public IEnumerator Translate(string text, string targetIso, Action<string> onOk, Action<string> onFail)
            {
                Texts.Add(text);
                yield return null;
                if (FailWith != null) onFail(TrError.Make(Label, FailWith, "test"));
                else onOk("[" + targetIso + "] " + text);
            }
        }

        /// <summary>The plug-in's own factory (DeepL and MyMemory), kept before a test puts in the fakes.</summary>
        private static readonly Func<string, ITranslator> RealProviders;
        static TranslationServiceTests() { RealProviders = TranslationService.ProviderFactory; }

        private readonly List<string> _notes = new List<string>();

        /// <summary>The plug-in runs (requests are its coroutines); "DeepL" and "MyMemory" stand for the fakes.</summary>
        private void Use(Fake first, Fake fallback)
        {
            TestHost.StartPlugin();
            Plugin.LanguageSetting.Value = "German";
            Plugin.TranslationProvider.Value = "DeepL";
            Plugin.TranslationFallback.Value = "MyMemory";
            TranslationService.ProviderFactory = n => n == "DeepL" ? first : n == "MyMemory" ? fallback : null;
            TranslationService.Notify += (key, arg, error) => _notes.Add(key);
        }

        private static EntryInfo Entry(string text) => new EntryInfo { Id = "t|S|" + Guid.NewGuid().ToString("N"), Description = text };

        private static State Translate(EntryInfo e)
        {
            TranslationService.Toggle(e);
            for (int i = 0; i < 50 && TranslationService.GetState(e) == State.Loading; i++) EngineHost.RunFrame();
            return TranslationService.GetState(e);
        }

        [Fact]
        public void TransportErrorPausesProviderAndFallbackAnswers()
        {
            var first = new Fake { Name = "First1", FailWith = "tr_err_http" };
            var fallback = new Fake { Name = "Fallback1" };
            Use(first, fallback);

            EntryInfo e1 = Entry("Hello " + Guid.NewGuid());
            Assert.Equal(State.Translated, Translate(e1));
            Assert.Equal("[de] " + e1.Description, TranslationService.DisplayText(e1));
            Assert.Equal("Fallback1", TranslationService.SourceOf(e1));
            Assert.Contains("tr_provider_down", _notes);
            Assert.Contains(e1.Description, File.ReadAllText(Path.Combine(Plugin.DataDir, "translation_cache.json")));

            // The paused provider is skipped; the kept translation needs no new request.
            Assert.Equal(State.Translated, Translate(Entry("Bye " + Guid.NewGuid())));
            Assert.Single(first.Texts);
            Assert.Equal("[de] " + e1.Description, TranslationService.CachedTranslation(new EntryInfo { Id = "x", Description = e1.Description }));
            Assert.Equal(2, fallback.Texts.Count);

            // The fallback fails too: nothing is left, and later requests reach no provider.
            fallback.FailWith = "tr_err_quota";
            Assert.Equal(State.Failed, Translate(Entry("Third " + Guid.NewGuid())));
            Assert.Contains("tr_all_paused", _notes);
            _notes.Clear();
            Assert.Equal(State.Failed, Translate(Entry("Fourth " + Guid.NewGuid())));
            Assert.Equal(new[] { "tr_all_paused" }, _notes);
            Assert.Equal((1, 3), (first.Texts.Count, fallback.Texts.Count));

            TranslationService.Toggle(e1);
            Assert.Equal(State.Original, TranslationService.GetState(e1));
            Assert.Equal(e1.Description, TranslationService.DisplayText(e1));
        }

        [Fact]
        public void AModIsTranslatedThroughTheStandInAndShownInTheOriginalAgain()
        {
            int port = TestHost.FreePort();
            Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + port);
            using var server = new TranslationServer.Server(port);
            Use(null, null);
            TranslationService.ProviderFactory = RealProviders;
            Plugin.DeepLKey.Value = "test-key:fx";
            List<EntryInfo> entries = ConfigCatalog.GetMods().First(m => m.Guid == "example.samplemod").Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Description)).ToList();
            Assert.NotEmpty(entries);

            TranslationService.TranslateMany(entries);
            for (int i = 0; i < 2000 && TranslationService.Pending > 0; i++) { EngineHost.RunFrame(); Thread.Sleep(5); }
            Assert.All(entries, e => Assert.Equal("[DE] " + e.Description, TranslationService.DisplayText(e)));
            Assert.All(entries, e => Assert.Equal("DeepL", TranslationService.SourceOf(e)));

            TranslationService.ShowOriginalMany(entries);
            Assert.All(entries, e => Assert.Equal(e.Description, TranslationService.DisplayText(e)));
            Plugin.DeepLKey.Value = "";
        }

        [Fact]
        public void OtherErrorsFallBackWithoutPauseAndLongTextGoesInPieces()
        {
            var first = new Fake { Name = "First2", FailWith = "tr_err_same_lang" };
            var fallback = new Fake { Name = "Fallback2", MaxBytes = 16 };
            Use(first, fallback);

            string text = "First sentence. Second one here.\nThird line ü. " + Guid.NewGuid().ToString("N").Substring(0, 12);
            EntryInfo e = Entry(text);
            Assert.Equal(State.Translated, Translate(e));
            Assert.True(fallback.Texts.Count > 3);
            Assert.All(fallback.Texts, t => Assert.InRange(Encoding.UTF8.GetByteCount(t), 1, 16));
            Assert.Equal(text, TranslationService.DisplayText(e).Replace("[de] ", ""));
            Assert.DoesNotContain("tr_provider_down", _notes);

            Assert.Equal(State.Translated, Translate(Entry("Other " + Guid.NewGuid())));
            Assert.Equal(2, first.Texts.Count);
        }
    }
}
