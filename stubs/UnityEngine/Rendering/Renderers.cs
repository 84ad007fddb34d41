// Stand-in for UnityEngine's renderer components: they keep what is set on them and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] sharedMaterialList = new Material[0];
        // Not carried by Instantiate (as in Unity): a clone makes its own material instances and property block.
        [System.NonSerialized] private bool[] instanced = new bool[0];
        [System.NonSerialized] private MaterialPropertyBlock propertyBlock;
        private int sortingLayer;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterialList.Length > 0 ? sharedMaterialList[0] : null;
            set
            {
                if (sharedMaterialList.Length == 0) sharedMaterialList = new Material[1];
                if (instanced == null || instanced.Length != sharedMaterialList.Length) System.Array.Resize(ref instanced, sharedMaterialList.Length);
                sharedMaterialList[0] = value;
                instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedMaterialList.Clone();
            set
            {
                sharedMaterialList = value != null ? (Material[])value.Clone() : new Material[0];
                instanced = new bool[sharedMaterialList.Length];
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first access.</summary>
        public Material material
        {
            get => InstanceAt(0);
            set
            {
                sharedMaterial = value;
                instanced[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                var result = new Material[sharedMaterialList.Length];
                for (int i = 0; i < result.Length; i++) result[i] = InstanceAt(i);
                return result;
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < instanced.Length; i++) instanced[i] = true;
            }
        }

        private Material InstanceAt(int index)
        {
            if (index >= sharedMaterialList.Length) return null;
            if (instanced == null || instanced.Length != sharedMaterialList.Length) System.Array.Resize(ref instanced, sharedMaterialList.Length);
            var source = sharedMaterialList[index];
            if (source == null || instanced[index]) return source;
            var copy = new Material(source) { name = source.name + " (Instance)" };
            sharedMaterialList[index] = copy;
            instanced[index] = true;
            return copy;
        }

        public int sortingOrder { get; set; }

        public int sortingLayerID
        {
            get => sortingLayer;
            set => sortingLayer = value;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { propertyBlock = null; return; }
            propertyBlock ??= new MaterialPropertyBlock();
            propertyBlock.CopyFrom(properties);
        }

        /// <summary>
        /// materialIndex is ignored, so the one block applies to every material; in Unity, a block
        /// set with an index affects only that material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) return;
            if (propertyBlock != null) dest.CopyFrom(propertyBlock);
            else dest.Clear();
        }

        /// <summary>The local-space box this renderer covers; kinds of renderer override it.</summary>
        internal virtual Bounds LocalBoundsCore() => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the local bounds, through the transform.</summary>
        public Bounds bounds
        {
            get => transform != null ? BoundsUtility.ToWorld(transform, LocalBoundsCore()) : LocalBoundsCore();
            // Assigning bounds is ignored here. In Unity, setting bounds overrides the renderer's
            // world bounds until ResetBounds is called.
            set { }
        }
    }

    internal static class BoundsUtility
    {
        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z));
                var w = t.TransformPoint(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        internal static Bounds FromPoints(IList<Vector3> points, int count)
        {
            if (count <= 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = points[0], max = points[0];
            for (int i = 1; i < count; i++)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }
    }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteSortPoint { Center = 0, Pivot = 1 }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; } = SpriteDrawMode.Simple;
        public SpriteSortPoint spriteSortPoint { get; set; }

        internal override Bounds LocalBoundsCore()
        {
            if (sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
            return sprite.bounds;
        }
    }

    public class MeshRenderer : Renderer
    {

        internal override Bounds LocalBoundsCore()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        internal Mesh sharedMesh { get; set; }

        internal override Bounds LocalBoundsCore() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        private Mesh shared;

        public Mesh sharedMesh
        {
            get => shared;
            set => shared = value;
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    /// <summary>Line width and colour settings shared by LineRenderer and TrailRenderer.</summary>
    public abstract class LineLikeRenderer : Renderer
    {
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
    }

    public sealed class LineRenderer : LineLikeRenderer
    {
        private readonly List<Vector3> points = new List<Vector3>();

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => points.Count;
            set
            {
                if (value < 0) value = 0;
                while (points.Count > value) points.RemoveAt(points.Count - 1);
                while (points.Count < value) points.Add(Vector3.zero);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            // An index outside 0 to positionCount - 1 is silently ignored here, whereas Unity
            // reports an error.
            if (index >= 0 && index < points.Count) points[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            for (int i = 0; i < positions.Length && i < points.Count; i++) points[i] = positions[i];
        }

        internal override Bounds LocalBoundsCore() => BoundsUtility.FromPoints(points, points.Count);
    }

    public sealed class TrailRenderer : LineLikeRenderer
    {
    }
}
