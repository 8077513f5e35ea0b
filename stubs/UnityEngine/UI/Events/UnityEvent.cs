// Stands in for the Unity engine: UnityEvent, a parameterless event with runtime listeners.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveDelegate(call);
        }

        public void Invoke()
        {
            Delegate[] listeners = GetListenersForInvoke();
            for (int i = 0; i < listeners.Length; i++)
            {
                ((UnityAction)listeners[i])();
            }
        }
    }
}
