// Stand-in for UnityEngine.Camera: keeps its settings and computes screen/viewport/world conversions from its transform, projection and the Screen size.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default = 0, Perspective = 1, Orthographic = 2, CustomAxis = 3 }

    public sealed class Camera : Behaviour
    {
        private float? aspectOverride;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        internal RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);

        /// <summary>The normalized viewport rect this camera draws into.</summary>
        internal Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        internal Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        internal int pixelWidth => Math.Max(1, (int)pixelRect.width);
        public int pixelHeight => Math.Max(1, (int)pixelRect.height);

        /// <summary>Width over height: the pixel size's unless set.</summary>
        public float aspect
        {
            get => aspectOverride ?? (float)pixelWidth / pixelHeight;
            set => aspectOverride = value;
        }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsOfType<Camera>())
                    if (camera != null && camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        // ---- projection (camera space: x right, y up, z forward) ----

        private Vector3 WorldToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 CameraToWorld(Vector3 local) => transform.position + transform.rotation * local;

        private float HalfHeightAt(float depth) => orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = WorldToCamera(position);
            float halfH = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0) * local.z;
            float halfW = halfH * aspect;
            if (!orthographic && Math.Abs(local.z) < 1e-7f) return new Vector3(0.5f, 0.5f, local.z);
            float nx = local.x / halfW;
            float ny = local.y / halfH;
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var px = pixelRect;
            return new Vector3(px.x + v.x * px.width, px.y + v.y * px.height, v.z);
        }

        internal Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float depth = position.z;
            float halfH = HalfHeightAt(depth);
            float halfW = halfH * aspect;
            var local = new Vector3((position.x * 2f - 1f) * halfW, (position.y * 2f - 1f) * halfH, depth);
            return CameraToWorld(local);
        }

        internal Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var px = pixelRect;
            return new Vector3((position.x - px.x) / px.width, (position.y - px.y) / px.height, position.z);
        }

        /// <summary>A ray from the near plane through the viewport point (along the view for orthographic cameras).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(near, transform.rotation * Vector3.forward);
            return new Ray(near, (near - transform.position).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
