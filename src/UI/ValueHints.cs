using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UltimateSCM.Core;

namespace UltimateSCM.UI
{
    /// <summary>
    /// A short reading of a number beside its field: a time in seconds or minutes as "2 min 30 s",
    /// a multiplier as "+50%", a chance from 0 to 1 as "25%". Null when there is nothing to add.
    /// </summary>
    public static class ValueHints
    {
        private static readonly Regex Seconds = new Regex(@"\b(seconds?|secs?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Minutes = new Regex(@"\b(minutes?|mins?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Multiplier = new Regex(@"\b(multiplier|mult|factor|scale)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Chance = new Regex(@"\b(chance|probability)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string Describe(EntryInfo e, string value)
        {
            if (e == null || (e.Kind != EditorKind.Int && e.Kind != EditorKind.Float)) return null;
            if (!ValueCodec.TryParseNumber(value, out double v) || double.IsNaN(v) || double.IsInfinity(v)) return null;
            // The key speaks first; the description only when the key says nothing.
            string key = DescriptionAnalyzer.Prettify(e.Key ?? "") ?? "";
            foreach (string text in new[] { key, e.Description ?? "" })
            {
                if (Seconds.IsMatch(text)) return v >= 60 ? Duration(v) : null;
                if (Minutes.IsMatch(text)) return v >= 60 ? Duration(v * 60) : null;
                if (Chance.IsMatch(text) && e.Max.HasValue && e.Max.Value <= 1) return Percent(v * 100);
                if (Multiplier.IsMatch(text))
                    return v == 1 ? "×1" : (v > 1 ? "+" : "−") + Percent(Math.Abs(v - 1) * 100);
            }
            return null;
        }

        private static string Percent(double p) => p.ToString("0.#", CultureInfo.InvariantCulture) + "%";

        /// <summary>Example: 3725 s gives "1 h 2 min", 150 s gives "2 min 30 s".</summary>
        private static string Duration(double seconds)
        {
            long s = (long)Math.Round(seconds);
            long h = s / 3600, m = s % 3600 / 60, r = s % 60;
            if (h > 0) return h + " h" + (m > 0 ? " " + m + " min" : "");
            return m + " min" + (r > 0 ? " " + r + " s" : "");
        }
    }
}
