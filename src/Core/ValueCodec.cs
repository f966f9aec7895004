/*
 * Turns what a user typed into the canonical string stored for a config entry, and checks it
 * before anything is written. TryNormalize trims the input and then picks a path: an entry with a
 * Local ConfigEntry is parsed by TomlTypeConverter into its real setting type and checked against
 * that entry's AcceptableValues, while a synthetic entry is checked by its Kind against Min, Max
 * and Choices. A rejected value returns false with an error key and, for range errors, the text
 * from RangeText. ApplyLocal converts a stored string back into a value and assigns it to the
 * local entry.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UltimateSCM.Util;

namespace UltimateSCM.Core
{
    /// <summary>
    /// Canonical representation of values: ROUND-TRIP-SAFE (.R) and range/list validation BEFORE
    /// writing.
    /// </summary>
    public static class ValueCodec
    {
        /// <summary>Normalizes input for an entry. Returns false with error key if invalid.</summary>
        public static bool TryNormalize(EntryInfo e, string input, out string normalized, out string errorKey, out string errorArg)
        {
            normalized = null; errorKey = null; errorArg = null;
            input = (input ?? "").Trim();

            if (e.Local != null)
                return TryNormalizeLocal(e, input, out normalized, out errorKey, out errorArg);

            // Synthetic entry: validate by kind with the same metadata.
            switch (e.Kind)
            {
                case EditorKind.Bool:
                    // bool.TryParse ignores letter case, and the result is always written back in
                    // lower case, so "TRUE" is stored as "true".
                    if (!bool.TryParse(input, out var b)) { errorKey = "err_invalid_bool"; return false; }
                    normalized = b ? "true" : "false"; return true;
                case EditorKind.Int:
                case EditorKind.Float:
                    if (!TryParseNumber(input, out var d) || double.IsNaN(d) || double.IsInfinity(d)) { errorKey = "err_invalid_number"; return false; }
                    // Values within 1e-9 of a whole number count as integers, so 3.0000000001 is
                    // stored as "3" while 3.5 is rejected.
                    if (e.Kind == EditorKind.Int && Math.Abs(d - Math.Round(d)) > 1e-9) { errorKey = "err_invalid_integer"; return false; }
                    if (!InRange(e, d)) { errorKey = "err_out_of_range"; errorArg = RangeText(e); return false; }
                    normalized = e.Kind == EditorKind.Int
                        ? ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture)
                        : d.ToString("R", CultureInfo.InvariantCulture);
                    return true;
                case EditorKind.Enum:
                case EditorKind.Choice:
                    // Matching ignores letter case but stores the list's own spelling, so "easy"
                    // against the choice "Easy" is saved as "Easy".
                    var match = e.Choices?.FirstOrDefault(c => string.Equals(c, input, StringComparison.OrdinalIgnoreCase));
                    if (match == null) { errorKey = "err_not_in_list"; return false; }
                    normalized = match; return true;
                default:
                    normalized = input; return true; // Text: free
            }
        }

        private static bool TryNormalizeLocal(EntryInfo e, string input, out string normalized, out string errorKey, out string errorArg)
        {
            normalized = null; errorKey = null; errorArg = null;
            var type = e.Local.SettingType;
            object value;
            try
            {
                // Round-trip: for Int/Float from FORMATTED entry (decimal separator "," pt-BR, don't use InvariantCulture
                // directly to parse) normalize to invariant before.
                if (e.Kind == EditorKind.Float || e.Kind == EditorKind.Int)
                {
                    // If the text can't be read as a number it is passed on as it is, and
                    // TomlTypeConverter either reads it or throws into the catch below.
                    if (TryParseNumber(input, out var dbl))
                    {
                        if (double.IsNaN(dbl) || double.IsInfinity(dbl)) { errorKey = "err_invalid_number"; return false; }
                        // Turns a comma decimal into the invariant form, so "0,5" becomes "0.5",
                        // and "3,0" for an integer becomes "3" and passes the dot check below.
                        input = dbl.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
                if (e.Kind == EditorKind.Int && input.Contains("."))
                { errorKey = "err_invalid_integer"; return false; }

                value = TomlTypeConverter.ConvertToValue(input, type);
            }
            catch
            {
                errorKey = (e.Kind == EditorKind.Int || e.Kind == EditorKind.Float) ? "err_invalid_number" : "err_invalid_value";
                return false;
            }

            var acceptable = e.Local.Description?.AcceptableValues;
            if (acceptable != null && !acceptable.IsValid(value))
            {
                // Entries that have bounds get the range message with its text; any other
                // rejection is reported as a value not in the list.
                if (e.Min.HasValue || e.Max.HasValue) { errorKey = "err_out_of_range"; errorArg = RangeText(e); }
                else errorKey = "err_not_in_list";
                return false;
            }

            // Serialized value by explicit type (not .R): keep boxed type integrity
            normalized = TomlTypeConverter.ConvertToString(value, type);
            return true;
        }

        /// <summary>Accepts "0.5" and "0,5".</summary>
        public static bool TryParseNumber(string s, out double d)
        {
            s = (s ?? "").Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return true;
            // The comma fallback is tried only when there is no dot, so "1,5" reads as 1.5, while
            // "1,000.5" fails and is not turned into a different number.
            if (!s.Contains(".") && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return true;
            return false;
        }

        /// <summary>
        /// The 1e-9 margin lets a value with a tiny rounding error pass the bounds, so 2.0000000001
        /// is accepted against a maximum of 2.
        /// </summary>
        public static bool InRange(EntryInfo e, double d) =>
            (!e.Min.HasValue || d >= e.Min.Value - 1e-9) && (!e.Max.HasValue || d <= e.Max.Value + 1e-9);

        /// <summary>
        /// Bounds show at most three decimals, so a third prints as "0.333", and a missing bound
        /// prints as "∞".
        /// </summary>
        public static string RangeText(EntryInfo e) =>
            (e.Min.HasValue ? e.Min.Value.ToString("0.###", CultureInfo.InvariantCulture) : "∞") + " – " +
            (e.Max.HasValue ? e.Max.Value.ToString("0.###", CultureInfo.InvariantCulture) : "∞");

        /// <summary>Writes a serialized value to a REAL local entry.</summary>
        public static bool ApplyLocal(EntryInfo e, string serialized)
        {
            if (e.Local == null) return false;
            try
            {
                // The string is converted to the entry's setting type before it is assigned; any
                // error from converting or assigning is logged and reported as false.
                e.Local.BoxedValue = TomlTypeConverter.ConvertToValue(serialized, e.Local.SettingType);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Failed to apply " + e.Id + " = '" + serialized + "': " + ex.Message);
                return false;
            }
        }
    }
}
