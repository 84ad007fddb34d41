/*
 * Draws sprite images behind the character runs that the parser marked in a TextMeshPro label.
 * Prepare parses the source, stores the ranges and styling, and returns cleaned text; the caller
 * must place that text in the label. The boxes are laid out later, from LateUpdate no earlier than
 * the next frame, or at once via RebuildImmediately. A rebuild forces a mesh update, measures each
 * range's characters, splits the range into one box per line, and positions pooled Image children
 * under the label. Rebuilds also follow enabling and label size changes, and are held back while a
 * text animation is flagged active.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class TutorialInlineTextHighlight : MonoBehaviour
    {
        /// <summary>
        /// Parsed ranges, copied into a list that is reused across Prepare calls.
        /// </summary>
        private readonly List<TutorialInlineHighlightRange> ranges =
            new List<TutorialInlineHighlightRange>();
        /// <summary>
        /// Pool of highlight images, indexed in the order boxes are produced during a rebuild.
        /// Surplus images are hidden, not destroyed.
        /// </summary>
        private readonly List<Image> visuals = new List<Image>();
        private Sprite[] sprites = Array.Empty<Sprite>();
        private TMP_Text label;
        private Color color = Color.white;
        private Vector2 padding = new Vector2(10f, 6f);
        /// <summary>
        /// layoutDirty requests a rebuild, and earliestRebuildFrame delays it until the label has
        /// its new text and layout.
        /// </summary>
        private bool layoutDirty;
        private bool waitingForTextAnimation;
        private int earliestRebuildFrame;
        /// <summary>
        /// Last seen label size; any change to it schedules a rebuild.
        /// </summary>
        private Vector2 lastRectSize;

        /// <summary>
        /// Padding is clamped so negative values never shrink a box below the glyph bounds. All
        /// visuals are hidden until the rebuild, so boxes from the previous text don't appear over
        /// the new text.
        /// </summary>
        public string Prepare(
            string source,
            Sprite[] highlightSprites,
            Color highlightColor,
            Vector2 highlightPadding)
        {
            EnsureLabel();
            TutorialInlineHighlightParseResult result =
                TutorialInlineHighlightParser.Parse(source);
            ranges.Clear();
            for (int index = 0; index < result.Ranges.Count; index++)
            {
                ranges.Add(result.Ranges[index]);
            }

            sprites = highlightSprites ?? Array.Empty<Sprite>();
            color = highlightColor;
            padding = new Vector2(
                Mathf.Max(0f, highlightPadding.x),
                Mathf.Max(0f, highlightPadding.y));
            layoutDirty = true; //刷新布局
            // Deferred by one frame, which gives the caller this frame to assign the returned text
            // to the label.
            earliestRebuildFrame = Time.frameCount + 1;
            SetUnusedVisualsInactive(0);
            return result.Text;
        }

        /// <summary>
        /// Skips the one-frame delay. Use it after assigning the cleaned text when the boxes are
        /// needed straight away.
        /// </summary>
        public void RebuildImmediately()
        {
            EnsureLabel();
            if (label == null)
            {
                return;
            }

            earliestRebuildFrame = Time.frameCount;
            RebuildVisuals();
        }

        /// <summary>
        /// Repeating the current value does nothing. Turning the flag on hides every box. Turning
        /// it off rebuilds immediately, because rebuilds made while waiting cleared the dirty flag
        /// without drawing anything.
        /// </summary>
        public void SetTextAnimationActive(bool active)
        {
            if (waitingForTextAnimation == active)
            {
                return;
            }

            waitingForTextAnimation = active;
            if (active)
            {
                SetUnusedVisualsInactive(0);
                return;
            }

            layoutDirty = true;
            earliestRebuildFrame = Time.frameCount;
            RebuildVisuals();
        }

        private void Awake()
        {
            EnsureLabel();
        }

        private void OnEnable()
        {
            layoutDirty = true;
            // Max keeps an already later rebuild from being pulled forward.
            earliestRebuildFrame = Mathf.Max(earliestRebuildFrame, Time.frameCount + 1);
        }

        private void OnDisable()
        {
            SetUnusedVisualsInactive(0);
        }

        private void LateUpdate()
        {
            EnsureLabel();
            if (label == null)
            {
                return;
            }

            Vector2 rectSize = label.rectTransform.rect.size;
            if (rectSize != lastRectSize)
            {
                lastRectSize = rectSize;
                layoutDirty = true;
                earliestRebuildFrame = Mathf.Max(earliestRebuildFrame, Time.frameCount + 1);
            }

            if (!layoutDirty || Time.frameCount < earliestRebuildFrame)
            {
                return;
            }

            RebuildVisuals();
        }

        private void RebuildVisuals()
        {
            // Clearing the dirty flag here stops LateUpdate from retrying while the animation
            // runs. SetTextAnimationActive(false) performs the deferred rebuild.
            if (waitingForTextAnimation)
            {
                layoutDirty = false;
                SetUnusedVisualsInactive(0);
                return;
            }

            layoutDirty = false;
            if (ranges.Count == 0 || sprites.Length == 0)
            {
                SetUnusedVisualsInactive(0);
                return;
            }

            // Forces textInfo to reflect the current text and rect before any character positions
            // are read.
            label.ForceMeshUpdate();
            TMP_TextInfo textInfo = label.textInfo;
            int usedVisuals = 0;

            for (int rangeIndex = 0; rangeIndex < ranges.Count; rangeIndex++)
            {
                TutorialInlineHighlightRange range = ranges[rangeIndex];
                // Clamping keeps ranges parsed from longer text inside characterCount. A range
                // lying beyond the text gets start == end and produces no box.
                int start = Mathf.Clamp(range.Start, 0, textInfo.characterCount);
                int end = Mathf.Clamp(
                    range.Start + range.Length,
                    start,
                    textInfo.characterCount);
                int lineNumber = -1;
                bool hasBounds = false;
                Vector2 minimum = Vector2.zero;
                Vector2 maximum = Vector2.zero;

                for (int characterIndex = start; characterIndex < end; characterIndex++)
                {
                    TMP_CharacterInfo character = textInfo.characterInfo[characterIndex];
                    // An explicit line break ends the current box; the break character itself adds
                    // no bounds.
                    if (character.character == '\n' || character.character == '\r')
                    {
                        if (hasBounds)
                        {
                            ApplyVisual(
                                usedVisuals++,
                                minimum,
                                maximum,
                                ResolveSprite(range, rangeIndex));
                            hasBounds = false;
                        }

                        lineNumber = -1;
                        continue;
                    }

                    // On wrapped text, a change of lineNumber closes the box and starts a new one,
                    // so a range spanning two lines gets two boxes.
                    if (lineNumber >= 0 && character.lineNumber != lineNumber)
                    {
                        if (hasBounds)
                        {
                            ApplyVisual(
                                usedVisuals++,
                                minimum,
                                maximum,
                                ResolveSprite(range, rangeIndex));
                        }

                        hasBounds = false;
                    }

                    lineNumber = character.lineNumber;
                    // Invisible characters such as spaces have no quad. Their extent comes from
                    // origin and xAdvance horizontally, and from descender and ascender
                    // vertically.
                    Vector2 bottomLeft = character.isVisible
                        ? (Vector2)character.bottomLeft
                        : new Vector2(character.origin, character.descender);
                    Vector2 topRight = character.isVisible
                        ? (Vector2)character.topRight
                        : new Vector2(character.xAdvance, character.ascender);
                    if (!hasBounds)
                    {
                        minimum = bottomLeft;
                        maximum = topRight;
                        hasBounds = true;
                    }
                    else
                    {
                        minimum = Vector2.Min(minimum, bottomLeft);
                        maximum = Vector2.Max(maximum, topRight);
                    }
                }

                if (hasBounds)
                {
                    ApplyVisual(
                        usedVisuals++,
                        minimum,
                        maximum,
                        ResolveSprite(range, rangeIndex));
                }
            }

            SetUnusedVisualsInactive(usedVisuals);
        }

        /// <summary>
        /// Uses the tag's explicit index, or otherwise the range's position in the list, wrapped by
        /// the sprite count. With 3 sprites, index 4 picks sprite 1, and the third untagged range
        /// (rangeIndex 2) picks sprite 2.
        /// </summary>
        private Sprite ResolveSprite(TutorialInlineHighlightRange range, int rangeIndex)
        {
            if (sprites.Length == 0)
            {
                return null;
            }

            int resolvedIndex = range.SpriteIndex >= 0
                ? range.SpriteIndex
                : rangeIndex;
            resolvedIndex %= sprites.Length;
            if (resolvedIndex < 0)
            {
                resolvedIndex += sprites.Length;
            }

            return sprites[resolvedIndex];
        }

        /// <summary>
        /// Centres the box on the bounds' midpoint and adds padding on each side. Height is at
        /// least 1 and width at least the height. Bounds of 40x20 with padding (10,6) give 60x32; a
        /// 10x20 glyph gives 30x32, widened to 32x32. A null sprite leaves the image hidden.
        /// </summary>
        private void ApplyVisual(
            int index,
            Vector2 minimum,
            Vector2 maximum,
            Sprite sprite)
        {
            Image image = GetOrCreateVisual(index);
            image.sprite = sprite;
            image.color = color;
            image.gameObject.SetActive(sprite != null);

            RectTransform rectTransform = image.rectTransform;
            rectTransform.anchoredPosition = (minimum + maximum) * 0.5f;
            Vector2 size = maximum - minimum + padding * 2f;
            float diameter = Mathf.Max(size.y, 1f);
            rectTransform.sizeDelta = new Vector2(Mathf.Max(size.x, diameter), diameter);
        }

        /// <summary>
        /// Grows the pool on demand. Anchors sit at the label's pivot, so anchoredPosition shares
        /// TextMeshPro's character coordinate space. raycastTarget is off so highlights don't
        /// intercept pointer input.
        /// </summary>
        private Image GetOrCreateVisual(int index)
        {
            while (visuals.Count <= index)
            {
                GameObject visual = new GameObject(
                    "InlineCircleHighlight",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));
                RectTransform rectTransform = visual.GetComponent<RectTransform>();
                rectTransform.SetParent(label.rectTransform, false);
                rectTransform.anchorMin = rectTransform.anchorMax =
                    label.rectTransform.pivot;
                rectTransform.pivot = Vector2.one * 0.5f;
                Image image = visual.GetComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = false;
                visuals.Add(image);
            }

            return visuals[index];
        }

        /// <summary>
        /// The null check skips pooled images that were destroyed elsewhere.
        /// </summary>
        private void SetUnusedVisualsInactive(int usedCount)
        {
            for (int index = usedCount; index < visuals.Count; index++)
            {
                if (visuals[index] != null)
                {
                    visuals[index].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Looked up lazily so public calls still work if Awake has not run yet.
        /// </summary>
        private void EnsureLabel()
        {
            if (label == null)
            {
                label = GetComponent<TMP_Text>();
            }
        }
    }
}
