/*
 * Runs a tutorial HUD made of three parts: a prompt panel whose title, body and objective labels
 * are typed out by Text Animator typewriters, a guide figure that slides down through a mask, and
 * a left hand that mimes pressing the pause or normal-speed toggle. A tutorial step calls
 * PrepareForStep or PresentTimeMode, then Show, then polls ConsumeDialogueAdvanceRequest. Clicks
 * arrive both through the EventSystem in OnPointerClick and through the legacy Input path in
 * Update, and the flags below merge them into one action per press. Hide runs the same path in
 * reverse: the prompt shrinks first and the guide slides out only after that. All tweens are
 * DOTween sequences updated in unscaled time, and each sequence field is killed before a new
 * sequence is stored in it. Authored layout (prompt scale and position, the guide's shown
 * position, the hand's rest pose) is captured lazily, once, and is the baseline every transition
 * returns to.
 */
using System;
using DG.Tweening;
using Febucci.UI;
using Febucci.UI.Core;
using Fenberio.Appearance;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Sirenix.OdinInspector;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Implements IPointerClickHandler, so a left click on any raycast-receiving graphic under this
    /// object reaches OnPointerClick. Skip button clicks only raise SkipRequested; what skipping
    /// does is left to subscribers.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial HUD View")]
    public sealed class TutorialHudView : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// When false, EnsureTextAnimationSetup neither creates nor configures typewriters, and
        /// ShowAnimatedText assigns the text directly so it appears in full at once.
        /// </summary>
        [SerializeField] private bool useTextAnimator = true;
        /// <summary>
        /// Seconds per normal character. This and the two punctuation intervals below are clamped
        /// to zero or more each time EnsureTypewriter copies them into a typewriter.
        /// </summary>
        [SerializeField] private float characterInterval = 0.025f;
        [SerializeField] private float middlePunctuationInterval = 0.08f;
        [SerializeField] private float longPunctuationInterval = 0.16f;
        /// <summary>
        /// Passed through NormalizeTags, so a null array falls back to fade and size. An empty
        /// array is kept as it is rather than replaced.
        /// </summary>
        [SerializeField, Tooltip("Text Animator Appearance 标签 ID。默认同时使用 fade 与 size；对话文本中仍可使用插件标签覆盖或追加效果。")]
        private string[] defaultAppearanceTags = { "fade", "size" };

        [SerializeField, Tooltip("Text Animator Behavior 标签 ID，例如 wave、shake、wiggle。留空时只应用文本中显式配置的持续效果。")]
        private string[] defaultBehaviorTags = Array.Empty<string>();
        /// <summary>
        /// Handed, with the colour and padding below, to TutorialInlineTextHighlight.Prepare every
        /// time a label's text is prepared.
        /// </summary>
        [SerializeField, Tooltip("在 Text 中使用 <circle>重点</circle>；也可用 <circle=3>重点</circle> 指定数组下标。")]
        private Sprite[] inlineCircleSprites = Array.Empty<Sprite>();
        [SerializeField] private Color inlineCircleColor = new Color(1f, 0.55f, 0.12f, 0.95f);
        [SerializeField] private Vector2 inlineCirclePadding = new Vector2(10f, 6f);

        /// <summary>
        /// Slide time for the guide in both directions, floored to 0.01 seconds when used.
        /// </summary>
        [SerializeField] private float guideMoveDuration = 0.42f;
        /// <summary>
        /// Extra travel beyond the guide's own height. A guide 200 units tall with the default 24
        /// starts 224 units above its shown position and ends a hide there.
        /// </summary>
        [SerializeField] private float guideHiddenPadding = 24f;
        /// <summary>
        /// Punch amplitude as a fraction of the prompt's scale. ResolvePromptPunch turns 0.12 on a
        /// scale of 1.5 into 0.18.
        /// </summary>
        [SerializeField] private float promptPunchScale = 0.12f;
        [SerializeField] private float promptPunchDuration = 0.24f;
        [SerializeField, Tooltip("相邻 Text 配置了不同缩放或 Offset 时的平滑过渡时长；使用未缩放时间。")]
        private float promptLayoutTransitionDuration = 0.22f;
        /// <summary>
        /// Time for the prompt to shrink to zero during Hide, floored to 0.01 seconds.
        /// </summary>
        [SerializeField] private float promptShrinkDuration = 0.2f;
        /// <summary>
        /// Time for each of the two long hand legs, to the toggle and back. The press and lift legs
        /// use a fixed 0.1 seconds, with a 0.08-second hold between them.
        /// </summary>
        [SerializeField] private float handMoveDuration = 0.36f;
        /// <summary>
        /// This offset and the shadow offset are in this HUD's local units. PlayTimeModePress turns
        /// them into world vectors through this transform, so they scale with the canvas.
        /// </summary>
        [SerializeField] private Vector2 handPressOffset = new Vector2(0f, -12f);
        [SerializeField] private Vector2 handShadowOffset = new Vector2(8f, -10f);

        /// <summary>
        /// The prompt panel. Its transform is what scales, moves and punches, and its active flag
        /// is treated as whether a prompt is on screen.
        /// </summary>
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text bodyLabel;
        [SerializeField] private TMP_Text objectiveLabel;
        [SerializeField] private Button skipButton;
        [SerializeField] private TutorialUiFocusOverlay focusOverlay;
        /// <summary>
        /// When the guide references are null, ResolveReferences fills them from children named
        /// GuideMask, Guide, Left, Right and LeftPressShadow.
        /// </summary>
        [SerializeField] private RectTransform guideMask;
        [SerializeField] private RectTransform guideRect;
        [SerializeField] private SelectedCharacterCompositeImage guideCompositeImage;
        [SerializeField] private RectTransform leftHandRect;
        [SerializeField] private Image leftHandImage;
        [SerializeField] private Image rightHandImage;
        [SerializeField] private RectTransform leftHandShadowRect;

        /// <summary>
        /// Each sequence field holds the one sequence of its kind. An OnComplete handler sets its
        /// field back to null, and IsActive and IsPlaying checks on the field let PrepareForStep
        /// wait on it.
        /// </summary>
        private Sequence promptSequence;
        private Sequence guideSequence;
        private Sequence handSequence;
        /// <summary>
        /// The rest scale and rest anchored position below are read once by CaptureAuthoredLayout.
        /// Hiding the prompt, instantly or through the shrink, restores the panel to them.
        /// </summary>
        private Vector3 promptRestScale = Vector3.one;
        /// <summary>
        /// The guide's resting anchored position, stored in whichever parent the guide had when it
        /// was last read; the show and hide code rereads it after moving the guide into the mask.
        /// </summary>
        private Vector2 guideShownPosition;
        private Vector2 promptRestAnchoredPosition;
        /// <summary>
        /// The layout most recently requested by Show. The prompt OnComplete snaps back to it after
        /// the punch.
        /// </summary>
        private Vector2 promptTargetAnchoredPosition;
        private Vector3 promptTargetScale = Vector3.one;
        /// <summary>
        /// True from the first prompt transition until the prompt is hidden. Only while it is true
        /// does a later Show tween between layouts instead of snapping.
        /// </summary>
        private bool hasPresentedPromptLayout;
        /// <summary>
        /// The hand's rest pose, which the hand shadow also uses as its own rest pose.
        /// </summary>
        private Vector3 leftHandRestLocalPosition;
        private Vector3 leftHandRestScale = Vector3.one;
        /// <summary>
        /// Guards CaptureAuthoredLayout. ConfigureGuideReferences clears it so the next capture
        /// reads the new references.
        /// </summary>
        private bool layoutCaptured;
        /// <summary>
        /// Flips to true as soon as a show slide starts and to false as soon as a hide slide
        /// starts, not when the tweens finish.
        /// </summary>
        private bool guideVisible;
        /// <summary>
        /// The last mode the hand acted out. It is cleared when the guide finishes hiding or is
        /// hidden instantly, so the next appearance is treated as a first step again.
        /// </summary>
        private bool hasPresentedTimeMode;
        private TutorialTimeMode presentedTimeMode;
        /// <summary>
        /// The latest mode requested, kept even while the guide is hidden. PlayGuideShow's
        /// completion replays it.
        /// </summary>
        private bool hasPendingTimeMode;
        private TutorialTimeMode pendingTimeMode;
        private TypewriterByCharacter titleTypewriter;
        private TypewriterByCharacter bodyTypewriter;
        private TypewriterByCharacter objectiveTypewriter;
        /// <summary>
        /// Dialogue clicks count only while this is true. Availability and the request flag below
        /// form a one-shot handshake with the waiting step.
        /// </summary>
        private bool dialogueClickEnabled;
        private bool dialogueAdvanceAvailable;
        private bool dialogueAdvanceRequested;
        /// <summary>
        /// Frame of the last accepted dialogue click. It starts at -1, so no frame count matches it
        /// before the first click.
        /// </summary>
        private int lastPrimaryDialogueClickFrame = -1;
        /// <summary>
        /// Set when Update handles a press, so that the EventSystem click arriving on release is
        /// swallowed instead of counted a second time.
        /// </summary>
        private bool suppressNextPointerClick;
        /// <summary>
        /// Set after a click finishes typing. Input is ignored until the button is released, so one
        /// press can't both complete the text and advance.
        /// </summary>
        private bool waitForPrimaryReleaseAfterTextSkip;
        /// <summary>
        /// Kept true while any typewriter is still typing, so Update keeps syncing the highlight
        /// animation flags.
        /// </summary>
        private bool inlineHighlightAnimationSyncPending;
        /// <summary>
        /// Whether the skip button was active when first captured. Show can hide a button that was
        /// authored active, but never shows one that was authored hidden.
        /// </summary>
        private bool skipButtonAuthoredActive;
        private bool skipButtonAuthoredStateCaptured;

        /// <summary>
        /// Raised only from the skip button's onClick listener.
        /// </summary>
        public event Action SkipRequested;

        public GameObject VisualRoot => visualRoot;
        public CanvasGroup CanvasGroup => canvasGroup;
        public TMP_Text TitleLabel => titleLabel;
        public TMP_Text BodyLabel => bodyLabel;
        public TMP_Text ObjectiveLabel => objectiveLabel;
        public Button SkipButton => skipButton;
        public TutorialUiFocusOverlay FocusOverlay => focusOverlay;
        public RectTransform GuideMask => guideMask;
        public RectTransform GuideRect => guideRect;
        public SelectedCharacterCompositeImage GuideCompositeImage => guideCompositeImage;
        public RectTransform LeftHandRect => leftHandRect;
        public Image LeftHandImage => leftHandImage;
        public Image RightHandImage => rightHandImage;
        public RectTransform LeftHandShadowRect => leftHandShadowRect;
        /// <summary>
        /// Clamped to zero or more, matching the value PlayPromptTransition uses.
        /// </summary>
        public float PromptLayoutTransitionDuration => Mathf.Max(0f, promptLayoutTransitionDuration);
        public TypewriterByCharacter TitleTypewriter => titleTypewriter;
        public TypewriterByCharacter BodyTypewriter => bodyTypewriter;
        public TypewriterByCharacter ObjectiveTypewriter => objectiveTypewriter;
        /// <summary>
        /// True while any of the three typewriters still reports that it is showing text. Null
        /// typewriters count as not typing.
        /// </summary>
        public bool IsTextAnimating =>
            IsShowingText(titleTypewriter) || IsShowingText(bodyTypewriter) || IsShowingText(objectiveTypewriter);
        /// <summary>
        /// True only when the mask is the guide's direct parent.
        /// </summary>
        public bool IsGuideInsideMask => guideRect != null && guideMask != null && guideRect.parent == guideMask;

        /// <summary>
        /// Order matters here. References must be resolved before anything reads them. The skip
        /// button's active state is captured before any code changes it. The layout is captured
        /// before SetVisibleImmediately writes the rest values back; without that capture the
        /// prompt would be reset to default values.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureSkipButtonAuthoredState();
            EnsureTextAnimationSetup();
            CaptureAuthoredLayout();
            SetVisibleImmediately(false);
            SetGuideImmediately(false);
        }

        /// <summary>
        /// Hand colours follow the selected character skin. They are refreshed at once because
        /// changes made while this component was disabled were not heard.
        /// </summary>
        private void OnEnable()
        {
            skipButton?.onClick.AddListener(HandleSkipClicked);
            CharacterAppearanceSelection.Changed += RefreshGuideHandColors;
            RefreshGuideHandColors();
        }

        /// <summary>
        /// Clears click state, stops typing, kills tweens and hides the focus overlay, so
        /// re-enabling starts with nothing left running.
        /// </summary>
        private void OnDisable()
        {
            skipButton?.onClick.RemoveListener(HandleSkipClicked);
            CharacterAppearanceSelection.Changed -= RefreshGuideHandColors;
            SetDialogueAdvanceAvailable(false);
            SetDialogueClickEnabled(false);
            StopTextAnimations();
            KillAnimations();
            ClearUiFocus();
        }

        private void Update()
        {
            // Keeps the highlight flags matched to the typewriters each frame until all of them
            // finish.
            if (inlineHighlightAnimationSyncPending)
            {
                SyncInlineHighlightAnimationStates();
            }

            // While waiting for release after a text skip, every frame is consumed until the
            // primary button is up.
            if (waitForPrimaryReleaseAfterTextSkip)
            {
                if (!Input.GetMouseButton(0))
                {
                    waitForPrimaryReleaseAfterTextSkip = false;
                }
                return;
            }

            // Legacy Input path. Only a fresh press counts, and not one over the skip button;
            // otherwise a skip would also act as a dialogue click.
            if (!dialogueClickEnabled || !Input.GetMouseButtonDown(0) || IsPointerOverSkipButton(Input.mousePosition))
            {
                return;
            }

            // The EventSystem click fires on release, usually in a later frame, so the frame guard
            // in HandlePrimaryDialogueClick can't catch it. This flag does.
            suppressNextPointerClick = true;
            HandlePrimaryDialogueClick();
        }

        /// <summary>
        /// Coroutine for the start of a step. If the guide is hidden it slides the guide in and
        /// waits for the slide to finish, then presents the time mode and waits for any hand press.
        /// With no guide, PlayGuideShow returns at once, guideVisible stays false, and the mode is
        /// only stored as pending.
        /// </summary>
        public System.Collections.IEnumerator PrepareForStep(TutorialTimeMode timeMode)
        {
            ResolveReferences();
            CaptureAuthoredLayout();
            if (!guideVisible)
            {
                PlayGuideShow();
                while (guideSequence != null && guideSequence.IsActive() && guideSequence.IsPlaying())
                {
                    yield return null;
                }
            }

            PresentTimeMode(timeMode);
            while (handSequence != null && handSequence.IsActive() && handSequence.IsPlaying())
            {
                yield return null;
            }
        }

        /// <summary>
        /// The request is always recorded as pending, so a mode asked for while the guide is hidden
        /// is replayed when the show slide completes.
        /// </summary>
        public void PresentTimeMode(TutorialTimeMode timeMode)
        {
            pendingTimeMode = timeMode;
            hasPendingTimeMode = true;
            if (!guideVisible)
            {
                return;
            }

            // The very first step presents its authored mode. Afterwards, only a
            // real pause/speed boundary plays the physical Toggle press.
            bool animate = hasPresentedTimeMode
                ? presentedTimeMode != timeMode
                : timeMode == TutorialTimeMode.PauseWorldProgression;

            // Examples: a first step in normal speed plays no press, while a first step in pause
            // does. Pause then pause plays nothing; pause then normal plays a press.
            presentedTimeMode = timeMode;
            hasPresentedTimeMode = true;
            if (animate)
            {
                PlayTimeModePress(timeMode);
            }
        }

        public void Show(string title, string body, string objective, bool allowSkip)
        {
            Show(title, body, objective, allowSkip, 1f, Vector2.zero);
        }

        /// <summary>
        /// Scale and offset are applied relative to the authored prompt layout. A scale below 0.01
        /// is floored to 0.01.
        /// </summary>
        public void Show(
            string title,
            string body,
            string objective,
            bool allowSkip,
            float promptScale,
            Vector2 promptOffset)
        {
            ResolveReferences();
            EnsureTextAnimationSetup();
            CaptureAuthoredLayout();
            // Withdraws advance availability so a click during the new text can't advance the
            // step.
            SetDialogueAdvanceAvailable(false);
            // Activated before the text is set, because ShowAnimatedText shows text instantly on
            // labels that are inactive in the hierarchy.
            if (visualRoot != null && !visualRoot.activeSelf)
            {
                visualRoot.SetActive(true);
            }

            ShowAnimatedText(titleLabel, titleTypewriter, title);
            ShowAnimatedText(bodyLabel, bodyTypewriter, body);

            if (objectiveLabel != null)
            {
                // A blank objective hides its label. Its empty text still goes through the
                // highlight component, which is then rebuilt against the empty text.
                bool hasObjective = !string.IsNullOrWhiteSpace(objective);
                objectiveLabel.gameObject.SetActive(hasObjective);
                if (hasObjective)
                {
                    ShowAnimatedText(objectiveLabel, objectiveTypewriter, objective);
                }
                else
                {
                    StopTypewriter(objectiveTypewriter);
                    objectiveLabel.maxVisibleCharacters = int.MaxValue;
                    objectiveLabel.text = PrepareInlineHighlights(objectiveLabel, string.Empty);
                    SetInlineHighlightAnimationState(objectiveLabel, false);
                    RebuildInlineHighlights(objectiveLabel);
                }
            }

            // Called again here in case the first capture found no skip button.
            CaptureSkipButtonAuthoredState();
            if (skipButton != null)
            {
                skipButton.gameObject.SetActive(skipButtonAuthoredActive && allowSkip);
            }

            // With the guide hidden, the prompt transition waits for the guide's slide-in and
            // starts in its completion callback.
            if (!guideVisible)
            {
                PlayGuideShow(() => PlayPromptTransition(promptScale, promptOffset));
            }
            else
            {
                PlayPromptTransition(promptScale, promptOffset);
            }
        }

        /// <summary>
        /// EventSystem path. Only left clicks count, and a press on the skip button or any of its
        /// children is ignored, so skipping never also advances dialogue.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null
                || eventData.button != PointerEventData.InputButton.Left
                || IsSkipButtonPointer(eventData.pointerPress))
            {
                return;
            }

            // The click arriving here is the release of the press that completed typing. Both
            // flags are cleared and the click is swallowed.
            if (waitForPrimaryReleaseAfterTextSkip)
            {
                waitForPrimaryReleaseAfterTextSkip = false;
                suppressNextPointerClick = false;
                return;
            }

            // The release of a press Update already handled.
            if (suppressNextPointerClick)
            {
                suppressNextPointerClick = false;
                return;
            }

            HandlePrimaryDialogueClick();
        }

        // EventSystem uses its configured input module; the Tutorial controller
        // also reads the legacy Input path. Multiple entries in the same frame
        // must resolve to one user action.
        public void HandlePrimaryDialogueClick()
        {
            // Both the EventSystem path and the Input path can call this in the same frame, so
            // only the first call per frame counts.
            if (!dialogueClickEnabled || lastPrimaryDialogueClickFrame == Time.frameCount)
            {
                return;
            }
            lastPrimaryDialogueClickFrame = Time.frameCount;

            // First click completes the current typewriter batch. A second click
            // requests the next dialogue entry from the waiting tutorial step.
            if (CompleteTextAnimations())
            {
                // Any earlier request is dropped, so completing the text never also counts as
                // advancing.
                dialogueAdvanceRequested = false;
                waitForPrimaryReleaseAfterTextSkip = true;
                return;
            }

            // A click after typing has finished is recorded only while the step has declared it is
            // waiting; otherwise it is ignored.
            if (dialogueAdvanceAvailable)
            {
                dialogueAdvanceRequested = true;
            }
        }

        /// <summary>
        /// Disabling also drops the suppress and wait-for-release flags and withdraws availability,
        /// so none of that state carries into the next enable.
        /// </summary>
        public void SetDialogueClickEnabled(bool enabled)
        {
            dialogueClickEnabled = enabled;
            if (!enabled)
            {
                suppressNextPointerClick = false;
                waitForPrimaryReleaseAfterTextSkip = false;
                SetDialogueAdvanceAvailable(false);
            }
        }

        /// <summary>
        /// Every call clears a stored request, so availability granted again starts from a clean
        /// handshake.
        /// </summary>
        public void SetDialogueAdvanceAvailable(bool available)
        {
            dialogueAdvanceAvailable = available;
            dialogueAdvanceRequested = false;
        }

        /// <summary>
        /// One-shot. It returns true once per recorded click and then clears the request.
        /// </summary>
        public bool ConsumeDialogueAdvanceRequest()
        {
            if (!dialogueAdvanceAvailable || !dialogueAdvanceRequested)
            {
                return false;
            }

            dialogueAdvanceRequested = false;
            return true;
        }

        /// <summary>
        /// Can be called repeatedly. Each call reuses or creates the components and copies the
        /// current serialized settings into them again.
        /// </summary>
        public void EnsureTextAnimationSetup()
        {
            if (!useTextAnimator)
            {
                return;
            }

            titleTypewriter = EnsureTypewriter(titleLabel, titleTypewriter);
            bodyTypewriter = EnsureTypewriter(bodyLabel, bodyTypewriter);
            objectiveTypewriter = EnsureTypewriter(objectiveLabel, objectiveTypewriter);
        }

        /// <summary>
        /// Replaces the objective without typing it: ShowText is followed at once by
        /// SkipTypewriter. The highlight component is flagged as animating only around that pair,
        /// then rebuilt against the final text.
        /// </summary>
        public void UpdateObjectiveText(string objective)
        {
            if (objectiveLabel == null)
            {
                return;
            }

            string text = objective ?? string.Empty;
            bool hasText = !string.IsNullOrWhiteSpace(text);
            objectiveLabel.gameObject.SetActive(hasText);
            if (!hasText)
            {
                StopTypewriter(objectiveTypewriter);
                objectiveLabel.maxVisibleCharacters = int.MaxValue;
                objectiveLabel.text = PrepareInlineHighlights(objectiveLabel, string.Empty);
                SetInlineHighlightAnimationState(objectiveLabel, false);
                RebuildInlineHighlights(objectiveLabel);
                return;
            }

            text = PrepareInlineHighlights(objectiveLabel, text);
            if (useTextAnimator && objectiveTypewriter != null)
            {
                SetInlineHighlightAnimationState(objectiveLabel, true);
                objectiveTypewriter.ShowText(text);
                objectiveTypewriter.SkipTypewriter();
                SetInlineHighlightAnimationState(objectiveLabel, false);
                RebuildInlineHighlights(objectiveLabel);
            }
            else
            {
                objectiveLabel.maxVisibleCharacters = int.MaxValue;
                objectiveLabel.text = text;
                SetInlineHighlightAnimationState(objectiveLabel, false);
                RebuildInlineHighlights(objectiveLabel);
            }
        }

        /// <summary>
        /// The focus overlay is cleared in every case. When the call asks for it, or when this
        /// component isn't active and enabled, everything is reset at once instead of tweened.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            ClearUiFocus();
            if (immediate || !isActiveAndEnabled)
            {
                KillAnimations();
                SetVisibleImmediately(false);
                SetGuideImmediately(false);
                return;
            }

            PlayPromptHideThenGuideHide();
        }

        /// <summary>
        /// Looks up the overlay lazily, then passes it the target together with the prompt panel's
        /// RectTransform, or null if the panel has none.
        /// </summary>
        public void ShowUiFocus(RectTransform target)
        {
            ResolveFocusOverlay();
            focusOverlay?.Show(target, visualRoot != null ? visualRoot.transform as RectTransform : null);
        }

        public void ShowUiFocus(System.Collections.Generic.IReadOnlyList<RectTransform> targets)
        {
            ShowUiFocus(targets, null);
        }

        /// <summary>
        /// Same as the single-target form, with an optional list of texts forwarded to the overlay.
        /// </summary>
        public void ShowUiFocus(
            System.Collections.Generic.IReadOnlyList<RectTransform> targets,
            System.Collections.Generic.IReadOnlyList<TMP_Text> highContrastTexts)
        {
            ResolveFocusOverlay();
            focusOverlay?.Show(targets, visualRoot != null ? visualRoot.transform as RectTransform : null, highContrastTexts);
        }

        public void ClearUiFocus()
        {
            focusOverlay?.Hide();
        }

        /// <summary>
        /// A non-null value stops ResolveFocusOverlay from searching the children.
        /// </summary>
        public void ConfigureFocusOverlay(TutorialUiFocusOverlay value)
        {
            focusOverlay = value;
        }

        /// <summary>
        /// Clears layoutCaptured, so on the next capture every rest value is read again, the
        /// prompt's included.
        /// </summary>
        public void ConfigureGuideReferences(
            RectTransform mask,
            RectTransform guide,
            SelectedCharacterCompositeImage compositeImage,
            RectTransform leftHand,
            Image leftHandVisual,
            Image rightHandVisual,
            RectTransform leftHandShadow)
        {
            guideMask = mask;
            guideRect = guide;
            guideCompositeImage = compositeImage;
            leftHandRect = leftHand;
            leftHandImage = leftHandVisual;
            rightHandImage = rightHandVisual;
            leftHandShadowRect = leftHandShadow;
            layoutCaptured = false;
        }

        /// <summary>
        /// Fills only references that are still null. Transform.Find with a plain name searches
        /// direct children only, so Guide is looked for under this transform first and then under
        /// the mask.
        /// </summary>
        private void ResolveReferences()
        {
            ResolveFocusOverlay();
            if (guideMask == null)
            {
                guideMask = transform.Find("GuideMask") as RectTransform;
            }

            if (guideRect == null)
            {
                Transform guide = transform.Find("Guide") ?? guideMask?.Find("Guide");
                guideRect = guide as RectTransform;
            }

            if (guideCompositeImage == null && guideRect != null)
            {
                guideCompositeImage = guideRect.GetComponent<SelectedCharacterCompositeImage>();
            }

            if (leftHandRect == null && guideRect != null)
            {
                leftHandRect = guideRect.Find("Left") as RectTransform;
            }

            if (leftHandImage == null && leftHandRect != null)
            {
                leftHandImage = leftHandRect.GetComponent<Image>();
            }

            if (rightHandImage == null && guideRect != null)
            {
                rightHandImage = guideRect.Find("Right")?.GetComponent<Image>();
            }

            if (leftHandShadowRect == null && guideRect != null)
            {
                leftHandShadowRect = guideRect.Find("LeftPressShadow") as RectTransform;
            }
        }

        /// <summary>
        /// The first capture with a non-null button is kept; later calls change nothing.
        /// </summary>
        private void CaptureSkipButtonAuthoredState()
        {
            if (skipButtonAuthoredStateCaptured || skipButton == null)
            {
                return;
            }

            skipButtonAuthoredActive = skipButton.gameObject.activeSelf;
            skipButtonAuthoredStateCaptured = true;
        }

        /// <summary>
        /// Reuses the cached typewriter, or the one already on the label, and adds a typewriter and
        /// a TextAnimator_TMP if either is missing. Settings are written on every call. Unscaled
        /// time keeps typing independent of Time.timeScale.
        /// </summary>
        private TypewriterByCharacter EnsureTypewriter(TMP_Text label, TypewriterByCharacter cached)
        {
            if (label == null)
            {
                return null;
            }

            if (cached == null)
            {
                cached = label.GetComponent<TypewriterByCharacter>();
            }

            TextAnimator_TMP animator = label.GetComponent<TextAnimator_TMP>();
            if (animator == null)
            {
                animator = label.gameObject.AddComponent<TextAnimator_TMP>();
            }

            if (cached == null)
            {
                cached = label.gameObject.AddComponent<TypewriterByCharacter>();
            }

            animator.timeScale = TimeScale.Unscaled;
            animator.DefaultAppearancesTags = NormalizeTags(defaultAppearanceTags, "fade", "size");
            animator.DefaultBehaviorsTags = NormalizeTags(defaultBehaviorTags);
            cached.useTypeWriter = true;
            // Typing begins when ShowText is called.
            cached.startTypewriterMode = TypewriterCore.StartTypewriterMode.OnShowText;
            cached.waitForNormalChars = Mathf.Max(0f, characterInterval);
            cached.waitMiddle = Mathf.Max(0f, middlePunctuationInterval);
            cached.waitLong = Mathf.Max(0f, longPunctuationInterval);
            cached.avoidMultiplePunctuationWait = true;
            cached.waitForNewLines = false;
            cached.waitForLastCharacter = false;
            return cached;
        }

        /// <summary>
        /// Text always passes through PrepareInlineHighlights before display. On a label that is
        /// inactive in the hierarchy, any typing is stopped and the text is shown whole.
        /// </summary>
        private void ShowAnimatedText(TMP_Text label, TypewriterByCharacter typewriter, string value)
        {
            if (label == null)
            {
                return;
            }

            string text = value ?? string.Empty;
            text = PrepareInlineHighlights(label, text);
            if (!label.gameObject.activeInHierarchy)
            {
                StopTypewriter(typewriter);
                label.maxVisibleCharacters = int.MaxValue;
                label.text = text;
                SetInlineHighlightAnimationState(label, false);
                RebuildInlineHighlights(label);
                return;
            }

            if (useTextAnimator && typewriter != null)
            {
                // Stops typing that is still in progress so the new text starts from the
                // beginning.
                if (typewriter.isShowingText)
                {
                    typewriter.StopShowingText();
                }

                // The highlight is flagged as animating before typing starts. Update's sync clears
                // the flag once this typewriter finishes.
                SetInlineHighlightAnimationState(label, true);
                typewriter.ShowText(text);
                inlineHighlightAnimationSyncPending = true;
                RebuildInlineHighlights(label);
            }
            else
            {
                if (typewriter != null)
                {
                    typewriter.StopShowingText();
                }

                label.text = text;
                SetInlineHighlightAnimationState(label, false);
                RebuildInlineHighlights(label);
            }
        }

        /// <summary>
        /// The highlight component is added only when text containing "&lt;circle"
        /// (case-insensitive) first appears. Once present, it prepares every later text for that
        /// label, including text without the tag.
        /// </summary>
        private string PrepareInlineHighlights(TMP_Text label, string value)
        {
            var text = value ?? string.Empty;
            var highlight = label.GetComponent<TutorialInlineTextHighlight>();
            if (highlight == null && text.IndexOf("<circle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                highlight = label.gameObject.AddComponent<TutorialInlineTextHighlight>();
            }

            if (highlight != null)
            {
                text = highlight.Prepare(text, inlineCircleSprites, inlineCircleColor, inlineCirclePadding);
            }
            return text;
        }

        /// <summary>
        /// Both helpers do nothing for a null label or a label without a highlight component.
        /// </summary>
        private static void RebuildInlineHighlights(TMP_Text label)
        {
            label?.GetComponent<TutorialInlineTextHighlight>()?.RebuildImmediately();
        }

        private static void SetInlineHighlightAnimationState(TMP_Text label, bool active)
        {
            label?.GetComponent<TutorialInlineTextHighlight>()?.SetTextAnimationActive(active);
        }

        /// <summary>
        /// Matches each label's highlight flag to its typewriter, and keeps the sync pending while
        /// any of them is still typing.
        /// </summary>
        private void SyncInlineHighlightAnimationStates()
        {
            bool titleActive = IsShowingText(titleTypewriter);
            bool bodyActive = IsShowingText(bodyTypewriter);
            bool objectiveActive = IsShowingText(objectiveTypewriter);

            SetInlineHighlightAnimationState(titleLabel, titleActive);
            SetInlineHighlightAnimationState(bodyLabel, bodyActive);
            SetInlineHighlightAnimationState(objectiveLabel, objectiveActive);

            inlineHighlightAnimationSyncPending = titleActive || bodyActive || objectiveActive;
        }

        /// <summary>
        /// Returns false when nothing is typing, so the caller can treat the click as an advance
        /// instead.
        /// </summary>
        private bool CompleteTextAnimations()
        {
            if (!IsTextAnimating)
            {
                return false;
            }

            SkipTypewriter(titleTypewriter);
            SkipTypewriter(bodyTypewriter);
            SkipTypewriter(objectiveTypewriter);
            SyncInlineHighlightAnimationStates();
            return true;
        }

        private void StopTextAnimations()
        {
            StopTypewriter(titleTypewriter);
            StopTypewriter(bodyTypewriter);
            StopTypewriter(objectiveTypewriter);
        }

        /// <summary>
        /// True when the pressed object is the skip button or a descendant of it.
        /// </summary>
        private bool IsSkipButtonPointer(GameObject pointerPress)
        {
            if (skipButton == null || pointerPress == null)
            {
                return false;
            }

            Transform pressed = pointerPress.transform;
            Transform button = skipButton.transform;
            return pressed == button || pressed.IsChildOf(button);
        }

        /// <summary>
        /// A hidden skip button never blocks a click. Screen Space Overlay canvases need a null
        /// camera for the hit test; other canvases use their world camera.
        /// </summary>
        private bool IsPointerOverSkipButton(Vector2 screenPosition)
        {
            if (skipButton == null || !skipButton.gameObject.activeInHierarchy)
            {
                return false;
            }

            RectTransform rect = skipButton.transform as RectTransform;
            if (rect == null)
            {
                return false;
            }

            Canvas canvas = skipButton.GetComponentInParent<Canvas>();
            Camera pressCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, screenPosition, pressCamera);
        }

        private static bool IsShowingText(TypewriterByCharacter typewriter)
        {
            return typewriter != null && typewriter.isShowingText;
        }

        /// <summary>
        /// Like StopTypewriter below, acts only on a typewriter that is currently showing text, so
        /// null or idle typewriters are ignored.
        /// </summary>
        private static void SkipTypewriter(TypewriterByCharacter typewriter)
        {
            if (IsShowingText(typewriter))
            {
                typewriter.SkipTypewriter();
            }
        }

        private static void StopTypewriter(TypewriterByCharacter typewriter)
        {
            if (IsShowingText(typewriter))
            {
                typewriter.StopShowingText();
            }
        }

        /// <summary>
        /// The fallback is used only when the configured array is null. An empty array is returned
        /// as it is.
        /// </summary>
        private static string[] NormalizeTags(string[] configured, params string[] fallback)
        {
            return configured ?? fallback ?? Array.Empty<string>();
        }

        /// <summary>
        /// Loads the catalog on every call and makes sure the selection has defaults so SkinId can
        /// resolve. If the catalog or the skin isn't found, the colours are left unchanged.
        /// </summary>
        public void RefreshGuideHandColors()
        {
            ResolveReferences();
            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            CharacterAppearanceSelection.EnsureDefaults(catalog);
            CharacterSkinDefinition skin = catalog.FindSkin(CharacterAppearanceSelection.SkinId);
            if (skin == null)
            {
                return;
            }

            Color handColor = skin.HandColor;
            if (leftHandImage != null)
            {
                leftHandImage.color = handColor;
            }

            if (rightHandImage != null)
            {
                rightHandImage.color = handColor;
            }
        }

        /// <summary>
        /// Searches children, including inactive ones, only while no overlay is assigned.
        /// </summary>
        private void ResolveFocusOverlay()
        {
            if (focusOverlay == null)
            {
                focusOverlay = GetComponentInChildren<TutorialUiFocusOverlay>(true);
            }
        }

        /// <summary>
        /// Runs once until layoutCaptured is cleared. The target layout starts equal to the rest
        /// layout, so a prompt that hasn't been shown yet resolves to its authored pose.
        /// </summary>
        private void CaptureAuthoredLayout()
        {
            if (layoutCaptured)
            {
                return;
            }

            if (visualRoot != null)
            {
                promptRestScale = visualRoot.transform.localScale;
                if (visualRoot.transform is RectTransform promptRect)
                {
                    promptRestAnchoredPosition = promptRect.anchoredPosition;
                }
                promptTargetScale = promptRestScale;
                promptTargetAnchoredPosition = promptRestAnchoredPosition;
            }

            if (guideRect != null)
            {
                guideShownPosition = guideRect.anchoredPosition;
            }

            if (leftHandRect != null)
            {
                leftHandRestLocalPosition = leftHandRect.localPosition;
                leftHandRestScale = leftHandRect.localScale;
            }

            layoutCaptured = true;
        }

        /// <summary>
        /// Reparenting keeps the world position, so the guide doesn't jump, but its
        /// anchoredPosition is then expressed in the new parent's space.
        /// </summary>
        private void SetGuideInsideMask(bool insideMask)
        {
            if (guideMask == null || guideRect == null)
            {
                return;
            }

            Transform targetParent = insideMask ? guideMask : guideMask.parent;
            if (targetParent == null)
            {
                return;
            }

            if (guideRect.parent != targetParent)
            {
                guideRect.SetParent(targetParent, true);
            }

            if (!insideMask && targetParent == guideMask.parent)
            {
                // Place it directly after the mask among its siblings.
                int displayIndex = Mathf.Min(guideMask.GetSiblingIndex() + 1, targetParent.childCount - 1);
                // Example: with the mask at index 2 in a parent of 5 children, the guide moves to
                // index 3. Mathf.Min keeps the index in range.
                guideRect.SetSiblingIndex(displayIndex);
            }
        }

        /// <summary>
        /// Without a guide, the callback runs immediately so Show still presents the prompt.
        /// </summary>
        private void PlayGuideShow(TweenCallback completed = null)
        {
            if (guideRect == null)
            {
                completed?.Invoke();
                return;
            }

            // True when a hide slide is still running. Kill(false) skips that slide's OnComplete,
            // so the guide isn't deactivated or reset.
            bool wasHiding = !guideVisible && guideSequence != null && guideSequence.IsActive();
            guideSequence?.Kill(false);
            // Inside the mask the guide is clipped while it travels. The reparent keeps world
            // position, so anchoredPosition changes, and the shown position is read again after
            // it, unless a hide slide was cut, which already stored it.
            SetGuideInsideMask(true);
            if (!wasHiding)
            {
                guideShownPosition = guideRect.anchoredPosition;
            }
            guideRect.gameObject.SetActive(true);

            // Travel is the guide's height plus padding, with a minimum of 1 unit.
            float travelDistance = Mathf.Max(1f, guideRect.rect.height + guideHiddenPadding);
            guideRect.anchoredPosition = guideShownPosition + Vector2.up * travelDistance;
            guideVisible = true;
            guideSequence = DOTween.Sequence().SetUpdate(true);
            guideSequence.Append(guideRect.DOAnchorPos(
                guideShownPosition,
                Mathf.Max(0.01f, guideMoveDuration))
                .SetEase(Ease.OutCubic));
            // Kill(false) skips this handler, so a cut show never invokes completed. On arrival
            // the guide leaves the mask so it is no longer clipped, and any pending mode is
            // played.
            guideSequence.OnComplete(() =>
            {
                guideSequence = null;
                SetGuideInsideMask(false);
                if (hasPendingTimeMode)
                {
                    PresentTimeMode(pendingTimeMode);
                }
                completed?.Invoke();
            });
        }

        /// <summary>
        /// If the guide is missing or already hidden, only the speed toggle's real visual is
        /// restored.
        /// </summary>
        private void PlayGuideHide()
        {
            if (guideRect == null || !guideVisible)
            {
                RestoreActualSpeedToggleVisual();
                return;
            }

            guideSequence?.Kill(false);
            // The hand returns to rest before the guide moves, so it never rides out while in the
            // middle of a press.
            ResetHandImmediately();
            SetGuideInsideMask(true);
            // Read after moving into the mask, so it is the resting spot in mask space. A Show
            // that cuts this slide reuses it.
            guideShownPosition = guideRect.anchoredPosition;

            // Cleared at the start, so a Show arriving during the slide sees wasHiding and
            // restarts from the stored position.
            guideVisible = false;
            float travelDistance = Mathf.Max(1f, guideRect.rect.height + guideHiddenPadding);
            guideSequence = DOTween.Sequence().SetUpdate(true);
            guideSequence.Append(guideRect.DOAnchorPos(
                guideShownPosition + Vector2.up * travelDistance,
                Mathf.Max(0.01f, guideMoveDuration))
                .SetEase(Ease.InCubic));
            // The guide is deactivated and put back at its shown spot, ready for the next show.
            // Mode memory is cleared so the next appearance counts as a first step.
            guideSequence.OnComplete(() =>
            {
                guideSequence = null;
                guideRect.gameObject.SetActive(false);
                guideRect.anchoredPosition = guideShownPosition;
                hasPresentedTimeMode = false;
                hasPendingTimeMode = false;
                RestoreActualSpeedToggleVisual();
            });
        }

        /// <summary>
        /// Looks for the speed controls, including inactive ones, and does nothing when there are
        /// none.
        /// </summary>
        private static void RestoreActualSpeedToggleVisual()
        {
            FindObjectOfType<GameplaySpeedControlsView>(true)?.RestoreActualSpeedVisual();
        }

        /// <summary>
        /// Applies a configured scale and offset to the authored prompt layout, tweening when the
        /// prompt is already presented and snapping otherwise, then adds a punch.
        /// </summary>
        private void PlayPromptTransition(float configuredScale, Vector2 configuredOffset)
        {
            if (visualRoot == null)
            {
                return;
            }

            CaptureAuthoredLayout();
            promptSequence?.Kill(false);
            RectTransform promptRect = visualRoot.transform as RectTransform;
            float resolvedScale = Mathf.Max(0.01f, configuredScale);
            promptTargetScale = ResolvePromptScale(promptRestScale, resolvedScale);
            promptTargetAnchoredPosition = ResolvePromptPosition(promptRestAnchoredPosition, configuredOffset);
            // Only a prompt already presented and still active tweens between layouts. A first
            // Show, or the first Show after hiding, snaps to the target.
            bool animateLayout = hasPresentedPromptLayout && visualRoot.activeSelf;
            hasPresentedPromptLayout = true;
            visualRoot.SetActive(true);
            // A finished hide leaves the canvas group at alpha 0, so it is made visible and
            // interactive again here.
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }

            promptSequence = DOTween.Sequence().SetUpdate(true);
            float transitionDuration = Mathf.Max(0f, promptLayoutTransitionDuration);
            // Below a ten-thousandth of a second the layout is set immediately instead of tweened.
            if (animateLayout && transitionDuration > 0.0001f)
            {
                if (promptRect != null)
                {
                    promptSequence.Append(promptRect
                        .DOAnchorPos(promptTargetAnchoredPosition, transitionDuration)
                        .SetEase(Ease.OutCubic));
                    promptSequence.Join(visualRoot.transform
                        .DOScale(promptTargetScale, transitionDuration)
                        .SetEase(Ease.OutCubic));
                }
                else
                {
                    promptSequence.Append(visualRoot.transform
                        .DOScale(promptTargetScale, transitionDuration)
                        .SetEase(Ease.OutCubic));
                }
            }
            else
            {
                visualRoot.transform.localScale = promptTargetScale;
                if (promptRect != null)
                {
                    promptRect.anchoredPosition = promptTargetAnchoredPosition;
                }
            }
            // The punch comes after the layout tween, or plays alone when the layout was snapped.
            promptSequence.Append(visualRoot.transform
                .DOPunchScale(
                    ResolvePromptPunch(promptTargetScale, promptPunchScale),
                    Mathf.Max(0.01f, promptPunchDuration),
                    5,
                    0.55f)
                .SetEase(Ease.OutQuad));
            promptSequence.OnComplete(() =>
            {
                // The prompt's OnComplete writes back the scale and position targets from this
                // call, then clears promptSequence.
                visualRoot.transform.localScale = promptTargetScale;
                // Punch is purely decorative. Always restore the authored/configured
                // transition target, including immediate Show calls with transition 0.
                if (promptRect != null)
                {
                    promptRect.anchoredPosition = promptTargetAnchoredPosition;
                }
                promptSequence = null;
            });
        }

        /// <summary>
        /// Only x and y are scaled; z is kept. Example: authored (1, 1, 1) with 1.2 gives (1.2,
        /// 1.2, 1), and a configured 0 is treated as 0.01.
        /// </summary>
        public static Vector3 ResolvePromptScale(Vector3 authoredScale, float configuredScale)
        {
            float resolvedScale = Mathf.Max(0.01f, configuredScale);
            return new Vector3(
                authoredScale.x * resolvedScale,
                authoredScale.y * resolvedScale,
                authoredScale.z);
        }

        public static Vector2 ResolvePromptPosition(Vector2 authoredPosition, Vector2 configuredOffset)
        {
            return authoredPosition + configuredOffset;
        }

        /// <summary>
        /// Absolute values keep the amplitude positive on a mirrored axis, and z gets no punch.
        /// Example: (-1.5, 1.5, 1) with 0.12 gives (0.18, 0.18, 0).
        /// </summary>
        public static Vector3 ResolvePromptPunch(Vector3 targetScale, float configuredPunchScale)
        {
            float punchRatio = Mathf.Max(0f, configuredPunchScale);
            return new Vector3(
                Mathf.Abs(targetScale.x) * punchRatio,
                Mathf.Abs(targetScale.y) * punchRatio,
                0f);
        }

        /// <summary>
        /// Any prompt tween is killed first. If the prompt is already inactive, the guide hide
        /// starts at once.
        /// </summary>
        private void PlayPromptHideThenGuideHide()
        {
            promptSequence?.Kill(false);
            if (visualRoot == null || !visualRoot.activeSelf)
            {
                PlayGuideHide();
                return;
            }

            // Input is blocked while the prompt plays its exit.
            if (canvasGroup != null)
            {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }

            promptSequence = DOTween.Sequence().SetUpdate(true);
            // Punch then shrink to zero with an InBack ease, all in unscaled time.
            promptSequence.Append(visualRoot.transform
                .DOPunchScale(
                    ResolvePromptPunch(visualRoot.transform.localScale, promptPunchScale),
                    Mathf.Max(0.01f, promptPunchDuration),
                    5,
                    0.55f)
                .SetEase(Ease.OutQuad));
            promptSequence.Append(visualRoot.transform
                .DOScale(Vector3.zero, Mathf.Max(0.01f, promptShrinkDuration))
                .SetEase(Ease.InBack));
            // Once the prompt is gone it is reset to its rest layout and alpha 0, and cleared of
            // presented state. Only then does the guide hide start, so the two never overlap.
            promptSequence.OnComplete(() =>
            {
                promptSequence = null;
                visualRoot.SetActive(false);
                visualRoot.transform.localScale = promptRestScale;
                if (visualRoot.transform is RectTransform promptRect)
                {
                    promptRect.anchoredPosition = promptRestAnchoredPosition;
                }
                promptTargetScale = promptRestScale;
                promptTargetAnchoredPosition = promptRestAnchoredPosition;
                hasPresentedPromptLayout = false;
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                }
                PlayGuideHide();
            });
        }

        /// <summary>
        /// Moves the hand to the pause toggle or the normal-speed toggle, presses it, switches the
        /// toggle's tutorial visual at the bottom of the press, then lifts and returns. It returns
        /// early, leaving the hand at rest, if the hand, its parent or the target toggle is
        /// missing.
        /// </summary>
        private void PlayTimeModePress(TutorialTimeMode timeMode)
        {
            ResetHandImmediately();
            if (leftHandRect == null || leftHandRect.parent == null)
            {
                return;
            }

            GameplaySpeedControlsView controls = FindObjectOfType<GameplaySpeedControlsView>(true);
            Toggle target = timeMode == TutorialTimeMode.PauseWorldProgression
                ? controls?.PauseToggle
                : controls?.NormalSpeedToggle;
            RectTransform targetRect = target != null ? target.transform as RectTransform : null;
            if (targetRect == null)
            {
                return;
            }

            // The toggle's centre in world space, converted into the hand parent's local space so
            // DOLocalMove can use it.
            Vector3 worldPoint = targetRect.TransformPoint(targetRect.rect.center);
            Vector3 handTargetLocalPosition = leftHandRect.parent.InverseTransformPoint(worldPoint);
            RectTransform guideCanvasRect = transform as RectTransform;
            Vector3 shadowWorldPoint = worldPoint + (guideCanvasRect != null
                ? guideCanvasRect.TransformVector(handShadowOffset)
                : (Vector3)handShadowOffset);
            Vector3 handPressWorldPoint = worldPoint + (guideCanvasRect != null
                ? guideCanvasRect.TransformVector(handPressOffset)
                : (Vector3)handPressOffset);
            Vector3 shadowTargetLocalPosition = leftHandRect.parent.InverseTransformPoint(shadowWorldPoint);
            Vector3 handPressLocalPosition = leftHandRect.parent.InverseTransformPoint(handPressWorldPoint);
            float moveDuration = Mathf.Max(0.01f, handMoveDuration);

            // The shadow appears at the hand's rest pose and travels with the hand.
            if (leftHandShadowRect != null)
            {
                leftHandShadowRect.gameObject.SetActive(true);
                leftHandShadowRect.localPosition = leftHandRestLocalPosition;
                leftHandShadowRect.localScale = leftHandRestScale;
            }

            handSequence = DOTween.Sequence().SetUpdate(true);
            handSequence.Append(leftHandRect
                .DOLocalMove(handTargetLocalPosition, moveDuration)
                .SetEase(Ease.OutCubic));
            if (leftHandShadowRect != null)
            {
                handSequence.Join(leftHandShadowRect
                    .DOLocalMove(shadowTargetLocalPosition, moveDuration)
                    .SetEase(Ease.OutCubic));
            }
            handSequence.Append(leftHandRect
                .DOLocalMove(handPressLocalPosition, 0.1f)
                .SetEase(Ease.InQuad));
            if (leftHandShadowRect != null)
            {
                // The shadow flattens while pressed. A rest scale of (1, 1, 1) becomes (1.12,
                // 0.58, 1).
                handSequence.Join(leftHandShadowRect.DOScale(new Vector3(leftHandRestScale.x * 1.12f, leftHandRestScale.y * 0.58f, leftHandRestScale.z), 0.1f));
            }
            // The toggle switches at the bottom of the press. controls can't be null here, because
            // target was read from it.
            handSequence.AppendCallback(() => controls.SetTutorialModeVisual(timeMode == TutorialTimeMode.PauseWorldProgression));
            handSequence.AppendInterval(0.08f);
            handSequence.Append(leftHandRect
                .DOLocalMove(handTargetLocalPosition, 0.1f)
                .SetEase(Ease.OutQuad));
            if (leftHandShadowRect != null)
            {
                handSequence.Join(leftHandShadowRect.DOScale(leftHandRestScale, 0.1f));
            }
            handSequence.Append(leftHandRect
                .DOLocalMove(leftHandRestLocalPosition, moveDuration)
                .SetEase(Ease.InOutCubic));
            if (leftHandShadowRect != null)
            {
                handSequence.Join(leftHandShadowRect
                    .DOLocalMove(leftHandRestLocalPosition, moveDuration)
                    .SetEase(Ease.InOutCubic));
            }
            // On completion the hand snaps to rest and the shadow is hidden.
            handSequence.OnComplete(() =>
            {
                handSequence = null;
                ResetHandImmediately();
            });
        }

        /// <summary>
        /// DOKill on each rect also stops any tween targeting that transform that isn't part of
        /// handSequence. The shadow is put back on the hand's rest pose and hidden.
        /// </summary>
        private void ResetHandImmediately()
        {
            handSequence?.Kill(false);
            handSequence = null;
            if (leftHandRect != null)
            {
                leftHandRect.DOKill(false);
                leftHandRect.localPosition = leftHandRestLocalPosition;
                leftHandRect.localScale = leftHandRestScale;
            }

            if (leftHandShadowRect != null)
            {
                leftHandShadowRect.DOKill(false);
                leftHandShadowRect.localPosition = leftHandRestLocalPosition;
                leftHandShadowRect.localScale = leftHandRestScale;
                leftHandShadowRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Kill(false) runs none of the OnComplete handlers. Their resets, such as deactivating
        /// objects or restoring rest layout, don't happen here.
        /// </summary>
        private void KillAnimations()
        {
            promptSequence?.Kill(false);
            guideSequence?.Kill(false);
            handSequence?.Kill(false);
            promptSequence = null;
            guideSequence = null;
            handSequence = null;
            ResetHandImmediately();
        }

        /// <summary>
        /// Besides visibility, this restores the rest layout and clears hasPresentedPromptLayout,
        /// so the next Show snaps instead of tweening.
        /// </summary>
        private void SetVisibleImmediately(bool visible)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = visible ? 1f : 0f;
                canvasGroup.interactable = visible;
                canvasGroup.blocksRaycasts = visible;
            }

            if (visualRoot != null)
            {
                visualRoot.transform.localScale = promptRestScale;
                if (visualRoot.transform is RectTransform promptRect)
                {
                    promptRect.anchoredPosition = promptRestAnchoredPosition;
                }
                promptTargetScale = promptRestScale;
                promptTargetAnchoredPosition = promptRestAnchoredPosition;
                hasPresentedPromptLayout = false;
                visualRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// A guide outside the mask is moved back in so its shown position is reread in mask space.
        /// It is then placed there and, when made visible, moved out of the mask again.
        /// </summary>
        private void SetGuideImmediately(bool visible)
        {
            guideVisible = visible;
            if (guideRect != null)
            {
                if (!IsGuideInsideMask)
                {
                    SetGuideInsideMask(true);
                    guideShownPosition = guideRect.anchoredPosition;
                }
                guideRect.anchoredPosition = guideShownPosition;
                guideRect.gameObject.SetActive(visible);
                if (visible)
                {
                    SetGuideInsideMask(false);
                }
            }

            // The hand always returns to rest. Hiding also clears mode memory, so the next
            // appearance is treated as a first step.
            ResetHandImmediately();
            if (!visible)
            {
                hasPresentedTimeMode = false;
                hasPendingTimeMode = false;
            }
        }

        /// <summary>
        /// Only this handler raises SkipRequested.
        /// </summary>
        private void HandleSkipClicked()
        {
            SkipRequested?.Invoke();
        }
    }
}
