/*
 * Animates the title-screen slot machine. Each reel cycles through plant icons built from the
 * configured plants and then the registry, while the head, paws and side plants bob, sway and
 * pulse around a captured rest pose. On enable it captures that pose, seeds a random generator,
 * builds the candidate pool, sizes one ReelCycleState per reel and gives each reel a shuffled
 * order. It then starts one realtime coroutine per non-null reel when there are at least two
 * candidates. Each coroutine advances its reel every rollInterval and reshuffles after showing as
 * many combinations as there are candidates. On disable the coroutines stop and the rest pose is
 * written back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Farming;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Presentation orchestrator for the title plant machine. Named scene children own
    /// visible decoration; this component advances the slot reels and applies a light
    /// bob to the head, paws and side plants.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Title Plant Slot Machine")]
    public sealed class TitlePlantSlotMachineView : MonoBehaviour
    {
        /// <summary>
        /// Seconds between combinations, in unscaled time. It is also the base delay before a
        /// reel's first roll.
        /// </summary>
        [SerializeField, Min(0.1f)]
        private float rollInterval = 0.42f;
        /// <summary>
        /// Added once per reel index to the first delay. With 0.42 and 0.11, reels 0, 1 and 2 first
        /// roll at 0.42, 0.53 and 0.64 seconds.
        /// </summary>
        [SerializeField, Min(0f)]
        private float reelStagger = 0.11f;
        [SerializeField]
        private List<PlantHybridSlotReelView> reels = new List<PlantHybridSlotReelView>(3);
        /// <summary>
        /// Placed first in the candidate pool. A plant that is also in the registry appears only
        /// once, at its configured position.
        /// </summary>
        [SerializeField]
        private List<PlantDefinition> configuredPlants = new List<PlantDefinition>();

        [Header("参考图装饰")]
        [SerializeField]
        private RectTransform mascotHead;
        [SerializeField]
        private RectTransform leftPaw;
        [SerializeField]
        private RectTransform rightPaw;
        [SerializeField]
        private RectTransform leftPlant;
        [SerializeField]
        private RectTransform rightPlant;
        /// <summary>
        /// Amplitude of the head bob, in anchored-position units.
        /// </summary>
        [SerializeField, Min(0f)]
        private float mascotBobDistance = 4f;
        /// <summary>
        /// Angular rate of the bob's sine. A value of 1.25 gives a period of about 5 seconds (2π /
        /// 1.25).
        /// </summary>
        [SerializeField, Min(0f)]
        private float mascotBobSpeed = 1.25f;

        /// <summary>
        /// Icon and name pairs indexed by ReelCycleState.Order entries, rebuilt by
        /// BuildCandidatePool.
        /// </summary>
        private readonly List<PlantCandidate> candidates = new List<PlantCandidate>();
        /// <summary>
        /// One state per reel, kept the same length as reels by EnsureStateCount.
        /// </summary>
        private readonly List<ReelCycleState> reelStates = new List<ReelCycleState>(3);
        /// <summary>
        /// Per-instance generator. PrepareReel falls back to UnityEngine.Random when this is null.
        /// </summary>
        private System.Random random;
        /// <summary>
        /// Rest values captured on enable. Update always offsets from them, so motion cannot
        /// accumulate, and RestoreDecorationPose writes them back.
        /// </summary>
        private Vector2 mascotHeadRestPosition;
        private Quaternion leftPawRestRotation;
        private Quaternion rightPawRestRotation;
        private Vector3 leftPlantRestScale;
        private Vector3 rightPlantRestScale;
        /// <summary>
        /// Gates Update and RestoreDecorationPose so the rest values are used only after a capture.
        /// </summary>
        private bool decorationPoseCaptured;

        /// <summary>Visible reels, in left-to-right order.</summary>
        public IReadOnlyList<PlantHybridSlotReelView> Reels => reels;

        /// <summary>Explicit plant candidates, placed ahead of the PlantRegistry entries.</summary>
        public IReadOnlyList<PlantDefinition> ConfiguredPlants => configuredPlants;

        /// <summary>Seconds shown on each completed combination.</summary>
        public float RollInterval => rollInterval;

        /// <summary>Progressive start delay between the reels.</summary>
        public float ReelStagger => reelStagger;

        /// <summary>Mascot head that bobs up and down.</summary>
        public RectTransform MascotHead => mascotHead;

        /// <summary>Left/right paws that sway slightly.</summary>
        public RectTransform LeftPaw => leftPaw;
        /// <summary>
        /// Right paw, which sways mirrored to the left one.
        /// </summary>
        public RectTransform RightPaw => rightPaw;

        private void OnEnable()
        {
            // In edit mode everything is skipped, so no coroutines run and no pose is changed.
            if (!Application.isPlaying)
                return;

            CaptureDecorationPose();
            // Multiplication binds before XOR. Mixing in the instance ID gives different seeds to
            // machines enabled in the same tick. A negative result is still a valid System.Random
            // seed.
            random = new System.Random(Environment.TickCount * 397 ^ GetInstanceID());
            BuildCandidatePool();
            EnsureStateCount();
            for (int i = 0; i < reels.Count; i++)
            {
                PrepareReel(i, keepFirstCandidate: -1);
                // With one candidate or none the reel is prepared but never rolls, since every
                // roll would show the same thing.
                if (reels[i] != null && candidates.Count > 1)
                    StartCoroutine(RollReel(i));
            }
        }

        private void OnDisable()
        {
            if (!Application.isPlaying)
                return;

            // Ends every reel loop. The next OnEnable starts fresh loops with new shuffles.
            StopAllCoroutines();
            RestoreDecorationPose();
        }

        private void Update()
        {
            if (!Application.isPlaying || !decorationPoseCaptured)
                return;

            // Unscaled time keeps the decoration moving even when Time.timeScale is zero.
            float time = Time.unscaledTime;
            // The head swings between minus and plus mascotBobDistance. With 4, it moves up to 4
            // units each way.
            float offset = Mathf.Sin(time * mascotBobSpeed) * mascotBobDistance;
            if (mascotHead != null)
                mascotHead.anchoredPosition = mascotHeadRestPosition + (Vector2.up * offset);
            if (leftPaw != null)
                leftPaw.localRotation = leftPawRestRotation * Quaternion.Euler(0f, 0f, Mathf.Sin(time * 1.7f) * 2.5f);
            if (rightPaw != null)
                rightPaw.localRotation = rightPawRestRotation * Quaternion.Euler(0f, 0f, -Mathf.Sin((time * 1.7f) + 0.5f) * 2.5f);
            if (leftPlant != null)
                leftPlant.localScale = leftPlantRestScale * (1f + (Mathf.Sin((time * 1.15f) + 0.8f) * 0.025f));
            if (rightPlant != null)
                rightPlant.localScale = rightPlantRestScale * (1f + (Mathf.Sin((time * 1.1f) + 2.1f) * 0.025f));
        }

        private void OnValidate()
        {
            // Reapplies the same lower bounds as the Min attributes and drops null entries from
            // both inspector lists.
            rollInterval = Mathf.Max(0.1f, rollInterval);
            reelStagger = Mathf.Max(0f, reelStagger);
            mascotBobDistance = Mathf.Max(0f, mascotBobDistance);
            mascotBobSpeed = Mathf.Max(0f, mascotBobSpeed);
            reels.RemoveAll(reel => reel == null);
            configuredPlants.RemoveAll(plant => plant == null);
        }

        /// <summary>Assigns reels, plant candidates and the optional decoration references.</summary>
        public void ConfigureReferences(
            IReadOnlyList<PlantHybridSlotReelView> valueReels,
            IReadOnlyList<PlantDefinition> valuePlants,
            RectTransform valueMascotHead = null,
            RectTransform valueLeftPaw = null,
            RectTransform valueRightPaw = null,
            RectTransform valueLeftPlant = null,
            RectTransform valueRightPlant = null)
        {
            // Null and duplicate reels are skipped, keeping first-seen order; the plant list below
            // follows the same rule. The candidate pool is not rebuilt here; that happens in
            // OnEnable or RefreshPreview.
            reels.Clear();
            if (valueReels != null)
            {
                for (int i = 0; i < valueReels.Count; i++)
                {
                    PlantHybridSlotReelView reel = valueReels[i];
                    if (reel != null && !reels.Contains(reel))
                        reels.Add(reel);
                }
            }

            configuredPlants.Clear();
            if (valuePlants != null)
            {
                for (int i = 0; i < valuePlants.Count; i++)
                {
                    PlantDefinition plant = valuePlants[i];
                    if (plant != null && !configuredPlants.Contains(plant))
                        configuredPlants.Add(plant);
                }
            }

            mascotHead = valueMascotHead;
            leftPaw = valueLeftPaw;
            rightPaw = valueRightPaw;
            leftPlant = valueLeftPlant;
            rightPlant = valueRightPlant;
        }

        /// <summary>Rebuilds the pool and redistributes Mature icons across visible reels.</summary>
        [ContextMenu("刷新植物预览")]
        public void RefreshPreview()
        {
            BuildCandidatePool();
            // With an empty pool the reels keep whatever candidates they already have.
            if (candidates.Count == 0)
                return;

            for (int reelIndex = 0; reelIndex < reels.Count; reelIndex++)
            {
                PlantHybridSlotReelView reel = reels[reelIndex];
                if (reel == null)
                    continue;

                List<Sprite> caseIcons = new List<Sprite>(candidates.Count);
                List<string> names = new List<string>(candidates.Count);
                for (int i = 0; i < candidates.Count; i++)
                {
                    // Each reel gets the whole pool rotated by its index. With candidates A, B and
                    // C, reel 0 gets A B C, reel 1 gets B C A and reel 2 gets C A B. No shuffle is
                    // done and reel states are left untouched.
                    PlantCandidate candidate = candidates[(i + reelIndex) % candidates.Count];
                    caseIcons.Add(candidate.Icon);
                    names.Add(candidate.Name);
                }

                reel.ConfigureDisplayCandidates(caseIcons, names);
            }
        }

        private IEnumerator RollReel(int reelIndex)
        {
            float startDelay = rollInterval + (reelIndex * reelStagger);
            if (startDelay > 0f)
                yield return new WaitForSecondsRealtime(startDelay);

            // The loop ends when the component is disabled or the reel list shrinks below this
            // index. A null reel ends only this reel's coroutine.
            while (isActiveAndEnabled && reelIndex < reels.Count)
            {
                PlantHybridSlotReelView reel = reels[reelIndex];
                if (reel == null)
                    yield break;

                ReelCycleState state = reelStates[reelIndex];
                if (state.NeedsReshuffle)
                {
                    // The reshuffle keeps the previous order's first entry at the front. State is
                    // re-read after PrepareReel, which calls EnsureStateCount and may resize the
                    // list.
                    int exceptIndex = state.Order.Count > 0 ? state.Order[0] : -1;
                    PrepareReel(reelIndex, exceptIndex);
                    state = reelStates[reelIndex];
                }

                reel.ShowNextCombination(true);
                state.Rolls++;
                // With 5 candidates, the reel is flagged after its fifth roll and reshuffled
                // before the sixth.
                if (state.Rolls >= candidates.Count)
                {
                    state.NeedsReshuffle = true;
                }

                yield return new WaitForSecondsRealtime(rollInterval);
            }
        }

        private void BuildCandidatePool()
        {
            candidates.Clear();
            // The shared set removes duplicates across both sources, so configured plants keep
            // their priority and later registry copies are skipped.
            HashSet<PlantDefinition> seen = new HashSet<PlantDefinition>();
            AddPlants(configuredPlants, seen);
            AddPlants(PlantRegistry.All, seen);
        }

        private void AddPlants(IReadOnlyList<PlantDefinition> plants, ISet<PlantDefinition> seen)
        {
            if (plants == null)
                return;

            for (int i = 0; i < plants.Count; i++)
            {
                PlantDefinition plant = plants[i];
                if (plant == null || !seen.Add(plant))
                    continue;

                // Uses the mature-stage sprite, falling back to the seed item's icon. Plants with
                // neither are left out of the pool.
                Sprite icon = plant.GetStageSprite(PlantStage.Mature);
                if (icon == null && plant.SeedItem != null)
                    icon = plant.SeedItem.Icon;
                if (icon != null)
                {
                    // Blank display names fall back to the asset name.
                    string name = string.IsNullOrWhiteSpace(plant.DisplayName)
                        ? plant.name
                        : plant.DisplayName;
                    candidates.Add(new PlantCandidate(icon, name));
                }
            }
        }

        private void EnsureStateCount()
        {
            // Pads or trims the states so they match reels one to one. Existing states keep their
            // order and counts.
            while (reelStates.Count < reels.Count)
                reelStates.Add(new ReelCycleState());
            while (reelStates.Count > reels.Count)
                reelStates.RemoveAt(reelStates.Count - 1);
        }

        private void CaptureDecorationPose()
        {
            mascotHeadRestPosition = mascotHead != null ? mascotHead.anchoredPosition : Vector2.zero;
            leftPawRestRotation = leftPaw != null ? leftPaw.localRotation : Quaternion.identity;
            rightPawRestRotation = rightPaw != null ? rightPaw.localRotation : Quaternion.identity;
            leftPlantRestScale = leftPlant != null ? leftPlant.localScale : Vector3.one;
            rightPlantRestScale = rightPlant != null ? rightPlant.localScale : Vector3.one;
            decorationPoseCaptured = true;
        }

        private void RestoreDecorationPose()
        {
            // Restores only after a capture, so a second disable writes nothing.
            if (!decorationPoseCaptured)
                return;

            if (mascotHead != null) mascotHead.anchoredPosition = mascotHeadRestPosition;
            if (leftPaw != null) leftPaw.localRotation = leftPawRestRotation;
            if (rightPaw != null) rightPaw.localRotation = rightPawRestRotation;
            if (leftPlant != null) leftPlant.localScale = leftPlantRestScale;
            if (rightPlant != null) rightPlant.localScale = rightPlantRestScale;
            // Clearing the flag also stops Update's motion until the next capture.
            decorationPoseCaptured = false;
        }

        private void PrepareReel(int reelIndex, int keepFirstCandidate)
        {
            if (reelIndex < 0 || reelIndex >= reels.Count)
                return;

            PlantHybridSlotReelView reel = reels[reelIndex];
            if (reel == null)
                return;

            EnsureStateCount();
            ReelCycleState state = reelStates[reelIndex];
            state.Order.Clear();

            // When keepFirstCandidate is a valid index it is pinned at position 0, and the shuffle
            // range then starts at 1.
            if (keepFirstCandidate >= 0 && keepFirstCandidate < candidates.Count)
                state.Order.Add(keepFirstCandidate);

            // The remaining indices are added in ascending order, skipping the pinned one, so each
            // index appears exactly once.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (i != keepFirstCandidate)
                    state.Order.Add(i);
            }

            // Fisher–Yates shuffle from the end, down to just above the lower bound. For example,
            // with 4 indices and none pinned, i runs 3, 2, 1 and each swaps with a random j in [0,
            // i].
            for (int i = state.Order.Count - 1; i > (keepFirstCandidate >= 0 ? 1 : 0); i--)
            {
                int swapIndex = random != null
                    ? random.Next(keepFirstCandidate >= 0 ? 1 : 0, i + 1)
                    : UnityEngine.Random.Range(keepFirstCandidate >= 0 ? 1 : 0, i + 1);
                int temporary = state.Order[i];
                state.Order[i] = state.Order[swapIndex];
                state.Order[swapIndex] = temporary;
            }

            List<Sprite> icons = new List<Sprite>(state.Order.Count);
            List<string> names = new List<string>(state.Order.Count);
            for (int i = 0; i < state.Order.Count; i++)
            {
                PlantCandidate candidate = candidates[state.Order[i]];
                icons.Add(candidate.Icon);
                names.Add(candidate.Name);
            }

            // The reel receives icons and names in shuffled order. The roll count and reshuffle
            // flag then reset for the new cycle.
            reel.ConfigureDisplayCandidates(icons, names);
            state.Rolls = 0;
            state.NeedsReshuffle = false;
        }

        /// <summary>
        /// Immutable icon and name pair for one pool entry.
        /// </summary>
        private readonly struct PlantCandidate
        {
            public PlantCandidate(Sprite icon, string name)
            {
                Icon = icon;
                Name = name;
            }

            public Sprite Icon { get; }
            public string Name { get; }
        }

        /// <summary>
        /// Mutable per-reel cycle data. Order maps reel positions to candidate indices, Rolls
        /// counts combinations since the last shuffle, and NeedsReshuffle is set once Rolls reaches
        /// the pool size.
        /// </summary>
        private sealed class ReelCycleState
        {
            public int Rolls;
            public bool NeedsReshuffle;
            public readonly List<int> Order = new List<int>();
        }
    }
}
