/*
 * Runs real example-host processes that talk over the loopback address. The World fixture starts
 * one dedicated server from a prepared folder, plus an admin player whose panel is open, and each
 * test starts its own players and sometimes its own server. Hosts are steered by text commands and
 * checked by waiting for lines in their output. Screen dumps the panel's controls, and Number
 * takes a control's index from that dump for a click or a pick. The last tests run this process as
 * the client against the shared server or a FakeServer listener, and step frames through Until
 * until the client reaches the state being checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Cecil;
using UltimateSCM.Core;
using UltimateSCM.Net;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// The server features between real processes on 127.0.0.1: one dedicated server (admin ids
    /// admin1 and admin2; the sample mod shown to players; a greeting, a difficulty and a note set by
    /// its owner) with its admin's panel open, shared by the tests, and players started by each test.
    /// </summary>
    public class ServerFeatureTests : IClassFixture<ServerFeatureTests.World>
    {
        /// <summary>
        /// Plug-in list for hosts that also need the synced mod; Player otherwise loads only the
        /// plug-in and the sample mod.
        /// </summary>
        private const string All = "UltimateSCM.dll,SampleMod.dll,SyncedMod.dll";
        private const string Enabled = "example.samplemod|General|Enabled";
        private readonly World _w;

        public ServerFeatureTests(World w) { _w = w; }

        public sealed class World : IDisposable
        {
            /// <summary>
            /// A fresh root per fixture, with one folder under it for every host.
            /// </summary>
            public readonly string Root = Path.Combine(Path.GetTempPath(), "uscm-sf-" + Guid.NewGuid().ToString("N"));
            public readonly int Port = TestHost.FreePort();
            internal readonly HostProcess Server, Admin;

            public World()
            {
                string s = Dir("server");
                // The server folder holds the admin ids, a .cfg setting the greeting and Hard
                // difficulty, an access file that shows the sample mod to players, and a stored
                // note on Enabled.
                Write(s, "adminlist.txt", "admin1\nadmin2\n");
                Write(s, "BepInEx/config/example.samplemod.cfg", "[General]\nGreeting = Hello from the server\n\n[Gameplay]\nDifficulty = Hard\n");
                Write(s, "BepInEx/config/Ultimate_SCM/access.json", "{\"shownMods\":[\"example.samplemod\"],\"autoProcessed\":[]}");
                Write(s, "BepInEx/config/Ultimate_SCM/server_meta.json",
                    "{\"entries\":{\"" + Enabled + "\":{\"note\":\"Keep it on\",\"noteBy\":\"Alice\",\"noteAt\":1}}}");
                // The admin joins only after the server reports it is active, and the fixture
                // waits for the configs to arrive, so every test starts with the admin's panel
                // loaded.
                Server = new HostProcess(s, "--server", Port.ToString(), "--world", "W", "--plugins", All);
                Server.WaitFor("Server active");
                Admin = Player(Dir("alice"), "admin1", All);
                Admin.Send(Join, "wait 1", "key F7");
                Admin.WaitFor("Server configs received");
            }

            public string Dir(string name) => Path.Combine(Root, name);
            public string Join => "join 127.0.0.1:" + Port;

            /// <summary>Sets key = value in one of the server's .cfg files on disk, as its owner would.</summary>
            public void EditServer(string file, string key, string value)
            {
                string path = Path.Combine(Dir("server"), "BepInEx", "config", file);
                // Every line that starts with the key followed by " = " is replaced whole with the
                // new value, and other lines are left as they were.
                File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^" + key + " = .*$", key + " = " + value));
            }

            /// <summary>
            /// The admin shuts down before the server it is joined to.
            /// </summary>
            public void Dispose() { Admin.Dispose(); Server.Dispose(); }
        }

        private static void Write(string dir, string file, string text)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The player's name is "P" plus the id, and the id is what the server's admin list holds,
        /// so admin1 and admin2 join as admins.
        /// </summary>
        private static HostProcess Player(string dir, string id, string plugins = "UltimateSCM.dll,SampleMod.dll") =>
            new HostProcess(dir, "--name", "P" + id, "--id", id, "--plugins", plugins);

        /// <summary>The panel's controls as the host prints them, from the command on.</summary>
        private static string Screen(HostProcess p)
        {
            // Waits for the command's echo and then for the line printed after the controls, and
            // returns the output from the last echo, so older dumps are left out.
            p.Send("screen");
            p.WaitFor("> screen");
            p.WaitFor("Drag to resize the window.");
            string o = p.Output;
            return o.Substring(o.LastIndexOf("> screen", StringComparison.Ordinal));
        }

        /// <summary>The number of the first control after <paramref name="after"/> whose line has the text.</summary>
        private static string Number(string screen, string after, string text) =>
            Regex.Match(screen, Regex.Escape(after) + "[\\s\\S]*?#(\\d+) [^\\n]*" + Regex.Escape(text)).Groups[1].Value;

        [Fact]
        public void News_CountsTheServersChangesSinceThePanelWasLastClosed()
        {
            using var p = Player(_w.Dir("news"), "p24");
            p.Send(_w.Join);
            p.WaitFor("Server configs received");
            // The server's file changes while the player is connected, and the player reports
            // settings waiting for a game restart.
            _w.EditServer("example.samplemod.cfg", "MaxStackSize", "80");
            p.WaitFor("game restart: 2");
            p.Send("logout", "wait 1", _w.Join);
            // Rejoining before the panel is opened reports the one change made since the last
            // visit.
            Assert.Contains("since your last visit: 1.", p.WaitFor("[hud] Settings the server changed"));
            // Closing the panel marks it all seen: the next join greets with nothing.
            p.Send("key F7", "wait 1", "key F7", "wait 1", "logout", "wait 1", _w.Join);
            p.WaitFor("restored to your local value");
            p.WaitFor("Server configs received");
            p.Send("wait 1", "key F7", "wait 1");
            Screen(p);
            // The output holds only the first join's HUD notice, because closing the panel marked
            // everything as seen.
            Assert.Single(Regex.Matches(p.Output, "\\[hud\\] Settings the server changed"));
        }

        [Fact]
        public void PendingRelog_RelogNowJoinsAgain_AndAdminsListTheServersRestarts()
        {
            using var p = Player(_w.Dir("relog"), "p25", All);
            p.Send(_w.Join);
            p.WaitFor("Server configs received");
            _w.EditServer("example.syncedmod.cfg", "Season", "Winter");
            p.WaitFor("for a relog: 1");
            Thread.Sleep(2500); // the server's values reach the cache 2 s after they change
            // Relog now reconnects, and once the player is back the panel no longer lists anything
            // needing a relog.
            p.Send("key F7", "wait 1", "click Relog now");
            p.WaitFor("Reconnecting to the server");
            p.WaitFor("Server configs received");
            p.Send("wait 1", "key F7", "wait 1");
            Assert.DoesNotContain("Need a relog", Screen(p));

            string s = Screen(_w.Admin);
            // The admin clicks the control numbered one after the first line holding "Apply only
            // after the server restarts", and the list that follows names the synced mod's Season
            // entry.
            _w.Admin.Send("click " + (int.Parse(Number(s, "", "Apply only after the server restarts")) + 1), "wait 1");
            Assert.Contains("•  Synced Mod › Season", Screen(_w.Admin));
        }

        [Fact]
        public void Cache_TheServersValuesComeBeforeTheWorldOnTheNextJoin()
        {
            using var p = Player(_w.Dir("cache"), "p26");
            p.Send(_w.Join);
            // The first join applies the server's Hard. After the cache delay, a rejoin first
            // restores the local Normal and then applies Hard from the cache before the connection
            // is made.
            p.WaitFor("Difficulty is now Hard");
            p.WaitFor("Server configs received");
            Thread.Sleep(2500);
            p.Send("logout", "wait 1", _w.Join);
            p.WaitFor("Difficulty is now Normal");
            p.WaitFor("Difficulty is now Hard");
            p.WaitFor("applied before the world loaded (cache)");
            p.WaitFor("[game] connecting to");
        }

        [Fact]
        public void Differences_ModVersionsAndMissingMods_AndAServerWithoutThePlugin()
        {
            // This player's copy of the sample mod is an older build, and it lacks the synced mod.
            string dir = _w.Dir("diff"), plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // Mono.Cecil renames the sample mod's assembly and sets the BepInPlugin attribute's
            // third constructor argument, the version, to 1.1.0, so this player holds an
            // older-looking copy while the server reports 1.2.0.
            using (var asm = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "SampleMod.dll")))
            {
                asm.Name.Name = asm.MainModule.Name = "SampleModOld";
                CustomAttribute a = asm.MainModule.GetType("SampleMod.SampleModPlugin").CustomAttributes.First(c => c.AttributeType.Name == "BepInPlugin");
                a.ConstructorArguments[2] = new CustomAttributeArgument(a.ConstructorArguments[2].Type, "1.1.0");
                asm.Write(Path.Combine(plugins, "SampleMod-1.1.dll"));
            }
            int port = TestHost.FreePort();
            string join = "join 127.0.0.1:" + port, server = _w.Dir("diffserver");
            Write(server, "BepInEx/config/example.samplemod.cfg", "[Gameplay]\nDifficulty = Hard\n");
            using var p = Player(dir, "p27");
            // A separate server on its own port, so this test does not touch the shared one.
            using (var s = new HostProcess(server, "--server", port.ToString(), "--plugins", All))
            {
                s.WaitFor("Server active");
                p.Send(join);
                p.WaitFor("Mods with a different version from the server: Sample Mod (server 1.2.0, you 1.1.0)");
                p.WaitFor("Difficulty is now Hard");
                p.Send("key F7", "wait 1");
                Assert.Contains("Server mods not installed here: 1", Screen(p));
                Thread.Sleep(2500);
                // Closing the panel and logging out restores the player's local Normal.
                p.Send("key F7", "logout");
                p.WaitFor("Difficulty is now Normal");
            }
            // The same address, now without the plug-in: the cached values go back after three requests.
            using var bare = new HostProcess(server, "--server", port.ToString(), "--plugins", "SampleMod.dll");
            // The same folder and port, but the server loads only the sample mod.
            bare.WaitFor("server listening");
            p.Send(join);
            p.WaitFor("Difficulty is now Hard");
            p.WaitFor("did not answer");
            p.WaitFor("Difficulty is now Normal");
            // The bare server's output must not contain the plug-in's name.
            Assert.DoesNotContain("Ultimate SCM", bare.Output);
        }

        [Fact]
        public void SelfSyncingMods_AreNotForced_AndARevertingModIsLeftAlone()
        {
            int port = TestHost.FreePort();
            string server = _w.Dir("selfserver"), dir = _w.Dir("self"), join = "join 127.0.0.1:" + port;
            // This server sets Level 5 and LootRate 2 for the synced mod.
            Write(server, "BepInEx/config/example.syncedmod.cfg", "[World]\nLevel = 5\nLootRate = 2\n");
            using var s = new HostProcess(server, "--server", port.ToString(), "--plugins", All);
            s.WaitFor("Server active");
            using var p = Player(dir, "p28", All);
            p.Send(join);
            // The admin-only loot rate is not forced; the level is, once, and the mod puts it back.
            p.WaitFor("Level kept at 3 by the mod's own sync (loot x1)");
            p.WaitFor("Synced Mod enforces its own settings");
            // The player records the synced mod as syncing its own settings, in a JSON file in its
            // own config folder.
            Assert.Contains("example.syncedmod", File.ReadAllText(Path.Combine(dir, "BepInEx/config/Ultimate_SCM/self_synced_mods.json")));
            p.Send("logout", "wait 1", join);
            p.WaitFor("restored to your local value");
            p.WaitFor("Server configs received");
            p.Send("wait 1", "key F7", "wait 1");
            Screen(p);
            // On the rejoin the level is not forced again, so "Level kept at" appears only once in
            // the whole output.
            Assert.Single(Regex.Matches(p.Output, "Level kept at"));
        }

        [Fact]
        public void Adopt_WritesTheServersValuesIntoTheLocalFiles()
        {
            string dir = _w.Dir("adopt");
            using var p = Player(dir, "p29");
            p.Send(_w.Join);
            p.WaitFor("Server configs received");
            // Keep server values writes the received values into the local .cfg files; after
            // logout restores local values, the file still holds the server's greeting.
            p.Send("key F7", "wait 1", "click Keep server values", "wait 1");
            Assert.Contains("Server values written to your config files", Screen(p));
            p.Send("logout");
            p.WaitFor("restored to your local value");
            Assert.Contains("Greeting = Hello from the server", File.ReadAllText(Path.Combine(dir, "BepInEx/config/example.samplemod.cfg")));
        }

        [Fact]
        public void HostMode_TheHostsEditsReachPlayers_AndASoloHostHasNoAccessControls()
        {
            int port = TestHost.FreePort();
            using var host = Player(_w.Dir("host"), "h30");
            // When the game is played alone, the sample mod's page shows a Solo label and no
            // player list.
            host.Send("play", "wait 1", "key F7", "wait 1", "click Sample Mod", "wait 1");
            string solo = Screen(host);
            Assert.Contains("label \"Solo\"", solo);
            Assert.DoesNotContain("Players:", solo);
            // The same process then hosts on a free port, and a guest joins it.
            host.Send("key F7", "logout", "wait 1", "host " + port);
            host.WaitFor("server listening");
            using var p = Player(_w.Dir("guest"), "p30");
            p.Send("join 127.0.0.1:" + port);
            p.WaitFor("Server configs received");
            host.Send("key F7", "wait 1");
            string s = Screen(host);
            Assert.Contains("Players:", s);
            // The host picks Easy on the difficulty toolbar, found by its line in the dump, and
            // the guest applies that edit.
            host.Send("pick " + Number(s, "", "toolbar \"Easy | Normal | Hard\"") + " Easy");
            p.WaitFor("Difficulty is now Easy");
        }

        [Fact]
        public void Devcommands_AdminToolsWaitForThemWhenRequired()
        {
            string dir = _w.Dir("dev");
            // A local plug-in setting for admin2 makes the admin tools wait for devcommands, so
            // the panel shows the Player role and a hint until the command is sent.
            Write(dir, "BepInEx/config/Cynotix.UltimateSCM.cfg", "[03 - Server]\nAdminNeedsDevcommands = true\n");
            using var a = Player(dir, "admin2");
            a.Send(_w.Join);
            a.WaitFor("Server configs received");
            a.Send("key F7", "wait 1");
            string s = Screen(a);
            Assert.Contains("label \"Player\"", s);
            Assert.Contains("turn on devcommands to use the admin tools", s);
            a.Send("devcommands", "wait 1");
            Assert.Contains("label \"Admin\"", Screen(a));
        }

        // ---- the rules they rest on, with this process as the player ----

        [Fact]
        public void AccessChange_ClearsANoteThePlayerCanNoLongerSee()
        {
            // Logging out any earlier session first makes the join below a fresh one.
            TestHost.StartPlugin();
            Leave();
            Assert.True(ConfigCatalog.TryGet(Enabled, out EntryInfo e));
            GameHost.Join("127.0.0.1", _w.Port);
            try
            {
                // Waits until the stored note on Enabled has reached this client.
                Until(() => SyncClient.MetaOf(e)?.Note == "Keep it on");
                _w.Admin.Send("click Sample Mod", "wait 1");
                string s = Screen(_w.Admin);
                // The admin clicks the first Hidden button after the Enabled label; once the
                // access change arrives, the client drops that entry's metadata, note included.
                _w.Admin.Send("click " + Number(s, "label \"Enabled\"", "button \"Hidden\""));
                Until(() => SyncClient.MetaOf(e) == null);
            }
            finally { Leave(); }
        }

        [Fact]
        public void MergeMeta_PutsTheServersTimesOnThisClock()
        {
            long now = EntryMetaStore.NowUtc;
            FakeServer(p =>
            {
                // The snapshot fields in read order: protocol 8, which this client accepts, a
                // string, a flag, an empty access policy and two zero counts, then the records
                // section with the server's time and a count of one.
                p.Write(8); p.Write("fake"); p.Write(false);
                new AccessPolicy().Write(p);
                p.Write(0); p.Write(0);
                // The server's clock is 100 s ahead; its change was 60 s ago.
                p.Write(now + 100); p.Write(1);
                // The record has an empty note and note author, a note time of 0, a changer's name
                // and a change time.
                p.Write(Enabled); p.Write(""); p.Write(""); p.Write(0L); p.Write("Alice"); p.Write(now + 40);
            }, () => SyncClient.Mode == SessionMode.ClientSynced, () =>
            {
                ConfigCatalog.TryGet(Enabled, out EntryInfo e);
                EntryMeta m = SyncClient.MetaOf(e);
                // The server's clock is now + 100, so its change at now + 40 happened 60 s earlier
                // and lands at now − 60 here; the range allows 2 s of slack. A note time of 0
                // stays 0.
                Assert.InRange(m.ChangedAt, now - 62, now - 58);
                Assert.Equal(0L, m.NoteAt);
            });
        }

        [Fact]
        public void ProtocolMismatch_LeavesTheValuesLocal()
        {
            // A snapshot holding only protocol 9 leaves the client in ClientNoMod and keeps the
            // mismatching number.
            FakeServer(p => p.Write(9), () => SyncClient.Mode == SessionMode.ClientNoMod,
                () => Assert.Equal(9, SyncClient.ServerProtocolMismatch));
        }

        /// <summary>
        /// A server that only shakes hands the game's way and sends the plug-in's snapshot as written
        /// here; this process joins it, runs until <paramref name="ready"/>, checks, and leaves.
        /// </summary>
        private static void FakeServer(Action<ZPackage> snapshot, Func<bool> ready, Action check)
        {
            TestHost.StartPlugin();
            Leave();
            // Port 0 lets the system choose a free port, which is read back from the endpoint for
            // the join.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                GameHost.Join("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                // Blocks until the client connects, then wraps the socket in the game's RPC layer.
                var rpc = new ZRpc(new ZSocket(listener.AcceptSocket()));
                rpc.Register("PeerInfo", (r, pkg) =>
                {
                    // The handler reads the client's uid and answers with its own peer info. It
                    // then sends the snapshot as a routed call named USCM_Snapshot, addressed to
                    // that uid.
                    long uid = pkg.ReadLong();
                    var info = new ZPackage();
                    info.Write(42L); info.Write(""); info.Write("Fake");
                    r.Invoke("PeerInfo", info);
                    var args = new ZPackage();
                    args.Write(Protocol.Pack(snapshot));
                    var data = new ZPackage();
                    data.Write(uid); data.Write(42L); data.Write("USCM_Snapshot"); data.Write(args);
                    r.Invoke("RoutedRPC", data);
                });
                // rpc.Update is pumped inside the wait, so the fake server's side is handled while
                // the client runs frames.
                Until(() => { rpc.Update(); return ready(); });
                check();
            }
            finally
            {
                // The client logs out before the listener stops, in finally, so a failed check
                // still leaves no session open.
                Leave();
                listener.Stop();
            }
        }

        private static void Until(Func<bool> done)
        {
            // Polls every 10 ms, running one frame per pass, and fails with "timed out" after 20
            // seconds.
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(10))
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                TestHost.Frames(1);
            }
        }

        private static void Leave()
        {
            // Logs out only when a game exists, then runs five frames so the client settles before
            // the next step.
            if (Game.instance != null) GameHost.Logout();
            TestHost.Frames(5);
        }
    }
}
