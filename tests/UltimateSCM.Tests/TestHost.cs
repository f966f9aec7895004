/*
 * Runs the plug-in in two ways. It can run in this process, loaded once per run with the main menu
 * up and driven frame by frame through the engine host. It can also run as a separate example host
 * process fed console commands and read back through its output. FreePort picks a loopback port
 * for a server process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// The plug-in as the host starts it: once per test run, in this process, through the chainloader
    /// beside the sample mod, with the main menu up.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Null until the first start; afterwards the plug-in stays loaded and every caller shares
        /// this root.
        /// </summary>
        private static string _root;

        public static string StartPlugin()
        {
            if (_root != null) return _root;
            _root = Path.Combine(Path.GetTempPath(), "uscm-tests-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(_root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The plug-in and the sample mod are copied from the test output folder into the new
            // plugins folder.
            foreach (string dll in new[] { "UltimateSCM.dll", "SampleMod.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
            // The host and BepInEx are both pointed at the new root before loading, so the plug-in
            // reads and writes its files there.
            GameHost.GameDir = _root;
            Paths.SetGameRoot(_root);
            Chainloader.LoadPlugins(plugins);
            GameHost.MainMenu();
            // Runs 30 frames after the main menu, so work the plug-in does over frames is done
            // before tests look.
            Frames(30);
            return _root;
        }

        public static void Frames(int count)
        {
            // Each iteration is one engine frame; callers choose how many an answer needs.
            for (int i = 0; i < count; i++) EngineHost.RunFrame();
        }

        /// <summary>Presses a key, then runs the frames that the panel answers in.</summary>
        public static void Key(KeyCode key, bool control = false)
        {
            EngineHost.PressKey(key, control);
            Frames(3);
        }

        /// <summary>
        /// Returns the control that the engine host finds for the text, or fails naming the text.
        /// </summary>
        public static RecordedControl Need(string text) => EngineHost.Find(text) ?? throw new Xunit.Sdk.XunitException("No control " + text);

        public static void Click(string text) => Click(Need(text));

        public static void Click(RecordedControl c)
        {
            EngineHost.Click(c);
            Frames(3);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener stops at once so a server
            // process can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The example host as a process of its own: commands go to its input, its output is kept.</summary>
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the next line WaitFor looks at, so consecutive calls find successive matches.
        /// </summary>
        private int _read;

        public HostProcess(string dir, params string[] options)
        {
            // Runs the example host on dotnet with all three streams redirected, so commands can
            // be written in and output read back.
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            info.ArgumentList.Add("--dir");
            info.ArgumentList.Add(dir);
            foreach (string o in options) info.ArgumentList.Add(o);
            _process = Process.Start(info);
            // Both streams land in one list in arrival order; the handlers run on other threads,
            // hence the lock, and a null line marks the end of a stream.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Joins the lines received so far into a string that later lines don't change.
        /// </summary>
        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(params string[] commands)
        {
            foreach (string c in commands) _process.StandardInput.WriteLine(c);
            // Flushed so the host gets the commands at once rather than when the buffer fills.
            _process.StandardInput.Flush();
        }

        /// <summary>The first line after the last one found that contains the text; fails with the whole output.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (_lines)
                {
                    // Only lines after the last match are searched; on a hit the cursor moves past
                    // it.
                    for (int i = _read; i < _lines.Count; i++)
                    {
                        if (!_lines[i].Contains(text)) continue;
                        _read = i + 1;
                        return _lines[i];
                    }
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException($"No line with \"{text}\" in:\n{Output}");
        }

        /// <summary>Ends the process as a crash would, without its last saves.</summary>
        public void Kill() => _process.Kill(true);

        public void Dispose()
        {
            // Any failure while stopping is swallowed, so the Process is still disposed.
            try
            {
                // A running host is asked to quit so it can end normally, and is killed with its
                // children if it has not exited within 15 seconds.
                if (!_process.HasExited)
                {
                    Send("quit");
                    if (!_process.WaitForExit(15000)) _process.Kill(true);
                }
            }
            catch (Exception) { }
            _process.Dispose();
        }
    }
}
