// Stand-in for the Unity player loop (the engine host): own class, not a Unity API. Runs frames, lifecycle methods, coroutines and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        private enum Phase
        {
            Normal,
            EndOfFrame
        }

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<Transform> s_Roots = new List<Transform>();
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        internal static readonly List<ScriptableObject> s_Scriptables = new List<ScriptableObject>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> s_DestroyQueue = new List<KeyValuePair<Object, double>>();
        private static readonly HashSet<object> s_InDestroy = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.s_InFrame = true;
            Time.s_UnscaledDeltaTime = deltaTime;
            Time.s_UnscaledTime += deltaTime;
            Time.s_DeltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;
            Prune();
            RunStarts();
            while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1E-06)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    RunPhase("FixedUpdate");
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
            RunStarts();
            RunPhase("Update");
            RunCoroutines(Phase.Normal);
            RunPhase("LateUpdate");
            ProcessDestroys();
            RunCoroutines(Phase.EndOfFrame);
            ProcessDestroys();
            Time.s_InFrame = false;
        }

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                Frame(deltaTime);
            }
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f)
        {
            Run((int)Math.Ceiling(seconds / deltaTime - 1E-04), deltaTime);
        }

        public static void SetField(object target, string fieldName, object value)
        {
            Type type = target.GetType();
            FieldInfo field = FindField(type, fieldName);
            if (field != null)
            {
                field.SetValue(target, Convert(value, field.FieldType));
                return;
            }
            PropertyInfo property = FindProperty(type, fieldName);
            if (property == null || !property.CanWrite)
            {
                throw new ArgumentException("No field " + fieldName + " on " + type.FullName);
            }
            property.SetValue(target, Convert(value, property.PropertyType));
        }

        public static T GetField<T>(object target, string fieldName)
        {
            Type type = target.GetType();
            FieldInfo field = FindField(type, fieldName);
            if (field != null)
            {
                return (T)field.GetValue(target);
            }
            PropertyInfo property = FindProperty(type, fieldName);
            if (property == null)
            {
                throw new ArgumentException("No field " + fieldName + " on " + type.FullName);
            }
            return (T)property.GetValue(target);
        }

        public static void Reset()
        {
            for (int pass = 0; pass < 4 && (s_Roots.Count > 0 || s_Scriptables.Count > 0); pass++)
            {
                foreach (Transform root in s_Roots.ToArray())
                {
                    DestroyNow(root.m_GameObject);
                }
                foreach (ScriptableObject so in s_Scriptables.ToArray())
                {
                    DestroyNow(so);
                }
            }
            foreach (GameObject go in s_GameObjects)
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                }
            }
            s_GameObjects.Clear();
            s_Roots.Clear();
            s_Behaviours.Clear();
            s_Scriptables.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            s_InDestroy.Clear();
            Time.ResetClock();
            ResetModules();
        }

        // Other stand-in modules clear their own state here (scenes, registered assets...).
        static partial void ResetModules();

        // Live root objects of the running scene, in hierarchy order.
        internal static List<GameObject> SceneRoots()
        {
            List<GameObject> list = new List<GameObject>();
            foreach (Transform t in s_Roots)
            {
                if (!t.m_GameObject.m_Asset && !t.m_GameObject.m_Destroyed)
                {
                    list.Add(t.m_GameObject);
                }
            }
            return list;
        }

        internal static void LogException(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
            }
            if (value is IConvertible && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)))
            {
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is Array array && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in array)
                {
                    list.Add(item);
                }
                return list;
            }
            return value;
        }

        // Engine objects compare equal once destroyed, so lists of them are searched by reference.
        internal static int IndexOfRef<T>(List<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = IndexOfRef(list, item);
            if (i >= 0)
            {
                list.RemoveAt(i);
            }
        }

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
            s_Roots.Add(go.m_Transform);
        }

        internal static void RegisterBehaviour(Behaviour b)
        {
            s_Behaviours.Add(b);
        }

        internal static void RegisterScriptable(ScriptableObject so)
        {
            s_Scriptables.Add(so);
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || go.IsAssetTree || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.m_Components)
                {
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed)
                    {
                        found.Add(c);
                        if (firstOnly)
                        {
                            return found;
                        }
                    }
                }
                if (firstOnly && found.Count > 0)
                {
                    return found;
                }
            }
            foreach (ScriptableObject so in s_Scriptables)
            {
                if (type.IsInstanceOfType(so) && !so.m_Destroyed)
                {
                    found.Add(so);
                }
            }
            return found;
        }

        // The most derived parameterless method of that name, private or inherited, as Unity finds its messages.
        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_Methods.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_Methods[type] = byName;
            }
            string key = parameterCount == 0 ? name : name + "/1";
            MethodInfo method;
            if (byName.TryGetValue(key, out method))
            {
                return method;
            }
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract && m.GetParameters().Length == parameterCount)
                    {
                        method = m;
                        break;
                    }
                }
                if (method != null)
                {
                    break;
                }
            }
            byName[key] = method;
            return method;
        }

        internal static object Call(Object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e);
                return null;
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour b)
                {
                    Refresh(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                RefreshTree(child.m_GameObject);
            }
        }

        // Brings one behaviour's Awake/OnEnable/OnDisable state in line with its object and enabled flag.
        internal static void Refresh(Behaviour b)
        {
            GameObject go = b.m_GameObject;
            if (b.m_Destroyed || go == null)
            {
                return;
            }
            if (!go.IsLive)
            {
                if (b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = false;
                    Call(b, "OnDisable");
                }
                if (b is MonoBehaviour mb)
                {
                    StopCoroutines(mb);
                }
                return;
            }
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(b, "Awake");
                if (b.m_Destroyed || !go.IsLive)
                {
                    return;
                }
            }
            if (b.m_Enabled && !b.m_EnabledCalled)
            {
                b.m_EnabledCalled = true;
                Call(b, "OnEnable");
            }
            else if (!b.m_Enabled && b.m_EnabledCalled)
            {
                b.m_EnabledCalled = false;
                Call(b, "OnDisable");
            }
        }

        private static void Prune()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
        }

        private static void RunStarts()
        {
            for (int i = 0; i < s_Behaviours.Count; i++)
            {
                Behaviour b = s_Behaviours[i];
                if (!b.m_Destroyed && b.m_EnabledCalled && !b.m_Started)
                {
                    b.m_Started = true;
                    IEnumerator routine = Call(b, "Start") as IEnumerator;
                    if (routine != null && b is MonoBehaviour mb)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
        }

        private static void RunPhase(string method)
        {
            foreach (Behaviour b in s_Behaviours.ToArray())
            {
                if (!b.m_Destroyed && b.m_EnabledCalled && b.m_Started)
                {
                    Call(b, method);
                }
            }
        }

        // An engine message with one argument (OnApplicationFocus, OnApplicationPause) to every enabled behaviour.
        internal static void SendToAll(string method, object argument)
        {
            foreach (Behaviour b in s_Behaviours.ToArray())
            {
                MethodInfo m = b.m_Destroyed || !b.m_EnabledCalled || !(b is MonoBehaviour) ? null : FindMethod(b.GetType(), method, 1);
                if (m == null)
                {
                    continue;
                }
                try
                {
                    m.Invoke(b, new[] { argument });
                }
                catch (TargetInvocationException e)
                {
                    LogException(e);
                }
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            s_DestroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + delay));
        }

        private static void ProcessDestroys()
        {
            int i = 0;
            while (i < s_DestroyQueue.Count)
            {
                KeyValuePair<Object, double> entry = s_DestroyQueue[i];
                if (entry.Value <= Time.s_Time)
                {
                    s_DestroyQueue.RemoveAt(i);
                    DestroyNow(entry.Key);
                }
                else
                {
                    i++;
                }
            }
            Prune();
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed || !s_InDestroy.Add(obj))
            {
                return;
            }
            try
            {
                if (obj is GameObject go)
                {
                    DestroyGameObject(go);
                }
                else if (obj is Transform)
                {
                    Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                }
                else if (obj is Component c)
                {
                    DestroyComponent(c);
                }
                else if (obj is ScriptableObject so)
                {
                    Call(so, "OnDisable");
                    Call(so, "OnDestroy");
                    so.m_Destroyed = true;
                    RemoveRef(s_Scriptables, so);
                }
                else
                {
                    obj.m_Destroyed = true;
                }
            }
            finally
            {
                s_InDestroy.Remove(obj);
            }
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
            {
                Collect(child.m_GameObject, all);
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
            {
                g.m_Destroying = true;
            }
            RefreshTree(go);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed)
                    {
                        Call(b, "OnDestroy");
                    }
                }
            }
            Transform t = go.m_Transform;
            if (t.m_Parent != null)
            {
                RemoveRef(t.m_Parent.m_Children, t);
            }
            else
            {
                RemoveRef(s_Roots, t);
            }
            all.Clear();
            Collect(go, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb)
                    {
                        StopCoroutines(mb);
                    }
                }
                g.m_Destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = false;
                    Call(b, "OnDisable");
                }
                if (b is MonoBehaviour mb)
                {
                    StopCoroutines(mb);
                }
                if (b.m_Awoken)
                {
                    Call(b, "OnDestroy");
                }
            }
            c.m_Destroyed = true;
            if (c.m_GameObject != null)
            {
                RemoveRef(c.m_GameObject.m_Components, c);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.IsLive)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void FinishCoroutine(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_Wait = null;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines)
            {
                if (co.m_Owner == (object)owner && !co.m_Done)
                {
                    FinishCoroutine(co);
                }
            }
        }

        // Runs a coroutine until its next yield; nested enumerators run inside it, as Unity does.
        private static void Step(Coroutine co)
        {
            co.m_LastStepFrame = Time.frameCount;
            co.m_Wait = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack[co.m_Stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    FinishCoroutine(co);
                    return;
                }
                if (co.m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    co.m_Stack.RemoveAt(co.m_Stack.Count - 1);
                    if (co.m_Stack.Count == 0)
                    {
                        FinishCoroutine(co);
                        ResumeWaiters(co);
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.m_Stack.Add(nested);
                    continue;
                }
                co.m_Wait = current;
                if (current is WaitForSeconds wait)
                {
                    co.m_ResumeTime = Time.s_Time + wait.m_Seconds;
                }
                return;
            }
        }

        // A coroutine that yielded another one goes on in the frame that one ends, as in Unity.
        private static void ResumeWaiters(Coroutine finished)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (!co.m_Done && co.m_Wait == finished && !Time.s_InFixedStep)
                {
                    Step(co);
                }
            }
        }

        private static bool IsReady(Coroutine co, Phase phase)
        {
            object wait = co.m_Wait;
            if (phase == Phase.EndOfFrame)
            {
                return wait is WaitForEndOfFrame;
            }
            if (wait is WaitForEndOfFrame || co.m_LastStepFrame == Time.frameCount)
            {
                return false;
            }
            if (wait is WaitForSeconds)
            {
                return Time.s_Time >= co.m_ResumeTime;
            }
            if (wait is Coroutine other)
            {
                return other.m_Done;
            }
            if (wait != null)
            {
                PropertyInfo isDone = wait.GetType().GetProperty("isDone");
                if (isDone != null && isDone.PropertyType == typeof(bool))
                {
                    return (bool)isDone.GetValue(wait);
                }
            }
            // Any other yielded object without an isDone flag, WaitForFixedUpdate included, gets
            // here and resumes after Update in a later frame. Unity instead resumes a
            // WaitForFixedUpdate right after its next FixedUpdate step, so in this stub such code
            // runs one phase later than in Unity.
            return true;
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done)
                {
                    continue;
                }
                if (co.m_Owner.m_Destroyed)
                {
                    FinishCoroutine(co);
                    continue;
                }
                if (IsReady(co, phase))
                {
                    Step(co);
                }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }
    }
}
