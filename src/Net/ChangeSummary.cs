/*
 * Builds a Markdown summary of config entries that differ from their defaults, writes the full
 * list to a text file and returns a copy cut to fit one Discord message. Build filters the catalog
 * through Include, whose rules depend on the current session mode. It then drops sensitive and
 * hidden entries, sorts the rest and groups them under mod headings. Hidden entries are only
 * counted in Result, and the short text ends with a note pointing to the file whenever bullets had
 * to be cut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UltimateSCM.Core;
using UltimateSCM.Localization;

namespace UltimateSCM.Net
{
    public static class ChangeSummary
    {
        /// <summary>
        /// Character budget for the short text. Build also keeps 120 characters free on every line
        /// check so the trailing "more" note still fits.
        /// </summary>
        private const int DiscordLimit = 1900;

        /// <summary>
        /// Count is the number of entries listed in the file, Truncated is set when some of them
        /// are missing from Text, FullPath stays null if the file write failed, and HiddenSkipped
        /// counts hidden non-default entries left out of both.
        /// </summary>
        public sealed class Result
        {
            public string Text;
            public int Count;
            public bool Truncated;
            public string FullPath;
            public int HiddenSkipped;
        }
        public static Result Build()
        {
            // Host and ClientSynced sessions use the server title, and every other mode uses the
            // local one.
            var server = SyncClient.Mode == SessionMode.ClientSynced
                || SyncClient.Mode == SessionMode.Host;
            // Sensitivity is not checked here, so a hidden entry is counted even if it is also
            // sensitive. Sensitive entries that are not hidden are dropped below without being
            // counted anywhere.
            var hiddenSkipped = ConfigCatalog.All.Count(e =>
                Include(e, server) && !e.IsDefault && SyncClient.IsHidden(e));
            var shown = ConfigCatalog.All
                .Where(e => Include(e, server) && !e.IsDefault
                    && !SyncServer.IsSensitive(e) && !SyncClient.IsHidden(e))
                .OrderBy(e => e.ModName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Section, Comparer<string>.Create(DescriptionAnalyzer.NaturalCompare))
                .ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The <t:seconds:f> tag is Discord timestamp markup, which each reader sees as a full
            // date in their own time zone.
            string title = "**" + UiText.T(server ? "summary_title_server" : "summary_title_local") + "** (<t:"
                + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ":f>)";

            var full = new StringBuilder(title).Append('\n');
            var lines = new List<string>();
            string curMod = null;
            foreach(var e in shown)
            {
                // A heading is added whenever the mod name changes, which groups entries because
                // the list is sorted by mod first.
                if(e.ModName != curMod)
                {
                    // The leading newline puts a blank line before each group, and the double
                    // underscores underline the mod name.
                    lines.Add("\n__" + Md(e.ModName) + "__");
                    curMod = e.ModName;
                }
                // Shows the default value, then the current one, each shortened and escaped.
                lines.Add("• " + Md(e.DisplayName) + ": " + Md(Short(e.DefaultValue))
                    + " → " + Md(Short(e.CurrentValue)));
            }
            foreach(var l in lines) full.Append(l).Append('\n');

            var result = new Result { Count = shown.Count, HiddenSkipped = hiddenSkipped };
            // Any I/O failure only clears FullPath, so a summary is still returned without the
            // file.
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                result.FullPath = Path.Combine(Plugin.DataDir, "changes_summary.txt");
                File.WriteAllText(result.FullPath, full.ToString());
            } catch { result.FullPath = null; }

            var sb = new StringBuilder(title).Append('\n');
            int shownCount = 0;
            for(int i = 0; i < lines.Count; i++)
            {
                // Stops at the first line that would not fit, so the short text is always a prefix
                // of the full list. For example, at 1750 characters a 40-character line gives 1750
                // + 40 + 120 = 1910 > 1900, and that line and all later ones are left out.
                if(sb.Length + lines[i].Length + 120 > DiscordLimit) break;
                sb.Append(lines[i]).Append('\n');
                // Only bullet lines count as entries, and mod headings are skipped.
                if(lines[i].StartsWith("• ", StringComparison.Ordinal)) shownCount++;
            }
            if(shownCount < shown.Count)
            {
                result.Truncated = true;
                // Reports how many entries were cut and names the file that holds them.
                sb.Append('\n').Append(UiText.T("summary_more", shown.Count - shownCount, "changes_summary.txt"));
            }
            // Removes the newline left after the last line.
            result.Text = sb.ToString().TrimEnd();
            return result;
        }
        /// <summary>
        /// Own-config and non-browsable entries are always excluded. In Host mode an entry needs a
        /// local copy, a mod that is not excluded, and a server lock or an external sync. In
        /// ClientSynced mode a local entry needs to be server-imposed, and an entry with no local
        /// copy is shown only to admins. In every other mode any entry with a local copy is
        /// included.
        /// </summary>
        private static bool Include(EntryInfo e, bool server)
        {
            if(e.IsOwnConfig || !e.Browsable) return false;
            switch(SyncClient.Mode)
            {
                case SessionMode.Host:
                    return e.Local != null && !Plugin.IsExcluded(e.ModGuid)
                        && (SyncClient.IsLockedOnServer(e) || SyncClient.ExternalSyncOf(e) != null);
                case SessionMode.ClientSynced:
                    return e.Local != null ? SyncClient.IsServerImposed(e) : SyncClient.IsAdmin;
                default:
                    return e.Local != null;
            }
        }
        /// <summary>
        /// Puts a backslash before the Markdown characters _ * ~ ` | &gt; and treats null as empty.
        /// For example, "max_hp" becomes "max\_hp".
        /// </summary>
        private static string Md(string s)
        {
            var b = new StringBuilder();
            string v = s ?? "";
            for(int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if(c == '_' || c == '*' || c == '~' || c == '`' || c == '|' || c == '>') b.Append('\\');
                b.Append(c);
            }
            return b.ToString();
        }
        /// <summary>
        /// Turns newlines into spaces and trims the value, so empty or null values show a localized
        /// placeholder. Values over 40 characters keep 39 plus an ellipsis: a 50-character value
        /// becomes 40 characters.
        /// </summary>
        private static string Short(string s)
        {
            s = (s ?? "").Replace("\n", " ").Trim();
            if(s.Length == 0) return UiText.T("summary_empty");
            return s.Length <= 40 ? s : s.Substring(0, 39) + "…";
        }
    }
}
