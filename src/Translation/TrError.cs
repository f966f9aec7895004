/*
 * Packs a translator error into one string of label, localization key and detail joined by U+001F,
 * so it can be passed around as plain text and localized later. The other methods split on that
 * separator and treat anything without exactly three parts as unstructured text. Esc URL-encodes
 * text for the translators.
 */
using System;
using System.Text;
using UltimateSCM.Localization;
namespace UltimateSCM.Translation
{
    public static class TrError
    {
        /// <summary>
        /// If a detail contains this character, Split yields more than three parts and the string
        /// is treated as unstructured.
        /// </summary>
        private const char Sep = '\u001F';
        public static string Make(string label, string key, string detail = "")
        {
            return label + Sep + key + Sep + (detail ?? "").Trim();
        }
        /// <summary>
        /// "DeepL␟tr_err_quota␟" becomes "DeepL: " plus the localized quota text, and an empty
        /// label leaves just the message.
        /// </summary>
        public static string Describe(string raw)
        {
            if(string.IsNullOrEmpty(raw)) return "";
            var p = raw.Split(Sep);
            if(p.Length != 3) return raw;
            var msg = UiText.T(p[1], p[2]);
            return p[0].Length > 0 ? p[0] + ": " + msg : msg;
        }
        /// <summary>
        /// If escaping throws UriFormatException, valid surrogate pairs are kept and unpaired
        /// surrogates are dropped, then escaping runs again.
        /// </summary>
        public static string Esc(string s)
        {
            try { return Uri.EscapeDataString(s ?? ""); }
            catch(UriFormatException)
            {
                var b = new StringBuilder(s.Length);
                for(int i = 0; i < s.Length; i++)
                {
                    if(char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        b.Append(s[i]).Append(s[i + 1]);
                        i++;
                    }
                    else if(!char.IsSurrogate(s[i]))
                        b.Append(s[i]);
                }
                return Uri.EscapeDataString(b.ToString());
            }
        }
        /// <summary>
        /// Unstructured strings count as transport errors. Structured ones do only for the six
        /// listed keys, so tr_err_same_lang returns false.
        /// </summary>
        public static bool IsTransport(string raw)
        {
            if(string.IsNullOrEmpty(raw)) return false;
            var p = raw.Split(Sep);
            if(p.Length != 3) return true;
            var k = p[1];
            return k == "tr_err_http" || k == "tr_err_status" || k == "tr_err_quota"
                || k == "tr_err_invalid" || k == "tr_err_service_message" || k == "tr_err_empty";
        }
        /// <summary>
        /// Adds a label only when raw starts with the separator, meaning Make was called with an
        /// empty label.
        /// </summary>
        public static string WithLabel(string raw, string label)
        {
            if(string.IsNullOrEmpty(raw) || raw[0] != Sep) return raw;
            return label + raw;
        }
        /// <summary>
        /// Replaces separators with spaces so the parts stay readable in logs.
        /// </summary>
        public static string ForLog(string raw)
        {
            return string.IsNullOrEmpty(raw) ? "" : raw.Replace(Sep, ' ');
        }
    }
}
