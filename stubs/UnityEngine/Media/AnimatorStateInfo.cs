// Stands in for the Unity engine: AnimatorStateInfo, a snapshot of one animator state on a layer.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash, int fullPathHash, float normalizedTime, float length, float speed, bool loop)
        {
            this.shortNameHash = shortNameHash;
            this.fullPathHash = fullPathHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
            this.speed = speed;
            this.loop = loop;
        }

        public int shortNameHash { get; }
        public int fullPathHash { get; }
        public float normalizedTime { get; }
        public float length { get; }
        public float speed { get; }
        public bool loop { get; }

        // A state answers to its short name and to its full path ("Base Layer.Name").
        public bool IsName(string name)
        {
            if (name == null || (shortNameHash == 0 && fullPathHash == 0))
            {
                return false;
            }

            int hash = Animator.StringToHash(name);
            return hash == fullPathHash || hash == shortNameHash;
        }
    }
}
