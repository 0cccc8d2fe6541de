using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitElementHub.Licensing
{
    /// <summary>
    /// The small JSON reader and writer the licence, update and ribbon code share. Objects come back
    /// as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, whole numbers as long, other
    /// numbers as double. The getters take a null dictionary and hand back the default.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>The object the text holds, or null when the text is not one JSON object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            // Null or whitespace-only text gives null without parsing.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var p = new Parser(json);
                object v = p.Value();
                p.SkipWhite();
                // Text left after the value gives null, and so does a valid array, string or
                // number at the top.
                return p.AtEnd ? v as Dictionary<string, object> : null;
            }
            catch (FormatException) { return null; }
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
            => Get(o, key) as Dictionary<string, object>;

        public static string Str(Dictionary<string, object> o, string key, string def = null)
        {
            switch (Get(o, key))
            {
                case string s: return s;
                // Numbers are handed back as invariant text. "R" keeps enough digits to read the
                // same double back.
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                default: return def;
            }
        }

        public static long Long(Dictionary<string, object> o, string key, long def)
        {
            switch (Get(o, key))
            {
                case long l: return l;
                // Doubles are truncated toward zero: 12.9 gives 12.
                case double d: return (long)d;
                // Numbers sent as strings are accepted too.
                case string s: return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : def;
                default: return def;
            }
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool def)
            => Get(o, key) is bool b ? b : def;

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        static object Get(Dictionary<string, object> o, string key)
            => o != null && key != null && o.TryGetValue(key, out object v) ? v : null;

        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                // Strings must be matched before IEnumerable, or they would be written as arrays
                // of characters.
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case float f: sb.Append(((double)f).ToString("R", CultureInfo.InvariantCulture)); break;
                // Integer types and decimal are written bare, in invariant culture.
                case IFormattable n when v is int || v is long || v is short || v is byte || v is uint || v is ulong || v is decimal:
                    sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); break;
                // Dictionaries must be matched before IEnumerable, which they also implement.
                case IDictionary dict:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry e in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys of any type are written as invariant strings.
                        Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, e.Value);
                    }
                    sb.Append('}');
                    break;
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (object item in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, item);
                    }
                    sb.Append(']');
                    break;
                // Any other value, e.g. a DateTime, is written as its invariant string in quotes.
                default: Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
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
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Parser
        {
            readonly string _s;
            int _i;
            public Parser(string s) { _s = s; }
            public bool AtEnd => _i >= _s.Length;

            public void SkipWhite() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

            char Next()
            {
                if (_i >= _s.Length) throw new FormatException("Unexpected end of JSON.");
                return _s[_i++];
            }

            void Expect(string word)
            {
                // A literal cut short by the end of the text compares unequal and throws, e.g.
                // "tru".
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) throw new FormatException("Bad JSON literal.");
                _i += word.Length;
            }

            public object Value()
            {
                SkipWhite();
                if (AtEnd) throw new FormatException("Unexpected end of JSON.");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default:
                        // Only a minus or a digit starts a number, so "+1" and ".5" are refused.
                        if (c == '-' || char.IsDigit(c)) return Number();
                        throw new FormatException("Unexpected character in JSON.");
                }
            }

            Dictionary<string, object> Object()
            {
                var o = new Dictionary<string, object>();
                // Steps over the opening brace.
                _i++;
                SkipWhite();
                // Handles the empty object. A trailing comma, as in {"a":1,}, throws at the
                // property-name check below.
                if (!AtEnd && _s[_i] == '}') { _i++; return o; }
                while (true)
                {
                    SkipWhite();
                    if (AtEnd || _s[_i] != '"') throw new FormatException("Expected a property name.");
                    string key = String();
                    SkipWhite();
                    if (Next() != ':') throw new FormatException("Expected ':'.");
                    // With a duplicate key, the later value wins.
                    o[key] = Value();
                    SkipWhite();
                    char c = Next();
                    if (c == '}') return o;
                    if (c != ',') throw new FormatException("Expected ',' or '}'.");
                }
            }

            List<object> Array()
            {
                var list = new List<object>();
                _i++;
                SkipWhite();
                // Handles the empty array. A trailing comma, as in [1,], throws in Value.
                if (!AtEnd && _s[_i] == ']') { _i++; return list; }
                while (true)
                {
                    list.Add(Value());
                    SkipWhite();
                    char c = Next();
                    if (c == ']') return list;
                    if (c != ',') throw new FormatException("Expected ',' or ']'.");
                }
            }

            string String()
            {
                _i++;
                var sb = new StringBuilder();
                while (true)
                {
                    char c = Next();
                    // Raw control characters inside a string are kept as they are.
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = Next();
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Exactly four hex digits are read. A surrogate pair arrives as two
                            // escapes and is appended as two chars.
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                throw new FormatException("Bad \\u escape.");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw new FormatException("Bad escape.");
                    }
                }
            }

            object Number()
            {
                int start = _i;
                if (_s[_i] == '-') _i++;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || "+-.eE".IndexOf(_s[_i]) >= 0)) _i++;
                string t = _s.Substring(start, _i - start);
                // Whole numbers too large for long fall through to double; e.g.
                // 9223372036854775808 comes back as a double.
                if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0
                    && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                throw new FormatException("Bad number.");
            }
        }
    }
}
