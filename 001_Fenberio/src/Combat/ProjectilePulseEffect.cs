/*
 * Grows this object's transform from startScale to endScale along a curve while fading the
 * sprite's alpha to zero, then destroys the object. Each enable restarts the timer and re-reads
 * the renderer colour, and Configure can replace the renderer and timings after spawn.
 */
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Combat/Projectile Pulse Effect")]
    public sealed class ProjectilePulseEffect : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField, Min(0.01f)] private float duration = 0.2f;
        [SerializeField, Min(0f)] private float startScale = 0.2f;
        [SerializeField, Min(0f)] private float endScale = 0.6f;
        [SerializeField] private AnimationCurve scaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        private float elapsed;
        private Color startColor;

        private void Awake()
        {
            ResolveReferences();

            if (targetRenderer != null)
            {
                startColor = targetRenderer.color;
            }
        }

        private void OnEnable()
        {
            elapsed = 0f;
            ResolveReferences();

            if (targetRenderer != null)
            {
                startColor = targetRenderer.color;
            }

            // Applies the start state at once so the first rendered frame already shows startScale
            // and full alpha.
            Apply(0f);
        }

        private void OnValidate()
        {
            duration = Mathf.Max(0.01f, duration);
            startScale = Mathf.Max(0f, startScale);
            endScale = Mathf.Max(0f, endScale);
            ResolveReferences();
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            // The duration is at least 0.01, so there is no division by zero. With duration 0.2
            // and elapsed 0.1, normalized is 0.5 and alpha is halved.
            float normalized = Mathf.Clamp01(elapsed / duration);
            Apply(normalized);

            if (normalized < 1f)
            {
                return;
            }

            // The final frame is applied at normalized 1, with alpha 0, before the object is
            // destroyed.
            Destroy(gameObject);
        }

        public void Configure(SpriteRenderer renderer, float effectDuration, float fromScale, float toScale)
        {
            targetRenderer = renderer;
            duration = Mathf.Max(0.01f, effectDuration);
            startScale = Mathf.Max(0f, fromScale);
            endScale = Mathf.Max(0f, toScale);
            ResolveReferences();

            if (targetRenderer != null)
            {
                // The colour is recaptured so the fade starts from the renderer's current colour;
                // elapsed is not reset here.
                startColor = targetRenderer.color;
            }
        }

        private void Apply(float normalized)
        {
            float curved = scaleCurve != null ? scaleCurve.Evaluate(normalized) : normalized;
            // Scales this transform uniformly; the curve shapes only the size.
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, endScale, curved);

            if (targetRenderer == null)
            {
                return;
            }

            Color color = startColor;
            // Alpha fades linearly with time, independent of the scale curve.
            color.a *= 1f - normalized;
            targetRenderer.color = color;
        }

        private void ResolveReferences()
        {
            if (targetRenderer == null)
            {
                // GetComponentInChildren checks this object first, then its children, including
                // inactive ones.
                targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }
        }
    }
}
