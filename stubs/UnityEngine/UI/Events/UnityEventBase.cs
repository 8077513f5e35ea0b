// Stands in for the Unity engine: UnityEventBase, the listener list shared by all UnityEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> m_Listeners = new List<Delegate>();
        private Delegate[] m_Snapshot = Array.Empty<Delegate>();
        private bool m_Dirty;

        // Inspector-made (persistent) calls do not exist here, so there are never any.
        public int GetPersistentEventCount()
        {
            return 0;
        }

        public string GetPersistentMethodName(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "This event has no persistent listeners.");
        }

        public Object GetPersistentTarget(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "This event has no persistent listeners.");
        }

        protected void AddDelegate(Delegate listener)
        {
            if (listener == null)
            {
                return;
            }

            m_Listeners.Add(listener);
            m_Dirty = true;
        }

        // Removes every listener with the same target and method, as a method group makes a fresh delegate each time.
        protected void RemoveDelegate(Delegate listener)
        {
            if (listener == null)
            {
                return;
            }

            if (m_Listeners.RemoveAll(existing => existing.Equals(listener)) > 0)
            {
                m_Dirty = true;
            }
        }

        // The list as it stood when an Invoke began: listeners added or removed meanwhile count from the next Invoke.
        protected Delegate[] GetListenersForInvoke()
        {
            if (m_Dirty)
            {
                m_Snapshot = m_Listeners.ToArray();
                m_Dirty = false;
            }

            return m_Snapshot;
        }
    }
}
