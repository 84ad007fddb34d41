/*
 * Keeps HUD panels hidden through a CanvasGroup while a tutorial holds a lock, and reveals them
 * when a step unlocks them. All instances share static state: a registry of known panels, a set of
 * lock owners keyed by instance ID, and a flag recording that the HUD was released.
 * BeginTutorialLock hides every registered panel. EndTutorialLock drops one owner, and when the
 * last owner is gone it unlocks everything. Individual panels can be unlocked, or queried, by
 * GameObject path, with "(Clone)" suffixes ignored. Unlock either snaps to the authored look or
 * plays a DOTween reveal, which is staggered per child when a LayoutGroup is present.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Tutorials
{
    // Attach to HUD panels. They stay hidden until a tutorial step unlocks them.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial HUD Unlockable")]
    public sealed class TutorialHudUnlockable : MonoBehaviour
    {
        /// <summary>
        /// In play mode RefreshRegistry rebuilds this from loaded scene objects, so it also holds
        /// inactive panels that never ran Awake.
        /// </summary>
        private static readonly HashSet<TutorialHudUnlockable> Registered =
            new HashSet<TutorialHudUnlockable>();
        /// <summary>
        /// Because this is a set, repeated BeginTutorialLock calls from one owner count once, and a
        /// single EndTutorialLock releases that owner.
        /// </summary>
        private static readonly HashSet<int> TutorialLockOwners =
            new HashSet<int>();
        /// <summary>
        /// Set by UnlockAll and cleared by BeginTutorialLock; while it is false in play mode, new
        /// panels start locked even when no owner is registered.
        /// </summary>
        private static bool tutorialHudUnlockReleased;

        /// <summary>
        /// Original child scales, kept so the staggered reveal can animate from zero and every
        /// immediate state can restore them.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> authoredChildScales =
            new Dictionary<Transform, Vector3>();
        private CanvasGroup canvasGroup;
        private Sequence revealSequence;
        /// <summary>
        /// These authored values are captured once by EnsureInitialized, and both the locked and
        /// unlocked states are rebuilt from them.
        /// </summary>
        private Vector3 authoredScale = Vector3.one;
        private float authoredAlpha = 1f;
        private bool authoredInteractable = true;
        private bool authoredBlocksRaycasts = true;
        private bool initialized;
        private bool unlocked = true;
        /// <summary>
        /// Lets OnEnable tell a panel unlocked during an active lock apart from one that should be
        /// locked again.
        /// </summary>
        private bool explicitlyUnlockedDuringTutorial;

        [SerializeField]
        private float revealDuration = 0.22f;
        [SerializeField]
        private float punchDuration = 0.24f;
        [SerializeField]
        private float punchStrength = 0.14f;
        [SerializeField]
        private int punchVibrato = 8;
        [SerializeField, Range(0f, 1f)]
        private float punchElasticity = 0.75f;
        [SerializeField, Tooltip("挂载在 Grid/Horizontal/Vertical Layout Group 上时，各直属子元素开始解锁动画的间隔。")]
        private float childRevealInterval = 0.08f;

        public bool IsUnlocked => unlocked;
        public CanvasGroup CanvasGroup => canvasGroup;
        /// <summary>
        /// Negative inspector values read as 0 here, and the reveal logic uses these getters.
        /// </summary>
        public float RevealDuration => Mathf.Max(0f, revealDuration);
        public float PunchDuration => Mathf.Max(0f, punchDuration);
        public bool UsesSequentialChildReveal =>
            GetComponent<LayoutGroup>() != null;

        /// <summary>
        /// Runs before the first scene loads on entering play mode, clearing static state that can
        /// survive between sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ResetRuntimeState()
        {
            Registered.Clear();
            TutorialLockOwners.Clear();
            tutorialHudUnlockReleased = false;
        }

        private void Awake()
        {
            EnsureInitialized();
            Registered.Add(this);
            // On first wake the panel immediately matches the global lock state, without
            // animating.
            if (RequiresTutorialLock())
                LockForTutorial();
            else
                ApplyUnlockedImmediately();
        }

        private void OnEnable()
        {
            EnsureInitialized();
            Registered.Add(this);
            // A panel unlocked mid-tutorial stays unlocked when re-enabled; otherwise its last
            // state is applied instantly, because disabling already stopped any reveal.
            if (RequiresTutorialLock() &&
                !explicitlyUnlockedDuringTutorial)
                LockForTutorial();
            else if (unlocked)
                ApplyUnlockedImmediately();
            else
                ApplyLockedImmediately();
        }

        private void OnDisable()
        {
            // The reveal is killed without completing, so a half-scaled panel is corrected by the
            // next immediate apply.
            KillReveal();
        }

        private void OnDestroy()
        {
            KillReveal();
            Registered.Remove(this);
        }

        public void Unlock()
        {
            Unlock(true);
        }

        public void Unlock(bool animate)
        {
            EnsureInitialized();
            Registered.Add(this);
            unlocked = true;
            // This is true only when the unlock happens while some owner still holds a lock.
            explicitlyUnlockedDuringTutorial =
                TutorialLockOwners.Count > 0;
            KillReveal();
            // Because && binds tighter than ||, the last condition means both durations are zero;
            // any listed case snaps straight to the authored state.
            if (!animate || !Application.isPlaying || !isActiveAndEnabled ||
                RevealDuration <= 0f && PunchDuration <= 0f)
            {
                ApplyUnlockedImmediately();
                return;
            }

            // The panel starts fully transparent but already takes input and raycasts, so it is
            // usable during the reveal.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = authoredInteractable;
            canvasGroup.blocksRaycasts = authoredBlocksRaycasts;
            // SetUpdate(true) runs on unscaled time, so the reveal still plays while
            // Time.timeScale is 0; SetLink kills it when the GameObject is disabled.
            revealSequence = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDisable);
            // The staggered path is taken only when a LayoutGroup exists and at least one child is
            // active; otherwise the whole panel animates below.
            if (UsesSequentialChildReveal &&
                PrepareLayoutChildrenForReveal())
            {
                AnimateLayoutChildren();
                revealSequence.OnComplete(CompleteReveal);
                return;
            }
            // The panel grows from 72% of its authored scale, so (1,1,1) starts at
            // (0.72,0.72,0.72) and eases back to full size while fading to the authored alpha.
            transform.localScale = authoredScale * 0.72f;
            if (RevealDuration > 0f)
            {
                revealSequence.Append(
                    transform.DOScale(authoredScale, RevealDuration)
                        .SetEase(Ease.OutBack));
                revealSequence.Join(
                    canvasGroup.DOFade(authoredAlpha, RevealDuration)
                        .SetEase(Ease.OutQuad));
            }
            else
            {
                transform.localScale = authoredScale;
                canvasGroup.alpha = authoredAlpha;
            }
            // The punch follows the scale-in and is proportional to the authored scale; strength
            // 0.14 on scale 1 punches x and y by 0.14 and leaves z alone.
            if (PunchDuration > 0f && punchStrength > 0f)
            {
                revealSequence.Append(
                    transform.DOPunchScale(
                        new Vector3(
                            authoredScale.x * punchStrength,
                            authoredScale.y * punchStrength,
                            0f),
                        PunchDuration,
                        Mathf.Max(1, punchVibrato),
                        Mathf.Clamp01(punchElasticity)));
            }

            // Completion snaps everything to the authored values, clearing any leftover offset
            // from the punch.
            revealSequence.OnComplete(CompleteReveal);
        }

        public static void BeginTutorialLock(UnityEngine.Object owner)
        {
            // A null owner is ignored; clearing the released flag makes panels created later start
            // locked too.
            if (owner == null)
                return;

            tutorialHudUnlockReleased = false;
            TutorialLockOwners.Add(owner.GetInstanceID());
            RefreshRegistry();
            foreach (TutorialHudUnlockable unlockable in Registered)
            {
                if (unlockable != null)
                    unlockable.LockForTutorial();
            }
        }

        public static void EndTutorialLock(
            UnityEngine.Object owner,
            bool animate)
        {
            // Only an owner that actually holds a lock can end it, so unknown or repeated calls do
            // nothing.
            if (owner == null ||
                !TutorialLockOwners.Remove(owner.GetInstanceID()))
                return;

            // While other owners remain, the HUD stays locked.
            if (TutorialLockOwners.Count == 0)
                UnlockAll(animate);
        }

        public static void UnlockAll(bool animate)
        {
            // Setting the released flag lets panels created afterwards start unlocked; the loop
            // runs over a copy, so it does not depend on Registered staying unchanged while Unlock
            // runs.
            tutorialHudUnlockReleased = true;
            RefreshRegistry();
            var snapshot =
                new List<TutorialHudUnlockable>(Registered);
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i] != null)
                    snapshot[i].Unlock(animate);
            }
        }

        public static int UnlockByGameObjectPath(
            string configuredPath,
            bool animate = true)
        {
            // Returns how many panels were unlocked, and a blank path returns 0. Several panels
            // can match one path: "Hud/Coins" matches both "Canvas/Hud/Coins" and
            // "Popup/Hud/Coins".
            string normalized =
                NormalizeGameObjectPath(configuredPath);
            if (string.IsNullOrEmpty(normalized))
                return 0;

            RefreshRegistry();
            int unlocked = 0;
            var snapshot =
                new List<TutorialHudUnlockable>(Registered);
            for (int i = 0; i < snapshot.Count; i++)
            {
                TutorialHudUnlockable candidate = snapshot[i];
                if (candidate == null)
                    continue;
                if (!MatchesGameObjectPath(
                        candidate.transform,
                        normalized))
                    continue;

                candidate.Unlock(animate);
                unlocked++;
            }

            return unlocked;
        }

        // Match by GameObject path first so a runtime duplicate or UI
        // instance can receive the authored state; fall back to the
        // instance itself only when it lives in a scene.
        public static bool UnlockConfiguredReference(
            TutorialHudUnlockable configuredReference,
            bool animate = true)
        {
            if (configuredReference == null)
                return false;

            if (UnlockByGameObjectPath(
                    BuildGameObjectPath(
                        configuredReference.transform),
                    animate) > 0)
                return true;

            // The instance itself is used only when it lives in a scene; a prefab asset returns
            // false.
            if (!configuredReference.gameObject.scene.IsValid())
                return false;

            configuredReference.Unlock(animate);
            return true;
        }

        /// <summary>
        /// A null owner is allowed. Otherwise the shortcut is refused if the owner or any ancestor
        /// carries a locked panel.
        /// </summary>
        public static bool AllowsShortcutFor(Component shortcutOwner)
        {
            if (shortcutOwner == null)
                return true;

            for (Transform current = shortcutOwner.transform;
                current != null;
                current = current.parent)
            {
                TutorialHudUnlockable[] ancestors =
                    current.GetComponents<TutorialHudUnlockable>();
                for (int i = 0; i < ancestors.Length; i++)
                {
                    if (ancestors[i] != null && !ancestors[i].IsUnlocked)
                        return false;
                }
            }

            return true;
        }

        public static bool AllowsShortcutByGameObjectPath(
            string configuredPath)
        {
            // A blank path allows the shortcut. Otherwise it returns false as soon as any matching
            // panel is locked, and a path that matches nothing allows it.
            string normalized =
                NormalizeGameObjectPath(configuredPath);
            if (string.IsNullOrEmpty(normalized))
                return true;

            RefreshRegistry();
            foreach (TutorialHudUnlockable candidate in Registered)
            {
                if (candidate == null)
                    continue;
                if (!MatchesGameObjectPath(
                        candidate.transform,
                        normalized))
                    continue;
                if (!candidate.IsUnlocked)
                    return false;
            }

            return true;
        }

        private void LockForTutorial()
        {
            EnsureInitialized();
            unlocked = false;
            // Clearing the explicit flag makes a later OnEnable keep the panel locked.
            explicitlyUnlockedDuringTutorial = false;
            KillReveal();
            ApplyLockedImmediately();
        }

        /// <summary>
        /// Adds a CanvasGroup if the object lacks one; the authored scale and alpha are the values
        /// present at the first call.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized)
                return;

            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();

            authoredScale = transform.localScale;
            authoredAlpha = canvasGroup.alpha;
            authoredInteractable = canvasGroup.interactable;
            authoredBlocksRaycasts = canvasGroup.blocksRaycasts;
            initialized = true;
        }

        /// <summary>
        /// Hidden panels keep their authored scale, and their children's, so layouts do not shift;
        /// only alpha and input are turned off.
        /// </summary>
        private void ApplyLockedImmediately()
        {
            if (canvasGroup == null)
                return;

            RestoreAuthoredChildScales();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            transform.localScale = authoredScale;
        }

        private void ApplyUnlockedImmediately()
        {
            if (canvasGroup == null)
                return;
            RestoreAuthoredChildScales();
            canvasGroup.alpha = authoredAlpha;
            canvasGroup.interactable = authoredInteractable;
            canvasGroup.blocksRaycasts = authoredBlocksRaycasts;
            transform.localScale = authoredScale;
        }

        private void KillReveal()
        {
            revealSequence?.Kill(false);
            revealSequence = null;
        }

        /// <summary>
        /// A lock is needed while any owner holds one, or in play mode until UnlockAll has run; in
        /// edit mode with no owners, panels stay visible.
        /// </summary>
        private static bool RequiresTutorialLock()
        {
            if (TutorialLockOwners.Count > 0)
                return true;

            return Application.isPlaying && !tutorialHudUnlockReleased;
        }

        /// <summary>
        /// A child's scale is recorded only the first time it is seen, so a child left part-way by
        /// an interrupted reveal is not stored at that partial size. Returns false when no child is
        /// active.
        /// </summary>
        private bool PrepareLayoutChildrenForReveal()
        {
            RemoveDestroyedChildScaleEntries();
            bool hasChildren = false;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }

                if (!authoredChildScales.ContainsKey(child))
                {
                    authoredChildScales.Add(
                        child,
                        child.localScale);
                }

                child.localScale = Vector3.zero;
                hasChildren = true;
            }

            if (!hasChildren)
                return false;

            // The parent shows at full size and alpha here, because the children carry the whole
            // animation.
            transform.localScale = authoredScale;
            canvasGroup.alpha = authoredAlpha;
            return true;
        }

        /// <summary>
        /// Each active child starts one interval after the previous one; with interval 0.08 and
        /// three children the starts are 0, 0.08 and 0.16. Inactive children do not advance the
        /// start time.
        /// </summary>
        private void AnimateLayoutChildren()
        {
            float start = 0f;
            float scaleDuration = RevealDuration;
            float punchDuration = PunchDuration;
            float interval = Mathf.Max(0f, childRevealInterval);
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }
                if (!authoredChildScales.TryGetValue(
                        child,
                        out Vector3 childScale))
                {
                    continue;
                }

                if (scaleDuration > 0f)
                {
                    revealSequence.Insert(
                        start,
                        child.DOScale(childScale, scaleDuration)
                            .SetEase(Ease.OutBack));
                }
                else
                {
                    // With a zero scale duration, a callback sets the final scale at the child's
                    // start time instead of tweening.
                    revealSequence.InsertCallback(
                        start,
                        () =>
                        {
                            if (child != null)
                                child.localScale = childScale;
                        });
                }
                if (punchDuration > 0f && punchStrength > 0f)
                {
                    // A child's punch begins once its own scale tween ends.
                    revealSequence.Insert(
                        start + scaleDuration,
                        child.DOPunchScale(
                            new Vector3(
                                childScale.x * punchStrength,
                                childScale.y * punchStrength,
                                0f),
                            punchDuration,
                            Mathf.Max(1, punchVibrato),
                            Mathf.Clamp01(punchElasticity)));
                }

                start += interval;
            }
        }

        /// <summary>
        /// Clearing the handle first keeps KillReveal from touching a sequence that has already
        /// finished.
        /// </summary>
        private void CompleteReveal()
        {
            revealSequence = null;
            ApplyUnlockedImmediately();
        }

        private void RestoreAuthoredChildScales()
        {
            if (authoredChildScales.Count == 0)
                return;

            foreach (KeyValuePair<Transform, Vector3> pair
                     in authoredChildScales)
            {
                if (pair.Key != null)
                {
                    pair.Key.localScale = pair.Value;
                }
            }

            RemoveDestroyedChildScaleEntries();
        }

        /// <summary>
        /// Unity's overloaded == makes a destroyed Transform compare equal to null. Entries are
        /// collected first because removing from a dictionary while enumerating it throws.
        /// </summary>
        private void RemoveDestroyedChildScaleEntries()
        {
            if (authoredChildScales.Count == 0)
            {
                return;
            }

            var destroyed = new List<Transform>();
            foreach (KeyValuePair<Transform, Vector3> pair
                     in authoredChildScales)
            {
                if (pair.Key == null)
                    destroyed.Add(pair.Key);
            }

            for (int i = 0; i < destroyed.Count; i++)
                authoredChildScales.Remove(destroyed[i]);
        }

        private static void CollectLoadedUnlockables()
        {
            TutorialHudUnlockable[] loaded =
                Resources.FindObjectsOfTypeAll<TutorialHudUnlockable>();
            foreach (TutorialHudUnlockable candidate in loaded)
            {
                if (candidate == null)
                    continue;
                if (!candidate.gameObject.scene.IsValid())
                    continue;

                candidate.EnsureInitialized();
                Registered.Add(candidate);
            }

            Registered.RemoveWhere(candidate => candidate == null);
        }

        private static void RefreshRegistry()
        {
            // In edit mode the registry is only pruned of destroyed entries and is never rebuilt.
            if (Application.isPlaying)
                CollectLoadedUnlockables();
            else
                Registered.RemoveWhere(candidate => candidate == null);
        }

        private static bool MatchesGameObjectPath(
            Transform candidate,
            string normalizedConfiguredPath)
        {
            string actualPath = BuildGameObjectPath(candidate);
            // Matches either the full path or a suffix at a "/" boundary, so "Panel" matches
            // "Canvas/Panel" but not "Canvas/MyPanel".
            return string.Equals(
                       actualPath,
                       normalizedConfiguredPath,
                       StringComparison.Ordinal) ||
                actualPath.EndsWith(
                    "/" + normalizedConfiguredPath,
                    StringComparison.Ordinal);
        }

        private static string BuildGameObjectPath(Transform target)
        {
            if (target == null)
                return string.Empty;

            // Walks the parents from leaf to root and then reverses, so "Coins(Clone)" under
            // "Canvas" yields "Canvas/Coins".
            var segments = new List<string>();
            Transform current = target;
            while (current != null)
            {
                segments.Add(
                    NormalizePathSegment(current.name));
                current = current.parent;
            }

            segments.Reverse();
            return string.Join("/", segments);
        }

        private static string NormalizeGameObjectPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            // Backslashes become slashes and empty or blank segments are dropped, so " Canvas\\Hud
            // (Clone)/" becomes "Canvas/Hud".
            string[] segments = path.Replace('\\', '/').Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            var normalized = new List<string>();
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = NormalizePathSegment(segments[i]);
                if (!string.IsNullOrEmpty(segment))
                    normalized.Add(segment);
            }

            return string.Join("/", normalized);
        }

        private static string NormalizePathSegment(string segment)
        {
            // Null becomes empty; one trailing "(Clone)" is removed and the remaining text is
            // trimmed.
            string normalized = segment?.Trim() ?? string.Empty;
            if (normalized.EndsWith(
                    "(Clone)",
                    StringComparison.Ordinal))
            {
                normalized = normalized.Substring(
                    0,
                    normalized.Length - "(Clone)".Length)
                    .TrimEnd();
            }

            return normalized;
        }
    }
}
