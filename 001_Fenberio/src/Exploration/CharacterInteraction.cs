/*
 * Runs the player's timed interactions with world objects that implement IWorldInteractable. Each
 * frame, Update does one of four things: it advances the active interaction, waits for a pending
 * hand-pickup animation, restarts a just-completed target while continuation input is held, or
 * asks the sensor for the nearest target and builds the prompt. A start checks range, availability
 * and label, then scales the duration by the equipment multiplier. It then either completes at
 * once (possibly after a pickup animation) or fills the active-* fields, which
 * UpdateActiveInteraction ticks until completion or cancellation. Range, nearest-target and ray
 * queries go to a CharacterInteractionSensor that EnsureSensor finds or adds on demand.
 */
using System;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Generic time-based interaction component attached to the player root.
    /// Any system that can answer CanInteract/Interact through IWorldInteractable
    /// becomes available.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Interaction")]
    public sealed class CharacterInteraction : MonoBehaviour, ICharacterControl
    {
        /// <summary>
        /// Answers range, nearest-target and ray queries; when left empty, EnsureSensor takes one
        /// from this GameObject or adds one configured from the hidden fallback fields below.
        /// </summary>
        [Header("References")]
        [SerializeField] private CharacterInteractionSensor sensor;
        /// <summary>
        /// Used for screen-point rays only when there is no sensor, and to configure an added
        /// sensor (falling back to Camera.main when empty).
        /// </summary>
        [HideInInspector, SerializeField] private Camera worldCamera;
        /// <summary>
        /// When unassigned, Awake looks for one among the children, including inactive ones.
        /// </summary>
        [SerializeField] private WorldInteractionProgressView progressView;

        /// <summary>
        /// Read directly only while no sensor exists; InteractionRange clamps it to at least 0.1,
        /// and EnsureSensor hands it to a newly added sensor.
        /// </summary>
        [HideInInspector, SerializeField, Min(0.1f)] private float interactionRange = 1.55f;
        /// <summary>
        /// Defaults to every layer; it masks 2D screen rays only when there is no sensor.
        /// </summary>
        [HideInInspector, SerializeField] private LayerMask raycastMask = ~0;
        /// <summary>
        /// Interactions shorter than this many seconds show no progress bar: with 0.65, a 0.5 s
        /// action stays hidden and a 1 s action shows its bar.
        /// </summary>
        [SerializeField, Min(0f)] private float progressDisplayThreshold = 0.65f;
        /// <summary>
        /// Once the player drifts farther than this on the movement plane from where the
        /// interaction began, UpdateActiveInteraction cancels it.
        /// </summary>
        [SerializeField, Min(0.001f)] private float movementCancelDistance = 0.04f;
        /// <summary>
        /// When true, manual presses start interactions that do not need the key held, and the
        /// prompt switches to press wording; continuous targets still use hold wording and may
        /// repeat.
        /// </summary>
        [Header("手动交互")]
        [Tooltip("启用后，玩家按一下交互键即可自动完成当前这一轮交互，不需要持续按住。原交互时长、进度与动画配置仍然生效；关闭后恢复原长按逻辑。")]
        [SerializeField] private bool completeManualInteractionAfterPress = true;
        /// <summary>
        /// Started plays on every timed start, completed only on success, cancelled when a timed or
        /// pending pickup interaction is cancelled.
        /// </summary>
        [Header("Audio")]
        [SerializeField] private SoundCue interactionStartedSound = new SoundCue();
        [SerializeField] private SoundCue interactionCompletedSound = new SoundCue();
        [SerializeField] private SoundCue interactionCancelledSound = new SoundCue();
        /// <summary>
        /// Gates the log messages and the gizmo drawing below.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Sibling components cached in Awake; any of them may be null, so each use is
        /// null-conditional or checked.
        /// </summary>
        private CharacterMotor2D motor;
        private CharacterInteractionHandMotion handMotion;
        private CharacterInventory inventory;
        private PlayerInteractionSpeechBubble playerSpeechBubble;
        /// <summary>
        /// Non-null exactly while a timed interaction runs; the other active-* fields describe it
        /// and ClearActiveInteraction resets them all together.
        /// </summary>
        private Component activeComponent;
        private string activeLabel;
        private float activeDuration;
        private float activeElapsed;
        private bool activeUsesUnscaledTime;
        /// <summary>
        /// Starts and resets to true, so an interaction is cancelled as soon as continueRequested
        /// drops unless a start set it false.
        /// </summary>
        private bool activeRequiresContinuousInput = true;
        /// <summary>
        /// Whether a successful completion may store the target in repeatComponent for an automatic
        /// restart.
        /// </summary>
        private bool activeAllowsHeldRepeat;
        private bool showActiveProgress;
        /// <summary>
        /// Set only by scripted starts; at completion it replaces CanInteract/Interact, and while
        /// set the per-frame availability check is skipped.
        /// </summary>
        private Func<bool> activeScriptedCompletion;
        /// <summary>
        /// Held-input flag supplied through SetContinueRequested; interactions that need continuous
        /// input and every repeat depend on it.
        /// </summary>
        private bool continueRequested;
        /// <summary>
        /// Target to restart on the next idle Update after a successful completion while input is
        /// still held.
        /// </summary>
        private Component repeatComponent;
        /// <summary>
        /// Player position captured at start, used for the movedTooFar test.
        /// </summary>
        private Vector3 interactionStartPosition;
        /// <summary>
        /// Current selection; the indicator fields are refreshed together with it in
        /// SetNearestInteractable.
        /// </summary>
        private IWorldInteractable nearestInteractable;
        private InteractionTargetIndicator nearestTargetIndicator;
        private bool nearestTargetIndicatorUsesPivot;
        /// <summary>
        /// Non-null while a zero-duration hand pickup animation plays; it counts as interacting and
        /// makes Update skip everything until the animation callback arrives.
        /// </summary>
        private Component pendingImmediateComponent;
        private string pendingImmediateLabel;
        private bool pendingImmediateAllowsHeldRepeat;

        /// <summary>
        /// Raised only for timed starts; immediate completions raise neither event.
        /// </summary>
        public event Action<CharacterInteraction, IWorldInteractable> InteractionStarted;
        /// <summary>
        /// The bool is false on cancellation and the success result on completion; handlers run
        /// before the active fields are cleared.
        /// </summary>
        public event Action<CharacterInteraction, IWorldInteractable, bool> InteractionEnded;

        /// <summary>
        /// Written only by the idle branch of Update, so it keeps its previous text while an
        /// interaction or pickup is running.
        /// </summary>
        public string CurrentPrompt { get; private set; }
        public float InteractionRange => sensor != null ? sensor.InteractionRange : Mathf.Max(0.1f, interactionRange);
        /// <summary>
        /// True for both a timed interaction and a pending pickup, which blocks new starts and
        /// external progress display.
        /// </summary>
        public bool IsInteracting => activeComponent != null || pendingImmediateComponent != null;
        public bool HasPendingContinuation => repeatComponent != null;
        public IWorldInteractable ActiveInteractable => activeComponent as IWorldInteractable;
        public IWorldInteractable NearestInteractable => nearestInteractable;
        public Transform ActiveInteractionTransform => ActiveInteractable?.InteractionTransform;
        public float ProgressDisplayThreshold => Mathf.Max(0f, progressDisplayThreshold);
        public bool CompleteManualInteractionAfterPress => completeManualInteractionAfterPress;
        /// <summary>
        /// With auto-complete off, every target can repeat; with it on, only continuous targets do.
        /// </summary>
        public bool CanRepeatManualInteraction(IWorldInteractable interactable) => !completeManualInteractionAfterPress || interactable is IContinuousWorldInteractable;

        /// <summary>Resolved from auxiliary equipment effects.</summary>
        public float InteractionDurationMultiplier => AuxiliaryEquipmentEffects.Resolve(inventory).InteractionDurationMultiplier;

        /// <summary>
        /// Prefers the motor's plane and falls back to resolving it from this component.
        /// </summary>
        public ExplorationMovementPlane MovementPlane => motor != null ? motor.MovementPlane : MovementPlaneUtility.Resolve(this);

        /// <summary>
        /// Caches siblings and ensures a sensor exists before anything queries it, then hides the
        /// progress bar so it does not show on load.
        /// </summary>
        private void Awake()
        {
            motor = GetComponent<CharacterMotor2D>();
            handMotion = GetComponent<CharacterInteractionHandMotion>();
            inventory = GetComponent<CharacterInventory>();
            playerSpeechBubble = GetComponent<PlayerInteractionSpeechBubble>();
            EnsureSensor();
            if (progressView == null) progressView = GetComponentInChildren<WorldInteractionProgressView>(true);
            progressView?.Hide();
        }

        /// <summary>
        /// Dropping continueRequested first means nothing restarts when the component is enabled
        /// again; clearing the nearest target turns off its selection feedback and indicator.
        /// </summary>
        private void OnDisable()
        {
            continueRequested = false;
            CancelInteraction();
            SetNearestInteractable(null);
        }

        /// <summary>
        /// Order matters: an active interaction owns the frame, a pending pickup blocks selection,
        /// and a queued repeat beats re-selecting a target.
        /// </summary>
        private void Update()
        {
            if (activeComponent != null)
            {
                UpdateActiveInteraction();
                return;
            }

            if (pendingImmediateComponent != null) return;
            // When the restart fails, the frame falls through to normal target selection.
            if (continueRequested && TryRestartCompletedInteraction()) return;

            SetNearestInteractable(FindNearest());
            string label = nearestInteractable != null ? nearestInteractable.GetInteractionLabel(gameObject) : string.Empty;
            // Auto-complete on with a non-continuous target yields the press wording, otherwise
            // the hold wording; a missing target or empty label clears the prompt.
            CurrentPrompt = !string.IsNullOrEmpty(label)
                ? completeManualInteractionAfterPress && nearestInteractable is not IContinuousWorldInteractable
                    ? "按 F  " + label
                    : "长按 F  " + label
                : string.Empty;
        }

        /// <summary>
        /// Releasing input also discards any queued repeat, so a restart needs the input held
        /// across the completion.
        /// </summary>
        public void SetContinueRequested(bool value)
        {
            continueRequested = value;
            if (!value) repeatComponent = null;
        }

        /// <summary>
        /// Lets other systems reuse the bar for their own actions; ignored while an interaction
        /// runs so it cannot overwrite that progress.
        /// </summary>
        public void ShowActionProgress(string label, float progress, float duration)
        {
            if (IsInteracting) return;
            if (!ShouldDisplayProgress(duration))
            {
                progressView?.Hide();
                return;
            }
            progressView?.Show(label, progress);
        }

        /// <summary>
        /// Negative durations clamp to 0; with the default threshold, exactly 0.65 s already shows
        /// the bar.
        /// </summary>
        public bool ShouldDisplayProgress(float duration) => Mathf.Max(0f, duration) >= ProgressDisplayThreshold;

        public void HideActionProgress()
        {
            if (IsInteracting) return;
            progressView?.Hide();
        }

        /// <summary>Programmatic/back-compatible start.</summary>
        public bool TryStartNearest()
        {
            // Refreshes the selection first, then starts in hold mode, so releasing input cancels.
            SetNearestInteractable(FindNearest());
            return nearestInteractable != null && TryStartInteraction(nearestInteractable);
        }

        /// <summary>
        /// Starts the current nearest target for a manual key press.
        /// </summary>
        public bool TryStartNearestManual()
        {
            // Same as TryStartNearest but with the manual input rule.
            SetNearestInteractable(FindNearest());
            return nearestInteractable != null && TryStartManualInteraction(nearestInteractable);
        }

        public IWorldInteractable FindNearestInteractable() => FindNearest();

        public bool TryStartInteraction(IWorldInteractable interactable)
        {
            // Hold mode: the interaction is cancelled the first frame continueRequested is false.
            return TryStartInteraction(interactable, requiresContinuousInput: true);
        }

        /// <summary>
        /// Starts the supplied target for a manual key press. With auto-complete
        /// enabled the interaction runs to completion without holding the key.
        /// </summary>
        public bool TryStartManualInteraction(IWorldInteractable interactable)
        {
            // With auto-complete on, the interaction does not need the key held and runs until
            // done or cancelled for range, movement or availability.
            return TryStartInteraction(interactable, requiresContinuousInput: !completeManualInteractionAfterPress);
        }

        private bool TryStartInteraction(IWorldInteractable interactable, bool requiresContinuousInput)
        {
            // Cleared even when the start is rejected, so a stale continuation never fires later.
            repeatComponent = null;
            if (IsInteracting) return false;
            // Rejects targets the sensor would not offer, out-of-range targets and targets that
            // refuse this player.
            if (interactable == null
                || !CharacterInteractionSensor.ShouldOfferManualInteraction(interactable)
                || !IsInRange(interactable)
                || !interactable.CanInteract(gameObject))
            {
                return false;
            }

            string label = interactable.GetInteractionLabel(gameObject);
            // An empty label marks the target as not interactable right now.
            if (string.IsNullOrEmpty(label)) return false;

            // Active state is stored as a Component, so non-component implementations cannot run.
            Component component = interactable as Component;
            if (component == null) return false;

            // Selects the started target even if it was not the nearest, so feedback and indicator
            // follow it.
            SetNearestInteractable(interactable);
            playerSpeechBubble?.ClearMatureWildPlantTarget(false);
            float baseDuration = Mathf.Max(0f, interactable.GetInteractionDuration(gameObject));
            float resolvedDuration = ResolveInteractionDuration(baseDuration);
            // Hold-mode starts and continuous targets may repeat; e.g. auto-complete on with an
            // ordinary target gives false, so one press completes once.
            bool allowsHeldRepeat = requiresContinuousInput || interactable is IContinuousWorldInteractable;
            // A base duration of 0 or a multiplier of 0 skips the timed path entirely.
            if (resolvedDuration <= 0f)
                return CompleteImmediateInteraction(interactable, component, label, allowsHeldRepeat);

            activeComponent = component;
            activeLabel = label;
            activeDuration = resolvedDuration;
            activeElapsed = 0f;
            // Captured once at start, so it decides which delta time UpdateActiveInteraction adds.
            activeUsesUnscaledTime = UsesUnscaledTime(interactable);
            activeRequiresContinuousInput = requiresContinuousInput;
            activeAllowsHeldRepeat = allowsHeldRepeat;
            showActiveProgress = ShouldDisplayProgress(resolvedDuration);
            interactionStartPosition = transform.position;
            // Stops the motor so the player does not immediately exceed movementCancelDistance.
            motor?.Stop();
            if (showActiveProgress) progressView?.Show(activeLabel, 0f);
            else progressView?.Hide();
            SoundManager.TryPlaySfx(interactionStartedSound);
            debug.Log(this, nameof(CharacterInteraction),
                $"Started '{activeLabel}' ({activeDuration:F2}s) with {activeComponent.name}.");
            InteractionStarted?.Invoke(this, interactable);
            return true;
        }

        /// <summary>
        /// Unlike normal starts, skips ShouldOfferManualInteraction and CanInteract; the completion
        /// callback alone decides success and must be non-null, and the label must contain
        /// non-whitespace.
        /// </summary>
        public bool TryStartScriptedInteraction(IWorldInteractable interactable, string label, float baseDuration, Func<bool> completion)
        {
            repeatComponent = null;
            if (IsInteracting
                || interactable == null
                || completion == null
                || !IsInRange(interactable)
                || string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            if (interactable is not Component component || component == null) return false;

            SetNearestInteractable(interactable);
            playerSpeechBubble?.ClearMatureWildPlantTarget(false);
            float resolvedDuration = ResolveInteractionDuration(Mathf.Max(0f, baseDuration));
            // Zero duration runs the callback at once with no events, sounds or progress bar.
            if (resolvedDuration <= 0f) return completion();

            activeComponent = component;
            activeLabel = label;
            activeDuration = resolvedDuration;
            activeElapsed = 0f;
            activeUsesUnscaledTime = UsesUnscaledTime(interactable);
            // Scripted interactions always need held input, and CompleteInteraction never queues a
            // repeat for them.
            activeRequiresContinuousInput = true;
            showActiveProgress = ShouldDisplayProgress(resolvedDuration);
            activeScriptedCompletion = completion;
            interactionStartPosition = transform.position;
            motor?.Stop();
            if (showActiveProgress) progressView?.Show(activeLabel, 0f);
            else progressView?.Hide();
            SoundManager.TryPlaySfx(interactionStartedSound);
            debug.Log(this, nameof(CharacterInteraction),
                $"Started scripted '{activeLabel}' ({activeDuration:F2}s) with {activeComponent.name}.");
            InteractionStarted?.Invoke(this, interactable);
            return true;
        }


        /// <summary>
        /// Example: base 2 s with multiplier 0.75 gives 1.5 s; negative bases become 0 before
        /// scaling.
        /// </summary>
        public float ResolveInteractionDuration(float baseDuration)
        {
            return Mathf.Max(0f, baseDuration) * InteractionDurationMultiplier;
        }
        /// <summary>
        /// Unscaled interactions keep progressing when Time.timeScale is 0.
        /// </summary>
        public static bool UsesUnscaledTime(IWorldInteractable interactable)
        {
            return interactable is IUnscaledWorldInteraction;
        }

        /// <summary>
        /// Hand pickups with a hand-motion component play an animation and finish in its callback;
        /// otherwise Interact runs now. Returns true once the animation starts, before Interact has
        /// run.
        /// </summary>
        private bool CompleteImmediateInteraction(
            IWorldInteractable interactable,
            Component component,
            string label,
            bool allowsHeldRepeat)
        {
            progressView?.Hide();
            if (handMotion == null) handMotion = GetComponent<CharacterInteractionHandMotion>();
            if (interactable is IHandPickupInteractable pickup && handMotion != null)
            {
                // Pending fields are set before the call so the callback's identity check in
                // CompletePendingImmediateInteraction can match.
                pendingImmediateComponent = component;
                pendingImmediateLabel = label;
                pendingImmediateAllowsHeldRepeat = allowsHeldRepeat;
                if (handMotion.TryPlayPickup(pickup, completed => CompletePendingImmediateInteraction(component, completed)))
                {
                    motor?.Stop();
                    return true;
                }
                // The animation did not start, so fall back to completing immediately.
                ClearPendingImmediateInteraction();
            }

            return FinishImmediateInteraction(interactable, component, label, allowsHeldRepeat);
        }

        private bool FinishImmediateInteraction(
            IWorldInteractable interactable,
            Component component,
            string label,
            bool allowsHeldRepeat)
        {
            // A repeat is kept only when the interaction succeeded, may repeat, input is still
            // held and the target still accepts the player.
            bool completed = interactable.Interact(gameObject);
            bool retainContinuation = completed
                && allowsHeldRepeat
                && continueRequested
                && component != null
                && interactable.CanInteract(gameObject);
            repeatComponent = retainContinuation ? component : null;
            if (completed) SoundManager.TryPlaySfx(interactionCompletedSound);
            debug.Log(this, nameof(CharacterInteraction),
                $"Completed immediate '{label}' with result {(completed ? "success" : "failed")}.");
            return completed;
        }

        /// <summary>
        /// Ignores callbacks for a pickup that was cancelled or replaced, since the pending
        /// component no longer matches.
        /// </summary>
        private void CompletePendingImmediateInteraction(Component expectedComponent, bool returned)
        {
            if (pendingImmediateComponent != expectedComponent) return;
            string label = pendingImmediateLabel;
            bool allowsHeldRepeat = pendingImmediateAllowsHeldRepeat;
            IWorldInteractable interactable = expectedComponent as IWorldInteractable;
            // Cleared before finishing so IsInteracting is false while Interact runs; range and
            // availability are rechecked because time passed during the animation.
            ClearPendingImmediateInteraction();
            if (!returned || interactable == null || !IsInRange(interactable) || !interactable.CanInteract(gameObject))
            {
                debug.Log(this, nameof(CharacterInteraction), $"Cancelled immediate pickup '{label}' before completion.");
                return;
            }
            FinishImmediateInteraction(interactable, expectedComponent, label, allowsHeldRepeat);
        }

        /// <summary>
        /// Invokes InteractionEnded before clearing, so handlers still see ActiveInteractable;
        /// timed and pending cancellations each log and play the cancel sound.
        /// </summary>
        public void CancelInteraction()
        {
            bool hadActive = activeComponent != null;
            bool hadPending = pendingImmediateComponent != null;
            IWorldInteractable activeInteractable = activeComponent as IWorldInteractable;
            string cancelledLabel = activeLabel;
            // A cancelled interaction never restarts on its own.
            repeatComponent = null;
            if (hadActive) InteractionEnded?.Invoke(this, activeInteractable, false);
            ClearActiveInteraction();
            if (hadPending)
            {
                string pendingLabel = pendingImmediateLabel;
                ClearPendingImmediateInteraction();
                // Stops the pickup animation; its callback is then ignored by the identity check.
                handMotion?.CancelPickup();
                SoundManager.TryPlaySfx(interactionCancelledSound);
                debug.Log(this, nameof(CharacterInteraction), $"Cancelled '{pendingLabel}'.");
            }
            if (!hadActive) return;
            SoundManager.TryPlaySfx(interactionCancelledSound);
            debug.Log(this, nameof(CharacterInteraction), $"Cancelled '{cancelledLabel}'.");
        }

        public bool IsWithinInteractionRange(Transform target)
        {
            return target != null && IsWithinInteractionRangeAt(target.position);
        }

        /// <summary>
        /// With a sensor the target decides its own reach; without one, distance to
        /// InteractionTransform is compared against InteractionRange.
        /// </summary>
        public bool IsWithinInteractionRange(IWorldInteractable target)
        {
            EnsureSensor();
            return target != null
                ? sensor != null ? sensor.IsWithinRange(target, MovementPlane) : IsWithinInteractionRange(target.InteractionTransform)
                : false;
        }

        /// <summary>
        /// Falls back to the player position when the target or its transform is missing, and to
        /// the target's pivot when no sensor exists.
        /// </summary>
        public Vector3 ResolveInteractionPoint(IWorldInteractable target)
        {
            if (target == null || target.InteractionTransform == null) return transform.position;
            EnsureSensor();
            return sensor != null ? sensor.ResolveClosestPoint(target, MovementPlane) : target.InteractionTransform.position;
        }

        public Vector3 ResolveIndicatorPoint(IWorldInteractable target)
        {
            return ResolveIndicatorPoint(target, UsesPivotIndicator(target));
        }

        /// <summary>
        /// WaterPond is excluded outright and opt-in targets use the pivot; otherwise any mesh
        /// renderer that is not part of the indicator's own visual means pivot, while sprite-only
        /// targets use the closest point.
        /// </summary>
        public static bool UsesPivotIndicator(IWorldInteractable target)
        {
            if (target == null || target is WaterPond) return false;
            if (target is IWorldInteractionPivotIndicator) return true;
            if (target is not Component component) return false;

            InteractionTargetIndicator indicator = ResolveTargetIndicator(target);
            Transform indicatorVisual = indicator != null && indicator.VisualRoot != null
                ? indicator.VisualRoot.transform
                : null;
            // Renderers are searched under the indicator object when one exists, else under the
            // target itself.
            Transform searchRoot = indicator != null ? indicator.transform : component.transform;
            foreach (MeshRenderer renderer in searchRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || IsIndicatorVisual(renderer.transform, indicatorVisual)) continue;
                return true;
            }
            foreach (SkinnedMeshRenderer renderer in searchRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || IsIndicatorVisual(renderer.transform, indicatorVisual)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sensor-based when possible; otherwise a plain planar distance against InteractionRange.
        /// </summary>
        public bool IsWithinInteractionRangeAt(Vector3 worldPosition)
        {
            EnsureSensor();
            return sensor != null
                ? sensor.IsWithinRange(worldPosition, MovementPlane)
                : MovementPlaneDistance(transform.position, worldPosition) <= InteractionRange;
        }

        /// <summary>
        /// On the XZ plane it walks to an interactable hit by the ray, else to where the ray meets
        /// the horizontal plane at the player's height. In 2D it walks to the closest hit
        /// interactable, else to the closest hit point. It does nothing without a camera.
        /// </summary>
        public void MoveToScreenPoint(Vector2 screenPosition)
        {
            EnsureSensor();
            Camera camera = sensor != null ? sensor.WorldCamera : worldCamera;
            if (camera == null) return;
            Ray ray = camera.ScreenPointToRay(screenPosition);
            if (MovementPlane == ExplorationMovementPlane.WorldXZ)
            {
                IWorldInteractable target = FindInteractableAlongRay(ray);
                if (target != null) motor?.SetDestination(target.InteractionTransform.position);
                else
                {
                    Plane plane = new Plane(Vector3.up, transform.position);
                    if (plane.Raycast(ray, out float distance)) motor?.SetDestination(ray.GetPoint(distance));
                }
                return;
            }

            LayerMask mask = sensor != null ? sensor.TargetLayers : raycastMask;
            // The ray is limited to 500 world units.
            RaycastHit2D[] hits = Physics2D.GetRayIntersectionAll(ray, 500f, mask);
            // Sorted by ascending distance so the closest interactable wins.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                IWorldInteractable target = FindInteractable(hits[i].collider);
                if (target != null)
                {
                    motor?.SetDestination(target.InteractionTransform.position);
                    return;
                }
            }
            // No interactable hit: walk to the closest surface point instead.
            if (hits.Length > 0) motor?.SetDestination(hits[0].point);
        }

        /// <summary>
        /// Same picking rules as MoveToScreenPoint, returning the target instead of moving.
        /// </summary>
        public IWorldInteractable FindInteractableAtScreenPoint(Vector2 screenPosition)
        {
            EnsureSensor();
            Camera camera = sensor != null ? sensor.WorldCamera : worldCamera;
            if (camera == null) return null;
            Ray ray = camera.ScreenPointToRay(screenPosition);
            if (MovementPlane == ExplorationMovementPlane.WorldXZ) return FindInteractableAlongRay(ray);

            LayerMask mask = sensor != null ? sensor.TargetLayers : raycastMask;
            RaycastHit2D[] hits = Physics2D.GetRayIntersectionAll(ray, 500f, mask);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                IWorldInteractable target = FindInteractable(hits[i].collider);
                if (target != null) return target;
            }
            return null;
        }

        /// <summary>
        /// Cancels on released input (hold mode), movement past the threshold, lost range or lost
        /// availability; otherwise it adds time and completes once progress reaches 1.
        /// </summary>
        private void UpdateActiveInteraction()
        {
            IWorldInteractable interactable = activeComponent as IWorldInteractable;
            bool scriptedInteraction = activeScriptedCompletion != null;
            bool movedTooFar = MovementPlaneDistance(interactionStartPosition, transform.position) > movementCancelDistance;
            bool lostRange = interactable == null || !IsInRange(interactable);
            // A destroyed or missing target counts as unavailable; scripted interactions skip
            // CanInteract.
            bool lostAvailability = interactable == null || (!scriptedInteraction && !interactable.CanInteract(gameObject));
            if ((activeRequiresContinuousInput && !continueRequested)
                || movedTooFar
                || lostRange
                || lostAvailability)
            {
                // The log re-evaluates the checks so each cancel reason can be read.
                debug.Log(this, nameof(CharacterInteraction), $"Cancelling '{activeLabel}': continue={continueRequested}, " +
                    $"moved={movedTooFar}, target={interactable != null}, " +
                    $"inRange={interactable != null && IsInRange(interactable)}, " +
                    $"canInteract={scriptedInteraction || (interactable != null && interactable.CanInteract(gameObject))}.");
                CancelInteraction();
                return;
            }

            // Example: duration 1.5 s and elapsed 0.9 s give progress 0.6; the frame that pushes
            // elapsed to 1.5 or more completes.
            activeElapsed += activeUsesUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            float progress = activeDuration <= 0f ? 1f : Mathf.Clamp01(activeElapsed / activeDuration);
            if (showActiveProgress) progressView?.Show(activeLabel, progress);
            if (progress >= 1f) CompleteInteraction();
        }

        /// <summary>
        /// Range is checked once more at completion; short-circuiting means Interact is only called
        /// when the target is in range and still accepts the player.
        /// </summary>
        private void CompleteInteraction()
        {
            IWorldInteractable interactable = activeComponent as IWorldInteractable;
            Component component = activeComponent;
            string label = activeLabel;
            Func<bool> scriptedCompletion = activeScriptedCompletion;
            bool allowsHeldRepeat = activeAllowsHeldRepeat;
            bool scripted = scriptedCompletion != null;
            bool completed = interactable != null && IsInRange(interactable)
                && (scripted ? scriptedCompletion() : interactable.CanInteract(gameObject) && interactable.Interact(gameObject));
            // Scripted completions never queue a held-input repeat.
            bool retainContinuation = !scripted & completed
                && allowsHeldRepeat
                && continueRequested
                && component != null
                && interactable != null
                && interactable.CanInteract(gameObject);
            // Update restarts this target on the next frame through the public hold-mode start.
            repeatComponent = retainContinuation ? component : null;
            // Raised before clearing so handlers still see the active state.
            InteractionEnded?.Invoke(this, interactable, completed);
            ClearActiveInteraction();
            if (completed) SoundManager.TryPlaySfx(interactionCompletedSound);
            debug.Log(this, nameof(CharacterInteraction), $"Completed '{label}' with result {(completed ? "success" : "failed")}.");
        }

        /// <summary>
        /// Lets other code ask whether a given target is queued for a held-input restart.
        /// </summary>
        public bool IsContinuationPending(IWorldInteractable interactable)
        {
            return repeatComponent != null &&
                   interactable is Component component &&
                   component == repeatComponent;
        }

        /// <summary>
        /// The queue is cleared before restarting, so a failed restart is not retried.
        /// </summary>
        private bool TryRestartCompletedInteraction()
        {
            if (repeatComponent == null) return false;
            IWorldInteractable nextInteractable = repeatComponent as IWorldInteractable;
            repeatComponent = null;
            return nextInteractable != null && TryStartInteraction(nextInteractable);
        }

        /// <summary>
        /// Also hides the progress bar; the defaults match a fresh component.
        /// </summary>
        private void ClearActiveInteraction()
        {
            activeComponent = null;
            activeLabel = string.Empty;
            activeDuration = 0f;
            activeElapsed = 0f;
            activeUsesUnscaledTime = false;
            activeRequiresContinuousInput = true;
            activeAllowsHeldRepeat = false;
            showActiveProgress = false;
            activeScriptedCompletion = null;
            progressView?.Hide();
        }

        private void ClearPendingImmediateInteraction()
        {
            pendingImmediateComponent = null;
            pendingImmediateLabel = string.Empty;
            pendingImmediateAllowsHeldRepeat = false;
        }

        /// <summary>
        /// Returns null only if no sensor could be found or added.
        /// </summary>
        private IWorldInteractable FindNearest()
        {
            EnsureSensor();
            return sensor != null ? sensor.FindNearest(gameObject, MovementPlane) : null;
        }

        /// <summary>
        /// For the same target it refreshes the bubble and repositions the indicator, which keeps
        /// up with moving targets. For a new target it turns off the old feedback, indicator and
        /// bubble, then applies the new ones. ReferenceEquals ignores Unity's destroyed-object
        /// equality.
        /// </summary>
        private void SetNearestInteractable(IWorldInteractable interactable)
        {
            if (ReferenceEquals(nearestInteractable, interactable))
            {
                RefreshMatureWildPlantSpeechBubble(interactable);

                if (nearestTargetIndicator != null)
                {
                    if (interactable != null) nearestTargetIndicator.ShowAt(ResolveIndicatorPoint(interactable, nearestTargetIndicatorUsesPivot));
                    else nearestTargetIndicator.SetVisible(false);
                }
                return;
            }

            SetSelectionFeedback(nearestInteractable, false);
            if (nearestTargetIndicator != null) nearestTargetIndicator.SetVisible(false);
            playerSpeechBubble?.ClearMatureWildPlantTarget(false);

            nearestInteractable = interactable;
            SetSelectionFeedback(nearestInteractable, true);
            RefreshMatureWildPlantSpeechBubble(nearestInteractable);

            nearestTargetIndicator = ResolveTargetIndicator(interactable);
            // The pivot decision is cached per target change, since UsesPivotIndicator scans
            // renderers.
            nearestTargetIndicatorUsesPivot = nearestTargetIndicator != null
                && UsesPivotIndicator(interactable);
            if (nearestTargetIndicator != null)
            {
                nearestTargetIndicator.ShowAt(ResolveIndicatorPoint(interactable, nearestTargetIndicatorUsesPivot));
            }
        }

        private void RefreshMatureWildPlantSpeechBubble(IWorldInteractable interactable)
        {
            // Fetched lazily in case the bubble component was added after Awake.
            if (playerSpeechBubble == null) playerSpeechBubble = GetComponent<PlayerInteractionSpeechBubble>();
            if (playerSpeechBubble == null) return;

            WildPlantGatherable plant = ResolveWildPlant(interactable);
            // Only a mature plant is shown; anything else clears the bubble's target.
            playerSpeechBubble.SetMatureWildPlantTarget(plant != null && plant.IsMature ? plant : null);
        }

        /// <summary>
        /// Looks on the target itself, then its parents, then its children, including inactive
        /// ones.
        /// </summary>
        private static WildPlantGatherable ResolveWildPlant(IWorldInteractable interactable)
        {
            if (interactable is WildPlantGatherable directPlant) return directPlant;
            if (interactable is not Component component || component == null) return null;

            WildPlantGatherable plant = component.GetComponent<WildPlantGatherable>();
            if (plant == null) plant = component.GetComponentInParent<WildPlantGatherable>();
            if (plant == null) plant = component.GetComponentInChildren<WildPlantGatherable>(true);
            return plant;
        }

        private static void SetSelectionFeedback(IWorldInteractable interactable, bool selected)
        {
            // Skips destroyed components, which Unity's overloaded equality reports as null.
            if (interactable is Component component && component == null) return;
            if (interactable is IWorldInteractionSelectionFeedback feedback) feedback.SetInteractionSelected(selected);
        }

        private Vector3 ResolveIndicatorPoint(IWorldInteractable target, bool usePivot)
        {
            // Non-pivot targets use the sensor's closest point; pivot targets use the indicator's
            // position, then the target pivot, then the player.
            if (!usePivot) return ResolveInteractionPoint(target);
            InteractionTargetIndicator indicator = ResolveTargetIndicator(target);
            if (indicator != null) return indicator.transform.position;
            return target != null && target.InteractionTransform != null ? target.InteractionTransform.position : transform.position;
        }

        private static bool IsIndicatorVisual(Transform candidate, Transform indicatorVisual)
        {
            // True for the indicator visual itself or any of its descendants.
            return candidate != null && indicatorVisual != null && (candidate == indicatorVisual || candidate.IsChildOf(indicatorVisual));
        }

        private static InteractionTargetIndicator ResolveTargetIndicator(IWorldInteractable interactable)
        {
            // Targets the sensor would not offer for manual interaction never get an indicator.
            if (!CharacterInteractionSensor.ShouldOfferManualInteraction(interactable)) return null;
            if (interactable is not Component component || component == null) return null;
            InteractionTargetIndicator indicator = component.GetComponent<InteractionTargetIndicator>();
            if (indicator == null) indicator = component.GetComponentInParent<InteractionTargetIndicator>();
            if (indicator == null) indicator = component.GetComponentInChildren<InteractionTargetIndicator>(true);
            return indicator;
        }

        private IWorldInteractable FindInteractableAlongRay(Ray ray)
        {
            EnsureSensor();
            return sensor != null ? sensor.FindAlongRay(ray) : null;
        }

        /// <summary>
        /// Lazily resolves the sensor; a newly added one gets the fallback range, camera (or
        /// Camera.main) and mask.
        /// </summary>
        private void EnsureSensor()
        {
            if (sensor != null) return;
            sensor = GetComponent<CharacterInteractionSensor>();
            if (sensor != null) return;

            sensor = gameObject.AddComponent<CharacterInteractionSensor>();
            sensor.Configure(interactionRange, worldCamera != null ? worldCamera : Camera.main, raycastMask);
        }

        /// <summary>
        /// Walks the collider's own object and its parents and returns the first IWorldInteractable
        /// component.
        /// </summary>
        private static IWorldInteractable FindInteractable(Collider2D collider)
        {
            if (collider == null) return null;
            Component[] components = collider.GetComponentsInParent<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] is IWorldInteractable interactable) return interactable;
            }
            return null;
        }

        private float MovementPlaneDistance(Vector3 a, Vector3 b)
        {
            return MovementPlaneUtility.Distance(a, b, MovementPlane);
        }

        private bool IsInRange(IWorldInteractable interactable)
        {
            return IsWithinInteractionRange(interactable);
        }

        /// <summary>
        /// Unselected drawing needs debug settings to allow it; selected drawing also runs when the
        /// settings are missing.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false)) DrawDebugGizmos();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true)) DrawDebugGizmos();
        }

        /// <summary>
        /// Draws the range circle, a line along the facing direction (down without a motor), and a
        /// line to the active target.
        /// </summary>
        private void DrawDebugGizmos()
        {
            Gizmos.color = new Color(0.25f, 1f, 0.55f, 0.85f);
            MovementPlaneUtility.DrawWireCircle(transform.position, InteractionRange, MovementPlane, 64);
            Vector3 facing = MovementPlaneUtility.PlanarDirectionToWorld(
                motor != null ? motor.FacingDirection : Vector2.down, MovementPlane);
            Gizmos.DrawLine(transform.position, transform.position + facing * InteractionRange);
            if (activeComponent != null) Gizmos.DrawLine(transform.position, activeComponent.transform.position);
        }
    }
}
