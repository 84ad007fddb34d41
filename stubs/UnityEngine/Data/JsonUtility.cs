// Stand-in for UnityEngine.JsonUtility: ToJson / FromJson / FromJsonOverwrite with Unity's field rules.
using System;
using System.Collections;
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
    /// Unity's rules: the fields written and read are the instance fields that are public or carry
    /// [SerializeField] / [SerializeReference], and are not static, const, readonly or [NonSerialized];
    /// fields of base classes come first (for a MonoBehaviour or ScriptableObject only the game's own
    /// classes count). A field's type must be a primitive, string, enum (written as its number; a name is
    /// accepted when reading), a Unity value type (Vector2/3/4, Vector2Int/3Int, Quaternion: x y z w;
    /// Color, Color32: r g b a; Rect, RectInt: x y width height; Bounds: m_Center m_Extent; other
    /// UnityEngine structs and classes such as AnimationCurve or Gradient: their public fields and
    /// read/write properties), a [Serializable] class or struct, or a T[] / List&lt;T&gt; of those; anything
    /// else (dictionaries, nested lists, interfaces) is skipped. Null strings are written as "", null
    /// serializable classes as an object of their defaults, null lists and arrays as []; nesting stops at
    /// depth 10. A field typed UnityEngine.Object (or a subclass) is written as the asset's Resources
    /// path when Resources knows it, else as {"instanceID":N}; it is read from a path string (through
    /// Resources.Load with the field's type) or from {"instanceID":N} of an object written in this run.
    /// Reading ignores unknown keys and leaves fields with no key as they are (FromJson starts from a new
    /// instance made by the type's constructor, so field initializers hold). ISerializationCallbackReceiver
    /// is called around each object written or read. Pretty printing indents by four spaces.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<int, WeakReference<Object>> instances = new Dictionary<int, WeakReference<Object>>();

        private static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 256,
        };

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            if (obj is Object unityObject && unityObject == null) return string.Empty;
            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || type.IsEnum || type.IsArray || obj is IList) return "{}";

            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                SkipValidation = true,
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, type, 0);
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        internal static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || typeof(IList).IsAssignableFrom(type))
                throw new ArgumentException("JSON must represent an object type.");

            object instance = CreateInstance(type);
            using JsonDocument document = Parse(json);
            return ReadObject(document.RootElement, instance, type, 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Type type = objectToOverwrite.GetType();
            if (type.IsValueType)
                throw new ArgumentException("Cannot overwrite a boxed value type: pass a class instance.");
            using JsonDocument document = Parse(json);
            ReadObject(document.RootElement, objectToOverwrite, type, 0);
        }

        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, ReadOptions);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        /// <summary>The fields JsonUtility writes and reads for type, base classes first.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            }

            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (typeof(Object).IsAssignableFrom(t) && IsUnityType(t)) break;
                chain.Add(t);
            }

            chain.Reverse();
            var fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) continue;
                    if (!field.IsPublic && !HasSerializeAttribute(field)) continue;
                    if (!IsSerializableType(field.FieldType, true)) continue;
                    fields.Add(field);
                }
            }

            FieldInfo[] result = fields.ToArray();
            lock (fieldCache) fieldCache[type] = result;
            return result;
        }

        private static bool HasSerializeAttribute(FieldInfo field)
        {
            foreach (object attribute in field.GetCustomAttributes(false))
            {
                string name = attribute.GetType().Name;
                if (name == "SerializeField" || name == "SerializeReference" || name == "SerializeFieldAttribute" || name == "SerializeReferenceAttribute")
                    return true;
            }

            return false;
        }

        private static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum) return type != typeof(IntPtr) && type != typeof(UIntPtr);
            if (type == typeof(decimal)) return false;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray)
                return allowCollection && type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType(), false);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializableType(type.GetGenericArguments()[0], false);
            if (type.IsGenericTypeDefinition || type.IsInterface || type.IsAbstract || type.IsPointer) return false;
            if (IsUnityType(type)) return true;
            if (typeof(IDictionary).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type)) return false;
            return type.IsSerializable || type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool IsUnityType(Type type)
            => type.Assembly == typeof(Object).Assembly && type.Namespace != null && type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);

        private static string[] KnownStructMembers(Type type)
        {
            switch (type.FullName)
            {
                case "UnityEngine.Vector2": case "UnityEngine.Vector2Int": return new[] { "x", "y" };
                case "UnityEngine.Vector3": case "UnityEngine.Vector3Int": return new[] { "x", "y", "z" };
                case "UnityEngine.Vector4": case "UnityEngine.Quaternion": return new[] { "x", "y", "z", "w" };
                case "UnityEngine.Color": case "UnityEngine.Color32": return new[] { "r", "g", "b", "a" };
                case "UnityEngine.Rect": case "UnityEngine.RectInt": return new[] { "x", "y", "width", "height" };
                case "UnityEngine.Bounds": return new[] { "m_Center:center", "m_Extent:extents" };
                case "UnityEngine.BoundsInt": return new[] { "m_Position:position", "m_Size:size" };
                default: return null;
            }
        }

        /// <summary>Members of a Unity value/class type: (json name, getter, setter, type).</summary>
        private sealed class UnityMember
        {
            internal string JsonName;
            internal Type Type;
            internal Func<object, object> Get;
            internal Action<object, object> Set;
        }

        private static readonly Dictionary<Type, UnityMember[]> unityMemberCache = new Dictionary<Type, UnityMember[]>();

        private static UnityMember[] UnityMembers(Type type)
        {
            lock (unityMemberCache)
            {
                if (unityMemberCache.TryGetValue(type, out UnityMember[] cached)) return cached;
            }

            var members = new List<UnityMember>();
            string[] known = KnownStructMembers(type);
            if (known != null)
            {
                foreach (string entry in known)
                {
                    int colon = entry.IndexOf(':');
                    string jsonName = colon < 0 ? entry : entry.Substring(0, colon);
                    string memberName = colon < 0 ? entry : entry.Substring(colon + 1);
                    UnityMember member = MemberByName(type, memberName, jsonName);
                    if (member != null) members.Add(member);
                }
            }
            else
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (field.IsInitOnly || !IsSerializableType(field.FieldType, true)) continue;
                    FieldInfo f = field;
                    members.Add(new UnityMember { JsonName = f.Name, Type = f.FieldType, Get = f.GetValue, Set = f.SetValue });
                }

                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length > 0 || !property.CanRead || !property.CanWrite) continue;
                    if (property.GetSetMethod() == null || property.GetGetMethod() == null) continue;
                    if (!IsSerializableType(property.PropertyType, true) || typeof(Object).IsAssignableFrom(property.PropertyType)) continue;
                    PropertyInfo p = property;
                    members.Add(new UnityMember { JsonName = p.Name, Type = p.PropertyType, Get = p.GetValue, Set = p.SetValue });
                }
            }

            UnityMember[] result = members.ToArray();
            lock (unityMemberCache) unityMemberCache[type] = result;
            return result;
        }

        private static UnityMember MemberByName(Type type, string memberName, string jsonName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = type.GetField(memberName, flags);
            if (field != null && !field.IsInitOnly)
                return new UnityMember { JsonName = jsonName, Type = field.FieldType, Get = field.GetValue, Set = field.SetValue };
            PropertyInfo property = type.GetProperty(memberName, flags);
            if (property != null && property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                return new UnityMember { JsonName = jsonName, Type = property.PropertyType, Get = property.GetValue, Set = property.SetValue };
            return null;
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---------------------------------------------------------------- writing

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnBeforeSerialize();
            writer.WriteStartObject();
            if (IsUnityType(type) && !typeof(Object).IsAssignableFrom(type))
            {
                foreach (UnityMember member in UnityMembers(type))
                {
                    writer.WritePropertyName(member.JsonName);
                    WriteValue(writer, member.Get(obj), member.Type, depth + 1);
                }
            }
            else
            {
                foreach (FieldInfo field in SerializedFields(type))
                {
                    if (depth >= MaxDepth && !IsLeaf(field.FieldType)) continue;
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
                }
            }

            writer.WriteEndObject();
        }

        private static bool IsLeaf(Type type) => type.IsPrimitive || type == typeof(string) || type.IsEnum || typeof(Object).IsAssignableFrom(type);

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
                return;
            }

            if (type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }

            if (type.IsPrimitive)
            {
                WritePrimitive(writer, value);
                return;
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                WriteReference(writer, value as Object);
                return;
            }

            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value is IList list && depth <= MaxDepth)
                {
                    foreach (object item in list) WriteValue(writer, item, element, depth);
                }

                writer.WriteEndArray();
                return;
            }

            if (value == null) value = CreateInstance(type);
            WriteObject(writer, value, type, depth);
        }

        private static void WritePrimitive(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case bool b: writer.WriteBooleanValue(b); break;
                case float f:
                    if (float.IsFinite(f)) writer.WriteNumberValue(f);
                    else writer.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                    break;
                case double d:
                    if (double.IsFinite(d)) writer.WriteNumberValue(d);
                    else writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                    break;
                case char c: writer.WriteNumberValue(c); break;
                case ulong u: writer.WriteNumberValue(u); break;
                case uint u: writer.WriteNumberValue(u); break;
                default: writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            }
        }

        private static void WriteReference(Utf8JsonWriter writer, Object value)
        {
            if (value is null || value == null)
            {
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", 0);
                writer.WriteEndObject();
                return;
            }

            // Writing the asset's Resources path as a string is particular to this stub: Unity's
            // JsonUtility writes every object reference as {"instanceID":N}. JSON from this stub
            // can therefore hold a string where Unity would write that object.
            string path = Resources.GetPath(value);
            if (path != null)
            {
                writer.WriteStringValue(path);
                return;
            }

            int id = value.GetInstanceID();
            lock (instances) instances[id] = new WeakReference<Object>(value);
            writer.WriteStartObject();
            writer.WriteNumber("instanceID", id);
            writer.WriteEndObject();
        }

        // ---------------------------------------------------------------- reading

        private static object ReadObject(JsonElement element, object target, Type type, int depth)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                if (depth == 0) throw new ArgumentException("JSON must represent an object type.");
                return target;
            }

            if (IsUnityType(type) && !typeof(Object).IsAssignableFrom(type))
            {
                foreach (UnityMember member in UnityMembers(type))
                {
                    if (!element.TryGetProperty(member.JsonName, out JsonElement child)) continue;
                    member.Set(target, ReadValue(child, member.Get(target), member.Type, depth + 1));
                }

                return target;
            }

            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!element.TryGetProperty(field.Name, out JsonElement child)) continue;
                field.SetValue(target, ReadValue(child, field.GetValue(target), field.FieldType, depth + 1));
            }

            if (target is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
            return target;
        }

        private static object ReadValue(JsonElement element, object current, Type type, int depth)
        {
            if (type == typeof(string))
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String: return element.GetString();
                    case JsonValueKind.Null: return null;
                    case JsonValueKind.Number: case JsonValueKind.True: case JsonValueKind.False: return element.GetRawText();
                    default: return current;
                }
            }

            if (type.IsEnum) return ReadEnum(element, current, type);
            if (type.IsPrimitive) return ReadPrimitive(element, current, type);
            if (typeof(Object).IsAssignableFrom(type)) return ReadReference(element, type);

            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (element.ValueKind == JsonValueKind.Null) return type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type);
                if (element.ValueKind != JsonValueKind.Array) return current;
                Type elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray())
                    items.Add(ReadValue(item, DefaultFor(elementType), elementType, depth));

                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }

                var listValue = (IList)Activator.CreateInstance(type);
                foreach (object item in items) listValue.Add(item);
                return listValue;
            }

            if (element.ValueKind == JsonValueKind.Null) return current ?? (type.IsValueType ? Activator.CreateInstance(type) : CreateInstance(type));
            if (element.ValueKind != JsonValueKind.Object) return current;
            object target = current ?? CreateInstance(type);
            if (type.IsValueType)
            {
                object boxed = target;
                ReadObject(element, boxed, type, depth);
                return boxed;
            }

            return ReadObject(element, target, type, depth);
        }

        private static object DefaultFor(Type type)
        {
            if (type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return null;
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))) return null;
            return CreateInstance(type);
        }

        private static object ReadEnum(JsonElement element, object current, Type type)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                if (element.TryGetInt64(out long number)) return Enum.ToObject(type, number);
                return Enum.ToObject(type, (long)element.GetDouble());
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                string text = element.GetString();
                if (Enum.TryParse(type, text, true, out object parsed)) return parsed;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)) return Enum.ToObject(type, number);
            }

            return current;
        }

        private static object ReadPrimitive(JsonElement element, object current, Type type)
        {
            if (type == typeof(bool))
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number: return element.GetDouble() != 0d;
                    case JsonValueKind.String: return bool.TryParse(element.GetString(), out bool b) ? b : current;
                    default: return current;
                }
            }

            double value;
            if (element.ValueKind == JsonValueKind.Number) value = element.GetDouble();
            else if (element.ValueKind == JsonValueKind.True) value = 1d;
            else if (element.ValueKind == JsonValueKind.False) value = 0d;
            else if (element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) value = parsed;
            else return current;

            if (type == typeof(float)) return (float)value;
            if (type == typeof(double)) return value;
            if (type == typeof(long) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long l)) return l;
            if (type == typeof(ulong) && element.ValueKind == JsonValueKind.Number && element.TryGetUInt64(out ulong ul)) return ul;
            if (double.IsNaN(value)) value = 0d;
            if (type == typeof(char)) return (char)(ushort)value;
            try
            {
                return Convert.ChangeType(Math.Truncate(value), type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return current;
            }
        }

        private static object ReadReference(JsonElement element, Type type)
        {
            // Unity's JsonUtility reads object references only from {"instanceID":N}. Only this
            // stub turns a path string into an asset through Resources.Load with the field's type,
            // and an empty path gives null.
            if (element.ValueKind == JsonValueKind.String)
            {
                string path = element.GetString();
                return string.IsNullOrEmpty(path) ? null : Resources.Load(path, type);
            }

            // An ID resolves here only if WriteReference stored it earlier in this process and its
            // object is still alive and matches the field's type; otherwise the field gets null.
            // Unity resolves an instance ID to any live object that has it, whether or not ToJson
            // wrote it.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("instanceID", out JsonElement idElement)
                && idElement.TryGetInt32(out int id) && id != 0)
            {
                lock (instances)
                {
                    if (instances.TryGetValue(id, out WeakReference<Object> reference) && reference.TryGetTarget(out Object found)
                        && found != null && type.IsInstanceOfType(found))
                    {
                        return found;
                    }
                }
            }

            return null;
        }
    }
}
