// Stand-in for UnityEngine.Sprite (a rectangle of a Texture2D with a pivot and pixels-per-unit; never packed) and SpriteMeshType.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_PivotPixels;
        private float m_PixelsPerUnit;
        private Vector4 m_Border;
        private bool m_FallbackPhysicsShape;
        private Vector2[] m_Vertices;

        private Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);

        /// <summary>Null (as in Unity) when the texture is missing or the rect lies outside it.</summary>
        internal static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 100f;
            var sprite = new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_PivotPixels = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                m_Border = border,
                m_FallbackPhysicsShape = generateFallbackPhysicsShape,
            };
            sprite.BuildQuad();
            return sprite;
        }

        private void BuildQuad()
        {
            float ppu = m_PixelsPerUnit;
            float left = -m_PivotPixels.x / ppu, bottom = -m_PivotPixels.y / ppu;
            float right = (m_Rect.width - m_PivotPixels.x) / ppu, top = (m_Rect.height - m_PivotPixels.y) / ppu;
            // This is always a four-corner quad, and extrude and meshType are ignored. With
            // SpriteMeshType.Tight, Unity builds a mesh that follows the sprite's opaque pixels.
            m_Vertices = new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(left, bottom), new Vector2(right, bottom) };
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
        public Vector2 pivot => m_PivotPixels;
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Vector4 border => m_Border;
        public bool packed => false;

        /// <summary>Local-space bounds in world units: centred on the rect's middle relative to the pivot; 0.2 deep as Unity reports.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = m_Rect.size / m_PixelsPerUnit;
                Vector2 center = (m_Rect.size * 0.5f - m_PivotPixels) / m_PixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        public Vector2[] vertices => (Vector2[])m_Vertices.Clone();

        /// <summary>With generateFallbackPhysicsShape, one shape: the outline of the rect's non-transparent pixels, as a box
        /// in local units; none otherwise (or when every pixel is transparent).</summary>
        public int GetPhysicsShapeCount() => m_FallbackPhysicsShape && FallbackShape() != null ? 1 : 0;

        public int GetPhysicsShape(int shapeIdx, System.Collections.Generic.List<Vector2> physicsShape)
        {
            CheckShapeIndex(shapeIdx);
            if (physicsShape == null) throw new ArgumentNullException(nameof(physicsShape));
            physicsShape.Clear();
            physicsShape.AddRange(FallbackShape());
            return physicsShape.Count;
        }

        private void CheckShapeIndex(int shapeIdx)
        {
            int count = GetPhysicsShapeCount();
            if (shapeIdx < 0 || shapeIdx >= count) throw new IndexOutOfRangeException($"Index({shapeIdx}) is out of bounds(0 - {count - 1})");
        }

        private Vector2[] FallbackShape()
        {
            if (m_Texture == null || !m_Texture.isReadable) return null;
            int x0 = (int)m_Rect.xMin, y0 = (int)m_Rect.yMin, w = (int)m_Rect.width, h = (int)m_Rect.height;
            if (w <= 0 || h <= 0) return null;
            Color[] pixels = m_Texture.GetPixels(x0, y0, w, h);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (pixels[y * w + x].a > 0f)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            if (maxX < 0) return null;
            float ppu = m_PixelsPerUnit;
            float l = (minX - m_PivotPixels.x) / ppu, r = (maxX + 1 - m_PivotPixels.x) / ppu;
            float b = (minY - m_PivotPixels.y) / ppu, t = (maxY + 1 - m_PivotPixels.y) / ppu;
            return new[] { new Vector2(l, b), new Vector2(l, t), new Vector2(r, t), new Vector2(r, b) };
        }
    }
}
