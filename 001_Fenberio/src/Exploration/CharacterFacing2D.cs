/*
 * Keeps a 2D character's sprite facing its horizontal movement by toggling SpriteRenderer.flipX.
 * The renderer comes from the inspector or Configure, or is searched for on Awake and OnValidate.
 * The search tries a child named "Visual", then the first SpriteRenderer not named "Shadow".
 * Callers pass movement to SetHorizontalDirection; inputs below the threshold keep the current
 * facing.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Facing 2D")]
    public sealed class CharacterFacing2D : MonoBehaviour
    {
        [SerializeField]
        private bool flipEnabled = true;

        [SerializeField]
        private bool spriteFacesRight = true;

        [SerializeField]
        [Min(0.001f)]
        private float horizontalThreshold = 0.02f;

        [SerializeField]
        private SpriteRenderer targetRenderer;

        public SpriteRenderer TargetRenderer => targetRenderer;

        public bool FlipEnabled => flipEnabled;

        /// <summary>
        /// With no renderer this reports right; otherwise flipX means left for right-facing art and
        /// right for left-facing art.
        /// </summary>
        public bool IsFacingRight => targetRenderer == null ? true : spriteFacesRight ? !targetRenderer.flipX : targetRenderer.flipX;

        private void Awake()
        {
            ResolveRenderer();
        }

        private void OnValidate()
        {
            horizontalThreshold = Mathf.Max(0.001f, horizontalThreshold);
            ResolveRenderer();
        }

        public void SetHorizontalDirection(float horizontalDirection)
        {
            // Small inputs leave flipX unchanged, so -0.01 against a 0.02 threshold keeps the last
            // facing when stopping.
            if (!flipEnabled || targetRenderer == null || Mathf.Abs(horizontalDirection) < horizontalThreshold)
            {
                return;
            }

            // Right-facing art with direction -1 gets flipX true; left-facing art with +1 also
            // gets flipX true.
            targetRenderer.flipX = spriteFacesRight ? horizontalDirection < 0f : horizontalDirection > 0f;
        }

        public void SetFlipEnabled(bool enabled)
        {
            flipEnabled = enabled;
        }

        public void Configure(SpriteRenderer renderer, bool facesRight, float threshold = 0.02f, bool enableFlip = true)
        {
            targetRenderer = renderer;
            flipEnabled = enableFlip;
            spriteFacesRight = facesRight;
            horizontalThreshold = Mathf.Max(0.001f, threshold);
            ResolveRenderer();
        }

        private void ResolveRenderer()
        {
            // An assigned renderer is never replaced by the search.
            if (targetRenderer != null)
            {
                return;
            }

            Transform visual = transform.Find("Visual");
            if (visual != null)
            {
                targetRenderer = visual.GetComponent<SpriteRenderer>();
            }

            if (targetRenderer != null)
            {
                return;
            }

            // Includes inactive children and this GameObject itself.
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && renderers[i].name != "Shadow")
                {
                    targetRenderer = renderers[i];
                    break;
                }
            }
        }
    }
}
