// Stand-in for the Universal Render Pipeline's runtime types the game touches: per-camera settings and the post-process interface.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    /// <summary>A volume component that a post-process pass would read.</summary>
    public interface IPostProcessComponent
    {
        bool IsActive();
        bool IsTileCompatible();
    }

    /// <summary>URP's per-camera settings, kept as set.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool dithering { get; set; }
        public bool stopNaN { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
    }
}
