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

        internal int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        internal int baseVertex { get; set; }
        internal int firstVertex { get; set; }
        internal int vertexCount { get; set; }
        internal Bounds bounds { get; set; }
    }

    /// <summary>Groups the renderers under it for sorting; keeps its sorting values.</summary>
    public sealed class SortingGroup : Behaviour
    {
    }

    /// <summary>A render context handed to the pipeline callbacks; it submits nothing.</summary>
    public struct ScriptableRenderContext
    {
    }

    /// <summary>The pipeline's camera callbacks. Nothing renders, so only the host raises them, through <see cref="RaiseCameraRendering"/>.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VolumeComponentMenu : Attribute
    {
        internal readonly string menu;
        public VolumeComponentMenu(string menu) { this.menu = menu; }
    }

    public abstract class VolumeParameter
    {
        /// <summary>
        /// Internal here; Unity's overrideState is public and decides whether the parameter takes
        /// part in volume blending.
        /// </summary>
        internal bool overrideState { get; set; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        [SerializeField] private protected T m_Value;

        public VolumeParameter() { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        [SerializeField] internal float min, max;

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
    public class ColorParameter : VolumeParameter<Color>
    {
        [SerializeField] internal bool hdr, showAlpha = true, showEyeDropper = true;

        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }
    }

    /// <summary>A set of volume parameters; its VolumeParameter fields are its parameters.</summary>
    [Serializable]
    public class VolumeComponent : ScriptableObject
    {
        /// <summary>
        /// Only the active flag exists here; Unity's VolumeComponent also gathers its parameter
        /// fields into a parameters collection.
        /// </summary>
        public bool active = true;
    }

    public sealed class Volume : Behaviour
    {

        /// <summary>
        /// Only these two values exist here, with no profile or priority; Unity's Volume holds a
        /// profile whose components are blended by weight.
        /// </summary>
        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1f;
    }
}
