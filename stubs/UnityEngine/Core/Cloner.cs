// Stands in for the Unity engine: Instantiate, which copies an object tree with its serialized field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is null || original.IsDestroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                CopyFields(asset, copy, map);
                copy.name = asset.name + "(Clone)";
                return (T)(Object)copy;
            }

            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            bool wasCreatingPrefab = World.CreatingPrefab;
            World.CreatingPrefab = false;
            World.SuspendActivation();
            GameObject root;
            try
            {
                root = CreateShell(source, map);
                root.name = source.name + "(Clone)";
                foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
                {
                    if (pair.Key is Component component && !(component is Transform))
                    {
                        CopyFields(component, (Component)pair.Value, map);
                    }
                }

                Transform rootTransform = root.transform;
                Transform sourceTransform = source.transform;
                if (position.HasValue)
                {
                    if (parent != null)
                    {
                        rootTransform.SetParent(parent, false);
                    }

                    rootTransform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
                }
                else if (parent != null)
                {
                    rootTransform.SetParent(parent, false);
                    if (worldPositionStays)
                    {
                        rootTransform.SetPositionAndRotation(sourceTransform.position, sourceTransform.rotation);
                    }
                }
                else
                {
                    rootTransform.SetPositionAndRotation(sourceTransform.position, sourceTransform.rotation);
                }
            }
            finally
            {
                World.CreatingPrefab = wasCreatingPrefab;
                World.ResumeActivation();
            }

            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        private static GameObject CreateShell(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType());
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.SetActive(source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            Transform sourceTransform = source.transform;
            clone.transform.SetLocalDirect(sourceTransform.localPosition, sourceTransform.localRotation, sourceTransform.localScale);
            CopyFields(sourceTransform, clone.transform, map, typeof(Transform));

            foreach (Component component in source.components)
            {
                if (component is Transform || component.IsDestroyed)
                {
                    continue;
                }

                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)copy).enabledSilently = behaviour.enabled;
                }

                map[component] = copy;
                clone.Attach(copy);
                World.ComponentAdded(copy);
            }

            foreach (Transform child in sourceTransform.ChildList)
            {
                GameObject childClone = CreateShell(child.gameObject, map);
                clone.transform.AttachChildDirect(childClone.transform);
            }

            return clone;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map, Type stopAt = null)
        {
            for (Type type = source.GetType(); type != null && !IsCoreBase(type) && type != stopAt; type = type.BaseType)
            {
                CopyDeclaredFields(type, source, target, map, 0);
            }
        }

        private static bool IsCoreBase(Type type)
        {
            return type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour)
                || type == typeof(MonoBehaviour) || type == typeof(ScriptableObject) || type == typeof(Transform);
        }

        private static void CopyDeclaredFields(Type type, object source, object target, Dictionary<Object, Object> map, int depth)
        {
            bool engine = type.Assembly == EngineAssembly;
            foreach (FieldInfo field in type.GetFields(InstanceFields))
            {
                if (!engine && !IsSerialized(field))
                {
                    continue;
                }

                if (field.IsNotSerialized)
                {
                    continue;
                }

                field.SetValue(target, CopyValue(field.GetValue(source), engine, map, depth + 1));
            }
        }

        internal static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsNotSerialized || field.IsInitOnly)
            {
                return false;
            }

            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        private static object CopyValue(object value, bool engine, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                case string _:
                    return value;
                // A delegate field is set to null in the copy, overwriting any value its
                // initializer gave; Unity does not serialize delegates and leaves such a field as
                // the new object's constructor made it.
                case Delegate _:
                    return null;
            }

            Type type = value.GetType();
            if (type.IsValueType || depth > 12)
            {
                return value;
            }

            // The copy gets a new, empty event, so listeners set on the original are lost, whereas
            // Unity's Instantiate carries over an event's persistent listeners.
            if (IsUnityEvent(type))
            {
                return Activator.CreateInstance(type, true);
            }

            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), engine, map, depth + 1), i);
                }

                return copy;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, engine, map, depth + 1));
                }

                return list;
            }

            if (value is IDictionary dictionary && engine)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dictionary)
                {
                    copy[entry.Key] = CopyValue(entry.Value, engine, map, depth + 1);
                }

                return copy;
            }

            // In game scripts, a collection other than an array or List<T>, or a class without
            // [Serializable], is passed on as the same reference, so original and clone share one
            // instance; Unity does not serialize such values, so its clone never shares them with
            // the original.
            if (value is ICollection || !(engine || type.IsSerializable))
            {
                return value;
            }

            object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                CopyDeclaredFields(current, value, instance, map, depth);
            }

            return instance;
        }

        private static bool IsUnityEvent(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                if (current.Name == "UnityEventBase")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
