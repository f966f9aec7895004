/*
 * Drives example host processes, one dedicated server and one or more players, each in its own
 * folder under a per-test temp root. It checks configs, access, notes and backups through the
 * output they print and the files they write. Helpers seed .cfg files, start processes, send them
 * console commands and wait for output lines. The panel is read by sending "screen" and cutting
 * its dump out of the output between two echoed commands. Control numbers taken from one dump
 * drive later click, type and pick commands, and the last tests start the plug-in in this process
 * to call its sync rules directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UltimateSCM.Core;
using UltimateSCM.Net;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// Sync between a server and its players: a dedicated server whose adminlist.txt holds admin1,
    /// the admin Alice and the plain player Bob, each an example host process on 127.0.0.1; then the
    /// rules the sync rests on, through the in-process plug-in.
    /// </summary>
    public class ServerSyncTests : IDisposable
    {
        /// <summary>
        /// Entry ids join mod guid, section and key with bars; they match the tooltips on the
        /// panel's cards and the keys in the plug-in's json files.
        /// </summary>
        private const string MaxStack = "example.samplemod|Gameplay|MaxStackSize";
        private const string Difficulty = "example.samplemod|Gameplay|Difficulty";
        private const string Greeting = "example.samplemod|General|Greeting";

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random root and its games
        /// never share files with another test's.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "uscm-sync-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every process started is kept here so Dispose stops it even when an assertion fails
        /// midway.
        /// </summary>
        private readonly List<HostProcess> _processes = new List<HostProcess>();
        /// <summary>
        /// Set by Server() and reused by joins and by a server restarted in the same test, which
        /// must listen where the players expect it.
        /// </summary>
        private int _port;
        /// <summary>
        /// Appended to the end marker of each Screen call so that marker's echo is unique in a
        /// process's output.
        /// </summary>
        private static int _mark;

        public void Dispose()
        {
            // Each host is asked to quit and is killed if it does not exit (see
            // HostProcess.Dispose).
            foreach (HostProcess p in _processes) p.Dispose();
        }

        // ---------------- processes ----------------

        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        /// <summary>
        /// The plug-in's own data (server_id.txt, access.json, changes.log, client_backup.json,
        /// server_meta.json) inside the named game's config folder.
        /// </summary>
        private string DataFile(string game, string file) => Path.Combine(_root, game, "BepInEx", "config", "Ultimate_SCM", file);

        /// <summary>
        /// Path of a mod's .cfg in a game folder; the default is the sample mod's main file.
        /// </summary>
        private string CfgFile(string game, string file = "example.samplemod.cfg") => Path.Combine(_root, game, "BepInEx", "config", file);

        /// <summary>A .cfg file laid out before the game starts, as if the owner had set it.</summary>
        private void Cfg(string game, string file, string section, string line)
        {
            // The config folder may not exist yet because the host has not run; the file is
            // overwritten with one section holding one line.
            Directory.CreateDirectory(Path.GetDirectoryName(CfgFile(game, file)));
            File.WriteAllText(CfgFile(game, file), "[" + section + "]\n" + line + "\n");
        }

        private HostProcess Start(string game, params string[] options)
        {
            // The game folder is created first, and the host runs with it as its --dir.
            var p = new HostProcess(Dir(game), options);
            _processes.Add(p);
            return p;
        }

        private HostProcess Server(params string[] options)
        {
            // A fresh port per server, so tests don't collide on a fixed one.
            _port = TestHost.FreePort();
            // Only the id admin1 is an admin, so a player started with that id gets the admin
            // snapshot and panel, and player1 does not.
            File.WriteAllText(Path.Combine(Dir("server"), "adminlist.txt"), "admin1\n");
            // --server with the port and --world W come first, then any extra options such as a
            // plug-in list.
            return Start("server", new[] { "--server", _port.ToString(), "--world", "W" }.Concat(options).ToArray());
        }

        /// <summary>
        /// The game folder is the lowercased name, so Player("Bob", ...) runs in "bob", the folder
        /// that Cfg("bob", ...) seeded.
        /// </summary>
        private HostProcess Player(string name, string id, params string[] options) =>
            Start(name.ToLowerInvariant(), new[] { "--name", name, "--id", id }.Concat(options).ToArray());

        /// <summary>Waits for the server, then joins every player and waits for their snapshots.</summary>
        private void JoinAll(HostProcess server, params HostProcess[] players)
        {
            // Joins are sent only after the server has printed that it is active.
            Await(server, "Server active");
            // All joins go out before any wait, so the players connect side by side rather than
            // one after another.
            foreach (HostProcess p in players) p.Send("join 127.0.0.1:" + _port);
            foreach (HostProcess p in players) Await(p, "Server configs received");
        }

        /// <summary>Waits until the text appears more often than <paramref name="after"/> times; the in-process game runs meanwhile when pumped.</summary>
        private static string Await(HostProcess p, string text, int after = 0, bool pump = false, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // Counts over the whole output, so lines printed before this call count too; after=1
            // waits for a second occurrence, such as a rejoin's second "Server configs received".
            while (Count(p, text) <= after)
            {
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException($"No \"{text}\" in:\n{p.Output}");
                // When pumping, one frame of the in-process engine runs per poll.
                if (pump) TestHost.Frames(1);
                Thread.Sleep(20);
            }
            // Returns the latest matching line, so callers can check how it ends.
            return p.Output.Split('\n').Last(l => l.Contains(text));
        }

        /// <summary>
        /// A line counts once, however often the text occurs in it.
        /// </summary>
        private static int Count(HostProcess p, string text) => p.Output.Split('\n').Count(l => l.Contains(text));

        /// <summary>Runs the commands, then returns the panel's controls as printed by "screen".</summary>
        private static List<string> Screen(HostProcess p, bool pump = false, params string[] commands)
        {
            // The host echoes each command as "> " plus the command; appending the counter makes
            // the marker unique, e.g. counter 12 gives "wait 0.0112", a short wait that no earlier
            // call has sent.
            string end = "wait 0.01" + (++_mark);
            // "screen" and the marker are queued after the caller's commands, so the dump reflects
            // those commands and is printed before the marker's echo.
            p.Send(commands.Concat(new[] { "screen", end }).ToArray());
            // Once the marker is echoed, everything that "screen" printed is already in the
            // output.
            Await(p, "> " + end, 0, pump);
            var lines = p.Output.Split('\n').ToList();
            // stop is this call's marker echo, matched as a whole line; start is the last "screen"
            // echo before it, found by searching backward from stop.
            int stop = lines.LastIndexOf("> " + end), start = lines.LastIndexOf("> screen", stop);
            // Only the lines strictly between the two echoes: the dump itself.
            return lines.GetRange(start + 1, stop - start - 1);
        }

        /// <summary>The number of the first control of an entry's card (or of the mod, for a null id) that starts so.</summary>
        private static string Ctl(List<string> screen, string id, string control)
        {
            // A card begins at the label whose tooltip is the entry id; a null id starts at the
            // top, where the mod's own controls are.
            int at = id == null ? 0 : screen.FindIndex(l => l.Contains(" label ") && l.Contains("tooltip=\"" + id + "\""));
            // A missing card fails with the whole dump in the message.
            Assert.True(at >= 0, id + " is not shown:\n" + string.Join("\n", screen));
            // The search stops at the next card, the next line with an "example." tooltip; with a
            // null id it never stops, so the first matching control on the whole screen is taken.
            // Each line's first word is dropped before it is matched against the control.
            string line = screen.Skip(at + 1).TakeWhile(l => id == null || !l.Contains("tooltip=\"example."))
                                .FirstOrDefault(l => l.Substring(l.IndexOf(' ') + 1).StartsWith(control));
            Assert.True(line != null, "no " + control + " on " + id + ":\n" + string.Join("\n", screen));
            // The number is the first word minus its first character, e.g. a first word of one
            // character followed by 14 gives "14", the form the host's commands take.
            return line.Substring(1, line.IndexOf(' ') - 1);
        }

        private static void Shows(List<string> screen, string text) =>
            Assert.True(screen.Any(l => l.Contains(text)), "No \"" + text + "\" in:\n" + string.Join("\n", screen));

        /// <summary>
        /// F7 opens the panel; the click text stops before the count in the mod's label because the
        /// count differs by role, e.g. "(11)" for an admin and "(2)" for a plain player.
        /// </summary>
        private static List<string> OpenSampleMod(HostProcess p, bool pump = false) =>
            Screen(p, pump, "key F7", "wait 0.3", "click Sample Mod  (", "wait 0.3");

        // ---------------- between processes ----------------

        [Fact]
        public void SyncStartsWithTheWorldAndUnlocksPlayerOnlyEntriesOnce()
        {
            HostProcess server = Server();
            // On a first start the player-only entries are unlocked without an admin, and the
            // summary counts them.
            Await(server, "2 player-only config(s) unlocked automatically: Sample Mod › Marker key, Sample Mod › Marker color");
            Await(server, "Server active: 11 configs under control. Unlocked: 0 mods, 2 configs.");
            // Written on first start and read here to compare with the value after the restart.
            string id = File.ReadAllText(DataFile("server", "server_id.txt"));
            Assert.Equal(32, id.Length);
            string access = File.ReadAllText(DataFile("server", "access.json"));
            // Matches either list with its contents up to the closing bracket; Match takes
            // whichever comes first in the file, while Replace empties both and $1 keeps each key.
            var unlocked = new Regex("\"(unlockedEntries|shownEntries)\": \\[[^\\]]*\\]");
            Assert.Contains("\"example.samplemod|General|MarkerKey\"", unlocked.Match(access).Value);
            Assert.Contains("auto | 2 player-only configs |  -> UNLOCKED", File.ReadAllText(DataFile("server", "changes.log")));

            // The owner locks them again: the next start keeps that, and its identity.
            server.Dispose();
            File.WriteAllText(DataFile("server", "access.json"), unlocked.Replace(access, "\"$1\": []"));
            // Same folder and port as before, so it starts on its earlier files.
            HostProcess again = Start("server", "--server", _port.ToString(), "--world", "W");
            Await(again, "Server active: 11 configs under control. Unlocked: 0 mods, 0 configs.");
            // Even with both lists emptied, a start on existing files does not unlock
            // automatically again.
            Assert.DoesNotContain("unlocked automatically", again.Output);
            Assert.Equal(id, File.ReadAllText(DataFile("server", "server_id.txt")));
        }

        [Fact]
        public void JoiningPlayersGetTheSnapshotForTheirRole()
        {
            // The server's second .cfg of the sample mod sets the rule that the marker message
            // reports.
            Cfg("server", "example.samplemod.rules.cfg", "Rules", "DropOnDeath = false");
            // The player's own value differs from the server's default, so its backup can be
            // checked.
            Cfg("bob", "example.samplemod.cfg", "Gameplay", "MaxStackSize = 77");
            HostProcess server = Server(), alice = Player("Alice", "admin1"), bob = Player("Bob", "player1");
            JoinAll(server, alice, bob);
            // Both roles get the same count; only the admin flag differs.
            Await(server, "Snapshot sent to Alice (admin1) (11 configs, admin=True).");
            Await(server, "Snapshot sent to Bob (player1) (11 configs, admin=False).");
            Assert.Contains("Server configs received: 11 (admin=True, enforced=9", alice.Output);
            Assert.Contains("Server configs received: 11 (admin=False, enforced=9", bob.Output);

            // Enforced: the server's rule is in force; Bob's own stack size is kept aside.
            bob.Send("key ctrl+F8");
            // ctrl+F8 places a marker whose message ends with the death rule in force, here the
            // server's false.
            Assert.EndsWith("items stay on death.", Await(bob, "Marker placed"));
            // While connected, the local value is kept in the backup file under its entry id.
            Assert.Contains("\"" + MaxStack + "\": \"77\"", File.ReadAllText(DataFile("bob", "client_backup.json")));

            // The admin sees every setting of the mod, the player only the two unlocked ones.
            Assert.Contains(OpenSampleMod(alice), l => l.Contains("\"Sample Mod  (11)"));
            // The player's view counts only the two entries unlocked at server start.
            List<string> seen = OpenSampleMod(bob);
            Assert.Contains(seen, l => l.Contains("\"Sample Mod  (2)"));
            Assert.DoesNotContain(seen, l => l.Contains("tooltip=\"" + Difficulty + "\""));
        }

        [Fact]
        public void ServerChangesReachEveryPlayerAtOnceAndAreLogged()
        {
            HostProcess server = Server(), alice = Player("Alice", "admin1"), bob = Player("Bob", "player1");
            JoinAll(server, alice, bob);

            // The .cfg edited on disk while the server runs.
            File.WriteAllText(CfgFile("server", "example.samplemod.rules.cfg"),
                File.ReadAllText(CfgFile("server", "example.samplemod.rules.cfg")).Replace("DropOnDeath = true", "DropOnDeath = false"));
            Await(server, "example.samplemod.rules.cfg changed on disk — reloaded and synced.");
            // Each player waits a second so the reloaded rule arrives before the marker reads it.
            foreach (HostProcess p in new[] { alice, bob })
            {
                p.Send("wait 1", "key ctrl+F8");
                Assert.EndsWith("items stay on death.", Await(p, "Marker placed"));
            }

            // The server's own panel.
            List<string> screen = OpenSampleMod(server);
            // Difficulty's card offers its choices on a toolbar; "pick" selects Hard by the
            // toolbar's control number.
            server.Send("pick " + Ctl(screen, Difficulty, "toolbar") + " Hard");
            // The message reaches both players and the server itself.
            foreach (HostProcess p in new[] { alice, bob, server }) Await(p, "Difficulty is now Hard.");
            string log = File.ReadAllText(DataFile("server", "changes.log"));
            // A disk edit is logged as a file reload; a panel edit is logged under the editor's
            // name and id with old and new value.
            Assert.Contains("| file | example.samplemod.rules.cfg | (reloaded from disk)", log);
            Assert.Contains("| host (host) | " + Difficulty + " | Normal -> Hard", log);
        }

        [Fact]
        public void AdminEditsServerValuesFromAPlayersPanel()
        {
            const string LootRate = "example.syncedmod|World|LootRate";
            // Loads the second mod as well, so its entries join the catalog on server and player
            // alike.
            string[] all = { "--plugins", "UltimateSCM.dll,SampleMod.dll,SyncedMod.dll" };
            // The server's own loot rate, the value that Undo must bring back.
            Cfg("server", "example.syncedmod.cfg", "World", "LootRate = 2");
            HostProcess server = Server(all), alice = Player("Alice", "admin1", all);
            JoinAll(server, alice);
            List<string> screen = OpenSampleMod(alice);
            // Both control numbers are taken from the dump before the typing, and the commands
            // after it use them.
            screen = Screen(alice, false, "type " + Ctl(screen, MaxStack, "textfield") + " 200", "wait 0.2",
                            "click " + Ctl(screen, MaxStack, "button \"Apply\""), "wait 1");
            Shows(screen, "box \"Changes applied: 1.\"");
            // The admin's Apply writes the server's .cfg, not the admin's own, and logs it under
            // the admin's name and id.
            Assert.Contains("MaxStackSize = 200", File.ReadAllText(CfgFile("server")));
            Assert.Contains("| Alice (admin1) | " + MaxStack + " | 50 -> 200", File.ReadAllText(DataFile("server", "changes.log")));

            // Undo gives the server back its own value of a rate another mod syncs, not Alice's local 1.
            screen = Screen(alice, false, "click Synced Mod  (", "wait 0.3");
            // Apply and then Undo in one batch; the log must hold the change and its reversal.
            Screen(alice, false, "type " + Ctl(screen, LootRate, "textfield") + " 3", "wait 0.2",
                   "click " + Ctl(screen, LootRate, "button \"Apply\""), "wait 1", "click Undo", "wait 1");
            Assert.Contains("| Alice (admin1) | " + LootRate + " | 2 -> 3", File.ReadAllText(DataFile("server", "changes.log")));
            Assert.Contains("| Alice (admin1) | " + LootRate + " | 3 -> 2", File.ReadAllText(DataFile("server", "changes.log")));
        }

        [Fact]
        public void AccessPerModAndEntryFollowsOnPlayersPanelsWithTheirNotes()
        {
            HostProcess server = Server(), alice = Player("Alice", "admin1"), bob = Player("Bob", "player1");
            JoinAll(server, alice, bob);
            List<string> admin = OpenSampleMod(alice);
            OpenSampleMod(bob);

            // The whole mod view only, then Difficulty hidden, then a note on it.
            admin = Screen(alice, false, "click " + Ctl(admin, null, "button \"View only\""), "wait 1");
            admin = Screen(alice, false, "click " + Ctl(admin, Difficulty, "button \"Hidden\""), "wait 1");
            admin = Screen(alice, false, "click " + Ctl(admin, Difficulty, "button \"Add note\""), "wait 0.3");
            admin = Screen(alice, false, "type " + Ctl(admin, Difficulty, "textarea") + " Boss week", "wait 0.2",
                           "click " + Ctl(admin, Difficulty, "button \"Save\""), "wait 1");
            // With no commands this only reprints the player's panel, still open from before, now
            // under the new access.
            List<string> seen = Screen(bob);
            Assert.Contains(seen, l => l.Contains("\"Sample Mod  (10)"));
            // Hidden leaves the entry and its note out of the player's panel entirely, and the
            // count drops from 11 to 10.
            Assert.DoesNotContain(seen, l => l.Contains(Difficulty) || l.Contains("Boss week"));
            // Ctl fails unless the card shows this label, so the call itself is the assertion.
            Ctl(seen, MaxStack, "label \"Locked\"");

            // Difficulty shown again: its note comes with it. Max stack size: each player sets it.
            admin = Screen(alice, false, "click " + Ctl(admin, Difficulty, "button \"View only\""), "wait 1");
            // Can edit lets each player keep a value of their own for this entry, shown to them as
            // Unlocked.
            Screen(alice, false, "click " + Ctl(admin, MaxStack, "button \"Can edit\""), "wait 1");
            seen = Screen(bob);
            Assert.Contains(seen, l => l.Contains("\"Sample Mod  (11)"));
            Assert.Contains(seen, l => l.Contains("label \"Note:  Boss week\""));
            Ctl(seen, MaxStack, "label \"Unlocked\"");
            string log = File.ReadAllText(DataFile("server", "changes.log"));
            // Access changes are logged with the mod or entry id and the new level in capitals.
            Assert.Contains("| Alice (admin1) | mod:example.samplemod |  -> VIEW ONLY", log);
            Assert.Contains("| Alice (admin1) | " + Difficulty + " |  -> HIDDEN", log);
            Assert.Contains("| Alice (admin1) | " + MaxStack + " |  -> CAN EDIT", log);
        }

        [Fact]
        public void AdminNotesAreWrittenShownWithAuthorAndRemoved()
        {
            HostProcess server = Server(), alice = Player("Alice", "admin1");
            JoinAll(server, alice);
            List<string> screen = OpenSampleMod(alice);
            screen = Screen(alice, false, "click " + Ctl(screen, Difficulty, "button \"Add note\""), "wait 0.3");
            screen = Screen(alice, false, "type " + Ctl(screen, Difficulty, "textarea") + " Hard for the boss week", "wait 0.2",
                            "click " + Ctl(screen, Difficulty, "button \"Save\""), "wait 1");
            Assert.Contains(screen, l => l.EndsWith("box \"Note saved.\""));
            Ctl(screen, Difficulty, "label \"Note:  Hard for the boss week\"");
            // The line right after the note is its author line; Split drops that line's control
            // number.
            Assert.StartsWith("label \"Written by Alice just now (today ", screen[screen.FindIndex(l => l.Contains("Note:  Hard")) + 1].Split(' ', 2)[1]);
            // Notes are kept on the server in server_meta.json together with their author.
            string meta = File.ReadAllText(DataFile("server", "server_meta.json"));
            Assert.Contains("\"note\": \"Hard for the boss week\"", meta);
            Assert.Contains("\"noteBy\": \"Alice\"", meta);

            screen = Screen(alice, false, "click " + Ctl(screen, Difficulty, "button \"Edit note\""), "wait 0.3");
            // Typing nothing leaves the textarea empty, and saving an empty note removes it.
            screen = Screen(alice, false, "type " + Ctl(screen, Difficulty, "textarea"), "wait 0.2",
                            "click " + Ctl(screen, Difficulty, "button \"Save\""), "wait 1");
            Assert.Contains(screen, l => l.EndsWith("box \"Note removed.\""));
            Assert.DoesNotContain(screen, l => l.Contains("Note:  "));
            Assert.DoesNotContain("boss week", File.ReadAllText(DataFile("server", "server_meta.json")));
            Assert.Contains("| Alice (admin1) | " + Difficulty + " |  -> (note removed)", File.ReadAllText(DataFile("server", "changes.log")));
        }

        [Fact]
        public void LeavingRestoresOwnValuesAndACrashIsRecoveredAtTheNextStart()
        {
            // The server's values differ from the player's so a restore is visible: 120 against
            // 77, and a rule of false against the player's own, under which items drop.
            Cfg("server", "example.samplemod.cfg", "Gameplay", "MaxStackSize = 120");
            Cfg("server", "example.samplemod.rules.cfg", "Rules", "DropOnDeath = false");
            Cfg("bob", "example.samplemod.cfg", "Gameplay", "MaxStackSize = 77");
            HostProcess server = Server(), bob = Player("Bob", "player1");
            JoinAll(server, bob);
            // The wait after logout lets the restore finish before the marker reads the rule.
            bob.Send("logout", "wait 1.5", "key ctrl+F8");
            Await(bob, "config(s) restored to your local value.");
            Assert.EndsWith("items drop on death.", Await(bob, "Marker placed"));
            Assert.Contains("MaxStackSize = 77", File.ReadAllText(CfgFile("bob")));
            // A clean leave deletes the backup.
            Assert.False(File.Exists(DataFile("bob", "client_backup.json")));

            // Killed while connected, after its file took the server's value.
            bob.Send("join 127.0.0.1:" + _port);
            // Waits for the second "Server configs received", the one from this rejoin.
            Await(bob, "Server configs received", 1);
            // Killing skips the leave, so the backup stays behind.
            bob.Kill();
            Assert.True(File.Exists(DataFile("bob", "client_backup.json")));
            // Puts the server's value into the player's file, the state a crash leaves behind.
            File.WriteAllText(CfgFile("bob"), File.ReadAllText(CfgFile("bob")).Replace("MaxStackSize = 77", "MaxStackSize = 120"));
            HostProcess again = Player("Bob", "player1");
            // At the next start the leftover backup is applied to the local files and then
            // deleted.
            Await(again, "The game closed while connected to a server last time: 9 local config(s) recovered.");
            Await(again, "[game] main menu");
            Assert.Contains("MaxStackSize = 77", File.ReadAllText(CfgFile("bob")));
            Assert.False(File.Exists(DataFile("bob", "client_backup.json")));
        }

        [Fact]
        public void ExtremeValuesAskBeforeReachingOtherPlayers()
        {
            HostProcess server = Server(), alice = Player("Alice", "admin1");
            JoinAll(server, alice);
            List<string> screen = OpenSampleMod(alice);
            // apply is reused: the second attempt clicks Apply again with 600 still in the field.
            string type = "type " + Ctl(screen, MaxStack, "textfield") + " 600", apply = "click " + Ctl(screen, MaxStack, "button \"Apply\"");

            screen = Screen(alice, false, type, "wait 0.2", apply, "wait 0.5");
            // 600 against a default of 50 is 12 times it, so the change waits for confirmation.
            Assert.Contains(screen, l => l.Contains("label \"•  Max stack size: 600 is 12 times the default 50\""));
            screen = Screen(alice, false, "click Cancel", "wait 1");
            Assert.Contains(screen, l => l.EndsWith("box \"Change cancelled.\""));
            // Cancel leaves the server's value at the default.
            Assert.Contains("MaxStackSize = 50", File.ReadAllText(CfgFile("server")));

            screen = Screen(alice, false, apply, "wait 0.5", "click Apply anyway", "wait 1");
            // Apply anyway closes the warning and applies the value.
            Assert.DoesNotContain(screen, l => l.Contains("Extreme values"));
            Shows(screen, "box \"Changes applied: 1.\"");
            Assert.Contains("MaxStackSize = 600", File.ReadAllText(CfgFile("server")));
        }

        // ---------------- the rules underneath ----------------

        private static EntryInfo Entry(string id) => ConfigCatalog.TryGet(id, out EntryInfo e) ? e : throw new Xunit.Sdk.XunitException(id);

        /// <summary>
        /// Pairs up a flat list of id and value, e.g. (a, 1, b, 2) gives [a=1, b=2]; an odd
        /// trailing id is dropped.
        /// </summary>
        private static List<KeyValuePair<string, string>> Edits(params string[] idValue) =>
            Enumerable.Range(0, idValue.Length / 2).Select(i => new KeyValuePair<string, string>(idValue[2 * i], idValue[2 * i + 1])).ToList();

        [Fact]
        public void ApplyEditsWritesAllOrNothingAndNamesTheFirstRefusal()
        {
            // The plug-in starts in this process once per run, so its catalog and state are shared
            // with other in-process tests.
            TestHost.StartPlugin();
            EntryInfo max = Entry(MaxStack), difficulty = Entry(Difficulty);
            // Kept to check that refusals changed nothing and to restore the values at the end.
            string max0 = max.CurrentValue, difficulty0 = difficulty.CurrentValue;
            try
            {
                // The valid MaxStack edit comes first, yet the whole batch is refused for the
                // invalid choice, and the result names that entry.
                Assert.Equal((false, "err_invalid_value", "Difficulty"), SyncServer.ApplyEdits(Edits(MaxStack, "300", Difficulty, "Brutal"), "t"));
                // An unknown entry is named by its id.
                Assert.Equal((false, "err_unknown_config", "example.samplemod|Gameplay|Nope"),
                    SyncServer.ApplyEdits(Edits(MaxStack, "300", "example.samplemod|Gameplay|Nope", "1"), "t"));
                // An edit to the plug-in's own settings is refused as locked.
                Assert.Equal("msg_denied_locked",
                    SyncServer.ApplyEdits(Edits(MaxStack, "300", "Cynotix.UltimateSCM|01 - General|UiScale", "2"), "t").errorKey);
                // Order reversed: a valid Difficulty first, then 5000 for MaxStack, beyond its
                // range of 1 to 999.
                Assert.Equal("err_out_of_range", SyncServer.ApplyEdits(Edits(Difficulty, "Hard", MaxStack, "5000"), "t").errorKey);
                // None of the refused batches wrote anything, not even their valid first edits.
                Assert.Equal((max0, difficulty0), (max.CurrentValue, difficulty.CurrentValue));

                // Surrounding spaces are trimmed, so " 300 " is stored as "300".
                Assert.True(SyncServer.ApplyEdits(Edits(MaxStack, " 300 ", Difficulty, "Hard"), "tester", "Tess").ok);
                Assert.Equal(("300", "Hard"), (max.CurrentValue, difficulty.CurrentValue));
                // The log uses the given editor and records the value from before the change.
                Assert.Contains("| tester | " + MaxStack + " | " + max0 + " -> 300", File.ReadAllText(Path.Combine(Plugin.DataDir, "changes.log")));
            }
            finally
            {
                // Values go back and the server stops, because this plug-in instance lives on for
                // the rest of the run.
                ValueCodec.ApplyLocal(max, max0);
                ValueCodec.ApplyLocal(difficulty, difficulty0);
                SyncServer.Stop();
            }
        }

        [Fact]
        public void SensitiveValuesReachOnlyAdminsInSnapshotsAndChanges()
        {
            const string Webhook = "example.syncedmod|World|EventWebhook", Secret = "https://hooks.test/s3cret";
            string[] all = { "--plugins", "UltimateSCM.dll,SampleMod.dll,SyncedMod.dll" };
            HostProcess server = Server(all), alice = Player("Alice", "admin1", all), bob = Player("Bob", "player1", all);
            JoinAll(server, alice, bob);
            // 15 configs for the admin against 14 for the player: the webhook is left out of the
            // player's snapshot.
            Assert.Contains("received: 15 (admin=True", Await(alice, "Server configs received"));
            Assert.Contains("received: 14 (admin=False", Await(bob, "Server configs received"));

            // The admin sets the secret on the server and shows the mod to the players.
            List<string> screen = Screen(alice, false, "key F7", "wait 0.3", "click Synced Mod  (", "wait 0.3");
            screen = Screen(alice, false, "type " + Ctl(screen, Webhook, "textfield") + " " + Secret,
                            "click " + Ctl(screen, Webhook, "button \"Apply\""), "wait 1", "click " + Ctl(screen, null, "button \"View only\""), "wait 1");
            // The admin's panel shows the server's value in the field.
            Shows(screen, "name=uscm_" + Webhook + " value=" + Secret);
            Await(server, "1 config(s) synced with all players.");
            Assert.Contains("EventWebhook = " + Secret, File.ReadAllText(CfgFile("server", "example.syncedmod.cfg")));
            // The log masks both the old and the new value of this entry.
            Assert.Contains("| Alice (admin1) | " + Webhook + " | *** -> ***", File.ReadAllText(DataFile("server", "changes.log")));

            // The player sees the mod, and the webhook only with his own value.
            screen = Screen(bob, false, "key F7", "wait 0.3", "click Synced Mod  (", "wait 0.3");
            // The player's field is empty: the mod is visible, but the server's webhook value
            // never arrives.
            Shows(screen, "textfield \"\" name=uscm_" + Webhook + " value=");
            Assert.DoesNotContain(Secret, bob.Output);
            // The player's local file does not get it either.
            Assert.DoesNotContain(Secret, File.ReadAllText(CfgFile("bob", "example.syncedmod.cfg")));
        }
    }
}
