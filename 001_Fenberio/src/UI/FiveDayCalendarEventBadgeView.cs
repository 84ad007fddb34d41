/*
 * Renders one world event as a calendar badge: a tinted icon, an optional amount label, a loan
 * prepay button that slides out of a masked viewport, or an embedded quest progress view. Show
 * resets every piece of state and makes the badge active. ShowLoan and ShowQuestProgress call it
 * first and then add their own parts. The exit methods set paidExitPlaying, run an animation, then
 * call Hide and invoke the caller's callback, and that flag mutes the pointer handlers while the
 * animation runs. Child references are resolved lazily by child name. Event details open through
 * WorldHoverDetailsView, on hover or on right-click depending on
 * DetailsDisplayPreferences.UsesHover.
 */
using System;
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// The badge root takes pointer events itself. Hover on the icon and on the prepay button comes
    /// in through FiveDayCalendarHoverRelay components that ResolvePrepayReferences attaches at
    /// runtime.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FiveDayCalendarEventBadgeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Edge length in pixels of the generated fallback texture. It is also used as the sprite's
        /// pixels-per-unit.
        /// </summary>
        private const int FallbackIconSize = 32;
        /// <summary>
        /// Shared by every badge instance. GetFallbackIcon builds it on first use and reuses it
        /// afterwards.
        /// </summary>
        private static Sprite fallbackIcon;

        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text symbol;
        [SerializeField] private TMP_Text amount;
        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private Button prepayButton;
        [SerializeField] private TMP_Text prepayLabel;
        /// <summary>
        /// Besides setting the hover slide distance, this value widens the mask viewport so the
        /// slid-out button stays visible.
        /// </summary>
        [Header("提前还款动效")] [SerializeField, Min(0f), Tooltip("鼠标悬浮还款按钮时向右展开的像素数。")] private float prepayHoverOffset = 32f;
        [SerializeField, Min(0f), Tooltip("还款按钮展开与收回所需时间。")] private float prepayHoverDuration = 0.16f;
        [SerializeField, Min(0f), Tooltip("还款成功后按钮向左收入遮罩所需时间。")] private float prepayRetractDuration = 0.22f;
        [SerializeField, Min(0f), Tooltip("还款事件缩放 Punch 的强度。")] private float paidPunchScale = 0.12f;
        [SerializeField, Min(0f), Tooltip("还款事件缩放 Punch 的时长。")] private float paidPunchDuration = 0.24f;
        [SerializeField, Min(0f), Tooltip("Punch 结束后缩小到消失所需时间。")] private float paidShrinkDuration = 0.2f;
        [SerializeField, Tooltip("任务期限条目使用的完整 QuestProgress 子节点。")]
        private QuestProgressHudView questProgress;

        /// <summary>
        /// Cached from prepayButton. Configure clears it so a replaced button is resolved again.
        /// </summary>
        private RectTransform prepayRect;
        private RectTransform prepayViewport;
        /// <summary>
        /// Captured only once, guarded by prepayRestPositionCaptured. It is forced to zero after
        /// the button is reparented into the viewport. Hover, retract and reset animations all move
        /// relative to this point.
        /// </summary>
        private Vector2 prepayRestPosition;
        private bool prepayRestPositionCaptured;
        /// <summary>
        /// Kept only so KillTweens can stop a running exit before the badge is reused.
        /// </summary>
        private Sequence paidExitSequence;
        /// <summary>
        /// Show and Hide restore this scale because the exit animation shrinks the transform to
        /// zero.
        /// </summary>
        private Vector3 restScale = Vector3.one;
        /// <summary>
        /// loanVisible and questVisible select which details and exit path apply. paidExitPlaying
        /// blocks input and re-entry while an exit animation runs.
        /// </summary>
        private bool loanVisible;
        private bool questVisible;
        private bool paidExitPlaying;
        private WorldEventDefinition currentWorldEvent;
        /// <summary>
        /// These loan values are clamped in ShowLoan and used only to build the details text.
        /// </summary>
        private int loanDueDay;
        private int loanCurrentCoins;
        private int loanTargetAmount;

        /// <summary>
        /// Reports false when the badge is inactive, even if the flag was left set.
        /// </summary>
        public bool IsResultExitPlaying => paidExitPlaying && gameObject.activeInHierarchy;

        /// <summary>
        /// Returns null unless a loan is shown and its prepay button is active in the hierarchy.
        /// Tutorials therefore get no target for plain event or quest badges.
        /// </summary>
        public RectTransform TutorialPrepayFocusTarget
        {
            get
            {
                ResolvePrepayReferences();
                return loanVisible && prepayRect != null && prepayRect.gameObject.activeInHierarchy
                    ? prepayRect
                    : null;
            }
        }

        /// <summary>
        /// Clears the cached rect, viewport and capture flag so the new button's rest position is
        /// captured fresh. The badge then starts with the legacy text and prepay button hidden.
        /// </summary>
        public void Configure(
            Image iconImage,
            TMP_Text symbolLabel,
            TMP_Text amountLabel,
            LayoutElement layout,
            Button button,
            TMP_Text buttonLabel)
        {
            icon = iconImage;
            symbol = symbolLabel;
            amount = amountLabel;
            layoutElement = layout;
            prepayButton = button;
            prepayLabel = buttonLabel;
            prepayRect = null;
            prepayViewport = null;
            prepayRestPositionCaptured = false;
            ResolvePrepayReferences();
            HideLegacyText();
            HidePrepay();
        }

        /// <summary>
        /// In edit mode the view is hidden at once. In play mode, visibility is left to Show, Hide
        /// and ShowQuestProgress.
        /// </summary>
        public void ConfigureQuestProgress(QuestProgressHudView progress)
        {
            questProgress = progress;
            if (!Application.isPlaying && questProgress != null)
            {
                questProgress.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The scale is captured before any tween can change it, so restScale is the authored
        /// scale.
        /// </summary>
        private void Awake()
        {
            restScale = transform.localScale;
            ResolvePrepayReferences();
            HideLegacyText();
            HidePrepay();
            ResolveQuestProgress();
            HideQuestProgress();
        }

        /// <summary>
        /// Runs in the editor too. ResolvePrepayReferences adds no relays outside play mode, so
        /// validation does not add components.
        /// </summary>
        private void OnValidate()
        {
            ResolvePrepayReferences();
            ResolveQuestProgress();
            HideLegacyText();
        }

        /// <summary>
        /// Resets the same state as Show, then deactivates the object. Details are hidden first,
        /// while this transform can still identify its popups.
        /// </summary>
        public void Hide()
        {
            HideEventDetails();
            currentWorldEvent = null;
            if (icon != null)
                icon.raycastTarget = false;
            KillTweens();
            transform.localScale = restScale;
            paidExitPlaying = false;
            loanVisible = false;
            questVisible = false;
            loanDueDay = 0;
            loanCurrentCoins = 0;
            loanTargetAmount = 0;
            HidePrepay();
            HideQuestProgress();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Every entry point runs through here, so all loan and quest state is cleared before
        /// callers add their extras. The icon only catches raycasts when there is an event whose
        /// details could be shown. A null amountText becomes empty and hides the label.
        /// </summary>
        public void Show(Sprite sprite, Color color, string fallbackSymbol, string amountText = "", WorldEventDefinition worldEvent = null)
        {
            HideEventDetails();
            currentWorldEvent = worldEvent;
            KillTweens();
            transform.localScale = restScale;
            paidExitPlaying = false;
            loanVisible = false;
            questVisible = false;
            loanDueDay = 0;
            loanCurrentCoins = 0;
            loanTargetAmount = 0;
            gameObject.SetActive(true);
            SetPreferredHeight(20f);
            HidePrepay();
            HideQuestProgress();

            if (icon != null)
            {
                icon.gameObject.SetActive(true);
                icon.sprite = sprite != null ? sprite : GetFallbackIcon();
                icon.color = color;
                icon.preserveAspect = true;
                icon.raycastTarget = currentWorldEvent != null;
            }
            if (symbol != null)
                symbol.gameObject.SetActive(false);
            if (amount != null)
            {
                amount.text = amountText ?? string.Empty;
                amount.gameObject.SetActive(!string.IsNullOrEmpty(amountText));
            }
        }

        /// <summary>
        /// Show resets the height to 20, so the 48 px height must be set afterwards. Inputs are
        /// clamped, for example a dueDay of -3 becomes 1 and negative coins become 0. With
        /// canPrepay false, the button is still shown, but disabled and with no listener. The icon
        /// is always raycastable so loan details work even without an event definition.
        /// </summary>
        public void ShowLoan(
            Sprite sprite,
            int dueDay,
            int currentCoins,
            int targetAmount,
            bool canPrepay,
            Action prepay,
            WorldEventDefinition eventDefinition = null)
        {
            Show(sprite, eventDefinition != null ? eventDefinition.CalendarColor : Color.white, "币", "", eventDefinition);
            ResolvePrepayReferences();
            EnsurePrepayViewport();
            SetPreferredHeight(48f);
            if (icon != null)
                icon.raycastTarget = true;
            loanVisible = true;
            loanDueDay = Mathf.Max(1, dueDay);
            loanCurrentCoins = Mathf.Max(0, currentCoins);
            loanTargetAmount = Mathf.Max(0, targetAmount);
            paidExitPlaying = false;
            if (prepayButton == null)
                return;

            // The button snaps back to rest first, so a button left mid-hover from earlier use
            // does not appear slid out.
            ResetPrepayPosition();
            prepayButton.gameObject.SetActive(true);
            prepayButton.interactable = canPrepay;
            // Old listeners are removed so a reused badge never fires a previous loan's prepay
            // action.
            prepayButton.onClick.RemoveAllListeners();
            if (canPrepay && prepay != null)
                prepayButton.onClick.AddListener(() => prepay());
            if (prepayLabel != null)
                prepayLabel.text = $"提前还款（{Mathf.Max(0, currentCoins)}/{Mathf.Max(0, targetAmount)}）";
        }

        /// <summary>
        /// Does nothing when progress or its definition is null. If no QuestProgress child can be
        /// found, the badge stays a plain icon with questVisible false, so quest exit calls return
        /// false.
        /// </summary>
        public void ShowQuestProgress(WorldEventDefinition eventDefinition, QuestProgress progress)
        {
            if (progress == null || progress.Definition == null)
                return;

            Show(
                eventDefinition != null ? eventDefinition.EventIcon : null,
                eventDefinition != null ? eventDefinition.CalendarColor : Color.white,
                "任",
                "",
                eventDefinition);
            ResolveQuestProgress();
            if (questProgress == null)
                return;

            questVisible = true;
            questProgress.gameObject.SetActive(true);
            questProgress.ShowCalendarEntry(progress, eventDefinition);
        }

        /// <summary>
        /// Returns false when no loan is shown. The caller must then hide the badge itself.
        /// </summary>
        public bool PlayLoanPaidAndHide(Action completed)
        {
            if (!loanVisible)
                return false;
            return PlayExpandedCompletedAndHide(completed);
        }

        /// <summary>
        /// The flags are set before the feedback starts and restored if it does not start. After
        /// the feedback, the punch-and-shrink exit runs without retracting anything. If that exit
        /// cannot start, for example because the object became inactive, the badge hides at once
        /// and the callback still fires.
        /// </summary>
        public bool PlayQuestCompletedAndHide(Action completed)
        {
            if (!questVisible || questProgress == null)
                return false;

            paidExitPlaying = true;
            questVisible = false;
            bool started = questProgress.PlayCalendarCompletedFeedback(() =>
            {
                if (PlayCompletedExit(false, completed))
                    return;

                paidExitPlaying = false;
                Hide();
                completed?.Invoke();
            });
            if (!started)
            {
                paidExitPlaying = false;
                questVisible = true;
            }
            return started;
        }

        /// <summary>
        /// Unlike completion, no punch or shrink follows. The quest view plays its own expiry hide,
        /// then the badge hides and the callback fires.
        /// </summary>
        public bool PlayQuestExpiredAndHide(Action completed)
        {
            if (!questVisible || questProgress == null)
                return false;

            paidExitPlaying = true;
            questVisible = false;
            bool started = questProgress.PlayCalendarExpiredAndHide(() =>
            {
                paidExitPlaying = false;
                Hide();
                completed?.Invoke();
            });
            if (!started)
            {
                paidExitPlaying = false;
                questVisible = true;
            }
            return started;
        }

        /// <summary>
        /// Refuses when an exit is already running or the badge is inactive. A missing prepay rect
        /// returns false before any state changes, so loanVisible stays true. The listeners are
        /// removed before the animation so the button cannot be clicked again while it plays.
        /// </summary>
        private bool PlayExpandedCompletedAndHide(Action completed)
        {
            if (paidExitPlaying || !gameObject.activeInHierarchy)
                return false;

            HideEventDetails();
            ResolvePrepayReferences();
            EnsurePrepayViewport();
            if (prepayRect == null)
                return false;

            paidExitPlaying = true;
            loanVisible = false;
            if (prepayButton != null)
            {
                prepayButton.interactable = false;
                prepayButton.onClick.RemoveAllListeners();
            }
            prepayRect.DOKill();
            transform.DOKill();
            return PlayCompletedExit(true, completed);
        }

        /// <summary>
        /// Durations are floored at 0.01 s. The sequence uses unscaled time, so it still plays when
        /// Time.timeScale is 0. Steps run in order: an optional retract, then the punch, then the
        /// shrink to zero. On completion, Hide restores the scale and deactivates the badge, then
        /// the callback runs.
        /// </summary>
        private bool PlayCompletedExit(bool retractPrepay, Action completed)
        {
            if (!paidExitPlaying || !gameObject.activeInHierarchy)
                return false;

            HideEventDetails();
            transform.DOKill();

            float retractDuration = Mathf.Max(0.01f, prepayRetractDuration);
            float punchDuration = Mathf.Max(0.01f, paidPunchDuration);
            float shrinkDuration = Mathf.Max(0.01f, paidShrinkDuration);
            paidExitSequence = DOTween.Sequence().SetUpdate(true);

            if (retractPrepay)
            {
                if (prepayRect == null)
                    return false;

                prepayRect.DOKill();
                // The button moves left by its own width plus 2 px. A 120 px button at rest x 0
                // ends at x -122, fully past the viewport's left edge, where RectMask2D clips it.
                var collapsedPosition = prepayRestPosition
                    + Vector2.left * (prepayRect.rect.width + 2f);
                paidExitSequence.Append(prepayRect
                    .DOAnchorPos(collapsedPosition, retractDuration)
                    .SetEase(Ease.InCubic));
            }

            // The punch uses vibrato 5 and elasticity 0.55. Its strength adds to the current scale
            // in every axis.
            paidExitSequence.Append(transform
                .DOPunchScale(Vector3.one * Mathf.Max(0f, paidPunchScale), punchDuration, 5, 0.55f)
                .SetEase(Ease.OutQuad));
            paidExitSequence.Append(transform
                .DOScale(Vector3.zero, shrinkDuration)
                .SetEase(Ease.InBack));
            paidExitSequence.OnComplete(() =>
            {
                paidExitSequence = null;
                paidExitPlaying = false;
                Hide();
                completed?.Invoke();
            });
            return true;
        }

        private void HideLegacyText()
        {
            if (symbol != null)
                symbol.gameObject.SetActive(false);
            if (amount != null)
                amount.gameObject.SetActive(false);
        }

        /// <summary>
        /// Cancels any hover slide and returns the button to rest before hiding it. This keeps its
        /// next appearance at the rest position.
        /// </summary>
        private void HidePrepay()
        {
            ResolvePrepayReferences();
            if (prepayButton == null)
                return;

            prepayRect?.DOKill();
            ResetPrepayPosition();
            prepayButton.onClick.RemoveAllListeners();
            prepayButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only fills an empty reference, using a direct child named "QuestProgress" that carries
        /// the view component.
        /// </summary>
        private void ResolveQuestProgress()
        {
            if (questProgress != null)
                return;

            var existing = transform.Find("QuestProgress");
            if (existing != null)
                questProgress = existing.GetComponent<QuestProgressHudView>();
        }

        private void HideQuestProgress()
        {
            ResolveQuestProgress();
            if (questProgress == null)
                return;
            questProgress.HideCalendarEntryImmediately();
            questProgress.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called from many paths and safe to repeat. It fills only missing references, and the
        /// rest position is captured only the first time. Relays are added only in play mode and
        /// flagged so they are not saved into scenes or builds.
        /// </summary>
        private void ResolvePrepayReferences()
        {
            if (layoutElement == null)
                layoutElement = GetComponent<LayoutElement>();

            if (prepayButton == null)
            {
                var prepay = transform.Find("Prepay");
                if (prepay != null)
                    prepayButton = prepay.GetComponent<Button>();
            }
            if (prepayLabel == null && prepayButton != null)
                prepayLabel = prepayButton.GetComponentInChildren<TMP_Text>(true);
            if (prepayButton != null)
            {
                prepayRect = prepayButton.transform as RectTransform;
                if (prepayRect != null && !prepayRestPositionCaptured)
                {
                    prepayRestPosition = prepayRect.anchoredPosition;
                    prepayRestPositionCaptured = true;
                }
                var relay = prepayButton.GetComponent<FiveDayCalendarHoverRelay>();
                if (Application.isPlaying && relay == null)
                {
                    relay = prepayButton.gameObject.AddComponent<FiveDayCalendarHoverRelay>();
                    relay.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
                }
                // Binding happens on every call, including for relays that already existed on the
                // button or icon.
                relay?.Bind(HandlePrepayPointerEnter, HandlePrepayPointerExit);
            }
            if (icon == null)
                return;

            var iconRelay = icon.GetComponent<FiveDayCalendarHoverRelay>();
            if (Application.isPlaying && iconRelay == null)
            {
                iconRelay = icon.gameObject.AddComponent<FiveDayCalendarHoverRelay>();
                iconRelay.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            }
            iconRelay?.Bind(HandleIconPointerEnter, HandleIconPointerExit);
        }

        /// <summary>
        /// Play mode only. It creates or repairs a RectMask2D viewport and moves the prepay button
        /// inside it, so the button can slide in and out under a clip. Later calls only resize the
        /// viewport.
        /// </summary>
        private void EnsurePrepayViewport()
        {
            if (!Application.isPlaying || prepayRect == null)
                return;

            if (prepayViewport != null)
            {
                UpdatePrepayViewportSize();
                return;
            }

            var existing = transform.Find("PrepayViewport");
            if (existing != null)
                prepayViewport = existing as RectTransform;
            if (prepayViewport == null)
            {
                var viewportObject = new GameObject(
                    "PrepayViewport",
                    typeof(RectTransform),
                    typeof(RectMask2D));
                viewportObject.layer = gameObject.layer;
                prepayViewport = viewportObject.GetComponent<RectTransform>();
                prepayViewport.SetParent(transform, false);
                var frame = transform.Find("Frame");
                // Taking Frame's sibling index pushes Frame one step later. The viewport then
                // draws beneath Frame.
                var viewportIndex = frame != null
                    ? frame.GetSiblingIndex()
                    : prepayRect.GetSiblingIndex();
                prepayViewport.SetSiblingIndex(viewportIndex);
            }
            else if (prepayViewport.GetComponent<RectMask2D>() == null)
            {
                prepayViewport.gameObject.AddComponent<RectMask2D>();
            }

            // The viewport is anchored at the badge's right-middle with a left pivot, so its left
            // edge sits 32 px inside the right edge and it extends outward.
            prepayViewport.anchorMin = prepayViewport.anchorMax = new Vector2(1f, 0.5f);
            prepayViewport.pivot = new Vector2(0f, 0.5f);
            prepayViewport.anchoredPosition = new Vector2(-32f, 0f);
            UpdatePrepayViewportSize();

            // Reparenting resets the button's anchors and pivot to left-middle. Its rest position
            // becomes zero, which is the viewport's left edge.
            if (prepayRect.parent != prepayViewport)
            {
                prepayRect.SetParent(prepayViewport, false);
                prepayRect.anchorMin = prepayRect.anchorMax = new Vector2(0f, 0.5f);
                prepayRect.pivot = new Vector2(0f, 0.5f);
                prepayRestPosition = Vector2.zero;
                prepayRestPositionCaptured = true;
                prepayRect.anchoredPosition = prepayRestPosition;
            }
        }

        /// <summary>
        /// The width allows room for the button plus the hover slide, for example 120 + 32 = 152.
        /// Both sizes are floored at 1.
        /// </summary>
        private void UpdatePrepayViewportSize()
        {
            if (prepayViewport == null || prepayRect == null)
                return;

            prepayViewport.sizeDelta = new Vector2(
                Mathf.Max(1f, prepayRect.rect.width + Mathf.Max(0f, prepayHoverOffset)),
                Mathf.Max(1f, prepayRect.rect.height));
        }

        /// <summary>
        /// Ignored on a disabled button, so only a prepay that can actually be paid slides out.
        /// </summary>
        private void HandlePrepayPointerEnter()
        {
            if (!loanVisible || paidExitPlaying)
                return;
            if (prepayButton == null || !prepayButton.interactable || prepayRect == null)
                return;
            prepayRect.DOKill();
            prepayRect
                .DOAnchorPos(prepayRestPosition + Vector2.right * Mathf.Max(0f, prepayHoverOffset),
                             Mathf.Max(0.01f, prepayHoverDuration))
                .SetEase(Ease.OutCubic)
                .SetUpdate(true);
        }

        /// <summary>
        /// There is no loanVisible check, so the button can still return to rest after the loan
        /// flag clears. A running exit takes priority.
        /// </summary>
        private void HandlePrepayPointerExit()
        {
            if (paidExitPlaying || prepayRect == null)
                return;
            prepayRect.DOKill();
            prepayRect
                .DOAnchorPos(prepayRestPosition, Mathf.Max(0.01f, prepayHoverDuration))
                .SetEase(Ease.OutCubic)
                .SetUpdate(true);
        }

        /// <summary>
        /// Pointers already claimed by TouchUIBlocker are ignored. Loan badges are skipped here
        /// because their details come from the icon relay instead.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
                return;
            if (!DetailsDisplayPreferences.UsesHover)
                return;
            if (loanVisible)
                return;
            if (currentWorldEvent != null)
            {
                WorldHoverDetailsView.ShowWorldEvent(currentWorldEvent, transform as RectTransform);
                return;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (DetailsDisplayPreferences.UsesHover)
                HideEventDetails();
        }

        /// <summary>
        /// Right-click toggling applies only in click mode and only when the tutorial gate allows
        /// secondary interaction. Loan details take priority over the generic event details.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (DetailsDisplayPreferences.UsesHover ||
                eventData == null || eventData.button != PointerEventData.InputButton.Right ||
                !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction ||
                paidExitPlaying)
            {
                return;
            }

            var anchor = transform as RectTransform;
            if (loanVisible)
            {
                ToggleLoanDetails();
                return;
            }
            if (currentWorldEvent != null)
            {
                WorldHoverDetailsView.ToggleWorldEvent(currentWorldEvent, anchor);
                return;
            }
        }

        /// <summary>
        /// A hover on the icon shows loan details for a loan badge, or otherwise the event's
        /// details. In both cases it is ignored during an exit.
        /// </summary>
        private void HandleIconPointerEnter()
        {
            if (paidExitPlaying || !DetailsDisplayPreferences.UsesHover)
                return;

            if (loanVisible)
            {
                ShowLoanDetails();
                return;
            }
            if (currentWorldEvent != null)
            {
                WorldHoverDetailsView.ShowWorldEvent(currentWorldEvent, transform as RectTransform);
                return;
            }
        }

        private void HandleIconPointerExit()
        {
            if (DetailsDisplayPreferences.UsesHover)
                HideEventDetails();
        }

        private void OnDisable()
        {
            HideEventDetails();
        }

        /// <summary>
        /// Both popup kinds are closed for this badge's transform, because either may be open
        /// depending on the badge mode.
        /// </summary>
        private void HideEventDetails()
        {
            var anchor = transform as RectTransform;
            WorldHoverDetailsView.HideWorldEvent(anchor);
            WorldHoverDetailsView.HideUiDetails(anchor);
        }

        private void ShowLoanDetails()
        {
            var details = BuildLoanDetails();
            WorldHoverDetailsView.ShowUiDetails(
                ResolveLoanTitle(),
                details,
                transform as RectTransform);
        }

        private void ToggleLoanDetails()
        {
            WorldHoverDetailsView.ToggleUiDetails(
                ResolveLoanTitle(),
                BuildLoanDetails(),
                transform as RectTransform);
        }

        /// <summary>
        /// Without an event definition, a fixed title is used.
        /// </summary>
        private string ResolveLoanTitle()
        {
            return currentWorldEvent != null ? currentWorldEvent.DisplayName : "提前还款";
        }

        /// <summary>
        /// Missing coins are clamped at zero. With a target of 100 and 70 coins, missing is 30 and
        /// the text reports the 30-coin shortfall. With 100 or more coins, it reports that
        /// repayment is possible. A non-blank description is trimmed and followed by a blank line.
        /// </summary>
        private string BuildLoanDetails()
        {
            int missing = Mathf.Max(0, loanTargetAmount - loanCurrentCoins);
            string availability = missing <= 0
                ? "金币足够，点击还款条目可立即偿还。"
                : $"还差 {missing} 金币，无法提前偿还。";
            var description = currentWorldEvent != null ? currentWorldEvent.Description : string.Empty;
            var descriptionBlock = string.IsNullOrWhiteSpace(description)
                ? string.Empty
                : description.Trim() + "\n\n";
            return $"{descriptionBlock}事件类型：债务事件\n到期时间：第 {loanDueDay} 天清晨\n还款金额：{loanTargetAmount} 金币\n当前金币：{loanCurrentCoins} 金币\n{availability}";
        }

        private void ResetPrepayPosition()
        {
            if (prepayRect != null)
                prepayRect.anchoredPosition = prepayRestPosition;
        }

        /// <summary>
        /// Stops the exit sequence, then stops any standalone hover or scale tweens on the button
        /// and root.
        /// </summary>
        private void KillTweens()
        {
            if (paidExitSequence != null)
            {
                paidExitSequence.Kill();
                paidExitSequence = null;
            }
            prepayRect?.DOKill();
            transform.DOKill();
        }

        private void OnDestroy()
        {
            HideEventDetails();
            KillTweens();
        }

        /// <summary>
        /// Sets both the layout hint and the actual rect height, so the size is right even before a
        /// layout rebuild runs.
        /// </summary>
        private void SetPreferredHeight(float value)
        {
            ResolvePrepayReferences();
            if (layoutElement != null)
                layoutElement.preferredHeight = value;
            if (transform is RectTransform rect)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value);
        }

        /// <summary>
        /// Draws a filled white disc of radius 12.8 around the centre 15.5 on a transparent 32x32
        /// texture. Because it is white, the icon colour tints it. Apply with makeNoLongerReadable
        /// frees the CPU-side pixel copy after upload.
        /// </summary>
        private static Sprite GetFallbackIcon()
        {
            if (fallbackIcon != null)
                return fallbackIcon;

            var texture = new Texture2D(FallbackIconSize, FallbackIconSize, TextureFormat.RGBA32, false)
            {
                name = "FiveDayCalendarFallbackEventIcon"
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            var transparent = new Color32(255, 255, 255, 0);
            var white = new Color32(255, 255, 255, 255);
            var pixels = new Color32[FallbackIconSize * FallbackIconSize];
            const float center = (FallbackIconSize - 1) * 0.5f;
            const float radius = 12.8f;
            const float radiusSquared = radius * radius;
            for (int y = 0; y < FallbackIconSize; y++)
            {
                for (int x = 0; x < FallbackIconSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    pixels[y * FallbackIconSize + x] =
                        dx * dx + dy * dy <= radiusSquared ? white : transparent;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);

            fallbackIcon = Sprite.Create(
                texture,
                new Rect(0f, 0f, FallbackIconSize, FallbackIconSize),
                new Vector2(0.5f, 0.5f),
                FallbackIconSize);
            fallbackIcon.name = "FiveDayCalendarFallbackEventIcon";
            fallbackIcon.hideFlags = HideFlags.HideAndDontSave;
            return fallbackIcon;
        }
    }
}
