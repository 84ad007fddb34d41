/*
 * Runs a tutorial step that shows its dialogue list, and while the current page targets
 * ReachArrivalArea, shows that page's arrival marker and reports the target complete once the
 * player is inside. The loop runs once per frame while IsCurrentDialogueMinimumPending is true,
 * switching markers as pages change and hiding the previous one. After the loop it hides the
 * marker, plays the completion sound and marks success unless cancellation was requested.
 * ResolveArrivalMarker finds a marker through the page's target object or name, or falls back to
 * the step's own marker.
 */
using System.Collections;
using Fenberio.Audio;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Arrival Area")]
    public sealed class TutorialArrivalStep : TutorialStepBehaviour
    {
        [SerializeField]
        private string title = "前往目标区域";

        [SerializeField]
        private string body = "移动到场景中的黄色标记区域。";

        [SerializeField]
        private string objective = "进入黄色标记区域";

        [SerializeField]
        [Tooltip("即使玩家提前到达，也会等待该时长后才显示完成提示。")]
        private float minimumDisplayDuration = 2f;

        [SerializeField]
        private bool allowSkip = true;

        [SerializeField]
        private Fenberio.Gameplay.GameplayAction allowedActions = Fenberio.Gameplay.GameplayAction.Movement | Fenberio.Gameplay.GameplayAction.Camera;

        [SerializeField]
        private string completionTitle = "已到达";

        [SerializeField]
        private string completionBody = "已进入目标区域。";

        [SerializeField]
        private string completionObjective = "已进入目标区域";

        [SerializeField]
        private float completionHoldDuration = 0.8f;

        [SerializeField]
        private SoundCue startedSound = new SoundCue();

        [SerializeField]
        private SoundCue completedSound = new SoundCue();

        [SerializeField]
        private TutorialArrivalMarker arrivalMarker;

        public TutorialArrivalMarker ArrivalMarker => arrivalMarker;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // The player's transform is needed for the containment test. Without it the step logs
            // an error and ends without succeeding.
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] Arrival step is missing Player.", this);
                yield break;
            }

            ShowDialogueList(context, allowSkip);
            Fenberio.Managers.SoundManager.TryPlaySfx(startedSound);
            // Tracks the marker shown on the previous frame so it can be hidden when the page
            // changes.
            TutorialArrivalMarker activeMarker = null;
            while (IsCurrentDialogueMinimumPending(context))
            {
                TutorialDialoguePage activePage = ActiveDialogueTargetPage;
                // Pages with no arrival target hide any marker from an earlier page and just wait
                // a frame.
                if (activePage == null || activePage.TargetType != TutorialDialogueTargetType.ReachArrivalArea)
                {
                    activeMarker?.Hide();
                    activeMarker = null;
                    yield return null;
                    continue;
                }

                TutorialArrivalMarker pageMarker = ResolveArrivalMarker(activePage);
                if (pageMarker != activeMarker)
                {
                    activeMarker?.Hide();
                    activeMarker = pageMarker;
                }

                if (activeMarker != null)
                {
                    // Passing the marker's own Radius leaves its radius unchanged while the
                    // current movement plane is applied.
                    activeMarker.Show(context.MovementPlane, activeMarker.Radius);
                    if (activeMarker.Contains(context.Player.transform, context.MovementPlane))
                    {
                        // This is reported on every frame the player stays inside, with the
                        // marker's transform as the target.
                        ReportDialogueTargetCompleted(
                            TutorialDialogueTargetType.ReachArrivalArea,
                            activeMarker.transform);
                    }
                }

                yield return null;
            }

            // This also runs after cancellation, so the marker is hidden and the completion sound
            // plays in both cases; only MarkSucceeded is skipped.
            activeMarker?.Hide();
            Fenberio.Managers.SoundManager.TryPlaySfx(completedSound);
            if (!context.IsCancellationRequested)
            {
                MarkSucceeded();
            }
        }

        private TutorialArrivalMarker ResolveArrivalMarker(TutorialDialoguePage page)
        {
            if (page == null)
            {
                return arrivalMarker;
            }

            // A page overrides the default marker by giving either a direct reference or a
            // non-blank object name.
            bool hasTargetOverride = page.TargetObject != null || !string.IsNullOrWhiteSpace(page.TargetObjectName);
            Transform target = page.TargetObject;
            if (target == null && hasTargetOverride)
            {
                // A name-only target is looked up among loaded scene objects, without requiring a
                // RectTransform.
                target = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName,
                    requireRectTransform: false);
            }

            if (target != null)
            {
                // The search order is the target itself, then its parents, then its children
                // including inactive ones. The first match wins.
                TutorialArrivalMarker marker = target.GetComponent<TutorialArrivalMarker>();
                if (marker == null)
                {
                    marker = target.GetComponentInParent<TutorialArrivalMarker>();
                }

                if (marker == null)
                {
                    marker = target.GetComponentInChildren<TutorialArrivalMarker>(true);
                }

                return marker;
            }

            // A page that names a target which cannot be found shows no marker rather than the
            // step's default one. Pages with no override use the serialized marker.
            return hasTargetOverride ? null : arrivalMarker;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Cleanup hides the serialized marker; markers resolved from pages are hidden by Run
            // when its loop ends.
            arrivalMarker?.Hide();
        }

        private void OnValidate()
        {
            minimumDisplayDuration = Mathf.Max(0f, minimumDisplayDuration);
            completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
            // Auto-fills the marker from children, including inactive ones, when none is assigned.
            if (arrivalMarker == null)
            {
                arrivalMarker = GetComponentInChildren<TutorialArrivalMarker>(true);
            }
        }
    }
}
