/*
 * Shows a full-screen loading overlay with an endlessly scrolling grid of random plant sprites
 * while a target scene loads asynchronously, then hides itself and is destroyed once that scene is
 * active and has settled. Begin starts LoadRoutine, which builds the grid, moves the object to
 * DontDestroyOnLoad, keeps activation held back until both the minimum display time and load
 * readiness are reached, and hands each fade step to SceneTransitionLoader. Update moves gridRoot
 * every frame and recycles whole rows or columns as the offset crosses one cell step, so a fixed
 * set of cells covers any distance travelled. The cells list mirrors the grid's sibling order in
 * row-major layout, and every recycle rewrites both together. When no UI references are assigned,
 * Awake builds the whole hierarchy in code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Scene Transition Loading View")]
    public sealed class SceneTransitionLoadingView : MonoBehaviour
    {
        [Header("Grid")]
        [SerializeField] private RectTransform viewport;
        [SerializeField] private RectTransform gridRoot;
        [SerializeField] private GridLayoutGroup gridLayout;
        [SerializeField] private Image cellTemplate;
        [SerializeField] private List<Sprite> plantSprites = new List<Sprite>();
        /// <summary>
        /// Hidden from the inspector; filled only through Configure or ConfigurePlantSpritePools,
        /// and drawn from only while includeHybridPlants is on.
        /// </summary>
        [SerializeField, HideInInspector] private List<Sprite> hybridPlantSprites = new List<Sprite>();
        [SerializeField, InspectorName("随机植物包含杂交植物")]
        [Tooltip("开启后，随机池会同时包含全部杂交植物。")]
        private bool includeHybridPlants;
        /// <summary>
        /// Speed in canvas units per second, applied with unscaled time so a paused game still
        /// scrolls.
        /// </summary>
        [SerializeField, Min(1f)] private float offsetSpeed = 86f;
        [SerializeField, Tooltip("Grid 的移动方向。(-1, 0) 向左，(1, 0) 向右，(0, 1) 向上，(0, -1) 向下，也支持斜向。")]
        private Vector2 offsetDirection = Vector2.left;
        [Header("Loading")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField, InspectorName("Loading 最短播放时间"), Min(0f)]
        [Tooltip("无论目标场景多快加载完成，Loading 至少保持显示这么多秒。")]
        private float minimumVisibleDuration = 2f;
        [SerializeField, InspectorName("进入 Loading 渐黑时间"), Min(0f)] private float fadeInDuration = 0.15f;
        [SerializeField, InspectorName("退出 Loading 渐黑时间"), Min(0f)] private float fadeOutDuration = 0.2f;
        [SerializeField, Tooltip("每次进入 Loading 时从该配置中随机选择一条提示。")]
        private LoadingTipsDefinition loadingTips;
        [SerializeField] private TMP_Text tipLabel;
        [SerializeField, InspectorName("主场景稳定帧数"), Min(1)]
        [Tooltip("主场景激活后至少保持全黑的帧数，用于完成 Start、UI 布局和首帧预热。")]
        private int targetSceneSettleFrames = 5;

        /// <summary>
        /// Row-major mirror of the grid children: index row * columnCount + column. The recycle
        /// methods depend on Count being exactly columnCount * rowCount.
        /// </summary>
        private readonly List<Image> cells = new List<Image>();
        private int columnCount;
        private int rowCount;
        /// <summary>
        /// Kept within (-2 * stepX, 0) on x and (0, 2 * stepY) on y by Update, and written straight
        /// to gridRoot.anchoredPosition.
        /// </summary>
        private Vector2 scrollingOffset;
        private bool gridBuilt;
        /// <summary>
        /// Set by Begin and never cleared here, so an instance runs at most one load.
        /// </summary>
        private bool loading;

        public RectTransform Viewport => viewport;
        public RectTransform GridRoot => gridRoot;
        public GridLayoutGroup GridLayout => gridLayout;
        public Image CellTemplate => cellTemplate;
        public IReadOnlyList<Sprite> PlantSprites => plantSprites;
        public IReadOnlyList<Sprite> HybridPlantSprites => hybridPlantSprites;
        public bool IncludeHybridPlants => includeHybridPlants;
        /// <summary>
        /// Plant sprites come first, hybrid sprites after them, in the same index space
        /// GetPlantSpriteAt uses.
        /// </summary>
        public int RandomPlantSpriteCount => plantSprites.Count + (includeHybridPlants ? hybridPlantSprites.Count : 0);
        public float OffsetSpeed => offsetSpeed;
        /// <summary>
        /// A zero or near-zero direction falls back to left instead of producing a NaN from
        /// normalizing.
        /// </summary>
        public Vector2 OffsetDirection => offsetDirection.sqrMagnitude > 0.0001f
            ? offsetDirection.normalized
            : Vector2.left;
        public float MinimumVisibleDuration => minimumVisibleDuration;
        public float EnterBlackFadeDuration => Mathf.Max(0f, fadeInDuration);
        public float ExitBlackFadeDuration => Mathf.Max(0f, fadeOutDuration);
        /// <summary>
        /// At least one frame, whatever was serialized.
        /// </summary>
        public int TargetSceneSettleFrames => Mathf.Max(1, targetSceneSettleFrames);
        public LoadingTipsDefinition LoadingTips => loadingTips;
        public TMP_Text TipLabel => tipLabel;
        public TMP_Text ProgressLabel => progressLabel;

        /// <summary>
        /// Copies the sprite lists so later changes to the caller's collections do not affect the
        /// grid, and clamps speed and durations. A default (zero) direction becomes left. Tips and
        /// the settle frame count are left unchanged.
        /// </summary>
        public void Configure(
            RectTransform valueViewport,
            RectTransform valueGridRoot,
            GridLayoutGroup valueGridLayout,
            Image valueCellTemplate,
            IReadOnlyList<Sprite> valuePlantSprites,
            CanvasGroup valueCanvasGroup,
            TMP_Text valueProgressLabel,
            float valueOffsetSpeed = 86f,
            float valueMinimumVisibleDuration = 2f,
            float valueFadeInDuration = 0.15f,
            float valueFadeOutDuration = 0.2f,
            Vector2 valueOffsetDirection = default,
            IReadOnlyList<Sprite> valueHybridPlantSprites = null,
            bool valueIncludeHybridPlants = false)
        {
            viewport = valueViewport;
            gridRoot = valueGridRoot;
            gridLayout = valueGridLayout;
            cellTemplate = valueCellTemplate;
            plantSprites = valuePlantSprites == null
                ? new List<Sprite>()
                : new List<Sprite>(valuePlantSprites);
            hybridPlantSprites = valueHybridPlantSprites == null
                ? new List<Sprite>()
                : new List<Sprite>(valueHybridPlantSprites);
            includeHybridPlants = valueIncludeHybridPlants;
            canvasGroup = valueCanvasGroup;
            progressLabel = valueProgressLabel;
            offsetSpeed = Mathf.Max(1f, valueOffsetSpeed);
            offsetDirection = valueOffsetDirection.sqrMagnitude > 0.0001f
                ? valueOffsetDirection.normalized
                : Vector2.left;
            minimumVisibleDuration = Mathf.Max(0f, valueMinimumVisibleDuration);
            fadeInDuration = Mathf.Max(0f, valueFadeInDuration);
            fadeOutDuration = Mathf.Max(0f, valueFadeOutDuration);
        }

        public void ConfigureTips(LoadingTipsDefinition valueLoadingTips, TMP_Text valueTipLabel)
        {
            loadingTips = valueLoadingTips;
            tipLabel = valueTipLabel;
        }

        /// <summary>
        /// Replaces both pools with copies; a null pool becomes empty. Already built cells keep
        /// their sprites until they are recycled.
        /// </summary>
        public void ConfigurePlantSpritePools(
            IReadOnlyList<Sprite> nativeSprites,
            IReadOnlyList<Sprite> hybridSprites,
            bool includeHybrids)
        {
            plantSprites = nativeSprites == null
                ? new List<Sprite>()
                : new List<Sprite>(nativeSprites);
            hybridPlantSprites = hybridSprites == null
                ? new List<Sprite>()
                : new List<Sprite>(hybridSprites);
            includeHybridPlants = includeHybrids;
        }

        public void SetIncludeHybridPlants(bool value)
        {
            includeHybridPlants = value;
        }

        /// <summary>
        /// Wraps any integer into the combined pool, negatives included. With 5 plants and 3
        /// hybrids enabled: index 7 gives hybrid[2], index -1 gives ((-1 % 8) + 8) % 8 = 7, also
        /// hybrid[2]. Returns null when the pool is empty.
        /// </summary>
        public Sprite GetPlantSpriteAt(int index)
        {
            int count = RandomPlantSpriteCount;
            if (count <= 0) return null;

            int normalized = ((index % count) + count) % count;
            return normalized < plantSprites.Count
                ? plantSprites[normalized]
                : hybridPlantSprites[normalized - plantSprites.Count];
        }

        /// <summary>
        /// A build index of 0 or more takes precedence over the name. Repeat calls are ignored
        /// while the first load is running.
        /// </summary>
        public void Begin(string sceneName, int buildIndex = -1)
        {
            if (loading) return;
            loading = true;
            StartCoroutine(LoadRoutine(sceneName, buildIndex));
        }

        private void Awake()
        {
            // Runs before any Start, so the canvas group and labels exist before
            // SceneTransitionLoader can call into this view.
            EnsureRuntimeLayout();
            // Begins fully opaque so nothing of the previous frame shows before the first fade
            // step.
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            if (cellTemplate != null) cellTemplate.gameObject.SetActive(false);
        }

        private void Start()
        {
            // In a scene named "Loading" (case-insensitive), a load pending with
            // SceneTransitionLoader is started through TryBeginPending. Without one, the view
            // plays as a self-running preview.
            if (string.Equals(
                    SceneManager.GetActiveScene().name,
                    "Loading",
                    StringComparison.OrdinalIgnoreCase)
                && !SceneTransitionLoader.TryBeginPending(this))
            {
                StartCoroutine(BeginStandalonePreview());
            }
        }

        private void Update()
        {
            if (!gridBuilt || gridRoot == null || gridLayout == null) return;

            // One step is a cell plus its gap; the grid shifts by exactly this much on every
            // recycle.
            float stepX = gridLayout.cellSize.x + gridLayout.spacing.x;
            float stepY = gridLayout.cellSize.y + gridLayout.spacing.y;
            if (stepX <= 0.001f || stepY <= 0.001f) return;

            scrollingOffset += OffsetDirection * (offsetSpeed * Time.unscaledDeltaTime);

            // Moving left past two steps: the offset goes back one step and the leftmost column
            // moves to the right edge, so visible cells stay in place. With the default layout
            // (step 170) starting at -170, this first happens at -340, about 2 s at 86 units/s.
            while (scrollingOffset.x <= -2f * stepX)
            {
                scrollingOffset.x += stepX;
                RecycleFirstColumnToLast();
            }
            // Moving right: once x reaches 0 the rightmost column wraps to the left and x drops
            // one step. These loops cover frames that move more than one step.
            while (scrollingOffset.x >= 0f)
            {
                scrollingOffset.x -= stepX;
                RecycleLastColumnToFirst();
            }
            // gridRoot is pivoted at the top-left, so positive y moves it up; past two steps the
            // top row wraps to the bottom.
            while (scrollingOffset.y >= 2f * stepY)
            {
                scrollingOffset.y -= stepY;
                RecycleFirstRowToLast();
            }
            // Moving down: at y <= 0 the bottom row wraps to the top and y rises one step.
            while (scrollingOffset.y <= 0f)
            {
                scrollingOffset.y += stepY;
                RecycleLastRowToFirst();
            }

            gridRoot.anchoredPosition = scrollingOffset;
        }

        private void OnDestroy()
        {
            // Lets SceneTransitionLoader drop its reference whatever the cause of destruction,
            // including the failure path in LoadRoutine.
            SceneTransitionLoader.Release(this);
        }

        private IEnumerator LoadRoutine(string sceneName, int buildIndex)
        {
            // Resets a paused or slowed time scale before the new scene loads. The one-frame wait
            // gives the canvas its real size before BuildGrid measures the viewport.
            Time.timeScale = 1f;
            yield return null;
            Canvas.ForceUpdateCanvases();
            BuildGrid();
            RefreshTip();
            SetLoadingVisualVisible(true);
            // The overlay has to outlive the scene swap, because it hides the activation and fades
            // out afterwards.
            DontDestroyOnLoad(gameObject);

            yield return SceneTransitionLoader.RevealLoading(EnterBlackFadeDuration);

            AsyncOperation operation = buildIndex >= 0
                ? SceneManager.LoadSceneAsync(buildIndex)
                : SceneManager.LoadSceneAsync(sceneName);
            // On failure the object is destroyed; OnDestroy still calls Release.
            if (operation == null)
            {
                Debug.LogError("[SceneTransitionLoadingView] Failed to begin the asynchronous scene load.", this);
                Destroy(gameObject);
                yield break;
            }

            // With activation held back, Unity stops progress at 0.9, so 0.9 means "ready".
            // Dividing by 0.9 maps it to 0–100%: a progress of 0.45 shows 50%.
            operation.allowSceneActivation = false;
            float elapsed = 0f;
            // Loops until both conditions hold, so a fast load still stays visible for
            // minimumVisibleDuration seconds.
            while (elapsed < minimumVisibleDuration || operation.progress < 0.9f)
            {
                elapsed += Time.unscaledDeltaTime;
                UpdateProgress(operation.progress / 0.9f);
                yield return null;
            }

            UpdateProgress(1f);
            // The screen is covered before the grid is torn down, and the extra end-of-frame waits
            // let the covered frame render. This keeps the cleanup and the activation hitch from
            // showing.
            yield return SceneTransitionLoader.CoverTargetActivation(ExitBlackFadeDuration);
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            PrepareForTargetActivation();

            yield return null;
            yield return new WaitForEndOfFrame();
            // Activation is released only now; isDone becomes true once the new scene is active.
            operation.allowSceneActivation = true;
            while (!operation.isDone) yield return null;
            yield return WaitForTargetSceneToSettle();

            yield return SceneTransitionLoader.FinishLoading(this, ExitBlackFadeDuration);
            // Reached only after FinishLoading finishes its fade, so the overlay never vanishes
            // mid-fade.
            Destroy(gameObject);
        }

        /// <summary>
        /// blocksRaycasts follows visibility, so input under the overlay is blocked only while it
        /// shows; interactable stays false in both cases.
        /// </summary>
        internal void SetLoadingVisualVisible(bool visible)
        {
            if (canvasGroup == null) return;
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.blocksRaycasts = visible;
            canvasGroup.interactable = false;
        }

        /// <summary>
        /// Clearing gridBuilt first stops Update from moving or recycling cells that are about to
        /// be destroyed.
        /// </summary>
        internal void PrepareForTargetActivation()
        {
            gridBuilt = false;
            SetLoadingVisualVisible(false);
            if (gridRoot != null)
            {
                gridRoot.gameObject.SetActive(false);
                for (int i = gridRoot.childCount - 1; i >= 0; i--)
                {
                    Transform child = gridRoot.GetChild(i);
                    if (child == null) continue;
                    // The inactive template is kept for later BuildGrid calls.
                    if (cellTemplate != null && child == cellTemplate.transform)
                    {
                        continue;
                    }
                    // Destroy takes effect at the end of the frame, so deactivating first hides
                    // the cell at once.
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
            }
            cells.Clear();
        }

        /// <summary>
        /// Waits at least TargetSceneSettleFrames frames, then until two frames in a row each take
        /// at most 0.05 s, with a cap of settle frames + 12. With 5: five fast frames end the wait
        /// after frame 5; a slow fifth frame resets the streak and it ends at frame 7 at the
        /// soonest, or at frame 17.
        /// </summary>
        private IEnumerator WaitForTargetSceneToSettle()
        {
            int observedFrames = 0;
            int stableFrames = 0;
            int maximumFrames = TargetSceneSettleFrames + 12;
            while (observedFrames < TargetSceneSettleFrames
                || (stableFrames < 2 && observedFrames < maximumFrames))
            {
                yield return null;
                observedFrames++;
                if (Time.unscaledDeltaTime <= 0.05f) stableFrames++;
                else stableFrames = 0;
            }
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Builds the same visuals without loading anything, and leaves the fixed text in place of
        /// a percentage.
        /// </summary>
        private IEnumerator BeginStandalonePreview()
        {
            Time.timeScale = 1f;
            yield return null;
            Canvas.ForceUpdateCanvases();
            BuildGrid();
            RefreshTip();
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            if (progressLabel != null) progressLabel.text = "加载界面预览 · 随机植物 Grid";
        }

        private void BuildGrid()
        {
            // Returns without setting gridBuilt when any reference is missing, so Update then
            // never scrolls.
            if (viewport == null || gridRoot == null || gridLayout == null || cellTemplate == null) return;

            for (int i = gridRoot.childCount - 1; i >= 0; i--)
            {
                Transform child = gridRoot.GetChild(i);
                if (child == null || child == cellTemplate.transform) continue;
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            cells.Clear();

            // Steps are at least 1 so a zero-sized layout cannot divide by zero below.
            float stepX = Mathf.Max(1f, gridLayout.cellSize.x + gridLayout.spacing.x);
            float stepY = Mathf.Max(1f, gridLayout.cellSize.y + gridLayout.spacing.y);
            // Before the first layout pass the rect may still be zero, so the screen size stands
            // in.
            float viewportWidth = viewport.rect.width > 1f ? viewport.rect.width : Screen.width;
            float viewportHeight = viewport.rect.height > 1f ? viewport.rect.height : Screen.height;
            float contentWidth = Mathf.Max(1f, viewportWidth - gridLayout.padding.left - gridLayout.padding.right);
            float contentHeight = Mathf.Max(1f, viewportHeight - gridLayout.padding.top - gridLayout.padding.bottom);

            // One circular column and one circular row add modest margin in
            // every direction.  Every recycle boundary then exchanges two equal
            // circular groups, so no element pops across the viewport.
            columnCount = Mathf.Max(2, Mathf.CeilToInt((contentWidth + gridLayout.spacing.x) / stepX) + 2);
            // Example with a 1920 × 1080 viewport and the built-in layout (step 170, padding 11):
            // columns = ceil((1898 + 22) / 170) + 2 = 14, rows = ceil((1058 + 22) / 170) + 2 = 9,
            // 126 cells.
            rowCount = Mathf.Max(2, Mathf.CeilToInt((contentHeight + gridLayout.spacing.y) / stepY) + 2);
            // A fixed column count makes the layout wrap children into rows exactly as the cells
            // list indexes them.
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gridLayout.constraintCount = columnCount;

            int cellCount = columnCount * rowCount;
            for (int i = 0; i < cellCount; i++)
            {
                Image cell = Instantiate(cellTemplate, gridRoot);
                cell.name = $"PlantCell_{i:00}";
                cell.sprite = PickRandomSprite();
                cell.preserveAspect = true;
                cell.raycastTarget = false;
                cell.gameObject.SetActive(true);
                cells.Add(cell);
            }

            // Sized to hold the whole grid; for 14 columns the width is 22 + 14 × 148 + 13 × 22 =
            // 2380.
            gridRoot.sizeDelta = new Vector2(
                gridLayout.padding.left + gridLayout.padding.right + columnCount * gridLayout.cellSize.x + Mathf.Max(0, columnCount - 1) * gridLayout.spacing.x,
                gridLayout.padding.top + gridLayout.padding.bottom + rowCount * gridLayout.cellSize.y + Mathf.Max(0, rowCount - 1) * gridLayout.spacing.y);
            // Starts one step into each recycle range, with a hidden column on the left and a
            // hidden row above.
            scrollingOffset = new Vector2(-stepX, stepY);
            gridRoot.anchoredPosition = scrollingOffset;
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRoot);
            gridBuilt = true;
        }

        private void RecycleFirstColumnToLast()
        {
            // Skips the rotation unless the list matches the grid, for example after
            // PrepareForTargetActivation has cleared it.
            if (columnCount <= 1 || rowCount <= 0 || cells.Count != columnCount * rowCount) return;
            for (int row = 0; row < rowCount; row++)
            {
                int start = row * columnCount;
                Image first = cells[start];
                // Rotates each row left by one; the cell leaving the left edge takes a new sprite
                // for the right edge.
                for (int column = 0; column < columnCount - 1; column++) cells[start + column] = cells[start + column + 1];
                cells[start + columnCount - 1] = first;
                first.sprite = PickRandomSprite();
            }
            ApplyCellOrder();
        }

        private void RecycleLastColumnToFirst()
        {
            if (columnCount <= 1 || rowCount <= 0 || cells.Count != columnCount * rowCount) return;
            for (int row = 0; row < rowCount; row++)
            {
                int start = row * columnCount;
                int last = start + columnCount - 1;
                Image lastCell = cells[last];
                // Shifts from the right end so no entry is overwritten before it is copied.
                for (int column = columnCount - 1; column > 0; column--) cells[start + column] = cells[start + column - 1];
                cells[start] = lastCell;
                lastCell.sprite = PickRandomSprite();
            }
            ApplyCellOrder();
        }

        private void RecycleFirstRowToLast()
        {
            if (columnCount <= 0 || rowCount <= 1 || cells.Count != columnCount * rowCount) return;
            // The top row is copied out first because the in-place shift below overwrites its
            // slots.
            Image[] firstRow = new Image[columnCount];
            cells.CopyTo(0, firstRow, 0, columnCount);
            int keepCount = cells.Count - columnCount;
            for (int i = 0; i < keepCount; i++) cells[i] = cells[i + columnCount];
            for (int column = 0; column < columnCount; column++)
            {
                Image recycled = firstRow[column];
                recycled.sprite = PickRandomSprite();
                cells[keepCount + column] = recycled;
            }
            ApplyCellOrder();
        }

        private void RecycleLastRowToFirst()
        {
            if (columnCount <= 0 || rowCount <= 1 || cells.Count != columnCount * rowCount) return;
            int lastRowStart = cells.Count - columnCount;
            Image[] lastRow = new Image[columnCount];
            cells.CopyTo(lastRowStart, lastRow, 0, columnCount);
            // Walks backwards so each row moves down one step before its source slots are
            // replaced.
            for (int i = lastRowStart - 1; i >= 0; i--) cells[i + columnCount] = cells[i];
            for (int column = 0; column < columnCount; column++)
            {
                Image recycled = lastRow[column];
                recycled.sprite = PickRandomSprite();
                cells[column] = recycled;
            }
            ApplyCellOrder();
        }

        /// <summary>
        /// GridLayoutGroup places children by sibling order, so the hierarchy is rewritten to match
        /// the list. Cells start right after the template, which the layout skips while it is
        /// inactive. The immediate rebuild places them in the same frame as the new
        /// anchoredPosition.
        /// </summary>
        private void ApplyCellOrder()
        {
            int insertIndex = cellTemplate.transform.GetSiblingIndex() + 1;
            for (int i = 0; i < cells.Count; i++) cells[i].transform.SetSiblingIndex(insertIndex + i);
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRoot);
        }

        private Sprite PickRandomSprite()
        {
            int count = RandomPlantSpriteCount;
            return count > 0 ? GetPlantSpriteAt(UnityEngine.Random.Range(0, count)) : null;
        }

        private void EnsureRuntimeLayout()
        {
            // Once all six references are set, the existing UI is used and at most a tip label is
            // added. Otherwise a complete hierarchy is built and replaces every one of these
            // references.
            if (viewport != null && gridRoot != null && gridLayout != null && cellTemplate != null && canvasGroup != null && progressLabel != null)
            {
                EnsureRuntimeTipLabel();
                return;
            }

            GameObject canvasObject = CreateUiObject("Canvas", transform, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
            RectTransform rootRect = canvasObject.GetComponent<RectTransform>();
            Stretch(rootRect);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with a high sorting order draws above other overlay canvases with
            // lower values.
            canvas.sortingOrder = 32759;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            canvasGroup = canvasObject.GetComponent<CanvasGroup>();

            GameObject background = CreateUiObject("Background", rootRect);
            Stretch(background.GetComponent<RectTransform>());
            Image backgroundImage = background.AddComponent<Image>();
            backgroundImage.color = new Color(0.08f, 0.12f, 0.065f, 1f);
            // The opaque background takes raycasts so clicks do not reach the scene below.
            backgroundImage.raycastTarget = true;

            GameObject viewportObject = CreateUiObject("PlantGridViewport", rootRect, typeof(RectMask2D));
            viewport = viewportObject.GetComponent<RectTransform>();
            Stretch(viewport);

            GameObject grid = CreateUiObject("OffsetGrid", viewport);
            gridRoot = grid.GetComponent<RectTransform>();
            // The top-left anchor and pivot make anchoredPosition an offset from the viewport's
            // top-left corner, which is what Update's x and y ranges assume.
            gridRoot.anchorMin = gridRoot.anchorMax = gridRoot.pivot = new Vector2(0f, 1f);
            gridRoot.anchoredPosition = Vector2.zero;
            gridLayout = grid.AddComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(148f, 148f);
            gridLayout.spacing = new Vector2(22f, 22f);
            gridLayout.padding = new RectOffset(11, 11, 11, 11);
            gridLayout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            gridLayout.startAxis = GridLayoutGroup.Axis.Horizontal;
            gridLayout.childAlignment = TextAnchor.UpperLeft;
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // A placeholder; BuildGrid sets the real column count.
            gridLayout.constraintCount = 12;

            GameObject template = CreateUiObject("PlantCellTemplate", gridRoot);
            cellTemplate = template.AddComponent<Image>();
            cellTemplate.color = new Color(1f, 1f, 1f, 0.82f);
            cellTemplate.preserveAspect = true;
            cellTemplate.raycastTarget = false;
            // Kept inactive; it serves only as the instantiation source and sibling anchor for the
            // cells.
            template.SetActive(false);

            GameObject shadeObject = CreateUiObject("LoadingShade", rootRect);
            RectTransform shadeRect = shadeObject.GetComponent<RectTransform>();
            shadeRect.anchorMin = new Vector2(0f, 0f);
            shadeRect.anchorMax = new Vector2(1f, 0f);
            shadeRect.pivot = new Vector2(0.5f, 0f);
            shadeRect.anchoredPosition = Vector2.zero;
            shadeRect.sizeDelta = new Vector2(0f, 142f);
            Image shade = shadeObject.AddComponent<Image>();
            shade.color = new Color(0.035f, 0.045f, 0.025f, 0.88f);
            shade.raycastTarget = true;

            GameObject labelObject = CreateUiObject("Progress", shadeRect);
            Stretch(labelObject.GetComponent<RectTransform>());
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            label.text = "正在播种新的田地…… 0%";
            label.fontSize = 34f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.enableWordWrapping = false;
            progressLabel = label;
            EnsureRuntimeTipLabel();
        }

        /// <summary>
        /// Adds a tip label next to the progress label only when none is assigned. It reuses the
        /// progress label's font and splits their shared parent vertically.
        /// </summary>
        private void EnsureRuntimeTipLabel()
        {
            if (tipLabel != null || progressLabel == null) return;
            Transform parent = progressLabel.transform.parent;
            if (parent == null) return;

            GameObject tipObject = CreateUiObject("Tip", parent);
            TextMeshProUGUI tip = tipObject.AddComponent<TextMeshProUGUI>();
            tip.text = loadingTips != null ? loadingTips.FirstTip : string.Empty;
            tip.font = progressLabel.font;
            tip.fontSize = 24f;
            tip.alignment = TextAlignmentOptions.Center;
            tip.color = new Color(0.86f, 0.9f, 0.72f, 1f);
            tip.enableWordWrapping = false;
            tip.raycastTarget = false;
            tipLabel = tip;
            ConfigureLoadingTextLayout(tipLabel.rectTransform, progressLabel.rectTransform);
        }

        /// <summary>
        /// The tip fills the upper band (0.45–1) of the parent and the progress text the lower band
        /// (0–0.48); the two bands overlap slightly.
        /// </summary>
        public static void ConfigureLoadingTextLayout(RectTransform tipRect, RectTransform progressRect)
        {
            SetVerticalStretch(tipRect, minimumY: 0.45f, maximumY: 1f);
            SetVerticalStretch(progressRect, minimumY: 0f, maximumY: 0.48f);
        }

        private static void SetVerticalStretch(RectTransform rect, float minimumY, float maximumY)
        {
            if (rect == null) return;
            rect.localScale = Vector3.one;
            rect.anchorMin = new Vector2(0f, minimumY);
            rect.anchorMax = new Vector2(1f, maximumY);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        private static GameObject CreateUiObject(string name, Transform parent, params Type[] extraComponents)
        {
            // RectTransform is always created, so every object here is a UI element.
            var components = new List<Type> { typeof(RectTransform) };
            if (extraComponents != null) components.AddRange(extraComponents);
            GameObject result = new GameObject(name, components.ToArray())
            {
                layer = LayerMask.NameToLayer("UI")
            };
            // Passing false keeps local position, rotation and scale instead of keeping the world
            // pose under the new parent.
            result.transform.SetParent(parent, false);
            return result;
        }

        private static void Stretch(RectTransform rect)
        {
            if (rect == null) return;
            rect.localScale = Vector3.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        private void UpdateProgress(float value)
        {
            if (progressLabel == null) return;
            // Clamped to 0–100 and rounded: 0.994 shows 99%, and only 0.995 or more shows 100%.
            int percent = Mathf.RoundToInt(Mathf.Clamp01(value) * 100f);
            progressLabel.text = $"正在播种新的田地…… {percent}%";
        }

        private void RefreshTip()
        {
            if (tipLabel == null) return;
            string tip = loadingTips != null ? loadingTips.GetRandomTip() : string.Empty;
            tipLabel.text = tip;
            // An empty or whitespace tip hides the label instead of leaving a blank line.
            tipLabel.gameObject.SetActive(!string.IsNullOrWhiteSpace(tip));
        }
    }
}
