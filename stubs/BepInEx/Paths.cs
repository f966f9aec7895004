// Working replacement of BepInEx's Paths, written for this project's callers.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// The folders of the game and of the loader. Until the host calls SetGameRoot, the game root
    /// is the current directory.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths()
        {
            SetGameRoot(Environment.CurrentDirectory);
        }

        /// <summary>
        /// Sets the game folder; the loader's folders follow as dir/BepInEx and dir/BepInEx/config.
        /// </summary>
        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
