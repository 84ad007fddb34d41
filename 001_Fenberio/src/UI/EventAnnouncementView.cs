/*
 * Plays full-screen text announcements one at a time. A coroutine fades a CanvasGroup in, holds
 * the text, then fades it out, and requests that arrive during playback wait in a first-in,
 * first-out queue. While enabled, the component registers itself as the static Instance and turns
 * encounter, world-event, night-start and dawn notifications into Show calls, taking settings from
 * the campaign, the time controller or the event definition. A set of world events already shown
 * keeps each active event from being announced more than once until its end notification clears
 * it. Disabling the component stops playback, drops the queue and the set, and hides the panel.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Events;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 游戏中所有日常全屏事件提示（怪物夜袭、任务、NPC）共用的公告播放器。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Event Announcement View")]
    public sealed class EventAnnouncementView : MonoBehaviour
    {
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TMP_Text messageLabel;
        /// <summary>
        /// When true, fades and holds advance on Time.unscaledDeltaTime, so they keep running while
        /// Time.timeScale is zero.
        /// </summary>
        [SerializeField] private bool useUnscaledTime = true;

        /// <summary>
        /// Requests that arrived while another was playing; Play dequeues the next one when it
        /// finishes.
        /// </summary>
        private readonly Queue<AnnouncementRequest> pending = new Queue<AnnouncementRequest>();
        /// <summary>
        /// World events already announced; an entry is removed only when that event's end
        /// notification arrives, or when the component is disabled.
        /// </summary>
        private readonly HashSet<WorldEventDefinition> announcedWorldEvents = new HashSet<WorldEventDefinition>();
        /// <summary>
        /// Non-null exactly while an announcement coroutine runs; Show checks it to decide between
        /// queuing and starting at once.
        /// </summary>
        private Coroutine playRoutine;

        /// <summary>
        /// Used for night waves when no campaign is available, with a generated day name as the
        /// fallback text.
        /// </summary>
        private static readonly EventAnnouncementSettings DefaultNightWaveAnnouncement =
            new EventAnnouncementSettings("怪物要来了");

        public static EventAnnouncementView Instance { get; private set; }
        public CanvasGroup AnnouncementCanvasGroup => canvasGroup;
        public TMP_Text MessageLabel => messageLabel;

        private void Awake()
        {
            // Hides the panel so it starts invisible until the first request.
            HideImmediately();
        }

        private void OnEnable()
        {
            // The most recently enabled view becomes the target of TryShow.
            Instance = this;
            RunDirector.EncounterStarted += HandleEncounterStarted;
            WorldEventSystem.EventStarted += HandleWorldEventStarted;
            WorldEventSystem.EventEnded += HandleWorldEventEnded;
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
        }

        private void Start()
        {
            WorldEventSystem worldEvents = WorldEventSystem.Instance;
            if (worldEvents == null) return;

            // Runs after OnEnable has subscribed, so events that were already active before this
            // view appeared still get announced once.
            for (int i = 0; i < worldEvents.ActiveEvents.Count; i++)
                TryAnnounceWorldEvent(worldEvents.ActiveEvents[i], IsNightNow());
        }

        private void OnDisable()
        {
            RunDirector.EncounterStarted -= HandleEncounterStarted;
            WorldEventSystem.EventStarted -= HandleWorldEventStarted;
            WorldEventSystem.EventEnded -= HandleWorldEventEnded;
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            // Clears the static only if it still points here, so another view's registration
            // survives.
            if (Instance == this) Instance = null;
            // A coroutine stopped mid-fade leaves a partial alpha, which HideImmediately below
            // resets. Clearing the set means a later enable starts with nothing marked as
            // announced.
            if (playRoutine != null) StopCoroutine(playRoutine);
            playRoutine = null;
            pending.Clear();
            announcedWorldEvents.Clear();
            HideImmediately();
        }

        /// <summary>
        /// Returns false when no view is enabled; otherwise it returns Show's result.
        /// </summary>
        public static bool TryShow(EventAnnouncementSettings settings, string fallbackText = "")
        {
            return Instance != null && Instance.Show(settings, fallbackText);
        }

        /// <summary>播放从公共可复用配置解析出的公告。正在播放时自动排队。</summary>
        public bool Show(EventAnnouncementSettings settings, string fallbackText = "")
        {
            // A true result means the request was played or queued. A false result means the
            // settings are null or disabled, the label or canvas group is unassigned, or the text
            // resolves empty.
            if (settings == null || !settings.Enabled || messageLabel == null || canvasGroup == null)
                return false;

            // The fallback text is handed to the settings, which decide the final text;
            // whitespace-only results are rejected.
            string text = settings.ResolveText(fallbackText);
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Copies the settings' current values, so later edits to the settings do not change a
            // request that is already queued.
            var request = new AnnouncementRequest(
                text,
                settings.TextColor,
                settings.FadeInDuration,
                settings.HoldDuration,
                settings.FadeOutDuration);
            if (playRoutine != null)
            {
                pending.Enqueue(request);
                return true;
            }

            Begin(request);
            return true;
        }

        private void Begin(AnnouncementRequest request)
        {
            // Alpha is set to 0 before the coroutine starts, so the new text never shows at the
            // previous alpha for a frame.
            if (visualRoot != null) visualRoot.SetActive(true);
            messageLabel.text = request.Text;
            messageLabel.color = request.Color;
            canvasGroup.alpha = 0f;
            playRoutine = StartCoroutine(Play(request));
        }

        private void HandleEncounterStarted(int day, NightWaveDefinition wave)
        {
            if (wave == null) return;

            // With a campaign, its announcement settings and wave name are used. Without one, the
            // default settings are used and the name is built from the day clamped to at least 1,
            // so day 0 reads as day 1.
            CampaignDefinition campaign = RunDirector.Instance != null ? RunDirector.Instance.Campaign : null;
            Show(campaign != null ? campaign.NightWaveStartAnnouncement : DefaultNightWaveAnnouncement,
                campaign != null ? campaign.GetNightWaveDisplayName(day) : $"第{Mathf.Max(1, day)}天夜袭");
        }

        private void HandleWorldEventStarted(WorldEventDefinition definition, GameDate date)
        {
            TryAnnounceWorldEvent(definition, IsNightNow());
        }

        private void HandleWorldEventEnded(WorldEventDefinition definition, GameDate date)
        {
            // Removing the entry lets a later occurrence of the same event be announced again.
            if (definition != null) announcedWorldEvents.Remove(definition);
        }

        private void HandleNightStarted(int day)
        {
            // NPC events are rechecked at each night start and at dawn, because IsNpcAvailableAt
            // depends on the time of day.
            AnnounceNpcEventsWhoseAppearanceStarted(true);
        }

        private void HandleNightEnded(int day)
        {
            // If no time controller exists, Show receives null settings and returns false, so no
            // dawn text appears; the NPC recheck still runs.
            EventAnnouncementSettings dawn = TimeController.Instance != null
                ? TimeController.Instance.DawnAnnouncement : null;
            Show(dawn, "天亮了");
            AnnounceNpcEventsWhoseAppearanceStarted(false);
        }

        private void AnnounceNpcEventsWhoseAppearanceStarted(bool isNight)
        {
            WorldEventSystem worldEvents = WorldEventSystem.Instance;
            if (worldEvents == null) return;

            for (int i = 0; i < worldEvents.ActiveEvents.Count; i++)
            {
                WorldEventDefinition definition = worldEvents.ActiveEvents[i];
                if (definition != null && definition.IsNpcEvent)
                    TryAnnounceWorldEvent(definition, isNight);
            }
        }

        /// <summary>
        /// 每个事件只公告一次；事件结束后移出已公告集合，
        /// 重复事件的二次出现会再次播放。
        /// </summary>
        private void TryAnnounceWorldEvent(WorldEventDefinition definition, bool isNight)
        {
            // An event that fails the availability check is not marked, so a later night or dawn
            // recheck can still announce it. An event is marked before Show runs, so if Show
            // returns false it is not retried until the event ends.
            if (definition == null || announcedWorldEvents.Contains(definition)) return;
            if (!definition.IsNpcAvailableAt(isNight)) return;

            announcedWorldEvents.Add(definition);
            Show(definition.StartAnnouncement, definition.DisplayName);
        }

        private static bool IsNightNow()
        {
            return TimeController.Instance != null && TimeController.Instance.IsNight;
        }

        /// <summary>
        /// Plays three phases in sequence: fade in, a hold counted frame by frame, and fade out. A
        /// hold of 0 or less adds no wait.
        /// </summary>
        private IEnumerator Play(AnnouncementRequest request)
        {
            yield return Fade(0f, 1f, request.FadeInDuration);

            float elapsed = 0f;
            while (elapsed < request.HoldDuration)
            {
                elapsed += DeltaTime;
                yield return null;
            }

            yield return Fade(1f, 0f, request.FadeOutDuration);
            // playRoutine is cleared before Begin, because Begin assigns the next coroutine from
            // inside this one; clearing it afterwards would orphan the queued request.
            playRoutine = null;
            HideImmediately();

            if (pending.Count > 0) Begin(pending.Dequeue());
        }

        private IEnumerator Fade(float from, float to, float duration)
        {
            // A duration of 0 or less jumps straight to the target alpha within the same frame.
            if (duration <= 0f)
            {
                canvasGroup.alpha = to;
                yield break;
            }

            float elapsed = 0f;
            canvasGroup.alpha = from;
            while (elapsed < duration)
            {
                elapsed += DeltaTime;
                // The clamp stops overshoot on the last frame. Example: with a duration of 0.5 and
                // 0.1-second frames, alpha goes 0.2, 0.4, 0.6, 0.8, 1.0 over five frames.
                canvasGroup.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            canvasGroup.alpha = to;
        }

        /// <summary>
        /// Each frame counts for at most 0.1 seconds, so a 2-second hitch advances the timers by
        /// only 0.1 and the fade is not skipped.
        /// </summary>
        private float DeltaTime => Mathf.Min(useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime, 0.1f);

        /// <summary>
        /// The panel is also made non-interactive and stops blocking raycasts. Begin never turns
        /// these back on, so the panel never takes clicks, even while visible.
        /// </summary>
        private void HideImmediately()
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
            if (visualRoot != null) visualRoot.SetActive(false);
        }

        private readonly struct AnnouncementRequest
        {
            public AnnouncementRequest(string text, Color color,
                float fadeInDuration, float holdDuration, float fadeOutDuration)
            {
                Text = text;
                Color = color;
                FadeInDuration = fadeInDuration;
                HoldDuration = holdDuration;
                FadeOutDuration = fadeOutDuration;
            }

            public string Text { get; }
            public Color Color { get; }
            public float FadeInDuration { get; }
            public float HoldDuration { get; }
            public float FadeOutDuration { get; }
        }
    }
}
