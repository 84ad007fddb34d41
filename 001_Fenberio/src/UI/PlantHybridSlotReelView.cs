/*
 * Drives a slot-machine style reel that previews hybrid seed outcomes from two parent plants in a
 * vertical column of result slots (eight in play mode). Configure fills the labels with each
 * parent's part terms for one part kind. ConfigureCombinationCandidates builds and shuffles the
 * head/body/root combinations and lays them out around a centre slot. Each ShowNextCombination
 * call advances both the logical candidate index and the physical centre slot, then scrolls the
 * column by one step. ShowFinal or BindOutput then puts the produced seed into whichever slot is
 * centred. One tween field is shared by every animation, so any new animation or reset cancels the
 * one running.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Slot Reel")]
    public sealed class PlantHybridSlotReelView : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text leftProbabilityLabel;
        [SerializeField] private TMP_Text rightProbabilityLabel;
        [SerializeField] private TMP_Text contentLabel;
        [SerializeField] private CanvasGroup contentGroup;
        [SerializeField] private HotbarSlotView resultSlot;
        /// <summary>
        /// Index 0 ends up holding resultSlot whenever EnsureEightResultSlots has to insert it; the
        /// remaining entries are clones made at runtime or slots supplied through
        /// ConfigureResultSlots.
        /// </summary>
        [SerializeField] private List<HotbarSlotView> resultSlots = new List<HotbarSlotView>(8);
        [Tooltip("八个候选结果 Slot 在滚动方向上的间距。")]
        [SerializeField, Min(1f)] private float slotStep = 104f;

        private PlantHybridPartKind kind;
        /// <summary>
        /// Rich-text part terms for each parent, built by Configure and swapped into the content
        /// label by ShowCandidate.
        /// </summary>
        private string leftCandidate = string.Empty;
        private string rightCandidate = string.Empty;
        /// <summary>
        /// Filled either with up to eight head/body/root combinations or with arbitrary display
        /// entries, and read in its current (possibly shuffled) order.
        /// </summary>
        private readonly List<ResultCandidateVisual> combinationCandidates = new List<ResultCandidateVisual>(8);
        /// <summary>
        /// Logical position in combinationCandidates of the entry shown in the centre slot; it
        /// wraps modulo the candidate count.
        /// </summary>
        private int combinationCandidateIndex;
        /// <summary>
        /// Which physical slot is currently at the centre; it wraps modulo the slot count, so it
        /// can diverge from combinationCandidateIndex when the two counts differ.
        /// </summary>
        private int physicalCenterIndex;

        /// <summary>
        /// Display data for one reel entry; Head, Body and Root stay null for entries built by
        /// ConfigureDisplayCandidates.
        /// </summary>
        private readonly struct ResultCandidateVisual
        {
            public ResultCandidateVisual(
                Sprite icon,
                string name,
                string description,
                PlantHybridPartAsset head = null,
                PlantHybridPartAsset body = null,
                PlantHybridPartAsset root = null)
            {
                Icon = icon;
                Name = name;
                Description = description;
                Head = head;
                Body = body;
                Root = root;
            }

            public Sprite Icon { get; }

            public string Name { get; }

            public string Description { get; }

            public PlantHybridPartAsset Head { get; }

            public PlantHybridPartAsset Body { get; }

            public PlantHybridPartAsset Root { get; }
        }

        private RectTransform contentRect;
        /// <summary>
        /// Anchored position the content label returns to after a bounce; it is captured in
        /// ResolveContentReferences.
        /// </summary>
        private Vector2 contentRestPosition;
        /// <summary>
        /// The single tween slot shared by the content bounce and the slot scroll; every animation
        /// kills it before storing a new one.
        /// </summary>
        private Tween tickTween;
        public PlantHybridPartKind Kind => kind;
        public TMP_Text ContentLabel => contentLabel;
        /// <summary>
        /// Reading this runs EnsureEightResultSlots, which can clone slots in play mode.
        /// </summary>
        public HotbarSlotView ResultSlot => GetCenteredResultSlot();
        public IReadOnlyList<HotbarSlotView> ResultSlots => resultSlots;
        public int CombinationCandidateCount => combinationCandidates.Count;
        /// <summary>
        /// Candidate names in their current shuffled order joined with "|", for example "A|B|C"; it
        /// is empty when there are no candidates.
        /// </summary>
        public string CandidateOrderSignature
        {
            get
            {
                string[] names = new string[combinationCandidates.Count];
                for (int index = 0; index < combinationCandidates.Count; index++)
                {
                    names[index] = combinationCandidates[index].Name;
                }

                return string.Join("|", names);
            }
        }

        private void Awake()
        {
            // Slots must exist before the content references are resolved, because
            // EnsureEightResultSlots may also add the mask.
            EnsureEightResultSlots();
            ResolveContentReferences();
        }

        private void OnDestroy()
        {
            // The tweens are also linked to this GameObject; this explicit kill covers the tween
            // that was stored last.
            tickTween?.Kill();
        }

        /// <summary>
        /// Passing null for valueResultSlot lets EnsureEightResultSlots fall back to the first
        /// HotbarSlotView found under this object.
        /// </summary>
        public void ConfigureReferences(TMP_Text title, TMP_Text leftProbability, TMP_Text rightProbability,
            TMP_Text content, CanvasGroup group, HotbarSlotView valueResultSlot = null)
        {
            titleLabel = title;
            leftProbabilityLabel = leftProbability;
            rightProbabilityLabel = rightProbability;
            contentLabel = content;
            contentGroup = group;
            resultSlot = valueResultSlot;
            EnsureEightResultSlots();
            ResolveContentReferences();
        }

        /// <summary>
        /// Null and duplicate entries are dropped, the first remaining slot becomes resultSlot, the
        /// column is topped up with clones of it, and positions are recomputed around the current
        /// centre index.
        /// </summary>
        public void ConfigureResultSlots(IReadOnlyList<HotbarSlotView> slots, float valueSlotStep)
        {
            resultSlots.Clear();
            if (slots != null)
            {
                for (int index = 0; index < slots.Count; index++)
                {
                    if (slots[index] != null && !resultSlots.Contains(slots[index]))
                    {
                        resultSlots.Add(slots[index]);
                    }
                }
            }

            resultSlot = resultSlots.Count > 0 ? resultSlots[0] : null;
            // Clamped to at least 1 so that the layout never collapses all slots onto one point.
            slotStep = Mathf.Max(1f, valueSlotStep);
            EnsureEightResultSlots();
            ArrangeResultSlots();
            ResolveContentReferences();
        }

        /// <summary>
        /// Switches the view to one part kind and compares both parents' terms for that kind,
        /// showing parent A's terms first without animation.
        /// </summary>
        public void Configure(
            PlantHybridPartKind valueKind,
            PlantDefinition left,
            PlantDefinition right,
            float leftChance,
            float rightChance,
            PlantHybridizationSettings settings)
        {
            kind = valueKind;
            if (titleLabel != null)
            {
                titleLabel.text = GetKindLabel(kind);
            }
            if (leftProbabilityLabel != null)
            {
                // The chance is clamped to 0..1 and printed as a percent with at most one decimal:
                // 0.375 gives "37.5", and 1.2 gives "100".
                leftProbabilityLabel.text = $"亲本 A  {Mathf.Clamp01(leftChance) * 100f:0.#}%";
            }
            if (rightProbabilityLabel != null)
            {
                rightProbabilityLabel.text = $"亲本 B  {Mathf.Clamp01(rightChance) * 100f:0.#}%";
            }

            leftCandidate = BuildPlantTerms(left, kind, settings);
            rightCandidate = BuildPlantTerms(right, kind, settings);
            ShowCandidate(true, false);
        }

        /// <summary>
        /// Builds every head/body/root mix of the two parents, shuffles it, and resets the reel so
        /// that the first shuffled entry is centred; an invalid preview clears the view instead.
        /// </summary>
        public void ConfigureCombinationCandidates(PlantHybridPreview preview, PlantHybridizationSettings settings, int initialOffset = 0)
        {
            combinationCandidates.Clear();

            if (!preview.IsValid)
            {
                Clear();
                return;
            }

            // Each bit of index picks a parent for one part, with 0 meaning left and 1 meaning
            // right: bit 4 picks the head, bit 2 the body and bit 1 the root. For example, 5
            // (binary 101) gives a right head, a left body and a right root.
            for (int index = 0; index < 8; index++)
            {
                PlantHybridPartAsset head = (index & 4) == 0 ? preview.Left.HeadPartAsset : preview.Right.HeadPartAsset;
                PlantHybridPartAsset body = (index & 2) == 0 ? preview.Left.BodyPartAsset : preview.Right.BodyPartAsset;
                PlantHybridPartAsset root = (index & 1) == 0 ? preview.Left.RootPartAsset : preview.Right.RootPartAsset;
                // A combination with any missing part is skipped, so the list can hold fewer than
                // eight entries.
                if (head == null || body == null || root == null)
                {
                    continue;
                }

                // The fallback icon follows whichever parent supplied the body.
                PlantDefinition visualSource = (index & 2) == 0 ? preview.Left : preview.Right;
                combinationCandidates.Add(new ResultCandidateVisual(
                    ResolveCandidateIcon(head, body, root, visualSource, settings),
                    BuildCandidateName(head, body, root, settings),
                    BuildCombination(head, body, root, settings),
                    head,
                    body,
                    root));
            }

            // initialOffset is only mixed into the shuffle seed; it does not shift the starting
            // index.
            ShuffleCandidates(initialOffset, preview);

            combinationCandidateIndex = combinationCandidates.Count > 0 ? 0 : 0;
            physicalCenterIndex = 0;
            PopulateResultSlots();
            ArrangeResultSlots();
            ShowCurrentCombination(false);
        }

        /// <summary>
        /// Shows caller-supplied icons and names without shuffling; the icon list sets the count,
        /// and a missing name becomes empty.
        /// </summary>
        public void ConfigureDisplayCandidates(IReadOnlyList<Sprite> icons, IReadOnlyList<string> names)
        {
            tickTween?.Kill();
            combinationCandidates.Clear();

            int count = icons != null ? icons.Count : 0;
            for (int index = 0; index < count; index++)
            {
                Sprite icon = icons[index];
                string itemName = names != null && index < names.Count ? names[index] : string.Empty;
                // Entries with neither an icon nor a non-blank name are dropped.
                if (icon == null && string.IsNullOrWhiteSpace(itemName))
                {
                    continue;
                }

                combinationCandidates.Add(new ResultCandidateVisual(icon, itemName, itemName));
            }

            combinationCandidateIndex = 0;
            physicalCenterIndex = 0;
            PopulateResultSlots();
            ArrangeResultSlots();
            ShowCurrentCombination(false);
        }

        /// <summary>
        /// Resets the reel to empty and writes the message into the content label and into slot 0,
        /// which is the centre slot once physicalCenterIndex is back at 0.
        /// </summary>
        public void Clear(string message = "等待投入")
        {
            tickTween?.Kill();
            leftCandidate = string.Empty;
            rightCandidate = string.Empty;
            combinationCandidates.Clear();
            combinationCandidateIndex = 0;
            physicalCenterIndex = 0;
            if (leftProbabilityLabel != null)
            {
                leftProbabilityLabel.text = string.Empty;
            }

            if (rightProbabilityLabel != null)
            {
                rightProbabilityLabel.text = string.Empty;
            }

            if (contentLabel != null)
            {
                contentLabel.text = message;
            }

            EnsureEightResultSlots();
            for (int index = 0; index < resultSlots.Count; index++)
            {
                HotbarSlotView slot = resultSlots[index];
                // The slot is unbound from any container by passing none and a predicate that
                // rejects every item.
                slot.BindInventorySlot(0, null, _ => false, null, null);
                slot.SetDisplay(null, index == 0 ? message : string.Empty, string.Empty);
            }
            ResetContentTransform();
        }

        /// <summary>
        /// Swaps the content label between the two parents' terms; when animated, the text drops 16
        /// units, fades to 0.35 and springs back over 0.08 s.
        /// </summary>
        public void ShowCandidate(bool left, bool animate)
        {
            if (contentLabel == null)
            {
                return;
            }

            contentLabel.text = left ? leftCandidate : rightCandidate;
            if (!animate)
            {
                ResetContentTransform();
                return;
            }

            tickTween?.Kill();
            if (contentRect != null)
            {
                // Snapping to the rest position before re-resolving means the rest position is
                // recaptured correctly, and not at the offset of an interrupted bounce.
                contentRect.anchoredPosition = contentRestPosition;
            }
            ResolveContentReferences();
            if (contentRect != null)
            {
                contentRect.anchoredPosition = contentRestPosition + Vector2.down * 16f;
            }
            if (contentGroup != null)
            {
                contentGroup.alpha = 0.35f;
            }

            // SetUpdate(true) runs the sequence on unscaled time, so the bounce still plays while
            // the game's time scale is zero.
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            if (contentRect != null)
            {
                sequence.Join(contentRect.DOAnchorPos(contentRestPosition, 0.08f, false).SetEase(Ease.OutQuad));
            }

            if (contentGroup != null)
            {
                sequence.Join(contentGroup.DOFade(1f, 0.08f));
            }

            tickTween = sequence.SetLink(gameObject);
        }

        /// <summary>
        /// Both indices step forward together. For example, with five candidates and eight slots,
        /// candidate 4 wraps to 0 while physical slot 7 wraps to 0 independently.
        /// </summary>
        public void ShowNextCombination(bool animate)
        {
            if (combinationCandidates.Count == 0)
            {
                return;
            }

            combinationCandidateIndex = (combinationCandidateIndex + 1) % combinationCandidates.Count;
            if (resultSlots.Count > 0)
            {
                physicalCenterIndex = (physicalCenterIndex + 1) % resultSlots.Count;
            }
            ShowCurrentCombination(animate);
        }

        /// <summary>
        /// Shows the produced seed: its genome's part lines when it has a genome, otherwise the
        /// parts of the plant registered for that seed, otherwise the waiting text.
        /// </summary>
        public void ShowFinal(ItemDefinition seed, PlantHybridizationSettings settings)
        {
            string combination = BuildGenomeCombination(seed != null ? seed.HybridGenome : null, settings);
            if (string.IsNullOrWhiteSpace(combination))
            {
                combination = BuildPlantCombination(seed != null ? PlantRegistry.FindBySeed(seed) : null, settings);
            }
            if (contentLabel != null)
            {
                contentLabel.text = combination;
            }

            HotbarSlotView centerSlot = GetCenteredResultSlot();
            if (centerSlot != null)
            {
                centerSlot.BindInventorySlot(0, null, _ => false, null, null);
                // Only the centred slot receives the seed, with a fixed "x1" count; the other
                // slots keep whatever they last showed.
                centerSlot.SetDisplay(seed != null ? seed.Icon : null, seed != null ? seed.DisplayName : string.Empty, seed != null ? "x1" : string.Empty);
                centerSlot.SetHoverItem(seed);
            }
            ResetContentTransform();
        }

        /// <summary>
        /// An index outside the container, or an empty stack, clears the view with the claimed
        /// message instead of showing a seed.
        /// </summary>
        public void BindOutput(InventoryContainer output, int index, PlantHybridizationSettings settings, System.Action<int> quickWithdraw = null)
        {
            ItemStack stack = output != null && index >= 0 && index < output.SlotCount ? output.GetSlot(index) : null;
            if (stack == null || stack.IsEmpty)
            {
                Clear("已领取");
                return;
            }

            ShowFinal(stack.Item, settings);
            // This rebinds the centred slot to the real output slot, replacing the detached
            // binding ShowFinal made, so that quickWithdraw can act on it.
            GetCenteredResultSlot()?.BindInventorySlot(index, output, _ => false, null, quickWithdraw);
        }

        /// <summary>
        /// With no candidates, a placeholder entry supplies the label text. The non-animated path
        /// repopulates the slots at once, while the animated path leaves that to the end of the
        /// tick.
        /// </summary>
        private void ShowCurrentCombination(bool animate)
        {
            if (contentLabel == null && resultSlots.Count == 0)
            {
                return;
            }

            ResultCandidateVisual candidate = combinationCandidates.Count > 0
                ? combinationCandidates[combinationCandidateIndex]
                : new ResultCandidateVisual(null, "等待投入", "等待投入");

            if (contentLabel != null)
            {
                contentLabel.text = candidate.Description;
            }

            if (!animate)
            {
                PopulateResultSlots();
                ResetContentTransform();
                return;
            }

            AnimateTick();
        }

        /// <summary>
        /// Moves every slot up by one slotStep over 0.08 s; when the move finishes, positions and
        /// contents are rebuilt from the already advanced physicalCenterIndex.
        /// </summary>
        private void AnimateTick()
        {
            tickTween?.Kill();
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            for (int index = 0; index < resultSlots.Count; index++)
            {
                RectTransform slotRect = resultSlots[index] != null ? resultSlots[index].RectTransform : null;
                if (slotRect != null)
                {
                    sequence.Join(slotRect
                        .DOAnchorPosY(slotRect.anchoredPosition.y + slotStep, 0.08f, false)
                        .SetEase(Ease.Linear));
                }
            }

            // The slot that was one step below the centre is now at the centre, matching the
            // advanced index. ArrangeResultSlots snaps the slot that scrolled off the top back to
            // the bottom, and PopulateResultSlots gives it its new candidate.
            sequence.OnComplete(() =>
            {
                ArrangeResultSlots();
                PopulateResultSlots();
            });
            tickTween = sequence.SetLink(gameObject);
        }


        /// <summary>
        /// If no CanvasGroup is assigned, one on the content label is used, and the label's current
        /// anchored position becomes the rest position.
        /// </summary>
        private void ResolveContentReferences()
        {
            contentRect = contentLabel != null ? contentLabel.rectTransform : null;
            if (contentGroup == null && contentLabel != null)
            {
                contentGroup = contentLabel.GetComponent<CanvasGroup>();
            }

            if (contentRect != null)
            {
                contentRestPosition = contentRect.anchoredPosition;
            }
        }

        /// <summary>
        /// A seed-stage sprite from a configured appearance mapping for this exact combination
        /// wins; otherwise the visual-source parent's seed icon is used, or null.
        /// </summary>
        private static Sprite ResolveCandidateIcon(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantDefinition visualSource,
            PlantHybridizationSettings settings)
        {
            if (settings != null && settings.TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping appearance))
            {
                Sprite sprite = appearance.ResolveStageSprite(PlantStage.Seed, false);
                if (sprite != null)
                {
                    return sprite;
                }
            }

            return visualSource != null && visualSource.SeedItem != null
                ? visualSource.SeedItem.Icon
                : null;
        }

        /// <summary>
        /// A configured non-blank name gets the seed suffix. Otherwise the three part names are
        /// joined with "×"; callers must pass non-null parts, because DisplayName is read on each
        /// of them.
        /// </summary>
        private static string BuildCandidateName(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantHybridizationSettings settings)
        {
            if (settings != null &&
                settings.TryGetCombinationDisplayName(head, body, root, out string configuredName) &&
                !string.IsNullOrWhiteSpace(configuredName))
            {
                return configuredName + "种子";
            }

            return head.DisplayName + "×" + body.DisplayName + "×" + root.DisplayName + "种子";
        }

        /// <summary>
        /// This kill also stops a scroll mid-way, and because its OnComplete then never runs,
        /// ArrangeResultSlots here snaps the slots back into their grid.
        /// </summary>
        private void ResetContentTransform()
        {
            tickTween?.Kill();
            if (contentRect != null)
            {
                contentRect.anchoredPosition = contentRestPosition;
            }

            if (contentGroup != null)
            {
                contentGroup.alpha = 1f;
            }
            ArrangeResultSlots();
        }

        /// <summary>
        /// Removes entries Unity treats as destroyed, falls back to a child HotbarSlotView
        /// (inactive ones included), and puts resultSlot first if it is missing from the list.
        /// </summary>
        private void EnsureEightResultSlots()
        {
            resultSlots.RemoveAll(slot => slot == null);
            if (resultSlot == null)
            {
                resultSlot = GetComponentInChildren<HotbarSlotView>(true);
            }
            if (resultSlot != null && !resultSlots.Contains(resultSlot))
            {
                resultSlots.Insert(0, resultSlot);
            }

            if (resultSlot == null)
            {
                return;
            }
            // Clones are made only in play mode and only up to eight; the names continue from the
            // current count, for example ResultSlot2.
            while (Application.isPlaying && resultSlots.Count < 8)
            {
                GameObject duplicate = Instantiate(resultSlot.gameObject, resultSlot.transform.parent);
                duplicate.name = $"ResultSlot{resultSlots.Count + 1}";
                resultSlots.Add(duplicate.GetComponent<HotbarSlotView>());
            }

            // The mask clips the scrolling slots to this object's rect.
            if (GetComponent<RectMask2D>() == null)
            {
                gameObject.AddComponent<RectMask2D>();
            }
        }

        /// <summary>
        /// Each slot shows the candidate offset from the current index by the slot's distance from
        /// the centre. For example, with 8 slots, centre 3 and 3 candidates at index 0, slot 1 is
        /// at relative -2, which gives candidate 1. Candidates therefore repeat when there are
        /// fewer of them than slots.
        /// </summary>
        private void PopulateResultSlots()
        {
            EnsureEightResultSlots();
            int count = resultSlots.Count;
            int center = count > 0 ? Mathf.Abs(physicalCenterIndex) % count : 0;
            for (int index = 0; index < resultSlots.Count; index++)
            {
                HotbarSlotView slot = resultSlots[index];
                slot.BindInventorySlot(0, null, _ => false, null, null);
                if (combinationCandidates.Count == 0)
                {
                    slot.ClearContent();
                    continue;
                }

                int relativeIndex = GetRelativeSlotIndex(index, center, count);
                int candidateIndex = PositiveModulo(combinationCandidateIndex + relativeIndex, combinationCandidates.Count);
                ResultCandidateVisual candidate = combinationCandidates[candidateIndex];
                slot.SetDisplay(candidate.Icon, candidate.Name, string.Empty);
                // The root part's range is passed along when a root exists; display-only entries
                // pass null for all three parts.
                slot.SetPreviewSeedPartIcons(
                    candidate.Head,
                    candidate.Body,
                    candidate.Root,
                    candidate.Root != null ? candidate.Root.Range : null);
            }
        }

        private HotbarSlotView GetCenteredResultSlot()
        {
            EnsureEightResultSlots();
            if (resultSlots.Count == 0)
            {
                return null;
            }

            // Abs keeps the index non-negative before the modulo.
            int center = Mathf.Abs(physicalCenterIndex) % resultSlots.Count;
            return resultSlots[center];
        }

        /// <summary>
        /// Re-anchors each slot at its parent's centre and stacks the slots vertically around the
        /// centre slot. For example, relative 2 with a step of 104 gives y = -208.
        /// </summary>
        private void ArrangeResultSlots()
        {
            if (resultSlots.Count == 0)
            {
                return;
            }

            int count = resultSlots.Count;
            int center = Mathf.Abs(physicalCenterIndex) % count;
            for (int index = 0; index < count; index++)
            {
                RectTransform rect = resultSlots[index] != null ? resultSlots[index].RectTransform : null;
                if (rect == null)
                {
                    continue;
                }

                int relativeIndex = GetRelativeSlotIndex(index, center, count);
                rect.anchorMin = Vector2.one * 0.5f;
                rect.anchorMax = Vector2.one * 0.5f;
                rect.pivot = Vector2.one * 0.5f;
                rect.anchoredPosition = new Vector2(0f, -relativeIndex * slotStep);
            }
        }

        /// <summary>
        /// Maps a slot to its signed distance from the centre, taking the shorter way round the
        /// wrap. For 8 slots the result lies in -3..4: index 0 with centre 6 gives (0-6) mod 8 = 2,
        /// and a raw 5 becomes -3.
        /// </summary>
        private static int GetRelativeSlotIndex(int index, int center, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            int relative = PositiveModulo(index - center, count);
            if (relative > count / 2)
            {
                relative -= count;
            }

            return relative;
        }

        /// <summary>
        /// Returns a non-negative remainder, so -2 mod 8 gives 6 instead of -2; a modulus of zero
        /// or below yields 0.
        /// </summary>
        private static int PositiveModulo(int value, int modulus)
        {
            if (modulus <= 0)
            {
                return 0;
            }
            int result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        private void ShuffleCandidates(int reelIndex, PlantHybridPreview valuePreview)
        {
            // The seed mixes a new Guid's hash with reelIndex and both parents' instance IDs, so
            // the order differs on every call, even for the same inputs; unchecked lets the
            // products wrap.
            int seed = unchecked((System.Guid.NewGuid().GetHashCode() * 31 + reelIndex * 7919) * 31 + (valuePreview.Left != null ? valuePreview.Left.GetInstanceID() : 0));
            seed = unchecked((seed * 31) + (valuePreview.Right != null ? valuePreview.Right.GetInstanceID() : 0));
            System.Random random = new System.Random(seed);
            // A Fisher–Yates pass in which each position swaps with a random index at or before
            // it.
            for (int index = combinationCandidates.Count - 1; index > 0; index--)
            {
                int swapIndex = random.Next(index + 1);
                ResultCandidateVisual value = combinationCandidates[index];
                combinationCandidates[index] = combinationCandidates[swapIndex];
                combinationCandidates[swapIndex] = value;
            }
        }

        /// <summary>
        /// The parts for the chosen kind are described using the plant's own ability range; a
        /// missing plant gives the waiting text.
        /// </summary>
        private static string BuildPlantTerms(PlantDefinition plant, PlantHybridPartKind valueKind, PlantHybridizationSettings settings)
        {
            return plant == null
                ? "等待投入"
                : BuildParts(GetPlantParts(plant, valueKind), settings, plant.Range);
        }

        private static string BuildPlantCombination(PlantDefinition plant, PlantHybridizationSettings settings)
        {
            return plant == null
                ? "等待投入"
                : BuildCombination(plant.HeadPartAssets, plant.BodyPartAssets, plant.RootPartAssets, settings);
        }

        private static string BuildGenomeCombination(PlantHybridGenome genome, PlantHybridizationSettings settings)
        {
            return genome != null
                ? BuildCombination(genome.HeadParts, genome.BodyParts, genome.RootParts, settings)
                : string.Empty;
        }

        /// <summary>
        /// Wraps single parts in one-element arrays so that candidates and full genomes share the
        /// same three-line layout.
        /// </summary>
        private static string BuildCombination(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantHybridizationSettings settings)
        {
            return BuildCombination(
                new[] { head },
                new[] { body },
                new[] { root },
                settings);
        }

        private static string BuildCombination(
            IReadOnlyList<PlantHybridPartAsset> heads,
            IReadOnlyList<PlantHybridPartAsset> bodies,
            IReadOnlyList<PlantHybridPartAsset> roots,
            PlantHybridizationSettings settings)
        {
            // Produces the head, body and root lines, in that order, separated by newlines.
            return string.Join(
                "\n",
                BuildRoleLine("头", heads, settings),
                BuildRoleLine("身", bodies, settings),
                BuildRoleLine("根", roots, settings));
        }

        /// <summary>
        /// A null or empty list gives the unconfigured line. Otherwise non-null part names are
        /// joined with "＋" and the line is coloured by the highest rarity present.
        /// </summary>
        private static string BuildRoleLine(
            string role,
            IReadOnlyList<PlantHybridPartAsset> parts,
            PlantHybridizationSettings settings)
        {
            if (parts == null || parts.Count == 0)
            {
                return role + "｜未配置";
            }

            List<string> names = new List<string>(parts.Count);
            // Starting at Uncommon means no part can pull the colour below that rarity; if every
            // part is null, the line still reads unconfigured but is coloured.
            PlantRarity highest = PlantRarity.Uncommon;
            for (int index = 0; index < parts.Count; index++)
            {
                PlantHybridPartAsset part = parts[index];
                if (part != null)
                {
                    names.Add(part.DisplayName);
                    if (part.Rarity > highest)
                    {
                        highest = part.Rarity;
                    }
                }
            }

            string line = role + "｜" + (names.Count > 0 ? string.Join("＋", names) : "未配置");
            if (settings == null)
            {
                return line;
            }

            string color = ColorUtility.ToHtmlStringRGB(settings.GetRarityTextColor(highest));
            // A TextMeshPro rich-text colour tag wraps the whole line.
            return "<color=#" + color + ">" + line + "</color>";
        }

        /// <summary>
        /// Each non-null part becomes its rarity label over its description, with a blank line
        /// between parts; if every part is null, the unconfigured text is returned.
        /// </summary>
        private static string BuildParts(
            IReadOnlyList<PlantHybridPartAsset> parts,
            PlantHybridizationSettings settings,
            PlantAbilityRangeConfiguration range)
        {
            if (parts == null || parts.Count == 0)
            {
                return "未配置词条";
            }

            List<string> lines = new List<string>(parts.Count);
            for (int index = 0; index < parts.Count; index++)
            {
                PlantHybridPartAsset part = parts[index];
                if (part == null)
                {
                    continue;
                }

                // The formatter is used only when a detail description exists; otherwise the
                // display name stands alone.
                string description = string.IsNullOrWhiteSpace(part.DetailDescription)
                    ? part.DisplayName
                    : PlantPartDescriptionFormatter.BuildDisplayDescription(part, range, true);
                string line = GetRarityLabel(part.Rarity) + "\n" + description;
                if (settings != null)
                {
                    string color = ColorUtility.ToHtmlStringRGB(settings.GetRarityTextColor(part.Rarity));
                    line = "<color=#" + color + ">" + line + "</color>";
                }
                lines.Add(line);
            }

            return lines.Count > 0 ? string.Join("\n\n", lines) : "未配置词条";
        }

        /// <summary>
        /// Any kind other than Head or Body maps to the root parts.
        /// </summary>
        private static IReadOnlyList<PlantHybridPartAsset> GetPlantParts(PlantDefinition plant, PlantHybridPartKind valueKind)
        {
            return plant == null
                ? null
                : valueKind == PlantHybridPartKind.Head
                    ? plant.HeadPartAssets
                    : valueKind == PlantHybridPartKind.Body
                        ? plant.BodyPartAssets
                        : plant.RootPartAssets;
        }
        /// <summary>
        /// Uses the same kind mapping as GetPlantParts, applied to a genome.
        /// </summary>
        private static IReadOnlyList<PlantHybridPartAsset> GetGenomeParts(PlantHybridGenome genome, PlantHybridPartKind valueKind)
        {
            return genome == null
                ? null
                : valueKind == PlantHybridPartKind.Head
                    ? genome.HeadParts
                    : valueKind == PlantHybridPartKind.Body
                        ? genome.BodyParts
                        : genome.RootParts;
        }

        /// <summary>
        /// Any kind other than Head or Body gets the root label.
        /// </summary>
        private static string GetKindLabel(PlantHybridPartKind valueKind)
        {
            return valueKind == PlantHybridPartKind.Head
                ? "头部／效果器"
                : valueKind == PlantHybridPartKind.Body
                    ? "身体／触发器"
                    : "根部／范围器";
        }

        private static string GetRarityLabel(PlantRarity rarity)
        {
            switch (rarity)
            {
                case PlantRarity.Uncommon:
                    return "少见";
                case PlantRarity.Rare:
                    return "稀有";
                case PlantRarity.Epic:
                    return "史诗";
                case PlantRarity.Legendary:
                    return "传说";
                // Unlisted rarities fall back to the Uncommon label.
                default:
                    return "少见";
            }
        }
    }
}
