// Stand-in for the Unity engine's static services: Debug, Application, Time, Screen, Cursor.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>Log messages go to the console.</summary>
    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Application
    {
        /// <summary>Prints the address instead of opening a browser.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[open-url] " + url);

        /// <summary>Ends the application: OnApplicationQuit and OnDestroy on every behaviour, then the process exits.</summary>
        public static void Quit()
        {
            EngineHost.Quit();
            Environment.Exit(0);
        }
    }

    /// <summary>Frame time from the real clock; scaled time equals real time here.</summary>
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        internal static double Now => Clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>Only remembers what was set.</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
