// Stands in for the Unity engine: AnimatorControllerParameter, one parameter declared by a controller.
namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        private string parameterName = "";

        public AnimatorControllerParameter()
        {
        }

        public AnimatorControllerParameter(string name, AnimatorControllerParameterType type)
        {
            this.name = name;
            this.type = type;
        }

        public string name
        {
            get => parameterName;
            set
            {
                parameterName = value ?? "";
                nameHash = Animator.StringToHash(parameterName);
            }
        }

        public int nameHash { get; private set; } = Animator.StringToHash("");
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }

        internal AnimatorControllerParameter Copy()
        {
            return new AnimatorControllerParameter(parameterName, type)
            {
                defaultFloat = defaultFloat,
                defaultInt = defaultInt,
                defaultBool = defaultBool
            };
        }

        public override bool Equals(object o)
        {
            return o is AnimatorControllerParameter other && other.parameterName == parameterName && other.type == type
                && other.defaultFloat == defaultFloat && other.defaultInt == defaultInt && other.defaultBool == defaultBool;
        }

        public override int GetHashCode() => nameHash;
    }
}
