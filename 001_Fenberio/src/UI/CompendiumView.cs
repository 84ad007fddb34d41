/*
 * Drives the compendium panel. Opening it pauses gameplay input and time as a modal block, and it
 * lists one category at a time in a paged grid with a detail pane for the chosen row.
 * SelectCategory collects the category's rows into categoryEntries, and for plants it also records
 * how many theoretical hybrid combinations exist; those hybrids are only materialized when their
 * page is drawn. RebuildVisibleEntries applies the current filter to produce visibleEntries, and
 * RefreshPage instantiates views for the current page's slice of that list. Page and filter are
 * remembered per category across switches. Detail text is assembled from the plant, enemy, item,
 * appearance and world-event catalogs, and unlock events rebuild the category that is open.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Febucci.UI;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Compendium;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Events;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Compendium View")]
    public sealed class CompendiumView : MonoBehaviour, IHybridizationShortcutSuspendable, IEscapeClosableSubInterface
    {
        /// <summary>
        /// One candidate row of the selected category, with its unlock state captured when the
        /// category was populated. RebuildVisibleEntries reads these rows when it applies a filter.
        /// </summary>
        private readonly struct PageEntry
        {
            public readonly CompendiumEntry Entry;
            public readonly bool Unlocked;

            public PageEntry(CompendiumEntry entry, bool unlocked)
            {
                Entry = entry;
                Unlocked = unlocked;
            }
        }

        /// <summary>
        /// One row that passed the current filter, in display order. It is either a concrete entry
        /// or a hybrid plant held only by its index in PlantHybridCompendium, so a hybrid's view
        /// and composite sprite are built only when its page is shown.
        /// </summary>
        private readonly struct VisibleEntry
        {
            public readonly CompendiumEntry Entry;
            public readonly int HybridIndex;
            public readonly CompendiumCategory Category;
            public readonly string Id;
            public readonly bool Unlocked;
            public readonly bool IsHybrid;

            public VisibleEntry(CompendiumEntry entry, bool unlocked)
            {
                Entry = entry;
                // -1 marks a concrete entry; RefreshPage decides between the two kinds by IsHybrid
                // rather than by this value.
                HybridIndex = -1;
                Category = entry.Category;
                Id = entry.Id;
                Unlocked = unlocked;
                IsHybrid = false;
            }

            public VisibleEntry(int hybridIndex, string id, bool unlocked)
            {
                Entry = null;
                HybridIndex = hybridIndex;
                // Hybrid rows are reported as plants, so FindFirstNewVisibleIndex checks new-state
                // under the Plant category using the combination id.
                Category = CompendiumCategory.Plant;
                Id = id;
                Unlocked = unlocked;
                IsHybrid = true;
            }
        }

        [Header("Authored UI")]
        [SerializeField] private GameObject panel;
        [SerializeField] private Button closeButton;
        /// <summary>
        /// Button i selects category (CompendiumCategory)i, so the array order must follow the enum
        /// order. EnsureEventCategoryButton may grow this array at runtime.
        /// </summary>
        [SerializeField] private Button[] categoryButtons;
        [SerializeField] private Transform gridRoot;
        /// <summary>
        /// An inactive prototype that is cloned under gridRoot for each row on the current page. If
        /// this or gridRoot is missing, SelectCategory builds no rows and only refreshes
        /// pagination.
        /// </summary>
        [SerializeField] private CompendiumEntryView entryTemplate;
        [SerializeField] private TMP_Text categoryTitle;
        [SerializeField] private Image detailIcon;
        [SerializeField] private TMP_Text detailName;
        [SerializeField] private TMP_Text detailDescription;
        [SerializeField] private PlantCompendiumDetailView plantDetails;
        [SerializeField] private CategoryCompendiumDetailView categoryDetails;
        [FormerlySerializedAs("detailFavoriteButton")]
        [SerializeField] private Toggle detailFavoriteToggle;
        /// <summary>
        /// Awake hides this object, so preview rows authored in the prefab never appear in play.
        /// </summary>
        [SerializeField]
        [Tooltip("仅用于在 Prefab 模式中直接查看预填充条目的排版；进入运行时后会自动隐藏。")]
        private GameObject prefilledPreviewRoot;
        /// <summary>
        /// Awake passes this list to CompendiumUnlockService.EnsurePrefilledUnlocks before any
        /// category is built.
        /// </summary>
        [Header("初始预填充")]
        [SerializeField]
        [Tooltip("首次载入该图鉴 Prefab 时作为新解锁内容写入。不要配置理论杂交植物或已关闭的部件页签。")]
        private List<CompendiumPrefilledUnlock> prefilledUnlocks = new List<CompendiumPrefilledUnlock>();

        /// <summary>
        /// Toggle i applies filter (CompendiumEntryFilter)i. RefreshFilterToggles turns on only the
        /// toggle whose index equals the current filter.
        /// </summary>
        [Header("筛选")]
        [FormerlySerializedAs("filterButtons")]
        [SerializeField] private Toggle[] filterToggles;
        [SerializeField] private Button previousPageButton;
        [SerializeField] private Button nextPageButton;
        [SerializeField] private TMP_Text pageLabel;
        [Header("Pagination")]
        [SerializeField] [Min(1f)] private int entriesPerPage = 15;
        [Header("图鉴页签选中动效")]
        [SerializeField] [Min(0f)] [InspectorName("选中左移距离")] [Tooltip("当前选中的左侧页签向左弹出的像素数。")] private float selectedCategoryOffset = 32f;
        [SerializeField] [Min(0f)] [InspectorName("弹出/回收时间")] [Tooltip("左侧页签弹出或回收所需的时间。")] private float categoryMotionDuration = 0.16f;
        [SerializeField] [InspectorName("缓动曲线")] [Tooltip("左侧页签弹出或回收使用的缓动曲线。")] private Ease categoryMotionEase = Ease.OutCubic;

        /// <summary>
        /// Views instantiated for the current page. ClearEntries destroys them before every redraw.
        /// </summary>
        private readonly List<CompendiumEntryView> spawnedEntries = new List<CompendiumEntryView>();
        /// <summary>
        /// All rows of the selected category, in catalog or sorted order. This list is rebuilt only
        /// by SelectCategory.
        /// </summary>
        private readonly List<PageEntry> categoryEntries = new List<PageEntry>();
        /// <summary>
        /// The filtered projection of categoryEntries plus hybrid rows. Paging, page counts and
        /// new-entry jumps all index into this list.
        /// </summary>
        private readonly List<VisibleEntry> visibleEntries = new List<VisibleEntry>();
        /// <summary>
        /// Last page viewed per category, so that returning to a category restores its position
        /// unless a new entry forces a jump.
        /// </summary>
        private readonly Dictionary<CompendiumCategory, int> pageByCategory = new Dictionary<CompendiumCategory, int>();
        /// <summary>
        /// Last filter chosen per category. ResolveFilterOnCategoryEntered may override it when the
        /// category is entered.
        /// </summary>
        private readonly Dictionary<CompendiumCategory, CompendiumEntryFilter> filterByCategory = new Dictionary<CompendiumCategory, CompendiumEntryFilter>();
        /// <summary>
        /// Holds only the combinations spawned on the current page and is refilled by RefreshPage.
        /// ShowDetails looks plant ids up here first, so a hybrid shows its combination details
        /// instead of a catalog plant's.
        /// </summary>
        private readonly Dictionary<string, PlantHybridCompendiumCombination> hybridEntries = new Dictionary<string, PlantHybridCompendiumCombination>();
        /// <summary>
        /// Part assets keyed by PartId for the PlantPart category. Detail building and description
        /// lookup read them back from here.
        /// </summary>
        private readonly Dictionary<string, PlantHybridPartAsset> partEntries = new Dictionary<string, PlantHybridPartAsset>();

        private CompendiumCategory category;
        private int currentPage;
        /// <summary>
        /// The number of theoretical hybrid combinations to append after the concrete plant rows.
        /// It is 0 for every other category.
        /// </summary>
        private int lazyHybridEntryCount;
        private CompendiumEntryFilter currentFilter;
        private CompendiumEntry currentDetailEntry;
        /// <summary>
        /// This stays false until the first SelectCategory, so the default category value is not
        /// stored as a visited page before anything has been shown.
        /// </summary>
        private bool categoryInitialized;
        private UIPanelSlideTransition panelTransition;
        /// <summary>
        /// Cached tab transforms and their resting anchored positions.
        /// RefreshCategoryButtonSelection tweens from these, so the positions must be captured
        /// while the tabs are still at rest.
        /// </summary>
        private RectTransform[] categoryButtonRects;
        private Vector2[] categoryButtonRestPositions;
        /// <summary>
        /// True while this view holds the gameplay input block and the time pause. The flag keeps
        /// acquire and release paired even when they are called repeatedly.
        /// </summary>
        private bool modalBlockActive;
        /// <summary>
        /// Values restored on release. Only one of the two is used, depending on whether a
        /// TimeController instance exists at acquire time.
        /// </summary>
        private float previousSpeed = 1f;
        private float previousTimeScale = 1f;
        /// <summary>
        /// Set when the panel was hidden for the hybridization shortcut, so
        /// ResumeAfterHybridizationShortcut knows to reopen it.
        /// </summary>
        private bool suspendedForHybridizationShortcut;

        public Button CloseButton => closeButton;
        public bool IsOpen => panel != null && panel.activeInHierarchy;
        /// <summary>
        /// Escape handling treats the panel as open only while it holds the modal block, so during
        /// the close animation it no longer counts as open.
        /// </summary>
        public bool IsOpenForEscape => modalBlockActive;
        public bool IsSuspendedForHybridizationShortcut => suspendedForHybridizationShortcut;

        /// <summary>
        /// Setup order matters here. The event tab is added before rest positions are captured so
        /// that it is also tweened, and the panel is hidden last so the view starts closed.
        /// </summary>
        private void Awake()
        {
            if (prefilledPreviewRoot != null)
            {
                prefilledPreviewRoot.SetActive(false);
            }

            // Prefilled unlocks are written before anything reads unlock state, so the first
            // category build already sees them.
            CompendiumUnlockService.EnsurePrefilledUnlocks(prefilledUnlocks);
            // The favorite toggle's check graphic is forced active, so the toggle's isOn state
            // alone decides how it looks.
            if (detailFavoriteToggle != null && detailFavoriteToggle.graphic != null)
            {
                detailFavoriteToggle.graphic.gameObject.SetActive(true);
            }

            ResetPanelTransform();
            EnsureEventCategoryButton();
            CaptureCategoryButtonRestPositions();
            closeButton?.onClick.AddListener(Close);
            previousPageButton?.onClick.AddListener(ShowPreviousPage);
            nextPageButton?.onClick.AddListener(ShowNextPage);
            detailFavoriteToggle?.onValueChanged.AddListener(SetDetailFavorite);
            // Only the toggle turning on applies a filter; the off event from the previously
            // selected toggle is ignored.
            if (filterToggles != null)
            {
                for (int i = 0; i < filterToggles.Length; i++)
                {
                    // A per-iteration copy, so each closure captures its own index rather than the
                    // loop variable's final value.
                    int index = i;
                    filterToggles[i]?.onValueChanged.AddListener(delegate(bool isOn)
                    {
                        if (isOn)
                        {
                            SetFilter((CompendiumEntryFilter)index);
                        }
                    });
                }
            }

            if (categoryButtons != null)
            {
                for (int i = 0; i < categoryButtons.Length; i++)
                {
                    int index = i;
                    categoryButtons[i]?.onClick.AddListener(delegate { SelectCategory((CompendiumCategory)index); });
                }
            }

            // The template itself is hidden so that only its clones appear in the grid.
            if (entryTemplate != null)
            {
                entryTemplate.gameObject.SetActive(false);
            }

            plantDetails?.Hide();
            categoryDetails?.Hide();
            // The slide transition is preferred when mounted; otherwise the panel is simply
            // deactivated. The same fallback is repeated in Open, Close, Suspend and Resume.
            panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panel != null)
            {
                panel.SetActive(false);
            }
        }

        /// <summary>
        /// 向工程中已经连接好的左侧页签数组追加“事件”按钮。其余种类页签及其
        /// 点击回调都不在代码创建范围内，避免重复创建第二套页签系统。
        /// </summary>
        public void EnsureEventCategoryButton()
        {
            // Slot 6 of categoryButtons is the event tab. Since button i selects
            // (CompendiumCategory)i, this slot selects the category whose value is 6. If a button
            // is already wired there, nothing is created.
            const int eventIndex = 6;
            if (categoryButtons != null && categoryButtons.Length > eventIndex && categoryButtons[eventIndex] != null)
            {
                return;
            }

            // Searches backwards from slot 5, or from the last slot of a shorter array, for the
            // nearest existing tab to use as the clone template. If no tab exists or it has no
            // parent, no button is added.
            Button source = null;
            int sourceIndex = -1;
            if (categoryButtons != null)
            {
                for (int i = Mathf.Min(eventIndex - 1, categoryButtons.Length - 1); i >= 0; i--)
                {
                    if (categoryButtons[i] != null)
                    {
                        source = categoryButtons[i];
                        sourceIndex = i;
                        break;
                    }
                }
            }

            if (source == null || source.transform.parent == null)
            {
                return;
            }

            Transform parent = source.transform.parent;
            // A child with this name under the same parent is reused, so repeated calls do not
            // create duplicate buttons.
            Button eventButton = parent.Find("事件")?.GetComponent<Button>();
            if (eventButton == null)
            {
                eventButton = Instantiate(source, parent);
                eventButton.name = "事件";
                TMP_Text label = eventButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = "事件";
                }

                RectTransform sourceRect = source.transform as RectTransform;
                RectTransform eventRect = eventButton.transform as RectTransform;
                if (sourceRect != null && eventRect != null)
                {
                    // The new tab is placed one step beyond the template. The step is the measured
                    // offset between the template and the tab before it, falling back to 64 units
                    // down when they overlap. For example, tabs at y = 0 and y = -70 give a step
                    // of -70, so the new tab lands at y = -140.
                    Vector2 spacing = Vector2.down * 64f;
                    if (sourceIndex > 0 && categoryButtons[sourceIndex - 1] != null)
                    {
                        RectTransform previousRect = categoryButtons[sourceIndex - 1].transform as RectTransform;
                        Vector2 measured = previousRect != null ? sourceRect.anchoredPosition - previousRect.anchoredPosition : Vector2.zero;
                        if (measured.sqrMagnitude > 0.01f)
                        {
                            spacing = measured;
                        }
                    }

                    eventRect.anchoredPosition = sourceRect.anchoredPosition + spacing;
                }
            }

            // The array is grown to exactly seven slots when it is shorter. Array.Resize keeps the
            // existing buttons and fills new slots with null.
            if (categoryButtons == null)
            {
                categoryButtons = new Button[eventIndex + 1];
            }
            else if (categoryButtons.Length <= eventIndex)
            {
                Array.Resize(ref categoryButtons, eventIndex + 1);
            }

            categoryButtons[eventIndex] = eventButton;
        }

        private void OnEnable()
        {
            // The subscription lives only while the component is enabled; OnDisable removes it.
            CompendiumUnlockService.Unlocked += HandleUnlocked;
        }

        /// <summary>
        /// Disabling stops tab tweens and returns the input block and time scale, so a disabled
        /// view never leaves the game paused.
        /// </summary>
        private void OnDisable()
        {
            CompendiumUnlockService.Unlocked -= HandleUnlocked;
            KillCategoryButtonTweens();
            ReleaseModalBlock();
        }

        /// <summary>
        /// Opening clears any shortcut suspension, takes the modal block, registers for escape
        /// handling and moves the view to the top of its siblings so it draws over other UI.
        /// </summary>
        public void Open()
        {
            suspendedForHybridizationShortcut = false;
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            transform.SetAsLastSibling();
            if (panel != null)
            {
                ResetPanelTransform();
                panel.transform.SetAsLastSibling();
                if (panelTransition == null)
                {
                    panelTransition = UIPanelSlideTransition.GetMounted(panel);
                }

                if (panelTransition != null)
                {
                    panelTransition.Show();
                }
                else
                {
                    panel.SetActive(true);
                }
            }

            // Reselecting the current category rebuilds rows from current unlock state on every
            // open. On the first open this is the enum's default value.
            SelectCategory(category);
        }

        /// <summary>
        /// Clears any rotation or scale left on the panel, so the slide transition starts from an
        /// upright, unscaled panel.
        /// </summary>
        private void ResetPanelTransform()
        {
            if (panel == null)
            {
                return;
            }

            panel.transform.localRotation = Quaternion.identity;
            panel.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// With a transition, the modal block is released only when the hide animation finishes,
        /// through FinishClose. Without one, it is released immediately.
        /// </summary>
        public void Close()
        {
            suspendedForHybridizationShortcut = false;
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panel);
            }

            if (panelTransition != null)
            {
                panelTransition.Hide(FinishClose);
                return;
            }

            if (panel != null)
            {
                panel.SetActive(false);
            }

            FinishClose();
        }

        /// <summary>
        /// The escape stack calls this instead of Close directly; the behavior is identical.
        /// </summary>
        public void CloseFromEscape()
        {
            Close();
        }

        /// <summary>
        /// This only has an effect while the panel is open. It hides the panel without animation
        /// and gives back input and time, but keeps the suspended flag so the panel can be restored
        /// afterwards.
        /// </summary>
        public void SuspendForHybridizationShortcut()
        {
            if (!modalBlockActive)
            {
                return;
            }

            suspendedForHybridizationShortcut = true;
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panel);
            }

            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panel != null)
            {
                panel.SetActive(false);
            }

            // ReleaseModalBlock also unregisters from the escape stack, so Escape will not target
            // the hidden panel.
            ReleaseModalBlock();
        }

        /// <summary>
        /// Restores the panel only if it was suspended. The grid is not rebuilt, so the page,
        /// filter and detail pane shown before suspension remain.
        /// </summary>
        public void ResumeAfterHybridizationShortcut()
        {
            if (!suspendedForHybridizationShortcut)
            {
                return;
            }

            suspendedForHybridizationShortcut = false;
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            transform.SetAsLastSibling();
            ResetPanelTransform();
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panel);
            }

            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panel != null)
            {
                panel.SetActive(true);
            }
        }

        private void FinishClose()
        {
            ReleaseModalBlock();
        }

        /// <summary>
        /// The pause is acquired once: input is blocked, and the game clock is stopped through
        /// TimeController when present, otherwise through Time.timeScale. The previous value is
        /// stored so release can restore it.
        /// </summary>
        private void AcquireModalBlock()
        {
            if (modalBlockActive)
            {
                return;
            }

            modalBlockActive = true;
            GameplayInputGate.PushModalBlock();
            if (TimeController.Instance != null)
            {
                previousSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }
            else
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
        }

        private void ReleaseModalBlock()
        {
            // The escape registration is removed even when no block is held, which keeps the
            // escape stack consistent after a suspension or a repeated close.
            EscapeSubInterfaceStack.Unregister(this);
            if (!modalBlockActive)
            {
                return;
            }

            // The flag is cleared before restoring time, so a second release does nothing. This
            // applies for example when OnDisable runs after Close.
            modalBlockActive = false;
            GameplayInputGate.PopModalBlock();
            if (TimeController.Instance != null)
            {
                TimeController.Instance.SetSpeed(previousSpeed);
            }
            else
            {
                Time.timeScale = previousTimeScale;
            }
        }

        /// <summary>
        /// Switches the visible category and rebuilds its rows from scratch. It runs on every open
        /// and on unlock events too, not only on tab clicks.
        /// </summary>
        public void SelectCategory(CompendiumCategory value)
        {
            // The outgoing category's page is saved before category is overwritten.
            if (categoryInitialized)
            {
                pageByCategory[category] = currentPage;
            }

            category = value;
            categoryInitialized = true;
            RefreshCategoryButtonSelection();
            if (categoryTitle != null)
            {
                categoryTitle.text = GetCategoryName(value);
            }

            // All per-category state is reset here; lazyHybridEntryCount stays 0 unless the new
            // category is Plant.
            ClearEntries();
            categoryEntries.Clear();
            lazyHybridEntryCount = 0;
            hybridEntries.Clear();
            partEntries.Clear();
            if (entryTemplate == null || gridRoot == null)
            {
                RefreshPagination();
                return;
            }

            if (value == CompendiumCategory.PlantPart)
            {
                PopulatePlantParts();
            }
            else if (value == CompendiumCategory.Event)
            {
                PopulateEvents();
            }
            else
            {
                // Generic categories come from the default catalog. Unlock state is checked with
                // the catalog entry's own category and id, which the display entry shares.
                CompendiumCatalog catalog = CompendiumCatalog.LoadDefault();
                if (catalog != null)
                {
                    foreach (CompendiumEntry entry in catalog.Enumerate(value))
                    {
                        CompendiumEntry displayEntry = ResolvePlantAppearanceEntry(entry);
                        QueueEntry(displayEntry, CompendiumUnlockService.IsUnlocked(entry.Category, entry.Id));
                    }
                }

                if (value == CompendiumCategory.Plant)
                {
                    PopulateHybridPlants();
                }
            }

            // The remembered page is restored first, but the new-entry jump below can replace it.
            currentPage = pageByCategory.TryGetValue(value, out int storedPage)
                ? storedPage
                : 0;
            CompendiumEntryFilter rememberedFilter = filterByCategory.TryGetValue(value, out CompendiumEntryFilter storedFilter)
                ? storedFilter
                : CompendiumEntryFilter.All;
            // Entering a category that has new unlocks forces the NewlyUnlocked filter, and that
            // choice is stored for the category.
            currentFilter = ResolveFilterOnCategoryEntered(rememberedFilter, HasAnyNewCategoryEntry());
            filterByCategory[value] = currentFilter;
            RebuildVisibleEntries();
            // Jumps to the page that holds the first new visible row. For example, with 15 rows
            // per page, a first new row at index 17 gives page 17 / 15 = 1, the second page.
            int firstNewIndex = FindFirstNewVisibleIndex();
            if (firstNewIndex >= 0)
            {
                currentPage = firstNewIndex / Mathf.Max(1, entriesPerPage);
            }

            RefreshPage();
            // The detail pane is reset to its placeholder state after every category switch.
            ShowDetails(null, false);
        }

        /// <summary>
        /// Records each tab's current anchored position as its resting position. Null buttons leave
        /// a null rect, which the animation loops skip.
        /// </summary>
        private void CaptureCategoryButtonRestPositions()
        {
            if (categoryButtons == null)
            {
                categoryButtonRects = null;
                categoryButtonRestPositions = null;
                return;
            }

            categoryButtonRects = new RectTransform[categoryButtons.Length];
            categoryButtonRestPositions = new Vector2[categoryButtons.Length];
            for (int i = 0; i < categoryButtons.Length; i++)
            {
                RectTransform rectTransform = categoryButtons[i] != null
                    ? categoryButtons[i].transform as RectTransform
                    : null;
                categoryButtonRects[i] = rectTransform;
                if (rectTransform != null)
                {
                    categoryButtonRestPositions[i] = rectTransform.anchoredPosition;
                }
            }
        }

        /// <summary>
        /// Re-captures the rest positions when the tab array changed length since the last capture,
        /// then moves each tab toward its target. Only the tab whose index equals the current
        /// category is offset to the left.
        /// </summary>
        private void RefreshCategoryButtonSelection()
        {
            if (categoryButtonRects == null ||
                categoryButtonRestPositions == null ||
                categoryButtonRects.Length != (categoryButtons?.Length ?? 0))
            {
                CaptureCategoryButtonRestPositions();
            }

            if (categoryButtonRects == null)
            {
                return;
            }

            int selectedIndex = (int)category;
            float duration = Mathf.Max(0f, categoryMotionDuration);
            float selectedOffset = Mathf.Max(0f, selectedCategoryOffset);
            for (int i = 0; i < categoryButtonRects.Length; i++)
            {
                RectTransform rectTransform = categoryButtonRects[i];
                if (rectTransform == null)
                {
                    continue;
                }

                Vector2 target = categoryButtonRestPositions[i];
                if (i == selectedIndex)
                {
                    target += Vector2.left * selectedOffset;
                }

                // The running tween is killed first, so rapid switches start from the tab's
                // current position instead of stacking tweens.
                rectTransform.DOKill();
                // The tween runs on unscaled time because the modal block may have set
                // Time.timeScale to 0. When the view is inactive or the duration is 0, the
                // position is applied at once.
                if (duration <= 0f || !base.gameObject.activeInHierarchy)
                {
                    rectTransform.anchoredPosition = target;
                }
                else
                {
                    rectTransform.DOAnchorPos(target, duration)
                        .SetEase(categoryMotionEase)
                        .SetUpdate(true);
                }
            }
        }

        private void KillCategoryButtonTweens()
        {
            if (categoryButtonRects == null)
            {
                return;
            }

            for (int i = 0; i < categoryButtonRects.Length; i++)
            {
                RectTransform rectTransform = categoryButtonRects[i];
                if (rectTransform == null)
                {
                    continue;
                }

                rectTransform.DOKill();
            }
        }

        /// <summary>
        /// Fills the detail pane for an entry, or shows a placeholder when entry is null. Rich
        /// details appear only for unlocked entries: plant details for hybrids or catalog plants,
        /// and otherwise a category text block.
        /// </summary>
        private void ShowDetails(CompendiumEntry entry, bool unlocked)
        {
            // Plants are mapped to their mature-stage appearance before use, so the icon and the
            // favorite target match the grid view.
            entry = ResolvePlantAppearanceEntry(entry);
            currentDetailEntry = entry;
            RefreshDetailFavorite();
            PlantDefinition plantDefinition = null;
            PlantHybridCompendiumCombination hybridCombination = null;
            if (unlocked && entry != null && entry.Category == CompendiumCategory.Plant)
            {
                // The hybrid map is checked first. Only ids not spawned as hybrids on the current
                // page fall back to the plant catalog.
                if (!hybridEntries.TryGetValue(entry.Id, out hybridCombination))
                {
                    PlantCatalog catalog = PlantCatalog.LoadDefault();
                    if (catalog != null)
                    {
                        catalog.TryFind(entry.Id, out plantDefinition);
                    }
                }
            }

            PlantHybridPartAsset partAsset = null;
            if (unlocked && entry != null && entry.Category == CompendiumCategory.PlantPart)
            {
                partEntries.TryGetValue(entry.Id, out partAsset);
            }
            // The plant detail view takes priority. Category details are built only when no plant
            // details apply, and only for unlocked entries.
            bool hasPlantDetails = (plantDefinition != null || hybridCombination != null) && plantDetails != null;
            plantDetails?.Hide();
            categoryDetails?.Hide();
            CategoryCompendiumDetailData categoryDetailData = default;
            bool hasCategoryDetails = !hasPlantDetails &&
                                      unlocked &&
                                      entry != null &&
                                      categoryDetails != null &&
                                      (partAsset != null
                                       ? TryBuildPlantPartDetails(partAsset, out categoryDetailData)
                                       : TryBuildCategoryDetails(entry, out categoryDetailData));
            // The generic icon, name and description are always shown and filled first. The
            // description is then hidden again for plants, whose text comes from the plant detail
            // view.
            SetGenericDetailsVisible(true);
            ShowGenericDetails(entry, unlocked);
            if (detailDescription != null && entry != null && entry.Category == CompendiumCategory.Plant)
            {
                detailDescription.gameObject.SetActive(false);
            }

            if (hasPlantDetails)
            {
                if (hybridCombination != null)
                {
                    plantDetails.Show(hybridCombination);
                }
                else
                {
                    plantDetails.Show(plantDefinition);
                }
            }
            else if (hasCategoryDetails)
            {
                categoryDetails.Show(categoryDetailData);
            }
        }

        /// <summary>
        /// Locked entries keep their icon but are tinted black as a silhouette, and their name and
        /// description are replaced with placeholder text.
        /// </summary>
        private void ShowGenericDetails(CompendiumEntry entry, bool unlocked)
        {
            if (detailIcon != null)
            {
                detailIcon.sprite = entry?.Icon;
                detailIcon.enabled = entry?.Icon != null;
                detailIcon.color = unlocked ? Color.white : Color.black;
            }

            if (detailName != null)
            {
                detailName.text = entry == null ? "选择一个条目" : unlocked ? entry.DisplayName : "???";
            }

            if (detailDescription != null)
            {
                detailDescription.text = entry == null
                    ? "收集植物、怪物、道具、装扮与事件后，会在这里留下记录。"
                    : unlocked
                    ? GetGenericDescription(entry)
                    : "这个条目的信息尚未解锁。";
            }
        }

        /// <summary>
        /// Prefers the description from the category's own catalog and falls back to the compendium
        /// entry's text when that is blank.
        /// </summary>
        private string GetGenericDescription(CompendiumEntry entry)
        {
            string description = entry?.Description ?? string.Empty;
            if (entry == null)
            {
                return description;
            }

            switch (entry.Category)
            {
                case CompendiumCategory.Enemy:
                    EnemyCatalog enemyCatalog = EnemyCatalog.LoadDefault();
                    return enemyCatalog != null && enemyCatalog.TryFind(entry.Id, out EnemyDefinition enemy) && !string.IsNullOrWhiteSpace(enemy.Description)
                        ? enemy.Description
                        : description;
                // Items are the exception: a missing or blank item description yields an empty
                // string rather than the entry text.
                case CompendiumCategory.Item:
                    ItemCatalog itemCatalog = ItemCatalog.LoadDefault();
                    return itemCatalog != null && itemCatalog.TryFind(entry.Id, out ItemDefinition item) && !string.IsNullOrWhiteSpace(item.Description)
                        ? item.Description.Trim()
                        : string.Empty;
                case CompendiumCategory.Skin:
                    CharacterSkinDefinition skin = CharacterAppearanceCatalog.LoadDefault()?.FindSkin(entry.Id);
                    return skin != null && !string.IsNullOrWhiteSpace(skin.Description) ? skin.Description : description;
                case CompendiumCategory.Outfit:
                    CharacterOutfitDefinition outfit = CharacterAppearanceCatalog.LoadDefault()?.FindOutfit(entry.Id);
                    return outfit != null && !string.IsNullOrWhiteSpace(outfit.Description) ? outfit.Description : description;
                case CompendiumCategory.Event:
                    return WorldEventCatalog.LoadDefault()?.TryFind(entry.Id, out WorldEventDefinition eventDefinition) == true &&
                           !string.IsNullOrWhiteSpace(eventDefinition.Description)
                        ? eventDefinition.Description
                        : description;
                case CompendiumCategory.PlantPart:
                    return partEntries.TryGetValue(entry.Id, out PlantHybridPartAsset part) && !string.IsNullOrWhiteSpace(part.DetailDescription)
                        ? part.DetailDescription
                        : description;
                default:
                    // For plants, part-kind prefixes inside bracketed labels are removed and one
                    // fixed phrase is rewritten, so the text names parts without their slot
                    // labels.
                    if (entry.Category == CompendiumCategory.Plant)
                    {
                        return description
                            .Replace("【头部／花冠 · ", "【")
                            .Replace("【身体／茎 · ", "【")
                            .Replace("【根部／底座 · ", "【")
                            .Replace("由头部、身体与根部组合而成", "由三个部件组合而成");
                    }
                    return description;
            }
        }

        private void SetGenericDetailsVisible(bool visible)
        {
            if (detailIcon != null)
            {
                detailIcon.gameObject.SetActive(visible);
            }

            if (detailName != null)
            {
                detailName.gameObject.SetActive(visible);
            }

            if (detailDescription != null)
            {
                detailDescription.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Called by the toggle. With no entry selected, the toggle is reset without raising
        /// another change event; otherwise the favorite is saved and a Favorite-filtered list is
        /// refreshed.
        /// </summary>
        private void SetDetailFavorite(bool favorite)
        {
            if (currentDetailEntry == null)
            {
                detailFavoriteToggle?.SetIsOnWithoutNotify(false);
                return;
            }

            CompendiumUnlockService.SetFavorite(currentDetailEntry.Category, currentDetailEntry.Id, favorite);
            RefreshFavoriteFilterIfNeeded();
        }

        /// <summary>
        /// Hides the toggle when nothing is selected and mirrors the stored favorite state without
        /// triggering SetDetailFavorite.
        /// </summary>
        private void RefreshDetailFavorite()
        {
            bool visible = currentDetailEntry != null;
            if (detailFavoriteToggle == null)
            {
                return;
            }

            detailFavoriteToggle.gameObject.SetActive(visible);
            bool favorite = visible &&
                            CompendiumUnlockService.IsFavorite(currentDetailEntry.Category, currentDetailEntry.Id);
            detailFavoriteToggle.SetIsOnWithoutNotify(favorite);
        }

        /// <summary>
        /// Picks a detail builder by category. Items and unlisted categories return false, so only
        /// the generic details show for them.
        /// </summary>
        private static bool TryBuildCategoryDetails(CompendiumEntry entry, out CategoryCompendiumDetailData data)
        {
            switch (entry.Category)
            {
                case CompendiumCategory.Enemy:
                    return TryBuildEnemyDetails(entry, out data);
                case CompendiumCategory.Item:
                    data = default;
                    return false;
                case CompendiumCategory.Skin:
                    return TryBuildSkinDetails(entry, out data);
                case CompendiumCategory.Outfit:
                    return TryBuildOutfitDetails(entry, out data);
                case CompendiumCategory.Event:
                    return TryBuildEventDetails(entry, out data);
                default:
                    data = default;
                    return false;
            }
        }


        /// <summary>
        /// Part details show the part's rarity badge, a role section and a property section. The
        /// role summary comes from the effect, trigger or range depending on the part kind, with a
        /// placeholder when that summary is missing or blank.
        /// </summary>
        private static bool TryBuildPlantPartDetails(PlantHybridPartAsset part, out CategoryCompendiumDetailData data)
        {
            if (part == null)
            {
                data = default;
                return false;
            }

            string roleName = GetPartRoleName(part.Kind);
            string roleDescription = part.Kind == PlantHybridPartKind.Head
                ? part.Effect?.BuildSummary()
                : part.Kind == PlantHybridPartKind.Body
                    ? part.Trigger?.BuildSummary()
                    : part.Kind == PlantHybridPartKind.Root
                        ? part.Range?.BuildSummary()
                        : string.Empty;
            if (string.IsNullOrWhiteSpace(roleDescription))
            {
                roleDescription = "尚未配置能力";
            }

            // For example, a head part with vitality 3, growth 2, enemy power 1.5 and friendly
            // power 0 gives four lines: +3, +2, 1.5 and 0. Body and root parts stop after the
            // first two lines.
            string properties = $"生命值  +{part.VitalityContribution}\n" +
                                $"成长值  +{part.GrowthContribution}";
            if (part.Kind == PlantHybridPartKind.Head)
            {
                properties += $"\n对敌数值  {part.EnemyAbilityPower:0.##}" +
                              $"\n对友数值  {part.FriendlyAbilityPower:0.##}";
            }

            data = BuildCategoryDetails(
                GetPlantRarityName(part.Rarity),
                ResolvePlantRarityColor(part.Rarity),
                roleName,
                roleDescription,
                "部件属性",
                properties);
            return true;
        }

        /// <summary>
        /// Returns false when the enemy id is not in the catalog. Otherwise the enemy's rank
        /// becomes the badge, followed by a stats section and a behavior-and-loot section.
        /// </summary>
        private static bool TryBuildEnemyDetails(CompendiumEntry entry, out CategoryCompendiumDetailData data)
        {
            EnemyCatalog catalog = EnemyCatalog.LoadDefault();
            if (catalog == null || !catalog.TryFind(entry.Id, out EnemyDefinition enemy))
            {
                data = default;
                return false;
            }

            string stats = $"生命  {enemy.MaximumHealth:0.##}\n" +
                           $"攻击  {enemy.AttackDamage:0.##}  ·  范围  {enemy.AttackRange:0.##}\n" +
                           $"攻击间隔  {enemy.AttackInterval:0.##} 秒\n" +
                           $"移动速度  {enemy.MoveSpeed:0.##}";
            // The combat section joins the movement label, the attack mode, an optional authored
            // combat note and the loot list, each on its own line.
            string combat = GetMovementName(enemy.MovementBehavior) +
                            "\n攻击：" + GetAttackModeName(enemy.AttackMode);
            if (!string.IsNullOrWhiteSpace(enemy.CombatDescription))
            {
                combat += "\n" + enemy.CombatDescription;
            }

            combat += "\n掉落\n" + BuildLootDescription(enemy);

            data = BuildCategoryDetails(
                GetEnemyRankName(enemy.Rank),
                GetEnemyRankColor(enemy.Rank),
                "基础属性",
                stats,
                "行为与掉落",
                combat);
            return true;
        }

        /// <summary>
        /// Skins and outfits share one layout: a rarity badge, an appearance section, and an unlock
        /// section using authored text or a default message.
        /// </summary>
        private static bool TryBuildSkinDetails(CompendiumEntry entry, out CategoryCompendiumDetailData data)
        {
            CharacterSkinDefinition skin = CharacterAppearanceCatalog.LoadDefault()?.FindSkin(entry.Id);
            if (skin == null)
            {
                data = default;
                return false;
            }

            data = BuildCategoryDetails(
                GetRarityName(skin.Rarity),
                GetRarityColor(skin.Rarity),
                "外观信息",
                "类型  基础皮肤\n动画  " + (skin.AnimatorController != null ? skin.AnimatorController.name : "无"),
                "获取方式",
                GetUnlockDescription(skin.UnlockedByDefault, skin.UnlockDescription));
            return true;
        }

        private static bool TryBuildOutfitDetails(CompendiumEntry entry, out CategoryCompendiumDetailData data)
        {
            CharacterOutfitDefinition outfit = CharacterAppearanceCatalog.LoadDefault()?.FindOutfit(entry.Id);
            if (outfit == null)
            {
                data = default;
                return false;
            }

            data = BuildCategoryDetails(
                GetRarityName(outfit.Rarity),
                GetRarityColor(outfit.Rarity),
                "装扮信息",
                "槽位  " + (outfit.Slot == CharacterOutfitSlot.Hat ? "帽子" : "衣服") + "\n" +
                $"合成缩放  {outfit.Scale:0.##}\n" +
                $"归一化位置  ({outfit.NormalizedPosition.x:0.##}, {outfit.NormalizedPosition.y:0.##})",
                "获取方式",
                GetUnlockDescription(outfit.UnlockedByDefault, outfit.UnlockDescription));
            return true;
        }

        /// <summary>
        /// Events use the event category name as the badge, tinted with the event's calendar color.
        /// The collection text depends on whether the event is persistent.
        /// </summary>
        private static bool TryBuildEventDetails(CompendiumEntry entry, out CategoryCompendiumDetailData data)
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null || !catalog.TryFind(entry.Id, out WorldEventDefinition eventDefinition))
            {
                data = default;
                return false;
            }

            string eventCategory = GetWorldEventCategoryName(eventDefinition.Category);
            data = BuildCategoryDetails(
                eventCategory,
                eventDefinition.CalendarColor,
                "事件信息",
                "类型  " + eventCategory +
                "\n持续  " + (eventDefinition.IsPersistentEvent ? "常驻" : "日程事件") +
                "\n事件 ID  " + eventDefinition.EventId,
                "收集方式",
                eventDefinition.IsPersistentEvent
                    ? "进入局内后自动解锁，并永久记录在事件图鉴中。"
                    : "在游戏中首次遭遇该事件后解锁，并永久记录在事件图鉴中。");
            return true;
        }

        /// <summary>
        /// Produces one rich-text string: an optional colored badge, then up to two bold-titled
        /// sections separated by blank lines.
        /// </summary>
        private static CategoryCompendiumDetailData BuildCategoryDetails(
            string badge,
            Color badgeColor,
            string primaryTitle,
            string primaryBody,
            string secondaryTitle,
            string secondaryBody)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(badge))
            {
                // The color is written as an eight-digit RGBA hex code inside a color tag, and the
                // badge text is trimmed.
                text.Append("<color=#").Append(ColorUtility.ToHtmlStringRGBA(badgeColor)).Append('>')
                    .Append(badge.Trim()).Append("</color>");
            }

            AppendDetailSection(text, primaryTitle, primaryBody);
            AppendDetailSection(text, secondaryTitle, secondaryBody);
            return new CategoryCompendiumDetailData(text.ToString());
        }

        /// <summary>
        /// Sections whose title and body are both blank are skipped. For example, title "A" with
        /// body "x" after a badge appends a blank line, then a bold "A", a newline and "x".
        /// </summary>
        private static void AppendDetailSection(System.Text.StringBuilder text, string title, string body)
        {
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            if (text.Length > 0)
            {
                text.Append("\n\n");
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                text.Append("<b>").Append(title.Trim()).Append("</b>");
            }

            if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(body))
            {
                text.Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(body))
            {
                text.Append(body.Trim());
            }
        }

        /// <summary>
        /// Always lists the coin range. It adds an item line only when the drop list is non-empty,
        /// skipping drops without an item. For example, two drops give their names and ranges
        /// joined by the separator.
        /// </summary>
        private static string BuildLootDescription(EnemyDefinition enemy)
        {
            if (enemy == null)
            {
                return "无";
            }

            System.Text.StringBuilder value = new System.Text.StringBuilder();
            value.Append($"金币：{enemy.MinimumDropCoins} - {enemy.MaximumDropCoins}");
            if (enemy.ItemDrops.Count == 0)
            {
                return value.ToString();
            }

            value.Append("\n物品：");
            bool appended = false;
            for (int i = 0; i < enemy.ItemDrops.Count; i++)
            {
                var drop = enemy.ItemDrops[i];
                if (drop?.Item == null)
                {
                    continue;
                }

                if (appended)
                {
                    value.Append("、");
                }

                value.Append(drop.Item.DisplayName).Append(' ')
                    .Append(drop.MinimumAmount).Append('-').Append(drop.MaximumAmount);
                appended = true;
            }

            return value.ToString();
        }

        /// <summary>
        /// Authored unlock text wins; otherwise the message depends on whether the item is unlocked
        /// by default.
        /// </summary>
        private static string GetUnlockDescription(bool defaultUnlocked, string configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            return defaultUnlocked ? "初始解锁，可直接使用。" : "需要通过游戏进度或特殊事件解锁。";
        }

        /// <summary>
        /// Any rank other than Elite or Boss, including new enum values, shows the normal label;
        /// GetEnemyRankColor uses the same fallback.
        /// </summary>
        private static string GetEnemyRankName(EnemyRank rank)
        {
            switch (rank)
            {
                case EnemyRank.Elite:
                    return "精英";
                case EnemyRank.Boss:
                    return "首领";
                default:
                    return "普通";
            }
        }

        private static Color GetEnemyRankColor(EnemyRank rank)
        {
            switch (rank)
            {
                case EnemyRank.Elite:
                    return new Color(0.76f, 0.46f, 1f);
                case EnemyRank.Boss:
                    return new Color(1f, 0.40f, 0.24f);
                default:
                    return new Color(0.88f, 0.86f, 0.80f);
            }
        }

        private static string GetMovementName(EnemyMovementBehavior behavior)
        {
            switch (behavior)
            {
                case EnemyMovementBehavior.KeepDistance:
                    return "行为：保持距离";
                case EnemyMovementBehavior.Orbit:
                    return "行为：环绕目标";
                case EnemyMovementBehavior.Charger:
                    return "行为：蓄力冲锋";
                default:
                    return "行为：直接追击";
            }
        }

        private static string GetAttackModeName(EnemyAttackMode mode)
        {
            switch (mode)
            {
                case EnemyAttackMode.HeavyStrike:
                    return "强化打击";
                case EnemyAttackMode.Projectile:
                    return "远程投射物";
                case EnemyAttackMode.AreaPulse:
                    return "范围脉冲";
                case EnemyAttackMode.AoeSlam:
                    return "AOE 蓄力下砸";
                case EnemyAttackMode.ProjectileVolley:
                    return "扇形齐射";
                default:
                    return "近战攻击";
            }
        }

        /// <summary>
        /// The default case covers Common and any unlisted rarity.
        /// </summary>
        private static string GetRarityName(CompendiumRarity rarity)
        {
            switch (rarity)
            {
                case CompendiumRarity.Uncommon:
                    return "少见";
                case CompendiumRarity.Rare:
                    return "稀有";
                case CompendiumRarity.Epic:
                    return "史诗";
                case CompendiumRarity.Legendary:
                    return "传说";
                default:
                    return "普通";
            }
        }

        private static Color GetRarityColor(CompendiumRarity rarity)
        {
            switch (rarity)
            {
                case CompendiumRarity.Uncommon:
                    return new Color(0.42f, 0.82f, 0.48f);
                case CompendiumRarity.Rare:
                    return new Color(0.36f, 0.65f, 1f);
                case CompendiumRarity.Epic:
                    return new Color(0.76f, 0.46f, 1f);
                case CompendiumRarity.Legendary:
                    return new Color(1f, 0.66f, 0.22f);
                default:
                    return new Color(0.88f, 0.86f, 0.80f);
            }
        }

        /// <summary>
        /// Only the count is stored here. RebuildVisibleEntries and SpawnHybridEntry fetch each
        /// combination by index when needed.
        /// </summary>
        private void PopulateHybridPlants()
        {
            lazyHybridEntryCount = PlantHybridCompendium.GetTheoreticalCombinationCount();
        }

        /// <summary>
        /// Builds the part list from every plant's head, body and root part assets. Parts are
        /// always queued as unlocked.
        /// </summary>
        private void PopulatePlantParts()
        {
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            List<PlantHybridPartAsset> parts = new List<PlantHybridPartAsset>();
            // Part ids are de-duplicated case-insensitively, and the first asset found for an id
            // is kept.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                PlantDefinition plant = catalog.Plants[i];
                if (plant == null)
                {
                    continue;
                }

                AppendUniqueParts(parts, ids, plant.HeadPartAssets);
                AppendUniqueParts(parts, ids, plant.BodyPartAssets);
                AppendUniqueParts(parts, ids, plant.RootPartAssets);
            }

            // Sorting puts heads first, then bodies, then roots, then any other kind, with names
            // in current-culture order inside each group.
            parts.Sort(delegate(PlantHybridPartAsset left, PlantHybridPartAsset right)
            {
                int order = GetPartKindOrder(left.Kind).CompareTo(GetPartKindOrder(right.Kind));
                return order != 0 ? order : string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture);
            });

            for (int i = 0; i < parts.Count; i++)
            {
                PlantHybridPartAsset part = parts[i];
                CompendiumEntry entry = new CompendiumEntry();
                // partEntries maps the same id back to its asset for detail and description
                // lookups.
                entry.Configure(CompendiumCategory.PlantPart, part.PartId, part.DisplayName, part.Sprite, part.DetailDescription, true);
                partEntries[part.PartId] = part;
                QueueEntry(entry, true);
            }
        }

        /// <summary>
        /// Events without an id are skipped. Unlock state comes from CompendiumUnlockService for
        /// each event id.
        /// </summary>
        private void PopulateEvents()
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            for (int i = 0; i < catalog.Events.Count; i++)
            {
                WorldEventDefinition definition = catalog.Events[i];
                if (definition == null || string.IsNullOrWhiteSpace(definition.EventId))
                {
                    continue;
                }

                CompendiumEntry entry = new CompendiumEntry();
                entry.Configure(CompendiumCategory.Event, definition.EventId, definition.DisplayName, definition.CalendarIcon, definition.Description, false);
                QueueEntry(entry, CompendiumUnlockService.IsUnlocked(CompendiumCategory.Event, definition.EventId));
            }
        }

        /// <summary>
        /// Appends source parts whose PartId has not been seen yet; null sources and null parts are
        /// ignored.
        /// </summary>
        private static void AppendUniqueParts(List<PlantHybridPartAsset> destination, HashSet<string> ids, IReadOnlyList<PlantHybridPartAsset> source)
        {
            if (source == null)
            {
                return;
            }

            for (int i = 0; i < source.Count; i++)
            {
                PlantHybridPartAsset part = source[i];
                if (part != null && ids.Add(part.PartId))
                {
                    destination.Add(part);
                }
            }
        }

        private static int GetPartKindOrder(PlantHybridPartKind kind)
        {
            switch (kind)
            {
                case PlantHybridPartKind.Head:
                    return 0;
                case PlantHybridPartKind.Body:
                    return 1;
                case PlantHybridPartKind.Root:
                    return 2;
                default:
                    return 3;
            }
        }

        private static string GetPartRoleName(PlantHybridPartKind kind)
        {
            switch (kind)
            {
                case PlantHybridPartKind.Head:
                    return "效果器";
                case PlantHybridPartKind.Body:
                    return "触发器";
                case PlantHybridPartKind.Root:
                    return "范围器";
                default:
                    return "词条";
            }
        }

        /// <summary>
        /// Unlike GetRarityName, unlisted values here fall back to the enum value's own name.
        /// </summary>
        private static string GetPlantRarityName(PlantRarity rarity)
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
                default:
                    return rarity.ToString();
            }
        }

        /// <summary>
        /// Uses the text color from the first plant in the catalog that has rarity balance
        /// settings. The fixed colors below apply only when no plant provides settings.
        /// </summary>
        private static Color ResolvePlantRarityColor(PlantRarity rarity)
        {
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog != null)
            {
                for (int i = 0; i < catalog.Plants.Count; i++)
                {
                    PlantHybridizationSettings settings = catalog.Plants[i]?.RarityBalanceSettings;
                    if (settings != null)
                    {
                        return settings.GetRarityTextColor(rarity);
                    }
                }
            }

            switch (rarity)
            {
                case PlantRarity.Uncommon:
                    return new Color(0.42f, 0.82f, 0.48f);
                case PlantRarity.Rare:
                    return new Color(0.36f, 0.65f, 1f);
                case PlantRarity.Epic:
                    return new Color(0.76f, 0.46f, 1f);
                case PlantRarity.Legendary:
                    return new Color(1f, 0.66f, 0.22f);
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Clones the template for one row and hands it callbacks for selection and favorite
        /// changes; the clone is tracked so ClearEntries can destroy it.
        /// </summary>
        private void SpawnEntry(CompendiumEntry entry, bool unlocked)
        {
            if (entry == null || entryTemplate == null || gridRoot == null)
            {
                return;
            }

            entry = ResolvePlantAppearanceEntry(entry);
            CompendiumEntryView view = Instantiate(entryTemplate, gridRoot);
            view.gameObject.SetActive(true);
            view.Configure(entry, unlocked, HandleEntrySelected, HandleFavoriteChanged);
            spawnedEntries.Add(view);
        }

        /// <summary>
        /// Null entries are dropped, so categoryEntries never holds a null Entry.
        /// </summary>
        private void QueueEntry(CompendiumEntry entry, bool unlocked)
        {
            if (entry != null)
            {
                categoryEntries.Add(new PageEntry(entry, unlocked));
            }
        }

        /// <summary>
        /// Non-plant entries and plants not in the catalog pass through unchanged. Other plants get
        /// a new entry that copies the fields but uses the mature-stage sprite as the icon.
        /// </summary>
        private static CompendiumEntry ResolvePlantAppearanceEntry(CompendiumEntry entry)
        {
            if (entry == null || entry.Category != CompendiumCategory.Plant)
            {
                return entry;
            }

            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog == null || !catalog.TryFind(entry.Id, out PlantDefinition plant) || plant == null)
            {
                return entry;
            }

            CompendiumEntry displayEntry = new CompendiumEntry();
            displayEntry.Configure(
                entry.Category,
                entry.Id,
                entry.DisplayName,
                plant.GetStageSprite(PlantStage.Mature),
                entry.Description,
                entry.UnlockedByDefault);
            return displayEntry;
        }

        public void ShowPreviousPage()
        {
            SetPage(currentPage - 1);
        }

        public void ShowNextPage()
        {
            SetPage(currentPage + 1);
        }

        /// <summary>
        /// Values outside the enum fall back to All. Changing the filter resets this category's
        /// page to the first page and clears the detail pane.
        /// </summary>
        public void SetFilter(CompendiumEntryFilter value)
        {
            if (!Enum.IsDefined(typeof(CompendiumEntryFilter), value))
            {
                value = CompendiumEntryFilter.All;
            }

            currentFilter = value;
            filterByCategory[category] = value;
            currentPage = 0;
            pageByCategory[category] = 0;
            RebuildVisibleEntries();
            RefreshPage();
            ShowDetails(null, false);
        }

        /// <summary>
        /// The requested page is clamped into range. Clicking past the first or last page therefore
        /// only refreshes the pagination controls and plays no sound.
        /// </summary>
        private void SetPage(int page)
        {
            int pageCount = CalculatePageCount(GetCategoryEntryCount(), entriesPerPage);
            int clampedPage = Mathf.Clamp(page, 0, pageCount - 1);
            if (clampedPage == currentPage)
            {
                RefreshPagination();
                return;
            }

            currentPage = clampedPage;
            pageByCategory[category] = currentPage;
            Audio.GameplayAudioRouter.TryPlayCompendiumPage();
            RefreshPage();
            ShowDetails(null, false);
        }

        /// <summary>
        /// Redraws the current page from visibleEntries. For example, 40 rows at 15 per page on
        /// page 2 draws indices 30 to 39.
        /// </summary>
        private void RefreshPage()
        {
            ClearEntries();
            // Hybrid lookups are refilled by SpawnHybridEntry for this page only.
            hybridEntries.Clear();
            int perPage = Mathf.Max(1, entriesPerPage);
            int total = visibleEntries.Count;
            int pageCount = CalculatePageCount(total, perPage);
            // A page stored before the row count shrank is pulled back to the last valid page.
            currentPage = Mathf.Clamp(currentPage, 0, pageCount - 1);
            pageByCategory[category] = currentPage;
            int start = currentPage * perPage;
            int end = Mathf.Min(start + perPage, total);
            for (int i = start; i < end; i++)
            {
                VisibleEntry visibleEntry = visibleEntries[i];
                if (visibleEntry.IsHybrid)
                {
                    SpawnHybridEntry(visibleEntry.HybridIndex);
                }
                else
                {
                    SpawnEntry(visibleEntry.Entry, visibleEntry.Unlocked);
                }
            }

            // The grid is scrolled back to the top on each redraw.
            if (gridRoot is RectTransform gridRect)
            {
                gridRect.anchoredPosition = new Vector2(gridRect.anchoredPosition.x, 0f);
            }

            RefreshPagination();
            RefreshFilterToggles();
        }

        /// <summary>
        /// Page controls read the same count as RefreshPage. The whole pagination group is hidden
        /// when everything fits on one page, and the label is one-based, for example "2 / 3".
        /// </summary>
        private void RefreshPagination()
        {
            int pageCount = CalculatePageCount(GetCategoryEntryCount(), entriesPerPage);
            currentPage = Mathf.Clamp(currentPage, 0, pageCount - 1);
            GameObject paginationRoot = ResolvePaginationRoot();
            if (paginationRoot != null)
            {
                paginationRoot.SetActive(pageCount > 1);
            }

            if (pageLabel != null)
            {
                pageLabel.text = $"{currentPage + 1} / {pageCount}";
            }

            if (previousPageButton != null)
            {
                previousPageButton.interactable = currentPage > 0;
            }

            if (nextPageButton != null)
            {
                nextPageButton.interactable = currentPage + 1 < pageCount;
            }
        }

        /// <summary>
        /// The pagination group is taken to be the parent of the label, or of whichever page button
        /// exists when there is no label.
        /// </summary>
        private GameObject ResolvePaginationRoot()
        {
            Transform paginationRoot = pageLabel != null
                ? pageLabel.transform.parent
                : previousPageButton != null
                ? previousPageButton.transform.parent
                : nextPageButton != null
                ? nextPageButton.transform.parent
                : null;
            return paginationRoot != null ? paginationRoot.gameObject : null;
        }

        private int GetCategoryEntryCount()
        {
            return visibleEntries.Count;
        }

        /// <summary>
        /// Concrete rows are filtered first, then hybrid rows are appended in index order. Hybrid
        /// rows therefore always appear after the catalog plants.
        /// </summary>
        private void RebuildVisibleEntries()
        {
            visibleEntries.Clear();
            for (int i = 0; i < categoryEntries.Count; i++)
            {
                PageEntry pageEntry = categoryEntries[i];
                if (MatchesFilter(pageEntry.Entry, pageEntry.Unlocked))
                {
                    visibleEntries.Add(new VisibleEntry(pageEntry.Entry, pageEntry.Unlocked));
                }
            }

            for (int i = 0; i < lazyHybridEntryCount; i++)
            {
                if (!PlantHybridCompendium.TryGetTheoreticalCombination(i, out PlantHybridCompendiumCombination combination))
                {
                    continue;
                }

                // Under All, hybrids are added without querying unlock state. SpawnHybridEntry
                // queries it again when the row is drawn.
                if (currentFilter == CompendiumEntryFilter.All)
                {
                    visibleEntries.Add(new VisibleEntry(i, combination.Id, false));
                    continue;
                }

                if (currentFilter == CompendiumEntryFilter.Favorite)
                {
                    if (CompendiumUnlockService.IsFavorite(CompendiumCategory.Plant, combination.Id))
                    {
                        visibleEntries.Add(new VisibleEntry(i, combination.Id, false));
                    }

                    continue;
                }

                // For the remaining filters, favorite state is not read, so passing false does not
                // change the result.
                bool unlocked = CompendiumUnlockService.IsUnlocked(CompendiumCategory.Plant, combination.Id);
                if (MatchesFilter(
                        currentFilter,
                        unlocked,
                        false,
                        CompendiumUnlockService.IsNew(CompendiumCategory.Plant, combination.Id)))
                {
                    visibleEntries.Add(new VisibleEntry(i, combination.Id, unlocked));
                }
            }
        }

        /// <summary>
        /// Checks a concrete entry against the current filter using its stored favorite and new
        /// state; a null entry never matches.
        /// </summary>
        private bool MatchesFilter(CompendiumEntry entry, bool unlocked)
        {
            return entry != null &&
                   MatchesFilter(
                       entry.Category,
                       entry.Id,
                       unlocked);
        }

        private bool MatchesFilter(CompendiumCategory entryCategory, string id, bool unlocked)
        {
            return MatchesFilter(
                currentFilter,
                unlocked,
                CompendiumUnlockService.IsFavorite(entryCategory, id),
                CompendiumUnlockService.IsNew(entryCategory, id));
        }

        /// <summary>
        /// All and any unlisted filter accept every row. NewlyUnlocked needs both unlocked and new,
        /// so a new but locked row is excluded.
        /// </summary>
        public static bool MatchesFilter(
            CompendiumEntryFilter filter,
            bool unlocked,
            bool favorite,
            bool newlyUnlocked = false)
        {
            switch (filter)
            {
                case CompendiumEntryFilter.Unlocked:
                    return unlocked;
                case CompendiumEntryFilter.Locked:
                    return !unlocked;
                case CompendiumEntryFilter.Favorite:
                    return favorite;
                case CompendiumEntryFilter.NewlyUnlocked:
                    return unlocked && newlyUnlocked;
                default:
                    return true;
            }
        }

        /// <summary>
        /// New unlocks always win. Otherwise a remembered NewlyUnlocked becomes All, so the list
        /// does not reopen on a filter that now matches nothing. For example, remembered Favorite
        /// with no new rows stays Favorite.
        /// </summary>
        public static CompendiumEntryFilter ResolveFilterOnCategoryEntered(
            CompendiumEntryFilter rememberedFilter,
            bool hasNewlyUnlockedEntries)
        {
            if (hasNewlyUnlockedEntries)
            {
                return CompendiumEntryFilter.NewlyUnlocked;
            }

            return rememberedFilter == CompendiumEntryFilter.NewlyUnlocked
                ? CompendiumEntryFilter.All
                : rememberedFilter;
        }

        /// <summary>
        /// Concrete rows count only when unlocked and new. Hybrid combinations count when they are
        /// marked new, whatever their unlock state.
        /// </summary>
        private bool HasAnyNewCategoryEntry()
        {
            for (int i = 0; i < categoryEntries.Count; i++)
            {
                PageEntry pageEntry = categoryEntries[i];
                if (pageEntry.Unlocked && CompendiumUnlockService.IsNew(pageEntry.Entry.Category, pageEntry.Entry.Id))
                {
                    return true;
                }
            }

            for (int i = 0; i < lazyHybridEntryCount; i++)
            {
                if (PlantHybridCompendium.TryGetTheoreticalCombination(i, out PlantHybridCompendiumCombination combination) &&
                    CompendiumUnlockService.IsNew(CompendiumCategory.Plant, combination.Id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the index of the first visible row marked new, or -1 when there is none;
        /// SelectCategory turns this index into a page number.
        /// </summary>
        private int FindFirstNewVisibleIndex()
        {
            for (int i = 0; i < visibleEntries.Count; i++)
            {
                VisibleEntry entry = visibleEntries[i];
                if (CompendiumUnlockService.IsNew(entry.Category, entry.Id))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Under the NewlyUnlocked filter the list is rebuilt after a row is selected, so
        /// membership reflects the new-state reported after the selection.
        /// </summary>
        private void HandleEntrySelected(CompendiumEntry entry, bool unlocked)
        {
            ShowDetails(entry, unlocked);
            if (currentFilter == CompendiumEntryFilter.NewlyUnlocked)
            {
                RebuildVisibleEntries();
                RefreshPage();
            }
        }

        /// <summary>
        /// Ids are compared case-insensitively, so the detail toggle updates when the favorited row
        /// is the one shown in the pane.
        /// </summary>
        private void HandleFavoriteChanged(CompendiumEntry entry, bool favorite)
        {
            if (currentDetailEntry != null &&
                entry != null &&
                currentDetailEntry.Category == entry.Category &&
                string.Equals(currentDetailEntry.Id, entry.Id, StringComparison.OrdinalIgnoreCase))
            {
                RefreshDetailFavorite();
            }

            RefreshFavoriteFilterIfNeeded();
        }

        /// <summary>
        /// Only the Favorite filter depends on favorite state, so other filters skip the rebuild.
        /// </summary>
        private void RefreshFavoriteFilterIfNeeded()
        {
            if (currentFilter != CompendiumEntryFilter.Favorite)
            {
                return;
            }

            RebuildVisibleEntries();
            RefreshPage();
        }

        /// <summary>
        /// The selected toggle is made non-interactable, so it cannot be switched off into a state
        /// with no filter applied.
        /// </summary>
        private void RefreshFilterToggles()
        {
            if (filterToggles == null)
            {
                return;
            }

            for (int i = 0; i < filterToggles.Length; i++)
            {
                Toggle toggle = filterToggles[i];
                if (toggle == null)
                {
                    continue;
                }

                bool selected = i == (int)currentFilter;
                toggle.SetIsOnWithoutNotify(selected);
                toggle.interactable = !selected;
            }
        }

        /// <summary>
        /// Builds a plant entry for one combination with its composite sprite and unlock state, and
        /// records the combination so ShowDetails can show hybrid details for it.
        /// </summary>
        private void SpawnHybridEntry(int hybridIndex)
        {
            if (!PlantHybridCompendium.TryGetTheoreticalCombination(hybridIndex, out PlantHybridCompendiumCombination combination))
            {
                return;
            }

            bool unlocked = CompendiumUnlockService.IsUnlocked(CompendiumCategory.Plant, combination.Id);
            Sprite icon = combination.GetCompositeSprite();
            CompendiumEntry entry = new CompendiumEntry();
            entry.Configure(CompendiumCategory.Plant, combination.Id, combination.DisplayName,
                icon, "由三个部件组合而成的杂交植物。", false);
            hybridEntries[combination.Id] = combination;
            SpawnEntry(entry, unlocked);
        }

        /// <summary>
        /// Returns at least one page. For example, 31 rows at 15 per page gives ceil(31 / 15) = 3,
        /// and 0 rows still gives 1.
        /// </summary>
        public static int CalculatePageCount(int entryCount, int pageSize)
        {
            return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0, entryCount) / (float)Mathf.Max(1, pageSize)));
        }

        /// <summary>
        /// Rebuilds only when the panel is visible and the unlock belongs to the category on
        /// screen. SelectCategory saves the current page first, though a new entry may then move
        /// the view to another page.
        /// </summary>
        private void HandleUnlocked(CompendiumCategory unlockedCategory, string id)
        {
            if (panel != null && panel.activeInHierarchy && unlockedCategory == category)
            {
                SelectCategory(category);
            }
        }

        /// <summary>
        /// Each view is deactivated before Destroy because Destroy takes effect later in the frame,
        /// and an inactive object no longer affects layout.
        /// </summary>
        private void ClearEntries()
        {
            for (int i = 0; i < spawnedEntries.Count; i++)
            {
                if (spawnedEntries[i] != null)
                {
                    spawnedEntries[i].gameObject.SetActive(false);
                    Destroy(spawnedEntries[i].gameObject);
                }
            }

            spawnedEntries.Clear();
        }

        /// <summary>
        /// Supplies the category title shown by SelectCategory, with a generic title for unlisted
        /// values.
        /// </summary>
        private static string GetCategoryName(CompendiumCategory value)
        {
            switch (value)
            {
                case CompendiumCategory.Plant:
                    return "植物图鉴";
                case CompendiumCategory.Enemy:
                    return "怪物图鉴";
                case CompendiumCategory.Item:
                    return "道具图鉴";
                case CompendiumCategory.Skin:
                    return "基础皮肤";
                case CompendiumCategory.Outfit:
                    return "帽子与衣服";
                case CompendiumCategory.PlantPart:
                    return "词条图鉴";
                case CompendiumCategory.Event:
                    return "事件图鉴";
                default:
                    return "图鉴";
            }
        }

        /// <summary>
        /// Supplies the event badge and type line; unlisted categories get a generic world-event
        /// label.
        /// </summary>
        private static string GetWorldEventCategoryName(WorldEventCategory value)
        {
            switch (value)
            {
                case WorldEventCategory.Weather:
                    return "天气事件";
                case WorldEventCategory.Merchant:
                    return "商人事件";
                case WorldEventCategory.Visitor:
                    return "访客事件";
                case WorldEventCategory.Special:
                    return "特殊事件";
                case WorldEventCategory.Quest:
                    return "任务事件";
                case WorldEventCategory.Treasure:
                    return "宝箱事件";
                case WorldEventCategory.Debt:
                    return "债务事件";
                default:
                    return "世界事件";
            }
        }
    }
}
