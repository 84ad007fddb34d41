/*
 * Shows or hides a farm plot's friendly-range preview child and passes the preview sprite's local
 * bounds to its material. References come from the inspector or `Configure`; if unset, they are
 * found by searching child paths. `ApplyLocalBounds` writes the sprite's minimum corner and size
 * into the `_LocalRect` property through a property block. During play the preview starts hidden
 * on `Awake` and `OnEnable` and is hidden again on `OnDisable`, while `SetVisible(true)` refreshes
 * the bounds before activating it.
 */
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent, AddComponentMenu("Fenberio/Farming/Farm Plot Friendly Range Preview")]
    public sealed class FarmPlotFriendlyRangePreview : MonoBehaviour
    {
        [Header("References"), SerializeField]
        [Tooltip("田地 Prefab 中用于显示友方作用范围的子物体。其位置、缩放、材质和排序均由 Prefab 直接配置。")]
        private GameObject previewRoot;
        [SerializeField, Tooltip("友方范围预览使用的 SpriteRenderer。运行时只更新材质需要的 Sprite 局部边界，不修改其视觉风格。")]
        private SpriteRenderer previewRenderer;

        private MaterialPropertyBlock properties;
        /// <summary>
        /// The shader property ID is looked up once and shared by all instances.
        /// </summary>
        private static readonly int LocalRectId = Shader.PropertyToID("_LocalRect");

        public GameObject PreviewRoot => previewRoot;
        public SpriteRenderer PreviewRenderer => previewRenderer;

        /// <summary>
        /// This checks `activeSelf` rather than `activeInHierarchy`, so it still reports true when
        /// an inactive parent hides the preview.
        /// </summary>
        public bool IsVisible => previewRoot != null && previewRoot.activeSelf;

        private void Awake()
        {
            ResolveReferences();
            ApplyLocalBounds();
            // Hiding is limited to play mode, so outside it the child's authored active state is
            // left alone.
            if (Application.isPlaying) SetVisible(false);
        }

        private void OnEnable()
        {
            ResolveReferences();
            ApplyLocalBounds();
            if (Application.isPlaying) SetVisible(false);
        }

        private void OnDisable()
        {
            if (Application.isPlaying) SetVisible(false);
        }

        private void OnValidate()
        {
            // Inspector edits re-resolve references and refresh bounds without changing
            // visibility.
            ResolveReferences();
            ApplyLocalBounds();
        }

        public void Configure(GameObject valuePreviewRoot, SpriteRenderer valuePreviewRenderer)
        {
            previewRoot = valuePreviewRoot;
            previewRenderer = valuePreviewRenderer;
            ApplyLocalBounds();
        }

        public void SetVisible(bool value)
        {
            ResolveReferences();
            if (previewRoot == null) return;
            // Bounds are refreshed only when showing, because a hidden preview does not need them
            // current.
            if (value) ApplyLocalBounds();
            if (previewRoot.activeSelf != value) previewRoot.SetActive(value);
        }

        private void ResolveReferences()
        {
            if (previewRoot == null)
            {
                // This runs only when no root is assigned; the nested `Visual` path is tried
                // before a direct child.
                var visual = transform.Find("Visual/FriendlyEffectPreview");
                if (visual == null) visual = transform.Find("FriendlyEffectPreview");
                if (visual != null) previewRoot = visual.gameObject;
            }

            // The renderer is taken from the root only after a root has been found.
            if (previewRenderer == null && previewRoot != null)
                previewRenderer = previewRoot.GetComponent<SpriteRenderer>();
        }

        private void ApplyLocalBounds()
        {
            // Without a renderer or sprite nothing is written, and any earlier `_LocalRect` stays
            // on the renderer.
            if (previewRenderer == null || previewRenderer.sprite == null) return;
            if (properties == null) properties = new MaterialPropertyBlock();

            Bounds bounds = previewRenderer.sprite.bounds;
            // Reading the existing block first keeps other properties already set on this
            // renderer.
            previewRenderer.GetPropertyBlock(properties);
            // For a 2×1 sprite with a centred pivot, bounds min is (-1, -0.5) and size is (2, 1),
            // giving `_LocalRect` = (-1, -0.5, 2, 1).
            properties.SetVector(LocalRectId, new Vector4(
                bounds.min.x,
                bounds.min.y,
                bounds.size.x,
                bounds.size.y));
            previewRenderer.SetPropertyBlock(properties);
        }
    }
}
