/*
 * Converts between JSON text and plain .NET objects. ParseObject hands the text to a private
 * Parser whose single Pos cursor every reading method advances. Serialize walks an object graph
 * recursively, writing into one StringBuilder. Parsing yields dictionaries, lists, strings, bools,
 * doubles and null, all of which Serialize writes back in the same shapes, so a parsed file can be
 * saved again. Pretty output indents two spaces per level; compact output has no whitespace at
 * all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UltimateSCM.Util
{
    /// <summary>
    /// A small JSON reader and writer for the plug-in's files and the translation services' replies.
    /// Objects read as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, numbers as double.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>
        /// Null for blank text or for JSON whose root is not an object. Malformed text throws a
        /// FormatException, so callers can tell a bad file from an empty one.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var p = new Parser(json);
            object root = p.Value();
            p.SkipWhite();
            // Only whitespace may follow the root value, so "{} x" throws instead of returning the
            // object.
            if (p.Pos < json.Length) throw p.Fail("text after the end");
            // A valid root that is an array, string or number gives null, as blank text does.
            return root as Dictionary<string, object>;
        }

        /// <summary>
        /// Dictionaries (any IDictionary, SortedDictionary too), lists, strings, bools, numbers and
        /// null. Numbers are written invariant and round-trip safe; NaN and infinities become null.
        /// </summary>
        public static string Serialize(object value, bool pretty)
        {
            var sb = new StringBuilder();
            Write(sb, value, pretty, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v, bool pretty, int depth)
        {
            // Case order matters: string and IDictionary must precede IEnumerable, since both are
            // enumerable, and char, double and float must precede IConvertible, which would write
            // a char unquoted and skip the NaN check.
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: Quote(sb, s); return;
                case char c: Quote(sb, c.ToString()); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                // "R" keeps enough digits to read back the same value, so 0.1 is written as 0.1;
                // NaN is written as null and reads back as null.
                case double d: sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(float.IsNaN(f) || float.IsInfinity(f) ? "null" : f.ToString("R", CultureInfo.InvariantCulture)); return;
                case Enum e: Quote(sb, e.ToString()); return;
                case IDictionary dict:
                {
                    if (dict.Count == 0) { sb.Append("{}"); return; }
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        // Keys of any type go through Convert.ToString, so an int key 1 is written
                        // as "1".
                        Quote(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        sb.Append(pretty ? ": " : ":");
                        Write(sb, kv.Value, pretty, depth + 1);
                    }
                    // Traced with pretty on, {"a":[1]} comes out as {, newline, two spaces, "a":
                    // [, newline, four spaces, 1, newline, two spaces, ], newline, }.
                    NewLine(sb, pretty, depth);
                    sb.Append('}');
                    return;
                }
                case IEnumerable list:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (object item in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        Write(sb, item, pretty, depth + 1);
                    }
                    // An empty list stays on one line: "[]".
                    if (!first) NewLine(sb, pretty, depth);
                    sb.Append(']');
                    return;
                }
                // Other numbers, such as int and long, are written bare in invariant form: 42 as
                // 42.
                case IConvertible n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); return;
                default: Quote(sb, v.ToString()); return;
            }
        }

        private static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Each reading method is entered with Pos on its first character and leaves Pos just past
        /// its value, so the methods can nest in any order.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s;
            public int Pos;

            public Parser(string s) { _s = s; }

            public FormatException Fail(string what) => new FormatException("JSON: " + what + " at " + Pos);

            public void SkipWhite()
            {
                while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos])) Pos++;
            }

            public object Value()
            {
                SkipWhite();
                // Also reached when the text ends after a colon or comma, as in {"a":.
                if (Pos >= _s.Length) throw Fail("unexpected end");
                char c = _s[Pos];
                switch (c)
                {
                    case '{': return Obj();
                    case '[': return Arr();
                    case '"': return Str();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Num();
                        throw Fail("unexpected '" + c + "'");
                }
            }

            private Dictionary<string, object> Obj()
            {
                var d = new Dictionary<string, object>();
                Pos++;
                SkipWhite();
                if (Peek() == '}') { Pos++; return d; }
                while (true)
                {
                    SkipWhite();
                    if (Peek() != '"') throw Fail("expected a key");
                    string key = Str();
                    SkipWhite();
                    if (Peek() != ':') throw Fail("expected ':'");
                    Pos++;
                    // A repeated key keeps the last value.
                    d[key] = Value();
                    SkipWhite();
                    char c = Peek();
                    // Pos moves past the separator first and steps back on error, so the reported
                    // position is that of the unexpected character. In {"a":1,}, the trailing
                    // comma loops back and fails with "expected a key".
                    Pos++;
                    if (c == '}') return d;
                    if (c != ',') { Pos--; throw Fail("expected ',' or '}'"); }
                }
            }

            private List<object> Arr()
            {
                var l = new List<object>();
                Pos++;
                SkipWhite();
                if (Peek() == ']') { Pos++; return l; }
                while (true)
                {
                    // In [1,], the comma is followed by ], which Value rejects as unexpected.
                    l.Add(Value());
                    SkipWhite();
                    char c = Peek();
                    Pos++;
                    if (c == ']') return l;
                    if (c != ',') { Pos--; throw Fail("expected ',' or ']'"); }
                }
            }

            private string Str()
            {
                var sb = new StringBuilder();
                Pos++;
                while (true)
                {
                    if (Pos >= _s.Length) throw Fail("unterminated string");
                    char c = _s[Pos++];
                    // Raw characters, control characters included, are copied as they are; only a
                    // backslash starts an escape.
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= _s.Length) throw Fail("unterminated string");
                    char e = _s[Pos++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                throw Fail("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: Pos--; throw Fail("bad escape");
                    }
                }
            }

            private double Num()
            {
                int start = Pos;
                if (Peek() == '-') Pos++;
                while (Pos < _s.Length && "0123456789.eE+-".IndexOf(_s[Pos]) >= 0) Pos++;
                string t = _s.Substring(start, Pos - start);
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    Pos = start;
                    throw Fail("bad number '" + t + "'");
                }
                return d;
            }

            private void Word(string w)
            {
                // A word cut short by the end of the text, such as tru, also compares unequal and
                // fails.
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) throw Fail("unexpected word");
                Pos += w.Length;
            }

            /// <summary>
            /// At the end of the text Peek gives '\0', which no check accepts, so a truncated
            /// object or array fails with its usual message instead of an index error.
            /// </summary>
            private char Peek() => Pos < _s.Length ? _s[Pos] : '\0';
        }
    }
}
