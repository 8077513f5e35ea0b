// Stands in for the Unity engine: GameObject, a named, tagged node of components in a scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        private string objectTag = "Untagged";
        private Transform ownTransform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            Type transformType = typeof(Transform);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    transformType = type;
                }
            }

            this.name = name;
            IsPrefabAsset = World.CreatingPrefab;
            SceneHandle = World.CurrentSceneHandle;
            World.Register(this);
            ownTransform = (Transform)Activator.CreateInstance(transformType);
            Attach(ownTransform);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        internal bool IsPrefabAsset { get; set; }
        internal int SceneHandle { get; set; }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;

        public bool activeInHierarchy
        {
            get
            {
                if (IsPrefabAsset || IsDestroyed || !selfActive)
                {
                    return false;
                }

                Transform parent = ownTransform.parent;
                return parent is null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Any int is stored here, while Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => objectTag;
            // Any string is accepted as a tag here, and null or empty becomes "Untagged". Unity
            // throws when the tag is not defined in the project.
            set => objectTag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public Scene scene => World.SceneFor(this);

        /// <summary>
        /// This is a plain string comparison with no check that the tag exists, where Unity reports
        /// an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) => objectTag == tag;

        public void SetActive(bool value)
        {
            if (selfActive == value)
            {
                return;
            }

            selfActive = value;
            World.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == ownTransform.GetType())
                {
                    return ownTransform;
                }

                // A RectTransform (or another Transform kind) takes the place of the plain one.
                var replacement = (Transform)Activator.CreateInstance(componentType);
                replacement.CopyFrom(ownTransform);
                components[components.IndexOf(ownTransform)] = replacement;
                replacement.gameObjectRef = this;
                ownTransform.IsDestroyed = true;
                ownTransform = replacement;
                replacement.OnEngineAttach();
                return replacement;
            }

            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }

            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it disallows multiple components of that type.");
                return null;
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            World.ComponentAdded(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObjectRef = this;
            components.Add(component);
            component.OnEngineAttach();
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component) && !component.IsDestroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component component in components)
            {
                if (component.GetType().Name == type && !component.IsDestroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            CollectOwn(results);
            return results.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            CollectOwn(results);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }

            foreach (Transform child in ownTransform.ChildList)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            CollectInChildren(results, includeInactive);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = ownTransform; !(current is null); current = current.parent)
            {
                GameObject node = current.gameObject;
                if (includeInactive || node.activeInHierarchy)
                {
                    T found = node.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return default;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var results = new List<T>();
            for (Transform current = ownTransform; !(current is null); current = current.parent)
            {
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    current.gameObject.CollectOwn(results);
                }
            }

            return results.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component component in components.ToArray())
            {
                // Here only active, enabled scripts receive the message. Unity also delivers
                // SendMessage to disabled scripts on an active object, which this stub does only
                // in SendEngineMessage.
                if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled)
                {
                    received |= World.SendMessageTo(behaviour, methodName, value);
                }
            }

            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        /// <summary>Sends an engine message (physics callbacks) to every script here, enabled or not.</summary>
        internal void SendEngineMessage(string method, object arg)
        {
            if (IsDestroyed)
            {
                return;
            }

            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.IsDestroyed)
                {
                    World.SendMessageTo(behaviour, method, arg);
                }
            }
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject candidate in World.LiveObjects())
            {
                if (candidate.activeInHierarchy && (candidate.name == name || candidate.PathEndsWith(name)))
                {
                    return candidate;
                }
            }

            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject candidate in World.LiveObjects())
            {
                if (candidate.activeInHierarchy && candidate.CompareTag(tag))
                {
                    return candidate;
                }
            }

            return null;
        }

        private bool PathEndsWith(string path)
        {
            if (path.IndexOf('/') < 0)
            {
                return false;
            }

            string full = name;
            for (Transform current = ownTransform.parent; !(current is null); current = current.parent)
            {
                full = current.gameObject.name + "/" + full;
            }

            return full == path.TrimStart('/') || full.EndsWith("/" + path, StringComparison.Ordinal);
        }

        private void CollectOwn<T>(List<T> results)
        {
            foreach (Component component in components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    results.Add(match);
                }
            }
        }

        private void CollectInChildren<T>(List<T> results, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                CollectOwn(results);
            }

            foreach (Transform child in ownTransform.ChildList)
            {
                child.gameObject.CollectInChildren(results, includeInactive);
            }
        }
    }
}
