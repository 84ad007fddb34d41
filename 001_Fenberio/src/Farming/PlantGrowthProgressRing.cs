/*
 * Draws a ring sprite around a growing plant and sets its fill from the plant's growth progress in
 * the current stage, hiding it once the plant is mature. The ring lives on a child object named
 * GrowthProgressRing, taken from the serialized field, found by name, or created on demand. Ensure
 * attaches and configures the component from code, RefreshConfiguration re-links the plant and
 * copies its sorting, and LateUpdate keeps visibility and progress current each frame. Progress
 * reaches the shader through a MaterialPropertyBlock on the ring renderer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Farming/Plant Growth Progress Ring")]
    public sealed class PlantGrowthProgressRing : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are computed once and shared by every ring, so no per-frame string lookups
        /// are needed.
        /// </summary>
        private static readonly int RadialClipId = Shader.PropertyToID("_RadialClip");
        private static readonly int RadialClip2Id = Shader.PropertyToID("_RadialClip2");

        [SerializeField]
        private PlantInstance source;

        [SerializeField]
        private Transform ringTransform;

        [SerializeField]
        private SpriteRenderer ringRenderer;

        private MaterialPropertyBlock propertyBlock;

        /// <summary>
        /// Safe to call repeatedly: it reuses an existing component and re-applies the source link,
        /// enabled state and ring object.
        /// </summary>
        public static PlantGrowthProgressRing Ensure(PlantInstance plant)
        {
            if (plant == null)
            {
                return null;
            }

            PlantGrowthProgressRing ring = plant.GetComponent<PlantGrowthProgressRing>();
            if (ring == null)
            {
                ring = plant.gameObject.AddComponent<PlantGrowthProgressRing>();
            }

            ring.source = plant;
            ring.enabled = true;
            ring.EnsureRenderer();
            ring.RefreshVisibility();
            return ring;
        }

        private void Awake()
        {
            if (source == null)
            {
                source = GetComponent<PlantInstance>();
            }
        }

        private void OnEnable()
        {
            if (source == null)
            {
                source = GetComponent<PlantInstance>();
            }

            RefreshConfiguration();
        }

        /// <summary>
        /// Returns before touching sorting or progress when no ring renderer could be obtained.
        /// </summary>
        public void RefreshConfiguration()
        {
            if (source == null)
            {
                source = GetComponent<PlantInstance>();
            }

            EnsureRenderer();

            if (ringRenderer == null)
            {
                return;
            }

            RefreshVisibility();

            if (source != null)
            {
                SpriteRenderer visual = source.VisualRenderer;
                if (visual != null)
                {
                    ringRenderer.sortingLayerID = visual.sortingLayerID;
                    // One order lower than the plant sprite on the same layer, so the ring draws
                    // just behind the plant.
                    ringRenderer.sortingOrder = visual.sortingOrder - 1;
                }
            }

            ApplyProgress();
        }

        private void LateUpdate()
        {
            if (source == null)
            {
                source = GetComponent<PlantInstance>();
            }

            EnsureRenderer();
            if (ringRenderer == null)
            {
                return;
            }

            if (source == null)
            {
                return;
            }

            // A mature plant hides the ring and skips the property-block update.
            if (!RefreshVisibility())
            {
                return;
            }

            ApplyProgress();
        }

        private void EnsureRenderer()
        {
            if (ringRenderer != null)
            {
                if (ringTransform == null)
                {
                    ringTransform = ringRenderer.transform;
                }

                return;
            }

            // A child already named GrowthProgressRing is reused before a new one is made, which
            // avoids piling up duplicate ring objects across re-enables.
            Transform existing = transform.Find("GrowthProgressRing");
            if (existing != null)
            {
                ringTransform = existing;
                ringRenderer = existing.GetComponent<SpriteRenderer>();
            }

            if (ringRenderer != null)
            {
                return;
            }

            // The new renderer gets no sprite or material here; shadows and light and reflection
            // probes are turned off.
            GameObject ringObject = new GameObject("GrowthProgressRing", typeof(SpriteRenderer));
            ringTransform = ringObject.transform;
            ringTransform.SetParent(transform, false);
            ringRenderer = ringObject.GetComponent<SpriteRenderer>();
            ringRenderer.shadowCastingMode = ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;
            ringRenderer.lightProbeUsage = LightProbeUsage.Off;
            ringRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private bool RefreshVisibility()
        {
            bool shouldShow = source != null && !source.IsMature;
            GameObject ringObject = ringTransform != null ? ringTransform.gameObject : ringRenderer != null ? ringRenderer.gameObject : null;
            // SetActive is called only when the state actually changes.
            if (ringObject != null && ringObject.activeSelf != shouldShow)
            {
                ringObject.SetActive(shouldShow);
            }

            if (ringRenderer != null)
            {
                ringRenderer.enabled = shouldShow;
            }

            return shouldShow;
        }

        private void ApplyProgress()
        {
            if (ringRenderer == null || source == null)
            {
                return;
            }

            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Reading the current block first keeps any other per-renderer properties already set
            // on it.
            ringRenderer.GetPropertyBlock(propertyBlock);
            // With progress running from 0 to 1, the value goes from 360 down to 0; progress 0.25
            // gives 270.
            propertyBlock.SetFloat(RadialClipId, 360f * (1f - source.CurrentStageGrowthProgress01));
            propertyBlock.SetFloat(RadialClip2Id, 0f);
            ringRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
