using System;
using System.Globalization;

namespace UltimateSCM.Localization
{
    /// <summary>
    /// Time formatting that follows the selected language. Times are passed in as Unix-UTC seconds, so the UTC
    /// moment is unambiguous, and we only convert to the player's local clock when we display it.
    /// </summary>
    public static class TimeText
    {
        /// <summary>
        /// The culture is rebuilt only when UiText.CurrentName changes; otherwise the cached one is
        /// returned.
        /// </summary>
        private static string _cultureFor;
        private static CultureInfo _culture = CultureInfo.InvariantCulture;

        /// <summary>The current moment as Unix seconds (UTC).</summary>
        public static long NowUtc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Formatting culture matching the selected language (so AM/PM, 24h and dates follow the language); invariant fallback.</summary>
        public static CultureInfo Culture
        {
            get
            {
                string name = UiText.CurrentName;
                if (_cultureFor == name) return _culture;
                _cultureFor = name;
                try
                {
                    string iso = GameLanguage.ToIso(name);
                    if (iso == "pt" && name.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0) iso = "pt-BR";
                    // An unrecognised code falls back to invariant. The failure is cached under
                    // this name too, so it is not retried until the language changes.
                    _culture = CultureInfo.GetCultureInfo(iso);
                }
                catch { _culture = CultureInfo.InvariantCulture; }
                return _culture;
            }
        }

        // Convert to the player's local clock before reading the date/time parts.
        private static DateTime Local(long unixUtc) => DateTimeOffset.FromUnixTimeSeconds(unixUtc).ToLocalTime().DateTime;

        /// <summary>"today 18:00", "yesterday 18:00" or "05/10/2026 18:00" (local time, localized).</summary>
        public static string Absolute(long unixUtc)
        {
            // Zero or negative means "no timestamp" and renders as an empty string.
            if (unixUtc <= 0) return "";
            try
            {
                // Both sides are local, so "today" and "yesterday" follow the player's calendar
                // day rather than UTC.
                DateTime local = Local(unixUtc), today = DateTime.Now.Date;
                string hm = local.ToString("t", Culture);
                if (local.Date == today)               return UiText.T("time_today", hm);
                if (local.Date == today.AddDays(-1))   return UiText.T("time_yesterday", hm);
                return local.ToString("d", Culture) + " " + hm;
            }
            catch { return Local(unixUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        }

        public static string Relative(long unixUtc)
        {
            if (unixUtc <= 0) return "";
            // Future times clamp to 0 and read as "now". Integer division truncates: 7,300 s gives
            // 2 hours and 90,000 s gives 1 day.
            long s = Math.Max(0, NowUtc - unixUtc);
            if (s < 60)    return UiText.T("ago_now");
            if (s < 3600)  return UiText.T("ago_minutes", s / 60);
            if (s < 86400) return UiText.T("ago_hours", s / 3600);
            return UiText.T("ago_days", s / 86400);
        }

        /// <summary>
        /// An absent timestamp gives an empty string, not "()".
        /// </summary>
        public static string Both(long unixUtc)
            => unixUtc > 0 ? Relative(unixUtc) + " (" + Absolute(unixUtc) + ")" : "";

        /// <summary>Localized wall-clock time of the day (for example "3:42:07 PM" / "15:42:07"), following the selected language.</summary>
        public static string Clock(DateTime localTime)
        {
            try { return localTime.ToString("T", Culture); }
            catch { return localTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture); }
        }
    }
}
