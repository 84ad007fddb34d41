/*
 * Turns a horizontal pull strip into a number picker from 0 to 9. Pointer drags slide a row of
 * digit labels under a fixed frame, and the digit nearest the frame is reported through the
 * callback passed to BindPullSlider. On release the strip snaps to that digit. The visuals come
 * from a prefab hierarchy (PullViewport/NumberStrip/Number0..9) or are built at runtime; either
 * way the labels are laid out from label 0's cached position, and the strip is placed from
 * zeroStripPositionX. The owner calls BindPullSlider to set the value, limit, direction and
 * callback. After that, the drag handlers update the value and the render, LateUpdate stops the
 * lever sound when the pointer pauses, and hovering nudges the strip and raises HoverChanged.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// The EventSystem sends drag and hover events here only when a raycast-target graphic on this
    /// object or its children is hit, which is why the visual setup switches raycastTarget flags on
    /// and off.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Part Allocation Control")]
    public sealed class PlantHybridPartAllocationControlView :
        MonoBehaviour,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        /// <summary>
        /// Labels exist for 0 through this value, ten in all. Every bound limit, snapped value and
        /// overpull threshold is measured against it.
        /// </summary>
        private const int HighestDisplayedValue = 9;

        [Header("旧按钮交互（保留但默认隐藏）")]
        [SerializeField] private Button decreaseButton;
        /// <summary>
        /// Besides being hidden, this label is the template cloned for each digit when the visuals
        /// are generated at runtime.
        /// </summary>
        [SerializeField] private TMP_Text valueLabel;
        [SerializeField] private Button increaseButton;

        [Header("拉条交互")]
        [Tooltip("相邻数字之间的像素间距。")]
        [SerializeField, Min(12f)] private float numberSpacing = 20f;
        [Tooltip("数字 0 位于选择框中时，NumberStrip 的运行时 X 坐标。左右 Prefab 可分别配置。")]
        [InspectorName("数字 0 运行时 X 坐标")]
        [SerializeField] private float zeroStripPositionX = 252f;
        [Tooltip("超过数字 9 后继续拖动多少像素，会自动清零并回缩到 0。")]
        [SerializeField, Min(1f)] private float overpullResetDistance = 42f;
        [Tooltip("松手吸附以及自动回缩动画的时长。")]
        [SerializeField, Min(0.01f)] private float snapDuration = 0.14f;
        [Tooltip("光标悬浮时，数字带沿拉取方向轻推的像素距离。仅改变表现，不修改实际投入值。")]
        [SerializeField, Min(0f)] private float hoverPullDistance = 6f;
        [Tooltip("悬浮轻推与移出收回的动画时长。")]
        [SerializeField, Min(0.01f)] private float hoverDuration = 0.12f;
        [Tooltip("指针移动达到该像素距离后，才视为真正拖拽并允许播放拉杆音效。")]
        [SerializeField, Min(0f)] private float dragSoundThreshold = 6f;
        [Tooltip("单帧指针位移低于该像素值时视为停止拖动，并立即停止拉杆音效。")]
        [SerializeField, Min(0f)] private float dragSoundMovementEpsilon = 0.1f;
        [SerializeField] private Color frameColor = new Color(0.55f, 0.43f, 0.2f, 0.95f);
        /// <summary>
        /// Labels up to maximumValue get the available colour and higher ones get the faded colour;
        /// RefreshNumberColors applies both.
        /// </summary>
        [SerializeField] private Color availableNumberColor = new Color(0.22f, 0.18f, 0.12f, 1f);
        [SerializeField] private Color unavailableNumberColor = new Color(0.22f, 0.18f, 0.12f, 0.28f);

        private RectTransform viewport;
        private RectTransform numberStrip;
        private Image pullHandle;
        private TMP_Text[] numberLabels;
        /// <summary>
        /// Anchored position of label 0 inside the strip. LayoutNumbers places every other label
        /// from its X, so it is cached before any label is moved.
        /// </summary>
        private Vector2 authoredZeroPosition;
        private bool hasAuthoredLayout;
        /// <summary>
        /// Called with each new snapped value during a drag and on release, but only when the value
        /// changes. An overpull reset always calls it with 0.
        /// </summary>
        private Action<int> valueRequested;
        private int value;
        /// <summary>
        /// Limit already clamped to 0..9 by BindPullSlider; snapped values never exceed it.
        /// </summary>
        private int maximumValue;
        /// <summary>
        /// False whenever the bound limit is 0, so a control with nothing to allocate neither drags
        /// nor shows the hover nudge.
        /// </summary>
        private bool interactionEnabled;
        [Tooltip("编辑态预览与 Prefab 的默认拖动方向；左侧行勾选，右侧行不勾选。")]
        [SerializeField] private bool increaseTowardLeft;
        private bool dragging;
        private bool dragSoundThresholdReached;
        private bool dragSoundMovedThisFrame;
        private bool pointerHovering;
        /// <summary>
        /// Set by an overpull reset. It blocks further drag and hover rendering until OnEndDrag
        /// clears it, so the strip stays at 0 while the pointer is still down.
        /// </summary>
        private bool resetLockedUntilRelease;
        /// <summary>
        /// Stays false until the first bind, so the first bound value appears without animation.
        /// </summary>
        private bool hasBoundValue;
        private Vector2 dragStartLocalPoint;
        /// <summary>
        /// Last pointer point, used to measure movement per drag event for the sound;
        /// dragStartLocalPoint measures total travel.
        /// </summary>
        private Vector2 previousDragLocalPoint;
        private float dragStartValue;
        /// <summary>
        /// Holds at most one running tween. Each render kills it, so the latest target always wins.
        /// </summary>
        private Tween snapTween;

        public RectTransform RectTransform => transform as RectTransform;
        public Button DecreaseButton => decreaseButton;
        public TMP_Text ValueLabel => valueLabel;
        public Button IncreaseButton => increaseButton;
        public int Value => value;
        public float NumberSpacing => numberSpacing;
        public float ZeroStripPositionX => zeroStripPositionX;
        public float OverpullResetDistance => overpullResetDistance;
        public float HoverPullDistance => hoverPullDistance;
        public float DragSoundThreshold => dragSoundThreshold;
        public float DragSoundMovementEpsilon => dragSoundMovementEpsilon;
        public bool IncreaseTowardLeft => increaseTowardLeft;
        /// <summary>
        /// Raised only when the hover state actually changes, with true on enter and false on exit
        /// or disable.
        /// </summary>
        public event Action<bool> HoverChanged;

        /// <summary>
        /// Changes the layout direction without a bind. It re-lays the labels from label 0, places
        /// the strip at the current value without animation, and re-caches label 0.
        /// </summary>
        public void SetAuthoredPullDirection(bool towardLeft)
        {
            EnsureRuntimeVisuals();
            increaseTowardLeft = towardLeft;
            LayoutNumbers();
            CaptureAuthoredLayout(true);
        }

        private void Awake()
        {
            HideLegacyButtons();
            EnsureRuntimeVisuals();
            // Before any bind, value is 0, so the strip starts centred on label 0.
            RenderValue(value, false);
        }

        /// <summary>
        /// Abandons any drag or reset lock so that a later enable starts idle. The value, limit and
        /// callback are kept. Hover is cleared through SetPointerHovering, so listeners hear false.
        /// </summary>
        private void OnDisable()
        {
            dragging = false;
            dragSoundThresholdReached = false;
            dragSoundMovedThisFrame = false;
            Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);
            SetPointerHovering(false);
            resetLockedUntilRelease = false;
            snapTween?.Kill();
            snapTween = null;
        }

        /// <summary>
        /// Re-applies the Min limits to values typed in the Inspector. In play mode, once the
        /// visuals exist, it re-renders the idle position so spacing or zero-position changes show
        /// at once.
        /// </summary>
        private void OnValidate()
        {
            numberSpacing = Mathf.Max(12f, numberSpacing);
            overpullResetDistance = Mathf.Max(1f, overpullResetDistance);
            snapDuration = Mathf.Max(0.01f, snapDuration);
            hoverPullDistance = Mathf.Max(0f, hoverPullDistance);
            hoverDuration = Mathf.Max(0.01f, hoverDuration);
            dragSoundThreshold = Mathf.Max(0f, dragSoundThreshold);
            dragSoundMovementEpsilon = Mathf.Max(0f, dragSoundMovementEpsilon);
            if (Application.isPlaying && numberStrip != null)
            {
                RenderIdleValue(false);
            }
        }

        public void ConfigureReferences(Button decrease, TMP_Text valueText, Button increase)
        {
            decreaseButton = decrease;
            valueLabel = valueText;
            increaseButton = increase;
        }

        /// <summary>
        /// Drags do nothing until this has been called, and it can be called again at any time.
        /// Examples: availableMaximum 12 gives a limit of 9. availableMaximum 0 gives a limit of 0
        /// and disables interaction even when enabled is true. currentValue 5 with a limit of 3
        /// becomes 3.
        /// </summary>
        public void BindPullSlider(
            int currentValue,
            int availableMaximum,
            bool enabled,
            bool pullTowardLeft,
            Action<int> onValueRequested)
        {
            EnsureRuntimeVisuals();
            int previousValue = value;
            valueRequested = onValueRequested;
            maximumValue = Mathf.Clamp(availableMaximum, 0, HighestDisplayedValue);
            interactionEnabled = enabled && maximumValue > 0;
            bool directionChanged = increaseTowardLeft != pullTowardLeft;
            increaseTowardLeft = pullTowardLeft;
            value = Mathf.Clamp(currentValue, 0, maximumValue);
            // Only the label positions need redoing here; the idle render below places the strip
            // for the new direction.
            if (directionChanged)
            {
                LayoutNumbers(renderCurrentValue: false);
            }
            RefreshNumberColors();
            // During a drag the strip follows the pointer, so a rebind only updates state and
            // colours, and the next drag event or the release places the strip.
            if (!dragging)
            {
                RenderIdleValue(animate: hasBoundValue && previousValue != value);
            }
            hasBoundValue = true;
        }

        /// <summary>
        /// Moves the strip to the value plus the hover nudge over hoverDuration. This is skipped
        /// while dragging or reset-locked so it does not override the pointer position or the reset
        /// animation.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            SetPointerHovering(true);
            if (!dragging && !resetLockedUntilRelease)
            {
                RenderIdleValue(animate: true, duration: hoverDuration);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Removing the hover flag first makes the idle render drop the nudge and return the
            // strip to the exact value.
            SetPointerHovering(false);
            if (!dragging && !resetLockedUntilRelease)
            {
                RenderIdleValue(animate: true, duration: hoverDuration);
            }
        }

        private void SetPointerHovering(bool hovering)
        {
            if (pointerHovering == hovering)
            {
                return;
            }

            pointerHovering = hovering;
            HoverChanged?.Invoke(hovering);
        }

        /// <summary>
        /// A drag starts only when interaction is enabled, the viewport exists, the tutorial gate
        /// allows it and the press maps into this rect. Otherwise dragging stays false, and OnDrag
        /// and OnEndDrag do nothing beyond stopping the sound.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!interactionEnabled
                || viewport == null
                || !Fenberio.Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    RectTransform,
                    eventData.position,
                    eventData.pressEventCamera,
                    out dragStartLocalPoint))
            {
                return;
            }

            // Cancels any snap or hover tween and restarts from the integer value, so the strip
            // drops the hover nudge before following the pointer.
            snapTween?.Kill();
            snapTween = null;
            Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);
            dragging = true;
            dragSoundThresholdReached = false;
            dragSoundMovedThisFrame = false;
            resetLockedUntilRelease = false;
            previousDragLocalPoint = dragStartLocalPoint;
            dragStartValue = value;
            RenderValue(value, false);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || resetLockedUntilRelease || numberStrip == null)
            {
                return;
            }

            // If the gate closes mid-drag, the drag is cancelled and the strip returns to idle.
            // Values already reported earlier in this drag are not rolled back.
            if (!Fenberio.Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                dragging = false;
                dragSoundThresholdReached = false;
                dragSoundMovedThisFrame = false;
                Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);
                resetLockedUntilRelease = false;
                RenderIdleValue(true);
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    RectTransform,
                    eventData.position,
                    eventData.pressEventCamera,
                    out Vector2 localPoint))
            {
                return;
            }

            // Only horizontal travel from the drag start changes the value. The per-event movement
            // used for sound counts both axes.
            float pointerDelta = localPoint.x - dragStartLocalPoint.x;
            Vector2 pointerMovement = localPoint - previousDragLocalPoint;
            previousDragLocalPoint = localPoint;
            bool movedThisDragEvent = HasMeaningfulDragMovement(
                pointerMovement,
                dragSoundMovementEpsilon);
            // The flags are OR-ed, so several drag events in one frame count as movement until
            // LateUpdate clears them.
            dragSoundMovedThisFrame |= movedThisDragEvent;
            dragSoundThresholdReached |= HasReachedDragSoundThreshold(
                pointerDelta,
                dragSoundThreshold);

            float directedDelta = increaseTowardLeft ? -pointerDelta : pointerDelta;
            // Example: start value 2, spacing 20, pointer 46 px to the right with
            // increaseTowardLeft false gives raw 4.3. With increaseTowardLeft true, the same move
            // gives -0.3.
            float rawValue = dragStartValue + directedDelta / numberSpacing;
            // The raw value is not capped by maximumValue, so even with a limit of 3 the pointer
            // must reach the 9 + distance/spacing point to reset. The reset reports 0 at once and
            // animates the strip home.
            if (ShouldResetForOverpull(rawValue, numberSpacing, overpullResetDistance))
            {
                resetLockedUntilRelease = true;
                dragging = false;
                dragSoundMovedThisFrame = false;
                Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);
                value = 0;
                valueRequested?.Invoke(0);
                RenderValue(0f, true);
                return;
            }

            // Equals the reset threshold, so the strip can visibly travel past 9 up to the reset
            // point.
            float maxOverpullRawValue = HighestDisplayedValue + overpullResetDistance / numberSpacing;
            // The lever sound starts only after the total travel threshold is met and this event
            // actually moved.
            if (dragSoundThresholdReached && movedThisDragEvent)
            {
                Fenberio.Audio.GameplayAudioRouter.TryStartHybridizationLever(this);
            }

            // Example: raw 4.3 snaps to 4, or to 3 under a limit of 3. Raw -0.3 snaps to 0.
            int snapped = ResolveSnappedValue(rawValue, maximumValue);
            if (snapped != value)
            {
                value = snapped;
                valueRequested?.Invoke(snapped);
            }

            // The strip tracks the pointer directly, without animation. Below 0 it stays at 0, and
            // above 9 it can overshoot only up to the reset point.
            RenderValue(Mathf.Clamp(rawValue, 0f, maxOverpullRawValue), false);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // The sound stops on every release, even when no drag was started.
            Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);

            // Release after a reset: the value is already 0, so this only clears the lock and
            // settles the strip, including the hover nudge if the pointer is still over the
            // control.
            if (resetLockedUntilRelease)
            {
                resetLockedUntilRelease = false;
                dragSoundThresholdReached = false;
                dragSoundMovedThisFrame = false;
                RenderIdleValue(true);
                return;
            }

            if (!dragging || numberStrip == null)
            {
                return;
            }

            dragging = false;
            dragSoundThresholdReached = false;
            dragSoundMovedThisFrame = false;
            // Reads the value back from the strip's X rather than the last raw value; during the
            // drag the strip was placed directly, so the two agree within the clamp. The final
            // commit therefore matches what the frame shows.
            int snapped = ResolveSnappedValue(ReadRenderedValue(), maximumValue);
            if (snapped != value)
            {
                value = snapped;
                valueRequested?.Invoke(snapped);
            }

            RenderIdleValue(true);
        }

        /// <summary>
        /// Drag events arrive before LateUpdate. If a drag past the threshold got no meaningful
        /// movement this frame, the sound stops, and the flag is then cleared for the next frame.
        /// </summary>
        private void LateUpdate()
        {
            if (dragging && dragSoundThresholdReached && !dragSoundMovedThisFrame)
            {
                Fenberio.Audio.GameplayAudioRouter.StopHybridizationLever(this);
            }

            dragSoundMovedThisFrame = false;
        }

        /// <summary>
        /// Mathf.RoundToInt sends halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4. The
        /// limit is clamped again for callers that pass an unclamped maximum.
        /// </summary>
        internal static int ResolveSnappedValue(float rawValue, int maximum)
        {
            return Mathf.Clamp(Mathf.RoundToInt(rawValue), 0, Mathf.Clamp(maximum, 0, HighestDisplayedValue));
        }

        /// <summary>
        /// Guards against zero spacing and a negative distance. With a distance of 0, the reset
        /// fires as soon as raw reaches 9.
        /// </summary>
        internal static bool ShouldResetForOverpull(
            float rawValue,
            float spacing,
            float resetDistance)
        {
            spacing = Mathf.Max(0.001f, spacing);
            return rawValue >= HighestDisplayedValue + Mathf.Max(0f, resetDistance) / spacing;
        }

        internal static bool HasReachedDragSoundThreshold(float pointerDelta, float threshold)
        {
            // Either direction counts. A threshold of 0 is met by any drag event, even one with no
            // travel.
            return Mathf.Abs(pointerDelta) >= Mathf.Max(0f, threshold);
        }

        /// <summary>
        /// Squared lengths are compared to avoid a square root. With an epsilon of 0, every drag
        /// event counts as movement.
        /// </summary>
        internal static bool HasMeaningfulDragMovement(Vector2 pointerDelta, float epsilon)
        {
            float safeEpsilon = Mathf.Max(0f, epsilon);
            return pointerDelta.sqrMagnitude >= safeEpsilon * safeEpsilon;
        }

        private void HideLegacyButtons()
        {
            if (decreaseButton != null)
            {
                decreaseButton.gameObject.SetActive(false);
            }
            if (valueLabel != null)
            {
                valueLabel.gameObject.SetActive(false);
            }
            if (increaseButton != null)
            {
                increaseButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns at once when the viewport, strip and labels are already cached. The prefab
        /// hierarchy is preferred. The generated path runs only when that hierarchy is absent or
        /// incomplete, and it builds nothing if the object has no RectTransform.
        /// </summary>
        private void EnsureRuntimeVisuals()
        {
            if (viewport != null && numberStrip != null && numberLabels != null)
            {
                return;
            }

            HideLegacyButtons();
            if (TryResolveAuthoredVisuals())
            {
                CaptureAuthoredLayout(true);
                ConfigureAuthoredRaycastTargets();
                return;
            }

            RectTransform root = RectTransform;
            if (root == null)
            {
                return;
            }

            Vector2 currentSize = root.sizeDelta;
            // Enforces a minimum of 180 by 34 so the digits and frame fit.
            root.sizeDelta = new Vector2(Mathf.Max(180f, currentSize.x), Mathf.Max(34f, currentSize.y));
            HorizontalLayoutGroup rootLayout = GetComponent<HorizontalLayoutGroup>();
            if (rootLayout != null)
            {
                // Disabled so the group does not rearrange the generated viewport and frame
                // children.
                rootLayout.enabled = false;
            }

            LayoutElement rootElement = GetComponent<LayoutElement>();
            if (rootElement != null)
            {
                rootElement.minWidth = Mathf.Max(180f, rootElement.minWidth);
                rootElement.preferredWidth = Mathf.Max(180f, rootElement.preferredWidth);
                rootElement.minHeight = Mathf.Max(34f, rootElement.minHeight);
                rootElement.preferredHeight = Mathf.Max(34f, rootElement.preferredHeight);
            }

            Image rootImage = GetComponent<Image>();
            if (rootImage == null)
            {
                rootImage = gameObject.AddComponent<Image>();
            }
            // The near-transparent image keeps the whole control hit-testable for drags and hover
            // while staying invisible.
            rootImage.color = new Color(0f, 0f, 0f, 0.001f);
            rootImage.raycastTarget = true;

            GameObject viewportObject = new GameObject(
                "PullViewport",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(RectMask2D));
            viewportObject.transform.SetParent(transform, false);
            viewport = viewportObject.GetComponent<RectTransform>();
            // Inset by 2 px on each side; the RectMask2D clips digits that slide outside.
            Stretch(viewport, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            Image viewportImage = viewportObject.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0.001f);
            viewportImage.raycastTarget = false;

            GameObject stripObject = new GameObject("NumberStrip", typeof(RectTransform));
            stripObject.transform.SetParent(viewport, false);
            numberStrip = stripObject.GetComponent<RectTransform>();
            numberStrip.anchorMin = numberStrip.anchorMax = new Vector2(0.5f, 0.5f);
            numberStrip.pivot = new Vector2(0.5f, 0.5f);
            // Wide enough for all ten labels at the current spacing plus a 40 px margin.
            numberStrip.sizeDelta = new Vector2(numberSpacing * HighestDisplayedValue + 40f, 30f);

            numberLabels = new TMP_Text[HighestDisplayedValue + 1];
            for (int number = 0; number <= HighestDisplayedValue; number++)
            {
                numberLabels[number] = CreateNumberLabel(number);
            }

            // Created after the viewport, so the frame draws on top of the digits.
            CreateFrame(root);
            // The generated frame is centred, so the strip is placed to bring label 0 to its centre.
            zeroStripPositionX = -numberLabels[0].rectTransform.anchoredPosition.x;
            LayoutNumbers();
            CaptureAuthoredLayout(true);
        }

        // 正式 Prefab 的可视层由编辑器脚本生成到 NumberStrip 下，运行时只绑定和缓存。
        private bool TryResolveAuthoredVisuals()
        {
            // Requires PullViewport, NumberStrip and a TMP_Text on every Number0..Number9. If any
            // is missing, nothing is cached and false sends the caller to the generated path. The
            // Icon handle is optional.
            Transform authoredViewport = transform.Find("PullViewport");
            if (authoredViewport == null)
            {
                return false;
            }

            RectTransform authoredViewportRect = authoredViewport as RectTransform;
            RectTransform authoredStrip = authoredViewport.Find("NumberStrip") as RectTransform;
            if (authoredViewportRect == null || authoredStrip == null)
            {
                return false;
            }

            TMP_Text[] authoredLabels = new TMP_Text[HighestDisplayedValue + 1];
            for (int number = 0; number <= HighestDisplayedValue; number++)
            {
                Transform labelTransform = authoredStrip.Find($"Number{number}");
                TMP_Text label = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
                if (label == null)
                {
                    return false;
                }

                authoredLabels[number] = label;
            }

            viewport = authoredViewportRect;
            numberStrip = authoredStrip;
            Transform handleTransform = authoredStrip.Find("Icon");
            pullHandle = handleTransform != null ? handleTransform.GetComponent<Image>() : null;
            numberLabels = authoredLabels;
            return true;
        }

        private void ConfigureAuthoredRaycastTargets()
        {
            // Without the Icon handle, the prefab's own raycast settings are left untouched.
            if (pullHandle == null)
            {
                return;
            }

            // 外框只保留布局/定位功能；拖拽命中面交给正在移动的 NumberStrip，
            // 避免位于数字前方的固定 RectMask2D 宽度变成错误的拖拽几何边界。
            Image rootImage = GetComponent<Image>();
            if (rootImage != null)
            {
                rootImage.raycastTarget = false;
            }

            Image viewportImage = viewport != null ? viewport.GetComponent<Image>() : null;
            if (viewportImage != null)
            {
                viewportImage.raycastTarget = false;
            }

            if (numberStrip != null)
            {
                // Inactive children are included. Each one that passes IsVisibleStripGraphic
                // becomes a hit target, so the drag hit area moves with the strip.
                Graphic[] stripGraphics = numberStrip.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < stripGraphics.Length; i++)
                {
                    if (stripGraphics[i] != null)
                    {
                        stripGraphics[i].raycastTarget = IsVisibleStripGraphic(stripGraphics[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Excludes the strip's own graphic, disabled or self-inactive graphics, graphics with
        /// alpha at or below 0.001, and text labels that are empty or whitespace.
        /// </summary>
        private bool IsVisibleStripGraphic(Graphic graphic)
        {
            if (graphic == null || graphic.transform == numberStrip)
            {
                return false;
            }

            if (!graphic.enabled || !graphic.gameObject.activeSelf || graphic.color.a <= 0.001f)
            {
                return false;
            }

            if (graphic is TMP_Text text && string.IsNullOrWhiteSpace(text.text))
            {
                return false;
            }

            return true;
        }

        private TMP_Text CreateNumberLabel(int number)
        {
            GameObject labelObject;
            if (valueLabel != null)
            {
                // Cloning the hidden legacy label carries over its font and style. SetActive is
                // needed because the source was hidden.
                labelObject = Instantiate(valueLabel.gameObject, numberStrip);
                labelObject.name = $"Number{number}";
                labelObject.SetActive(true);
            }
            else
            {
                labelObject = new GameObject(
                    $"Number{number}",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(numberStrip, false);
            }

            TMP_Text label = labelObject.GetComponent<TMP_Text>();
            label.text = number.ToString();
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            // Keeps a positive template size but caps it at 22, and falls back to 18 when the size
            // is not positive. For example, 30 becomes 22.
            label.fontSize = Mathf.Min(label.fontSize > 0f ? label.fontSize : 18f, 22f);

            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Each label cell is exactly one spacing wide, so neighbouring digits touch without
            // overlapping.
            rect.sizeDelta = new Vector2(numberSpacing, 28f);
            rect.localScale = Vector3.one;
            return label;
        }

        private void CreateFrame(RectTransform root)
        {
            GameObject frameObject = new GameObject("SelectionFrame", typeof(RectTransform));
            frameObject.transform.SetParent(root, false);
            RectTransform frameRoot = frameObject.GetComponent<RectTransform>();
            frameRoot.anchorMin = frameRoot.anchorMax = new Vector2(0.5f, 0.5f);
            frameRoot.pivot = new Vector2(0.5f, 0.5f);
            // Centred on the root and slightly narrower than one digit cell, so it frames a single
            // number.
            frameRoot.sizeDelta = new Vector2(numberSpacing * 0.9f, 30f);

            // Each edge is 3 px thick and moved 1.5 px inward, so it lies fully inside the frame
            // rect.
            CreateFrameEdge(frameRoot, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1.5f), new Vector2(0f, 3f));
            CreateFrameEdge(frameRoot, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1.5f), new Vector2(0f, 3f));
            CreateFrameEdge(frameRoot, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1.5f, 0f), new Vector2(3f, 0f));
            CreateFrameEdge(frameRoot, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1.5f, 0f), new Vector2(3f, 0f));
        }

        private void CreateFrameEdge(
            RectTransform parent,
            string edgeName,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 anchoredPosition,
            Vector2 sizeDelta)
        {
            GameObject edgeObject = new GameObject(
                edgeName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            edgeObject.transform.SetParent(parent, false);
            RectTransform rect = edgeObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = sizeDelta;

            Image image = edgeObject.GetComponent<Image>();
            // The colour is read only at creation; changing frameColor later does not recolour
            // existing edges.
            image.color = frameColor;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Labels run opposite to the strip's movement. Example: with increaseTowardLeft true and
        /// spacing 20, label 3 sits at zero + 60, and the strip moves to zeroStripPositionX - 60 to
        /// centre it. Only X changes; each label keeps its Y.
        /// </summary>
        private void LayoutNumbers(bool renderCurrentValue = true)
        {
            if (numberLabels == null)
            {
                return;
            }

            float direction = increaseTowardLeft ? 1f : -1f;
            // Uses the cached label 0 position when there is one, otherwise label 0's current
            // position, otherwise the origin.
            Vector2 authoredZero = hasAuthoredLayout
                ? authoredZeroPosition
                : numberLabels[0] != null
                    ? numberLabels[0].rectTransform.anchoredPosition
                    : Vector2.zero;
            for (int i = 0; i < numberLabels.Length; i++)
            {
                TMP_Text label = numberLabels[i];
                if (label == null)
                {
                    continue;
                }

                Vector2 position = label.rectTransform.anchoredPosition;
                position.x = authoredZero.x + direction * i * numberSpacing;
                label.rectTransform.anchoredPosition = position;
            }

            // Label 0 is written back at its own cached X, so re-capturing keeps the cache
            // unchanged; on the first call it fills the cache.
            CaptureAuthoredLayout(true);
            if (renderCurrentValue)
            {
                RenderValue(value, false);
            }
        }

        /// <summary>
        /// Calls that are not forced only fill the cache the first time. Later calls keep the first
        /// captured position even if label 0 moves.
        /// </summary>
        private void CaptureAuthoredLayout(bool force = false)
        {
            if (hasAuthoredLayout && !force)
            {
                return;
            }

            if (numberStrip == null
                || numberLabels == null
                || numberLabels.Length == 0
                || numberLabels[0] == null)
            {
                return;
            }

            // 数字 0 在 NumberStrip 本地坐标中的位置是编辑器已配置的唯一真相。
            // 这里仅缓存该位置，运行时绝不反向写回 Prefab。
            authoredZeroPosition = numberLabels[0].rectTransform.anchoredPosition;
            hasAuthoredLayout = true;
        }

        private void RefreshNumberColors()
        {
            if (numberLabels == null)
            {
                return;
            }

            for (int i = 0; i < numberLabels.Length; i++)
            {
                if (numberLabels[i] != null)
                {
                    // Digits above the bound limit stay visible but faded, so the player can see
                    // the range that cannot be reached.
                    numberLabels[i].color = i <= maximumValue ? availableNumberColor : unavailableNumberColor;
                }
            }
        }

        private void RenderValue(float displayedValue, bool animate)
        {
            RenderValue(displayedValue, animate, snapDuration);
        }

        private void RenderIdleValue(bool animate, float duration = -1f)
        {
            // Example: spacing 20 and a hover pull of 6 nudge by 0.3, so value 2 is shown at 2.3.
            // A negative duration means snapDuration.
            float idleValue = value;
            if (pointerHovering && interactionEnabled && hoverPullDistance > 0f)
            {
                idleValue += hoverPullDistance / Mathf.Max(0.001f, numberSpacing);
            }

            RenderValue(
                idleValue,
                animate,
                duration >= 0f ? duration : snapDuration);
        }

        private void RenderValue(float displayedValue, bool animate, float duration)
        {
            if (numberStrip == null)
            {
                return;
            }

            CaptureAuthoredLayout();
            float direction = increaseTowardLeft ? -1f : 1f;
            // Example: zero position 252, spacing 20, increaseTowardLeft false and value 3 give a
            // target of 252 + 60 = 312.
            float targetX = zeroStripPositionX + direction * displayedValue * numberSpacing;
            snapTween?.Kill();
            snapTween = null;

            // Outside play mode, or when not animating, the X is set directly because no tween
            // should run there.
            if (!animate || !Application.isPlaying)
            {
                Vector2 position = numberStrip.anchoredPosition;
                position.x = targetX;
                numberStrip.anchoredPosition = position;
                return;
            }

            // 使用未缩放时间，保证时停状态下可正常吸附。
            snapTween = numberStrip
                .DOAnchorPosX(targetX, Mathf.Max(0.01f, duration), false)
                .SetEase(Ease.OutCubic)
                .SetUpdate(true);
        }

        private float ReadRenderedValue()
        {
            if (numberStrip == null)
            {
                return value;
            }

            CaptureAuthoredLayout();
            float direction = increaseTowardLeft ? -1f : 1f;
            // Inverse of the RenderValue formula. With X 312, zero position 252, spacing 20 and a
            // rightward layout, it returns (312 - 252) / 20 = 3.
            return (numberStrip.anchoredPosition.x - zeroStripPositionX) / (direction * numberSpacing);
        }

        /// <summary>
        /// Fills the parent rect: minInset offsets the bottom-left corner and maxInset offsets the
        /// top-right corner.
        /// </summary>
        private static void Stretch(RectTransform rect, Vector2 minInset, Vector2 maxInset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = minInset;
            rect.offsetMax = maxInset;
        }
    }
}
