// Stand-in for UnityEngine's Animator and controller assets: parameters are kept and read back; no animation is evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        [SerializeField] internal string name = string.Empty;
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        [SerializeField] internal float defaultFloat;
        [SerializeField] internal int defaultInt;
        [SerializeField] internal bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>An animator controller asset: here only the parameters it declares and its clips.</summary>
    public class RuntimeAnimatorController : Object
    {
        [SerializeField] internal AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    /// <summary>Keeps its parameters (by name hash) and the state last played.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private RuntimeAnimatorController controller;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                floats.Clear(); ints.Clear(); bools.Clear();
                if (value?.parameters == null) return;
                foreach (var p in value.parameters)
                {
                    if (p == null) continue;
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float: floats[p.nameHash] = p.defaultFloat; break;
                        case AnimatorControllerParameterType.Int: ints[p.nameHash] = p.defaultInt; break;
                        default: bools[p.nameHash] = p.defaultBool; break;
                    }
                }
            }
        }
        public bool isInitialized => controller != null && isActiveAndEnabled;

        /// <summary>The controller's declared parameters.</summary>
        public AnimatorControllerParameter[] parameters => controller?.parameters != null ? (AnimatorControllerParameter[])controller.parameters.Clone() : new AnimatorControllerParameter[0];

        /// <summary>A stable hash of the name (the same for the same text on every run).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty) { hash ^= c; hash *= 16777619; }
                return (int)hash;
            }
        }
        /// <summary>
        /// Setting an id the controller does not declare adds a new parameter here; Unity instead
        /// logs a warning that the parameter does not exist and changes nothing.
        /// </summary>
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        /// <summary>
        /// An id that was never set reads as false with no message, where Unity also logs that the
        /// parameter does not exist.
        /// </summary>
        internal bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(int id) => bools[id] = false;
    }
}
