/*
 * Shows a text panel of game-time countdowns above whatever world object the hover view reports,
 * and hides it otherwise. Each LateUpdate re-resolves references, takes the hovered target,
 * collects countdowns from every IGameTimeCountdownSource on it or its parents, and projects a
 * point above its rendered bounds onto the canvas. Collection, text building and positioning share
 * the reused countdown list, source set and string builder, so they run in that order within one
 * frame. Any failed step hides the panel for that frame.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// 把正在悬浮的世界对象上提供的游戏时间倒计时显示在屏幕上。
    /// 它复用现有的 WorldHoverDetailsView 悬浮检测，不创建任何世界物理
    /// 或射线检测；作物等持有者只需要公开 IGameTimeCountdownSource 数据。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Game Time Countdown View")]
    public sealed class WorldGameTimeCountdownView : MonoBehaviour
    {
        [Header("Authored UI")]
        [SerializeField] private RectTransform panelRoot;
        [SerializeField] private TMP_Text countdownLabel;
        [SerializeField] private WorldHoverDetailsView hoverDetailsView;

        [Header("Position")]
        [SerializeField] private Camera worldCamera;
        [SerializeField] private Vector2 screenOffset = new Vector2(0f, 24f);
        [SerializeField, Min(0f)] private float worldHeightOffset = 0.2f;
        [SerializeField, Min(0f)] private float canvasEdgePadding = 12f;

        private Canvas ownerCanvas;
        private RectTransform canvasRect;
        /// <summary>
        /// Reused buffer, cleared at the start of each collection pass, so a frame's list holds
        /// only that frame's countdowns.
        /// </summary>
        private readonly List<Fenberio.Gameplay.GameTimeCountdownInfo> countdowns =
            new List<Fenberio.Gameplay.GameTimeCountdownInfo>(4);
        /// <summary>
        /// Tracks sources already asked this pass, so a source reached a second time does not add
        /// its countdowns twice.
        /// </summary>
        private readonly HashSet<Fenberio.Gameplay.IGameTimeCountdownSource> uniqueSources =
            new HashSet<Fenberio.Gameplay.IGameTimeCountdownSource>();
        private readonly StringBuilder textBuilder = new StringBuilder(96);

        private void Awake()
        {
            ResolveReferences();
            SetVisible(false);
        }

        private void OnDisable()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Runs after other components' Update, so the hover target and object positions are final
        /// for the frame.
        /// </summary>
        private void LateUpdate()
        {
            ResolveReferences();

            GameObject hoveredTarget = hoverDetailsView != null ? hoverDetailsView.CurrentTarget : null;

            // The checks short-circuit in order. Objects under a PlantInstance are skipped
            // entirely, and positioning is only attempted once there is something to show.
            if (hoveredTarget == null ||
                hoveredTarget.GetComponentInParent<Fenberio.Farming.PlantInstance>() != null ||
                !TryCollectCountdowns(hoveredTarget) ||
                !TryUpdatePosition(hoveredTarget))
            {
                SetVisible(false);
                return;
            }

            string text = BuildCountdownText();
            // Only assigns when the string differs, so an unchanged countdown does not make the
            // label rebuild its text.
            if (countdownLabel != null && countdownLabel.text != text)
                countdownLabel.text = text;

            SetVisible(true);
        }

        /// <summary>
        /// Called every frame, so references missing at Awake are filled in later. The camera falls
        /// back to Camera.main when none is assigned.
        /// </summary>
        private void ResolveReferences()
        {
            if (hoverDetailsView == null)
                hoverDetailsView = GetComponentInParent<WorldHoverDetailsView>(true);

            if (ownerCanvas == null)
                ownerCanvas = GetComponentInParent<Canvas>(true);

            if (canvasRect == null && ownerCanvas != null)
                canvasRect = ownerCanvas.transform as RectTransform;

            if (worldCamera == null)
                worldCamera = Camera.main;
        }

        private bool TryCollectCountdowns(GameObject target)
        {
            countdowns.Clear();
            uniqueSources.Clear();

            // Includes inactive components, and searches the target and all its ancestors.
            MonoBehaviour[] sources = target.GetComponentsInParent<MonoBehaviour>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                if (!(sources[i] is Fenberio.Gameplay.IGameTimeCountdownSource countdownSource))
                    continue;

                if (!uniqueSources.Add(countdownSource))
                    continue;

                countdownSource.CollectGameTimeCountdowns(countdowns);
            }

            return countdowns.Count > 0;
        }

        private string BuildCountdownText()
        {
            textBuilder.Clear();

            for (int i = 0; i < countdowns.Count; i++)
            {
                if (i > 0)
                    textBuilder.Append('\n');

                Fenberio.Gameplay.GameTimeCountdownInfo countdown = countdowns[i];
                textBuilder.Append(countdown.Label).Append("  ");

                if (!string.IsNullOrWhiteSpace(countdown.Status))
                {
                    textBuilder.Append(countdown.Status);
                }
                else
                {
                    // Rounds up to whole minutes and floors at zero. For example, 1.51 hours is
                    // 90.6 minutes, which becomes 91 and shows as 01:31. A negative value shows as
                    // 00:00. Hours of 100 or more simply print with more digits.
                    int remainingMinutes = Mathf.Max(0, Mathf.CeilToInt((float)(countdown.RemainingHours * 60.0)));
                    int hours = remainingMinutes / 60;
                    int minutes = remainingMinutes % 60;
                    textBuilder.Append(hours.ToString("00")).Append(':').Append(minutes.ToString("00"));
                }
            }

            return textBuilder.ToString();
        }

        private bool TryUpdatePosition(GameObject target)
        {
            if (panelRoot == null || canvasRect == null || worldCamera == null)
                return false;

            Vector3 anchor = target.transform.position + Vector3.up * worldHeightOffset;
            // Only renderers on active objects are included. The loop below also drops disabled,
            // line and particle renderers.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(false);
            bool hasBounds = false;
            Bounds combinedBounds = default;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || renderer is LineRenderer || renderer is ParticleSystemRenderer)
                    continue;

                if (!hasBounds)
                {
                    combinedBounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    combinedBounds.Encapsulate(renderer.bounds);
                }
            }

            // With bounds, the anchor sits above the top centre of the combined visible mesh.
            // Without any, it falls back to the transform's pivot plus the same offset.
            if (hasBounds)
                anchor = new Vector3(combinedBounds.center.x, combinedBounds.max.y + worldHeightOffset, combinedBounds.center.z);

            Vector3 screenPoint = worldCamera.WorldToScreenPoint(anchor);
            // A non-positive depth means the point is behind the camera, so the panel is hidden
            // rather than mirrored on screen.
            if (screenPoint.z <= 0f)
                return false;

            screenPoint.x += screenOffset.x;
            screenPoint.y += screenOffset.y;

            // Screen-space overlay canvases need a null camera for the conversion. Other modes use
            // the canvas camera, or the world camera if none is set.
            Camera eventCamera = ownerCanvas != null && ownerCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? (ownerCanvas.worldCamera != null ? ownerCanvas.worldCamera : worldCamera)
                : null;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPoint,
                eventCamera,
                out Vector2 localPoint))
            {
                return false;
            }

            // Keeps the panel's half-size plus padding inside the canvas rect. For example, on a
            // canvas 1920 wide centred at zero, with a 200-wide panel and 12 padding, x is held
            // between -848 and 848.
            Vector2 panelHalf = panelRoot.rect.size * 0.5f;
            Rect resolvedCanvasRect = canvasRect.rect;
            localPoint.x = Mathf.Clamp(
                localPoint.x,
                resolvedCanvasRect.xMin + panelHalf.x + canvasEdgePadding,
                resolvedCanvasRect.xMax - panelHalf.x - canvasEdgePadding);
            localPoint.y = Mathf.Clamp(
                localPoint.y,
                resolvedCanvasRect.yMin + panelHalf.y + canvasEdgePadding,
                resolvedCanvasRect.yMax - panelHalf.y - canvasEdgePadding);

            panelRoot.anchoredPosition = localPoint;
            return true;
        }

        private void SetVisible(bool visible)
        {
            // Calls SetActive only when the state actually changes.
            if (panelRoot != null && panelRoot.gameObject.activeSelf != visible)
                panelRoot.gameObject.SetActive(visible);
        }
    }
}
