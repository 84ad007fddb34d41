using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 角色确认后的自动存档提示：在常驻画布上显示角色与提示文字，按不受时间缩放影响的时间淡入，
    /// 停留指定秒数后回调（进入主场景）并销毁自身。无需预制体，界面在代码中搭建。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterAutoSaveTransitionView : MonoBehaviour
    {
        /// <summary>
        /// Caps each fade step at one thirtieth of a second, as the scene curtain does, so a long
        /// frame cannot skip most of the fade.
        /// </summary>
        private const float MaximumFadeDeltaTime = 1f / 30f;
        private const float FigureSize = 240f;
        private const float HandSize = 72f;

        private static CharacterAutoSaveTransitionView active;

        private CanvasGroup canvasGroup;
        private Action completed;

        // Drops a stale reference kept across play sessions when domain reload is disabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            active = null;
        }

        /// <summary>
        /// Fades the overlay in over fadeInDuration, keeps it for visibleDuration (both unscaled
        /// seconds, so a paused game still advances), then calls onComplete and removes the
        /// overlay. A second call replaces a running overlay without calling its callback.
        /// </summary>
        public static void Show(
            Sprite bodySprite,
            Sprite handSprite,
            Color handColor,
            TMP_FontAsset font,
            string message,
            float fadeInDuration,
            float visibleDuration,
            Action onComplete)
        {
            if (active != null)
            {
                Destroy(active.gameObject);
                active = null;
            }

            active = Create(bodySprite, handSprite, handColor, font, message);
            active.completed = onComplete;
            active.StartCoroutine(active.Run(Mathf.Max(0f, fadeInDuration), Mathf.Max(0f, visibleDuration)));
        }

        private static CharacterAutoSaveTransitionView Create(
            Sprite bodySprite,
            Sprite handSprite,
            Color handColor,
            TMP_FontAsset font,
            string message)
        {
            int uiLayer = LayerMask.NameToLayer("UI");
            var overlayObject = new GameObject(
                "CharacterAutoSaveTransition",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster),
                typeof(CanvasGroup),
                typeof(CharacterAutoSaveTransitionView));
            overlayObject.layer = uiLayer;
            // The overlay outlives the scene switch that its callback starts, until it removes
            // itself.
            DontDestroyOnLoad(overlayObject);

            var canvas = overlayObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // Just below the scene transition curtain (short.MaxValue), which then covers it.
            canvas.sortingOrder = short.MaxValue - 1;

            var scaler = overlayObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var group = overlayObject.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            // The overlay swallows input while it exists, so the selection cannot be confirmed
            // twice.
            group.blocksRaycasts = true;
            group.interactable = false;

            Image background = CreateImage("Background", overlayObject.transform, uiLayer);
            RectTransform backgroundRect = background.rectTransform;
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;
            background.color = new Color(0f, 0f, 0f, 0.92f);
            background.raycastTarget = true;

            Image body = CreateImage("Body", overlayObject.transform, uiLayer);
            RectTransform bodyRect = body.rectTransform;
            bodyRect.anchorMin = new Vector2(0.5f, 0.5f);
            bodyRect.anchorMax = new Vector2(0.5f, 0.5f);
            bodyRect.pivot = new Vector2(0.5f, 0.5f);
            bodyRect.anchoredPosition = new Vector2(0f, 60f);
            bodyRect.sizeDelta = new Vector2(FigureSize, FigureSize);
            body.sprite = bodySprite;
            body.preserveAspect = true;
            body.raycastTarget = false;
            // Without a sprite the image would draw a white square, so it stays hidden.
            body.enabled = bodySprite != null;

            Image hand = CreateImage("Hand", bodyRect, uiLayer);
            RectTransform handRect = hand.rectTransform;
            handRect.anchorMin = new Vector2(0.5f, 0.5f);
            handRect.anchorMax = new Vector2(0.5f, 0.5f);
            handRect.pivot = new Vector2(0.5f, 0.5f);
            // Beside the body's lower right, where the figure's hand rests.
            handRect.anchoredPosition = new Vector2(FigureSize * 0.3f, -FigureSize * 0.12f);
            handRect.sizeDelta = new Vector2(HandSize, HandSize);
            hand.sprite = handSprite;
            hand.color = handColor;
            hand.preserveAspect = true;
            hand.raycastTarget = false;
            hand.enabled = handSprite != null;

            var messageObject = new GameObject(
                "Message",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            messageObject.layer = uiLayer;
            RectTransform messageRect = messageObject.GetComponent<RectTransform>();
            messageRect.SetParent(overlayObject.transform, false);
            messageRect.anchorMin = new Vector2(0.5f, 0.5f);
            messageRect.anchorMax = new Vector2(0.5f, 0.5f);
            messageRect.pivot = new Vector2(0.5f, 1f);
            messageRect.anchoredPosition = new Vector2(0f, 60f - FigureSize * 0.5f - 24f);
            messageRect.sizeDelta = new Vector2(900f, 120f);
            var label = messageObject.GetComponent<TextMeshProUGUI>();
            label.font = font != null ? font : TMP_Settings.defaultFontAsset;
            label.text = message ?? string.Empty;
            label.fontSize = 34f;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = true;
            label.raycastTarget = false;

            var view = overlayObject.GetComponent<CharacterAutoSaveTransitionView>();
            view.canvasGroup = group;
            return view;
        }

        private static Image CreateImage(string objectName, Transform parent, int layer)
        {
            var imageObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            imageObject.layer = layer;
            imageObject.GetComponent<RectTransform>().SetParent(parent, false);
            return imageObject.GetComponent<Image>();
        }

        private IEnumerator Run(float fadeInDuration, float visibleDuration)
        {
            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                // Negative deltas are clamped to zero so elapsed time never goes backwards.
                elapsed += Mathf.Min(Mathf.Max(0f, Time.unscaledDeltaTime), MaximumFadeDeltaTime);
                canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeInDuration);
                yield return null;
            }

            canvasGroup.alpha = 1f;

            elapsed = 0f;
            while (elapsed < visibleDuration)
            {
                elapsed += Mathf.Max(0f, Time.unscaledDeltaTime);
                yield return null;
            }

            // The callback is taken before it runs, so it can never run twice.
            Action callback = completed;
            completed = null;
            callback?.Invoke();
            if (active == this)
            {
                active = null;
            }

            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (active == this)
            {
                active = null;
            }
        }
    }
}
