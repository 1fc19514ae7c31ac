// Stand-in for Unity: JsonUtility (Unity's serialisation rules: public and [SerializeField] fields, no properties or dictionaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public partial class JsonUtility
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly engine = typeof(Object).Assembly;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t.IsEnum || obj is string || obj is IList)
                throw new ArgumentException("JSON must represent an object type.");
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var obj = New(type);
            Fill(obj, Parse(json));
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Fill(objectToOverwrite, Parse(json));
        }

        static JsonObject Parse(string json)
        {
            try { if (JsonNode.Parse(json) is JsonObject o) return o; }
            catch (JsonException) { }
            throw new ArgumentException("JSON parse error: Invalid value.");
        }

        // ---- what Unity serialises ----
        internal static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        internal static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType, false);

        static bool Serializable(Type t, bool inCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !inCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inCollection && Serializable(t.GetGenericArguments()[0], true);
            if (t.Assembly == engine) return t.IsValueType;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && t.Assembly != typeof(object).Assembly;
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (fields)
            {
                if (fields.TryGetValue(t, out var f)) return f;
                var chain = new List<Type>();
                for (var k = t; k != null && k != typeof(object) && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(Object) && k != typeof(ValueType); k = k.BaseType)
                    chain.Insert(0, k);
                var list = new List<FieldInfo>();
                foreach (var k in chain)
                    foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerialized(fi)) list.Add(fi);
                return fields[t] = list.ToArray();
            }
        }

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteRawValue(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity", true);
                else if (t == typeof(float)) w.WriteNumberValue((float)v);
                else w.WriteNumberValue(d);
                return;
            }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var x in (IList)v) WriteValue(w, x, e);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? New(t));
        }

        // ---- reading ----
        static void Fill(object obj, JsonObject node)
        {
            foreach (var f in Fields(obj.GetType()))
                if (node.TryGetPropertyValue(f.Name, out var n))
                    f.SetValue(obj, Read(n, f.FieldType, f.GetValue(obj)));
        }

        static object Read(JsonNode n, Type t, object existing)
        {
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            if (n == null) return t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : existing;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = n as JsonArray ?? new JsonArray();
                IList list = t.IsArray ? Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                {
                    var x = Read(items[i], e, e.IsValueType ? Activator.CreateInstance(e) : null);
                    if (t.IsArray) list[i] = x; else list.Add(x);
                }
                return list;
            }
            if (n is JsonObject o)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return existing;
                var target = existing ?? New(t);
                Fill(target, o);
                return target;
            }
            if (!(n is JsonValue v)) return existing;
            string raw = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
            if (t == typeof(string)) return raw;
            if (t == typeof(bool)) return raw == "true" || raw == "1";
            try
            {
                if (t.IsEnum) return Enum.ToObject(t, long.Parse(raw, CultureInfo.InvariantCulture));
                if (t == typeof(float)) return float.Parse(raw, CultureInfo.InvariantCulture);
                if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
                if (t == typeof(char)) return (char)long.Parse(raw, CultureInfo.InvariantCulture);
                if (t.IsPrimitive)
                    return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? Convert.ChangeType(l, t, CultureInfo.InvariantCulture)
                        : Convert.ChangeType(Math.Truncate(double.Parse(raw, CultureInfo.InvariantCulture)), t, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
            return existing;
        }
    }
}
