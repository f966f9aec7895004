// The host's part: lays out a game folder, loads the plug-ins through the BepInEx replacement,
// runs frames and reads one command a line from standard input (shared commands in README.md).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Reads options, lays out the plug-in folder, loads the plug-ins, starts a dedicated
        /// server or the main menu, then runs frames until input ends or quit is typed; returns 0,
        /// or 2 for an unknown option.
        /// </summary>
        private static int Main(string[] args)
        {
            string dir = "game";
            int serverPort = 0;
            string laidOut = "UltimateSCM.dll,SampleMod.dll";
            // Options come in name-value pairs; a last option with nothing after it is skipped
            // without an error, because the loop needs i + 1 to be a valid index. A port that is
            // not a whole number makes int.Parse throw, and Main does not catch it.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--dir": dir = value; break;
                    case "--server": serverPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--name": GameHost.PlayerName = value; break;
                    case "--id": GameHost.PlatformId = value; break;
                    case "--world": GameHost.WorldName = value; break;
                    case "--language": GameHost.Language = value; break;
                    case "--plugins": laidOut = value; break;
                    default: System.Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            // The game folder: the plug-ins of --plugins are copied next to each other, as BepInEx
            // finds them; the host's other plug-ins are taken out of it.
            dir = Path.GetFullPath(dir);
            string plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // Names are matched exactly after splitting on commas, so "UltimateSCM.dll,
            // SampleMod.dll" lays out only UltimateSCM.dll, because the second name starts with a
            // space. Copies overwrite, and File.Delete does not throw for a file that is absent,
            // so the host can reuse the same folder.
            foreach (string dll in new[] { "UltimateSCM.dll", "SampleMod.dll", "SyncedMod.dll" })
                if (Array.IndexOf(laidOut.Split(','), dll) >= 0)
                    File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll), true);
                else File.Delete(Path.Combine(plugins, dll));
            GameHost.GameDir = dir;
            // The root is set before the plug-ins load, because plug-ins build paths from
            // Paths.ConfigPath, as SampleMod does in Awake.
            Paths.SetGameRoot(dir);
            Chainloader.LoadPlugins(plugins);

            if (serverPort > 0) GameHost.StartDedicated(serverPort);
            else GameHost.MainMenu();

            // Standard input is read on its own thread, so frames keep running while nobody types.
            var lines = new BlockingCollection<string>();
            // The reader marks the collection complete when ReadLine returns null at the end of
            // input, which is what lets the main loop end without quit. As a background thread, it
            // does not keep the process alive while blocked in ReadLine.
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            DateTime busyUntil = DateTime.MinValue;
            int settle = 0;
            while (true)
            {
                if (DateTime.UtcNow >= busyUntil && settle <= 0 && lines.TryTake(out string line))
                {
                    // "#" starts a comment, where it stands first or before a space ("#12" names a control).
                    line = line.Trim();
                    // Traced: "click #12" has no "# " and stays whole; "click 3 # note" is cut at
                    // index 8 to "click 3"; a line starting with "#", such as "#12" alone, gives
                    // hash 0 and becomes empty.
                    int hash = line.StartsWith("#") ? 0 : line.IndexOf("# ", StringComparison.Ordinal);
                    if (hash >= 0) line = line.Substring(0, hash).Trim();
                    if (line.Length > 0)
                    {
                        System.Console.WriteLine("> " + line);
                        try
                        {
                            // A failing command only prints its message; the loop goes on, and
                            // settle is set below either way.
                            if (!Run(line, ref busyUntil)) break;
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine("error: " + e.Message);
                        }
                        // With settle at 2, the decrement below runs twice before the next line
                        // can be taken, so each command is followed by at least two frames.
                        settle = 2;
                    }
                }
                else if (lines.IsCompleted && DateTime.UtcNow >= busyUntil && settle <= 0)
                {
                    break;
                }
                EngineHost.RunFrame();
                settle--;
                Thread.Sleep(15);
            }
            EngineHost.Quit();
            return 0;
        }

        /// <summary>Runs one command; false ends the host.</summary>
        private static bool Run(string line, ref DateTime busyUntil)
        {
            // The line is trimmed and non-empty here, so parts[0] always exists; the second part
            // is trimmed again so extra spaces before an argument stay out of rest.
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit":
                    return false;
                case "wait":
                    // The number is read in invariant form: "wait 0.5" holds off new commands for
                    // half a second while frames keep running.
                    busyUntil = DateTime.UtcNow.AddSeconds(double.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "key":
                    PressKey(rest);
                    break;
                case "screen":
                    foreach (var c in EngineHost.Controls)
                        System.Console.WriteLine($"#{c.Index} {c.Kind} \"{c.Text}\"" +
                                          (string.IsNullOrEmpty(c.Name) ? "" : " name=" + c.Name) +
                                          (c.Value == null ? "" : " value=" + c.Value) +
                                          (string.IsNullOrEmpty(c.Tooltip) ? "" : " tooltip=\"" + c.Tooltip + "\""));
                    break;
                case "click":
                    EngineHost.Click(Control(rest));
                    break;
                case "type":
                case "pick":
                case "slide":
                {
                    // The control is a number or a text without spaces; the rest is the value.
                    string[] cv = rest.Split(' ', 2);
                    var c = Control(cv[0]);
                    string value = cv.Length > 1 ? cv[1] : "";
                    if (parts[0] == "type") EngineHost.Type(c, value);
                    else if (parts[0] == "pick") EngineHost.Pick(c, value);
                    else EngineHost.Slide(c, float.Parse(value, CultureInfo.InvariantCulture));
                    break;
                }
                case "drag":
                {
                    // Fewer than four numbers throws IndexOutOfRangeException, which the main loop
                    // prints; numbers past the fourth are ignored.
                    var p = Array.ConvertAll(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                                             s => float.Parse(s, CultureInfo.InvariantCulture));
                    EngineHost.Drag(p[0], p[1], p[2], p[3]);
                    break;
                }
                case "clipboard":
                    System.Console.WriteLine(GUIUtility.systemCopyBuffer);
                    break;
                case "join":
                {
                    // The argument is host:port; without a colon, hp has one element and reading
                    // the port throws.
                    string[] hp = rest.Split(':');
                    GameHost.Join(hp[0], int.Parse(hp[1], CultureInfo.InvariantCulture));
                    break;
                }
                case "host":
                    GameHost.Host(int.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "play":
                    GameHost.Play();
                    break;
                case "logout":
                    GameHost.Logout();
                    break;
                case "menu":
                    foreach (string name in GameHost.OpenMenu()) System.Console.WriteLine("menu button: " + name);
                    break;
                case "menu-click":
                    if (!GameHost.ClickMenu(rest)) System.Console.WriteLine("no menu button " + rest);
                    break;
                case "devcommands":
                    System.Console.WriteLine("devcommands " + (GameHost.ToggleDevcommands() ? "on" : "off"));
                    break;
                default:
                    System.Console.WriteLine("unknown command " + parts[0]);
                    break;
            }
            return true;
        }

        private static RecordedControl Control(string numberOrText)
        {
            // An unknown control becomes an ArgumentException, printed by the main loop as "error:
            // no control X".
            return EngineHost.Find(numberOrText) ?? throw new ArgumentException("no control " + numberOrText);
        }

        /// <summary>"K", "ctrl+K", "shift+alt+K": the key by its KeyCode name, with held modifiers.</summary>
        private static void PressKey(string spec)
        {
            bool ctrl = false, shift = false, alt = false;
            string[] keys = spec.Split('+');
            // Every part but the last is a modifier, and unknown modifier words are ignored.
            // Traced: "shift+alt+K" sets shift and alt and presses K. The key name ignores case; a
            // spec ending in "+" leaves an empty name, which Enum.Parse rejects.
            for (int i = 0; i < keys.Length - 1; i++)
            {
                string m = keys[i].ToLowerInvariant();
                ctrl |= m == "ctrl" || m == "control";
                shift |= m == "shift";
                alt |= m == "alt";
            }
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), keys[keys.Length - 1], true);
            EngineHost.PressKey(key, ctrl, shift, alt);
        }
    }
}
