/*
 * Keeps a growable, reusable list of PlantPartTermView cards built around one primary card already
 * placed in the UI. The first call that needs capacity wraps the primary in a vertical-layout
 * container named after it, or adopts one that already exists, and then instantiates prefab copies
 * next to it. Show fills views in order with the non-null parts, sets VisibleCount and resizes the
 * container. Spare views are deactivated and kept for reuse, never destroyed. Hover events from
 * the individual cards are merged into one HoverChanged signal.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Farming.Hybridization;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Runtime list built from a hand-authored first card. The first element is
    /// reused as the first visible entry; additional entries are prefab instances.
    /// </summary>
    internal sealed class PlantPartTermCollection
    {
        /// <summary>
        /// Fallback used when neither the primary's measured height nor its sizeDelta.y exceeds 1.
        /// </summary>
        private const float DefaultItemHeight = 80f;
        /// <summary>
        /// Used both as the layout group's spacing and in the container height sum, so the two stay
        /// consistent.
        /// </summary>
        private const float ItemSpacing = 2f;

        private readonly PlantPartTermView prefab;
        private readonly PlantPartTermView primary;
        private readonly List<PlantPartTermView> views = new();
        /// <summary>
        /// A set, so a repeated hover-enter from the same card is not counted twice.
        /// </summary>
        private readonly HashSet<PlantPartTermView> hoveredViews = new();
        /// <summary>
        /// Stays null until EnsureContainer succeeds, and stays null for good if the primary has no
        /// RectTransform parent.
        /// </summary>
        private RectTransform container;
        private LayoutElement containerLayout;
        /// <summary>
        /// Zero until the container is resolved; every use clamps it to at least 1.
        /// </summary>
        private float itemHeight;

        public PlantPartTermCollection(PlantPartTermView valuePrimary, PlantPartTermView valuePrefab)
        {
            primary = valuePrimary;
            prefab = valuePrefab;
            // Registering the primary here makes it views[0] and tracks its hover before any Show
            // call.
            AddView(primary);
        }

        public PlantPartTermView Primary => primary;

        /// <summary>
        /// Before a container exists, tutorials focus on the primary card itself.
        /// </summary>
        public RectTransform TutorialFocusTarget
        {
            get
            {
                if (container != null)
                {
                    return container;
                }

                return primary != null ? primary.transform as RectTransform : null;
            }
        }

        public int VisibleCount { get; private set; }

        public event Action<bool> HoverChanged;

        public void Show(
            IReadOnlyList<PlantHybridPartAsset> parts,
            PlantHybridizationSettings settings,
            float? probability = null,
            PlantAbilityRangeConfiguration range = null)
        {
            // Only non-null parts count, so nulls leave no gaps: [a, null, b] gives count 2, and
            // views 0 and 1 receive a and b.
            int count = CountValid(parts);
            if (count <= 0)
            {
                Clear();
                return;
            }

            // Grows the pool up front so the indexed writes below have a view for every valid
            // part.
            EnsureCapacity(count);
            int rendered = 0;
            for (int index = 0; parts != null && index < parts.Count; index++)
            {
                PlantHybridPartAsset part = parts[index];
                if (part == null)
                {
                    continue;
                }

                views[rendered++].Show(part, settings, probability, range);
            }

            // Views past the rendered ones are deactivated rather than destroyed, so a later,
            // longer Show can reuse them.
            SetUnusedInactive(rendered);
            VisibleCount = rendered;
            RefreshContainerLayout();
        }

        public void Show(PlantHybridPartAsset part, PlantHybridizationSettings settings, float? probability = null, PlantAbilityRangeConfiguration range = null)
        {
            if (part == null)
            {
                Clear();
                return;
            }

            // A single part goes through the list path, so layout and cleanup stay identical.
            Show(new[] { part }, settings, probability, range);
        }

        public void SetProbability(float? probability)
        {
            // Bounded by both VisibleCount and views.Count, so hidden or missing views are never
            // touched.
            for (int index = 0; index < VisibleCount && index < views.Count; index++)
            {
                views[index]?.SetProbability(probability);
            }
        }

        public Tween PlayInheritanceFeedback(
            bool inherited,
            float pulseScale,
            int flashCount,
            float flashPhaseDuration,
            float holdDuration,
            float restoreDuration)
        {
            // SetUpdate(true) lets the sequence run independently of Time.timeScale. Joined tweens
            // run in parallel, so the sequence lasts as long as the longest card tween.
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            bool joined = false;
            for (int index = 0; index < VisibleCount && index < views.Count; index++)
            {
                Tween tween = views[index]?.PlayInheritanceFeedback(
                    inherited,
                    pulseScale,
                    flashCount,
                    flashPhaseDuration,
                    holdDuration,
                    restoreDuration);
                if (tween != null)
                {
                    sequence.Join(tween);
                    joined = true;
                }
            }

            // With no visible card producing a tween, the empty sequence is killed and callers
            // receive null instead of a tween that does nothing.
            if (!joined)
            {
                sequence.Kill(false);
                return null;
            }

            return sequence;
        }

        public void ResetInheritanceFeedback()
        {
            // Covers hidden views too, so a card reused later does not carry stale flash or scale
            // state.
            for (int index = 0; index < views.Count; index++)
            {
                views[index]?.ResetInheritanceFeedback();
            }
        }

        public void SetRelationHoverFeedback(PlantAbilitySupportedRelations relations)
        {
            for (int index = 0; index < VisibleCount && index < views.Count; index++)
            {
                views[index]?.SetRelationHoverFeedback(relations);
            }
        }

        public void ResetRelationHoverFeedback()
        {
            for (int index = 0; index < views.Count; index++)
            {
                views[index]?.ResetRelationHoverFeedback();
            }
        }

        public void Clear()
        {
            // Hover is reset first so listeners get HoverChanged(false) before the cards are
            // cleared.
            ResetHoverState();
            ResetRelationHoverFeedback();
            ResetInheritanceFeedback();
            for (int index = 0; index < views.Count; index++)
            {
                views[index]?.Clear();
            }

            VisibleCount = 0;
            // With VisibleCount at 0 this hides the container and takes it out of the parent
            // layout.
            RefreshContainerLayout();
        }

        public void ShowPlaceholder(string message = "等待投入种子")
        {
            ResetInheritanceFeedback();
            // The placeholder only ever uses view 0, the primary.
            EnsureCapacity(1);
            // The pool can be empty when the primary was null.
            if (views.Count == 0)
            {
                return;
            }

            views[0].ShowPlaceholder(message);
            SetUnusedInactive(1);
            VisibleCount = 1;
            RefreshContainerLayout();
        }

        private void EnsureCapacity(int count)
        {
            // Without both a primary and a prefab, the pool cannot grow and keeps only the views
            // it already has.
            if (primary == null || prefab == null)
            {
                return;
            }

            EnsureContainer();
            while (views.Count < count)
            {
                PlantPartTermView view = UnityEngine.Object.Instantiate(prefab, container);
                // Names count from the current size, so with one view the first copy of "Term"
                // becomes "Term_2".
                view.name = primary.name + "_" + (views.Count + 1);
                NormalizeItemRect(view.transform as RectTransform);
                AddView(view);
            }
        }

        private void EnsureContainer()
        {
            if (container != null)
            {
                return;
            }

            RectTransform current = primary.transform as RectTransform;
            RectTransform parent = current != null ? current.parent as RectTransform : null;
            if (current == null || parent == null)
            {
                return;
            }

            string containerName = primary.name + "List";
            // When the primary already sits inside a parent with the expected list name, that
            // parent is adopted rather than wrapped again.
            if (parent.name == containerName)
            {
                container = parent;
                containerLayout = container.GetComponent<LayoutElement>();
                if (containerLayout == null)
                {
                    containerLayout = container.gameObject.AddComponent<LayoutElement>();
                }

                itemHeight = ResolveItemHeight(current);
                // Picks up cards already inside the adopted container so they join the pool and
                // its hover tracking.
                CollectExistingViews();
                return;
            }

            // The new container takes the primary's sibling slot and rect, so it occupies the same
            // place in the parent layout.
            int siblingIndex = current.GetSiblingIndex();
            GameObject listObject = new GameObject(containerName, typeof(RectTransform));
            container = listObject.GetComponent<RectTransform>();
            container.SetParent(parent, false);
            container.SetSiblingIndex(siblingIndex);
            CopyRect(current, container);

            VerticalLayoutGroup group = listObject.AddComponent<VerticalLayoutGroup>();
            group.childAlignment = TextAnchor.UpperLeft;
            // Width is driven by the group, while height comes from each card's own sizeDelta and
            // LayoutElement.
            group.childControlWidth = true;
            group.childControlHeight = false;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.spacing = ItemSpacing;
            group.padding = new RectOffset();

            containerLayout = listObject.AddComponent<LayoutElement>();
            // Measured before the primary is moved and normalized, because NormalizeItemRect
            // overwrites its sizeDelta.
            itemHeight = ResolveItemHeight(current);
            containerLayout.preferredWidth = Mathf.Max(1f, current.rect.width);
            containerLayout.flexibleWidth = 1f;

            // worldPositionStays is false, so the old local offsets are discarded and
            // normalization then lays the card out from the container's top-left.
            current.SetParent(container, false);
            NormalizeItemRect(current);
        }

        private void CollectExistingViews()
        {
            // The true argument includes inactive descendants, so cards that were previously
            // hidden are found as well.
            PlantPartTermView[] existing = container.GetComponentsInChildren<PlantPartTermView>(true);
            for (int index = 0; index < existing.Length; index++)
            {
                PlantPartTermView view = existing[index];
                if (view == null || views.Contains(view))
                {
                    continue;
                }

                NormalizeItemRect(view.transform as RectTransform);
                AddView(view);
            }
        }

        private void AddView(PlantPartTermView view)
        {
            if (view == null || views.Contains(view))
            {
                return;
            }

            views.Add(view);
            view.HoverChanged += HandleViewHoverChanged;
        }

        private void HandleViewHoverChanged(PlantPartTermView view, bool hovering)
        {
            // HoverChanged fires only on a transition between no cards and some cards hovered.
            // Hovering A raises true, hovering B raises nothing, leaving A raises nothing, and
            // leaving B raises false.
            bool wasHovering = hoveredViews.Count > 0;
            if (hovering)
            {
                hoveredViews.Add(view);
            }
            else
            {
                hoveredViews.Remove(view);
            }

            bool isHovering = hoveredViews.Count > 0;
            if (wasHovering != isHovering)
            {
                HoverChanged?.Invoke(isHovering);
            }
        }

        private void ResetHoverState()
        {
            // Nothing fires when no card was hovered, so listeners never receive a false they
            // cannot pair with an earlier true.
            if (hoveredViews.Count == 0)
            {
                return;
            }

            hoveredViews.Clear();
            HoverChanged?.Invoke(false);
        }

        private void NormalizeItemRect(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            // Anchors stretch across the top with a top-left pivot, so width follows the container
            // and height is itemHeight.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(0f, Mathf.Max(1f, itemHeight));
            LayoutElement layout = rect.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = rect.gameObject.AddComponent<LayoutElement>();
            }

            // The preferred height duplicates the sizeDelta so the vertical layout group, which
            // does not control child height, reads the same value.
            layout.preferredHeight = Mathf.Max(1f, itemHeight);
            layout.flexibleWidth = 1f;
        }

        private void SetUnusedInactive(int used)
        {
            for (int index = used; index < views.Count; index++)
            {
                if (views[index] != null)
                {
                    views[index].gameObject.SetActive(false);
                }
            }
        }

        private void RefreshContainerLayout()
        {
            if (container == null)
            {
                return;
            }

            // Items plus the gaps between them, for example 3 visible at 80 gives 3*80 + 2*2 =
            // 244, and 0 visible gives 0.
            float height = VisibleCount > 0
                ? VisibleCount * Mathf.Max(1f, itemHeight) + (VisibleCount - 1) * ItemSpacing
                : 0f;
            if (containerLayout != null)
            {
                containerLayout.preferredHeight = height;
                containerLayout.minHeight = height;
                // An empty list is ignored by the parent layout so it takes no space.
                containerLayout.ignoreLayout = VisibleCount <= 0;
            }

            container.gameObject.SetActive(VisibleCount > 0);
            // Both the container and its parent are marked, so the parent re-measures the new
            // height.
            LayoutRebuilder.MarkLayoutForRebuild(container);
            RectTransform parent = container.parent as RectTransform;
            if (parent is not null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(parent);
            }
        }

        private static int CountValid(IReadOnlyList<PlantHybridPartAsset> parts)
        {
            int count = 0;
            for (int index = 0; parts != null && index < parts.Count; index++)
            {
                if (parts[index] != null)
                {
                    count++;
                }
            }

            return count;
        }

        private static float ResolveItemHeight(RectTransform rect)
        {
            float height = rect != null ? rect.rect.height : 0f;
            // A rect height of 1 or less, for example before the first layout pass, falls back to
            // the absolute sizeDelta.y and then to DefaultItemHeight.
            if (height <= 1f && rect != null)
            {
                height = Mathf.Abs(rect.sizeDelta.y);
            }

            return height > 1f ? height : DefaultItemHeight;
        }

        /// <summary>
        /// Copies placement, scale and rotation but not the parent, which the caller sets first.
        /// </summary>
        private static void CopyRect(RectTransform source, RectTransform destination)
        {
            destination.anchorMin = source.anchorMin;
            destination.anchorMax = source.anchorMax;
            destination.pivot = source.pivot;
            destination.anchoredPosition = source.anchoredPosition;
            destination.sizeDelta = source.sizeDelta;
            destination.localScale = source.localScale;
            destination.localRotation = source.localRotation;
        }
    }
}
