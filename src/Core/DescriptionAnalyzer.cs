using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UltimateSCM.Core
{
    /// <summary>
    /// Descriptions that mods write by hand. Some wrote for themselves in their own language - "reinício
    /// necessário", "valor entre 0.1 e 2 (padrão 1)" - and the panel has to understand that, or the whole
    /// guide comes out wrong.
    /// </summary>
    public static class DescriptionAnalyzer
    {
        /// <summary>
        /// Only the description text is matched here; the key and section never set the restart or
        /// warning hint.
        /// </summary>
        private static readonly Regex Restart = new Regex(
            @"\b(restart|relog|re-log|reload(ing)? the (game|world)|requires? (a )?(game )?restart|reiniciar|reinício|reinicio)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Warning = new Regex(
            @"\b(warning|caution|careful|may break|can break|dangerous|experimental|not recommended|use at your own risk|atenção|cuidado)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Wider than SafePlayerOnlyName (position, offset, scale, display) because it only sets a
        /// hint. It decides nothing about what a server roster may show.
        /// </summary>
        private static readonly Regex ClientName = new Regex(
            @"(hotkey|keybind|key ?bind|shortcut|\bui\b|hud|position|offset|scale|volume|sound|audio|colou?r|font|tooltip|notification|display|\bclient\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // The player's OWN choices - the only thing a player-only rule may show from a server's roster.
        // Nothing gameplay is in this list.
        private static readonly Regex SafePlayerOnlyName = new Regex(
            @"(hotkey|keybind|key ?bind|shortcut|volume|sound|audio|colou?r|font|tooltip|notification|\bui\b|\bhud\b|ui ?position|ui ?offset|window ?position)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A key naming any of these changes how the game plays, whatever else it names.
        private static readonly Regex GameplayWord = new Regex(
            @"(range|radius|distance|damage|speed|chance|rate|amount|multiplier|mult|cost|health|stamina|weight|time|duration|cooldown|drop|spawn|level|limit|max|min)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The keyboard-type test runs first, so a shortcut whose key contains a gameplay word
        /// still counts as the player's own.
        /// </summary>
        public static bool IsSafePlayerOnly(EntryInfo e)
        {
            if (e.TypeName == "KeyboardShortcut" || e.TypeName == "KeyCode") return true; // always local
            var key = e.Key ?? "";
            // A gameplay word settles it either way. `Keyboard > max speed` uses "Key"; `hud flicker
            // speed` uses "hud".
            if (GameplayWord.IsMatch(key)) return false;
            // Reached only when no gameplay word matched, so "sound volume" passes, while "hud
            // speed" was already refused.
            if (SafePlayerOnlyName.IsMatch(key)) return true;
            // The section is consulted only for a toggle or a picker; a text/number box is judged by its
            // key alone.
            var toggleOrPicker = e.Kind == EditorKind.Bool || e.TypeName == "Color" ||
                          e.Kind == EditorKind.Enum || e.Kind == EditorKind.Choice;
            // A bool in a section called "HUD" counts as the player's own; a number box in that
            // same section does not.
            return toggleOrPicker && SafePlayerOnlyName.IsMatch(e.Section ?? "");
        }
        /// <summary>
        /// Overwrites all three hint flags on every call. A null description, key or section counts
        /// as empty text.
        /// </summary>
        public static void Analyze(EntryInfo e)
        {
            var t = e.Description ?? "";
            e.HintRequiresRestart = Restart.IsMatch(t);
            e.HintWarning = Warning.IsMatch(t);
            e.HintClientSide = e.TypeName == "KeyboardShortcut" || e.TypeName == "KeyCode"
                || ClientName.IsMatch(e.Key ?? "") || ClientName.IsMatch(e.Section ?? "");
        }

        /// <summary>
        /// Readers see words, not identifiers: "max_length", "phantomPos", "FoodUsage". Snake case, the dash
        /// and the dot are plain separators; a camelCase break keeps its letters too; words after the first
        /// are lower-cased, but ALL-CAPS words stay - "FAQ" reads "FAQ", not "Faq".
        /// </summary>
        public static string Prettify(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            var cur = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '_' || c == '-' || c == '.')
                {
                    // A run of separators, or one at the start, adds at most one space: "a__b"
                    // becomes "a b".
                    if (cur.Length > 0 && cur[cur.Length - 1] != ' ') cur.Append(' ');
                    continue;
                }
                // Breaks before an upper-case letter that follows a lower-case one ("phantomPos"
                // to "phantom Pos"), or that ends an acronym before a lower-case letter
                // ("XMLParser" to "XML Parser").
                bool breakHere = i > 0 && char.IsUpper(c) &&
                    (char.IsLower(key[i - 1]) || (i + 1 < key.Length && char.IsLower(key[i + 1]) && char.IsUpper(key[i - 1])));
                if (breakHere && cur.Length > 0 && cur[cur.Length - 1] != ' ') cur.Append(' ');
                cur.Append(c);
            }
            var text = cur.ToString().Trim();
            // A key made only of separators, such as "__", comes back unchanged rather than empty.
            if (text.Length == 0) return key;
            var parts = text.Split(' ');
            for (int i = 1; i < parts.Length; i++)
            {
                var w = parts[i];
                // One-letter words and words with no lower-case letter ("FAQ", "2") keep their
                // case. The first word is never lowered, only its first letter raised.
                if (w.Length > 1 && !IsAllUpper(w)) parts[i] = w.ToLower(CultureInfo.InvariantCulture);
            }
            text = string.Join(" ", parts);
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static bool IsAllUpper(string w)
        {
            foreach (var c in w) if (char.IsLetter(c) && !char.IsUpper(c)) return false;
            return true;
        }

        /// <summary>
        /// "10" after "9", not before "2". Used on the sort that breaks an ordinal tie, so identical orders
        /// listing one-by-one becomes 1, 2, … 9, 10 instead of 1, 10, 2, 3 …
        /// </summary>
        public static int NaturalCompare(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    long.TryParse(a.Substring(si, i - si), out long na);
                    long.TryParse(b.Substring(sj, j - sj), out long nb);
                    // Digit runs compare by value, so "07" and "7" tie and the scan continues
                    // after both.
                    if (na != nb) return na.CompareTo(nb);
                    continue;
                }
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
            // When one string is a prefix of the other, the shorter sorts first: "Item" before
            // "Item2".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
