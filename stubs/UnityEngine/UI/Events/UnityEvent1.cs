// Stands in for the Unity engine: UnityEvent<T0>, a one-argument event that game code subclasses.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction<T0> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0)
        {
            Delegate[] listeners = GetListenersForInvoke();
            for (int i = 0; i < listeners.Length; i++)
            {
                ((UnityAction<T0>)listeners[i])(arg0);
            }
        }
    }
}
