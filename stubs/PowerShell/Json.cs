// Stand-in for Windows PowerShell's System.Management.Automation: the smallest JSON reader and writer
// for the line protocol with the helper program (objects are Dictionary<string, object>, arrays
// List<object>, numbers long or double).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Management.Automation
{
    internal static class Json
    {
        public static object Parse(string s)
        {
            int i = 0;
            return Read(s, ref i);
        }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Read(string s, ref int i)
        {
            Ws(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return o; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i); i++; // ':'
                    o[k] = Read(s, ref i);
                    Ws(s, ref i);
                    if (s[i++] == '}') return o;
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Read(s, ref i));
                    Ws(s, ref i);
                    if (s[i++] == ']') return a;
                }
            }
            if (c == '"') return Str(s, ref i);
            if (string.CompareOrdinal(s, i, "true", 0, "true".Length) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, "false".Length) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, "null".Length) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string n = s.Substring(start, i - start);
            long l;
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(n, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            var b = new StringBuilder();
            i++; // opening quote
            while (true)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: b.Append(c); break;
                }
            }
        }

        public static string Write(object v)
        {
            var b = new StringBuilder();
            Write(b, v);
            return b.ToString();
        }

        static void Write(StringBuilder b, object v)
        {
            if (v == null) b.Append("null");
            else if (v is string s)
            {
                b.Append('"');
                foreach (char c in s)
                {
                    if (c == '"' || c == '\\') b.Append('\\').Append(c);
                    else if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
                    else b.Append(c);
                }
                b.Append('"');
            }
            else if (v is bool) b.Append((bool)v ? "true" : "false");
            else if (v is IDictionary<string, object> d)
            {
                b.Append('{');
                bool first = true;
                foreach (var kv in d)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Write(b, kv.Key); b.Append(':'); Write(b, kv.Value);
                }
                b.Append('}');
            }
            else if (v is IEnumerable e)
            {
                b.Append('[');
                bool first = true;
                foreach (var x in e) { if (!first) b.Append(','); first = false; Write(b, x); }
                b.Append(']');
            }
            else b.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }
}
