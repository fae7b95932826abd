// Stand-in for UnityEngine (Unity engine core): JsonUtility, serializing the fields Unity would serialize, by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        private static readonly JsonDocumentOptions ParseOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            JsonObject root = WriteObject(obj, obj.GetType(), 0);
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            object obj = CreateDefault(type);
            JsonObject root = Parse(json);
            ReadObject(root, ref obj, type, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            object obj = objectToOverwrite;
            ReadObject(Parse(json), ref obj, obj.GetType(), 0);
        }

        private static JsonObject Parse(string json)
        {
            // Malformed text makes JsonNode.Parse throw a JsonException, which is not an
            // ArgumentException. Unity reports a JSON parse error as an ArgumentException. This
            // stub also accepts trailing commas and skips comments.
            JsonNode node = JsonNode.Parse(json, null, ParseOptions);
            if (node is JsonObject o)
            {
                return o;
            }
            throw new ArgumentException("JSON must represent an object type.");
        }

        // The fields Unity serializes: public or [SerializeField], not static/readonly/[NonSerialized], base classes first (the engine's own classes hold none).
        internal static List<FieldInfo> SerializedFields(Type type)
        {
            List<FieldInfo> result = new List<FieldInfo>();
            Stack<Type> chain = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                chain.Push(t);
            }
            while (chain.Count > 0)
            {
                Type t = chain.Pop();
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
                    {
                        continue;
                    }
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    if (f.Name.Contains('<') && f.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    if (!IsSerializableType(f.FieldType, true))
                    {
                        continue;
                    }
                    result.Add(f);
                }
            }
            return result;
        }

        private static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type == typeof(decimal))
            {
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (allowCollection)
            {
                Type element = ElementType(type);
                if (element != null)
                {
                    return IsSerializableType(element, false);
                }
            }
            if (type.IsArray || type.IsAbstract || type.IsInterface || type.IsPointer || type == typeof(object) || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                return false;
            }
            if (type.IsValueType && type.Namespace == "UnityEngine")
            {
                return true;
            }
            return type.IsSerializable;
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }

        private static JsonObject WriteObject(object obj, Type type, int depth)
        {
            JsonObject node = new JsonObject();
            if (depth > MaxDepth)
            {
                return node;
            }
            foreach (FieldInfo f in SerializedFields(type))
            {
                node[f.Name] = WriteValue(f.GetValue(obj), f.FieldType, depth + 1);
            }
            return node;
        }

        private static JsonNode WriteValue(object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                return JsonValue.Create((string)value ?? string.Empty);
            }
            if (type.IsEnum)
            {
                return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return JsonValue.Create((bool)value);
            }
            if (type == typeof(float) || type == typeof(double))
            {
                // JSON has no NaN or infinity: those are written as strings, which the reader parses back.
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    return JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
                }
                return type == typeof(float) ? JsonValue.Create((float)value) : JsonValue.Create(d);
            }
            if (type == typeof(char))
            {
                return JsonValue.Create((int)(char)value);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (type == typeof(ulong))
                {
                    return JsonValue.Create((ulong)value);
                }
                return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object o = value as Object;
                JsonObject reference = new JsonObject();
                reference["instanceID"] = o == null ? 0 : o.GetInstanceID();
                return reference;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                JsonArray array = new JsonArray();
                if (value is IList list && depth <= MaxDepth)
                {
                    foreach (object item in list)
                    {
                        array.Add(WriteValue(item, element, depth + 1));
                    }
                }
                return array;
            }
            // Unity has no null for nested serializable classes: a null one is written with its default fields.
            if (value == null)
            {
                value = depth <= MaxDepth ? CreateDefault(type) : null;
                if (value == null)
                {
                    return new JsonObject();
                }
            }
            return WriteObject(value, type, depth);
        }

        private static void ReadObject(JsonObject node, ref object obj, Type type, int depth)
        {
            if (depth > MaxDepth)
            {
                return;
            }
            foreach (FieldInfo f in SerializedFields(type))
            {
                if (!node.TryGetPropertyValue(f.Name, out JsonNode value) || value == null)
                {
                    continue;
                }
                object current = f.GetValue(obj);
                if (TryReadValue(value, f.FieldType, current, depth + 1, out object result))
                {
                    f.SetValue(obj, result);
                }
            }
        }

        private static bool TryReadValue(JsonNode node, Type type, object current, int depth, out object result)
        {
            result = null;
            try
            {
                // An asset reference: a data file of Resources names the asset by its path there (a reference that ToJson wrote is not read back).
                if (typeof(Object).IsAssignableFrom(type))
                {
                    result = node is JsonValue path && path.GetValueKind() == JsonValueKind.String ? Resources.Load(path.GetValue<string>(), type) : null;
                    return result != null;
                }
                if (type == typeof(string))
                {
                    result = node is JsonValue sv && sv.GetValueKind() == JsonValueKind.String ? sv.GetValue<string>() : node.ToJsonString();
                    return true;
                }
                if (type == typeof(bool))
                {
                    JsonValueKind kind = node.GetValueKind();
                    if (kind == JsonValueKind.True || kind == JsonValueKind.False)
                    {
                        result = node.GetValue<bool>();
                    }
                    else
                    {
                        result = ReadNumber(node) != 0d;
                    }
                    return true;
                }
                if (type.IsEnum)
                {
                    if (node.GetValueKind() == JsonValueKind.String)
                    {
                        result = Enum.Parse(type, node.GetValue<string>(), true);
                    }
                    else
                    {
                        result = Enum.ToObject(type, (long)ReadNumber(node));
                    }
                    return true;
                }
                if (type == typeof(char))
                {
                    result = node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>()[0] : (char)(int)ReadNumber(node);
                    return true;
                }
                if (type.IsPrimitive || type == typeof(decimal))
                {
                    result = Convert.ChangeType(ReadNumber(node), type, CultureInfo.InvariantCulture);
                    return true;
                }
                Type element = ElementType(type);
                if (element != null)
                {
                    if (!(node is JsonArray array))
                    {
                        return false;
                    }
                    IList items = type.IsArray ? Array.CreateInstance(element, array.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < array.Count; i++)
                    {
                        object item = null;
                        if (array[i] != null)
                        {
                            TryReadValue(array[i], element, null, depth + 1, out item);
                        }
                        if (item == null && element.IsValueType)
                        {
                            item = Activator.CreateInstance(element);
                        }
                        if (type.IsArray)
                        {
                            items[i] = item;
                        }
                        else
                        {
                            items.Add(item);
                        }
                    }
                    result = items;
                    return true;
                }
                if (node is JsonObject obj)
                {
                    object target = current ?? CreateDefault(type);
                    if (target == null)
                    {
                        return false;
                    }
                    ReadObject(obj, ref target, type, depth);
                    result = target;
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
            return false;
        }

        private static double ReadNumber(JsonNode node)
        {
            if (node.GetValueKind() == JsonValueKind.String)
            {
                return double.Parse(node.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return node.GetValue<double>();
        }

        private static object CreateDefault(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            if (type.IsAbstract || type.IsInterface)
            {
                return null;
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null)
            {
                return ctor.Invoke(null);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
