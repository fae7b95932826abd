/*
 * Reads and writes save data as JSON through System.Text.Json, reshaped to follow Unity's field
 * rules. One shared options instance carries the UnityFieldsOnly contract modifier. The modifier
 * strips properties and unsuitable fields and adds the non-public [SerializeField] fields of the
 * whole base-class chain. It also writes null strings as empty ones and lets types with no factory
 * be created uninitialized. ToJson and FromJson only pass the requested type and these options.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

namespace Base
{
    /// <summary>JSON of save data with Unity's rules: public and [SerializeField] fields only, no properties; scene objects are not saved.</summary>
    public static class SaveJson
    {
        /// <summary>
        /// Built once and shared; System.Text.Json caches each type's contract per options
        /// instance, so UnityFieldsOnly runs when a type's contract is first needed rather than on
        /// every call.
        /// </summary>
        private static readonly JsonSerializerOptions Options = CreateOptions();

        private static JsonSerializerOptions CreateOptions()
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityFieldsOnly);
            // IncludeFields makes the default contract list public fields. The named-literal
            // setting writes and reads NaN and the infinities as the strings "NaN", "Infinity" and
            // "-Infinity", which plain JSON numbers can't hold. The relaxed encoder leaves
            // non-ASCII and HTML-sensitive characters unescaped, and MaxDepth 128 doubles the
            // default nesting limit of 64.
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                TypeInfoResolver = resolver,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = 128
            };
        }

        private static void UnityFieldsOnly(JsonTypeInfo typeInfo)
        {
            // Collections, dictionaries and primitive values have no member list to change.
            if (typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            // Walks backwards so RemoveAt doesn't shift entries not yet visited. A default entry
            // survives only if it is a non-static, non-readonly field that isn't [NonSerialized],
            // is public or marked [SerializeField], and isn't of a UnityEngine.Object type; every
            // property is dropped.
            for (int i = typeInfo.Properties.Count - 1; i >= 0; i--)
            {
                var member = typeInfo.Properties[i].AttributeProvider as MemberInfo;
                bool keep = member is FieldInfo field && !field.IsStatic && !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField), true))
                    && !typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType);
                if (!keep)
                {
                    typeInfo.Properties.RemoveAt(i);
                }
            }
            // Unity also writes the non-public fields marked [SerializeField], which the default contract leaves out.
            for (var type = typeInfo.Type; type != null && type != typeof(object); type = type.BaseType)
            {
                // With DeclaredOnly and NonPublic each class yields only the fields it declares,
                // and a base class's private fields never show on the derived type, so every class
                // up to object is asked in turn.
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Fields already in the contract are skipped by name; since the walk starts at
                    // the most derived class, a derived field hides a base field of the same name.
                    if (field.IsNotSerialized || !field.IsDefined(typeof(SerializeField), true) || typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)
                        || typeInfo.Properties.Any(p => p.Name == field.Name))
                    {
                        continue;
                    }
                    // The added entry reads and writes through reflection on the field.
                    var property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    typeInfo.Properties.Add(property);
                }
            }
            // Unity writes a null string as an empty one.
            foreach (var property in typeInfo.Properties.Where(p => p.PropertyType == typeof(string) && p.Get != null))
            {
                // The original getter is captured before being replaced so the wrapper can call
                // it; only writing changes, and reading "" back gives an empty string, not null.
                var get = property.Get;
                property.Get = owner => get(owner) ?? "";
            }
            // Concrete types left without a factory get an uninitialized instance, so no
            // constructor or field initializer runs and members absent from the JSON stay zero or
            // null.
            if (typeInfo.CreateObject == null && !typeInfo.Type.IsAbstract && !typeInfo.Type.IsInterface)
            {
                var type = typeInfo.Type;
                typeInfo.CreateObject = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        /// <summary>
        /// Serializes against the given type rather than the value's runtime type, so members only
        /// a subclass declares are left out when a base type is passed.
        /// </summary>
        public static string ToJson(object value, Type type)
        {
            return JsonSerializer.Serialize(value, type, Options);
        }

        /// <summary>
        /// Returns an instance of type, or null for the JSON literal null; malformed JSON throws
        /// JsonException.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            return JsonSerializer.Deserialize(json, type, Options);
        }
    }
}
