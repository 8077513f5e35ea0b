// Stands in for the Unity engine: JsonUtility, JSON text for an object's serialized fields (Unity's field rules).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Converts objects to and from JSON text by reflecting over fields, using System.Text.Json to
    /// write and parse. A per-type classification, cached, decides how each value is written or
    /// read, and field lists are cached per type with base-class fields first, keeping only public
    /// or SerializeField fields that are not readonly or NonSerialized. Writing walks the fields
    /// recursively through a Utf8JsonWriter and counts nesting depth, so class-type composites past
    /// the limit drop out. Reading parses a JsonDocument, builds the target and fills the fields
    /// whose names match, recursing into nested objects and collections. Engine objects are written
    /// as an instanceID, and reading such a field sets it to null.
    /// </summary>
    public static class JsonUtility
    {
        private enum Kind
        {
            None,
            Bool,
            Integer,
            Single,
            Double,
            String,
            Enum,
            MathStruct,
            UnityObject,
            Array,
            List,
            Composite,
        }

        // Nested serializable classes deeper than this are left out, as Unity's serializer does.
        private const int MaxDepth = 10;

        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        private static readonly ConcurrentDictionary<Type, Kind> kindCache = new ConcurrentDictionary<Type, Kind>();
        private static readonly Dictionary<Type, FieldInfo[]> mathFields = new Dictionary<Type, FieldInfo[]>
        {
            { typeof(Vector2), PublicFields(typeof(Vector2), "x", "y") },
            { typeof(Vector3), PublicFields(typeof(Vector3), "x", "y", "z") },
            { typeof(Quaternion), PublicFields(typeof(Quaternion), "x", "y", "z", "w") },
            { typeof(Color), PublicFields(typeof(Color), "r", "g", "b", "a") },
        };

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                Type type = obj.GetType();
                if (Classify(type) == Kind.MathStruct) WriteFields(writer, obj, mathFields[type], 0);
                else WriteFields(writer, obj, SerializedFields(type), 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            }
            if (!IsObjectType(type) || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            if (string.IsNullOrWhiteSpace(json)) return null;
            using JsonDocument document = Parse(json);
            object target = CreateInstance(type);
            Populate(document.RootElement, target, type, 0);
            return target;
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, nameof(json), exception);
            }
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new ArgumentException("JSON must represent an object type.", nameof(json));
            }
            return document;
        }

        private static bool IsObjectType(Type type)
        {
            return (type.IsClass || (type.IsValueType && !type.IsPrimitive && !type.IsEnum))
                && type != typeof(string) && !type.IsArray && !typeof(Delegate).IsAssignableFrom(type)
                && Classify(type) != Kind.List;
        }

        // ---- field rules ----

        private static FieldInfo[] PublicFields(Type type, params string[] names)
        {
            var fields = new List<FieldInfo>();
            foreach (string name in names)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (field != null) fields.Add(field);
            }
            return fields.ToArray();
        }

        // Base-class fields first; the engine's own Object/Component classes contribute none.
        private static FieldInfo[] SerializedFields(Type type)
        {
            return fieldCache.GetOrAdd(type, t =>
            {
                var chain = new List<Type>();
                for (Type current = t; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
                {
                    if (current.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(current)) break;
                    chain.Add(current);
                }
                chain.Reverse();
                var fields = new List<FieldInfo>();
                var names = new HashSet<string>(StringComparer.Ordinal);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (Type declaring in chain)
                {
                    foreach (FieldInfo field in declaring.GetFields(flags))
                    {
                        if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) continue;
                        if (Classify(field.FieldType) == Kind.None) continue;
                        if (names.Add(field.Name)) fields.Add(field);
                    }
                }
                return fields.ToArray();
            });
        }

        private static Kind Classify(Type type)
        {
            return kindCache.GetOrAdd(type, ClassifyUncached);
        }

        private static Kind ClassifyUncached(Type type)
        {
            if (type.IsEnum) return Kind.Enum;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return Kind.Bool;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return Kind.Integer;
                case TypeCode.Single:
                    return Kind.Single;
                case TypeCode.Double:
                    return Kind.Double;
                case TypeCode.String:
                    return Kind.String;
            }
            if (mathFields.ContainsKey(type)) return Kind.MathStruct;
            if (typeof(Object).IsAssignableFrom(type)) return Kind.UnityObject;
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsElementType(type.GetElementType()) ? Kind.Array : Kind.None;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsElementType(type.GetGenericArguments()[0]) ? Kind.List : Kind.None;
            }
            bool composite = (type.IsClass || (type.IsValueType && !type.IsPrimitive))
                && !type.IsAbstract && !type.IsInterface && !type.ContainsGenericParameters && !type.IsPointer
                && type.IsDefined(typeof(SerializableAttribute), false)
                && !typeof(Delegate).IsAssignableFrom(type)
                && type.Assembly != typeof(object).Assembly
                && !(type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal);
            return composite ? Kind.Composite : Kind.None;
        }

        private static bool IsElementType(Type element)
        {
            Kind kind = Classify(element);
            return kind != Kind.None && kind != Kind.Array && kind != Kind.List;
        }

        private static Type ElementType(Type collection)
        {
            return collection.IsArray ? collection.GetElementType() : collection.GetGenericArguments()[0];
        }

        // Whether a field of this type is still written at the given nesting depth.
        private static bool WithinDepth(Type type, int depth)
        {
            Kind kind = Classify(type);
            if (kind == Kind.Array || kind == Kind.List) type = ElementType(type);
            return depth <= MaxDepth || !(Classify(type) == Kind.Composite && !type.IsValueType);
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- writing ----

        private static void WriteFields(Utf8JsonWriter writer, object target, FieldInfo[] fields, int depth)
        {
            writer.WriteStartObject();
            foreach (FieldInfo field in fields)
            {
                if (!WithinDepth(field.FieldType, depth + 1)) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(target), field.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            switch (Classify(type))
            {
                case Kind.Bool:
                    writer.WriteBooleanValue((bool)value);
                    break;
                case Kind.Integer:
                case Kind.Enum:
                    if (Type.GetTypeCode(type) == TypeCode.UInt64) writer.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                    else writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case Kind.Single:
                    WriteReal(writer, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
                    break;
                case Kind.Double:
                    WriteReal(writer, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
                    break;
                case Kind.String:
                    writer.WriteStringValue((string)value ?? string.Empty);
                    break;
                case Kind.MathStruct:
                    WriteFields(writer, value, mathFields[type], depth);
                    break;
                case Kind.UnityObject:
                    writer.WriteStartObject();
                    writer.WriteNumber("instanceID", value is Object asset && asset != null ? asset.GetInstanceID() : 0);
                    writer.WriteEndObject();
                    break;
                case Kind.Array:
                case Kind.List:
                    writer.WriteStartArray();
                    if (value is IList items)
                    {
                        Type element = ElementType(type);
                        foreach (object item in items) WriteValue(writer, item, element, depth);
                    }
                    writer.WriteEndArray();
                    break;
                case Kind.Composite:
                    WriteFields(writer, value ?? CreateInstance(type), SerializedFields(type), depth);
                    break;
            }
        }

        // NaN and the infinities have no JSON number form; they are written as strings and read back from them.
        private static void WriteReal(Utf8JsonWriter writer, double value, string text)
        {
            if (double.IsFinite(value)) writer.WriteRawValue(text);
            else writer.WriteStringValue(text);
        }

        // ---- reading ----

        private static void Populate(JsonElement element, object target, Type type, int depth)
        {
            FieldInfo[] fields = Classify(type) == Kind.MathStruct ? mathFields[type] : SerializedFields(type);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                FieldInfo field = Array.Find(fields, f => f.Name == property.Name);
                if (field == null || !WithinDepth(field.FieldType, depth + 1)) continue;
                if (TryRead(property.Value, field.FieldType, field.GetValue(target), depth + 1, out object value))
                {
                    field.SetValue(target, value);
                }
            }
        }

        // Values of the wrong JSON kind are skipped, leaving the field as it was.
        private static bool TryRead(JsonElement element, Type type, object current, int depth, out object value)
        {
            value = null;
            switch (Classify(type))
            {
                case Kind.Bool:
                    if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                    {
                        value = element.GetBoolean();
                        return true;
                    }
                    if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double flag))
                    {
                        value = flag != 0;
                        return true;
                    }
                    return false;
                case Kind.Integer:
                    return TryReadInteger(element, type, out value);
                case Kind.Enum:
                    if (!TryReadInteger(element, Enum.GetUnderlyingType(type), out object number)) return false;
                    value = Enum.ToObject(type, number);
                    return true;
                case Kind.Single:
                    if (!TryReadReal(element, out string single)) return false;
                    value = float.Parse(single, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
                case Kind.Double:
                    if (!TryReadReal(element, out string real)) return false;
                    value = double.Parse(real, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
                case Kind.String:
                    if (element.ValueKind == JsonValueKind.String) value = element.GetString();
                    else if (element.ValueKind == JsonValueKind.Null) value = string.Empty;
                    else return false;
                    return true;
                case Kind.UnityObject:
                    return true;
                case Kind.Array:
                case Kind.List:
                    return TryReadCollection(element, type, depth, out value);
                case Kind.MathStruct:
                case Kind.Composite:
                    if (element.ValueKind != JsonValueKind.Object) return false;
                    value = current ?? CreateInstance(type);
                    Populate(element, value, type, depth);
                    return true;
            }
            return false;
        }

        private static bool TryReadInteger(JsonElement element, Type type, out object value)
        {
            value = null;
            if (element.ValueKind != JsonValueKind.Number) return false;
            try
            {
                if (element.TryGetInt64(out long whole)) value = Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                else if (element.TryGetUInt64(out ulong large)) value = Convert.ChangeType(large, type, CultureInfo.InvariantCulture);
                else value = Convert.ChangeType(Math.Truncate(element.GetDouble()), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static bool TryReadReal(JsonElement element, out string text)
        {
            text = null;
            if (element.ValueKind == JsonValueKind.Number) text = element.GetRawText();
            else if (element.ValueKind == JsonValueKind.String) text = element.GetString();
            else return false;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private static bool TryReadCollection(JsonElement element, Type type, int depth, out object value)
        {
            value = null;
            if (element.ValueKind != JsonValueKind.Array) return false;
            Type elementType = ElementType(type);
            var items = new List<object>();
            foreach (JsonElement item in element.EnumerateArray())
            {
                Kind kind = Classify(elementType);
                object fresh = kind == Kind.Composite || kind == Kind.MathStruct ? CreateInstance(elementType)
                    : elementType.IsValueType ? Activator.CreateInstance(elementType)
                    : kind == Kind.String ? string.Empty : null;
                items.Add(TryRead(item, elementType, fresh, depth, out object read) ? read : fresh);
            }
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                value = array;
            }
            else
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                value = list;
            }
            return true;
        }
    }
}
