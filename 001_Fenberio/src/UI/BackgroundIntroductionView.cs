/*
 * Plays the intro slideshow. Each slide gets a page object under slideHost, and every Advance
 * reveals one more element: its image is added and the shared caption is replaced. After a slide's
 * last element, the next Advance starts a coroutine that slides the page off-screen with an eased
 * curve, destroys it and builds the next playable slide. When no playable slide is left, the
 * character selection scene is loaded. The transitioning flag blocks input during the animation,
 * and BeginPresentation resets all the progress fields.
 */
using System.Collections;
using Fenberio.Audio;
using Fenberio.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 背景介绍界面。每点一次按钮显示当前幻灯片的下一个
    /// 元素；最后一个元素之后点按钮切走当前页，并自动进入下一张。所有幻灯片
    /// 播完后返回角色选择。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/背景介绍界面")]
    public sealed class BackgroundIntroductionView : MonoBehaviour
    {
        [Header("内容")]
        [SerializeField] private BackgroundIntroductionDefinition definition;
        [SerializeField] private RectTransform slideHost;
        [SerializeField] private TMP_Text captionTemplate;
        [SerializeField] private TMP_Text pageLabel;
        [SerializeField] private Button advanceButton;

        [Header("翻页")]
        [SerializeField, Tooltip("页面方向设为 (0, 0) 时使用的默认方向。")]
        private Vector2 slideExitDirection = Vector2.left;
        [SerializeField, Min(1f), Tooltip("以上述 UI 参考分辨率像素计。")]
        private float slideExitDistance = 2200f;
        [SerializeField, Min(0f), Tooltip("上一页完全移出屏幕所用的时间。")]
        private float slideExitDuration = 0.65f;

        [Header("流程")]
        [SerializeField] private string characterSelectionSceneName = "CharacterSelection";

        /// <summary>
        /// Null from the start of an exit animation until the next page is created, so nothing can
        /// be attached to the outgoing page.
        /// </summary>
        private RectTransform currentPage;
        private TMP_Text currentCaption;
        /// <summary>
        /// -1 means no slide is shown; the page label displays this value plus one.
        /// </summary>
        private int slideIndex = -1;
        /// <summary>
        /// Next element to reveal. It equals the slide's element count once everything is shown.
        /// </summary>
        private int nextElementIndex;
        /// <summary>
        /// Set while the exit coroutine runs; Advance ignores clicks in that time.
        /// </summary>
        private bool transitioning;

        public BackgroundIntroductionDefinition Definition => definition;
        public RectTransform SlideHost => slideHost;
        public TMP_Text CaptionTemplate => captionTemplate;
        public Button AdvanceButton => advanceButton;
        public string CharacterSelectionSceneName => characterSelectionSceneName;
        public Vector2 SlideExitDirection => slideExitDirection;
        public float SlideExitDistance => slideExitDistance;
        public float SlideExitDuration => slideExitDuration;

        private void Awake()
        {
            // Resets time scale on entry; the exit animation uses unscaled time either way.
            Time.timeScale = 1f;
            // Removing first keeps the button from carrying this listener twice.
            advanceButton?.onClick.RemoveListener(Advance);
            advanceButton?.onClick.AddListener(Advance);
            // Runs in Awake. Values set later by Configure, apart from the advance button, take
            // effect only after BeginPresentation is called again.
            BeginPresentation();
        }

        private void OnDestroy() => advanceButton?.onClick.RemoveListener(Advance);

        public void Configure(
            BackgroundIntroductionDefinition valueDefinition,
            RectTransform valueSlideHost,
            TMP_Text valueCaptionTemplate,
            TMP_Text valuePageLabel,
            Button valueAdvanceButton,
            string valueCharacterSelectionSceneName = "CharacterSelection",
            Vector2? valueSlideExitDirection = null,
            float valueSlideExitDistance = 2200f,
            float valueSlideExitDuration = 0.65f)
        {
            definition = valueDefinition;
            slideHost = valueSlideHost;
            captionTemplate = valueCaptionTemplate;
            pageLabel = valuePageLabel;
            advanceButton?.onClick.RemoveListener(Advance);
            advanceButton = valueAdvanceButton;
            advanceButton?.onClick.AddListener(Advance);
            // A blank scene name falls back to the default.
            characterSelectionSceneName = string.IsNullOrWhiteSpace(valueCharacterSelectionSceneName)
                ? "CharacterSelection"
                : valueCharacterSelectionSceneName;
            // Null becomes left. A zero vector is kept and resolved to left at exit time.
            slideExitDirection = valueSlideExitDirection ?? Vector2.left;
            // Distance is at least 1 and duration at least 0; a duration of 0 skips the animation
            // entirely.
            slideExitDistance = Mathf.Max(1f, valueSlideExitDistance);
            slideExitDuration = Mathf.Max(0f, valueSlideExitDuration);
        }

        public void BeginPresentation()
        {
            // Stops any running exit coroutine first. Without this, a stale transition could
            // destroy or replace pages after the reset.
            StopAllCoroutines();
            transitioning = false;
            ClearRuntimePages();
            // Finds the first slide with at least one element. If there is none, the view goes
            // straight to character selection.
            slideIndex = FindNextPlayableSlide(-1);
            if (slideIndex < 0)
            {
                EnterCharacterSelection();
                return;
            }

            currentPage = CreatePage(slideIndex);
            nextElementIndex = 0;
            // The first element appears immediately. A slide with 3 elements therefore takes 2
            // clicks to reveal the rest and a third click to leave.
            ShowNextElement();
            RefreshPageLabel();
        }

        /// <summary>出现下一个元素，或在当前幻灯片播完后切到下一张。</summary>
        public void Advance()
        {
            if (transitioning || definition == null) return;
            var slide = GetSlide(slideIndex);
            // Keeps revealing while elements remain. Once nextElementIndex reaches the count, or
            // the slide is missing, the click becomes a page change.
            if (slide != null && nextElementIndex < slide.Count)
            {
                ShowNextElement();
                return;
            }

            // -1 when no later slide has elements, which makes the coroutine end the presentation.
            var nextSlide = FindNextPlayableSlide(slideIndex);
            StartCoroutine(TransitionToSlide(nextSlide));
        }

        private IEnumerator TransitionToSlide(int nextSlide)
        {
            transitioning = true;
            var outgoingPage = currentPage;
            var outgoingSlide = GetSlide(slideIndex);
            // Detached before the animation so a reveal cannot attach images to the page that is
            // leaving.
            currentPage = null;
            // Played when the exit starts, even if the duration is 0.
            SoundManager.TryPlaySfx(outgoingSlide?.ExitSound);

            if (outgoingPage != null && slideExitDuration > 0f)
            {
                var direction = ResolveExitDirection(outgoingSlide);
                var start = outgoingPage.anchoredPosition;
                var end = start + direction * slideExitDistance;
                var elapsed = 0f;
                while (elapsed < slideExitDuration)
                {
                    // Unscaled time keeps the animation running regardless of Time.timeScale.
                    elapsed += Time.unscaledDeltaTime;
                    var linear = Mathf.Clamp01(elapsed / slideExitDuration);
                    // 缓入缓出，类似拉开一张纸。
                    var t = linear * linear * (3f - 2f * linear);
                    // Comparing the page with null also catches a page destroyed during the
                    // animation.
                    if (outgoingPage != null) outgoingPage.anchoredPosition = Vector2.LerpUnclamped(start, end, t);
                    yield return null;
                }

                if (outgoingPage != null) outgoingPage.anchoredPosition = end;
            }

            if (outgoingPage != null) Destroy(outgoingPage.gameObject);
            if (nextSlide < 0)
            {
                // Cleared before loading. If the scene cannot be loaded, a later click reaches
                // this path again, because slideIndex is left on the last slide.
                transitioning = false;
                EnterCharacterSelection();
                yield break;
            }

            slideIndex = nextSlide;
            currentPage = CreatePage(slideIndex);
            nextElementIndex = 0;
            ShowNextElement();
            RefreshPageLabel();
            transitioning = false;
        }

        private Vector2 ResolveExitDirection(BackgroundIntroductionDefinition.Slide slide)
        {
            var direction = slide != null ? slide.ExitDirection : Vector2.zero;
            // Falls back from the slide's direction to the view default, and then to left. The
            // result is normalized so the page travels exactly slideExitDistance; for example (3,
            // 4) becomes (0.6, 0.8), and with 2200 that is an offset of (1320, 1760).
            if (direction.sqrMagnitude <= 0.0001f) direction = slideExitDirection;
            if (direction.sqrMagnitude <= 0.0001f) direction = Vector2.left;
            return direction.normalized;
        }

        private void ShowNextElement()
        {
            var slide = GetSlide(slideIndex);
            if (slide == null || nextElementIndex >= slide.Count) return;

            // The index is advanced before the image is named, so image names start at 01.
            var element = slide.Elements[nextElementIndex++];
            // A null element still uses up a click.
            if (element == null) return;

            if (element.Sprite != null && currentPage != null)
            {
                var go = new GameObject($"ElementImage_{nextElementIndex:00}", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
                {
                    layer = gameObject.layer
                };
                go.transform.SetParent(currentPage, false);
                var imageRect = go.GetComponent<RectTransform>();
                // Centred anchors and pivot make ImagePosition an offset from the page centre.
                imageRect.pivot = imageRect.anchorMin = imageRect.anchorMax = new Vector2(0.5f, 0.5f);
                imageRect.anchoredPosition = element.ImagePosition;
                imageRect.localScale = new Vector3(element.ImageScale.x, element.ImageScale.y, 1f);
                imageRect.localRotation = Quaternion.Euler(0f, 0f, element.ImageRotation);
                var image = go.GetComponent<Image>();
                image.sprite = element.Sprite;
                image.preserveAspect = true;
                image.raycastTarget = false;
                // Sizes the image to the sprite's pixel size; the localScale set above multiplies
                // on top of that.
                image.SetNativeSize();
            }

            // Only the latest element's text is shown. Moving the caption to the last sibling
            // keeps it drawn above images added after it.
            if (currentCaption != null)
            {
                var hasText = !string.IsNullOrWhiteSpace(element.Text);
                currentCaption.text = hasText ? element.Text : string.Empty;
                currentCaption.gameObject.SetActive(hasText);
                currentCaption.transform.SetAsLastSibling();
            }
        }

        private RectTransform CreatePage(int index)
        {
            // Without a host there is no page; images are then skipped, but the step still
            // advances.
            if (slideHost == null) return null;
            var page = new GameObject($"RuntimeSlide_{index + 1:00}", typeof(RectTransform))
            {
                layer = gameObject.layer
            };
            page.transform.SetParent(slideHost, false);
            var rect = page.GetComponent<RectTransform>();
            Stretch(rect);

            // Reset so a caption from the previous page is never reused.
            currentCaption = null;
            if (captionTemplate != null)
            {
                // A fresh copy of the template for each page, hidden until an element with text
                // appears.
                currentCaption = Instantiate(captionTemplate, rect, false);
                currentCaption.name = "Caption";
                currentCaption.text = string.Empty;
                currentCaption.raycastTarget = false;
                currentCaption.gameObject.SetActive(false);
            }

            return rect;
        }

        private int FindNextPlayableSlide(int afterIndex)
        {
            if (definition == null) return -1;
            // Skips null slides and slides with no elements.
            for (var i = afterIndex + 1; i < definition.Count; i++)
            {
                var slide = definition.Slides[i];
                if (slide != null && slide.Count > 0) return i;
            }

            return -1;
        }

        private BackgroundIntroductionDefinition.Slide GetSlide(int index)
        {
            if (definition == null || index < 0 || index >= definition.Count) return null;
            return definition.Slides[index];
        }

        private void RefreshPageLabel()
        {
            if (pageLabel == null) return;
            // The label counts all slides, including skipped ones. For example, slideIndex 2 of 5
            // slides reads "3 / 5".
            pageLabel.text = definition == null || definition.Count <= 0
                ? string.Empty
                : $"{slideIndex + 1} / {definition.Count}";
        }

        private void ClearRuntimePages()
        {
            currentPage = null;
            currentCaption = null;
            if (slideHost == null) return;
            // Removes every child of slideHost, not only the runtime pages. Iterating backwards
            // keeps the remaining indices valid. Destroy is deferred in play mode, and
            // DestroyImmediate is used in edit mode.
            for (var i = slideHost.childCount - 1; i >= 0; i--)
            {
                var child = slideHost.GetChild(i);
                if (Application.isPlaying) Destroy(child.gameObject);
                else DestroyImmediate(child.gameObject);
            }
        }

        private void EnterCharacterSelection()
        {
            Time.timeScale = 1f;
            // If the scene is not in the build, an error is logged and the view stays where it is.
            if (string.IsNullOrWhiteSpace(characterSelectionSceneName)
                || !Application.CanStreamedLevelBeLoaded(characterSelectionSceneName))
            {
                Debug.LogError($"[{nameof(BackgroundIntroductionView)}] Scene '{characterSelectionSceneName}' is not available in Build Settings.", this);
                return;
            }

            SceneTransitionLoader.LoadScene(characterSelectionSceneName);
        }

        private static void Stretch(RectTransform rect)
        {
            // Makes the page fill the host exactly, so element positions are relative to the
            // host's centre.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            rect.localScale = Vector3.one;
        }
    }
}
