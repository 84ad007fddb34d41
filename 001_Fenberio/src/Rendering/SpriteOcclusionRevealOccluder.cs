using UnityEngine;

namespace Fenberio.Rendering
{
    /// <summary>
    /// Sprites have no collider of their own, so CharacterOcclusionReveal's physics casts would pass
    /// through them. This gives a sprite that carries the reveal material a thin box collider matching
    /// the sprite, on a child in the sprite's layer, and keeps it matched when the sprite or its flip
    /// changes.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Sprite Occlusion Reveal Occluder")]
    public sealed class SpriteOcclusionRevealOccluder : MonoBehaviour
    {
        private const string ColliderObjectName = "OcclusionRevealCollider";
        private const float DefaultDepth = 0.02f;
        private static readonly int RevealCompatibilityId = Shader.PropertyToID("_FenberioOcclusionReveal");

        [SerializeField, Tooltip("提供形状的 Sprite。为空时使用当前 GameObject 上的 SpriteRenderer。")]
        private SpriteRenderer source;

        [SerializeField, Min(0.001f), Tooltip("碰撞盒沿 Sprite 法线方向的厚度。")]
        private float depth = DefaultDepth;

        [SerializeField, Tooltip("开启后碰撞盒只作为触发器，不阻挡角色移动；透视检测仍会命中触发器。")]
        private bool isTrigger = true;

        private BoxCollider box;
        private Sprite appliedSprite;
        private bool appliedFlipX;
        private bool appliedFlipY;

        /// <summary>
        /// Adds an occluder to every loaded sprite whose material exposes the reveal property.
        /// Occluders that already exist keep their configuration.
        /// </summary>
        public static void RegisterCompatibleRenderers()
        {
            SpriteRenderer[] renderers = FindObjectsOfType<SpriteRenderer>();
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer renderer = renderers[index];
                if (!UsesRevealMaterial(renderer)) continue;
                SpriteOcclusionRevealOccluder occluder = renderer.GetComponent<SpriteOcclusionRevealOccluder>();
                if (occluder == null) occluder = renderer.gameObject.AddComponent<SpriteOcclusionRevealOccluder>();
                if (occluder.source == null) occluder.Configure(renderer, DefaultDepth, true);
            }
        }

        public static bool UsesRevealMaterial(SpriteRenderer renderer)
        {
            return renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(RevealCompatibilityId);
        }

        /// <summary>
        /// Depth is floored at 0.001. Calling it again on the same object reuses the collider.
        /// </summary>
        public void Configure(SpriteRenderer sourceRenderer, float colliderDepth, bool triggerOnly)
        {
            source = sourceRenderer;
            depth = Mathf.Max(0.001f, colliderDepth);
            isTrigger = triggerOnly;
            Refresh();
        }

        private void OnEnable()
        {
            if (source == null) source = GetComponent<SpriteRenderer>();
            Refresh();
        }

        private void OnDisable()
        {
            if (box != null) box.enabled = false;
        }

        private void OnDestroy()
        {
            if (box == null) return;
            if (Application.isPlaying) Destroy(box.gameObject);
            else DestroyImmediate(box.gameObject);
        }

        private void LateUpdate()
        {
            if (source == null)
            {
                if (box != null) box.enabled = false;
                return;
            }
            if (source.sprite != appliedSprite || source.flipX != appliedFlipX || source.flipY != appliedFlipY || (box != null && box.enabled != source.enabled))
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            if (source == null || source.sprite == null)
            {
                appliedSprite = null;
                if (box != null) box.enabled = false;
                return;
            }

            EnsureCollider();
            Bounds bounds = source.sprite.bounds;
            Vector3 center = bounds.center;
            // Flipping mirrors the sprite about its pivot, so the box centre mirrors with it.
            if (source.flipX) center.x = -center.x;
            if (source.flipY) center.y = -center.y;
            box.center = new Vector3(center.x, center.y, 0f);
            box.size = new Vector3(bounds.size.x, bounds.size.y, depth);
            box.isTrigger = isTrigger;
            box.gameObject.layer = source.gameObject.layer;
            box.enabled = enabled && source.enabled;
            appliedSprite = source.sprite;
            appliedFlipX = source.flipX;
            appliedFlipY = source.flipY;
        }

        private void EnsureCollider()
        {
            if (box != null && box.transform.parent == source.transform) return;
            Transform holder = source.transform.Find(ColliderObjectName);
            if (holder == null)
            {
                GameObject holderObject = new GameObject(ColliderObjectName);
                holderObject.hideFlags = HideFlags.DontSave;
                holder = holderObject.transform;
                holder.SetParent(source.transform, false);
            }
            box = holder.GetComponent<BoxCollider>();
            if (box == null) box = holder.gameObject.AddComponent<BoxCollider>();
        }
    }
}
