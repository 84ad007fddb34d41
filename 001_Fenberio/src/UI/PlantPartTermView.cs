/*
 * Shows one hybrid plant part as text: a description coloured by rarity, optional hostile and
 * friendly lines, stats through a compact display or a legacy text label, and a probability
 * percentage. Relation lines that are not effective turn grey and get generated Image bars laid
 * over each rendered text line, placed from TextMeshPro mesh data. Two DOTween effects run on the
 * view: an inheritance sequence that fades and scales the whole card, and looping dim pulses on
 * the relation labels. Show, Clear and ShowPlaceholder reset both effects first, and so does
 * disabling, which returns alpha to 1 and scale to the first captured value. Pointer enter and
 * exit raise HoverChanged only when the hover state actually changes.
 */
using DG.Tweening;
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    /// <summary>Displays one plant-part term in a hybridization-specific visual composition.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasGroup))]
    [AddComponentMenu("Fenberio/UI/Plant Part Term View")]
    public sealed class PlantPartTermView : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        /// <summary>
        /// Resources paths for the three prefab variants; the static loaders return the prefab's
        /// component, or null when nothing with this component exists at the path.
        /// </summary>
        private const string HybridizationResourcePath = "UI/PlantPartTerm";
        private const string CompendiumResourcePath = "UI/CompendiumPlantPartTerm";
        private const string WorldHoverResourcePath = "UI/WorldHoverPlantPartTerm";
        /// <summary>
        /// Name of the child RectTransform under a relation label that holds its strikethrough
        /// bars; CreateStrikethroughHolder looks for a child with this name before creating one, so
        /// a holder is reused across re-shows.
        /// </summary>
        private const string MismatchStrikethroughName = "MismatchStrikethrough";
        /// <summary>
        /// Bar height in label-local units, applied as sizeDelta.y of each bar.
        /// </summary>
        private const float MismatchStrikethroughThickness = 3f;
        /// <summary>
        /// Replaces the rarity colour on a relation label whose effect is not effective; the bar
        /// colour below is used only for the generated strikethrough Images.
        /// </summary>
        private static readonly Color IneffectiveDescriptionColor = new Color32(132, 132, 132, 255);
        private static readonly Color MismatchStrikethroughColor = new Color32(92, 92, 92, 255);

        [SerializeField] private Image familyIcon;
        [SerializeField] private TMP_Text familyNameLabel;
        [SerializeField] private TMP_Text descriptionLabel;
        [SerializeField] private TMP_Text enemyDescriptionLabel;
        [SerializeField] private TMP_Text friendlyDescriptionLabel;
        [Tooltip("旧版生命/成长合并文本。保留序列化引用用于兼容已有 Prefab；配置图标显示后不再渲染。")]
        [SerializeField] private TMP_Text statsLabel;
        /// <summary>
        /// When this is assigned or found among the children, it takes precedence and the legacy
        /// statsLabel is blanked and disabled.
        /// </summary>
        [SerializeField] private PlantStatDisplayView statsDisplay;
        [SerializeField] private TMP_Text probabilityLabel;
        /// <summary>
        /// Must be the CanvasGroup on this same GameObject; ResolveAnimationGroup swaps out a
        /// reference to a group on any other transform.
        /// </summary>
        [SerializeField] private CanvasGroup animationGroup;

        [Header("Range Hover Feedback")]
        [SerializeField, Range(0.1f, 0.9f)] private float relationHoverDimAlpha = 0.45f;
        /// <summary>
        /// Length of one fade half; the yoyo loop makes a full dim-and-return cycle twice this
        /// long.
        /// </summary>
        [SerializeField, Min(0.1f)] private float relationHoverFlashPhaseDuration = 0.6f;

        /// <summary>
        /// Non-null only while an inheritance sequence is running; completion and reset both set it
        /// back to null.
        /// </summary>
        private Sequence inheritanceSequence;
        /// <summary>
        /// Pulse tweens and the CanvasGroups they drive on the relation labels; the groups are
        /// found or added lazily and kept for reuse after a reset.
        /// </summary>
        private Tween enemyRelationHoverTween;
        private Tween friendlyRelationHoverTween;
        private CanvasGroup enemyRelationHoverGroup;
        private CanvasGroup friendlyRelationHoverGroup;
        /// <summary>
        /// Last reported hover state, so HoverChanged fires only on transitions.
        /// </summary>
        private bool pointerHovering;
        /// <summary>
        /// Rest scale that inheritance feedback pulses from and returns to; hasAuthoredScale guards
        /// restores made before any capture.
        /// </summary>
        private Vector3 authoredScale;
        private bool hasAuthoredScale;
        /// <summary>
        /// Label font styles with the underline bit removed, reapplied every time a relation text
        /// is set.
        /// </summary>
        private FontStyles enemyDescriptionBaseStyle;
        private FontStyles friendlyDescriptionBaseStyle;
        private bool relationDescriptionStylesCaptured;
        /// <summary>
        /// Strikethrough holders for each relation label; they are rebuilt when the holder is
        /// destroyed or no longer parented to the label.
        /// </summary>
        private StrikethroughLineSet enemyStrikethroughLines;
        private StrikethroughLineSet friendlyStrikethroughLines;

        public Image FamilyIcon => familyIcon;
        public Image TermIcon => familyIcon;
        public TMP_Text FamilyNameLabel => familyNameLabel;
        public TMP_Text DescriptionLabel => descriptionLabel;
        public TMP_Text EnemyDescriptionLabel => enemyDescriptionLabel;
        public TMP_Text FriendlyDescriptionLabel => friendlyDescriptionLabel;
        public TMP_Text StatsLabel => statsLabel;
        public PlantStatDisplayView StatsDisplay => statsDisplay;
        public TMP_Text ProbabilityLabel => probabilityLabel;
        public CanvasGroup AnimationGroup => animationGroup;
        public bool EnemyRelationHovering => enemyRelationHoverTween != null;
        public bool FriendlyRelationHovering => friendlyRelationHoverTween != null;
        /// <summary>
        /// Raised with this view and the new state on each hover change, including a forced false
        /// when the view is disabled.
        /// </summary>
        public event System.Action<PlantPartTermView, bool> HoverChanged;

        /// <summary>
        /// Captures styles and scale before any Show or tween can change them; the first call may
        /// add a CanvasGroup at runtime if none exists.
        /// </summary>
        private void Awake()
        {
            ResolveAnimationGroup(true);
            ResolveStatsDisplay();
            CaptureRelationDescriptionStyles();
            CaptureAuthoredScale();
        }

        /// <summary>
        /// Editor-time validation re-applies the serialized ranges and only looks up components;
        /// passing false means it never adds a CanvasGroup.
        /// </summary>
        private void OnValidate()
        {
            relationHoverDimAlpha = Mathf.Clamp(relationHoverDimAlpha, 0.1f, 0.9f);
            relationHoverFlashPhaseDuration = Mathf.Max(0.1f, relationHoverFlashPhaseDuration);
            ResolveAnimationGroup(false);
            ResolveStatsDisplay();
        }

        /// <summary>
        /// Ends hover for listeners and snaps alpha and scale back, so a view that is enabled again
        /// starts at rest.
        /// </summary>
        private void OnDisable()
        {
            SetPointerHovering(false);
            ResetRelationHoverFeedback();
            ResetInheritanceFeedback();
        }

        /// <summary>
        /// Unlike ResetInheritanceFeedback, this kills the sequence without restoring alpha or
        /// scale.
        /// </summary>
        private void OnDestroy()
        {
            ResetRelationHoverFeedback();
            Sequence current = inheritanceSequence;
            inheritanceSequence = null;
            current?.Kill();
        }

        /// <summary>
        /// Returns the prefab asset, not a scene instance; callers must instantiate it before
        /// showing content.
        /// </summary>
        public static PlantPartTermView LoadHybridization() =>
            Resources.Load<PlantPartTermView>(HybridizationResourcePath);

        public static PlantPartTermView LoadCompendium() =>
            Resources.Load<PlantPartTermView>(CompendiumResourcePath);

        public static PlantPartTermView LoadWorldHover() =>
            Resources.Load<PlantPartTermView>(WorldHoverResourcePath);

        /// <summary>
        /// The default variant is the hybridization prefab.
        /// </summary>
        public static PlantPartTermView LoadDefault() => LoadHybridization();

        /// <summary>
        /// A null part hides the whole view; a null settings object leaves the text white; a null
        /// probability hides the percentage; range is passed through to the description formatter.
        /// </summary>
        public void Show(
            PlantHybridPartAsset part,
            PlantHybridizationSettings settings = null,
            float? probability = null,
            PlantAbilityRangeConfiguration range = null)
        {
            ResetRelationHoverFeedback();
            ResetInheritanceFeedback();
            HideFamilyName();
            HideTermIcon();
            // Enemy and friendly lines are split only for Head (effect) parts, and only when both
            // relation labels are assigned. Otherwise the single description label carries the
            // full text.
            bool splitRelationDescriptions = part != null
                                             && part.Kind == PlantHybridPartKind.Head
                                             && HasSplitRelationLabels;
            // The full description is still built and assigned when the label is disabled for
            // split display.
            if (descriptionLabel != null)
            {
                descriptionLabel.enabled = !splitRelationDescriptions;
                descriptionLabel.richText = true;
                descriptionLabel.text = part != null
                    ? PlantPartDescriptionFormatter.BuildDisplayDescription(part, range, true)
                    : string.Empty;
            }

            // Colour is applied before the relation lines are set, so the grey for ineffective
            // lines written in SetRelationDescription overrides the rarity colour.
            ApplyDescriptionColor(part, settings);
            // Called even when not split; visible=false then deactivates both relation labels and
            // hides their bars.
            ShowRelationDescriptions(part, range, splitRelationDescriptions);

            // With a stats display present but a null part, the display stays active and is only
            // cleared.
            if (statsDisplay != null)
            {
                DisableLegacyStatsLabel();
                statsDisplay.gameObject.SetActive(true);
                if (part != null)
                {
                    statsDisplay.ShowCompact(part.VitalityContribution, part.GrowthContribution);
                }
                else
                {
                    statsDisplay.Clear();
                }
            }
            else if (statsLabel != null)
            {
                // Legacy fallback: with contributions 5 and 3, both numbers appear with a plus
                // sign after their two fixed labels.
                statsLabel.text = part != null
                    ? $"生命 +{part.VitalityContribution}    成长 +{part.GrowthContribution}"
                    : string.Empty;
            }

            SetProbability(probability);
            // Activation comes last, so a null part hides the view after every child has been
            // reset.
            gameObject.SetActive(part != null);
        }

        /// <summary>
        /// Clamps to 0..1, then formats a percentage with at most one decimal: 0.256 gives "25.6%",
        /// 0.5 gives "50%", 1.7 gives "100%" and -0.2 gives "0%"; null empties and hides the label.
        /// </summary>
        public void SetProbability(float? probability)
        {
            if (probabilityLabel == null) return;
            probabilityLabel.text = probability.HasValue
                ? $"{Mathf.Clamp01(probability.Value) * 100f:0.#}%"
                : string.Empty;
            probabilityLabel.gameObject.SetActive(probability.HasValue);
        }

        /// <summary>
        /// Unlike Show(null), this also clears the stats display and restores base font styles on
        /// the relation labels before deactivating the view.
        /// </summary>
        public void Clear()
        {
            ResetRelationHoverFeedback();
            ResetInheritanceFeedback();
            HideFamilyName();
            HideTermIcon();
            if (descriptionLabel != null) descriptionLabel.text = string.Empty;
            ClearRelationDescription(enemyDescriptionLabel, enemyDescriptionBaseStyle);
            ClearRelationDescription(friendlyDescriptionLabel, friendlyDescriptionBaseStyle);
            if (statsDisplay != null) statsDisplay.Clear();
            if (statsLabel != null) statsLabel.text = string.Empty;
            SetProbability(null);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Activates the view with an empty, enabled description label, hidden relation lines and
        /// the stats display's own placeholder state.
        /// </summary>
        public void ShowPlaceholder(string message = "等待投入种子")
        {
            ResetRelationHoverFeedback();
            ResetInheritanceFeedback();
            gameObject.SetActive(true);
            HideFamilyName();
            HideTermIcon();

            if (descriptionLabel != null)
            {
                descriptionLabel.enabled = true;
                descriptionLabel.text = string.Empty;
            }
            ClearRelationDescription(enemyDescriptionLabel, enemyDescriptionBaseStyle);
            ClearRelationDescription(friendlyDescriptionLabel, friendlyDescriptionBaseStyle);
            statsDisplay?.ShowPlaceholder();
            if (statsLabel != null) statsLabel.text = string.Empty;
            // Zero shows the probability label as "0%" instead of hiding it.
            SetProbability(0f);
        }

        /// <summary>
        /// Returns null and does nothing without a CanvasGroup or while inactive in the hierarchy;
        /// otherwise returns the running sequence so callers can wait on it or chain it.
        /// </summary>
        public Tween PlayInheritanceFeedback(bool inherited, float pulseScale, int flashCount, float flashPhaseDuration, float holdDuration, float restoreDuration)
        {
            ResolveAnimationGroup(true);
            if (animationGroup == null || !gameObject.activeInHierarchy) return null;

            // Kills any earlier sequence and snaps alpha and scale back first, so every pulse
            // starts from rest.
            ResetInheritanceFeedback();
            CaptureAuthoredScale();
            // Floors keep the effect valid: pulseScale never goes below 1, so it never shrinks; at
            // least one flash; durations stay positive.
            pulseScale = Mathf.Max(1f, pulseScale);
            flashCount = Mathf.Max(1, flashCount);
            flashPhaseDuration = Mathf.Max(0.01f, flashPhaseDuration);
            holdDuration = Mathf.Max(0f, holdDuration);
            restoreDuration = Mathf.Max(0.01f, restoreDuration);
            // Same length as the inherited flash loop, two phases per flash: 3 flashes at 0.2 s
            // give 1.2 s, so both branches take flashDuration plus hold plus restore.
            float flashDuration = flashCount * flashPhaseDuration * 2f;

            inheritanceSequence = DOTween.Sequence();
            if (inherited)
            {
                for (int index = 0; index < flashCount; index++)
                {
                    // Append then Join runs the fade down and the scale up together; the next
                    // Append waits for both before fading back and shrinking.
                    inheritanceSequence.Append(animationGroup.DOFade(0.35f, flashPhaseDuration).SetEase(Ease.InOutSine));
                    inheritanceSequence.Join(transform.DOScale(authoredScale * pulseScale, flashPhaseDuration).SetEase(Ease.OutSine));
                    inheritanceSequence.Append(animationGroup.DOFade(1f, flashPhaseDuration).SetEase(Ease.InOutSine));
                    inheritanceSequence.Join(transform.DOScale(authoredScale, flashPhaseDuration).SetEase(Ease.InSine));
                }
            }
            else
            {
                // A part that was not inherited stays still for exactly the time the flashes would
                // take.
                inheritanceSequence.AppendInterval(flashDuration);
            }

            inheritanceSequence.AppendInterval(holdDuration);
            // After the flash loop, alpha and scale are already at rest, so in both branches this
            // final step is mainly a timed settle.
            inheritanceSequence.Append(animationGroup.DOFade(1f, restoreDuration).SetEase(Ease.OutQuad));
            inheritanceSequence.Join(transform.DOScale(authoredScale, restoreDuration).SetEase(Ease.OutQuad));
            // The sequence is killed when the GameObject is disabled; OnComplete does not run
            // then, but OnDisable resets the state anyway.
            inheritanceSequence.SetLink(gameObject, LinkBehaviour.KillOnDisable);
            inheritanceSequence.OnComplete(FinishInheritanceFeedback);
            return inheritanceSequence;
        }

        /// <summary>
        /// Public entry that kills the running sequence and snaps to alpha 1 and the captured
        /// scale, if any.
        /// </summary>
        public void ResetInheritanceFeedback()
        {
            Sequence current = inheritanceSequence;
            inheritanceSequence = null;
            current?.Kill();
            ApplyDefaultFeedbackState();
        }

        /// <summary>
        /// Each flag bit starts a pulse on its label; a value with neither bit only resets, and
        /// nothing starts while the view is inactive.
        /// </summary>
        public void SetRelationHoverFeedback(PlantAbilitySupportedRelations relations)
        {
            ResetRelationHoverFeedback();
            if (!gameObject.activeInHierarchy) return;

            if ((relations & PlantAbilitySupportedRelations.Hostile) != 0)
            {
                enemyRelationHoverTween = StartRelationHoverPulse(
                    enemyDescriptionLabel,
                    ref enemyRelationHoverGroup);
            }

            if ((relations & PlantAbilitySupportedRelations.Friendly) != 0)
            {
                friendlyRelationHoverTween = StartRelationHoverPulse(
                    friendlyDescriptionLabel,
                    ref friendlyRelationHoverGroup);
            }
        }

        /// <summary>
        /// Fields are cleared before the kills; groups are kept and set back to full alpha for the
        /// next pulse.
        /// </summary>
        public void ResetRelationHoverFeedback()
        {
            Tween enemy = enemyRelationHoverTween;
            Tween friendly = friendlyRelationHoverTween;
            enemyRelationHoverTween = null;
            friendlyRelationHoverTween = null;
            enemy?.Kill();
            friendly?.Kill();

            if (enemyRelationHoverGroup != null) enemyRelationHoverGroup.alpha = 1f;
            if (friendlyRelationHoverGroup != null) friendlyRelationHoverGroup.alpha = 1f;
        }

        public void OnPointerEnter(PointerEventData eventData) => SetPointerHovering(true);
        public void OnPointerExit(PointerEventData eventData) => SetPointerHovering(false);

        /// <summary>
        /// Ignores repeated states, so enter, enter, exit raises the event only twice.
        /// </summary>
        private void SetPointerHovering(bool hovering)
        {
            if (pointerHovering == hovering) return;
            pointerHovering = hovering;
            HoverChanged?.Invoke(this, hovering);
        }

        /// <summary>
        /// Returns null for a missing or inactive label or whitespace text, so no pulse starts on
        /// an empty line.
        /// </summary>
        private Tween StartRelationHoverPulse(
            TMP_Text label,
            ref CanvasGroup group)
        {
            if (label == null
                || !label.gameObject.activeInHierarchy
                || string.IsNullOrWhiteSpace(label.text))
            {
                return null;
            }

            // Uses the label's own CanvasGroup, or adds one, and caches it through the ref field.
            if (group == null)
            {
                group = label.GetComponent<CanvasGroup>();
            }
            if (group == null)
            {
                group = label.gameObject.AddComponent<CanvasGroup>();
            }

            group.alpha = 1f;
            // Loops forever between 1 and the dim alpha, at 0.6 s per half by default (1.2 s per
            // cycle), on unscaled time so it keeps running while Time.timeScale is zero, and is
            // killed when the label is disabled.
            return group.DOFade(relationHoverDimAlpha, relationHoverFlashPhaseDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true)
                .SetLink(label.gameObject, LinkBehaviour.KillOnDisable);
        }

        /// <summary>
        /// Rewires references from code without refreshing shown content; call Show afterwards.
        /// </summary>
        public void ConfigureReferences(Image icon, TMP_Text familyName, TMP_Text description, TMP_Text probability)
        {
            familyIcon = icon;
            familyNameLabel = familyName;
            descriptionLabel = description;
            probabilityLabel = probability;
            ResolveAnimationGroup(false);
        }

        /// <summary>
        /// Hides bars under the old labels and drops their sets, then captures base styles again
        /// from the new labels.
        /// </summary>
        public void ConfigureRelationDescriptionLabels(TMP_Text enemy, TMP_Text friendly)
        {
            enemyDescriptionLabel = enemy;
            friendlyDescriptionLabel = friendly;
            SetStrikethroughVisible(enemyStrikethroughLines, false);
            SetStrikethroughVisible(friendlyStrikethroughLines, false);
            enemyStrikethroughLines = null;
            friendlyStrikethroughLines = null;
            relationDescriptionStylesCaptured = false;
            CaptureRelationDescriptionStyles();
        }
        public void ConfigureStatsLabel(TMP_Text value) => statsLabel = value;

        /// <summary>
        /// Assigning a display disables the legacy label right away; null leaves the legacy label
        /// as it is.
        /// </summary>
        public void ConfigureStatsDisplay(PlantStatDisplayView value)
        {
            statsDisplay = value;
            if (statsDisplay != null)
            {
                DisableLegacyStatsLabel();
            }
        }

        /// <summary>
        /// Only a group on this transform is kept; anything else becomes null and then resolves to
        /// this object's CanvasGroup, if present, without adding one.
        /// </summary>
        public void ConfigureAnimationGroup(CanvasGroup group)
        {
            animationGroup = group != null
                && group.transform == transform
                    ? group
                    : null;
            ResolveAnimationGroup(false);
        }

        /// <summary>
        /// Completion callback: clears the field before snapping to rest, so the view no longer
        /// reports a running sequence.
        /// </summary>
        private void FinishInheritanceFeedback()
        {
            inheritanceSequence = null;
            ApplyDefaultFeedbackState();
        }

        private void ApplyDefaultFeedbackState()
        {
            if (animationGroup != null) animationGroup.alpha = 1f;
            if (hasAuthoredScale) transform.localScale = authoredScale;
        }

        /// <summary>
        /// Only the first call records the scale, so a scale left mid-pulse is never taken as the
        /// rest value.
        /// </summary>
        private void CaptureAuthoredScale()
        {
            if (hasAuthoredScale) return;
            authoredScale = transform.localScale;
            hasAuthoredScale = true;
        }

        /// <summary>
        /// Components are added only in play mode and only when asked, so edit-time calls never add
        /// a CanvasGroup.
        /// </summary>
        private void ResolveAnimationGroup(bool addWhenMissing)
        {
            if (animationGroup == null || animationGroup.transform != transform)
            {
                animationGroup = GetComponent<CanvasGroup>();
            }

            if (animationGroup == null && addWhenMissing && Application.isPlaying)
            {
                animationGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }

        private void ResolveStatsDisplay()
        {
            if (statsDisplay == null)
            {
                // Searches inactive children too, so a hidden stats display is still found.
                statsDisplay = GetComponentInChildren<PlantStatDisplayView>(true);
            }
            if (statsDisplay != null)
            {
                DisableLegacyStatsLabel();
            }
        }

        private bool HasSplitRelationLabels =>
            enemyDescriptionLabel != null && friendlyDescriptionLabel != null;

        private void ShowRelationDescriptions(
            PlantHybridPartAsset part,
            PlantAbilityRangeConfiguration range,
            bool visible)
        {
            CaptureRelationDescriptionStyles();
            PlantPartRelationDescription relation =
                PlantPartDescriptionFormatter.BuildRelationDescription(part, range);
            SetRelationDescription(
                enemyDescriptionLabel,
                relation.EnemyText,
                relation.EnemyEffective,
                visible,
                enemyDescriptionBaseStyle,
                ref enemyStrikethroughLines);
            SetRelationDescription(
                friendlyDescriptionLabel,
                relation.FriendlyText,
                relation.FriendlyEffective,
                visible,
                friendlyDescriptionBaseStyle,
                ref friendlyStrikethroughLines);
        }

        /// <summary>
        /// Falls back to white when either the settings or the part is missing.
        /// </summary>
        private void ApplyDescriptionColor(PlantHybridPartAsset part, PlantHybridizationSettings settings)
        {
            Color color = settings != null && part != null
                ? settings.GetRarityTextColor(part.Rarity)
                : Color.white;
            if (descriptionLabel != null) descriptionLabel.color = color;
            if (enemyDescriptionLabel != null) enemyDescriptionLabel.color = color;
            if (friendlyDescriptionLabel != null) friendlyDescriptionLabel.color = color;
        }

        private void HideFamilyName()
        {
            if (familyNameLabel == null) return;
            familyNameLabel.text = string.Empty;
            familyNameLabel.gameObject.SetActive(false);
        }

        private void HideTermIcon()
        {
            if (familyIcon == null) return;
            familyIcon.enabled = false;
            familyIcon.gameObject.SetActive(false);
        }

        private void CaptureRelationDescriptionStyles()
        {
            // Store a reusable base style so rerolls do not inherit hostile/friendly
            // underline state from the previous PlantHybridPartAsset configuration.
            if (relationDescriptionStylesCaptured) return;
            // Clears only the underline bit: a label set to Bold|Underline is stored as Bold.
            // Capture happens once, until ConfigureRelationDescriptionLabels resets the flag.
            enemyDescriptionBaseStyle = enemyDescriptionLabel != null
                ? enemyDescriptionLabel.fontStyle & ~FontStyles.Underline
                : FontStyles.Normal;
            friendlyDescriptionBaseStyle = friendlyDescriptionLabel != null
                ? friendlyDescriptionLabel.fontStyle & ~FontStyles.Underline
                : FontStyles.Normal;
            relationDescriptionStylesCaptured = true;
        }

        /// <summary>
        /// Resets font style and text on every call and hides the label when not visible or
        /// whitespace. Effective or hidden lines lose their bars and keep the current colour;
        /// ineffective ones turn grey and get bars laid out from the fresh mesh.
        /// </summary>
        private static void SetRelationDescription(
            TMP_Text label,
            string value,
            bool effective,
            bool visible,
            FontStyles baseStyle,
            ref StrikethroughLineSet strikethroughLines)
        {
            if (label == null) return;
            value = value ?? string.Empty;
            label.richText = true;
            label.fontStyle = baseStyle;
            label.text = value;
            bool shouldShow = visible && !string.IsNullOrWhiteSpace(value);
            label.gameObject.SetActive(shouldShow);
            // Bar layout happens only after the label has been activated and its text assigned,
            // because it measures the text mesh.
            if (!shouldShow || effective)
            {
                SetStrikethroughVisible(strikethroughLines, false);
                return;
            }

            label.color = IneffectiveDescriptionColor;
            strikethroughLines = EnsureStrikethroughLines(label, strikethroughLines);
            UpdateStrikethroughLines(label, strikethroughLines);
        }
        /// <summary>
        /// Chooses which bar set to hide by comparing the label with the two stored label
        /// references.
        /// </summary>
        private void ClearRelationDescription(TMP_Text label, FontStyles baseStyle)
        {
            if (label == null) return;
            label.text = string.Empty;
            label.fontStyle = baseStyle;
            label.gameObject.SetActive(false);
            if (label == enemyDescriptionLabel)
            {
                SetStrikethroughVisible(enemyStrikethroughLines, false);
            }
            else if (label == friendlyDescriptionLabel)
            {
                SetStrikethroughVisible(friendlyStrikethroughLines, false);
            }
        }

        /// <summary>
        /// A destroyed holder reads as null in Unity; a holder moved under another label is also
        /// replaced.
        /// </summary>
        private static StrikethroughLineSet EnsureStrikethroughLines(
            TMP_Text label,
            StrikethroughLineSet set)
        {
            if (set == null || set.Holder == null || set.Holder.parent != label.transform)
            {
                set = new StrikethroughLineSet
                {
                    Holder = CreateStrikethroughHolder(label)
                };
            }
            return set;
        }

        /// <summary>
        /// Reuses an existing child with the holder name before creating a new one on the label's
        /// layer.
        /// </summary>
        private static RectTransform CreateStrikethroughHolder(TMP_Text label)
        {
            var existing = label.transform.Find(MismatchStrikethroughName) as RectTransform;
            if (existing != null)
            {
                EnsureHolderRect(existing, label);
                return existing;
            }

            var holderObject = new GameObject(
                MismatchStrikethroughName,
                typeof(RectTransform))
            {
                layer = label.gameObject.layer
            };
            var holder = holderObject.GetComponent<RectTransform>();
            holderObject.transform.SetParent(label.transform, false);
            EnsureHolderRect(holder, label);
            return holder;
        }

        /// <summary>
        /// Stretches the holder over the label with zero offsets and the same pivot, so a bar
        /// anchored at that pivot uses the label's local mesh coordinates directly.
        /// </summary>
        private static void EnsureHolderRect(RectTransform rect, TMP_Text label)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = label.rectTransform.pivot;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Bars are children named by their line index; the first matching child with an Image is
        /// reused, otherwise a grey bar that ignores raycasts is created.
        /// </summary>
        private static Image AcquireOrCreateLine(RectTransform holder, int lineIndex, TMP_Text label)
        {
            for (int index = 0; index < holder.childCount; index++)
            {
                Transform child = holder.GetChild(index);
                if (child.name != lineIndex.ToString()) continue;
                Image reusableLine = child.GetComponent<Image>();
                if (reusableLine != null) return reusableLine;
            }

            var lineObject = new GameObject(
                lineIndex.ToString(),
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = label.gameObject.layer
            };
            lineObject.transform.SetParent(holder, false);
            Image line = lineObject.GetComponent<Image>();
            line.color = MismatchStrikethroughColor;
            line.raycastTarget = false;
            line.maskable = true;
            return line;
        }

        private static void UpdateStrikethroughLines(TMP_Text label, StrikethroughLineSet set)
        {
            if (label == null || set == null || set.Holder == null) return;
            // When a horizontal-fit ContentSizeFitter is present, width is locked before the
            // mesh query. Each rendered line then spans from its first visible character to
            // its last visible character's xAdvance, padded by 0.15x fontSize on both sides.
            if (label.TryGetComponent(out ContentSizeFitter fitter)
                && fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize)
            {
                float preferredWidth = label.preferredWidth;
                if (preferredWidth > 0f)
                {
                    label.rectTransform.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Horizontal, preferredWidth);
                }
            }

            label.ForceMeshUpdate(true);
            TMP_TextInfo textInfo = label.textInfo;
            // With fontSize 20, padding is 3 horizontally and 2 vertically; a line from origin 10
            // to xAdvance 110 gives left 7, right 113, width 108 (2 extra units) and centre 60.
            float horizontalPadding = label.fontSize * 0.15f;
            float verticalPadding = label.fontSize * 0.1f;
            int lineCount = 0;
            if (textInfo != null && textInfo.lineCount > 0 && textInfo.characterCount > 0)
            {
                for (int lineIndex = 0; lineIndex < textInfo.lineCount; lineIndex++)
                {
                    TMP_LineInfo line = textInfo.lineInfo[lineIndex];
                    // Falls back to the first character when the line has no visible index, then
                    // clamps both indices into the character array.
                    int firstCharacter = Mathf.Clamp(
                        line.firstVisibleCharacterIndex >= 0
                            ? line.firstVisibleCharacterIndex
                            : line.firstCharacterIndex,
                        0,
                        textInfo.characterCount - 1);
                    int lastCharacter = Mathf.Clamp(
                        line.lastVisibleCharacterIndex,
                        firstCharacter,
                        textInfo.characterCount - 1);
                    if (lastCharacter < firstCharacter) continue;

                    TMP_CharacterInfo start = textInfo.characterInfo[firstCharacter];
                    TMP_CharacterInfo end = textInfo.characterInfo[lastCharacter];
                    float left = start.origin - horizontalPadding;
                    float right = end.xAdvance + horizontalPadding;
                    // Skips spans narrower than 0.01 units, so they get no bar.
                    if (right - left < 0.01f) continue;

                    Image strikethroughLine = AcquireOrCreateLine(set.Holder, lineIndex, label);
                    float width = right - left + 2f;
                    float centerX = (left + right) * 0.5f;
                    // Uses the glyph's own font asset, which can be a fallback font, before the
                    // label font, so the offset matches the glyph actually drawn.
                    TMP_FontAsset fontAsset = start.fontAsset != null
                        ? start.fontAsset
                        : label.font;
                    float y = start.baseLine;
                    if (fontAsset != null)
                    {
                        // TMP reports strikethroughOffset in font units. Multiplying by the
                        // glyph scale converts it into this line’s rendered TMP mesh units.
                        y = start.baseLine
                            + fontAsset.faceInfo.strikethroughOffset * start.scale
                            + verticalPadding;
                    }
                    RectTransform lineRect = strikethroughLine.rectTransform;
                    Vector2 pivot = label.rectTransform.pivot;
                    lineRect.anchorMin = pivot;
                    lineRect.anchorMax = pivot;
                    lineRect.pivot = new Vector2(0.5f, 0.5f);
                    lineRect.anchoredPosition = new Vector2(centerX, y);
                    lineRect.sizeDelta = new Vector2(width, MismatchStrikethroughThickness);
                    lineRect.localRotation = Quaternion.identity;
                    lineRect.localScale = Vector3.one;
                    lineRect.gameObject.SetActive(true);
                    lineCount++;
                }
            }

            // Hides bars whose names are not numbers or whose index is past the current line
            // count: text shrinking from 3 lines to 2 hides bar "2".
            int textLineCount = textInfo != null ? textInfo.lineCount : 0;
            for (int index = 0; index < set.Holder.childCount; index++)
            {
                Image staleLine = set.Holder.GetChild(index).GetComponent<Image>();
                if (staleLine == null) continue;
                if (!int.TryParse(staleLine.name, out int lineIndex)
                    || lineIndex >= textLineCount)
                {
                    staleLine.gameObject.SetActive(false);
                }
            }

            // The holder is active only when at least one bar was placed in this pass.
            set.Holder.gameObject.SetActive(lineCount > 0);
        }

        /// <summary>
        /// Hiding turns off the holder and every bar; showing only activates the holder, leaving
        /// bars as they were.
        /// </summary>
        private static void SetStrikethroughVisible(StrikethroughLineSet set, bool visible)
        {
            if (set == null || set.Holder == null) return;
            set.Holder.gameObject.SetActive(visible);
            if (visible) return;
            for (int index = 0; index < set.Holder.childCount; index++)
            {
                Image line = set.Holder.GetChild(index).GetComponent<Image>();
                if (line != null) line.gameObject.SetActive(false);
            }
        }

        private static void SetStrikethroughVisible(Image image, bool visible)
        {
            if (image != null) image.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Blanks and disables the legacy label but leaves its GameObject active.
        /// </summary>
        private void DisableLegacyStatsLabel()
        {
            if (statsLabel == null) return;
            statsLabel.text = string.Empty;
            statsLabel.enabled = false;
        }

        /// <summary>
        /// Reference wrapper so a helper can replace the holder; the bars themselves are tracked
        /// only as the holder's named children.
        /// </summary>
        private sealed class StrikethroughLineSet
        {
            public RectTransform Holder;
        }
    }
}
