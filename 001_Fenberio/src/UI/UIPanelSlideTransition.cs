/*
 * Slides UI sub-panels from above the screen down to their authored anchored position and back,
 * using DOTween on unscaled time. Panels under the same parent share one black modal backdrop.
 * UIPanelSlideTransition records its layout position once in Prepare, and each show or hide path
 * adds or removes the panel from a static visible set and from UIModalBackdrop. UIModalBackdrop
 * stores one state per backdrop parent, builds the backdrop object on first use, sizes it to the
 * root canvas, and orders it just before the lowest-indexed owning panel. It fades the backdrop
 * out only when the last owner leaves. Both static stores are cleared at subsystem registration,
 * so entries do not carry over between play sessions.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Runtime-only modal backdrop for sub-panels.
    /// </summary>
    internal static class UIModalBackdrop
    {
        /// <summary>
        /// One shared backdrop for one parent. Owners holds the panels that currently want it, and
        /// the backdrop stays up while any live owner remains.
        /// </summary>
        private sealed class BackdropState
        {
            public RectTransform Parent;
            public RectTransform Rect;
            public CanvasGroup Group;
            public Image Image;
            /// <summary>
            /// The running alpha tween, or null. KillFade and the OnComplete callbacks reset it, so
            /// a new fade can always stop the previous one first.
            /// </summary>
            public Tween Fade;
            /// <summary>
            /// A panel is counted once even when it registers twice, for example through OnEnable
            /// and again from Show.
            /// </summary>
            public readonly HashSet<UIPanelSlideTransition> Owners = new HashSet<UIPanelSlideTransition>();
        }

        /// <summary>
        /// Keyed by the parent's GetInstanceID, so every panel that resolves to the same parent
        /// shares a single backdrop.
        /// </summary>
        private static readonly Dictionary<int, BackdropState> States = new Dictionary<int, BackdropState>();
        /// <summary>
        /// Reused scratch list, because a HashSet cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<UIPanelSlideTransition> StaleOwners = new List<UIPanelSlideTransition>();

        public static void Register(UIPanelSlideTransition owner)
        {
            if (owner == null || !owner.UseModalBackdrop)
            {
                return;
            }

            // With a layer anchor, the backdrop goes under the anchor's parent and becomes the
            // anchor's sibling. Otherwise it goes under the panel's own parent.
            RectTransform parent = owner.ResolveModalBackdropLayerAnchor();
            parent = parent != null ? parent.parent as RectTransform : owner.transform.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            int key = parent.GetInstanceID();
            // A stored state whose Parent compares equal to null had its parent destroyed, so a
            // fresh state replaces it.
            if (!States.TryGetValue(key, out BackdropState state) || state.Parent == null)
            {
                state = new BackdropState { Parent = parent };
                States[key] = state;
            }

            // Destroyed owners are dropped first, so they neither keep the backdrop alive nor take
            // part in sibling placement.
            PruneOwners(state);
            state.Owners.Add(owner);
            // The view must exist before geometry, ordering and colour are applied. The opacity of
            // the most recently registered owner wins for the whole shared backdrop.
            EnsureView(state, owner);
            RefreshGeometry(state, owner);
            PlaceBehindFirstTarget(state);
            state.Image.color = new Color(0f, 0f, 0f, owner.ModalBackdropOpacity);
            state.Rect.gameObject.SetActive(true);
            RefreshInteraction(state);

            // Stops any fade-out in progress, which would otherwise deactivate the backdrop when
            // it completes.
            KillFade(state);
            if (owner.ModalBackdropFadeDuration <= 0f)
            {
                state.Group.alpha = 1f;
                return;
            }

            // DOFade starts from the current alpha, so re-registering during a fade-out reverses
            // it from where it was. SetUpdate(true) keeps it running when timeScale is 0.
            state.Fade = state.Group.DOFade(1f, owner.ModalBackdropFadeDuration)
                .SetEase(Ease.OutSine)
                .SetUpdate(true)
                .OnComplete(() => state.Fade = null);
        }

        /// <summary>
        /// Every state is searched instead of recomputing the key, so the owner is removed wherever
        /// it was registered.
        /// </summary>
        public static void Unregister(UIPanelSlideTransition owner)
        {
            if (owner == null)
            {
                return;
            }

            foreach (BackdropState state in States.Values)
            {
                if (!state.Owners.Remove(owner))
                {
                    continue;
                }

                PruneOwners(state);
                if (state.Owners.Count > 0)
                {
                    PlaceBehindFirstTarget(state);
                    RefreshInteraction(state);
                }
                else
                {
                    // The fade-out uses the departing owner's duration and raycast setting.
                    FadeOut(state, owner.ModalBackdropFadeDuration, owner.ModalBackdropBlocksRaycasts);
                }
            }
        }

        /// <summary>
        /// Destroys every backdrop object and forgets all state. ResetVisiblePanels calls this at
        /// load.
        /// </summary>
        public static void Reset()
        {
            foreach (BackdropState state in States.Values)
            {
                KillFade(state);
                if (state.Rect != null)
                {
                    UnityEngine.Object.Destroy(state.Rect.gameObject);
                }
            }

            States.Clear();
            StaleOwners.Clear();
        }

        /// <summary>
        /// Builds the backdrop only once per state. The hide flags keep it out of saved scenes and
        /// builds. ignoreLayout stops a parent layout group from positioning it. Alpha starts at 0
        /// so the first Register fades in from invisible.
        /// </summary>
        private static void EnsureView(BackdropState state, UIPanelSlideTransition owner)
        {
            if (state.Rect != null)
            {
                return;
            }

            GameObject gameObject = new GameObject(
                "[Runtime] Modal Backdrop",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(LayoutElement));
            gameObject.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            gameObject.layer = state.Parent != null ? state.Parent.gameObject.layer : owner.gameObject.layer;
            state.Rect = gameObject.GetComponent<RectTransform>();
            state.Image = gameObject.GetComponent<Image>();
            state.Group = gameObject.GetComponent<CanvasGroup>();
            LayoutElement element = gameObject.GetComponent<LayoutElement>();

            element.ignoreLayout = true;
            state.Image.color = Color.black;
            state.Image.raycastTarget = true;
            state.Group.alpha = 0f;
            state.Rect.SetParent(state.Parent, false);
        }

        /// <summary>
        /// Sizes the backdrop to cover the whole root canvas, expressed in the parent's local
        /// space, so it covers the screen even when the parent is smaller. Without a canvas it
        /// falls back to stretching across the parent.
        /// </summary>
        private static void RefreshGeometry(BackdropState state, UIPanelSlideTransition owner)
        {
            Canvas canvas = owner.GetComponentInParent<Canvas>(true);
            RectTransform root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null)
            {
                state.Rect.anchorMin = Vector2.zero;
                state.Rect.anchorMax = Vector2.one;
                state.Rect.offsetMin = Vector2.zero;
                state.Rect.offsetMax = Vector2.zero;
                return;
            }

            // Gives the root canvas bounds relative to state.Parent. With centred anchors,
            // localPosition takes the centre and sizeDelta equals the rect size.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(state.Parent, root);
            state.Rect.anchorMin = new Vector2(0.5f, 0.5f);
            state.Rect.anchorMax = new Vector2(0.5f, 0.5f);
            state.Rect.pivot = new Vector2(0.5f, 0.5f);
            state.Rect.localRotation = Quaternion.identity;
            state.Rect.localScale = Vector3.one;
            state.Rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0f);
            state.Rect.sizeDelta = new Vector2(bounds.size.x, bounds.size.y);
        }

        /// <summary>
        /// Among the owners, finds the direct child of Parent (the owner's anchor, or the panel
        /// itself) with the lowest sibling index. The backdrop is placed just before it, so it
        /// draws under that panel and over earlier siblings. If no owner is a direct child, the
        /// order is left unchanged.
        /// </summary>
        private static void PlaceBehindFirstTarget(BackdropState state)
        {
            if (state.Rect == null || state.Parent == null)
            {
                return;
            }

            Transform firstTarget = null;
            int firstIndex = int.MaxValue;
            foreach (UIPanelSlideTransition owner in state.Owners)
            {
                if (owner == null)
                {
                    continue;
                }

                RectTransform ownerAnchor = owner.ResolveModalBackdropLayerAnchor();
                Transform target = ownerAnchor != null && ownerAnchor.parent == state.Parent
                    ? ownerAnchor
                    : owner.transform.parent == state.Parent
                        ? owner.transform
                        : null;
                if (target == null)
                {
                    continue;
                }

                int siblingIndex = target.GetSiblingIndex();
                if (siblingIndex < firstIndex)
                {
                    firstTarget = target;
                    firstIndex = siblingIndex;
                }
            }

            if (firstTarget == null)
            {
                return;
            }

            int oldIndex = state.Rect.GetSiblingIndex();
            int targetIndex = firstTarget.GetSiblingIndex();
            // Removing the backdrop from an earlier slot shifts the target down by one. Example:
            // children [a,B,c,d,T] with backdrop B at 1 and T at 4. Index 3 gives [a,c,d,B,T],
            // while 4 would put B after T and cover it.
            if (oldIndex < targetIndex)
            {
                targetIndex--;
            }

            state.Rect.SetSiblingIndex(Mathf.Max(0, targetIndex));
        }

        /// <summary>
        /// A zero or negative duration hides and deactivates at once. Otherwise raycast blocking
        /// during the fade follows the departing owner's flag.
        /// </summary>
        private static void FadeOut(BackdropState state, float duration, bool blockRaycastsDuringFade)
        {
            if (state.Rect == null || state.Group == null)
            {
                return;
            }

            KillFade(state);
            if (duration <= 0f)
            {
                state.Group.alpha = 0f;
                state.Group.blocksRaycasts = false;
                state.Group.interactable = false;
                state.Rect.gameObject.SetActive(false);
                return;
            }

            state.Image.raycastTarget = blockRaycastsDuringFade;
            state.Group.blocksRaycasts = blockRaycastsDuringFade;
            state.Group.interactable = blockRaycastsDuringFade;

            state.Fade = state.Group.DOFade(0f, duration)
                .SetEase(Ease.InSine)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    state.Fade = null;
                    state.Group.blocksRaycasts = false;
                    state.Group.interactable = false;
                    // Deactivates only if no owner registered while the fade ran.
                    if (state.Owners.Count == 0 && state.Rect != null)
                    {
                        state.Rect.gameObject.SetActive(false);
                    }
                });
        }

        /// <summary>
        /// Blocks input if any live owner asks for it, so one blocking panel makes the shared
        /// backdrop block for all panels under that parent.
        /// </summary>
        private static void RefreshInteraction(BackdropState state)
        {
            if (state.Image == null || state.Group == null)
            {
                return;
            }

            bool block = false;
            foreach (UIPanelSlideTransition owner in state.Owners)
            {
                if (owner != null && owner.ModalBackdropBlocksRaycasts)
                {
                    block = true;
                    break;
                }
            }

            state.Image.raycastTarget = block;
            state.Group.blocksRaycasts = block;
            state.Group.interactable = block;
        }

        private static void PruneOwners(BackdropState state)
        {
            StaleOwners.Clear();
            foreach (UIPanelSlideTransition owner in state.Owners)
            {
                // Unity's overloaded == reports destroyed objects as null, which is how stale
                // owners are detected.
                if (owner == null)
                {
                    StaleOwners.Add(owner);
                }
            }

            for (int i = 0; i < StaleOwners.Count; i++)
            {
                state.Owners.Remove(StaleOwners[i]);
            }

            StaleOwners.Clear();
        }

        private static void KillFade(BackdropState state)
        {
            if (state.Fade == null)
            {
                return;
            }

            // DOTween's Kill does not complete the tween by default, so OnComplete callbacks skip.
            state.Fade.Kill();
            state.Fade = null;
        }
    }

    /// <summary>
    /// Animation lifecycle helper for sub-panels. The panel's RectTransform is moved
    /// between an off-screen position above the screen and its authored layout position.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/子界面弹出与收回")]
    public sealed class UIPanelSlideTransition : MonoBehaviour
    {
        [Header("Motion")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("界面从屏幕上方移动到原布局位置所需时间。")]
        [InspectorName("弹出时间（秒）")]
        private float showDuration = 0.75f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("界面从原布局位置移出屏幕上方所需时间。")]
        [InspectorName("收回时间（秒）")]
        private float hideDuration = 0.4f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("隐藏位置越过屏幕顶部后额外保留的距离。")]
        [InspectorName("屏幕外顶部留白")]
        private float offscreenTopPadding = 80f;

        [SerializeField]
        [Tooltip("进入动画的 DOTween Ease，默认使用 OutElastic。")]
        [InspectorName("弹出缓动曲线")]
        private Ease showEase = Ease.OutElastic;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("OutElastic 的振幅。数值越大，弹性回摆越强。仅弹性缓动曲线使用。")]
        [InspectorName("弹性强度")]
        private float showElasticAmplitude = 1f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("OutElastic 的振荡周期。数值越小，回摆越密集。仅弹性缓动曲线使用。")]
        [InspectorName("弹性周期")]
        private float showElasticPeriod = 0.7f;

        [SerializeField]
        [Tooltip("退出动画的 DOTween Ease，默认使用 InElastic。")]
        [InspectorName("收回缓动曲线")]
        private Ease hideEase = Ease.InSine;

        [Header("公共背景遮罩")]
        [SerializeField]
        [Tooltip("开启后，弹出该子界面时在其父级动态创建全屏黑色遮罩；遮罩不会写入子界面 Prefab。")]
        [InspectorName("使用半透明背景遮罩")]
        private bool useModalBackdrop = true;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("公共全屏黑色遮罩的目标不透明度。")]
        [InspectorName("遮罩不透明度")]
        private float modalBackdropOpacity = 0.55f;

        [SerializeField]
        [Tooltip("关闭后遮罩仍会显示，但鼠标事件可穿透到下层 UI。适用于需要从快捷栏或背包拖拽物品的面板。")]
        [InspectorName("遮罩拦截鼠标事件")]
        private bool modalBackdropBlocksRaycasts = true;

        [SerializeField]
        [Tooltip("可选的遮罩层级参考。运行时会把遮罩放到该对象的同级并排在它前面。")]
        [InspectorName("遮罩放在此对象后面")]
        private RectTransform modalBackdropLayerAnchor;

        [SerializeField]
        [Tooltip("当参考对象无法跨 Prefab 绑定时，在根 Canvas 中按名称自动查找。")]
        [InspectorName("遮罩层级参考名称")]
        private string modalBackdropLayerAnchorName = string.Empty;

        [SerializeField]
        [Min(0f)]
        [Tooltip("公共遮罩渐显、渐隐所需时间。")]
        [InspectorName("遮罩渐变时间（秒）")]
        private float modalBackdropFadeDuration = 0.2f;

        /// <summary>
        /// Captured once by Prepare. shownAnchoredPosition is the layout position that every show
        /// returns to and every hide restores.
        /// </summary>
        private RectTransform panelRect;
        private Vector2 shownAnchoredPosition;
        private Tween movement;
        /// <summary>
        /// Stays false when the transform is not a RectTransform, so Prepare retries on every call.
        /// </summary>
        private bool prepared;
        private static readonly HashSet<UIPanelSlideTransition> VisiblePanels = new HashSet<UIPanelSlideTransition>();

        public bool IsAnimating => movement != null && movement.IsActive();
        /// <summary>
        /// True while any panel is registered, whether or not its animation has finished.
        /// </summary>
        public static bool HasVisiblePanel => VisiblePanels.Count > 0;

        internal bool UseModalBackdrop => useModalBackdrop;
        internal float ModalBackdropOpacity => modalBackdropOpacity;
        internal bool ModalBackdropBlocksRaycasts => modalBackdropBlocksRaycasts;
        internal float ModalBackdropFadeDuration => modalBackdropFadeDuration;

        /// <summary>
        /// Calls Prepare so the value is valid even before Awake has run.
        /// </summary>
        public Vector2 ShownAnchoredPosition
        {
            get
            {
                Prepare();
                return shownAnchoredPosition;
            }
        }

        /// <summary>
        /// Returns null for an object without a RectTransform. Otherwise it prepares the component
        /// so the shown position is taken from the current layout.
        /// </summary>
        public static UIPanelSlideTransition GetMounted(GameObject panel)
        {
            if (panel == null || !(panel.transform is RectTransform))
            {
                return null;
            }

            UIPanelSlideTransition transition = panel.GetComponent<UIPanelSlideTransition>();
            if (transition != null)
            {
                transition.Prepare();
            }

            return transition;
        }

        private void Awake()
        {
            Prepare();
        }

        /// <summary>
        /// Registers on any activation, so a SetActive(true) from outside also raises the backdrop.
        /// </summary>
        private void OnEnable()
        {
            Prepare();
            RegisterVisible();
        }

        private void OnDestroy()
        {
            UnregisterVisible();
            KillMovement();
        }

        /// <summary>
        /// Deactivation by any route releases the panel's hold on the backdrop.
        /// </summary>
        private void OnDisable()
        {
            UnregisterVisible();
        }

        /// <summary>
        /// A panel without a RectTransform is simply activated. Otherwise it jumps to the
        /// off-screen position and tweens to the shown one. Activating triggers OnEnable
        /// registration as well, and the repeated Register only restarts the backdrop fade.
        /// </summary>
        public void Show()
        {
            Prepare();
            if (panelRect == null)
            {
                gameObject.SetActive(true);
                return;
            }

            KillMovement();
            gameObject.SetActive(true);
            RegisterVisible();
            panelRect.anchoredPosition = GetOffscreenAnchoredPosition();
            movement = panelRect.DOAnchorPos(shownAnchoredPosition, showDuration);
            ApplyShowEase(movement);
            // The OnComplete callback clears movement, so IsAnimating turns false once the slide
            // ends.
            movement.SetUpdate(true).OnComplete(() => movement = null);
        }

        /// <summary>
        /// When the panel is already inactive, completed runs synchronously. A hide stopped by
        /// KillMovement from another Show or Hide never invokes its completed callback.
        /// </summary>
        public void Hide(Action completed = null)
        {
            Prepare();
            if (!gameObject.activeSelf || panelRect == null)
            {
                HideImmediately();
                completed?.Invoke();
                return;
            }

            KillMovement();
            // The backdrop starts fading while the panel slides out. The panel stays in
            // VisiblePanels until SetActive(false) triggers OnDisable.
            UIModalBackdrop.Unregister(this);
            movement = panelRect.DOAnchorPos(GetOffscreenAnchoredPosition(), hideDuration)
                .SetEase(hideEase)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    movement = null;
                    // Restores the layout position so a later enable, or a later Prepare on this
                    // object, sees the authored position.
                    panelRect.anchoredPosition = shownAnchoredPosition;
                    gameObject.SetActive(false);
                    completed?.Invoke();
                });
        }

        public void ShowImmediately()
        {
            Prepare();
            KillMovement();
            if (panelRect != null)
            {
                panelRect.anchoredPosition = shownAnchoredPosition;
            }
            gameObject.SetActive(true);
            RegisterVisible();
        }

        /// <summary>
        /// Snaps back to the shown position before deactivating, so the next activation without
        /// Show appears in place.
        /// </summary>
        public void HideImmediately()
        {
            Prepare();
            KillMovement();
            UnregisterVisible();
            if (panelRect != null)
            {
                panelRect.anchoredPosition = shownAnchoredPosition;
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs at subsystem registration on entering play mode, clearing static state left from a
        /// previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetVisiblePanels()
        {
            VisiblePanels.Clear();
            UIModalBackdrop.Reset();
        }

        private void RegisterVisible()
        {
            VisiblePanels.Add(this);
            UIModalBackdrop.Register(this);
        }

        private void UnregisterVisible()
        {
            VisiblePanels.Remove(this);
            UIModalBackdrop.Unregister(this);
        }

        /// <summary>
        /// The anchored position at the first call becomes the shown position, so the first call
        /// must happen while the panel sits at its layout position.
        /// </summary>
        private void Prepare()
        {
            if (prepared)
            {
                return;
            }

            panelRect = transform as RectTransform;
            if (panelRect == null)
            {
                return;
            }

            shownAnchoredPosition = panelRect.anchoredPosition;
            prepared = true;
        }

        /// <summary>
        /// An explicit reference wins. Otherwise the root canvas is searched, inactive objects
        /// included, for the first RectTransform whose name matches exactly. This runs on every
        /// Register and every placement, so the search repeats each time.
        /// </summary>
        internal RectTransform ResolveModalBackdropLayerAnchor()
        {
            if (modalBackdropLayerAnchor != null)
            {
                return modalBackdropLayerAnchor;
            }

            if (string.IsNullOrWhiteSpace(modalBackdropLayerAnchorName))
            {
                return null;
            }

            Canvas canvas = GetComponentInParent<Canvas>(true);
            Transform root = canvas != null ? canvas.rootCanvas.transform : transform.root;
            RectTransform[] candidates = root.GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < candidates.Length; i++)
            {
                RectTransform candidate = candidates[i];
                if (candidate != null && string.Equals(candidate.name, modalBackdropLayerAnchorName, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        private Vector2 GetOffscreenAnchoredPosition()
        {
            float distance = ResolveUpwardDistance();
            return shownAnchoredPosition + Vector2.up * distance;
        }

        /// <summary>
        /// Distance upward that clears the top of the root canvas by offscreenTopPadding. The panel
        /// is moved to its shown position only while it is measured, then put back.
        /// </summary>
        private float ResolveUpwardDistance()
        {
            Canvas rootCanvas = GetComponentInParent<Canvas>(true);
            RectTransform viewport = rootCanvas != null ? rootCanvas.rootCanvas.transform as RectTransform : null;
            if (viewport != null)
            {
                Vector2 current = panelRect.anchoredPosition;
                panelRect.anchoredPosition = shownAnchoredPosition;
                Bounds shownBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, panelRect);
                panelRect.anchoredPosition = current;
                // Example: viewport yMax 540, panel bottom at -200, padding 80 gives 820. A panel
                // height of 400 gives 480, so 820 is used and the panel's bottom ends 80 above the
                // top.
                return Mathf.Max(panelRect.rect.height + offscreenTopPadding, viewport.rect.yMax - shownBounds.min.y + offscreenTopPadding);
            }

            RectTransform parent = panelRect.parent as RectTransform;
            float parentHeight = parent != null ? parent.rect.height : Screen.height;
            // Without a canvas, the parent height (or the screen height) plus the panel height and
            // padding is used, with a minimum of 1.
            return Mathf.Max(1f, parentHeight + panelRect.rect.height + offscreenTopPadding);
        }

        private void KillMovement()
        {
            if (movement == null)
            {
                return;
            }

            movement.Kill();
            movement = null;
        }

        /// <summary>
        /// Elastic eases receive amplitude and period, each clamped to at least 0.01. Other eases
        /// ignore them. The hide tween uses hideEase without these parameters.
        /// </summary>
        private void ApplyShowEase(Tween tween)
        {
            if (tween == null)
            {
                return;
            }

            if (showEase == Ease.OutElastic || showEase == Ease.InElastic || showEase == Ease.InOutElastic)
            {
                tween.SetEase(showEase, Mathf.Max(0.01f, showElasticAmplitude), Mathf.Max(0.01f, showElasticPeriod));
            }
            else
            {
                tween.SetEase(showEase);
            }
        }
    }
}
