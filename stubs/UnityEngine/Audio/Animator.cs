// Stand-in for UnityEngine's Animator and controller assets: parameters are kept and read back; no animation is evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name = string.Empty;
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>An animator controller asset: here only the parameters it declares and its clips.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int nameHash;
        internal float elapsed;
        internal float stateLength;

        public int shortNameHash => nameHash;
        public int fullPathHash => nameHash;
        public float length => stateLength;
        public float normalizedTime => stateLength > 0f ? elapsed / stateLength : 0f;
        public float speed => 1f;
        public bool loop => false;
        public bool IsName(string name) => Animator.StringToHash(name) == nameHash;
        public bool IsTag(string tag) => false;
    }

    /// <summary>Keeps its parameters (by name hash) and the state last played.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private RuntimeAnimatorController controller;
        private int currentState;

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

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => controller != null && isActiveAndEnabled;
        public bool hasBoundPlayables => false;
        public int layerCount => 1;

        /// <summary>The controller's declared parameters.</summary>
        public AnimatorControllerParameter[] parameters => controller?.parameters != null ? (AnimatorControllerParameter[])controller.parameters.Clone() : new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;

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

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => bools[StringToHash(name)] = true;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(string name) => bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => bools[id] = false;
        public bool IsParameterControlledByCurve(string name) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => currentState = StringToHash(stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => currentState = stateNameHash;
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateHashName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { nameHash = currentState };
        public bool IsInTransition(int layerIndex) => false;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void Rebind() => runtimeAnimatorController = controller;
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
    }
}
