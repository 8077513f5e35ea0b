// Stands in for the Unity engine: Animator, which keeps parameters and a current state per controller.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly uint[] crcTable = BuildCrcTable();

        private RuntimeAnimatorController controller;
        // Runtime state is not copied by Instantiate: a clone starts from the controller's defaults.
        [NonSerialized] private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        [NonSerialized] private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        [NonSerialized] private readonly List<int> pendingTriggers = new List<int>();
        [NonSerialized] private readonly List<string> firedTriggers = new List<string>();
        [NonSerialized] private int currentStateHash;
        [NonSerialized] private float stateTime;

        /// <summary>
        /// This value is only stored and nothing here reads it, unlike Unity, where setting it to
        /// true moves the object by the animation's root motion.
        /// </summary>
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;

        // Host/test view: every trigger consumed by an animator update since creation, in order.
        public IReadOnlyList<string> FiredTriggers => firedTriggers;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                Rebind();
            }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (!controller)
                {
                    return new AnimatorControllerParameter[0];
                }

                IReadOnlyList<AnimatorControllerParameter> declared = controller.Parameters;
                AnimatorControllerParameter[] copy = new AnimatorControllerParameter[declared.Count];
                for (int i = 0; i < copy.Length; i++)
                {
                    copy[i] = declared[i].Copy();
                }

                return copy;
            }
        }

        // Unity's own hash of a name: the standard CRC-32 of its UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value, name);
        public void SetBool(int id, bool value) => SetBool(id, value, null);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value, name);
        public void SetFloat(int id, float value) => SetFloat(id, value, null);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value, name);
        public void SetInteger(int id, int value) => SetInteger(id, value, null);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name), name);
        public void SetTrigger(int id) => SetTrigger(id, null);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name), name);
        public void ResetTrigger(int id) => ResetTrigger(id, null);
        public bool GetBool(string name) => GetBool(StringToHash(name), name);
        public bool GetBool(int id) => GetBool(id, null);
        public float GetFloat(string name) => GetFloat(StringToHash(name), name);
        public float GetFloat(int id) => GetFloat(id, null);
        public int GetInteger(string name) => GetInteger(StringToHash(name), name);
        public int GetInteger(int id) => GetInteger(id, null);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            RuntimeAnimatorController.State state = ResolveState(stateNameHash, layer);
            if (state == null)
            {
                return;
            }

            if (float.IsNegativeInfinity(normalizedTime))
            {
                // Unity keeps the running time when asked to play the state it is already in.
                if (state != CurrentState)
                {
                    EnterState(state, 0f);
                }

                return;
            }

            EnterState(state, normalizedTime * state.Length);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            PlayInFixedTime(StringToHash(stateName), layer, fixedTime);
        }

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            RuntimeAnimatorController.State state = ResolveState(stateNameHash, layer);
            if (state != null && !(float.IsNegativeInfinity(fixedTime) && state == CurrentState))
            {
                EnterState(state, float.IsNegativeInfinity(fixedTime) ? 0f : fixedTime);
            }
        }

        // There are no blend graphs here: a cross-fade moves straight into the target state.
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1,
            float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset, normalizedTransitionTime);
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1,
            float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            RuntimeAnimatorController.State state = ResolveState(stateHashName, layer);
            if (state != null)
            {
                // The transition duration and the transition time are ignored here, and the target
                // state is entered at once, unlike Unity, which blends from the current state over
                // the given duration.
                float offset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset;
                EnterState(state, offset * state.Length);
            }
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1,
            float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1,
            float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            RuntimeAnimatorController.State state = ResolveState(stateHashName, layer);
            if (state != null)
            {
                EnterState(state, float.IsNegativeInfinity(fixedTimeOffset) ? 0f : fixedTimeOffset);
            }
        }

        /// <summary>
        /// Only layer 0 is searched here, so any other layer index gives false, unlike Unity, whose
        /// controllers can hold states on several layers.
        /// </summary>
        public bool HasState(int layerIndex, int stateID)
        {
            return layerIndex == 0 && controller && controller.FindState(stateID) != null;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            RuntimeAnimatorController.State state = CurrentState;
            // A layer index other than 0 gives empty info here, unlike Unity, which reports the
            // current state of that layer.
            if (layerIndex != 0 || state == null)
            {
                return default;
            }

            float normalized = state.Length > 0f ? stateTime / state.Length : 0f;
            return new AnimatorStateInfo(state.ShortHash, state.FullHash, normalized, state.Length, speed, state.Loop);
        }

        /// <summary>
        /// This is always empty, and IsInTransition below is always false, because no transition is
        /// ever in progress here, unlike Unity during a cross-fade or a state-machine transition.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool IsInTransition(int layerIndex) => false;

        internal void Rebind()
        {
            floats.Clear();
            ints.Clear();
            bools.Clear();
            pendingTriggers.Clear();
            currentStateHash = 0;
            stateTime = 0f;
        }

        internal override void OnEngineActiveChanged(bool nowLive)
        {
            base.OnEngineActiveChanged(nowLive);
            // Unity drops the animator's state when its object is deactivated.
            if (!nowLive)
            {
                Rebind();
            }
        }

        internal static void UpdateAll(float deltaTime)
        {
            foreach (Animator animator in FindObjectsByType<Animator>(FindObjectsSortMode.None))
            {
                if (animator && animator.isActiveAndEnabled && animator.controller)
                {
                    animator.Advance(deltaTime);
                }
            }
        }

        /// <summary>
        /// Only the state time and pending triggers change here, and no transition conditions are
        /// evaluated, so the current state changes only through Play or CrossFade calls, unlike
        /// Unity, whose state machine moves along its transitions as parameters change.
        /// </summary>
        private void Advance(float deltaTime)
        {
            if (CurrentState != null)
            {
                stateTime += deltaTime * speed;
            }

            // Every pending trigger is cleared on the next update whether or not anything used it,
            // unlike Unity, where a trigger stays set until a transition consumes it or it is
            // reset.
            foreach (int hash in pendingTriggers)
            {
                AnimatorControllerParameter parameter = controller.FindParameter(hash);
                firedTriggers.Add(parameter != null ? parameter.name : "Hash " + hash);
                bools[hash] = false;
            }

            pendingTriggers.Clear();
        }

        private void EnterState(RuntimeAnimatorController.State state, float timeInState)
        {
            currentStateHash = state.FullHash;
            stateTime = timeInState;
        }

        // Until a state is entered the controller's default (first declared) state is current.
        private RuntimeAnimatorController.State CurrentState
        {
            get
            {
                if (!controller)
                {
                    return null;
                }

                RuntimeAnimatorController.State state = currentStateHash != 0 ? controller.FindState(currentStateHash) : null;
                if (state == null)
                {
                    state = controller.DefaultState;
                    currentStateHash = state != null ? state.FullHash : 0;
                    stateTime = 0f;
                }

                return state;
            }
        }

        private RuntimeAnimatorController.State ResolveState(int hash, int layer)
        {
            // A layer above 0 finds no state here and logs the warning, unlike Unity, which looks
            // the state up on that layer.
            RuntimeAnimatorController.State state = controller && layer <= 0 ? controller.FindState(hash) : null;
            if (state == null)
            {
                Debug.LogWarning(controller ? "Animator.GotoState: State could not be found" : "Animator is not playing an AnimatorController", this);
            }

            return state;
        }

        private AnimatorControllerParameter Find(int id, string name, AnimatorControllerParameterType type, bool triggerOrBool = false)
        {
            if (!controller)
            {
                Debug.LogWarning("Animator is not playing an AnimatorController", this);
                return null;
            }

            AnimatorControllerParameter parameter = controller.FindParameter(id);
            bool matches = parameter != null && (parameter.type == type
                || (triggerOrBool && (parameter.type == AnimatorControllerParameterType.Bool || parameter.type == AnimatorControllerParameterType.Trigger)));
            if (!matches)
            {
                Debug.LogWarning("Parameter '" + (name ?? "Hash " + id) + "' does not exist.", this);
                return null;
            }

            return parameter;
        }

        private void SetBool(int id, bool value, string name)
        {
            if (Find(id, name, AnimatorControllerParameterType.Bool) != null)
            {
                bools[id] = value;
            }
        }

        private void SetFloat(int id, float value, string name)
        {
            if (Find(id, name, AnimatorControllerParameterType.Float) != null)
            {
                floats[id] = value;
            }
        }

        private void SetInteger(int id, int value, string name)
        {
            if (Find(id, name, AnimatorControllerParameterType.Int) != null)
            {
                ints[id] = value;
            }
        }

        private void SetTrigger(int id, string name)
        {
            if (Find(id, name, AnimatorControllerParameterType.Trigger) == null)
            {
                return;
            }

            bools[id] = true;
            if (!pendingTriggers.Contains(id))
            {
                pendingTriggers.Add(id);
            }
        }

        private void ResetTrigger(int id, string name)
        {
            if (Find(id, name, AnimatorControllerParameterType.Trigger) == null)
            {
                return;
            }

            bools[id] = false;
            pendingTriggers.Remove(id);
        }

        private bool GetBool(int id, string name)
        {
            AnimatorControllerParameter parameter = Find(id, name, AnimatorControllerParameterType.Bool, true);
            if (parameter == null)
            {
                return false;
            }

            return bools.TryGetValue(id, out bool value) ? value : parameter.type == AnimatorControllerParameterType.Bool && parameter.defaultBool;
        }

        private float GetFloat(int id, string name)
        {
            AnimatorControllerParameter parameter = Find(id, name, AnimatorControllerParameterType.Float);
            if (parameter == null)
            {
                return 0f;
            }

            return floats.TryGetValue(id, out float value) ? value : parameter.defaultFloat;
        }

        private int GetInteger(int id, string name)
        {
            AnimatorControllerParameter parameter = Find(id, name, AnimatorControllerParameterType.Int);
            if (parameter == null)
            {
                return 0;
            }

            return ints.TryGetValue(id, out int value) ? value : parameter.defaultInt;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                table[i] = c;
            }

            return table;
        }
    }
}
