// Stands in for the Unity engine: ScriptableObject, a data asset made in code or registered by the host.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            World.SendMessageTo(instance, "Awake", null);
            World.SendMessageTo(instance, "OnEnable", null);
            return instance;
        }
    }
}
