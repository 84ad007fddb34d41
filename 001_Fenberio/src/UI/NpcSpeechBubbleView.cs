/*
 * Builds and animates a world-space canvas balloon made of a shadow, an outlined panel, a
 * rotated-square tail and auto-sized text. Create assembles this hierarchy in code and wires the
 * serialized references itself; on a prefab instance those references come from the inspector
 * instead. SetContent and SetLocalOffset change the text and position. SetVisible either fades and
 * scales the panel with DOTween sequences on unscaled time, or applies the state at once when
 * asked to or outside play mode. The visible flag changes when a transition starts, so IsVisible
 * reports the target state while a tween is still running.
 */
using DG.Tweening;
using Fenberio.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>World-space speech balloon that is always rendered from the front.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/NPC Speech Bubble View")]
    public sealed class NpcSpeechBubbleView : MonoBehaviour
    {
        /// <summary>
        /// Converts canvas units to world units. The 280 x 96 canvas spans about 1.68 x 0.576 world
        /// units.
        /// </summary>
        private const float WorldScale = 0.006f;
        /// <summary>
        /// Show and hide durations, in seconds of unscaled time.
        /// </summary>
        private const float ShowDuration = 0.16f;
        private const float HideDuration = 0.12f;

        [SerializeField] private Canvas rootCanvas;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform panel;
        [SerializeField] private TMP_Text label;

        /// <summary>
        /// The show or hide sequence currently running. It is killed before a new one starts and on
        /// destroy, so two sequences never drive alpha and scale at the same time.
        /// </summary>
        private Tween visibilityTween;
        /// <summary>
        /// Holds the requested state, which is set before any fade finishes.
        /// </summary>
        private bool visible;

        public bool IsVisible => visible;
        public Canvas RootCanvas => rootCanvas;
        public TMP_Text Label => label;

        public static NpcSpeechBubbleView Create(Transform parent, Vector3 localOffset, TMP_FontAsset font)
        {
            var root = new GameObject(
                "NpcSpeechBubble",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(CanvasGroup),
                typeof(BillboardSprite),
                typeof(NpcSpeechBubbleView));
            var rect = root.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localPosition = localOffset;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one * WorldScale;
            rect.sizeDelta = new Vector2(280f, 96f);

            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Keep the balloon above the surrounding world sprites.
            canvas.overrideSorting = true;
            canvas.sortingLayerName = "VFX";
            canvas.sortingOrder = 1000;
            // The balloon starts with its canvas disabled and alpha at 0, so nothing shows until
            // SetVisible is called.
            canvas.enabled = false;
            // Sets the pixel density for dynamically created bitmaps on this world-space canvas.
            root.GetComponent<CanvasScaler>().dynamicPixelsPerUnit = 10f;

            var group = root.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            // The balloon never takes input or blocks raycasts aimed at things behind it.
            group.interactable = false;
            group.blocksRaycasts = false;

            root.GetComponent<BillboardSprite>().Configure(false);

            var shadow = CreateImageObject("Shadow", rect);
            // Equal offsets on both corners give a copy the size of the panel, shifted 5 units
            // right and 5 units down.
            Stretch(shadow.GetComponent<RectTransform>(), new Vector2(5f, -5f), new Vector2(5f, -5f));
            var shadowImage = shadow.GetComponent<Image>();
            shadowImage.color = new Color(0.11f, 0.07f, 0.035f, 0.46f);
            shadowImage.raycastTarget = false;

            var outline = CreateImageObject("Bubble", rect);
            var panelRect = outline.GetComponent<RectTransform>();
            Stretch(panelRect, Vector2.zero, Vector2.zero);
            var panelImage = outline.GetComponent<Image>();
            panelImage.color = new Color(1f, 0.955f, 0.79f, 0.98f);
            panelImage.raycastTarget = false;

            // The outline draws shifted copies of the panel image at effectDistance, giving it a
            // dark border.
            var panelOutline = outline.AddComponent<UnityEngine.UI.Outline>();
            panelOutline.effectColor = new Color(0.16f, 0.105f, 0.05f, 0.94f);
            panelOutline.effectDistance = new Vector2(2f, -2f);

            // The tail is parented to the panel, so it scales along with it during the show and
            // hide tweens.
            var tail = CreateImageObject("Tail", panelRect);
            var tailRect = tail.GetComponent<RectTransform>();
            tailRect.anchorMin = new Vector2(0.5f, 0f);
            tailRect.anchorMax = new Vector2(0.5f, 0f);
            tailRect.pivot = new Vector2(0.5f, 0.5f);
            // The tail is centred on the panel's bottom edge and moved down 7 units. Rotated 45
            // degrees, the 24-unit square has a half-diagonal of about 17, so its tip sits near 24
            // units below the edge. The part overlapping the panel matches the panel's colour.
            tailRect.anchoredPosition = new Vector2(0f, -7f);
            tailRect.sizeDelta = new Vector2(24f, 24f);
            tailRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var tailImage = tail.GetComponent<Image>();
            tailImage.color = panelImage.color;
            tailImage.raycastTarget = false;

            var contentObject = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            var contentRect = contentObject.GetComponent<RectTransform>();
            contentRect.SetParent(panelRect, false);
            contentRect.anchorMin = Vector2.zero;
            contentRect.anchorMax = Vector2.one;
            // Insets the text 18 units from each side, 14 from the bottom and 12 from the top.
            contentRect.offsetMin = new Vector2(18f, 14f);
            contentRect.offsetMax = new Vector2(-18f, -12f);

            var text = contentObject.GetComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.text = string.Empty;
            text.fontSize = 30f;
            // Text shrinks from 30 down to 18 to fit. Below that it wraps and ends in an ellipsis.
            text.enableAutoSizing = true;
            text.fontSizeMin = 18f;
            text.fontSizeMax = 30f;
            text.color = new Color(0.12f, 0.075f, 0.035f, 1f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;

            var view = root.GetComponent<NpcSpeechBubbleView>();
            // Create is a member of this class, so it can assign the private fields directly.
            view.rootCanvas = canvas;
            view.canvasGroup = group;
            view.panel = panelRect;
            view.label = text;
            // Syncs the flag, canvas, alpha and scale to the hidden state before the view is
            // returned.
            view.ApplyVisibleImmediately(false);
            return view;
        }

        public void SetContent(string content, TMP_FontAsset font = null)
        {
            if (label == null) return;
            // A null font keeps the label's current font.
            if (font != null) label.font = font;
            label.text = content ?? string.Empty;
        }

        public void SetLocalOffset(Vector3 localOffset)
        {
            transform.localPosition = localOffset;
        }

        public void SetVisible(bool value, bool immediate = false)
        {
            // A repeated value is ignored unless immediate is set. An immediate call always
            // reapplies the state, even when it is unchanged.
            if (visible == value && !immediate) return;
            visible = value;

            visibilityTween?.Kill();
            visibilityTween = null;
            // Outside play mode no tween is built and the state is applied directly.
            if (immediate || !Application.isPlaying)
            {
                ApplyVisibleImmediately(value);
                return;
            }

            // If references are missing, the flag still changes but nothing visible does.
            if (rootCanvas == null || canvasGroup == null || panel == null) return;

            // The canvas is enabled in both directions, so the hide fade can be seen.
            rootCanvas.enabled = true;
            if (value)
            {
                // A show always restarts from alpha 0 at 0.82 scale, even if it interrupts a
                // half-finished hide.
                canvasGroup.alpha = 0f;
                panel.localScale = Vector3.one * 0.82f;
                // SetUpdate(true) runs the sequence on unscaled time, so it plays even when
                // timeScale is 0. SetLink ties its lifetime to this GameObject.
                var sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
                sequence.Join(canvasGroup.DOFade(1f, ShowDuration));
                // OutBack overshoots past full size before settling at 1.
                sequence.Join(panel.DOScale(Vector3.one, ShowDuration).SetEase(Ease.OutBack));
                visibilityTween = sequence.OnComplete(() => visibilityTween = null);
            }
            else
            {
                // A hide starts from the current alpha and scale, so interrupting a show fades out
                // from wherever the show had reached.
                var sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
                sequence.Join(canvasGroup.DOFade(0f, HideDuration));
                sequence.Join(panel.DOScale(Vector3.one * 0.9f, HideDuration).SetEase(Ease.InQuad));
                visibilityTween = sequence.OnComplete(() =>
                {
                    visibilityTween = null;
                    // The canvas is disabled and the scale reset only when the hide completes. If
                    // the hide is killed first, these are left for the next transition to set.
                    if (rootCanvas != null) rootCanvas.enabled = false;
                    if (panel != null) panel.localScale = Vector3.one;
                });
            }
        }

        private void OnDestroy()
        {
            visibilityTween?.Kill();
        }

        /// <summary>
        /// Updates the flag along with the visuals and resets the panel scale to 1 in both states.
        /// </summary>
        private void ApplyVisibleImmediately(bool value)
        {
            visible = value;
            if (rootCanvas != null) rootCanvas.enabled = value;
            if (canvasGroup != null) canvasGroup.alpha = value ? 1f : 0f;
            if (panel != null) panel.localScale = Vector3.one;
        }

        private static GameObject CreateImageObject(string objectName, Transform parent)
        {
            // An Image needs a CanvasRenderer to be drawn.
            var child = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rect = child.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return child;
        }

        private static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Anchors span the whole parent, so the offsets below act as margins from the parent's
            // edges.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }
    }
}
