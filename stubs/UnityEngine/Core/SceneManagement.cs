// Stands in for the Unity engine: scenes, which the host registers by name as builders of their objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private bool allowActivation = true;

        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        /// <summary>
        /// The value is stored but never read, so async loads here are not ordered by priority as
        /// they are in Unity.
        /// </summary>
        public int priority { get; set; }

        public bool allowSceneActivation
        {
            get => allowActivation;
            set => allowActivation = value;
        }

        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public string name => SceneManager.NameOf(handle);
        /// <summary>
        /// This is always built from the scene name under a fixed folder, not from where a real
        /// scene asset lies as in Unity.
        /// </summary>
        public string path => "Assets/Scenes/" + name + ".unity";

        public bool IsValid() => handle != 0;

        public override bool Equals(object other) => other is Scene scene && scene.handle == handle;
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        private static readonly List<string> registeredNames = new List<string>();
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly Dictionary<int, string> loadedNames = new Dictionary<int, string>();
        private static readonly List<(string name, AsyncOperation operation)> pendingAsync = new List<(string, AsyncOperation)>();
        private static int nextHandle = 1;
        private static int activeHandle;
        private static string pendingLoad;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static int ActiveHandle => activeHandle;

        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        /// <summary>
        /// The mode is ignored. Every load replaces the active scene and reports Single, so unlike
        /// Unity there are no additive scenes.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }

            // As in Unity, the load happens at the end of the current frame.
            pendingLoad = sceneName;
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadScene(registeredNames[sceneBuildIndex]);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        /// <summary>
        /// The mode is ignored here as well. The load later goes through LoadNow as a single-scene
        /// load.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }

            var operation = new AsyncOperation();
            pendingAsync.Add((sceneName, operation));
            return operation;
        }

        internal static bool IsRegistered(string sceneName) => builders.ContainsKey(sceneName);

        internal static void Register(string sceneName, Action builder)
        {
            if (!builders.ContainsKey(sceneName))
            {
                registeredNames.Add(sceneName);
            }

            builders[sceneName] = builder;
        }

        internal static string NameOf(int handle)
        {
            if (handle == DontDestroyOnLoadHandle)
            {
                return "DontDestroyOnLoad";
            }

            return loadedNames.TryGetValue(handle, out string name) ? name : "";
        }

        /// <summary>Async loads move on a step each frame; a held one stops at 0.9 as in Unity.</summary>
        internal static void AdvanceAsyncLoads()
        {
            for (int i = 0; i < pendingAsync.Count; i++)
            {
                AsyncOperation operation = pendingAsync[i].operation;
                // Progress climbs by a fixed 0.3 per frame, not by real loading work: 0.3, then
                // 0.6, then capped at 0.9. An unheld load is therefore picked up on the third
                // frame, but only if no LoadScene is pending. At most one async load is activated
                // per frame, and it runs at that frame's end.
                operation.progress = Mathf.Min(0.9f, operation.progress + 0.3f);
                if (operation.progress >= 0.9f && operation.allowSceneActivation && pendingLoad == null)
                {
                    pendingLoad = pendingAsync[i].name;
                    pendingAsync.RemoveAt(i);
                    completing = operation;
                    return;
                }
            }
        }

        private static AsyncOperation completing;

        /// <summary>Performs the load asked for this frame, if any.</summary>
        internal static void ProcessPendingLoad()
        {
            if (pendingLoad == null)
            {
                return;
            }

            string sceneName = pendingLoad;
            pendingLoad = null;
            AsyncOperation operation = completing;
            completing = null;
            LoadNow(sceneName);
            operation?.Complete();
        }

        internal static void LoadNow(string sceneName)
        {
            Scene previous = GetActiveScene();
            if (activeHandle != 0)
            {
                World.DestroyScene(activeHandle);
                sceneUnloaded?.Invoke(previous);
                loadedNames.Remove(activeHandle);
            }

            int handle = nextHandle++;
            loadedNames[handle] = sceneName;
            activeHandle = handle;
            World.BuildScene(handle, builders[sceneName]);
            Scene loaded = new Scene(handle);
            activeSceneChanged?.Invoke(previous, loaded);
            sceneLoaded?.Invoke(loaded, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            registeredNames.Clear();
            builders.Clear();
            loadedNames.Clear();
            pendingAsync.Clear();
            pendingLoad = null;
            completing = null;
            activeHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
