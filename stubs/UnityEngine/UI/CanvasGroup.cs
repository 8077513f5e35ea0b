// Stands in for the Unity engine: CanvasGroup, which fades a UI subtree and gates its input.
namespace UnityEngine
{
    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }

        // Whether the enabled groups on t and its parents (up to one that ignores parent groups) let input through.
        internal static bool AllowsInteraction(Transform t)
        {
            return Allows(t, group => group.interactable);
        }

        internal static bool AllowsRaycasts(Transform t)
        {
            return Allows(t, group => group.blocksRaycasts);
        }

        private static bool Allows(Transform t, System.Func<CanvasGroup, bool> flag)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup[] groups = t.GetComponents<CanvasGroup>();
                bool stop = false;
                for (int i = 0; i < groups.Length; i++)
                {
                    CanvasGroup group = groups[i];
                    if (group == null || !group.enabled)
                    {
                        continue;
                    }

                    if (!flag(group))
                    {
                        return false;
                    }

                    stop |= group.ignoreParentGroups;
                }

                if (stop)
                {
                    return true;
                }
            }

            return true;
        }
    }
}
