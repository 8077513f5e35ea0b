// Stands in for the Unity engine: Object, the base of everything the engine owns, with Unity's null rules.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId;
        private string objectName = "";

        public Object()
        {
            instanceId = nextInstanceId++;
        }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>True once the object is really gone (Destroy takes effect at the end of the frame).</summary>
        internal bool IsDestroyed { get; set; }

        internal virtual string GetObjectName() => objectName;

        internal virtual void SetObjectName(string value)
        {
            objectName = value ?? "";
        }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object otherObject)
            {
                return this == otherObject;
            }

            return other == null && IsDestroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object value) => !(value is null) && !value.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = a is null || a.IsDestroyed;
            bool bMissing = b is null || b.IsDestroyed;
            if (aMissing || bMissing)
            {
                return aMissing && bMissing;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            World.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            World.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject == null)
            {
                return;
            }

            // A child here moves its whole root, unlike Unity, which only moves root GameObjects
            // and warns for any other.
            World.MoveToDontDestroyOnLoad(gameObject.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in World.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include))
            {
                return found;
            }

            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindFirstObjectByType<T>(findObjectsInactive);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var results = new List<T>(World.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include));
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                results.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }

            return results.ToArray();
        }
    }
}
