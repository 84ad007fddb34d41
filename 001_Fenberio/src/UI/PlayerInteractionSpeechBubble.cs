/*
 * Drives the speech bubble over the player, which shows three kinds of message: a timed one-off
 * note about an immature wild plant, two standing context messages (a hint for the role of the
 * mature wild plant in focus, and a forecast of whether a crop planted now will mature in time),
 * and a timed high-priority warning that temporarily covers the context. The context fields record
 * which message is still wanted even while it is not on screen. Update ends a timed message once
 * its unscaled deadline passes; after a warning it restores the planting forecast first, else the
 * mature-plant hint, else hides. The view is found lazily under a fixed child name when not
 * assigned.
 */
using System;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Player Interaction Speech Bubble")]
    public sealed class PlayerInteractionSpeechBubble : MonoBehaviour
    {
        /// <summary>
        /// Fallback texts used whenever the matching serialized field is null or whitespace; being
        /// const, they can also serve as a default parameter value in Configure. Some of them carry
        /// &lt;color&gt; tags inside the string.
        /// </summary>
        public const string DefaultImmatureWildPlantMessage = "\u4eba\u5bb6\u8fd8\u662f\u4e2a\u5b9d\u5b9d";

        public const string DefaultAttackWildPlantMessage = "\u8fd9\u4e2a\u665a\u4e0a\u80fd\u548c\u672c\u55b5\u4e00\u8d77\u6253\u67b6";
        public const string DefaultDefenseWildPlantMessage = "\u8fd9\u4e2a\u665a\u4e0a\u80fd\u52a0\u5f3a\u9632\u5fa1";
        public const string DefaultSupportWildPlantMessage = "\u8fd9\u4e2a\u80fd\u7ed9\u672c\u55b5\u6216\u8005\u5176\u4ed6\u690d\u7269Buff";
        public const string DefaultMatureBeforeNightMessage = "\u73b0\u5728\u79cd\u4e0b\u665a\u4e0a\u5e94\u8be5<color=#3A8725>\u80fd\u6210\u719f</color>";
        public const string DefaultMatureBeforeEnemyArrivalMessage = "\u73b0\u5728\u79cd\u4e0b\u602a\u7269\u6765\u524d<color=#3A8725>\u80fd\u6210\u719f</color>";
        public const string DefaultMatureTooLateMessage = "\u73b0\u5728\u79cd\u4e0b\u602a\u7269\u6765\u524d<color=#872724>\u6210\u719f\u4e0d\u4e86</color>";
        public const string DefaultAutomaticWateringInventoryFullMessage = "\u80cc\u5305\u6ee1\u4e86\uff0c\u672c\u55b5\u6ca1\u5730\u65b9\u653e\u6c34\u4e86";
        /// <summary>
        /// Result of EvaluatePlantingMaturity, ordered from the earliest maturity window to none.
        /// </summary>
        public enum PlantingMaturityForecast
        {
            BeforeNight,
            BeforeEnemyArrival,
            TooLate
        }

        [SerializeField]
        private NpcSpeechBubbleView bubbleView;

        [SerializeField, TextArea]
        private string immatureWildPlantMessage = DefaultImmatureWildPlantMessage;

        [SerializeField, TextArea]
        private string attackWildPlantMessage = DefaultAttackWildPlantMessage;

        [SerializeField, TextArea]
        private string defenseWildPlantMessage = DefaultDefenseWildPlantMessage;

        [SerializeField, TextArea]
        private string supportWildPlantMessage = DefaultSupportWildPlantMessage;

        [Header("Planting Preview")]
        [SerializeField, TextArea]
        private string matureBeforeNightMessage = DefaultMatureBeforeNightMessage;

        [SerializeField, TextArea]
        private string matureBeforeEnemyArrivalMessage = DefaultMatureBeforeEnemyArrivalMessage;

        [SerializeField, TextArea]
        private string matureTooLateMessage = DefaultMatureTooLateMessage;

        [SerializeField, Min(0.1f)]
        private float visibleDuration = 2f;

        /// <summary>
        /// Unscaled time at which Update ends the shown message; PositiveInfinity means the message
        /// stays until something clears it. Unscaled time keeps the timer running while
        /// Time.timeScale is 0.
        /// </summary>
        private float hideAtUnscaledTime = float.PositiveInfinity;

        private WildPlantGatherable matureWildPlantTarget;

        /// <summary>
        /// Cached when the target is set so RestoreContextMessageOrHide can rebuild the hint
        /// without reading the definition again.
        /// </summary>
        private PlantRole matureWildPlantRole;

        /// <summary>
        /// Preview state takes precedence over the mature-plant target when both are set.
        /// </summary>
        private bool plantingPreviewActive;

        private PlantDefinition plantingPreviewDefinition;

        /// <summary>
        /// Forecast stored with the preview so the message can be restored after a warning without
        /// recomputing it.
        /// </summary>
        private PlantingMaturityForecast plantingForecast;

        /// <summary>
        /// True only while the inventory-full warning is up; meanwhile the other show requests just
        /// record their state and leave the bubble alone.
        /// </summary>
        private bool highPriorityMessageActive;

        public NpcSpeechBubbleView BubbleView
        {
            get { return bubbleView; }
        }

        public string ImmatureWildPlantMessage
        {
            // Trimmed on read; a blank field falls back to the default.
            get { return string.IsNullOrWhiteSpace(immatureWildPlantMessage) ? DefaultImmatureWildPlantMessage : immatureWildPlantMessage.Trim(); }
        }

        public float VisibleDuration
        {
            get { return Mathf.Max(0.1f, visibleDuration); }
        }

        public WildPlantGatherable MatureWildPlantTarget
        {
            get { return matureWildPlantTarget; }
        }

        public bool PlantingPreviewActive
        {
            get { return plantingPreviewActive; }
        }

        /// <summary>
        /// Starts hidden with no transition so the bubble is never seen on the first frame.
        /// </summary>
        private void Awake()
        {
            ResolveView();
            Hide(true);
        }

        private void Update()
        {
            // Nothing to do unless the bubble is visible and a finite deadline has passed; context
            // messages use PositiveInfinity and so never expire here.
            if (bubbleView == null || !bubbleView.IsVisible || Time.unscaledTime < hideAtUnscaledTime)
            {
                return;
            }

            // An expired warning hands the bubble back to any remaining context instead of hiding
            // it outright.
            if (highPriorityMessageActive)
            {
                highPriorityMessageActive = false;
                RestoreContextMessageOrHide();
                return;
            }

            Hide(false);
        }

        /// <summary>
        /// Disabling drops all context as well, so re-enabling starts with an empty bubble.
        /// </summary>
        private void OnDisable()
        {
            Hide(true);
        }

        /// <summary>
        /// Refills blank texts in the editor and clamps the duration to the same 0.1 floor that
        /// VisibleDuration uses.
        /// </summary>
        private void OnValidate()
        {
            visibleDuration = Mathf.Max(0.1f, visibleDuration);
            if (string.IsNullOrWhiteSpace(immatureWildPlantMessage))
            {
                immatureWildPlantMessage = DefaultImmatureWildPlantMessage;
            }

            if (string.IsNullOrWhiteSpace(attackWildPlantMessage))
            {
                attackWildPlantMessage = DefaultAttackWildPlantMessage;
            }

            if (string.IsNullOrWhiteSpace(defenseWildPlantMessage))
            {
                defenseWildPlantMessage = DefaultDefenseWildPlantMessage;
            }

            if (string.IsNullOrWhiteSpace(supportWildPlantMessage))
            {
                supportWildPlantMessage = DefaultSupportWildPlantMessage;
            }

            if (string.IsNullOrWhiteSpace(matureBeforeNightMessage))
            {
                matureBeforeNightMessage = DefaultMatureBeforeNightMessage;
            }

            if (string.IsNullOrWhiteSpace(matureBeforeEnemyArrivalMessage))
            {
                matureBeforeEnemyArrivalMessage = DefaultMatureBeforeEnemyArrivalMessage;
            }

            if (string.IsNullOrWhiteSpace(matureTooLateMessage))
            {
                matureTooLateMessage = DefaultMatureTooLateMessage;
            }

            ResolveView();
        }

        /// <summary>
        /// Setup entry point for code that builds the component itself; the message is stored
        /// already trimmed.
        /// </summary>
        public void Configure(NpcSpeechBubbleView view, string message = DefaultImmatureWildPlantMessage, float duration = 2f)
        {
            bubbleView = view;
            immatureWildPlantMessage = string.IsNullOrWhiteSpace(message) ? DefaultImmatureWildPlantMessage : message.Trim();
            visibleDuration = Mathf.Max(0.1f, duration);
        }

        /// <summary>
        /// Ignored while a warning is up. It clears both context states, so when its timer expires
        /// Update hides the bubble rather than restoring an old hint.
        /// </summary>
        public void ShowImmatureWildPlantMessage()
        {
            if (highPriorityMessageActive)
            {
                return;
            }

            ResolveView();
            if (bubbleView == null)
            {
                return;
            }

            matureWildPlantTarget = null;
            plantingPreviewActive = false;
            plantingPreviewDefinition = null;
            PresentMessage(ImmatureWildPlantMessage, Time.unscaledTime + VisibleDuration);
        }

        /// <summary>
        /// Always shown, even over a preview or hint, and timed; the context fields are left as
        /// they are so Update can restore them afterwards.
        /// </summary>
        public void ShowAutomaticWateringInventoryFullMessage()
        {
            ResolveView();
            if (bubbleView == null)
            {
                return;
            }

            highPriorityMessageActive = true;
            PresentMessage(DefaultAutomaticWateringInventoryFullMessage, Time.unscaledTime + VisibleDuration);
        }

        /// <summary>
        /// A null, immature or definition-less target is treated as losing focus. Target and role
        /// are stored before the early returns, so a hint suppressed by a preview or warning can
        /// still be shown later.
        /// </summary>
        public void SetMatureWildPlantTarget(WildPlantGatherable target)
        {
            if (target == null || !target.IsMature || target.Definition == null)
            {
                ClearMatureWildPlantTarget();
                return;
            }

            PlantRole role = target.Definition.Role;
            string message = ResolveMatureWildPlantMessage(role);
            matureWildPlantTarget = target;
            matureWildPlantRole = role;
            if (plantingPreviewActive || highPriorityMessageActive)
            {
                return;
            }

            ResolveView();
            if (bubbleView == null)
            {
                return;
            }

            // Skips re-presenting when the same text is already visible, so calling this every
            // frame does not keep resetting the view.
            if (ReferenceEquals(matureWildPlantTarget, target)
                && matureWildPlantRole == role
                && bubbleView.IsVisible
                && bubbleView.Label != null
                && bubbleView.Label.text == message)
            {
                return;
            }

            PresentMessage(message, float.PositiveInfinity);
        }

        /// <summary>
        /// Does nothing when no target is held; hides only when neither a preview nor a warning
        /// owns the bubble.
        /// </summary>
        public void ClearMatureWildPlantTarget(bool immediate = false)
        {
            if (ReferenceEquals(matureWildPlantTarget, null))
            {
                return;
            }

            matureWildPlantTarget = null;

            if (!plantingPreviewActive && !highPriorityMessageActive)
            {
                HideView(immediate);
            }
        }

        /// <summary>
        /// A null definition or time ends the preview. The forecast is recomputed on every call,
        /// and whether it changed is checked before the state fields are overwritten.
        /// </summary>
        public void SetPlantingPreview(PlantDefinition definition, TimeController time, float enemyHomeArrivalGameHoursAfterNightStart)
        {
            if (definition == null || time == null)
            {
                ClearPlantingPreview();
                return;
            }

            PlantingMaturityForecast forecast = EvaluatePlantingMaturity(
                definition,
                time,
                enemyHomeArrivalGameHoursAfterNightStart);
            string message = ResolvePlantingForecastMessage(forecast);
            bool unchanged = plantingPreviewActive
                && ReferenceEquals(plantingPreviewDefinition, definition)
                && plantingForecast == forecast;

            plantingPreviewActive = true;
            plantingPreviewDefinition = definition;
            plantingForecast = forecast;
            if (highPriorityMessageActive)
            {
                return;
            }

            // Same redundancy check as for the mature-plant hint, limited to an unchanged
            // definition and forecast.
            if (unchanged && bubbleView != null && bubbleView.IsVisible
                && bubbleView.Label != null && bubbleView.Label.text == message)
            {
                return;
            }

            PresentMessage(message, float.PositiveInfinity);
        }

        /// <summary>
        /// On leaving the preview, a still-valid mature-plant target takes the bubble back;
        /// otherwise it hides.
        /// </summary>
        public void ClearPlantingPreview(bool immediate = false)
        {
            if (!plantingPreviewActive)
            {
                return;
            }

            plantingPreviewActive = false;
            plantingPreviewDefinition = null;
            if (highPriorityMessageActive)
            {
                return;
            }

            if (matureWildPlantTarget != null && matureWildPlantTarget.IsMature && matureWildPlantTarget.Definition != null)
            {
                SetMatureWildPlantTarget(matureWildPlantTarget);
                return;
            }

            HideView(immediate);
        }

        /// <summary>
        /// Example: NightStartHour 18, timeOfDay 14, so hoursUntilNight is 4. A crop needing 3
        /// growth hours gives BeforeNight. With enemy arrival 2 hours after nightfall the deadline
        /// is 6, so 5 hours gives BeforeEnemyArrival and 7 gives TooLate. Null input yields
        /// TooLate.
        /// </summary>
        public static PlantingMaturityForecast EvaluatePlantingMaturity(
            PlantDefinition definition,
            TimeController time,
            float enemyHomeArrivalGameHoursAfterNightStart)
        {
            if (definition == null || time == null)
            {
                return PlantingMaturityForecast.TooLate;
            }

            // Growth points times hours per point, with the per-point value floored at 0.0001 so a
            // zero or negative setting cannot make every crop instant.
            double requiredGrowthHours = definition.ActiveGrowthRequired
                * Math.Max(0.0001f, definition.GrowthHoursPerPoint);
            // The time controller turns the required weighted progress into real game hours using
            // the day and night speed multipliers.
            double growthHours = time.GetGameHoursUntilWeightedProgress(
                time.AbsoluteHours,
                requiredGrowthHours,
                definition.DayGrowthSpeedMultiplier,
                definition.NightGrowthSpeedMultiplier);
            // Repeat wraps across midnight: at timeOfDay 20 with night at 18 the result is 22,
            // though IsNight is presumably true then. At night this is 0, so BeforeNight needs
            // near-zero growth.
            double hoursUntilNight = time.IsNight
                ? 0d
                : Mathf.Repeat(time.NightStartHour - time.timeOfDay, 24f);

            // The 0.0001 tolerance keeps float rounding from pushing an exact fit into the later
            // category.
            if (growthHours <= hoursUntilNight + 0.0001)
            {
                return PlantingMaturityForecast.BeforeNight;
            }

            double enemyArrivalHours = Math.Max(0d, enemyHomeArrivalGameHoursAfterNightStart);
            double deadline;
            if (time.IsNight)
            {
                // Example: timeOfDay 19, night at 18, so one hour into the night; arrival at 2
                // leaves a deadline of 1. At timeOfDay 1 the wrap gives 7 hours in, and the
                // deadline clamps to 0.
                double hoursIntoNight = Mathf.Repeat(time.timeOfDay - time.NightStartHour, 24f);
                deadline = Math.Max(0d, enemyArrivalHours - hoursIntoNight);
            }
            else
            {
                deadline = hoursUntilNight + enemyArrivalHours;
            }

            return growthHours <= deadline + 0.0001
                ? PlantingMaturityForecast.BeforeEnemyArrival
                : PlantingMaturityForecast.TooLate;
        }

        /// <summary>
        /// Attack and Defense have their own texts; every other role falls through to the support
        /// text.
        /// </summary>
        public string ResolveMatureWildPlantMessage(PlantRole role)
        {
            switch (role)
            {
                case PlantRole.Attack:
                    return ResolveMessage(attackWildPlantMessage, DefaultAttackWildPlantMessage);
                case PlantRole.Defense:
                    return ResolveMessage(defenseWildPlantMessage, DefaultDefenseWildPlantMessage);
                default:
                    return ResolveMessage(supportWildPlantMessage, DefaultSupportWildPlantMessage);
            }
        }

        /// <summary>
        /// Any forecast other than the two early ones is shown as too late.
        /// </summary>
        public string ResolvePlantingForecastMessage(PlantingMaturityForecast forecast)
        {
            switch (forecast)
            {
                case PlantingMaturityForecast.BeforeNight:
                    return ResolveMessage(matureBeforeNightMessage, DefaultMatureBeforeNightMessage);
                case PlantingMaturityForecast.BeforeEnemyArrival:
                    return ResolveMessage(matureBeforeEnemyArrivalMessage, DefaultMatureBeforeEnemyArrivalMessage);
                default:
                    return ResolveMessage(matureTooLateMessage, DefaultMatureTooLateMessage);
            }
        }

        /// <summary>
        /// Clears every context and the warning flag, not just the visible bubble.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            matureWildPlantTarget = null;
            plantingPreviewActive = false;
            plantingPreviewDefinition = null;
            highPriorityMessageActive = false;
            HideView(immediate);
        }

        /// <summary>
        /// Order matches the precedence elsewhere: preview first, then a still-mature target, then
        /// hide.
        /// </summary>
        private void RestoreContextMessageOrHide()
        {
            if (plantingPreviewActive && plantingPreviewDefinition != null)
            {
                PresentMessage(
                    ResolvePlantingForecastMessage(plantingForecast),
                    float.PositiveInfinity);
                return;
            }

            if (matureWildPlantTarget != null && matureWildPlantTarget.IsMature && matureWildPlantTarget.Definition != null)
            {
                PresentMessage(ResolveMatureWildPlantMessage(matureWildPlantRole), float.PositiveInfinity);
                return;
            }

            HideView(false);
        }

        /// <summary>
        /// Activates the view's GameObject before setting content and visibility; the deadline is
        /// stored only when a view exists.
        /// </summary>
        private void PresentMessage(string message, float hideAt)
        {
            ResolveView();
            if (bubbleView == null)
            {
                return;
            }

            bubbleView.gameObject.SetActive(true);
            bubbleView.SetContent(message);
            bubbleView.SetVisible(true);
            hideAtUnscaledTime = hideAt;
        }

        /// <summary>
        /// The deadline is reset even without a view so Update cannot act on a stale time. Hiding
        /// is left to the view's SetVisible, which receives the immediate flag, rather than
        /// deactivating the object.
        /// </summary>
        private void HideView(bool immediate)
        {
            hideAtUnscaledTime = float.PositiveInfinity;
            if (bubbleView == null)
            {
                return;
            }

            bubbleView.gameObject.SetActive(true);
            bubbleView.SetVisible(false, immediate);
        }

        private static string ResolveMessage(string configured, string fallback)
        {
            return string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();
        }

        /// <summary>
        /// Searches only when the field is null. Transform.Find with a plain name looks at direct
        /// children; if nothing is found the field stays null and every show path returns early.
        /// </summary>
        private void ResolveView()
        {
            if (bubbleView != null)
            {
                return;
            }

            Transform child = transform.Find("PlayerSpeechBubble");
            bubbleView = child != null ? child.GetComponent<NpcSpeechBubbleView>() : null;
        }
    }
}
