/*
 * Shows a placement preview for a plant definition: a world-space canvas of three icons above the
 * preview sprite, tinted white or a warning colour by placement validity, plus a range display.
 * Show fills the icon group, then ShowRange takes one of three paths: hide the range, light the
 * friendly-cell previews on the plots gathered by PlantGridTargetResolver, or draw a radius or
 * annulus on a CharacterAttackVisual that is cloned from the plant prefab or built at runtime.
 * Hide turns all of these off, and it runs from Awake and OnDisable. The icon hierarchy is found
 * by child name, and only missing parts are created. Layout is applied only when the authored
 * hierarchy is incomplete, so an authored prefab keeps its own positions and only gets sorting.
 * The runtime fallback material belongs to this component and is destroyed in OnDestroy.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming.Hybridization;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Farming
{
    /// <summary>
    /// 待种植植物选项 Prefab 内的预览表现组件；全局管理器只写入数据，不构造表演对象。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Farming/Plant Placement Preview Presentation")]
    public sealed class PlantPlacementPreviewPresentation : MonoBehaviour
    {
        [Header("World UI")]
        [Tooltip("三个词条 Icon 相对植物预览轴心的世界坐标偏移。")]
        [SerializeField] private Vector3 iconWorldOffset = new Vector3(0.0f, 1.05f, 0.0f);
        [Tooltip("World Space Canvas 的像素尺寸。")]
        [SerializeField] private Vector2 iconCanvasSize = new Vector2(180.0f, 52.0f);
        [Tooltip("Canvas 像素换算为世界单位的缩放。")]
        [Min(0.0001f)]
        [SerializeField] private float iconCanvasWorldScale = 0.003f;
        [Tooltip("单个词条 Icon 的像素尺寸。")]
        [Min(1.0f)]
        [SerializeField] private float iconSize = 48.0f;
        [Tooltip("相邻词条 Icon 的像素间距。")]
        [Min(0.0f)]
        [SerializeField] private float iconSpacing = 8.0f;
        [Tooltip("Icon Canvas 相对植物预览的排序偏移。")]
        [SerializeField] private int iconSortingOffset = 20;
        [Tooltip("无效种植位置时三个词条 Icon 的颜色。")]
        [SerializeField] private Color invalidIconColor = new Color(1.0f, 0.45f, 0.4f, 0.8f);

        /// <summary>
        /// Child names are looked up with transform.Find, so renaming authored children makes
        /// EnsureIconCanvas build new ones beside them.
        /// </summary>
        private const string IconCanvasName = "_PlacementPartIcons";
        private const string IconGroupName = "PartIcons";
        private const string RangePreviewName = "_PlacementAbilityRangePreview";

        private Canvas iconCanvas;
        private PlantDetailPartIconGroup iconGroup;
        private Image effectIcon;
        private Image triggerIcon;
        private Image rangeIcon;
        private CharacterAttackVisual rangeVisual;
        private GameObject rangeRoot;
        /// <summary>
        /// Prefab that the current range visual was built for; a different prefab forces the visual
        /// to be rebuilt.
        /// </summary>
        private PlantInstance rangePrefabSource;
        /// <summary>
        /// Created lazily, hidden from saving, and owned by this component, which destroys it in
        /// OnDestroy.
        /// </summary>
        private Material fallbackRangeMaterial;
        /// <summary>
        /// Scratch buffer refilled by the grid resolver on every friendly-range show.
        /// </summary>
        private readonly List<FarmPlot> visibleFriendlyPlots = new List<FarmPlot>(8);
        /// <summary>
        /// Previews this component switched on, so that Hide turns off exactly those and no others.
        /// </summary>
        private readonly List<FarmPlotFriendlyRangePreview> activeFriendlyPreviews = new List<FarmPlotFriendlyRangePreview>(8);

        public Canvas IconCanvas => iconCanvas;
        public PlantDetailPartIconGroup IconGroup => iconGroup;
        public CharacterAttackVisual RangeVisual => rangeVisual;
        public int ActiveFriendlyCellCount => activeFriendlyPreviews.Count;
        /// <summary>
        /// Reflects only the icon canvas, not the range circle or the friendly cells.
        /// </summary>
        public bool IsVisible => iconCanvas != null && iconCanvas.enabled;

        private void Awake()
        {
            // Builds or binds the hierarchy first, so that Hide has a canvas to disable and the
            // prefab starts hidden.
            EnsureIconCanvas();
            Hide();
        }

        private void OnDisable()
        {
            Hide();
        }

        private void OnDestroy()
        {
            // Friendly previews live on farm plots that outlive this component, so they must be
            // switched off here.
            HideFriendlyCells();
            if (fallbackRangeMaterial == null)
                return;
            // Destroy is not allowed outside play mode, so edit-time teardown uses
            // DestroyImmediate.
            if (Application.isPlaying)
                Destroy(fallbackRangeMaterial);
            else
                DestroyImmediate(fallbackRangeMaterial);
            fallbackRangeMaterial = null;
        }

        private void OnValidate()
        {
            iconCanvasSize.x = Mathf.Max(1.0f, iconCanvasSize.x);
            iconCanvasSize.y = Mathf.Max(1.0f, iconCanvasSize.y);
            iconCanvasWorldScale = Mathf.Max(0.0001f, iconCanvasWorldScale);
            iconSize = Mathf.Max(1.0f, iconSize);
            iconSpacing = Mathf.Max(0.0f, iconSpacing);
            // An authored hierarchy only gets sorting, so its hand-placed positions are not
            // overwritten by the inspector values.
            if (HasCompleteAuthoredIconHierarchy())
                ApplyIconSorting();
            else
                ApplyIconLayout();
        }

        public void Show(PlantDefinition definition, FarmPlot sourcePlot, bool isValid)
        {
            // A null definition counts as a request to hide everything.
            if (definition == null)
            {
                Hide();
                return;
            }

            EnsureIconCanvas();
            if (iconCanvas != null)
                iconCanvas.enabled = true;
            iconGroup?.Show(definition.HeadPartAssets, definition.BodyPartAssets, definition.RootPartAssets, definition.Range);
            ApplyIconColor(isValid ? Color.white : invalidIconColor);
            // Runs after the icons, so a definition with no range still shows its icons.
            ShowRange(definition, sourcePlot);
        }

        public void Hide()
        {
            if (iconCanvas != null)
                iconCanvas.enabled = false;
            iconGroup?.Clear();
            if (rangeVisual != null)
                rangeVisual.SetRangeVisible(false);
            HideFriendlyCells();
        }

        private void EnsureIconCanvas()
        {
            // Both references are cached, so repeated Show calls skip the child searches.
            if (iconCanvas != null && iconGroup != null)
                return;

            // Checked before anything is created; otherwise the generated children would make the
            // hierarchy look authored and layout would be skipped.
            bool authoredHierarchy = HasCompleteAuthoredIconHierarchy();

            Transform existingCanvas = transform.Find(IconCanvasName);
            if (existingCanvas != null)
                iconCanvas = existingCanvas.GetComponent<Canvas>();

            if (iconCanvas == null)
            {
                // The generated canvas has a CanvasGroup that is neither interactive nor
                // raycast-blocking, so the icons never catch input meant for placement.
                var canvasObject = new GameObject(IconCanvasName,
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(BillboardSprite));
                canvasObject.layer = gameObject.layer;
                canvasObject.transform.SetParent(transform, false);
                iconCanvas = canvasObject.GetComponent<Canvas>();
                iconCanvas.renderMode = RenderMode.WorldSpace;
                iconCanvas.overrideSorting = true;
                CanvasGroup group = canvasObject.GetComponent<CanvasGroup>();
                group.interactable = false;
                group.blocksRaycasts = false;
                canvasObject.GetComponent<BillboardSprite>().Configure(false);
            }

            Transform existingGroup = iconCanvas.transform.Find(IconGroupName);
            if (existingGroup != null)
                iconGroup = existingGroup.GetComponent<PlantDetailPartIconGroup>();

            if (iconGroup == null)
            {
                var groupObject = new GameObject(IconGroupName, typeof(RectTransform));
                groupObject.layer = gameObject.layer;
                groupObject.transform.SetParent(iconCanvas.transform, false);
                iconGroup = groupObject.AddComponent<PlantDetailPartIconGroup>();
            }

            // Resolved on every rebuild; missing icons are created, and all three are handed to
            // the group.
            effectIcon = ResolveOrCreateIcon(iconGroup.transform, "EffectIcon");
            triggerIcon = ResolveOrCreateIcon(iconGroup.transform, "TriggerIcon");
            rangeIcon = ResolveOrCreateIcon(iconGroup.transform, "RangeIcon");
            iconGroup.ConfigureReferences(effectIcon, triggerIcon, rangeIcon);

            if (authoredHierarchy)
                ApplyIconSorting();
            else
                ApplyIconLayout();
        }

        private bool HasCompleteAuthoredIconHierarchy()
        {
            Transform authoredCanvas = transform.Find(IconCanvasName);
            Transform authoredGroup = authoredCanvas != null ? authoredCanvas.Find(IconGroupName) : null;
            // All seven checks must hold: canvas, group component and the three named Image
            // children.
            return authoredCanvas != null &&
                authoredCanvas.GetComponent<Canvas>() != null &&
                authoredGroup != null &&
                authoredGroup.GetComponent<PlantDetailPartIconGroup>() != null &&
                authoredGroup.Find("EffectIcon")?.GetComponent<Image>() != null &&
                authoredGroup.Find("TriggerIcon")?.GetComponent<Image>() != null &&
                authoredGroup.Find("RangeIcon")?.GetComponent<Image>() != null;
        }

        private Image ResolveOrCreateIcon(Transform parent, string childName)
        {
            Transform existing = parent.Find(childName);
            Image image = existing != null ? existing.GetComponent<Image>() : null;
            if (image != null)
                return image;

            // New icons keep aspect and are not raycast targets, for the same input reason as the
            // canvas.
            var go = new GameObject(childName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = gameObject.layer
            };
            go.transform.SetParent(parent, false);
            image = go.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        private void ApplyIconLayout()
        {
            if (iconCanvas == null)
                return;

            RectTransform canvasRect = iconCanvas.transform as RectTransform;
            if (canvasRect != null)
            {
                canvasRect.sizeDelta = iconCanvasSize;
                canvasRect.localPosition = iconWorldOffset;
                canvasRect.localRotation = Quaternion.identity;
                // Only the generated layout sets this scale, so an authored canvas keeps its own
                // size.
                canvasRect.localScale = Vector3.one * iconCanvasWorldScale;
            }

            ApplyIconSorting();

            // The group is centred on the canvas and given the same size, so the icon offsets are
            // measured from the canvas centre.
            RectTransform groupRect = iconGroup != null ? iconGroup.transform as RectTransform : null;
            if (groupRect != null)
            {
                groupRect.anchorMin = new Vector2(0.5f, 0.5f);
                groupRect.anchorMax = new Vector2(0.5f, 0.5f);
                groupRect.pivot = new Vector2(0.5f, 0.5f);
                groupRect.anchoredPosition = Vector2.zero;
                groupRect.sizeDelta = iconCanvasSize;
            }

            // The effect icon goes left, the trigger icon in the centre, and the range icon right.
            float stride = iconSize + iconSpacing;
            LayoutIcon(effectIcon, -stride);
            LayoutIcon(triggerIcon, 0.0f);
            LayoutIcon(rangeIcon, stride);
        }

        private void ApplyIconSorting()
        {
            // Falls back to a name search because OnValidate can run before Awake has cached
            // iconCanvas.
            Canvas renderCanvas = iconCanvas;
            if (renderCanvas == null)
            {
                Transform canvasTransform = transform.Find(IconCanvasName);
                renderCanvas = canvasTransform != null ? canvasTransform.GetComponent<Canvas>() : null;
            }

            if (renderCanvas == null)
                return;

            // Without a SpriteRenderer on this object, the canvas keeps whatever sorting it
            // already has.
            var preview = GetComponent<SpriteRenderer>();
            if (preview == null)
                return;

            renderCanvas.sortingLayerID = preview.sortingLayerID;
            renderCanvas.sortingOrder = preview.sortingOrder + iconSortingOffset;
        }

        private void LayoutIcon(Image image, float x)
        {
            if (image == null)
                return;

            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // x is in canvas pixels from the group centre; the vertical position is always
            // centred.
            rect.anchoredPosition = new Vector2(x, 0.0f);
            rect.sizeDelta = Vector2.one * iconSize;
            rect.localScale = Vector3.one;
        }

        private void ApplyIconColor(Color color)
        {
            if (effectIcon != null)
                effectIcon.color = color;
            if (triggerIcon != null)
                triggerIcon.color = color;
            if (rangeIcon != null)
                rangeIcon.color = color;
        }

        private void ShowRange(PlantDefinition definition, FarmPlot sourcePlot)
        {
            // Cleared first so moving the preview to another plot never leaves the previous plot's
            // cells lit.
            HideFriendlyCells();
            PlantAbilityRangeConfiguration range = definition != null ? definition.Range : null;
            // An absent or unconfigured range hides the circle; the friendly cells are already
            // off.
            if (range == null || !range.IsConfigured)
            {
                if (rangeVisual != null)
                    rangeVisual.SetRangeVisible(false);
                return;
            }

            // The grid path sets no circle at all and relies on the plot previews alone.
            if (range.IsFriendlyGridRange)
            {
                // 友方格子区可能是十字范围；不能再沿用普通距离范围预览采用的整圆末段。
                if (rangeVisual != null)
                    rangeVisual.SetRangeVisible(false);
                ShowFriendlyCells(sourcePlot, range.GridShape);
                return;
            }

            // A non-grid range without a radius shows nothing.
            if (!range.HasRadiusRange)
            {
                if (rangeVisual != null)
                    rangeVisual.SetRangeVisible(false);
                return;
            }

            EnsureRangeVisual(definition);
            if (rangeVisual == null)
                return;

            Color color = range.PreviewColor;
            // Material priority: the range's own preview material, then the material already on
            // the visual's line, then the runtime fallback.
            Material material = range.PreviewMaterial != null
                ? range.PreviewMaterial
                : (rangeVisual.RangeLine != null ? rangeVisual.RangeLine.sharedMaterial : GetFallbackRangeMaterial());
            rangeVisual.ConfigureRangeStyle(material, color, range.PreviewLineWidth);

            // 边线负责读清范围；半透明填充需要比轮廓淡一个阶梯。
            Color fillColor = color;
            // Fill alpha is capped at 0.16: an outline alpha of 0.8 gives a 0.16 fill, while an
            // alpha of 0.1 stays at 0.1.
            fillColor.a = Mathf.Min(fillColor.a, 0.16f);
            Material fillMaterial = rangeVisual.RangeFillRenderer != null
                ? rangeVisual.RangeFillRenderer.sharedMaterial
                : null;
            rangeVisual.ConfigureRangeFillStyle(fillMaterial, fillColor);

            // The two annulus types draw between the inner and outer radius; every other radius
            // type draws a single circle at Radius.
            bool annulus = range.Type == PlantAbilityRangeType.EnemiesInAnnulus ||
                range.Type == PlantAbilityRangeType.NearestEnemiesInAnnulus;
            if (annulus)
                rangeVisual.ConfigureAnnulus(range.InnerRadius, range.OuterRadius, true);
            else
                rangeVisual.ConfigureRange(range.Radius, true);
        }

        private void EnsureRangeVisual(PlantDefinition definition)
        {
            PlantInstance prefab = definition != null ? definition.PlantPrefab : null;
            // Reused while the definition points at the same prefab; a null prefab is also
            // compared, so the runtime-built visual is reused too.
            if (rangeVisual != null && rangePrefabSource == prefab)
                return;

            DestroyRangeRoot();
            rangePrefabSource = prefab;

            // The search includes inactive children, so a prefab whose attack visual starts
            // disabled is still cloned.
            var attacker = prefab != null ? prefab.GetComponentInChildren<CharacterAttackVisual>(true) : null;
            if (attacker != null)
            {
                // Only the attack visual's object is cloned, parented here with its local
                // transform reset so the circle is centred on the preview.
                rangeRoot = Instantiate(attacker.gameObject, transform, false);
                rangeRoot.name = RangePreviewName;
                rangeRoot.transform.localPosition = Vector3.zero;
                rangeRoot.transform.localRotation = Quaternion.identity;
                rangeRoot.transform.localScale = Vector3.one;
                rangeVisual = rangeRoot.GetComponent<CharacterAttackVisual>();
                // 预览资源默认隐藏；克隆后重新打开的是预览自己的实例，绝不能改到原植物上。
                rangeRoot.SetActive(true);
                return;
            }

            // 植物 Prefab 没有攻击圈视觉时，自建线条与攻击圈视觉组件。
            rangeRoot = new GameObject(RangePreviewName);
            rangeRoot.layer = gameObject.layer;
            rangeRoot.transform.SetParent(transform, false);
            LineRenderer line = rangeRoot.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.alignment = LineAlignment.View;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            var renderer = GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                line.sortingLayerID = renderer.sortingLayerID;
                line.sortingOrder = renderer.sortingOrder - 1;
            }
            line.sharedMaterial = GetFallbackRangeMaterial();
            rangeVisual = rangeRoot.AddComponent<CharacterAttackVisual>();
        }

        private Material GetFallbackRangeMaterial()
        {
            if (fallbackRangeMaterial != null)
                return fallbackRangeMaterial;
            // Returns null when neither shader is found; that null is then passed on as the line
            // material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
                return null;

            fallbackRangeMaterial = new Material(shader)
            {
                name = "Runtime Plant Placement Range",
                hideFlags = HideFlags.HideAndDontSave
            };
            return fallbackRangeMaterial;
        }

        private void ShowFriendlyCells(FarmPlot sourcePlot, PlantGridRangeShape shape)
        {
            visibleFriendlyPlots.Clear();
            PlantGridTargetResolver.CollectPlots(sourcePlot, shape, visibleFriendlyPlots);
            for (int i = 0; i < visibleFriendlyPlots.Count; i++)
            {
                FarmPlot plot = visibleFriendlyPlots[i];
                // The preview is looked for on the plot first, then in its children including
                // inactive ones.
                FarmPlotFriendlyRangePreview preview = plot != null
                    ? plot.GetComponent<FarmPlotFriendlyRangePreview>()
                    : null;
                if (plot != null && preview == null)
                    preview = plot.GetComponentInChildren<FarmPlotFriendlyRangePreview>(true);
                // The Contains check keeps a preview from being counted twice when the resolver
                // returns the same plot more than once.
                if (preview == null || activeFriendlyPreviews.Contains(preview))
                    continue;

                preview.SetVisible(true);
                activeFriendlyPreviews.Add(preview);
            }
        }

        private void HideFriendlyCells()
        {
            for (int i = 0; i < activeFriendlyPreviews.Count; i++)
                activeFriendlyPreviews[i]?.SetVisible(false);
            activeFriendlyPreviews.Clear();
            // Both lists are cleared so the next show starts empty and Hide can be called any
            // number of times.
            visibleFriendlyPlots.Clear();
        }

        private void DestroyRangeRoot()
        {
            // Cleared before the root check, so EnsureRangeVisual rebuilds even when the root
            // object is already gone.
            rangeVisual = null;
            if (rangeRoot == null)
                return;
            if (Application.isPlaying)
                Destroy(rangeRoot);
            else
                DestroyImmediate(rangeRoot);
            rangeRoot = null;
        }
    }
}
