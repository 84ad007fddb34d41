/*
 * Turns pointer drags on a UI handle into a one-shot pull gesture. Pointer down records the
 * pointer's local Y in the handle's parent. Each drag moves the handle down by the distance
 * pulled, capped at travelDistance. Once the normalized position reaches triggerThreshold, the
 * lever raises Pulled and tweens back. Releasing, disabling, losing interactability or the
 * tutorial gate closing also end the drag and return the handle. restPosition is read from the
 * handle's current anchored position in Awake and ConfigureReferences, so the handle should be at
 * rest when they run.
 */
using System;
using DG.Tweening;
using Fenberio.Tutorials;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 杂交台拉杆。玩家按住并向下拉；拉到阈值后自动回弹并触发杂交。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Lever")]
    public sealed class PlantHybridLeverView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        [SerializeField]
        [Tooltip("拉杆从静止位置向下移动的最大距离（像素）。")]
        [Min(20f)]
        private float travelDistance = 150f;
        [SerializeField]
        [Tooltip("拉杆下降到该比例时触发杂交。")]
        [Range(0.25f, 1f)]
        private float triggerThreshold = 0.82f;
        [SerializeField]
        [Tooltip("松手或触发后，拉杆回到顶部所需时间（秒）。")]
        [Min(0.01f)]
        private float returnDuration = 0.18f;
        [SerializeField]
        private RectTransform handle;
        [SerializeField]
        private Image handleImage;

        private Vector2 restPosition;
        private float pointerStartY;
        private bool dragging;
        /// <summary>
        /// Set when the threshold is reached so Pulled fires at most once per press; OnPointerDown
        /// clears it.
        /// </summary>
        private bool triggered;
        /// <summary>
        /// Starts false, so the lever ignores presses until SetInteractable(true) is called.
        /// </summary>
        private bool interactable;
        private Tween returnTween;

        public event Action Pulled;

        public bool IsDragging => dragging;
        public float NormalizedPosition { get; private set; }

        private void Awake()
        {
            if (handle == null)
                handle = transform as RectTransform;

            if (handleImage == null && handle != null)
                handleImage = handle.GetComponent<Image>();

            if (handle != null)
                restPosition = handle.anchoredPosition;

            ApplyVisualState();
        }

        /// <summary>
        /// Snaps back without a tween, because the return tween is linked with KillOnDisable and
        /// would be killed anyway.
        /// </summary>
        private void OnDisable()
        {
            dragging = false;
            triggered = false;
            ReturnToRest(true);
        }

        private void OnDestroy()
        {
            returnTween?.Kill();
        }

        public void ConfigureReferences(RectTransform valueHandle, Image valueHandleImage)
        {
            handle = valueHandle;
            handleImage = valueHandleImage;

            if (handle != null)
                restPosition = handle.anchoredPosition;
        }

        public void SetInteractable(bool value)
        {
            interactable = value;

            // Only an active drag is cancelled; a return tween already running is left to finish.
            if (!value && dragging)
            {
                dragging = false;
                ReturnToRest(false);
            }

            ApplyVisualState();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!interactable || handle == null || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
                return;

            // Stops any spring-back in progress so it does not fight the new drag.
            returnTween?.Kill();
            if (!TryGetLocalY(eventData, out pointerStartY))
                return;

            dragging = true;
            triggered = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || handle == null)
                return;

            if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                dragging = false;
                ReturnToRest(false);
                return;
            }

            if (!TryGetLocalY(eventData, out var localY))
                return;

            // Positive only when the pointer moves below its start point; moving above it clamps
            // to zero. Example: travelDistance 150, start Y 40, current Y -83 gives 123 pulled,
            // 0.82 normalized, which meets the default threshold.
            var pulled = Mathf.Max(0f, pointerStartY - localY);
            // Max(1f, ...) keeps the divisor at least 1, so the division never divides by zero.
            NormalizedPosition = Mathf.Clamp01(pulled / Mathf.Max(1f, travelDistance));
            handle.anchoredPosition = restPosition + Vector2.down * (NormalizedPosition * travelDistance);

            if (triggered || NormalizedPosition < triggerThreshold)
                return;

            triggered = true;
            // Cleared before the event so later drag and pointer-up events of this press return
            // early.
            dragging = false;
            Pulled?.Invoke();
            ReturnToRest(false);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!dragging)
                return;

            dragging = false;
            ReturnToRest(false);
        }

        private bool TryGetLocalY(PointerEventData eventData, out float localY)
        {
            localY = 0f;
            // Measures in the parent's space, so moving the handle does not shift the frame the
            // pointer is measured in.
            var parent = handle != null ? handle.parent as RectTransform : null;
            if (parent == null)
                return false;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent,
                    eventData.position,
                    eventData.pressEventCamera,
                    out var localPoint))
                return false;

            localY = localPoint.y;
            return true;
        }

        private void ReturnToRest(bool immediate)
        {
            returnTween?.Kill();
            NormalizedPosition = 0f;

            if (handle == null)
                return;

            if (immediate)
            {
                handle.anchoredPosition = restPosition;
                return;
            }

            // SetUpdate(true) runs on unscaled time, so the lever still returns while
            // Time.timeScale is 0. OutBack overshoots the rest point slightly before settling.
            returnTween = handle.DOAnchorPos(restPosition, returnDuration)
                .SetEase(Ease.OutBack)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDisable);
        }

        private void ApplyVisualState()
        {
            // Grey tint shows that the lever cannot be pulled.
            if (handleImage != null)
                handleImage.color = interactable ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
        }
    }
}
