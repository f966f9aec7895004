// Working replacement of BepInEx's ManualLogSource, written for this project's callers.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source that writes each message to the console as "[Level  : Source] text".
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Levels are padded to the longest name, e.g. "[Info   : Sample Mod] text".
            Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        }
    }
}
