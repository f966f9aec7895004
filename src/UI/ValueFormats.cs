using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UltimateSCM.Core;
using UnityEngine;

namespace UltimateSCM.UI
{
    /// <summary>
    /// Text forms of keys, shortcuts, colours and vectors for the panel's editors. They are the
    /// forms TomlTypeConverter writes: "F1 + LeftControl", "RRGGBBAA" and {"x":1,"y":2.5,"z":0}.
    /// </summary>
    public static class ValueFormats
    {
        private const string Axes = "xyzw";

        public static bool IsColor(EntryInfo e) => e.TypeName == "Color";

        public static bool IsKeyType(EntryInfo e) => e.TypeName == "KeyCode" || e.TypeName == "KeyboardShortcut";

        /// <summary>2, 3 or 4 for Vector2/3/4; 0 for any other type.</summary>
        public static int VectorDims(string typeName)
        {
            switch (typeName)
            {
                case "Vector2": return 2;
                case "Vector3": return 3;
                case "Vector4": return 4;
                default: return 0;
            }
        }

        /// <summary>Keys that only modify another: Control, Shift, Alt, Command and Windows, either side, and AltGr.</summary>
        public static bool IsModifierKey(KeyCode k)
        {
            string n = k.ToString();
            return k == KeyCode.AltGr || ((n.StartsWith("Left", StringComparison.Ordinal) || n.StartsWith("Right", StringComparison.Ordinal))
                && (n.EndsWith("Control") || n.EndsWith("Shift") || n.EndsWith("Alt") || n.EndsWith("Command") || n.EndsWith("Windows")));
        }

        /// <summary>The main key, then the modifiers, as the shortcut's own text form writes them.</summary>
        public static string FormatShortcut(KeyCode main, IEnumerable<KeyCode> modifiers)
            => TomlTypeConverter.ConvertToString(new KeyboardShortcut(main, modifiers.ToArray()), typeof(KeyboardShortcut));

        /// <summary>"RRGGBB" or "RRGGBBAA" in hex, with or without '#'; six digits mean opaque.</summary>
        public static bool TryParseColor(string text, out Color32 c)
        {
            c = default(Color32);
            string hex = (text ?? "").Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xff;
            c = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string FormatColor(Color32 c)
            => TomlTypeConverter.ConvertToString((Color)c, typeof(Color));

        /// <summary>
        /// Reads {"x":1,"y":2} into its component texts (names in any order, quotes and spaces
        /// optional, missing components "0"). False when the text is not such a vector.
        /// </summary>
        public static bool TryParseVector(string text, int dims, out string[] parts)
        {
            parts = Enumerable.Repeat("0", dims).ToArray();
            string body = (text ?? "").Trim();
            if (!body.StartsWith("{", StringComparison.Ordinal) || !body.EndsWith("}", StringComparison.Ordinal)) return false;
            foreach (string part in body.Substring(1, body.Length - 2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) return false;
                string name = kv[0].Trim().Trim('"').ToLowerInvariant();
                string num = kv[1].Trim();
                if (name.Length != 1 || Axes.IndexOf(name[0]) < 0
                    || !float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
                int i = Axes.IndexOf(name[0]);
                if (i < dims) parts[i] = num;
            }
            return true;
        }

        /// <summary>
        /// Builds the vector text from component texts. A blank component takes the template's
        /// (the default value's); "0,5" reads as 0.5; a component that is no number is kept as
        /// typed, so validation points at it.
        /// </summary>
        public static string ComposeVector(string[] parts, string template)
        {
            TryParseVector(template, parts.Length, out string[] fallback);
            var sb = new StringBuilder("{");
            for (int i = 0; i < parts.Length; i++)
            {
                string p = (parts[i] ?? "").Trim();
                if (p.Length == 0) p = fallback[i];
                if (ValueCodec.TryParseNumber(p, out double d)) p = ((float)d).ToString(CultureInfo.InvariantCulture);
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(Axes[i]).Append("\":").Append(p);
            }
            return sb.Append('}').ToString();
        }
    }
}
