// Stands in for the Unity engine: Component and Behaviour, the parts a GameObject is made of.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;

        public string tag
        {
            get => gameObjectRef.tag;
            set => gameObjectRef.tag = value;
        }

        /// <summary>The state last reported through OnEngineActiveChanged.</summary>
        internal bool EngineLive { get; set; }

        internal override string GetObjectName() => gameObjectRef != null ? gameObjectRef.name : base.GetObjectName();

        internal override void SetObjectName(string value)
        {
            if (gameObjectRef != null)
            {
                gameObjectRef.name = value;
            }
            else
            {
                base.SetObjectName(value);
            }
        }

        /// <summary>Right after the component is added to its GameObject (also in prefabs and clones).</summary>
        internal virtual void OnEngineAttach()
        {
        }

        /// <summary>When the component is really destroyed.</summary>
        internal virtual void OnEngineDestroy()
        {
        }

        /// <summary>The component became live (active in hierarchy and enabled) or stopped being live.</summary>
        internal virtual void OnEngineActiveChanged(bool live)
        {
        }

        /// <summary>Whether the component counts as switched on, beside its GameObject being active.</summary>
        internal virtual bool IsSwitchedOn => true;

        public bool CompareTag(string tag) => gameObjectRef.CompareTag(tag);
        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObjectRef.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectRef.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObjectRef.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectRef.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObjectRef.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObjectRef.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => gameObjectRef.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => gameObjectRef.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObjectRef.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                if (gameObjectRef != null)
                {
                    World.RefreshComponent(this);
                }
            }
        }

        /// <summary>Sets the flag without lifecycle calls (used while an object is being copied).</summary>
        internal bool enabledSilently
        {
            set => isEnabled = value;
        }

        // As in Unity, a script counts as active and enabled only from its OnEnable on, so not in its Awake.
        public bool isActiveAndEnabled => isEnabled && gameObjectRef != null && gameObjectRef.activeInHierarchy && !IsDestroyed
            && (!(this is MonoBehaviour behaviour) || behaviour.enableCalled);

        internal override bool IsSwitchedOn => isEnabled;
    }
}
