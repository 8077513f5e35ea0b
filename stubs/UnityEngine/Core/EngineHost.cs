// Stands in for the Unity engine: the host's side of the engine, the frame loop that drives every script.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        private static float fixedAccumulator;

        /// <summary>Frames per simulated second.</summary>
        public static int FrameRate { get; set; } = 60;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        static partial void InputBeginFrame();
        static partial void PhysicsStep(float dt);
        static partial void NavigationUpdate(float dt);
        static partial void MediaUpdate(float dt, float unscaledDt);
        static partial void ModulesReset();

        /// <summary>Adds a scene the game can load by name; the builder makes its objects.</summary>
        public static void RegisterScene(string sceneName, Action builder)
        {
            SceneManager.Register(sceneName, builder);
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods around loading the first scene.</summary>
        public static void Boot(string firstScene, params Assembly[] gameAssemblies)
        {
            // Every initializer whose load type is not AfterSceneLoad runs in this one pass, in
            // the order reflection found them. Unity instead runs them grouped by load type, each
            // group at its own point in startup.
            List<MethodInfo> methods = FindInitializers(gameAssemblies);
            RunInitializers(methods, loadType => loadType != RuntimeInitializeLoadType.AfterSceneLoad);
            if (firstScene != null)
            {
                SceneManager.LoadNow(firstScene);
            }

            RunInitializers(methods, loadType => loadType == RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Makes a prefab asset: a GameObject outside every scene, copied by Instantiate.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            World.CreatingPrefab = true;
            try
            {
                return new GameObject(name, components);
            }
            finally
            {
                World.CreatingPrefab = false;
            }
        }

        /// <summary>Runs one frame: input, fixed steps with physics, Start, Update, coroutines, LateUpdate, destroys, loads.</summary>
        public static void Step()
        {
            float frame = 1f / FrameRate;
            Time.frameCount++;
            Time.unscaledDeltaTime = frame;
            Time.unscaledTime += frame;
            Time.deltaTime = frame * Time.timeScale;
            Time.time += Time.deltaTime;

            InputBeginFrame();
            World.RunStarts();

            fixedAccumulator += Time.deltaTime;
            float fixedStep = Time.fixedDeltaTime;
            float frameDelta = Time.deltaTime;
            // Frame time here is simulated, 1/FrameRate scaled by timeScale, and no cap like
            // Unity's Time.maximumDeltaTime limits how many fixed steps one frame runs. For
            // example, at 60 frames, timeScale 1 and a fixedDeltaTime of 0.02, the first frame
            // runs no step. The next five frames run one step each, and the 1e-6 slack lets the
            // sixth frame's accumulated 0.02 count.
            while (fixedAccumulator >= fixedStep - 1e-6f)
            {
                fixedAccumulator -= fixedStep;
                Time.fixedTime += fixedStep;
                Time.deltaTime = fixedStep;
                Time.inFixedTimeStep = true;
                World.RunPass("FixedUpdate");
                PhysicsStep(fixedStep);
                Coroutines.Resume(Coroutines.Phase.FixedUpdate);
                Time.inFixedTimeStep = false;
            }

            Time.deltaTime = frameDelta;
            World.RunStarts();
            World.RunPass("Update");
            Coroutines.Resume(Coroutines.Phase.Update);
            SceneManager.AdvanceAsyncLoads();
            NavigationUpdate(Time.deltaTime);
            MediaUpdate(Time.deltaTime, Time.unscaledDeltaTime);
            World.RunPass("LateUpdate");
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            World.ProcessDestroys();
            SceneManager.ProcessPendingLoad();
        }

        public static void RunSeconds(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * FrameRate));
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                Step();
            }
        }

        /// <summary>Runs frames until the condition holds or the time runs out; true when it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(maxSeconds * FrameRate));
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                if (condition())
                {
                    return true;
                }

                Step();
            }

            return condition();
        }

        /// <summary>Destroys every object and forgets scenes, time and module state (for tests).</summary>
        public static void ResetWorld()
        {
            World.Clear();
            Coroutines.Clear();
            SceneManager.Reset();
            Time.ResetClock();
            fixedAccumulator = 0f;
            QuitRequested = false;
            ExitCode = 0;
            ModulesReset();
        }

        internal static void RequestQuit(int exitCode)
        {
            World.Broadcast("OnApplicationQuit");
            QuitRequested = true;
            ExitCode = exitCode;
        }

        private static List<MethodInfo> FindInitializers(Assembly[] gameAssemblies)
        {
            var methods = new List<MethodInfo>();
            IEnumerable<Assembly> assemblies = gameAssemblies != null && gameAssemblies.Length > 0 ? gameAssemblies : AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = Array.FindAll(exception.Types, type => type != null);
                }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                        {
                            methods.Add(method);
                        }
                    }
                }
            }

            return methods;
        }

        private static void RunInitializers(List<MethodInfo> methods, Func<RuntimeInitializeLoadType, bool> when)
        {
            foreach (MethodInfo method in methods)
            {
                var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (when(attribute.loadType))
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException exception)
                    {
                        Debug.LogException(exception.InnerException ?? exception);
                    }
                }
            }
        }
    }
}
