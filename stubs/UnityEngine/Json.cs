// Stand-in for the Unity engine that renders nothing: JsonUtility with Unity's serialisation rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unity's rules: public and [SerializeField] instance fields (not readonly, const or [NonSerialized]),
    /// base class first, of a serialisable type: primitives, string, enums (as numbers), [Serializable]
    /// classes and structs (Unity's structs too), one-dimensional arrays and List&lt;T&gt; of those.
    /// A null string is written "", a null array or list [], a null object as one of defaults.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly object Skip = new object();
        static readonly object Null = new object();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj.GetType(), obj, prettyPrint, 0);
            return sb.ToString();
        }

        /// <summary>Null for empty text; the object is made by its parameterless constructor, then present keys overwrite its fields.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            if (!(new Reader(json).Document() is Dictionary<string, object> values))
                throw new ArgumentException("JSON must represent an object type.");
            // T is built through New even when it derives from UnityEngine.Object. Unity's
            // FromJson instead throws ArgumentException for MonoBehaviour and ScriptableObject
            // types and asks for FromJsonOverwrite.
            return (T)Fill(New(typeof(T)), values, 0);
        }

        // ---- types ----
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        /// <summary>
        /// A field that references a UnityEngine.Object fails this test and is left out of the JSON
        /// altogether in this stub. Unity's ToJson writes such a reference as the referenced
        /// object's instance ID.
        /// </summary>
        static bool IsComposite(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsEnum && !t.IsPrimitive &&
            !typeof(IEnumerable).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) &&
            !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        static bool Serialisable(Type t)
        {
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                Type e = Element(t);
                return !e.IsArray && !IsList(e) && (IsLeaf(e) || IsComposite(e));
            }
            return IsLeaf(t) || IsComposite(t);
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (fields)
            {
                if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                return fields[type] = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serialisable(f.FieldType))
                    .ToArray();
            }
        }

        static object New(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- writing ----
        static void Line(StringBuilder sb, bool pretty, int indent) { if (pretty) sb.Append('\n').Append(' ', indent * 4); }

        static void WriteObject(StringBuilder sb, Type t, object value, bool pretty, int depth)
        {
            sb.Append('{');
            FieldInfo[] list = depth < MaxDepth ? Fields(t) : Array.Empty<FieldInfo>();
            for (int i = 0; i < list.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Line(sb, pretty, depth + 1);
                WriteString(sb, list[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, list[i].FieldType, list[i].GetValue(value), pretty, depth + 1);
            }
            if (list.Length > 0) Line(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, Type t, object v, bool pretty, int depth)
        {
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(double)) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t.IsEnum) sb.Append(System.Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (t.IsPrimitive) sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (t.IsArray || IsList(t))
            {
                sb.Append('[');
                int n = 0;
                if (v != null)
                    foreach (object item in (IEnumerable)v)
                    {
                        if (n++ > 0) sb.Append(',');
                        Line(sb, pretty, depth + 1);
                        WriteValue(sb, Element(t), item, pretty, depth + 1);
                    }
                if (n > 0) Line(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, t, v ?? New(t), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----
        static object Fill(object target, Dictionary<string, object> values, int depth)
        {
            if (depth >= MaxDepth) return target;
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!values.TryGetValue(f.Name, out object json)) continue;
                object v = Convert(json, f.FieldType, f.GetValue(target), depth + 1);
                if (v != Skip) f.SetValue(target, v);
            }
            return target;
        }

        /// <summary>The field's new value, or Skip when the JSON value does not fit the type.</summary>
        static object Convert(object json, Type t, object existing, int depth)
        {
            if (json == Null) return Skip;
            if (t == typeof(string)) return json is string s ? s : Skip;
            if (t == typeof(bool)) return json is bool b ? b : Skip;
            if (t.IsPrimitive || t.IsEnum)
            {
                if (!(json is Number n)) return Skip;
                Type k = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object v;
                if (k == typeof(float)) v = (float)n.Double;
                else if (k == typeof(double)) v = n.Double;
                else if (k == typeof(ulong)) v = ulong.TryParse(n.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong u) ? u : (ulong)n.Double;
                else
                {
                    long l = long.TryParse(n.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) ? parsed : (long)n.Double;
                    v = Type.GetTypeCode(k) switch
                    {
                        TypeCode.Int32 => (int)l, TypeCode.UInt32 => (uint)l, TypeCode.Int16 => (short)l, TypeCode.UInt16 => (ushort)l,
                        TypeCode.Byte => (byte)l, TypeCode.SByte => (sbyte)l, TypeCode.Char => (char)l, _ => (object)l
                    };
                }
                return t.IsEnum ? Enum.ToObject(t, v) : v;
            }
            if (t.IsArray || IsList(t))
            {
                if (!(json is List<object> items)) return Skip;
                Type e = Element(t);
                IList result = t.IsArray ? Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                {
                    object v = Convert(items[i], e, null, depth + 1);
                    if (v == Skip) v = e.IsValueType ? Activator.CreateInstance(e) : e == typeof(string) ? "" : IsLeaf(e) ? null : New(e);
                    if (t.IsArray) result[i] = v; else result.Add(v);
                }
                return result;
            }
            return json is Dictionary<string, object> o ? Fill(existing ?? New(t), o, depth) : Skip;
        }

        sealed class Number
        {
            public string Text;
            public double Double => double.Parse(Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Strict JSON, plus NaN and Infinity as numbers; malformed text throws ArgumentException.</summary>
        sealed class Reader
        {
            readonly string s;
            int i;
            public Reader(string text) { s = text; }

            Exception Error(string what) => new ArgumentException("JSON parse error: " + what + " at offset " + i + ".");
            void Space() { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++; }
            char Peek() { Space(); if (i >= s.Length) throw Error("unexpected end"); return s[i]; }
            void Expect(char c) { if (Peek() != c) throw Error("'" + c + "' expected"); i++; }

            public object Document()
            {
                object v = Value();
                Space();
                if (i != s.Length) throw Error("the document root must not be followed by other values");
                return v;
            }

            object Value()
            {
                char c = Peek();
                if (c == '{')
                {
                    i++;
                    var o = new Dictionary<string, object>();
                    if (Peek() == '}') { i++; return o; }
                    while (true)
                    {
                        if (Peek() != '"') throw Error("missing a name for object member");
                        string key = String();
                        Expect(':');
                        o[key] = Value();
                        char d = Peek(); i++;
                        if (d == '}') return o;
                        if (d != ',') throw Error("missing a comma or '}' after an object member");
                    }
                }
                if (c == '[')
                {
                    i++;
                    var a = new List<object>();
                    if (Peek() == ']') { i++; return a; }
                    while (true)
                    {
                        a.Add(Value());
                        char d = Peek(); i++;
                        if (d == ']') return a;
                        if (d != ',') throw Error("missing a comma or ']' after an array element");
                    }
                }
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return Null;
                foreach (string w in new[] { "NaN", "Infinity", "-Infinity" }) if (Word(w)) return new Number { Text = w };
                int start = i;
                if (i < s.Length && s[i] == '-') i++;
                int digits = Digits();
                if (digits == 0 || (digits > 1 && s[i - digits] == '0')) throw Error("invalid value");
                if (i < s.Length && s[i] == '.') { i++; if (Digits() == 0) throw Error("missing fraction"); }
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                {
                    i++;
                    if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                    if (Digits() == 0) throw Error("missing exponent");
                }
                return new Number { Text = s.Substring(start, i - start) };
            }

            int Digits() { int n = 0; while (i < s.Length && s[i] >= '0' && s[i] <= '9') { i++; n++; } return n; }
            bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            string String()
            {
                i++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Error("missing a closing quotation mark");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c < ' ') throw Error("invalid character in string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) throw Error("invalid escape");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length || !int.TryParse(s.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                throw Error("invalid unicode escape");
                            sb.Append((char)code); i += 4; break;
                        default: throw Error("invalid escape");
                    }
                }
            }
        }
    }
}
