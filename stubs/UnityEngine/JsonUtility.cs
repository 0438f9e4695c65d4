/*
 * Stand-in for the Unity engine (not the engine's code): JsonUtility. Public fields and
 * [SerializeField] private fields of [Serializable] classes and structs, nested objects, arrays,
 * List<T>, enums as numbers, vectors as {x,y,z}. FromJson runs the constructor, then overwrites only
 * the keys present; malformed JSON throws ArgumentException.
 */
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
    /// Serializes objects to JSON text by reflection and reads JSON back into new or existing
    /// objects. ToJson walks the serializable fields that Fields picks and writes each value
    /// through WriteValue. FromJson and FromJsonOverwrite first Parse the text into dictionaries,
    /// lists, strings, booleans, null and number nodes. Fill then copies each matching key into its
    /// field through TryConvert, which recurses into nested objects, arrays and lists. Fields
    /// caches its result per type under a lock and lists base-class fields first.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var b = new StringBuilder();
            WriteObject(b, obj, prettyPrint, 0);
            return b.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object tree = Parse(json);
            if (tree is not Dictionary<string, object> map) throw new ArgumentException("JSON must represent an object type.");
            object target = Create(type);
            return Fill(target, map);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            if (Parse(json) is not Dictionary<string, object> map) throw new ArgumentException("JSON must represent an object type.");
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("Cannot overwrite a value type.");
            Fill(objectToOverwrite, map);
        }

        // ---- which fields ----
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Skipping compiler-generated fields drops the backing field of an
                        // auto-property even when it carries [field: SerializeField], while Unity
                        // serializes such a field.
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(CompilerGeneratedAttribute))) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                        if (!Serializable(f.FieldType)) continue;
                        list.Add(f);
                    }
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool Serializable(Type t)
        {
            // decimal counts as serializable here, whereas Unity's serializer does not save
            // decimal fields.
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Element(t) is Type e && !e.IsArray && !IsList(e) && Serializable(e);
            if (IsList(t)) return Element(t) is Type e2 && !e2.IsArray && !IsList(e2) && Serializable(e2);
            if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface;
        }
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- writing ----
        static void WriteObject(StringBuilder b, object obj, bool pretty, int depth)
        {
            FieldInfo[] fields = Fields(obj.GetType());
            b.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) b.Append(',');
                if (pretty) { b.Append('\n'); b.Append(' ', (depth + 1) * 4); }
                WriteString(b, fields[i].Name);
                b.Append(pretty ? ": " : ":");
                WriteValue(b, fields[i].GetValue(obj), fields[i].FieldType, pretty, depth + 1);
            }
            if (pretty && fields.Length > 0) { b.Append('\n'); b.Append(' ', depth * 4); }
            b.Append('}');
        }

        static void WriteValue(StringBuilder b, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(b, (string)value ?? ""); return; }
            if (type == typeof(bool)) { b.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { b.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { WriteNumber(b, ((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { WriteNumber(b, ((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { b.Append((int)(char)value); return; }
            if (type.IsPrimitive || type == typeof(decimal)) { b.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || IsList(type))
            {
                Type element = Element(type);
                var items = value == null ? new List<object>() : ((IEnumerable)value).Cast<object>().ToList();
                b.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) b.Append(',');
                    if (pretty) { b.Append('\n'); b.Append(' ', (depth + 1) * 4); }
                    WriteValue(b, items[i], element, pretty, depth + 1);
                }
                if (pretty && items.Count > 0) { b.Append('\n'); b.Append(' ', depth * 4); }
                b.Append(']');
                return;
            }
            // Nested objects are written here with no depth limit, whereas Unity's serializer
            // stops at ten levels of nested classes.
            WriteObject(b, value ?? Create(type), pretty, depth);
        }

        static void WriteNumber(StringBuilder b, string text) => b.Append(text == "NaN" || text.Contains("Infinity") ? "0" : text);

        static void WriteString(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }

        // ---- reading ----
        static object Fill(object target, Dictionary<string, object> map)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!map.TryGetValue(f.Name, out object node)) continue;
                if (TryConvert(node, f.FieldType, f.GetValue(target), out object value)) f.SetValue(target, value);
            }
            return target;
        }

        static bool TryConvert(object node, Type type, object existing, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    if (node is string s) { value = s; return true; }
                    if (node is JsonNumber n) { value = n.Text; return true; }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (node is bool flag) { value = flag; return true; }
                    if (node is JsonNumber n) { value = n.Text != "0"; return true; }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (node is JsonNumber n) { value = Enum.ToObject(type, long.Parse(n.Text, NumberStyles.Float, CultureInfo.InvariantCulture)); return true; }
                    if (node is string name && Enum.TryParse(type, name, out object parsed)) { value = parsed; return true; }
                    return false;
                }
                if (type.IsPrimitive || type == typeof(decimal))
                {
                    string text = node is JsonNumber n ? n.Text : node is bool flag ? (flag ? "1" : "0") : node as string;
                    if (text == null) return false;
                    if (type == typeof(float)) value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    else if (type == typeof(double)) value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    else if (type == typeof(char)) value = (char)int.Parse(text, CultureInfo.InvariantCulture);
                    else if (text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
                        value = Convert.ChangeType(Math.Truncate(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)), type, CultureInfo.InvariantCulture);
                    else value = Convert.ChangeType(decimal.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type.IsArray || IsList(type))
                {
                    if (node is not List<object> items) return false;
                    Type element = Element(type);
                    var converted = new List<object>();
                    foreach (object item in items)
                        converted.Add(TryConvert(item, element, null, out object v) ? v : element.IsValueType ? Activator.CreateInstance(element) : null);
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, converted.Count);
                        for (int i = 0; i < converted.Count; i++) array.SetValue(converted[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object v in converted) list.Add(v);
                        value = list;
                    }
                    return true;
                }
                if (node is not Dictionary<string, object> map) return false;
                value = Fill(type.IsValueType && existing != null ? existing : Create(type), map);
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        sealed class JsonNumber { public string Text; }

        static object Parse(string json)
        {
            int i = 0;
            object result = ParseValue(json, ref i);
            SkipSpace(json, ref i);
            if (i != json.Length) throw Error("unexpected text after the value", i);
            return result;
        }

        static ArgumentException Error(string what, int at) => new ArgumentException("JSON parse error: " + what + " at " + at + ".");

        static void SkipSpace(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw Error("the document is empty or ends early", i);
            char c = s[i];
            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                i++; SkipSpace(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return map; }
                while (true)
                {
                    SkipSpace(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Error("missing a name for an object member", i);
                    string key = ParseString(s, ref i);
                    SkipSpace(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Error("missing a colon after a name", i);
                    i++;
                    map[key] = ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return map; }
                    throw Error("missing a comma or '}' after an object member", i);
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++; SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    throw Error("missing a comma or ']' after an array element", i);
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '-' || s[i] == '+')) i++;
            string text = s.Substring(start, i - start);
            if (text.Length == 0 || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error("invalid value", start);
            return new JsonNumber { Text = text };
        }

        static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        static string ParseString(string s, ref int i)
        {
            var b = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("invalid escape", i);
                        b.Append((char)code); i += 4; break;
                    default: b.Append(e); break;
                }
            }
            throw Error("missing a closing quotation mark in string", i);
        }
    }
}
