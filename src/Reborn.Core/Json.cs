/*
 * Builds, reads and writes a small, strict JSON document model. Parse turns bytes or text into
 * JsonValue trees through a nested Parser that walks one string with a shared cursor, Pos,
 * recursing through Value, Obj and Arr up to a fixed depth. The Req and Opt accessors throw
 * JsonException on missing or mistyped fields. Objects keep insertion order in Members and an
 * ordinal dictionary, index, for lookup, and Set keeps the two in step. Numbers stay as their
 * source text and are converted only by AsLong, so non-integers survive a round trip through
 * ToJson but fail the integer accessors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Reborn.Core
{
    /// <summary>
    /// Raised for every parse error and every failed typed accessor in this file.
    /// </summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string msg) : base(msg) {}
    }

    /// <summary>Minimální, striktní DOM JSON hodnoty.</summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Both Str(null) and the literal null return this one shared instance.
        /// </summary>
        public static readonly JsonValue Null = new JsonValue(JsonKind.Null);

        public JsonKind Kind { get; private set; }
        public bool BoolValue { get; private set; }
        public string StringValue { get; private set; }
        /// <summary>
        /// Holds the literal exactly as written, e.g. "1.5e3". Only AsLong interprets it.
        /// </summary>
        public string NumberText { get; private set; }
        public List<JsonValue> Items { get; private set; }
        public List<KeyValuePair<string, JsonValue>> Members { get; private set; }
        /// <summary>
        /// Created only by NewObject, so it is null for every other kind. Has and the indexer test
        /// Kind before touching it.
        /// </summary>
        Dictionary<string, JsonValue> index;

        private JsonValue(JsonKind k) { Kind = k; }

        // konstruktory ---------------------------------------------------
        public static JsonValue Bool(bool b) { var v = new JsonValue(JsonKind.Bool); v.BoolValue = b; return v; }
        public static JsonValue Str(string s) { if (s == null) return Null; var v = new JsonValue(JsonKind.String); v.StringValue = s; return v; }
        public static JsonValue Num(long n) { var v = new JsonValue(JsonKind.Number); v.NumberText = n.ToString(CultureInfo.InvariantCulture); return v; }
        public static JsonValue NewArray() { var v = new JsonValue(JsonKind.Array); v.Items = new List<JsonValue>(); return v; }
        public static JsonValue NewObject()
        {
            var v = new JsonValue(JsonKind.Object);
            v.Members = new List<KeyValuePair<string, JsonValue>>();
            v.index = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
            return v;
        }
        /// <summary>
        /// Works only on values made by NewArray, since only they have an Items list.
        /// </summary>
        public JsonValue Add(JsonValue v) { Items.Add(v); return this; }
        public JsonValue Set(string key, JsonValue v)
        {
            // An existing key is overwritten in place, so it keeps its first position in Members.
            // A new key is appended.
            if (index.ContainsKey(key))
            {
                for (int i = 0; i < Members.Count; i++)
                    if (Members[i].Key == key) { Members[i] = new KeyValuePair<string, JsonValue>(key, v); break; }
            }
            else Members.Add(new KeyValuePair<string, JsonValue>(key, v));
            index[key] = v;
            return this;
        }
        public bool Has(string key) { return Kind == JsonKind.Object && index.ContainsKey(key); }
        public JsonValue this[string key]
        {
            // Returns C# null, not JsonValue.Null, when the key is absent or this is not an
            // object, so callers can tell a missing key from a JSON null.
            get { JsonValue v; return Kind == JsonKind.Object && index.TryGetValue(key, out v) ? v : null; }
        }

        // povinné/volitelné přístupy ------------------------------------
        public JsonValue ReqObj(string key) { var v = this[key]; if (v == null || v.Kind != JsonKind.Object) throw new JsonException("chybí objekt '" + key + "'"); return v; }
        public JsonValue ReqArr(string key) { var v = this[key]; if (v == null || v.Kind != JsonKind.Array) throw new JsonException("chybí pole '" + key + "'"); return v; }
        public string ReqStr(string key) { var v = this[key]; if (v == null || v.Kind != JsonKind.String) throw new JsonException("chybí řetězec '" + key + "'"); return v.StringValue; }
        public long ReqLong(string key) { var v = this[key]; if (v == null || v.Kind != JsonKind.Number) throw new JsonException("chybí číslo '" + key + "'"); return v.AsLong(); }
        /// <summary>
        /// The Opt accessors return the default for a missing key or JSON null, and throw only when
        /// the key is present with another kind.
        /// </summary>
        public string OptStr(string key, string def = null) { var v = this[key]; if (v == null || v.Kind == JsonKind.Null) return def; if (v.Kind != JsonKind.String) throw new JsonException("'" + key + "' není řetězec"); return v.StringValue; }
        public long OptLong(string key, long def = 0) { var v = this[key]; if (v == null || v.Kind == JsonKind.Null) return def; if (v.Kind != JsonKind.Number) throw new JsonException("'" + key + "' není číslo"); return v.AsLong(); }
        public bool OptBool(string key, bool def = false) { var v = this[key]; if (v == null || v.Kind == JsonKind.Null) return def; if (v.Kind != JsonKind.Bool) throw new JsonException("'" + key + "' není bool"); return v.BoolValue; }
        public long AsLong()
        {
            long v;
            // Only a leading sign is allowed, so "1.0", "1e3" and values beyond long range such as
            // "9223372036854775808" all throw here.
            if (Kind != JsonKind.Number || !long.TryParse(NumberText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v))
                throw new JsonException("očekáváno celé číslo, je '" + NumberText + "'");
            return v;
        }

        // parsování ------------------------------------------------------
        public static JsonValue Parse(byte[] utf8)
        {
            string s;
            // Strict decoder: invalid byte sequences throw. The decoder's exception derives from
            // ArgumentException, so it is reported as a JsonException.
            try { s = new UTF8Encoding(false, true).GetString(utf8); }
            catch (ArgumentException) { throw new JsonException("neplatné UTF-8"); }
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            return Parse(s);
        }

        public static JsonValue Parse(string s)
        {
            var p = new Parser(s);
            p.Ws();
            var v = p.Value(0);
            p.Ws();
            // After the value and trailing whitespace, the cursor must sit at the end, so "{} x"
            // is rejected.
            if (p.Pos != s.Length) throw new JsonException("smetí za JSON hodnotou na pozici " + p.Pos);
            return v;
        }

        sealed class Parser
        {
            readonly string s;
            public int Pos;
            public Parser(string s) { this.s = s; }

            /// <summary>
            /// Only the four JSON whitespace characters are skipped. Any other Unicode space is a
            /// syntax error.
            /// </summary>
            public void Ws()
            {
                while (Pos < s.Length && (s[Pos] == ' ' || s[Pos] == '\t' || s[Pos] == '\n' || s[Pos] == '\r')) Pos++;
            }
            JsonException Err(string m) { return new JsonException(m + " (pozice " + Pos + ")"); }

            public JsonValue Value(int depth)
            {
                // The top value is at depth 0 and each container passes depth + 1 to its children,
                // so any value nested more than 64 levels deep is rejected.
                if (depth > 64) throw Err("příliš hluboké zanoření");
                if (Pos >= s.Length) throw Err("neočekávaný konec");
                char c = s[Pos];
                switch (c)
                {
                    case '{': return Obj(depth);
                    case '[': return Arr(depth);
                    case '"': return JsonValue.Str(StrRaw());
                    case 't': Lit("true"); return JsonValue.Bool(true);
                    case 'f': Lit("false"); return JsonValue.Bool(false);
                    case 'n': Lit("null"); return JsonValue.Null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return NumberLit();
                        throw Err("neočekávaný znak '" + c + "'");
                }
            }

            void Lit(string w)
            {
                // A literal cut off at the end of the input compares unequal here and is rejected.
                if (string.CompareOrdinal(s, Pos, w, 0, w.Length) != 0) throw Err("neplatný literál");
                Pos += w.Length;
            }

            JsonValue NumberLit()
            {
                int start = Pos;
                if (s[Pos] == '-') Pos++;
                if (Pos >= s.Length) throw Err("neplatné číslo");
                // A leading zero takes no further digits: in "01" only "0" is read, and the caller
                // then fails on the "1".
                if (s[Pos] == '0') Pos++;
                else if (s[Pos] >= '1' && s[Pos] <= '9') { while (Pos < s.Length && char.IsDigit(s[Pos]) && s[Pos] < 128) Pos++; }
                else throw Err("neplatné číslo");
                if (Pos < s.Length && s[Pos] == '.')
                {
                    Pos++;
                    int d = Pos;
                    while (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9') Pos++;
                    // A fraction needs at least one digit, so "1." fails.
                    if (d == Pos) throw Err("neplatné číslo");
                }
                if (Pos < s.Length && (s[Pos] == 'e' || s[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < s.Length && (s[Pos] == '+' || s[Pos] == '-')) Pos++;
                    int d = Pos;
                    while (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9') Pos++;
                    // An exponent needs digits after its optional sign: "2E+10" passes, "1e"
                    // fails.
                    if (d == Pos) throw Err("neplatné číslo");
                }
                // Built directly rather than through Num so that the exact source text, fractions
                // and exponents included, is kept.
                var v = new JsonValue(JsonKind.Number);
                v.NumberText = s.Substring(start, Pos - start);
                return v;
            }

            string StrRaw()
            {
                Pos++; // uvozovka
                var sb = new StringBuilder();
                while (true)
                {
                    if (Pos >= s.Length) throw Err("neukončený řetězec");
                    char c = s[Pos++];
                    if (c == '"') break;
                    // Raw characters below 0x20 must arrive escaped.
                    if (c < 0x20) throw Err("řídicí znak v řetězci");
                    // Raw surrogates must come as a complete high-low pair. A lone one throws, so
                    // the result stays well-formed UTF-16.
                    if (char.IsSurrogate(c))
                    {
                        // surrogátový pár musí být v textu kompletní
                        if (char.IsHighSurrogate(c) && Pos < s.Length && char.IsLowSurrogate(s[Pos]))
                        { sb.Append(c); sb.Append(s[Pos++]); continue; }
                        throw Err("osamocený surrogát");
                    }
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= s.Length) throw Err("neukončený escape");
                    char e = s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\u0008'); break;
                        case 'f': sb.Append('\u000C'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            char h = Hex4();
                            if (char.IsHighSurrogate(h))
                            {
                                if (Pos + 6 <= s.Length && s[Pos] == '\\' && s[Pos + 1] == 'u')
                                {
                                    Pos += 2;
                                    char l = Hex4();
                                    if (!char.IsLowSurrogate(l)) throw Err("neplatný surrogátní pár");
                                    sb.Append(h); sb.Append(l);
                                }
                                else throw Err("osamocený surrogát");
                            }
                            else if (char.IsLowSurrogate(h)) throw Err("osamocený surrogát");
                            else sb.Append(h);
                            break;
                        default: throw Err("neplatný escape");
                    }
                }
                return sb.ToString();
            }

            char Hex4()
            {
                // Exactly four hex digits in either case. For "00e9", v grows 0, 0, 14, 233,
                // giving U+00E9.
                if (Pos + 4 > s.Length) throw Err("neplatný \\u escape");
                int v = 0;
                for (int i = 0; i < 4; i++)
                {
                    char c = s[Pos++];
                    int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                    if (d < 0) throw Err("neplatný \\u escape");
                    v = v * 16 + d;
                }
                return (char)v;
            }

            JsonValue Arr(int depth)
            {
                Pos++;
                var v = JsonValue.NewArray();
                Ws();
                // An empty array returns early. A trailing comma as in "[1,]" fails because Value
                // then meets ']'.
                if (Pos < s.Length && s[Pos] == ']') { Pos++; return v; }
                while (true)
                {
                    Ws();
                    v.Items.Add(Value(depth + 1));
                    Ws();
                    if (Pos >= s.Length) throw Err("neukončené pole");
                    if (s[Pos] == ',') { Pos++; continue; }
                    if (s[Pos] == ']') { Pos++; return v; }
                    throw Err("očekáváno , nebo ]");
                }
            }

            JsonValue Obj(int depth)
            {
                Pos++;
                var v = JsonValue.NewObject();
                Ws();
                if (Pos < s.Length && s[Pos] == '}') { Pos++; return v; }
                while (true)
                {
                    Ws();
                    // Keys must be strings in double quotes.
                    if (Pos >= s.Length || s[Pos] != '"') throw Err("očekáván klíč");
                    string key = StrRaw();
                    // The key is checked against index before its value is parsed, so a duplicate
                    // key fails at that key.
                    if (v.index.ContainsKey(key)) throw Err("duplicitní klíč '" + key + "'");
                    Ws();
                    if (Pos >= s.Length || s[Pos] != ':') throw Err("očekávána :");
                    Pos++;
                    Ws();
                    v.Set(key, Value(depth + 1));
                    Ws();
                    if (Pos >= s.Length) throw Err("neukončený objekt");
                    if (s[Pos] == ',') { Pos++; continue; }
                    if (s[Pos] == '}') { Pos++; return v; }
                    throw Err("očekáváno , nebo }");
                }
            }
        }

        // serializace ----------------------------------------------------
        public string ToJson(bool indent = true)
        {
            var sb = new StringBuilder();
            // -1 selects compact output. Levels from 0 upward indent two spaces per level.
            Write(sb, indent ? 0 : -1);
            return sb.ToString();
        }

        void Write(StringBuilder sb, int lvl)
        {
            switch (Kind)
            {
                case JsonKind.Null: sb.Append("null"); break;
                case JsonKind.Bool: sb.Append(BoolValue ? "true" : "false"); break;
                case JsonKind.Number: sb.Append(NumberText); break;
                case JsonKind.String: Quote(sb, StringValue); break;
                case JsonKind.Array:
                    sb.Append('[');
                    for (int i = 0; i < Items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Nl(sb, lvl < 0 ? -1 : lvl + 1);
                        Items[i].Write(sb, lvl < 0 ? -1 : lvl + 1);
                    }
                    // The closing bracket gets its own line at the parent's indent only when there
                    // were items, so empty containers print as [] and {}.
                    if (Items.Count > 0) Nl(sb, lvl);
                    sb.Append(']');
                    break;
                case JsonKind.Object:
                    sb.Append('{');
                    for (int i = 0; i < Members.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Nl(sb, lvl < 0 ? -1 : lvl + 1);
                        Quote(sb, Members[i].Key);
                        // Indented output puts a space after the colon. Compact output does not.
                        sb.Append(lvl < 0 ? ":" : ": ");
                        Members[i].Value.Write(sb, lvl < 0 ? -1 : lvl + 1);
                    }
                    if (Members.Count > 0) Nl(sb, lvl);
                    sb.Append('}');
                    break;
            }
        }
        static void Nl(StringBuilder sb, int lvl)
        {
            if (lvl < 0) return;
            sb.Append('\n').Append(' ', lvl * 2);
        }
        public static void Quote(StringBuilder sb, string s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
