// Working replacement of BepInEx's TomlTypeConverter, written for this project's callers.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The text form of a setting's value in the .cfg file, both ways. Forms:
    /// bool "true"/"false"; numbers in invariant culture ("1.5"); string with \\ \n \r \t escaped;
    /// enums by name, [Flags] enums as "A, B"; KeyCode by name; KeyboardShortcut "F1 + LeftControl"
    /// (main key, then modifiers); Color "RRGGBBAA" hex; Vector2/3/4 {"x":1,"y":2.5,"z":0,"w":0}.
    /// Any other type throws.
    /// </summary>
    public static class TomlTypeConverter
    {
        private static readonly Type[] Numbers =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// This stub answers from a fixed list of types; BepInEx's own TomlTypeConverter also
        /// accepts types registered through AddConverter, and its CanConvert is true for those as
        /// well.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || Numbers.Contains(type)
            || type == typeof(KeyboardShortcut) || type == typeof(Color)
            || type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (Numbers.Contains(valueType)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(Color)) return ColorUtility.ToHtmlStringRGBA((Color)value);
            if (valueType == typeof(Vector2)) { var v = (Vector2)value; return Vector(v.x, v.y); }
            if (valueType == typeof(Vector3)) { var v = (Vector3)value; return Vector(v.x, v.y, v.z); }
            if (valueType == typeof(Vector4)) { var v = (Vector4)value; return Vector(v.x, v.y, v.z, v.w); }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (Numbers.Contains(valueType)) return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color))
            {
                string hex = value.Trim().TrimStart('#');
                if ((hex.Length != 6 && hex.Length != 8) || !ColorUtility.TryParseHtmlString("#" + hex, out Color c))
                    throw new FormatException("Not a colour: " + value);
                return c;
            }
            if (valueType == typeof(Vector2)) { float[] f = ParseVector(value); return new Vector2(f[0], f[1]); }
            if (valueType == typeof(Vector3)) { float[] f = ParseVector(value); return new Vector3(f[0], f[1], f[2]); }
            if (valueType == typeof(Vector4)) { float[] f = ParseVector(value); return new Vector4(f[0], f[1], f[2], f[3]); }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Vector(params float[] parts)
        {
            string[] names = { "x", "y", "z", "w" };
            return "{" + string.Join(",", parts.Select((f, i) => "\"" + names[i] + "\":" + f.ToString(CultureInfo.InvariantCulture))) + "}";
        }

        /// <summary>Reads {"x":1,"y":2} (names in any order, quotes and spaces optional); missing parts are 0.</summary>
        private static float[] ParseVector(string value)
        {
            var result = new float[4];
            string body = value.Trim().TrimStart('{').TrimEnd('}');
            foreach (string part in body.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) throw new FormatException("Not a vector: " + value);
                int index = "xyzw".IndexOf(kv[0].Trim().Trim('"').ToLowerInvariant());
                if (index < 0 || kv[0].Trim().Trim('"').Length != 1) throw new FormatException("Not a vector: " + value);
                result[index] = float.Parse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return result;
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { b.Append(c); continue; }
                char n = s[++i];
                b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return b.ToString();
        }
    }
}
