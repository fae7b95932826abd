// Stand-in for UnityEngine (Unity engine core): GameObject, with active state, components, tag, layer and the Find helpers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Models a game object as a Transform plus an ordered component list registered with the
    /// player loop. The Transform is kept first in that list, so GetComponent meets it before any
    /// other component. Active state is found by walking the parent chain, and the Find helpers and
    /// child searches walk the same Transform tree depth first.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Destroying;
        internal bool m_Asset;
        internal bool m_DontDestroyOnLoad;
        private string m_Tag = "Untagged";

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachTransform(rect ? new RectTransform() : new Transform());
            PlayerLoop.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    AddComponent(type);
                }
            }
        }

        // Builds an object with no lifecycle until the caller clears m_Asset (used by Instantiate).
        internal GameObject(string name, bool rect, bool building)
        {
            m_Name = name;
            m_Asset = building;
            AttachTransform(rect ? new RectTransform() : new Transform());
            PlayerLoop.RegisterGameObject(this);
        }

        private void AttachTransform(Transform t)
        {
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Insert(0, t);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return !m_Destroyed;
            }
        }

        // Active in a running scene: what the player loop needs before calling lifecycle methods.
        internal bool IsLive
        {
            get
            {
                if (m_Destroyed)
                {
                    return false;
                }
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    GameObject go = t.m_GameObject;
                    if (!go.m_ActiveSelf || go.m_Destroying || go.m_Asset)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal bool IsAssetTree
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (t.m_GameObject.m_Asset)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any other string is stored as given. Unity rejects a tag that is not defined in the
            // project's tag list.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            PlayerLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }
                return m_Transform;
            }
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Console.Error.WriteLine("AddComponent asking for invalid type " + componentType.FullName);
                return null;
            }
            foreach (Attribute a in componentType.GetCustomAttributes(true))
            {
                if (a.GetType().Name != "RequireComponent" && a.GetType().Name != "RequireComponentAttribute")
                {
                    continue;
                }
                foreach (FieldInfo f in a.GetType().GetFields())
                {
                    if (f.FieldType == typeof(Type) && f.GetValue(a) is Type required && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            // No [DisallowMultipleComponent] check is made here, so a second instance is added
            // where Unity refuses it.
            Component c = AddComponentRaw(componentType);
            if (c is Behaviour b)
            {
                PlayerLoop.Refresh(b);
            }
            return c;
        }

        internal Component AddComponentRaw(Type componentType)
        {
            Component c;
            try
            {
                // Unity builds a component without a parameterless constructor without running one.
                c = componentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                    ? (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(componentType)
                    : (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e)
            {
                PlayerLoop.LogException(e.InnerException ?? e);
                return null;
            }
            c.m_GameObject = this;
            Cloner.FillSerializedDefaults(c);
            m_Components.Add(c);
            if (c is Behaviour b)
            {
                PlayerLoop.RegisterBehaviour(b);
            }
            return c;
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = m_Transform;
            replacement.m_GameObject = this;
            replacement.m_Parent = old.m_Parent;
            replacement.CopyFrom(old);
            replacement.m_Children.AddRange(old.m_Children);
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = replacement;
            }
            List<Transform> siblings = old.m_Parent != null ? old.m_Parent.m_Children : PlayerLoop.s_Roots;
            int index = PlayerLoop.IndexOfRef(siblings, old);
            if (index >= 0)
            {
                siblings[index] = replacement;
            }
            m_Components[PlayerLoop.IndexOfRef(m_Components, old)] = replacement;
            m_Transform = replacement;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            object c = GetComponent(typeof(T));
            return c == null ? default(T) : (T)c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            object c = GetComponentInChildren(typeof(T), includeInactive);
            return c == null ? default(T) : (T)c;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return null;
            }
            Component c = GetComponent(type);
            if (c != null)
            {
                return c;
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(this, includeInactive, results);
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T t)
                {
                    results.Add(t);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                CollectInChildren(child.m_GameObject, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            object c = GetComponentInParent(typeof(T), includeInactive);
            return c == null ? default(T) : (T)c;
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                Component c = go.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            List<T> list = results;
            list.Clear();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is T item)
                    {
                        list.Add(item);
                    }
                }
            }
        }

        public static GameObject Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (Transform root in PlayerLoop.s_Roots.ToArray())
                {
                    if (root.m_GameObject.m_Name != parts[0] || !root.m_GameObject.IsLive)
                    {
                        continue;
                    }
                    Transform found = parts.Length == 1 ? root : root.Find(string.Join("/", parts, 1, parts.Length - 1));
                    if (found != null && found.m_GameObject.IsLive)
                    {
                        return found.m_GameObject;
                    }
                }
                return null;
            }
            foreach (GameObject go in PlayerLoop.s_GameObjects)
            {
                if (go.m_Name == name && go.IsLive)
                {
                    return go;
                }
            }
            return null;
        }

        // Mesh and collider components come from the other stand-in modules, looked up by name.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // A Cylinder gets a MeshCollider here, while Unity gives its Cylinder primitive a
            // CapsuleCollider.
            string collider = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Capsule ? "CapsuleCollider" : type == PrimitiveType.Cube ? "BoxCollider" : "MeshCollider";
            foreach (string typeName in new[] { "MeshFilter", "MeshRenderer", collider })
            {
                Type t = typeof(Object).Assembly.GetType("UnityEngine." + typeName);
                if (t != null)
                {
                    go.AddComponent(t);
                }
            }
            return go;
        }
    }
}
