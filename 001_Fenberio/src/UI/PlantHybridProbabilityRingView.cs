/*
 * Shows one two-color probability ring: a right-colored graphic always filled to a full circle,
 * plus a left-colored graphic filled to the clamped left chance. Each graphic is taken from its
 * serialized field or a named child, or created as a stretched child tinted with the fallback
 * color. When both are created here, the right one is added first, so the left one renders over
 * it. SetLeftChance stores the value and pushes it to the graphics, and Awake applies whatever
 * chance is already stored.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Probability Ring")]
    public sealed class PlantHybridProbabilityRingView : MonoBehaviour
    {
        [SerializeField]
        private PlantHybridRingGraphic rightRing;

        [SerializeField]
        private PlantHybridRingGraphic leftRing;

        /// <summary>
        /// These colors are applied only when a graphic is created here; existing graphics keep
        /// their own color.
        /// </summary>
        [SerializeField]
        private Color leftColor = new Color(0.92f, 0.3f, 0.2f, 1f);

        [SerializeField]
        private Color rightColor = new Color(0.2f, 0.58f, 0.92f, 1f);

        /// <summary>
        /// Starts at 0, so until SetLeftChance is called, Awake shows the full right ring and an
        /// empty left one.
        /// </summary>
        private float leftChance;

        public float LeftChance => leftChance;
        public float RightChance => 1f - leftChance;
        public PlantHybridRingGraphic LeftRing => leftRing;
        public PlantHybridRingGraphic RightRing => rightRing;

        private void Awake()
        {
            EnsureVisuals();
            ApplyChance();
        }

        /// <summary>
        /// Clamps to 0..1: 1.4 becomes 1 and -0.2 becomes 0. A value of 0.3 fills 30% of the circle
        /// with the left color and gives RightChance 0.7.
        /// </summary>
        public void SetLeftChance(float value)
        {
            leftChance = Mathf.Clamp01(value);
            EnsureVisuals();
            ApplyChance();
        }

        private void EnsureVisuals()
        {
            rightRing = EnsureGraphic(rightRing, "RightProbabilityRing", rightColor);
            leftRing = EnsureGraphic(leftRing, "LeftProbabilityRing", leftColor);
            ConfigureGraphic(rightRing, 1f);
            ConfigureGraphic(leftRing, leftChance);
        }

        private PlantHybridRingGraphic EnsureGraphic(
            PlantHybridRingGraphic graphic,
            string childName,
            Color fallbackColor)
        {
            if (graphic != null)
            {
                return graphic;
            }

            Transform existing = transform.Find(childName);
            if (existing != null)
            {
                graphic = existing.GetComponent<PlantHybridRingGraphic>();
            }

            if (graphic != null)
            {
                return graphic;
            }

            GameObject ringObject =
                new GameObject(
                    childName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(PlantHybridRingGraphic));
            RectTransform ringRect = ringObject.GetComponent<RectTransform>();
            ringRect.SetParent(transform, false);
            ringRect.anchorMin = Vector2.zero;
            ringRect.anchorMax = Vector2.one;
            ringRect.offsetMin = Vector2.zero;
            ringRect.offsetMax = Vector2.zero;
            graphic = ringObject.GetComponent<PlantHybridRingGraphic>();
            graphic.color = fallbackColor;
            return graphic;
        }

        /// <summary>
        /// Turns off raycasting so the rings do not catch pointer events meant for controls beneath
        /// them.
        /// </summary>
        private static void ConfigureGraphic(PlantHybridRingGraphic graphic, float fillAmount)
        {
            if (graphic == null)
            {
                return;
            }

            graphic.raycastTarget = false;
            graphic.FillAmount = fillAmount;
        }

        /// <summary>
        /// Sets the same fills as EnsureVisuals and also activates both graphic objects, in case
        /// either was disabled.
        /// </summary>
        private void ApplyChance()
        {
            if (rightRing != null)
            {
                rightRing.FillAmount = 1f;
                rightRing.gameObject.SetActive(true);
            }

            if (leftRing == null)
            {
                return;
            }

            leftRing.FillAmount = leftChance;
            leftRing.gameObject.SetActive(true);
        }
    }
}
