// Stands in for the Unity engine: the registry of live objects and the lifecycle messages sent to scripts.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Holds the registered GameObjects and MonoBehaviours and runs their lifecycle. Components are
    /// brought in line with activeInHierarchy by sending Awake, OnEnable and OnDisable. While
    /// activation is suspended, as during BuildScene, only the affected roots are remembered, and
    /// they are refreshed once the last ResumeActivation runs. Message methods are found by
    /// reflection up the base types and compiled once per type and name, and any exceptions they
    /// throw are logged. Frame passes walk the behaviours sorted by DefaultExecutionOrder and then
    /// by creation order. Destruction sends OnDisable before OnDestroy and recurses through
    /// children, and delayed destroys wait in a queue until they are due.
    /// </summary>
    internal static class World
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float dueTime)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<(Type, string), Func<object, object, object>> invokerCache = new Dictionary<(Type, string), Func<object, object, object>>();
        private static readonly HashSet<GameObject> suspendedRoots = new HashSet<GameObject>();
        private static int suspendCount;
        private static int creationCounter;
        private static bool behavioursDirty;
        private static List<MonoBehaviour> sortedBehaviours = new List<MonoBehaviour>();

        internal static bool CreatingPrefab { get; set; }
        internal static int LoadingSceneHandle { get; set; }
        internal static int CurrentSceneHandle => LoadingSceneHandle != 0 ? LoadingSceneHandle : SceneManager.ActiveHandle;

        internal static void Register(GameObject gameObject)
        {
            objects.Add(gameObject);
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                if (!gameObject.IsDestroyed && !gameObject.IsPrefabAsset)
                {
                    yield return gameObject;
                }
            }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject gameObject in LiveObjects())
            {
                if (!includeInactive && !gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (gameObject is T asGameObject)
                {
                    yield return asGameObject;
                    continue;
                }

                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component is T match && !component.IsDestroyed)
                    {
                        yield return match;
                    }
                }
            }
        }

        internal static List<GameObject> RootsOf(int sceneHandle)
        {
            var roots = new List<GameObject>();
            foreach (GameObject gameObject in LiveObjects())
            {
                if (gameObject.SceneHandle == sceneHandle && gameObject.transform.parent is null)
                {
                    roots.Add(gameObject);
                }
            }

            return roots;
        }

        internal static Scene SceneFor(GameObject gameObject) => new Scene(gameObject.IsPrefabAsset ? 0 : gameObject.SceneHandle);

        internal static void SetSceneRecursive(Transform transform, int sceneHandle, bool prefabAsset)
        {
            transform.gameObject.SceneHandle = sceneHandle;
            transform.gameObject.IsPrefabAsset = prefabAsset;
            foreach (Transform child in transform.ChildList)
            {
                SetSceneRecursive(child, sceneHandle, prefabAsset);
            }
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            SetSceneRecursive(root.transform, SceneManager.DontDestroyOnLoadHandle, false);
        }

        // ---- activation ----

        internal static void SuspendActivation()
        {
            suspendCount++;
        }

        internal static void ResumeActivation()
        {
            suspendCount--;
            if (suspendCount > 0)
            {
                return;
            }

            var roots = new List<GameObject>(suspendedRoots);
            suspendedRoots.Clear();
            foreach (GameObject root in roots)
            {
                RefreshActivation(root);
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                FillSerializedDefaults(behaviour);
                behaviour.creationOrder = creationCounter++;
                behaviours.Add(behaviour);
                behavioursDirty = true;
            }

            RefreshComponent(component);
        }

        /// <summary>
        /// As a scene or prefab file does, gives every null serialized string, array, list and serializable class
        /// field its empty value.
        /// </summary>
        private static void FillSerializedDefaults(object target)
        {
            for (Type type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Cloner.IsSerialized(field) || field.GetValue(target) != null)
                    {
                        continue;
                    }

                    Type fieldType = field.FieldType;
                    if (fieldType == typeof(string))
                    {
                        field.SetValue(target, "");
                    }
                    else if (fieldType.IsArray)
                    {
                        field.SetValue(target, Array.CreateInstance(fieldType.GetElementType(), 0));
                    }
                    else if (!typeof(Object).IsAssignableFrom(fieldType) && !fieldType.IsAbstract && !fieldType.IsInterface
                        && (fieldType.IsSerializable || fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>))
                        && fieldType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        field.SetValue(target, Activator.CreateInstance(fieldType));
                    }
                }
            }
        }

        internal static void RefreshComponent(Component component)
        {
            if (suspendCount > 0)
            {
                suspendedRoots.Add(component.gameObject.transform.root.gameObject);
                return;
            }

            Apply(component, component.gameObject.activeInHierarchy);
        }

        /// <summary>Brings every component under this object in line with its active state.</summary>
        internal static void RefreshActivation(GameObject gameObject)
        {
            if (suspendCount > 0)
            {
                suspendedRoots.Add(gameObject.transform.root.gameObject);
                return;
            }

            RefreshTree(gameObject);
        }

        private static void RefreshTree(GameObject gameObject)
        {
            if (gameObject.IsDestroyed)
            {
                return;
            }

            bool active = gameObject.activeInHierarchy;
            if (!active)
            {
                Coroutines.StopAllOn(gameObject);
            }

            foreach (Component component in gameObject.components.ToArray())
            {
                Apply(component, active);
            }

            foreach (Transform child in gameObject.transform.ChildList.ToArray())
            {
                RefreshTree(child.gameObject);
            }
        }

        private static void Apply(Component component, bool objectActive)
        {
            if (component.IsDestroyed || component.gameObject.IsDestroyed)
            {
                return;
            }

            if (component is MonoBehaviour behaviour)
            {
                if (objectActive && !behaviour.awakeCalled)
                {
                    behaviour.awakeCalled = true;
                    SendMessageTo(behaviour, "Awake", null);
                    if (behaviour.IsDestroyed || !behaviour.gameObject.activeInHierarchy)
                    {
                        return;
                    }
                }

                bool wantEnabled = objectActive && behaviour.enabled;
                if (wantEnabled && !behaviour.enableCalled)
                {
                    behaviour.enableCalled = true;
                    SendMessageTo(behaviour, "OnEnable", null);
                }
                else if (!wantEnabled && behaviour.enableCalled)
                {
                    behaviour.enableCalled = false;
                    SendMessageTo(behaviour, "OnDisable", null);
                }
            }

            bool live = objectActive && component.IsSwitchedOn;
            if (live != component.EngineLive)
            {
                component.EngineLive = live;
                component.OnEngineActiveChanged(live);
            }
        }

        // ---- messages ----

        internal static bool SendMessageTo(Object target, string method, object arg)
        {
            Func<object, object, object> invoker = FindInvoker(target.GetType(), method);
            if (invoker == null)
            {
                return false;
            }

            try
            {
                object result = invoker(target, arg);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour behaviour)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }

            return true;
        }

        /// <summary>A compiled call of the message method (0 or 1 parameter), cached per type and name.</summary>
        private static Func<object, object, object> FindInvoker(Type type, string method)
        {
            if (invokerCache.TryGetValue((type, method), out Func<object, object, object> cached))
            {
                return cached;
            }

            MethodInfo info = FindMethod(type, method);
            Func<object, object, object> invoker = null;
            if (info != null)
            {
                ParameterExpression target = Expression.Parameter(typeof(object), "target");
                ParameterExpression arg = Expression.Parameter(typeof(object), "arg");
                ParameterInfo[] parameters = info.GetParameters();
                Expression call = Expression.Call(
                    Expression.Convert(target, info.DeclaringType),
                    info,
                    parameters.Length == 0 ? Array.Empty<Expression>() : new Expression[] { Expression.Convert(arg, parameters[0].ParameterType) });
                Expression body = info.ReturnType == typeof(void)
                    ? Expression.Block(call, Expression.Constant(null))
                    : Expression.Convert(call, typeof(object));
                invoker = Expression.Lambda<Func<object, object, object>>(body, target, arg).Compile();
            }

            invokerCache[(type, method)] = invoker;
            return invoker;
        }

        internal static MethodInfo FindMethod(Type type, string method)
        {
            if (methodCache.TryGetValue((type, method), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
            {
                foreach (MethodInfo candidate in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name == method && candidate.GetParameters().Length <= 1 && !candidate.IsAbstract)
                    {
                        found = candidate;
                        break;
                    }
                }
            }

            methodCache[(type, method)] = found;
            return found;
        }

        // ---- the frame's passes ----

        internal static List<MonoBehaviour> SortedBehaviours()
        {
            if (behavioursDirty)
            {
                behaviours.RemoveAll(behaviour => behaviour.IsDestroyed);
                sortedBehaviours = new List<MonoBehaviour>(behaviours);
                sortedBehaviours.Sort((a, b) =>
                {
                    int order = OrderOf(a.GetType()).CompareTo(OrderOf(b.GetType()));
                    return order != 0 ? order : a.creationOrder.CompareTo(b.creationOrder);
                });
                behavioursDirty = false;
            }

            return sortedBehaviours;
        }

        private static int OrderOf(Type type)
        {
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return attribute?.order ?? 0;
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in SortedBehaviours().ToArray())
            {
                if (!behaviour.startCalled && behaviour.isActiveAndEnabled && behaviour.enableCalled)
                {
                    behaviour.startCalled = true;
                    SendMessageTo(behaviour, "Start", null);
                }
            }
        }

        internal static void RunPass(string method)
        {
            foreach (MonoBehaviour behaviour in SortedBehaviours().ToArray())
            {
                if (behaviour.startCalled && behaviour.enableCalled && !behaviour.IsDestroyed && behaviour.isActiveAndEnabled)
                {
                    SendMessageTo(behaviour, method, null);
                }
            }
        }

        internal static void Broadcast(string method)
        {
            foreach (MonoBehaviour behaviour in SortedBehaviours().ToArray())
            {
                if (!behaviour.IsDestroyed && behaviour.awakeCalled)
                {
                    SendMessageTo(behaviour, method, null);
                }
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroys.Add((target, Time.time + Mathf.Max(0f, delay)));
        }

        internal static void ProcessDestroys()
        {
            var due = new List<Object>();
            for (int i = pendingDestroys.Count - 1; i >= 0; i--)
            {
                if (pendingDestroys[i].dueTime <= Time.time + 1e-6f)
                {
                    due.Add(pendingDestroys[i].target);
                    pendingDestroys.RemoveAt(i);
                }
            }

            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (!due[i].IsDestroyed)
                {
                    DestroyNow(due[i]);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            switch (target)
            {
                case GameObject gameObject:
                    DestroyGameObject(gameObject);
                    break;
                // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
                // refuses and logs an error that the Transform component cannot be destroyed.
                case Transform transform:
                    DestroyGameObject(transform.gameObject);
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    if (!target.IsDestroyed)
                    {
                        SendMessageTo(target, "OnDisable", null);
                        SendMessageTo(target, "OnDestroy", null);
                        target.IsDestroyed = true;
                    }

                    break;
            }
        }

        private static void DestroyGameObject(GameObject gameObject)
        {
            if (gameObject.IsDestroyed)
            {
                return;
            }

            Coroutines.StopAllOn(gameObject);
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.enableCalled)
                {
                    behaviour.enableCalled = false;
                    SendMessageTo(behaviour, "OnDisable", null);
                }
            }

            foreach (Transform child in gameObject.transform.ChildList.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }

            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.awakeCalled)
                {
                    SendMessageTo(behaviour, "OnDestroy", null);
                }
            }

            foreach (Component component in gameObject.components.ToArray())
            {
                if (component.EngineLive)
                {
                    component.EngineLive = false;
                    component.OnEngineActiveChanged(false);
                }

                component.OnEngineDestroy();
                component.IsDestroyed = true;
            }

            gameObject.transform.DetachFromParentDirect();
            gameObject.IsDestroyed = true;
            objects.Remove(gameObject);
            behavioursDirty = true;
        }

        private static void DestroyComponent(Component component)
        {
            if (component.IsDestroyed)
            {
                return;
            }

            if (component is MonoBehaviour behaviour)
            {
                Coroutines.StopAll(behaviour);
                if (behaviour.enableCalled)
                {
                    behaviour.enableCalled = false;
                    SendMessageTo(behaviour, "OnDisable", null);
                }

                if (behaviour.awakeCalled)
                {
                    SendMessageTo(behaviour, "OnDestroy", null);
                }

                behavioursDirty = true;
            }

            if (component.EngineLive)
            {
                component.EngineLive = false;
                component.OnEngineActiveChanged(false);
            }

            component.OnEngineDestroy();
            component.IsDestroyed = true;
            component.gameObject.components.Remove(component);
        }

        // ---- scenes ----

        internal static void DestroyScene(int sceneHandle)
        {
            foreach (GameObject root in RootsOf(sceneHandle))
            {
                DestroyGameObject(root);
            }

            pendingDestroys.RemoveAll(entry => entry.target.IsDestroyed);
        }

        internal static void BuildScene(int sceneHandle, Action builder)
        {
            LoadingSceneHandle = sceneHandle;
            SuspendActivation();
            try
            {
                builder();
            }
            finally
            {
                LoadingSceneHandle = 0;
                ResumeActivation();
            }
        }

        internal static void Clear()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                if (gameObject.transform.parent is null)
                {
                    DestroyGameObject(gameObject);
                }
            }

            objects.Clear();
            behaviours.Clear();
            sortedBehaviours.Clear();
            pendingDestroys.Clear();
            suspendedRoots.Clear();
            suspendCount = 0;
            CreatingPrefab = false;
            LoadingSceneHandle = 0;
        }
    }
}
