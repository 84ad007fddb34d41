/*
 * Routes HUD feedback text from gameplay code to one on-screen label. The static HudFeedback hub
 * raises an event for each one-off (transient) message and keeps a keyed table of persistent
 * messages, raising a change event whenever that table changes. HudFeedbackView subscribes while
 * enabled: it plays a transient for its duration plus a fade, then falls back to the best
 * persistent message. One shared counter stamps every message; it breaks priority ties and lets
 * the view tell a newly sent message from a redisplay of the same one. Messages under the
 * repayment countdown key get a scale punch each time they are sent anew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Immutable payload shared by both channels. Transient messages carry priority 0 and no source
    /// key; persistent ones carry Duration -1 and the key they were stored under.
    /// </summary>
    public readonly struct HudFeedbackMessage
    {
        public HudFeedbackMessage(string text, HudFeedbackTone tone, float duration, int priority, long sequence, string sourceKey = null)
        {
            Text = text;
            Tone = tone;
            Duration = duration;
            Priority = priority;
            Sequence = sequence;
            SourceKey = sourceKey;
        }

        public string Text { get; }
        public HudFeedbackTone Tone { get; }
        public float Duration { get; }
        public int Priority { get; }
        public string SourceKey { get; }
        /// <summary>
        /// Value of the hub's shared counter when the message was built; a larger value means
        /// newer. Being internal, only this assembly can order or compare messages by it.
        /// </summary>
        internal long Sequence { get; }
    }

    public static class HudFeedback
    {
        /// <summary>
        /// Persistent messages by key, compared ordinally, so keys that differ only in case are
        /// separate entries. There is one entry per key, and a later SetPersistent replaces the
        /// earlier one.
        /// </summary>
        static readonly Dictionary<string, HudFeedbackMessage> PersistentMessages = new Dictionary<string, HudFeedbackMessage>(StringComparer.Ordinal);
        /// <summary>
        /// Pre-incremented before each stamp, so the first message gets 1 and no message ever
        /// carries the view's sentinel value -1.
        /// </summary>
        static long sequence;

        public static event Action<HudFeedbackMessage> TransientRequested;
        public static event Action PersistentChanged;

        /// <summary>
        /// Blank or null text is dropped without raising anything. A duration of zero or less tells
        /// the view to use its own default.
        /// </summary>
        public static void Show(string text, HudFeedbackTone tone = HudFeedbackTone.Info, float duration = -1f)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            TransientRequested?.Invoke(new HudFeedbackMessage(text, tone, duration, 0, ++sequence));
        }

        /// <summary>
        /// A blank key is ignored, and blank text acts as a clear, so callers can pass an empty
        /// string to remove a message. Re-setting a key with identical text still takes a new
        /// sequence and raises PersistentChanged, which is what makes the countdown punch replay on
        /// every update.
        /// </summary>
        public static void SetPersistent(string key, string text, HudFeedbackTone tone = HudFeedbackTone.Info, int priority = 0)
        {
            if (string.IsNullOrWhiteSpace(key)) return;

            if (string.IsNullOrWhiteSpace(text))
            {
                ClearPersistent(key);
                return;
            }

            PersistentMessages[key] = new HudFeedbackMessage(text, tone, -1f, priority, ++sequence, key);
            PersistentChanged?.Invoke();
        }

        /// <summary>
        /// Raises PersistentChanged only when an entry was actually removed, so clearing an absent
        /// key is silent.
        /// </summary>
        public static void ClearPersistent(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || !PersistentMessages.Remove(key))
                return;

            PersistentChanged?.Invoke();
        }

        /// <summary>
        /// Picks the highest Priority and, among equal priorities, the largest Sequence, i.e. the
        /// most recently set. Example: A(priority 1, seq 5), B(1, 7), C(0, 9) yields B, because C
        /// loses on priority and A on sequence, whatever the dictionary's enumeration order.
        /// Returns false with a default message when the table is empty.
        /// </summary>
        internal static bool TryGetPersistent(out HudFeedbackMessage message)
        {
            message = default;
            var found = false;
            foreach (var candidate in PersistentMessages.Values)
            {
                // && binds tighter than ||, so a candidate is skipped when it has lower priority,
                // or equal priority with an older or equal sequence.
                if (found && candidate.Priority < message.Priority ||
                    found && candidate.Priority == message.Priority && candidate.Sequence <= message.Sequence)
                    continue;

                message = candidate;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Runs before the first scene loads in each play session. It clears subscribers, messages
        /// and the counter so static state from an earlier editor session does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntimeState()
        {
            TransientRequested = null;
            PersistentChanged = null;
            PersistentMessages.Clear();
            sequence = 0;
        }
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Feedback/HUD Feedback View")]
    public sealed class HudFeedbackView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] GameObject feedbackIndicator;
        [SerializeField] TMPro.TMP_Text feedbackLabel;
        [SerializeField] CanvasGroup canvasGroup;

        /// <summary>
        /// defaultDuration applies when a message's Duration is zero or less. A fadeDuration of 0
        /// skips the fade, so the label switches straight to the persistent message or hides.
        /// </summary>
        [Header("Timing")]
        [SerializeField, Min(0.05f)] float defaultDuration = 2.5f;
        [SerializeField, Min(0f)] float fadeDuration = 0.35f;

        /// <summary>
        /// The punch fires when a message whose SourceKey equals repaymentCountdownFeedbackKey is
        /// displayed with a sequence not yet punched. Scale is the extra size added per axis at the
        /// peak and duration is the punch length; they are clamped to at least 0 and 0.01 when
        /// played.
        /// </summary>
        [Header("Repayment Countdown Punch")]
        [SerializeField] string repaymentCountdownFeedbackKey = "economy.loan.countdown";
        [SerializeField, Min(0f), Tooltip("还款倒计时每次刷新秒数时，文字额外放大的强度。")]
        float repaymentCountdownPunchScale = 0.18f;
        [SerializeField, Min(0.01f), Tooltip("还款倒计时文字缩放 Punch 的持续时间。")]
        float repaymentCountdownPunchDuration = 0.25f;

        [Header("Colors")]
        [SerializeField] Color infoColor = new Color(1f, 0.55f, 0.2f, 1f);
        [SerializeField] Color successColor = new Color(0.45f, 0.9f, 0.4f, 1f);
        [SerializeField] Color warningColor = new Color(1f, 0.55f, 0.2f, 1f);
        [SerializeField] Color errorColor = new Color(1f, 0.35f, 0.3f, 1f);

        Coroutine transientRoutine;
        bool showingTransient;
        bool persistentSuppressed;
        /// <summary>
        /// Sequence of the last countdown message that was punched. -1 matches no real message, so
        /// the first countdown display after an enable or disable always punches.
        /// </summary>
        long lastPunchedRepaymentSequence = -1;
        DG.Tweening.Tween repaymentCountdownPunchTween;
        /// <summary>
        /// Label scale before any punch. It is captured only once, so a later capture taken during
        /// a running punch cannot record an enlarged scale as the rest size.
        /// </summary>
        Vector3 feedbackLabelRestScale;
        bool feedbackLabelRestScaleCaptured;

        public static HudFeedbackView Active { get; private set; }

        public GameObject FeedbackIndicator => feedbackIndicator;
        public TMPro.TMP_Text FeedbackLabel => feedbackLabel;

        void Awake()
        {
            ResolveReferences();
            CaptureFeedbackLabelRestScale();
        }

        /// <summary>
        /// References are resolved again because serialized fields may have changed while disabled.
        /// RefreshPersistent shows any persistent message that was set while no view was listening.
        /// </summary>
        void OnEnable()
        {
            ResolveReferences();
            CaptureFeedbackLabelRestScale();
            lastPunchedRepaymentSequence = -1;
            Active = this;
            HudFeedback.TransientRequested += HandleTransientRequested;
            HudFeedback.PersistentChanged += HandlePersistentChanged;
            RefreshPersistent();
        }

        /// <summary>
        /// Stopping the coroutine mid-fade can leave canvasGroup alpha partly faded; the next
        /// Display sets it back to 1.
        /// </summary>
        void OnDisable()
        {
            if (Active == this)
                Active = null;

            HudFeedback.TransientRequested -= HandleTransientRequested;
            HudFeedback.PersistentChanged -= HandlePersistentChanged;

            if (transientRoutine != null)
                StopCoroutine(transientRoutine);

            transientRoutine = null;
            showingTransient = false;
            lastPunchedRepaymentSequence = -1;
            StopRepaymentCountdownPunch();
        }

        void OnDestroy()
        {
            StopRepaymentCountdownPunch();
        }

        /// <summary>
        /// Clones the indicator under parent as a separate toast showing text in the tone's color
        /// at full opacity. The clone is not subscribed to the hub, and nothing here hides or
        /// destroys it, so the caller owns it. Returns null when there is no indicator or no
        /// parent.
        /// </summary>
        public GameObject SpawnStandaloneToast(Transform parent, string text, HudFeedbackTone tone)
        {
            if (feedbackIndicator == null || parent == null) return null;
            
            var clone = UnityEngine.Object.Instantiate(feedbackIndicator, parent, false);
            clone.name = feedbackIndicator.name + " (Standalone Clone)";
            
            var label = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
                label.color = ResolveColor(tone);
            }
            
            var group = clone.GetComponent<CanvasGroup>();
            if (group == null) group = clone.GetComponentInChildren<CanvasGroup>(true);
            if (group != null) group.alpha = 1f;
            
            clone.SetActive(true);
            return clone;
        }

        public void SetPersistentSuppressed(bool suppressed)
        {
            if (persistentSuppressed != suppressed)
            {
                persistentSuppressed = suppressed;
                RefreshPersistent();
            }
        }

        /// <summary>
        /// A newer transient always replaces the running one and restarts the full duration.
        /// showingTransient stays true because the new coroutine sets it again immediately.
        /// </summary>
        void HandleTransientRequested(HudFeedbackMessage message)
        {
            if (transientRoutine != null)
                StopCoroutine(transientRoutine);

            transientRoutine = StartCoroutine(ShowTransient(message));
        }

        /// <summary>
        /// Persistent updates are not shown while a transient is on screen. ShowTransient refreshes
        /// when it finishes, so the latest state is picked up then.
        /// </summary>
        void HandlePersistentChanged()
        {
            if (!showingTransient)
                RefreshPersistent();
        }

        /// <summary>
        /// Waits in unscaled time, so a paused game (timeScale 0) still times out. Example with
        /// defaults: the message stays 2.5 s, then alpha falls linearly over 0.35 s. After that the
        /// persistent message, if any, replaces it at full alpha; otherwise the indicator hides.
        /// </summary>
        IEnumerator ShowTransient(HudFeedbackMessage message)
        {
            showingTransient = true;
            Display(message);
            var duration = message.Duration > 0f ? message.Duration : defaultDuration;
            if (duration > 0f)
                yield return new WaitForSecondsRealtime(duration);

            if (canvasGroup != null && fadeDuration > 0f)
            {
                var elapsed = 0f;
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    canvasGroup.alpha = 1f - Mathf.Clamp01(elapsed / fadeDuration);
                    yield return null;
                }
            }

            showingTransient = false;
            transientRoutine = null;
            RefreshPersistent();
        }

        /// <summary>
        /// Suppression hides the indicator without touching stored messages, so lifting it brings
        /// back the current best persistent message.
        /// </summary>
        void RefreshPersistent()
        {
            if (persistentSuppressed)
            {
                SetIndicatorActive(false);
                return;
            }

            if (HudFeedback.TryGetPersistent(out var message))
                Display(message);
            else
                SetIndicatorActive(false);
        }

        /// <summary>
        /// shouldPunch is decided before StopRepaymentCountdownPunch resets the scale. Redisplaying
        /// the same persistent message after a transient keeps its sequence and does not punch
        /// again, while a new SetPersistent call for the countdown key does.
        /// </summary>
        void Display(HudFeedbackMessage message)
        {
            if (feedbackLabel == null)
                return;

            var shouldPunch = message.SourceKey == repaymentCountdownFeedbackKey &&
                              message.Sequence != lastPunchedRepaymentSequence;
            StopRepaymentCountdownPunch();

            feedbackLabel.text = message.Text;
            feedbackLabel.color = ResolveColor(message.Tone);
            if (canvasGroup != null)
                canvasGroup.alpha = 1f;

            SetIndicatorActive(true);

            if (!shouldPunch)
                return;

            lastPunchedRepaymentSequence = message.Sequence;
            PlayRepaymentCountdownPunch();
        }

        Color ResolveColor(HudFeedbackTone tone)
        {
            return tone switch
            {
                HudFeedbackTone.Success => successColor,
                HudFeedbackTone.Warning => warningColor,
                HudFeedbackTone.Error => errorColor,
                _ => infoColor
            };
        }

        /// <summary>
        /// The label's own object stands in when no indicator is assigned. Hiding always ends a
        /// running punch so the label is not left scaled up.
        /// </summary>
        void SetIndicatorActive(bool active)
        {
            var root = feedbackIndicator != null
                ? feedbackIndicator
                : feedbackLabel != null ? feedbackLabel.gameObject : null;

            if (!active)
                StopRepaymentCountdownPunch();

            if (root != null && root.activeSelf != active)
                root.SetActive(active);
        }

        /// <summary>
        /// Fills missing references from each other: the label from the indicator object, the
        /// indicator from the label's object, and the canvas group from the indicator.
        /// </summary>
        void ResolveReferences()
        {
            if (feedbackLabel == null && feedbackIndicator != null)
                feedbackLabel = feedbackIndicator.GetComponent<TMPro.TMP_Text>();

            if (feedbackIndicator == null && feedbackLabel != null)
                feedbackIndicator = feedbackLabel.gameObject;

            if (canvasGroup == null && feedbackIndicator != null)
                canvasGroup = feedbackIndicator.GetComponent<CanvasGroup>();
        }

        void CaptureFeedbackLabelRestScale()
        {
            if (feedbackLabel == null || feedbackLabelRestScaleCaptured)
                return;

            feedbackLabelRestScale = feedbackLabel.transform.localScale;
            feedbackLabelRestScaleCaptured = true;
        }

        /// <summary>
        /// Skips when the label is inactive in the hierarchy. The scale is reset to the rest size
        /// first so back-to-back punches do not stack. SetUpdate(true) makes the tween run
        /// independently of timeScale.
        /// </summary>
        void PlayRepaymentCountdownPunch()
        {
            CaptureFeedbackLabelRestScale();
            if (feedbackLabel == null || !feedbackLabel.gameObject.activeInHierarchy)
                return;

            feedbackLabel.transform.localScale = feedbackLabelRestScale;
            repaymentCountdownPunchTween = feedbackLabel.transform
                .DOPunchScale(Vector3.one * Mathf.Max(0f, repaymentCountdownPunchScale),
                    Mathf.Max(0.01f, repaymentCountdownPunchDuration), vibrato: 7, elasticity: 0.65f)
                .SetEase(DG.Tweening.Ease.OutQuad)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    RestoreFeedbackLabelRestScale();
                    repaymentCountdownPunchTween = null;
                });
        }

        /// <summary>
        /// Kill(false) does not complete the tween, so its OnComplete never runs; the rest scale is
        /// restored here instead.
        /// </summary>
        void StopRepaymentCountdownPunch()
        {
            repaymentCountdownPunchTween?.Kill(false);
            repaymentCountdownPunchTween = null;
            RestoreFeedbackLabelRestScale();
        }

        void RestoreFeedbackLabelRestScale()
        {
            if (!feedbackLabelRestScaleCaptured || feedbackLabel == null)
                return;

            feedbackLabel.transform.localScale = feedbackLabelRestScale;
        }
    }
}
