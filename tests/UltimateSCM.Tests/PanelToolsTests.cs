/*
 * Drives the configuration panel with simulated keys, clicks and picks, then checks the catalog
 * values, .cfg files, clipboard and saved window state that result. Most tests run against the
 * plug-in started inside this process. The window-state and summary tests instead start a separate
 * example host in a fresh folder and read what it wrote. The constructor opens the panel with F7,
 * and Dispose puts the sample mod back to its defaults, empties the undo history, returns Home and
 * closes the panel, so every test starts from the same screen and values. In limits a control
 * search to one entry's card, and SummaryProbePlugin supplies a second mod for the summary test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UltimateSCM.Core;
using UltimateSCM.Localization;
using UltimateSCM.Net;
using UltimateSCM.UI;
using UltimateSCM.Util;
using UnityEngine;
using Xunit;
using static UltimateSCM.Tests.TestHost;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// The panel's tools (drafts, undo, pins, copy, .cfg files, language, window, apply badges) used
    /// as a player uses them: keys and clicks on the panel of the one in-process plug-in, or the example
    /// host where a restart is needed. Each test leaves the sample mod at its defaults and the panel closed.
    /// </summary>
    public class PanelToolsTests : IDisposable
    {
        /// <summary>
        /// Entry ids join the mod's guid, the section and the key with bars; these three name
        /// settings of the sample mod used below.
        /// </summary>
        private const string Difficulty = "example.samplemod|Gameplay|Difficulty";
        private const string Enabled = "example.samplemod|General|Enabled";
        private const string MaxStack = "example.samplemod|Gameplay|MaxStackSize";

        /// <summary>
        /// The plug-in and panel are shared across tests, so F7 is pressed only when the panel is
        /// not already open, and the test stops at once if it still is not.
        /// </summary>
        public PanelToolsTests()
        {
            TestHost.StartPlugin();
            if (!ConfigPanel.IsOpen) Key(KeyCode.F7);
            Assert.True(ConfigPanel.IsOpen);
        }

        public void Dispose()
        {
            // Resetting through EditService keeps the catalog and the .cfg files in step; clearing
            // the history afterwards means the next test starts with no undo steps, whatever the
            // reset recorded.
            EditService.ResetToDefault(ConfigCatalog.All.Where(e => e.ModGuid == "example.samplemod"));
            ChangeHistory.Clear();
            // Going Home before closing means the next test reopens the panel on the home view,
            // where SampleMod finds the mod's entry.
            Click("Home");
            if (ConfigPanel.IsOpen) Key(KeyCode.F7);
        }

        /// <summary>
        /// Fails the test with the id as its message when the catalog has no such entry, so callers
        /// never get null.
        /// </summary>
        private static EntryInfo Entry(string id) => ConfigCatalog.TryGet(id, out EntryInfo e) ? e : throw new Xunit.Sdk.XunitException(id);

        /// <summary>The first control of an entry's card that matches, from its title to the next card.</summary>
        private static RecordedControl In(string id, Func<RecordedControl, bool> match)
        {
            // Controls come in drawing order, so a card is the run of controls after its title
            // label, whose tooltip holds the entry id, up to the next sample-mod title; a match
            // lying on another card is never returned.
            var list = EngineHost.Controls.ToList();
            int start = list.FindIndex(c => c.Kind == "label" && c.Tooltip == id);
            Assert.True(start >= 0, id + " is not shown");
            // Only titles whose tooltip starts with the sample mod's prefix end a card, and a null
            // tooltip is read as empty text.
            return list.Skip(start + 1).TakeWhile(c => !(c.Kind == "label" && (c.Tooltip ?? "").StartsWith("example.samplemod|")))
                       .FirstOrDefault(match) ?? throw new Xunit.Sdk.XunitException("No such control on " + id);
        }

        private static void PickDifficulty(string value)
        {
            // The three frames let the panel act on the pick before the caller reads values or
            // looks up controls again.
            EngineHost.Pick(In(Difficulty, c => c.Kind == "toolbar"), value);
            TestHost.Frames(3);
        }

        private static void SampleMod() => Click("Sample Mod  (");

        [Fact]
        public void DraftsAreCollectedListedRemovedDiscardedAndAppliedWithCtrlS()
        {
            // Draft mode is switched on here and switched off again in finally, so a failing
            // assert cannot leave the shared panel collecting drafts.
            SampleMod();
            Click("Draft mode");
            try
            {
                PickDifficulty("Hard");
                Click(In(Enabled, c => c.Text == "ON"));
                // Two edits give two drafts, and the entries keep their defaults, Normal and true,
                // until the drafts are applied.
                Assert.NotNull(EngineHost.Find("Drafts: 2"));
                Assert.Equal(("Normal", "true"), (Entry(Difficulty).CurrentValue, Entry(Enabled).CurrentValue));

                Click("Show list");
                var list = EngineHost.Controls.ToList();
                // In the draft list, the control right after a draft's line removes that one
                // draft, which leaves only the Enabled draft.
                Click(list[list.FindIndex(c => (c.Text ?? "").Contains("Difficulty:  Normal  →  Hard")) + 1]);
                Assert.NotNull(EngineHost.Find("Drafts: 1"));

                // Ctrl+S applies what is left: Enabled turns false in the catalog and in its .cfg
                // file, Difficulty stays Normal because its draft was removed, and the counter
                // goes away once nothing is pending.
                Key(KeyCode.S, control: true);
                Assert.Equal(("Normal", "false"), (Entry(Difficulty).CurrentValue, Entry(Enabled).CurrentValue));
                Assert.Contains("Enabled = false", File.ReadAllText(Entry(Enabled).FilePath));
                Assert.Null(EngineHost.Find("Drafts:"));

                PickDifficulty("Easy");
                // Discarding all takes two clicks; after the confirming click the Easy draft is
                // gone and never reached the entry.
                Click("Discard all");
                Click("Sure? Click again");
                Assert.Null(EngineHost.Find("Drafts:"));
                Assert.Equal("Normal", Entry(Difficulty).CurrentValue);
            }
            finally
            {
                Click("Draft mode");
            }
        }

        [Fact]
        public void UndoButtonAndCtrlZTakeBackTheLastChanges()
        {
            // Cleared here as well, so that the history holds only this test's two edits.
            ChangeHistory.Clear();
            SampleMod();
            PickDifficulty("Hard");
            Click(In(Enabled, c => c.Text == "ON"));
            // Outside draft mode an edit applies at once, and the toggle turns Enabled from true
            // to false.
            Assert.Equal(("Hard", "false"), (Entry(Difficulty).CurrentValue, Entry(Enabled).CurrentValue));

            // The newest edit goes back first: the button restores Enabled, then Ctrl+Z restores
            // Difficulty, after which nothing is left and the button is drawn disabled.
            Click("Undo");
            Assert.Equal(("Hard", "true"), (Entry(Difficulty).CurrentValue, Entry(Enabled).CurrentValue));
            Key(KeyCode.Z, control: true);
            Assert.Equal("Normal", Entry(Difficulty).CurrentValue);
            Assert.False(Need("Undo").Enabled);
        }

        [Fact]
        public void UndoTakesBackOneWholeBatchAndIsNotRecordedItself()
        {
            ChangeHistory.Clear();
            EntryInfo d = Entry(Difficulty), m = Entry(MaxStack);
            // SetMany records both changes as a single step, so one Undo later restores both
            // entries together.
            Assert.True(EditService.SetMany(new List<KeyValuePair<EntryInfo, string>>
                { new KeyValuePair<EntryInfo, string>(d, "Hard"), new KeyValuePair<EntryInfo, string>(m, "70") }));
            Assert.True(EditService.Set(d, "Easy"));
            Assert.True(EditService.Set(d, "Easy")); // a no-op: no step of its own

            // The first Undo pops the Easy step and the second pops the batch, which returns
            // Difficulty and MaxStackSize to Normal and 50; the undos push nothing themselves, so
            // CanUndo is false afterwards.
            EditService.Undo();
            Assert.Equal(("Hard", "70"), (d.CurrentValue, m.CurrentValue));
            EditService.Undo();
            Assert.Equal(("Normal", "50"), (d.CurrentValue, m.CurrentValue));
            Assert.False(ChangeHistory.CanUndo);

            // At most 50 steps: the oldest goes first.
            for (int i = 0; i < 51; i++)
                ChangeHistory.Push(new List<ChangeHistory.Change> { new ChangeHistory.Change { Id = "step" + i } });
            // Popping until Pop returns null walks from newest to oldest, so the last batch seen
            // is the oldest one kept: 51 pushes leave step1 through step50, which is 50 steps.
            int steps = 0;
            string oldest = null;
            for (List<ChangeHistory.Change> b; (b = ChangeHistory.Pop()) != null; steps++) oldest = b[0].Id;
            Assert.Equal((50, "step1"), (steps, oldest));
        }

        [Fact]
        public void PinShowsTheEntryInThePinnedViewAndUnpinRemovesIt()
        {
            SampleMod();
            // Pinning adds the card to the Pinned view, whose tab shows the count; unpinning there
            // drops the count to 0 and removes the card, so no control keeps Difficulty's id as
            // its tooltip.
            Click(In(Difficulty, c => c.Text == "Pin"));
            Click("Pinned (1)");
            Click(In(Difficulty, c => c.Text == "Unpin"));
            Assert.NotNull(EngineHost.Find("Pinned (0)"));
            Assert.DoesNotContain(EngineHost.Controls, c => c.Tooltip == Difficulty);
        }

        [Fact]
        public void CopyChangesFillsTheClipboardAndTheSummaryFile()
        {
            SampleMod();
            PickDifficulty("Hard");
            // The clipboard is emptied first, so the asserts can only pass on text that Copy
            // changes wrote.
            GUIUtility.systemCopyBuffer = "";
            Click("Copy changes");
            string clip = GUIUtility.systemCopyBuffer;
            // The text opens with a bold heading and a time tag. It ends with one line per changed
            // setting under the mod's underlined name, giving the old value and then the new one.
            Assert.StartsWith("**My settings changed from default** (<t:", clip);
            Assert.EndsWith("\n\n__Sample Mod__\n• Difficulty: Normal → Hard", clip);
            // The same summary goes to changes_summary.txt in the plug-in's data folder, followed
            // by one newline.
            Assert.Equal(clip + "\n", File.ReadAllText(Path.Combine(Plugin.DataDir, "changes_summary.txt")));
        }

        [Fact]
        public void OpenCfgOpensTheFilesAndReloadReadsAHandEditAfterTwoClicks()
        {
            SampleMod();
            string cfg = Entry(Difficulty).FilePath;
            // Opening the folder shows up as an "[open-url]" line on standard output, so the
            // output is captured during the click and restored in finally even if the click
            // throws.
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            try { Click("Open .cfg"); }
            finally { System.Console.SetOut(console); }
            Assert.Contains("[open-url] file://" + Path.GetDirectoryName(cfg), output.ToString());

            // The file is edited by hand, bypassing the panel, so only a reload can bring the new
            // value in.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Difficulty = Normal", "Difficulty = Hard"));
            Click("Reload .cfg");
            // The first Reload click only asks for confirmation, so the catalog keeps Normal until
            // the second click reads the edited file.
            Assert.Equal("Normal", Entry(Difficulty).CurrentValue);
            Click("Sure? Click again");
            Assert.Equal("Hard", Entry(Difficulty).CurrentValue);
        }

        [Fact]
        public void InterfaceLanguageFollowsTheGameOrTheSettingWithFilesFromTheTranslationsFolder()
        {
            // The translation file is named after its language and maps text keys to text;
            // UiText.Load has to run after it is written, or the language stays unknown.
            string file = Path.Combine(Plugin.PluginDir, "translations", "German.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"_language\":\"German\",\"undo\":\"Rückgängig\"}");
            try
            {
                UiText.Load();
                GameHost.Language = "German";
                // Closing and reopening makes the panel draw in the game's language: "undo"
                // appears translated, while "Copy changes", which the file lacks, falls back to
                // English.
                Key(KeyCode.F7);
                Key(KeyCode.F7);
                Assert.NotNull(EngineHost.Find("Rückgängig"));
                Assert.NotNull(EngineHost.Find("Copy changes"));

                // The setting wins over the game: with the game in English, the setting alone
                // switches the panel between English and German, and each switch shows within
                // three frames.
                GameHost.Language = "English";
                Plugin.LanguageSetting.Value = "English";
                TestHost.Frames(3);
                Assert.NotNull(EngineHost.Find("Undo"));
                Plugin.LanguageSetting.Value = "German";
                TestHost.Frames(3);
                Assert.NotNull(EngineHost.Find("Rückgängig"));
            }
            finally
            {
                // Cleanup removes the file, restores the game language and the Auto setting, and
                // reloads, and the final assert checks that "undo" reads English again.
                File.Delete(file);
                GameHost.Language = "English";
                Plugin.LanguageSetting.Value = "Auto";
                UiText.Load();
            }
            Assert.Equal("Undo", UiText.T("undo"));
        }

        [Fact]
        public void WindowDragResizeAndResetAreKeptInUiStateAcrossARestart()
        {
            // Each run gets a fresh folder, so ui_state.json holds only what these two host runs
            // wrote.
            string dir = Path.Combine(Path.GetTempPath(), "uscm-window-" + Guid.NewGuid().ToString("N"));
            string state = Path.Combine(dir, "BepInEx", "config", "Ultimate_SCM", "ui_state.json");
            using (var host = new HostProcess(dir))
                host.Send("wait 1", "key F7", "drag 500 80 400 50", "wait 0.3", "drag 1693 974 1300 800", "wait 0.3");
            // Positions and sizes are stored as fractions of a 1920 by 1080 screen. For example, x
            // is 115.2 − 100 = 15.2 pixels, stored as 15.2 / 1920. Each value is rounded to four
            // places and compared within 0.001.
            var s = MiniJson.ParseObject(File.ReadAllText(state));
            // The default window is 1689.6 x 950.4 at (115.2, 64.8); moved by (-100, -30), then its corner dragged.
            Assert.Equal(new[] { 15.2 / 1920, 34.8 / 1080, 1290.8 / 1920, 771.2 / 1080 },
                         new[] { "x", "y", "w", "h" }.Select(k => Math.Round((double)s[k], 4)).ToArray(),
                         new RoundedEquality());

            // A second run on the same folder loads the saved state; the test waits for the screen
            // dump to list Reset window, and clicking it stores a width of 0.
            using (var host = new HostProcess(dir))
            {
                host.Send("wait 1", "key F7", "wait 0.2", "screen");
                host.WaitFor("\"Reset window\"");
                host.Send("click Reset window", "wait 0.3");
            }
            Assert.Equal(0.0, (double)MiniJson.ParseObject(File.ReadAllText(state))["w"]);
        }

        /// <summary>
        /// Compares within 0.001; the constant hash code puts every value in one bucket, so hashing
        /// cannot separate two values that the tolerance counts as equal.
        /// </summary>
        private sealed class RoundedEquality : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 0.001;
            public int GetHashCode(double d) => 0;
        }

        [Fact]
        public void ApplyBadgesShowHowTheSampleModUsesEachSetting()
        {
            SampleMod();
            foreach ((string key, string badge, string evidence) in new[]
            {
                ("Gameplay|Difficulty", "Live", "The mod reacts when it changes (SampleModPlugin.OnDifficultyChanged)."),
                ("Gameplay|HintChannels", "Live", "Read during play by SampleModPlugin.Update."),
                ("example.samplemod.rules.cfg::Rules|DropOnDeath", "Live", "Read during play by SampleModPlugin.Update."),
                ("Gameplay|MaxStackSize", "Restart", "Read only when the game starts, by SampleModPlugin.Awake."),
                ("General|Greeting", "Restart", "The mod's author says so."),
            })
            {
                // A setting's apply badge is the control on its card whose tooltip starts with
                // "Takes effect". Its text gives the timing, and the tooltip's second line gives
                // the reason. The rules-file entry's key puts the file name and "::" before the
                // section.
                var b = In("example.samplemod|" + key, c => (c.Tooltip ?? "").StartsWith("Takes effect"));
                Assert.Equal((badge, evidence), (b.Text, b.Tooltip.Split('\n')[1]));
            }
        }

        [Fact]
        public void SummaryEscapesMarkdownCutsLongValuesAndFitsOneDiscordMessage()
        {
            // A second mod with 30 changed settings, loaded by the example host from a copy of this DLL.
            string dir = Path.Combine(Path.GetTempPath(), "uscm-summary-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The probe mod reaches the host because the test assembly, which holds
            // SummaryProbePlugin, is copied into the host's plugins folder.
            File.Copy(typeof(SummaryProbePlugin).Assembly.Location, Path.Combine(plugins, "UltimateSCM.Tests.dll"));
            using var host = new HostProcess(dir);
            // The "clipboard" command prints the clipboard after the "> clipboard" echo, and the
            // echo of the trailing wait marks where that print ends, so the clipboard text is cut
            // from between the two.
            host.Send("wait 1", "key F7", "click Copy changes", "wait 0.2", "clipboard", "wait 0.1");
            host.WaitFor("> wait 0.1");
            string output = host.Output;
            int from = output.IndexOf("> clipboard\n", StringComparison.Ordinal) + "> clipboard\n".Length;
            string clip = output.Substring(from, output.IndexOf("\n> wait 0.1", from, StringComparison.Ordinal) - from);

            // Expected first line: the Markdown characters * _ | > ~ ` get a backslash in the key,
            // the value and the mod name; the empty default shows as (empty); and the 54-character
            // value is cut after 39 characters, "a*b_c|d>e~f`g " plus 25 x, with an ellipsis
            // added.
            string line = "• Key\\*00: (empty) → a\\*b\\_c\\|d\\>e\\~f\\`g " + new string('x', 25) + "…";
            Assert.Contains("\n__Summary\\_Probe__\n" + line + "\n", clip);
            int shown = clip.Split('\n').Count(l => l.StartsWith("• "));
            // The clipboard holds only as many lines as fit in about 1700 to 1900 characters here,
            // and its last line counts the rest: 30 minus the lines shown.
            Assert.InRange(clip.Length, 1700, 1900);
            Assert.EndsWith("…and " + (30 - shown) + " more in changes_summary.txt", clip);
            string[] full = File.ReadAllLines(Path.Combine(dir, "BepInEx", "config", "Ultimate_SCM", "changes_summary.txt"));
            // The file keeps all 30 lines, including the one for the last key, 29, with the same
            // escaping and cut.
            Assert.Equal(30, full.Count(l => l.StartsWith("• ")));
            Assert.Contains(line.Replace("00", "29"), full);
        }
    }

    /// <summary>A second mod for the summary test: 30 changed settings with Markdown characters and long values.</summary>
    [BepInPlugin("tests.summaryprobe", "Summary_Probe", "1.0.0")]
    public class SummaryProbePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Every key starts empty and is given a 54-character value, so all 30 differ from
            // their defaults.
            for (int i = 0; i < 30; i++)
                Config.Bind("Probe", "Key*" + i.ToString("00"), "").Value = "a*b_c|d>e~f`g " + new string('x', 40);
        }
    }
}
