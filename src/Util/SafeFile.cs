using System;
using System.Globalization;
using System.IO;

namespace UltimateSCM.Util
{
    /// <summary>
    /// File writes that never leave half a file behind, and a way to set a broken file aside.
    /// </summary>
    public static class SafeFile
    {
        /// <summary>
        /// Writes the text to a temporary file beside the target, then moves it over the target in
        /// one step. A crash during the write leaves the old file as it was.
        /// </summary>
        public static void WriteAllText(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text ?? "");
            File.Move(tmp, path, true);
        }

        /// <summary>
        /// Renames an unreadable file to "name.bad-yyyyMMdd-HHmmss", so it is kept for a look and
        /// the next save starts a fresh one. Failures are ignored: the caller is already recovering.
        /// </summary>
        public static void Quarantine(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                string target = path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                // Two failures in the same second keep both copies.
                for (int i = 2; File.Exists(target); i++)
                    target = path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + i;
                File.Move(path, target);
                Plugin.Log.LogWarning("[Ultimate SCM] Set aside unreadable " + Path.GetFileName(path) + " as " + Path.GetFileName(target) + ".");
            }
            catch { }
        }
    }
}
