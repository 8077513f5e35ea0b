// Stands in for the Unity engine: RuntimeAnimatorController, the parameters and states an Animator plays.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal const string BaseLayerName = "Base Layer";

        internal sealed class State
        {
            public string Name;
            public int ShortHash;
            public int FullHash;
            public float Length;
            public bool Loop;
        }

        private readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        private readonly List<State> states = new List<State>();

        /// <summary>
        /// Unity gives this class no public constructor or parameter list. In this stub the host
        /// builds a controller from a name and parameters, and null entries are dropped.
        /// </summary>
        public RuntimeAnimatorController(string name, params AnimatorControllerParameter[] parameters)
        {
            this.name = name;
            if (parameters != null)
            {
                foreach (AnimatorControllerParameter parameter in parameters)
                {
                    if (parameter != null)
                    {
                        declared.Add(parameter);
                    }
                }
            }
        }

        // Host API: declares a state on the base layer; the first one declared is the default state.
        public RuntimeAnimatorController AddState(string name, float length = 1f, bool loop = false)
        {
            states.Add(new State
            {
                Name = name,
                ShortHash = Animator.StringToHash(name),
                FullHash = Animator.StringToHash(BaseLayerName + "." + name),
                Length = Mathf.Max(0f, length),
                Loop = loop
            });
            return this;
        }

        internal IReadOnlyList<AnimatorControllerParameter> Parameters => declared;

        internal State DefaultState => states.Count > 0 ? states[0] : null;

        internal AnimatorControllerParameter FindParameter(int hash)
        {
            foreach (AnimatorControllerParameter parameter in declared)
            {
                if (parameter.nameHash == hash)
                {
                    return parameter;
                }
            }

            return null;
        }

        internal State FindState(int hash)
        {
            foreach (State state in states)
            {
                if (state.ShortHash == hash || state.FullHash == hash)
                {
                    return state;
                }
            }

            return null;
        }
    }
}
