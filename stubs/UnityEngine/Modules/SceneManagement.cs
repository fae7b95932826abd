// Stand-in for UnityEngine.SceneManagement (Unity scene manager) and AsyncOperation: scenes are built by code the host registers; loading destroys the previous scene's objects.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            progress = 1f;
            isDone = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }
        public string name => SceneManager.Info(this)?.name;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public int handle;
            public string name;
            public Action build;
        }

        private sealed class Pending
        {
            public SceneInfo scene;
            public AsyncOperation operation;
            public int steps;
        }

        private static readonly List<SceneInfo> Registered = new List<SceneInfo>();
        private static readonly List<Pending> Queue = new List<Pending>();
        private static SceneInfo active;
        private static int nextHandle;
        private static GameObject runner;

        internal static void Register(string sceneName, Action build)
        {
            SceneInfo info = Registered.Find(s => s.name == sceneName);
            if (info == null)
            {
                info = new SceneInfo { handle = ++nextHandle, name = sceneName };
                Registered.Add(info);
            }
            info.build = build;
        }

        internal static SceneInfo Info(Scene scene)
        {
            if (scene.m_Handle == 0)
            {
                return null;
            }
            foreach (SceneInfo s in Registered)
            {
                if (s.handle == scene.m_Handle)
                {
                    return s;
                }
            }
            return active != null && active.handle == scene.m_Handle ? active : null;
        }

        private static SceneInfo Active
        {
            get
            {
                // The runner only dies when the player loop is reset: the scenes go with it.
                if ((object)runner != null && runner == null)
                {
                    Reset();
                }
                if (active == null)
                {
                    // Before any scene is loaded the objects the host builds live in an untitled scene.
                    active = new SceneInfo { handle = ++nextHandle, name = string.Empty };
                }
                return active;
            }
        }

        public static Scene GetActiveScene() => new Scene(Active.handle);

        private static SceneInfo Find(string sceneName)
        {
            SceneInfo info = Registered.Find(s => s.name == sceneName || s.name.EndsWith("/" + sceneName, StringComparison.Ordinal));
            if (info == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            }
            return info;
        }

        // As in Unity, a scene asked for with LoadScene is loaded during the next frame.
        public static void LoadScene(string sceneName) => Enqueue(Find(sceneName), 1);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Enqueue(Find(sceneName), 0);

        private static AsyncOperation Enqueue(SceneInfo scene, int steps)
        {
            if (scene == null)
            {
                return null;
            }
            if (Active != null && runner == null)
            {
                runner = ModuleRunner.Ensure();
            }
            AsyncOperation operation = new AsyncOperation();
            Queue.Add(new Pending { scene = scene, operation = operation, steps = steps });
            return operation;
        }

        // Called once a frame: an asynchronous load reports progress for a frame, then waits for allowSceneActivation.
        internal static void Step()
        {
            while (Queue.Count > 0)
            {
                Pending p = Queue[0];
                if (p.steps == 0)
                {
                    // An asynchronous load here reaches 0.9 after one frame and may finish on the
                    // next, while Unity's progress climbs as data loads; as in Unity, 0.9 is where
                    // it stops while allowSceneActivation is false.
                    p.steps = 1;
                    p.operation.progress = 0.9f;
                    return;
                }
                if (!p.operation.allowSceneActivation)
                {
                    return;
                }
                Queue.RemoveAt(0);
                Load(p.scene);
                p.operation.Complete();
            }
        }

        private static void Load(SceneInfo info)
        {
            foreach (GameObject go in StandIn.PlayerLoop.SceneRoots())
            {
                if (!go.m_DontDestroyOnLoad && go != runner)
                {
                    Object.DestroyImmediate(go);
                }
            }
            active = info;
            try
            {
                info.build?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (!runtimeInitialized)
            {
                runtimeInitialized = true;
                RunRuntimeInitializeMethods();
            }
        }

        // Unity calls the static [RuntimeInitializeOnLoadMethod] methods once the first scene has loaded (AfterSceneLoad, the default).
        private static bool runtimeInitialized;

        private static void RunRuntimeInitializeMethods()
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !Array.Exists(assembly.GetReferencedAssemblies(), a => a.Name == typeof(Object).Assembly.GetName().Name))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attribute = (RuntimeInitializeOnLoadMethodAttribute)Attribute.GetCustomAttribute(method, typeof(RuntimeInitializeOnLoadMethodAttribute));
                        // The attribute's load type is not checked here, so every such method runs
                        // after the first scene is built, unlike Unity, which runs
                        // BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen and
                        // SubsystemRegistration methods before the scene loads.
                        if (attribute != null && method.GetParameters().Length == 0)
                        {
                            method.Invoke(null, null);
                        }
                    }
                }
            }
        }

        private static void Reset()
        {
            Queue.Clear();
            active = null;
            runner = null;
            runtimeInitialized = false;
        }
    }

}

namespace UnityEngine
{
    // A hidden object kept across scenes whose Update does, each frame, the engine work that has no component of its own.
    internal sealed class ModuleRunner : MonoBehaviour
    {
        private static GameObject s_Instance;

        internal static GameObject Ensure()
        {
            if (s_Instance == null)
            {
                s_Instance = new GameObject("[StandIn Modules]");
                s_Instance.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(s_Instance);
                s_Instance.AddComponent<ModuleRunner>();
            }
            return s_Instance;
        }

        private void Update()
        {
            SceneManager.Step();
            CullingGroup.UpdateAll();
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        // The host gives the code that builds a scene's objects; SceneManager calls it when the scene loads.
        public static void RegisterScene(string sceneName, Action build)
        {
            SceneManager.Register(sceneName, build);
        }

        // Loads a registered scene now, as if the previous frame had asked for it.
        public static void LoadSceneNow(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            SceneManager.Step();
        }
    }
}
