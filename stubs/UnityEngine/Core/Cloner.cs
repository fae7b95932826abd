// Stand-in for UnityEngine (Unity engine core): the copy behind Object.Instantiate (hierarchy, serialized fields, references remapped into the clone).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Copies a game object's whole hierarchy, or a single asset, for Instantiate. CloneTree first
    /// builds every clone object and component and records each original-to-copy pair in a
    /// reference map. CopyFields then copies each component's serializable fields, replacing any
    /// reference to something inside the cloned tree with its copy. References that point outside
    /// the tree keep their original targets, and nested serializable classes are copied by value
    /// down to a depth of ten.
    /// </summary>
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Instantiate(Object original, Transform parent)
        {
            if ((object)original == null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject;
            if (source == null && original is Component component)
            {
                source = component.m_GameObject;
            }
            if (source == null)
            {
                return CloneAsset(original);
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(source, map, pairs);
            clone.m_Name = source.m_Name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
            }
            Transform t = clone.m_Transform;
            if (parent != null)
            {
                t.SetParentRaw(parent);
            }
            else
            {
                t.position = source.m_Transform.position;
                t.rotation = source.m_Transform.rotation;
            }
            t.hasChanged = true;
            clone.m_Asset = false;
            PlayerLoop.RefreshTree(clone);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject clone = new GameObject(source.m_Name, source.m_Transform is RectTransform, true);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.hideFlags = source.hideFlags;
            clone.m_Transform.CopyFrom(source.m_Transform);
            map[source] = clone;
            map[source.m_Transform] = clone.m_Transform;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component copy = clone.AddComponentRaw(c.GetType());
                if (copy == null)
                {
                    continue;
                }
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).m_Enabled = b.m_Enabled;
                }
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                GameObject childClone = CloneTree(child.m_GameObject, map, pairs);
                childClone.m_Asset = false;
                childClone.m_Transform.SetParentRaw(clone.m_Transform);
            }
            return clone;
        }

        private static Object CloneAsset(Object original)
        {
            ScriptableObject so = original as ScriptableObject;
            if (so == null)
            {
                Object copy = original.ShallowClone();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            ScriptableObject clone = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[so] = clone;
            CopyFields(so, clone, so.GetType(), map, 0);
            clone.m_Name = so.m_Name + "(Clone)";
            PlayerLoop.RegisterScriptable(clone);
            return clone;
        }

        // Fields Unity would serialize: public or [SerializeField], not static/readonly/[NonSerialized].
        // The stand-ins' own components hold their state in plain fields, so all of theirs are copied.
        private static List<FieldInfo> SerializedFields(Type type)
        {
            List<FieldInfo> fields;
            if (s_Fields.TryGetValue(type, out fields))
            {
                return fields;
            }
            fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                bool stub = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.IsInitOnly && !stub) || f.IsLiteral || f.IsNotSerialized)
                    {
                        continue;
                    }
                    if (stub || f.IsPublic || HasAttribute(f, "SerializeField") || HasAttribute(f, "SerializeReference"))
                    {
                        fields.Add(f);
                    }
                }
            }
            s_Fields[type] = fields;
            return fields;
        }

        // As Unity's deserialization does for a new component: a serialized field never stays null
        // (strings read "", arrays and lists empty, [Serializable] classes such as UnityEvents created).
        internal static void FillSerializedDefaults(object target, int depth = 0)
        {
            Type type = target.GetType();
            if (type.Assembly == typeof(Object).Assembly || depth >= MaxDepth)
            {
                return;
            }
            foreach (FieldInfo f in SerializedFields(type))
            {
                Type t = f.FieldType;
                if (f.GetValue(target) != null || typeof(Object).IsAssignableFrom(t) || !IsSerializable(t))
                {
                    continue;
                }
                if (t == typeof(string))
                {
                    f.SetValue(target, "");
                }
                else if (t.IsArray)
                {
                    f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
                }
                else if (t.IsClass && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    object value = Activator.CreateInstance(t, true);
                    FillSerializedDefaults(value, depth + 1);
                    f.SetValue(target, value);
                }
            }
        }

        private static bool HasAttribute(FieldInfo f, string name)
        {
            foreach (CustomAttributeData a in f.CustomAttributes)
            {
                string n = a.AttributeType.Name;
                if (n == name || n == name + "Attribute")
                {
                    return true;
                }
            }
            return false;
        }

        private static void CopyFields(object source, object target, Type type, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(type))
            {
                object copy;
                if (TryClone(f.GetValue(source), map, depth, out copy))
                {
                    f.SetValue(target, copy);
                }
            }
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(YieldInstruction).IsAssignableFrom(t) || t.IsPointer)
            {
                return false;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }
            if (t.IsInterface || t.IsAbstract || t.IsDefined(typeof(CompilerGeneratedAttribute), false) || (t.Namespace != null && t.Namespace.StartsWith("System")))
            {
                return false;
            }
            return (t.Attributes & TypeAttributes.Serializable) != 0 || t.Assembly == typeof(Object).Assembly;
        }

        private static bool TryClone(object value, Dictionary<object, object> map, int depth, out object copy)
        {
            copy = value;
            // A null string, array, list or plain [Serializable]-class field stays null in the
            // clone here. Unity's serializer would give the clone a new empty value instead, for
            // fields not marked [SerializeReference].
            if (value == null)
            {
                return true;
            }
            Type t = value.GetType();
            if (value is Object uo)
            {
                object mapped;
                if (map.TryGetValue(uo, out mapped))
                {
                    copy = mapped;
                }
                return true;
            }
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal)
            {
                return true;
            }
            if (depth >= MaxDepth || !IsSerializable(t))
            {
                return false;
            }
            if (t.IsArray)
            {
                Array source = (Array)value;
                Array array = Array.CreateInstance(t.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    object item;
                    if (TryClone(source.GetValue(i), map, depth + 1, out item))
                    {
                        array.SetValue(item, i);
                    }
                }
                copy = array;
                return true;
            }
            if (value is IList list && t.IsGenericType)
            {
                IList newList = (IList)Activator.CreateInstance(t);
                foreach (object element in list)
                {
                    object item;
                    TryClone(element, map, depth + 1, out item);
                    newList.Add(item);
                }
                copy = newList;
                return true;
            }
            if (t.IsValueType)
            {
                // A boxed struct: fields are copied in place on the box, remapping references it holds.
                CopyFields(value, value, t, map, depth + 1);
                return true;
            }
            object instance;
            try
            {
                instance = Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                instance = RuntimeHelpers.GetUninitializedObject(t);
            }
            // Each plain object is copied anew every time it is met, so two fields sharing one
            // instance get separate copies. Unity keeps such sharing inside one object for
            // [SerializeReference] fields.
            CopyFields(value, instance, t, map, depth + 1);
            copy = instance;
            return true;
        }
    }
}
