/*
 * Marks one enemy that is off screen. The marker hides itself while the enemy's renderer bounds
 * are inside the camera frustum; otherwise it moves to the edge of a bounds rect in the enemy's
 * direction and rotates a background to point at it. A caller passes camera, bounds rect, frustum
 * planes and padding to RefreshIndicator on every update and reads the returned bool to learn
 * whether the marker is shown. Child references come from the inspector, from Configure, or from
 * lookup of children by name. The placement and angle math lives in two static methods that need
 * no instance.
 */
using Fenberio.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Enemy Offscreen Indicator View")]
    public sealed class EnemyOffscreenIndicatorView : MonoBehaviour
    {
        [SerializeField] private RectTransform rootRect;
        [SerializeField] private RectTransform directionBackground;
        [SerializeField] private Image monsterIcon;

        private EnemyRuntimeIdentity target;
        private Renderer targetRenderer;

        public EnemyRuntimeIdentity Target => target;
        public RectTransform RootRect => rootRect;
        public RectTransform DirectionBackground => directionBackground;
        public Image MonsterIcon => monsterIcon;

        private void Awake()
        {
            ResolveReferences();
        }

        public void Configure(RectTransform background, Image icon)
        {
            // The root becomes this object's own RectTransform, or null if the object has none.
            rootRect = transform as RectTransform;
            directionBackground = background;
            monsterIcon = icon;
        }

        public void Bind(EnemyRuntimeIdentity enemy, Sprite icon)
        {
            target = enemy;
            // Looks up the renderer once per bind, including inactive children, and uses it for
            // visibility and direction.
            targetRenderer = target != null ? target.GetComponentInChildren<Renderer>(true) : null;
            SetIcon(icon);
        }

        public void SetIcon(Sprite icon)
        {
            if (monsterIcon == null)
                return;

            monsterIcon.sprite = icon;
            // A null sprite hides the icon image instead of drawing an empty one, and raycasts are
            // turned off so the icon never catches pointer input.
            monsterIcon.enabled = icon != null;
            monsterIcon.preserveAspect = true;
            monsterIcon.raycastTarget = false;
        }

        public bool RefreshIndicator(
            Camera worldCamera,
            RectTransform indicatorBoundsRect,
            Plane[] frustumPlanes,
            float edgePadding)
        {
            // References are resolved again on every refresh, so children added after Awake are
            // still found.
            ResolveReferences();
            if (target == null || !target.isActiveAndEnabled || worldCamera == null
                || indicatorBoundsRect == null || rootRect == null || directionBackground == null)
            {
                SetVisible(false);
                return false;
            }

            Bounds visibilityBounds = ResolveTargetBounds();
            // The frustum test only runs when exactly six planes are given, as
            // GeometryUtility.CalculateFrustumPlanes returns; otherwise the marker is placed even
            // for an on-screen enemy.
            if (frustumPlanes != null && frustumPlanes.Length == 6
                && GeometryUtility.TestPlanesAABB(frustumPlanes, visibilityBounds))
            {
                SetVisible(false);
                return false;
            }

            // Viewport (0.5, 0.5) is the screen center, so the direction points from the center
            // toward the enemy.
            Vector3 viewportPoint = worldCamera.WorldToViewportPoint(visibilityBounds.center);
            Vector2 direction = new Vector2(viewportPoint.x - 0.5f, viewportPoint.y - 0.5f);
            // For a point behind the camera the projected x and y come out mirrored, so the
            // direction is flipped to point the right way.
            if (viewportPoint.z < 0f)
                direction = -direction;
            if (direction.sqrMagnitude <= 0.000001f)
                direction = Vector2.down;

            // rect.size can be zero before layout has run, so sizeDelta is used as a fallback.
            Vector2 indicatorSize = rootRect != null ? rootRect.rect.size : Vector2.zero;
            if (indicatorSize.sqrMagnitude <= 0.000001f && rootRect != null)
                indicatorSize = rootRect.sizeDelta;

            rootRect.anchoredPosition = CalculateEdgePosition(
                direction,
                indicatorBoundsRect.rect,
                Mathf.Max(0f, edgePadding),
                indicatorSize);
            // The background's local down axis is turned toward the enemy; the icon's own local
            // rotation is cleared.
            directionBackground.localRotation =
                Quaternion.Euler(0f, 0f, CalculateBackgroundRotation(direction));
            if (monsterIcon != null)
                monsterIcon.rectTransform.localRotation = Quaternion.identity;

            SetVisible(true);
            return true;
        }

        /// <summary>
        /// Scales the unit direction until it meets an inner rectangle shrunk by padding and half
        /// the indicator size, and returns that offset from the rect center. Example: canvas
        /// 1920x1080, padding 20, indicator 60x60 gives maxX 910 and maxY 490; direction (1,1)
        /// gives limits 1287 and 693, so the result is about (490, 490).
        /// </summary>
        public static Vector2 CalculateEdgePosition(
            Vector2 direction,
            Rect canvasRect,
            float edgePadding,
            Vector2 indicatorSize)
        {
            if (direction.sqrMagnitude <= 0.000001f)
                direction = Vector2.down;
            direction.Normalize();

            // Clamped at zero, so an indicator larger than the canvas is placed at the center
            // instead of a negative extent.
            float maxX = Mathf.Max(
                0f,
                canvasRect.width * 0.5f - edgePadding - indicatorSize.x * 0.5f);
            float maxY = Mathf.Max(
                0f,
                canvasRect.height * 0.5f - edgePadding - indicatorSize.y * 0.5f);
            float horizontalLimit = Mathf.Abs(direction.x) > 0.0001f
                ? maxX / Mathf.Abs(direction.x)
                : float.PositiveInfinity;
            float verticalLimit = Mathf.Abs(direction.y) > 0.0001f
                ? maxY / Mathf.Abs(direction.y)
                : float.PositiveInfinity;
            float distance = Mathf.Min(horizontalLimit, verticalLimit);
            // Guards the result against an infinite or NaN distance, which become 0 and put the
            // marker at the center.
            if (float.IsInfinity(distance) || float.IsNaN(distance))
                distance = 0f;
            return direction * distance;
        }

        public static float CalculateBackgroundRotation(Vector2 direction)
        {
            if (direction.sqrMagnitude <= 0.000001f)
                direction = Vector2.down;
            // Counter-clockwise angle from straight down; a direction of (1, 0) gives +90 degrees.
            return Vector2.SignedAngle(Vector2.down, direction.normalized);
        }

        private Bounds ResolveTargetBounds()
        {
            // When no renderer is cached, the lookup is tried again, and without one a small 0.05
            // box at the enemy's position stands in for its bounds.
            if (targetRenderer != null)
                return targetRenderer.bounds;

            targetRenderer = target.GetComponentInChildren<Renderer>(true);
            return targetRenderer != null
                ? targetRenderer.bounds
                : new Bounds(target.transform.position, Vector3.one * 0.05f);
        }

        private void ResolveReferences()
        {
            if (rootRect == null)
                rootRect = transform as RectTransform;

            if (directionBackground == null)
            {
                // Transform.Find with a plain name only searches direct children.
                Transform backgroundTransform = transform.Find("DirectionBackground");
                if (backgroundTransform != null)
                    directionBackground = backgroundTransform as RectTransform;
            }

            if (monsterIcon == null)
            {
                Transform iconTransform = transform.Find("MonsterIcon");
                if (iconTransform != null)
                    monsterIcon = iconTransform.GetComponent<Image>();
            }
        }

        private void SetVisible(bool visible)
        {
            // Changes the active state only when it differs, which avoids redundant SetActive
            // calls on every refresh.
            if (gameObject.activeSelf != visible)
                gameObject.SetActive(visible);
        }

        private void OnValidate()
        {
            // In the editor, fills empty references from children and keeps the icon out of
            // raycasts.
            ResolveReferences();
            if (monsterIcon != null)
                monsterIcon.raycastTarget = false;
        }
    }
}
