/*
 * End-to-end tests that drive the config panel as a player does. They press keys, click recorded
 * controls by their text, type into fields and step engine frames, then check the recorded
 * controls, the entries' values and the sample mod's .cfg file. A single server process, started
 * by the PanelEditServer fixture, is shared by every test in the class. Tests that need a session
 * join it with Join, as player "111" or as the admin, and Leave brings them back to the main menu.
 * The constructor starts the plug-in before each test, and Dispose restores the state that every
 * test expects to begin from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UltimateSCM.Core;
using UltimateSCM.Net;
using UltimateSCM.UI;
using UnityEngine;
using Xunit;
using static UltimateSCM.Tests.TestHost;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// A dedicated server of the example host for the tests that need one: its admin list names
    /// <see cref="AdminId"/>, and its access.json shows the sample mod's Difficulty to players, view only.
    /// </summary>
    public sealed class PanelEditServer : IDisposable
    {
        /// <summary>
        /// The fixture writes this id as the only line of adminlist.txt, so joining with it as
        /// PlatformId makes the client an admin.
        /// </summary>
        public const string AdminId = "76561198000000042";
        /// <summary>
        /// Join connects to this port on 127.0.0.1.
        /// </summary>
        public readonly int Port = TestHost.FreePort();
        private readonly HostProcess _server;

        public PanelEditServer()
        {
            // A separate temp game folder keeps the server's files apart from the in-process
            // plug-in's.
            string dir = Path.Combine(Path.GetTempPath(), "uscm-server-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(dir, "BepInEx", "config", "Ultimate_SCM");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(dir, "adminlist.txt"), AdminId + "\n");
            // Difficulty is listed in both shownEntries and lockedEntries, which makes it visible
            // to players but view only.
            File.WriteAllText(Path.Combine(data, "access.json"),
                "{\"shownEntries\":[\"example.samplemod|Gameplay|Difficulty\"],\"lockedEntries\":[\"example.samplemod|Gameplay|Difficulty\"],\"autoProcessed\":[]}");
            _server = new HostProcess(dir, "--server", Port.ToString(), "--world", "PanelEdit");
            // The constructor blocks until the server prints this line, so no test joins before
            // the port is open.
            _server.WaitFor("server listening");
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// The panel's tools (open and close, browse, search and filters, every editor, reset) used
    /// as a player uses them, on the one in-process plug-in, and the rules they rest on. Each test
    /// leaves the sample mod at its defaults, the filters off, the main menu up and the panel closed.
    /// </summary>
    public class PanelEditTests : IDisposable, IClassFixture<PanelEditServer>
    {
        /// <summary>
        /// Sample mod entry ids are this GUID and '|', followed by section|key.
        /// </summary>
        private const string Mod = "example.samplemod|";
        private readonly PanelEditServer _server;

        public PanelEditTests(PanelEditServer server)
        {
            _server = server;
            // xUnit creates a new class instance for every test, so this runs before each one.
            TestHost.StartPlugin();
        }

        public void Dispose()
        {
            // A test that ends inside a world leaves it first, so the cleanup below runs on the
            // main menu.
            if (Game.instance != null) Leave();
            // The filter toggles and the Home button exist only while the panel is open.
            if (!ConfigPanel.IsOpen) Key(KeyCode.F7);
            // A label with "[x]" means the filter is on, and clicking it turns it off.
            foreach (string on in new[] { "[x] Modified only", "[x] Advanced" })
                if (EngineHost.Controls.Any(c => c.Text == on)) Click(on);
            // Values changed through the panel are reset directly and the undo history is cleared,
            // so nothing carries into the next test; Home and the second F7 leave the panel closed
            // on its home view.
            EditService.ResetToDefault(ConfigCatalog.All.Where(e => e.ModGuid == "example.samplemod"));
            ChangeHistory.Clear();
            Click("Home");
            Key(KeyCode.F7);
        }

        /// <summary>
        /// Three frames let the panel take in the new text before Enter commits it.
        /// </summary>
        private static void Type(RecordedControl c, string text, bool enter = false)
        {
            EngineHost.Type(c, text);
            TestHost.Frames(3);
            if (enter) Key(KeyCode.Return);
        }

        /// <summary>
        /// The search field is looked up by name afresh on every use, from the controls recorded
        /// last.
        /// </summary>
        private static RecordedControl Search => EngineHost.Controls.First(c => c.Name == "uscm_search");

        private static EntryInfo Entry(string key) => ConfigCatalog.TryGet(Mod + key, out EntryInfo e) ? e : throw new Xunit.Sdk.XunitException(key);

        /// <summary>The controls of an entry's card, from its title to the next card's title.</summary>
        private static List<RecordedControl> Card(string key)
        {
            // A card's title label carries the full entry id as its tooltip. The card runs from
            // the control after it up to the next label whose tooltip starts with the mod prefix;
            // a null tooltip counts as "".
            var list = EngineHost.Controls.ToList();
            int start = list.FindIndex(c => c.Kind == "label" && c.Tooltip == Mod + key);
            Assert.True(start >= 0, key + " is not shown");
            return list.Skip(start + 1).TakeWhile(c => !(c.Kind == "label" && (c.Tooltip ?? "").StartsWith(Mod))).ToList();
        }

        /// <summary>
        /// Returns the first control on the card that matches, and fails the test naming the key
        /// when none does.
        /// </summary>
        private static RecordedControl In(string key, Func<RecordedControl, bool> match) =>
            Card(key).FirstOrDefault(match) ?? throw new Xunit.Sdk.XunitException("No such control on " + key);

        private static bool Shown(string key) => EngineHost.Controls.Any(c => c.Kind == "label" && c.Tooltip == Mod + key);

        /// <summary>Runs frames on the real clock until the condition holds.</summary>
        private static void Until(Func<bool> done, string what, int seconds = 20)
        {
            // This is a wall-clock deadline, not a frame count. Each pass runs one frame and
            // sleeps 5 ms so replies from the server process can arrive.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
                EngineHost.RunFrame();
                Thread.Sleep(5);
            }
        }

        private void Join(string id)
        {
            // The id sets the role on the server. The wait ends only once the snapshot is in
            // (ClientSynced) and a local player exists.
            GameHost.PlatformId = id;
            GameHost.Join("127.0.0.1", _server.Port);
            Until(() => SyncClient.Mode == SessionMode.ClientSynced && Player.m_localPlayer != null, "the snapshot");
        }

        private static void Leave()
        {
            // The panel is closed before logout. The wait ends in Offline mode with no Game
            // instance, and clearing PlatformId means the next session starts without an id.
            if (ConfigPanel.IsOpen) Key(KeyCode.F7);
            GameHost.Logout();
            Until(() => SyncClient.Mode == SessionMode.Offline && Game.instance == null, "the main menu");
            TestHost.Frames(3);
            GameHost.PlatformId = "";
        }

        /// <summary>
        /// Click gets only the start of the button label, because the entry count after the
        /// parenthesis can vary.
        /// </summary>
        private static void SampleMod() => Click("Sample Mod  (");

        [Fact]
        public void PanelOpensAndClosesByHotkeyEscapeXAndEscMenuButtonAndHoldsTheGameBack()
        {
            GameHost.Play();
            Until(() => Player.m_localPlayer != null && Menu.instance != null, "the world");
            // m_walked measures how far W has moved the player, which shows whether game input
            // gets through.
            var walker = Player.m_localPlayer.GetComponent<PlayerController>();

            // While the panel is open, the menu is shown, the cursor is free and W is held back,
            // so m_walked stays 0.
            Key(KeyCode.F7);
            Assert.True(ConfigPanel.IsOpen);
            Assert.True(Menu.IsVisible());
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Key(KeyCode.W);
            Assert.Equal(0f, walker.m_walked);

            // Escape takes one layer at a time: the search text, then the panel; the pause menu stays shut.
            Type(Search, "marker");
            Key(KeyCode.Escape);
            Assert.True(ConfigPanel.IsOpen);
            Assert.Equal("", Search.Text);
            Key(KeyCode.Escape);
            Assert.False(ConfigPanel.IsOpen);
            Assert.False(Menu.IsVisible());
            // Once the panel closes, the cursor locks again and W moves the player.
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Key(KeyCode.W);
            Assert.True(walker.m_walked > 0f);

            Key(KeyCode.F7);
            Click("X");
            Assert.False(ConfigPanel.IsOpen);

            // The open game menu holds the plug-in's button. Clicking it opens the panel and hides
            // the menu dialog.
            Assert.Contains("USCM_ConfigButton", GameHost.OpenMenu());
            Assert.True(GameHost.ClickMenu("Server Config Manager"));
            TestHost.Frames(3);
            Assert.True(ConfigPanel.IsOpen);
            Assert.False(Menu.instance.m_menuDialog.activeSelf);
            Key(KeyCode.F7);
            Assert.False(ConfigPanel.IsOpen);
        }

        [Fact]
        public void BrowseHomeModSectionsCardsChangedPinnedAndNewViewsAndLockReasons()
        {
            // On the main menu with no session, the home view shows the offline notice.
            Key(KeyCode.F7);
            Click("Home");
            Need("Overview");
            Need("You are not in a world. Changes are saved to the mods' config files.");
            Assert.Contains(EngineHost.Controls, c => c.Kind == "button" && c.Text.EndsWith("\nSettings"));
            Need("Tips");

            SampleMod();
            Need("v1.2.0   example.samplemod");
            // Clicking "-" collapses the section and hides its cards, and "+" expands it again;
            // the 3 counts its entries.
            Click("-  Gameplay   (3)");
            Assert.False(Shown("Gameplay|Difficulty"));
            Click("+  Gameplay   (3)");
            // The badge whose tooltip starts with "Takes effect" reads Live for Difficulty, and
            // HintChannels' title is its bare key.
            Assert.Equal("Live", In("Gameplay|Difficulty", c => (c.Tooltip ?? "").StartsWith("Takes effect")).Text);
            Assert.Equal("HintChannels", In("Gameplay|HintChannels", c => c.Kind == "label").Text);
            In("Gameplay|Difficulty", c => c.Text == "Default: Normal   ·   Type: Choice");
            // VoiceLanguage's meta line also counts its six choices.
            In("General|VoiceLanguage", c => c.Text == "Default: English   ·   Choices: 6   ·   Type: Choice");
            Assert.DoesNotContain(Card("Gameplay|Difficulty"), c => c.Text == "Modified");

            // After the pick, three frames let the card show Modified. The Changed count can lag
            // behind, so Until waits for it.
            EngineHost.Pick(In("Gameplay|Difficulty", c => c.Kind == "toolbar"), "Hard");
            TestHost.Frames(3);
            In("Gameplay|Difficulty", c => c.Text == "Modified");
            Until(() => EngineHost.Find("Changed (1)") != null, "the count");
            // The Changed view lists only modified entries, so Difficulty appears and Enabled,
            // still at its default, does not.
            Click("Changed (1)");
            Need("Changed from default");
            Assert.True(Shown("Gameplay|Difficulty"));
            Assert.False(Shown("General|Enabled"));
            Click("Pinned (0)");
            Need("Nothing pinned yet. Use Pin on any setting.");
            Key(KeyCode.F7);

            // A player on a server: the entry shown view only says why it is locked; the news view is there.
            Join("111");
            // As player "111", the server's lock shows its reason and disables Difficulty's
            // toolbar.
            Key(KeyCode.F7);
            SampleMod();
            In("Gameplay|Difficulty", c => c.Text == "The server sets this value. Only an admin can change it.");
            Assert.False(In("Gameplay|Difficulty", c => c.Kind == "toolbar").Enabled);
            Click("New (");
            Need("Nothing new.");
        }

        [Fact]
        public void SearchModifiedOnlyAdvancedHiddenAndDetailsFilterTheList()
        {
            Key(KeyCode.F7);
            // "marker" matches three entries, among them MarkerOffset but not Difficulty; the
            // small "x" clears the search field.
            Type(Search, "marker");
            Need("Results for \"marker\": 3");
            Assert.True(Shown("Visuals|MarkerOffset"));
            Assert.False(Shown("Gameplay|Difficulty"));
            Click("x");
            Assert.Equal("", Search.Text);

            SampleMod();
            // MoveSpeed stays out of the list until Advanced is on.
            Assert.False(Shown("Gameplay|MoveSpeed"));
            Click("[  ] Advanced");
            Assert.True(Shown("Gameplay|MoveSpeed"));
            Click("[x] Advanced");

            // Clicking ON sets Enabled to false, so it is modified while Difficulty is still at
            // its default.
            Click(In("General|Enabled", c => c.Text == "ON"));
            Click("[  ] Modified only");
            Assert.True(Shown("General|Enabled"));
            Assert.False(Shown("Gameplay|Difficulty"));
            Click("[x] Modified only");
            Key(KeyCode.F7);

            // An admin sees the entries hidden from players until "Hidden" is turned off.
            Join(PanelEditServer.AdminId);
            Key(KeyCode.F7);
            SampleMod();
            // Greeting is not in the server's shownEntries, so it is one of the entries players
            // don't see; Difficulty is listed and stays.
            Assert.True(Shown("General|Greeting"));
            Click("[x] Hidden");
            Assert.False(Shown("General|Greeting"));
            Assert.True(Shown("Gameplay|Difficulty"));
            Click("[  ] Hidden");
            Leave();

            // A player sees keys and the meta line only with "Details".
            Join("111");
            Key(KeyCode.F7);
            SampleMod();
            // Without Details, the card has no "Default: " meta line.
            Assert.DoesNotContain(Card("Gameplay|Difficulty"), c => c.Text.StartsWith("Default: "));
            Click("[  ] Details");
            In("Gameplay|Difficulty", c => c.Text.StartsWith("Default: Normal"));
            Click("[x] Details");
        }

        [Fact]
        public void EveryEditorKindChangesTheValueAndTheModsCfgFile()
        {
            Key(KeyCode.F7);
            SampleMod();
            // Enabled goes to false and Difficulty to Hard, and "Sound" is added to HintChannels'
            // default of Chat, Hud.
            Click(In("General|Enabled", c => c.Text == "ON"));
            EngineHost.Pick(In("Gameplay|Difficulty", c => c.Kind == "toolbar"), "Hard");
            TestHost.Frames(3);
            Click(In("Gameplay|HintChannels", c => c.Text == "Sound"));

            // Six choices: arrows step through them, the middle button opens a grid.
            Click(In("General|VoiceLanguage", c => c.Text == ">"));
            Assert.Equal("German", Entry("General|VoiceLanguage").CurrentValue);
            Click(In("General|VoiceLanguage", c => c.Text == "German  v"));
            EngineHost.Pick(In("General|VoiceLanguage", c => c.Kind == "selectiongrid"), "Polish");
            TestHost.Frames(3);
            Assert.DoesNotContain(Card("General|VoiceLanguage"), c => c.Kind == "selectiongrid");

            // A number: the slider fills the field, Apply saves; a value out of range is refused inline.
            EngineHost.Slide(In("Gameplay|MaxStackSize", c => c.Kind == "slider"), 200.4f);
            TestHost.Frames(3);
            // The int field shows 200 for a slide to 200.4, and Apply saves it.
            Assert.Equal("200", In("Gameplay|MaxStackSize", c => c.Kind == "textfield").Text);
            Click(In("Gameplay|MaxStackSize", c => c.Text == "Apply"));
            // 5000 lies outside 1–999, so Enter is refused, Apply is disabled and the value stays
            // 200. Typing 200 back clears the error text from the card.
            Type(In("Gameplay|MaxStackSize", c => c.Kind == "textfield"), "5000", enter: true);
            In("Gameplay|MaxStackSize", c => c.Text == "Must be within 1 – 999.");
            Assert.False(In("Gameplay|MaxStackSize", c => c.Text == "Apply").Enabled);
            Assert.Equal("200", Entry("Gameplay|MaxStackSize").CurrentValue);
            Type(In("Gameplay|MaxStackSize", c => c.Kind == "textfield"), "200");

            Type(In("General|Greeting", c => c.Kind == "textfield"), "Hello there", enter: true);
            Click(In("General|MarkerKey", c => c.Text == "Set key"));
            // Ctrl with F9 is stored as the combination "F9 + LeftControl".
            Key(KeyCode.F9, control: true);
            Click(In("Visuals|MarkerColor", c => c.Text == "Adjust v"));
            // The channel slider at 128 (hex 80) moves to 64 (hex 40), which turns the default
            // FF8000FF into FF4000FF.
            EngineHost.Slide(In("Visuals|MarkerColor", c => c.Kind == "slider" && c.Value == "128"), 64);
            TestHost.Frames(3);
            Click(In("Visuals|MarkerColor", c => c.Text == "Apply"));
            // The vector's fields carry a component suffix, so _1 is y, and 3.5 gives
            // {"x":0,"y":3.5,"z":0}.
            Type(In("Visuals|MarkerOffset", c => c.Name == "uscm_" + Mod + "Visuals|MarkerOffset_1"), "3.5", enter: true);
            Click("[  ] Advanced");
            Click(In("Gameplay|MoveSpeed", c => c.Text == "x3"));

            // Carriage returns are stripped and each setting must appear as a whole line, so
            // Windows line endings still match.
            string cfg = File.ReadAllText(Entry("General|Enabled").FilePath);
            foreach (string line in new[]
            {
                "Enabled = false", "Difficulty = Hard", "HintChannels = Chat, Hud, Sound", "VoiceLanguage = Polish",
                "MaxStackSize = 200", "Greeting = Hello there", "MarkerKey = F9 + LeftControl", "MarkerColor = FF4000FF",
                "MarkerOffset = {\"x\":0,\"y\":3.5,\"z\":0}", "MoveSpeed = 3",
            })
                Assert.Contains("\n" + line + "\n", cfg.Replace("\r", ""));

            // A number's hint reads the typed value: seconds as minutes.
            Click("Ultimate SCM  (");
            var interval = EngineHost.Controls.First(c => c.Name == "uscm_Cynotix.UltimateSCM|02 - Translation|BackgroundInterval");
            Type(interval, "90");
            // The hint is the control recorded right after the field, and 90 seconds reads as "1
            // min 30 s".
            Assert.Equal("1 min 30 s", EngineHost.Controls[interval.Index + 1].Text);
            Type(interval, "15");
        }

        [Fact]
        public void ResetTakesAnEntryASectionOrTheWholeModAfterTwoClicksBackToDefault()
        {
            // One batch sets four entries before the panel opens, so there is something to reset.
            Assert.True(EditService.SetMany(new[] { ("General|Enabled", "false"), ("Gameplay|Difficulty", "Hard"),
                ("Gameplay|HintChannels", "None"), ("Visuals|MarkerColor", "00FF00FF") }
                .Select(c => new KeyValuePair<EntryInfo, string>(Entry(c.Item1), c.Item2)).ToList()));
            Key(KeyCode.F7);
            SampleMod();

            // An entry's Default button acts on the first click.
            Click(In("General|Enabled", c => c.Text == "Default"));
            Assert.Equal("true", Entry("General|Enabled").CurrentValue);

            // The first "Reset section" after the Gameplay header belongs to that section. It
            // reads 2 modified because Enabled sits in General.
            Click(EngineHost.Controls.SkipWhile(c => c.Text != "-  Gameplay   (3 · 2 modified)").First(c => c.Text == "Reset section"));
            // The first click only arms the reset, so Difficulty is still Hard. After the second
            // click, Gameplay is back to its defaults, but MarkerColor in Visuals is not.
            Assert.Equal("Hard", Entry("Gameplay|Difficulty").CurrentValue);
            Click("Sure? Click again");
            Assert.Equal(("Normal", "Chat, Hud", "00FF00FF"), (Entry("Gameplay|Difficulty").CurrentValue,
                Entry("Gameplay|HintChannels").CurrentValue, Entry("Visuals|MarkerColor").CurrentValue));

            // Reset mod also needs two clicks. Afterwards every entry is at its default, and the
            // .cfg file holds the default colour again.
            Click("Reset mod");
            Assert.Equal("00FF00FF", Entry("Visuals|MarkerColor").CurrentValue);
            Click("Sure? Click again");
            Assert.True(ConfigCatalog.All.Where(e => e.ModGuid == "example.samplemod").All(e => e.IsDefault));
            Assert.Contains("MarkerColor = FF8000FF", File.ReadAllText(Entry("Visuals|MarkerColor").FilePath));
        }

        [Fact]
        public void AccessFollowsTheSessionTheRoleAndTheServersLocks()
        {
            // Difficulty is locked for players by the server, own is the plug-in's own setting,
            // and remote has no local entry. readOnly shares Difficulty's entry but is flagged
            // ReadOnlyByMod.
            EntryInfo d = Entry("Gameplay|Difficulty"), key = Entry("General|MarkerKey");
            Assert.True(ConfigCatalog.TryGet("Cynotix.UltimateSCM|01 - General|UiScale", out EntryInfo own));
            var remote = new EntryInfo { Id = "example.other|S|K", ModGuid = "example.other" };
            var readOnly = new EntryInfo { Id = Mod + "Gameplay|Fixed", ModGuid = "example.samplemod", Local = d.Local, ReadOnlyByMod = true };
            // Expect joins the five access results in this order behind the session name, so a
            // failure shows which session broke.
            void Expect(string session, params EditService.Access[] access) =>
                Assert.Equal(session + ": " + string.Join(", ", access),
                    session + ": " + string.Join(", ", new[] { d, key, own, remote, readOnly }.Select(EditService.GetAccess)));
            const EditService.Access E = EditService.Access.Editable, L = EditService.Access.Locked, R = EditService.Access.ReadOnlyByMod;

            // Offline and solo, every local entry is editable, the remote one is locked and
            // readOnly is always ReadOnlyByMod.
            Expect("offline", E, E, E, L, R);
            GameHost.Play();
            Until(() => SyncClient.Mode == SessionMode.Host && Player.m_localPlayer != null, "the world");
            Expect("solo", E, E, E, L, R);
            Leave();

            // The join is done by hand, not with Join, so the state before the snapshot arrives
            // can be checked: all four entries wait.
            GameHost.PlatformId = "111";
            GameHost.Join("127.0.0.1", _server.Port);
            Until(() => SyncClient.Mode == SessionMode.ClientWaiting, "the connection");
            Expect("waiting", Enumerable.Repeat(EditService.Access.Waiting, 4).Append(R).ToArray());
            Until(() => SyncClient.Mode == SessionMode.ClientSynced, "the snapshot");
            // As a player, the server locks Difficulty and the plug-in's own UiScale, while
            // MarkerKey stays editable, and the player's edits of Difficulty don't go to the
            // server.
            Expect("player", L, E, L, L, R);
            Assert.False(EditService.GoesToServer(d));
            Leave();

            Join(PanelEditServer.AdminId);
            // The admin may edit everything, even the remote entry. Difficulty goes to the server,
            // while the plug-in's own setting stays local.
            Expect("admin", E, E, E, E, R);
            Assert.True(EditService.GoesToServer(d));
            Assert.False(EditService.GoesToServer(own));
        }

        [Fact]
        public void SetManyAppliesAllOrNothing()
        {
            EntryInfo enabled = Entry("General|Enabled"), stack = Entry("Gameplay|MaxStackSize");
            var remote = new EntryInfo { Id = "example.other|S|K", ModGuid = "example.other" };
            List<KeyValuePair<EntryInfo, string>> Batch(params (EntryInfo e, string v)[] items) =>
                items.Select(i => new KeyValuePair<EntryInfo, string>(i.e, i.v)).ToList();
            string cfg = File.ReadAllText(enabled.FilePath);

            // The entry without a local value fails the batch, so neither value changes, the .cfg
            // file stays byte for byte the same and no undo step is recorded.
            Assert.False(EditService.SetMany(Batch((enabled, "false"), (remote, "1"))));
            Assert.Equal(("true", "50"), (enabled.CurrentValue, stack.CurrentValue));
            Assert.Equal(cfg, File.ReadAllText(enabled.FilePath));
            Assert.False(ChangeHistory.CanUndo);

            // Values are settled against the type on the way in; a batch of no-ops records nothing.
            Assert.True(EditService.SetMany(Batch((enabled, "False"), (stack, " 100 "))));
            Assert.Equal(("false", "100"), (enabled.CurrentValue, stack.CurrentValue));
            Assert.Contains("MaxStackSize = 100", File.ReadAllText(stack.FilePath));
            ChangeHistory.Clear();
            // Setting the same values again returns true but records no undo step.
            Assert.True(EditService.SetMany(Batch((enabled, "false"), (stack, "100"))));
            Assert.False(ChangeHistory.CanUndo);
        }
    }
}
