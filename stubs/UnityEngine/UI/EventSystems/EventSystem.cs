// Stands in for the Unity engine: EventSystem, which holds the UI selection and names the current event system.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in the order they were enabled; the last live one is current.
        private static readonly List<EventSystem> s_Enabled = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_Selecting;

        /// <summary>
        /// Unity reads the first enabled system from the front of its list, not the last one as
        /// here, and its current also has a setter that moves a given system to the front.
        /// </summary>
        public static EventSystem current
        {
            get
            {
                for (int i = s_Enabled.Count - 1; i >= 0; i--)
                {
                    if (s_Enabled[i] != null)
                    {
                        return s_Enabled[i];
                    }

                    s_Enabled.RemoveAt(i);
                }

                return null;
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_CurrentSelected != null ? m_CurrentSelected : null; }
        }

        public bool alreadySelecting
        {
            get { return m_Selecting; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // The old object gets OnDeselect, then the new one OnSelect; selecting from inside those handlers is refused.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }

            GameObject previous = currentSelectedGameObject;
            if (selected == previous)
            {
                m_CurrentSelected = selected;
                return;
            }

            m_Selecting = true;
            try
            {
                if (previous != null)
                {
                    ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
                }

                m_CurrentSelected = selected;
                if (selected != null)
                {
                    ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
                }
            }
            finally
            {
                m_Selecting = false;
            }
        }

        protected virtual void OnEnable()
        {
            s_Enabled.Remove(this);
            s_Enabled.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_Enabled.Remove(this);
        }

        internal static void ResetModuleState()
        {
            s_Enabled.Clear();
        }
    }
}
