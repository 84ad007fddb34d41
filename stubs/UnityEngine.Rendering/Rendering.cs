// Stand-in for UnityEngine.Rendering: render-pipeline enums, SortingGroup, the volume framework and pipeline events (no pipeline runs).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    /// <summary>Groups the renderers under it for sorting; keeps its sorting values.</summary>
    public sealed class SortingGroup : Behaviour
    {
        private int layerId;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get => layerId; set => layerId = value; }
        public string sortingLayerName { get => SortingLayer.IDToName(layerId); set => layerId = SortingLayer.NameToID(value); }
        public bool sortAtRoot { get; set; }
        public static void UpdateAllSortingGroups() { }
    }

    /// <summary>A render context handed to the pipeline callbacks; it submits nothing.</summary>
    public struct ScriptableRenderContext
    {
        public void Submit() { }
    }

    /// <summary>The pipeline's camera callbacks. Nothing renders, so only the host raises them, through <see cref="RaiseCameraRendering"/>.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Raises begin then end camera rendering for one camera.</summary>
        public static void RaiseCameraRendering(Camera camera)
        {
            var context = new ScriptableRenderContext();
            beginCameraRendering?.Invoke(context, camera);
            endCameraRendering?.Invoke(context, camera);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VolumeComponentMenu : Attribute
    {
        public readonly string menu;
        public VolumeComponentMenu(string menu) { this.menu = menu; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] protected T m_Value;

        public VolumeParameter() { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public void Override(T x) { overrideState = true; value = x; }
        public virtual void Interp(T from, T to, float t) => m_Value = t > 0f ? to : from;

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
        public override void Interp(float from, float to, float t) => m_Value = from + (to - from) * t;
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Math.Max(min, Math.Min(max, value));
        }
    }

    [Serializable]
    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;

        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }

        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }

        public override void Interp(Color from, Color to, float t) =>
            m_Value = new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
    }

    /// <summary>A set of volume parameters; its VolumeParameter fields are its parameters.</summary>
    [Serializable]
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = string.Empty;

        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = ScriptableObject.CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public sealed class Volume : Behaviour
    {
        private VolumeProfile instanceProfile;

        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own copy of its profile, made on first access.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instanceProfile == null)
                {
                    instanceProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null) instanceProfile.components.AddRange(sharedProfile.components);
                }
                return instanceProfile;
            }
            set => instanceProfile = value;
        }

        public bool HasInstantiatedProfile() => instanceProfile != null;
    }
}
