/*
 * Shows a planted plant's ability range while the pointer rests on it. Enemy-style ranges are
 * drawn as a circle or annulus through a CharacterAttackVisual, and ally-cell ranges light up farm
 * plot previews. Each instance's Update reads the pointer and asks a static, once-per-frame
 * resolver, shared by all instances, which previewable plant lies under it. The instance is
 * hovered only when that plant is its own. While hovered, RefreshVisibleRanges rebuilds the
 * visuals every frame and compares the plots lit now with those lit last time. HideAll turns
 * everything off and runs on awake, disable, edit-mode enable and validation, and blocked frames.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming.Hybridization;
using Fenberio.Managers;
using Fenberio.UI;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlantInstance))]
    [AddComponentMenu("Fenberio/Farming/Plant Effect Range Preview")]
    /// <summary>
    /// 单棵种植植物的攻击范围与友方作用范围预览。
    /// 鼠标停留在自身植物时显示敌方攻击范围；停留在友方效果器或 Player
    /// 时显示其作用范围。
    /// </summary>
    public sealed class PlantEffectRangePreview : MonoBehaviour
    {
        /// <summary>
        /// Filled from the same GameObject when left empty. Update compares the resolved hover
        /// target against this reference.
        /// </summary>
        [Header("References")]
        [SerializeField]
        private PlantInstance plant;

        /// <summary>
        /// When unassigned, taken from a direct child named "_EffectRangePreview" if one exists,
        /// otherwise from the first CharacterAttackVisual among the children, including inactive
        /// ones.
        /// </summary>
        [SerializeField]
        private CharacterAttackVisual attackVisual;

        /// <summary>
        /// Not serialized. It is set by Configure or found on the same GameObject. When present,
        /// its Range is used instead of the plant definition's range.
        /// </summary>
        private PlantHybridRuntime abilityRuntime;

        [Header("Display")]
        [SerializeField]
        private bool showAttackRange = true;

        [SerializeField]
        private bool showFriendlyEffectRange = true;

        [Header("Authored Range Style")]
        [SerializeField]
        [Tooltip("统一的植物范围圈材质；建议在 PlantBase 母 Prefab 中调整。")]
        private Material rangeMaterial;

        [SerializeField]
        [Tooltip("敌方目标范围的颜色。")]
        private Color enemyRangeColor = new(1.0f, 0.42f, 0.12f, 0.72f);

        [SerializeField]
        [Tooltip("友方或 Player 范围的颜色。")]
        private Color friendlyRangeColor = new(0.30f, 1.0f, 0.45f, 0.62f);

        [SerializeField]
        [Min(0.001f)]
        [Tooltip("统一范围圈描线宽度。")]
        private float rangeLineWidth = 0.035f;

        [SerializeField]
        [Tooltip("圆形／圆环范围的半透明填充材质；建议在 PlantBase 母 Prefab 中调整。")]
        private Material rangeFillMaterial;

        /// <summary>
        /// Only the alpha of the enemy or friendly color is replaced by this value for the fill.
        /// The hue stays the same as the outline.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("圆形／圆环作用区域的填充透明度。0 表示完全透明，1 表示完全不透明。")]
        private float rangeFillAlpha = 0.16f;

        /// <summary>
        /// Scratch buffer that PlantGridTargetResolver.CollectPlots fills on each friendly refresh.
        /// It is cleared whenever friendly cells are hidden.
        /// </summary>
        private readonly List<FarmPlot> visiblePlots = new List<FarmPlot>();
        /// <summary>
        /// Plot previews this component switched on during its last refresh. They are switched off
        /// when they drop out of the range or when everything is hidden.
        /// </summary>
        private readonly List<FarmPlotFriendlyRangePreview> activePlotPreviews = new();
        /// <summary>
        /// Distinct plot previews for the current refresh. It is built fresh each time and then
        /// copied into activePlotPreviews.
        /// </summary>
        private readonly List<FarmPlotFriendlyRangePreview> nextPlotPreviews = new();
        private bool hovered;

        /// <summary>
        /// Static and shared by every instance. It holds the frame whose hover target is cached, so
        /// the raycasts run once per frame however many plants carry this component. Starting at -1
        /// forces the first lookup, because frameCount is never negative.
        /// </summary>
        static int hoverResolveFrame = -1;

        /// <summary>
        /// Cached result for hoverResolveFrame. It is null when nothing previewable is under the
        /// pointer or there is no camera.
        /// </summary>
        static PlantInstance resolvedHoverTarget;

        /// <summary>
        /// 鼠标是否停留在此植物本身上。
        /// </summary>
        public bool IsHovered => hovered;

        /// <summary>
        /// 最近一次刷新可见的友方 Cell 数量。
        /// </summary>
        public int VisibleFriendlyCellCount { get; private set; }

        /// <summary>
        /// 正式攻击范围视觉组件。
        /// </summary>
        public CharacterAttackVisual AttackVisual => attackVisual;

        /// <summary>
        /// 统一植物范围圈材质。
        /// </summary>
        public Material RangeMaterial => rangeMaterial;

        /// <summary>
        /// 范围圈的半透明填充材质。
        /// </summary>
        public Material RangeFillMaterial => rangeFillMaterial;

        /// <summary>
        /// 敌方范围颜色。
        /// </summary>
        public Color EnemyRangeColor => enemyRangeColor;

        /// <summary>
        /// 友方范围颜色。
        /// </summary>
        public Color FriendlyRangeColor => friendlyRangeColor;

        /// <summary>
        /// 范围圈描线宽度。
        /// </summary>
        public float RangeLineWidth => Mathf.Max(0.001f, rangeLineWidth);

        /// <summary>
        /// 范围圈填充透明度。
        /// </summary>
        public float RangeFillAlpha => Mathf.Clamp01(rangeFillAlpha);

        /// <summary>
        /// Hiding here makes visuals authored as visible in a prefab start hidden.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            HideAll();
        }

        private void OnEnable()
        {
            ResolveReferences();

            // In play mode the next Update decides visibility, so only edit mode hides here.
            if (!Application.isPlaying)
            {
                HideAll();
            }
        }

        private void OnDisable()
        {
            // The flag is cleared so a later enable starts unhovered. Update then recomputes it.
            hovered = false;
            HideAll();
        }

        private void OnValidate()
        {
            ResolveReferences();

            if (!Application.isPlaying)
            {
                HideAll();
            }
        }

        private void Update()
        {
            // In photo mode the hover is dropped. When already unhovered, HideAll still runs every
            // frame so no range stays visible.
            if (CameraPhotoModeController.IsActive)
            {
                if (hovered)
                {
                    SetHovered(false);
                }
                else
                {
                    HideAll();
                }

                return;
            }

            // A claimed touch UI only drops an active hover. Unlike photo mode, nothing is hidden
            // when already unhovered.
            if (TouchUIBlocker.AnyClaimed)
            {
                if (hovered)
                {
                    SetHovered(false);
                }

                return;
            }

            // The pointer counts as blocked when it is over an EventSystem UI element or, failing
            // that, over the exploration HUD.
            var pointerBlockedByUi = EventSystem.current != null &&
                EventSystem.current.IsPointerOverGameObject();

            if (!pointerBlockedByUi)
            {
                pointerBlockedByUi = ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition);
            }

            // A blocked pointer yields no target, so the plant cannot become hovered this frame.
            var resolvedTarget = pointerBlockedByUi
                ? null
                : ResolveHoverTarget(Input.mousePosition);

            // Hovered only when the shared per-frame target is exactly this plant, which exists
            // and is not wild.
            var nextHovered = resolvedTarget == plant && plant != null && !plant.IsWild;

            // SetHovered runs only on a change. It also does the first refresh or the hide.
            if (hovered != nextHovered)
            {
                SetHovered(nextHovered);
            }

            if (!hovered)
            {
                return;
            }

            if (pointerBlockedByUi)
            {
                HideAll();
                return;
            }

            // Refreshing every hovered frame picks up maturity, range or plot changes while the
            // pointer stays put.
            RefreshVisibleRanges();
        }

        /// <summary>
        /// Update recomputes the flag each frame from ResolveHoverTarget, so this only holds until
        /// the next Update.
        /// </summary>
        private void OnMouseEnter()
        {
            if (CameraPhotoModeController.IsActive || TouchUIBlocker.AnyClaimed)
            {
                return;
            }

            SetHovered(true);
        }

        private void OnMouseExit()
        {
            SetHovered(false);
        }

        /// <summary>
        /// Two passes share one distance limit, so the nearest hit wins across both. The first pass
        /// uses 2D collider ray hits. The second uses sprite bounds confirmed by an opaque-pixel
        /// test. Only plants that pass CanPreview are considered.
        /// </summary>
        private static PlantInstance ResolveHoverTarget(Vector2 screenPoint)
        {
            // A second caller in the same frame gets the cached answer without raycasting.
            if (hoverResolveFrame == Time.frameCount)
            {
                return resolvedHoverTarget;
            }

            hoverResolveFrame = Time.frameCount;
            resolvedHoverTarget = null;

            // Prefers the follow camera and falls back to the main camera.
            var camera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;

            // The null result is cached for the rest of this frame.
            if (camera == null)
            {
                return null;
            }

            var ray = camera.ScreenPointToRay(screenPoint);
            // Only strictly nearer hits replace the current target, so on equal distance the first
            // one found stays.
            var nextDistanceLimit = float.MaxValue;

            // Plant 本体必须具备 2D Collider。其它成员只是渲染表现，不参与碰撞检测。
            var hits = Physics2D.GetRayIntersectionAll(ray, camera.farClipPlane);

            for (var i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;

                // The collider may sit on a child, because the PlantInstance is looked up in its
                // parents.
                var candidate = collider != null
                    ? collider.GetComponentInParent<PlantInstance>()
                    : null;

                if (!CanPreview(candidate))
                {
                    continue;
                }

                if (hits[i].distance >= nextDistanceLimit)
                {
                    continue;
                }

                resolvedHoverTarget = candidate;
                nextDistanceLimit = hits[i].distance;
            }

            // The second pass catches plants whose visible sprite is hit even where no collider
            // is.
            var allPlants = PlantInstance.All;

            for (var i = 0; i < allPlants.Count; i++)
            {
                var candidate = allPlants[i];

                if (!CanPreview(candidate))
                {
                    continue;
                }

                // Only the first SpriteRenderer in the children is tested, even an inactive one.
                // It is then skipped if disabled or inactive.
                var renderer = candidate.GetComponentInChildren<SpriteRenderer>(true);

                if (
                    renderer == null ||
                    !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy
                )
                {
                    continue;
                }

                // The bounds test rejects a plant cheaply before any texture read.
                if (!renderer.bounds.IntersectRay(ray, out var renderDistance))
                {
                    continue;
                }

                // The hit must be nearer than the best so far, including collider hits from the
                // first pass.
                if (renderDistance >= nextDistanceLimit)
                {
                    continue;
                }

                // PlantVisual 的头顶文字是空白像素比较多的大 Sprite。它不是碰撞体，
                // 因此不能仅通过 Bounds 相交来识别植物；必须确认鼠标落点命中了图案本身。
                if (!HitsOpaquePixel(ray, renderer))
                {
                    continue;
                }

                resolvedHoverTarget = candidate;
                nextDistanceLimit = renderDistance;
            }

            return resolvedHoverTarget;
        }

        private static bool CanPreview(PlantInstance candidate)
        {
            return
                candidate != null &&
                !candidate.IsWild &&
                candidate.IsAlive;
        }

        /// <summary>
        /// Returns true when pixel data cannot be checked: no sprite, no texture, or a texture that
        /// is not readable. In those cases a bounds hit alone counts. Returns false when the ray
        /// misses the sprite plane or lands outside the texture.
        /// </summary>
        private static bool HitsOpaquePixel(Ray ray, SpriteRenderer spriteRenderer)
        {
            if (spriteRenderer == null)
            {
                return true;
            }

            var sprite = spriteRenderer.sprite;

            if (sprite == null)
            {
                return true;
            }

            var texture = sprite.texture;

            if (texture == null || !texture.isReadable)
            {
                return true;
            }

            // The plane passes through the renderer's position and faces along its forward axis.
            var plane = new Plane(
                spriteRenderer.transform.forward,
                spriteRenderer.transform.position
            );

            // No hit when the ray is parallel to the plane or the plane is behind the ray origin.
            if (!plane.Raycast(ray, out var distance) || distance < 0f)
            {
                return false;
            }

            var worldPoint = ray.GetPoint(distance);
            var localPoint = spriteRenderer.transform.InverseTransformPoint(worldPoint);

            // Clamped to at least 1 so the local-to-pixel scale is never zero or negative.
            var pixelsPerUnit = Mathf.Max(1f, sprite.pixelsPerUnit);

            // Texture X is the rect's left edge plus the pivot plus the local offset in pixels.
            // For example, xMin 64, pivot.x 16, local x 0.25 and 32 pixels per unit give 64 + 16 +
            // 8 = 88.
            var textureX = Mathf.FloorToInt(
                sprite.rect.xMin +
                sprite.pivot.x +
                (localPoint.x * pixelsPerUnit)
            );

            var textureY = Mathf.FloorToInt(
                sprite.rect.yMin +
                sprite.pivot.y +
                (localPoint.y * pixelsPerUnit)
            );

            // Coordinates outside the whole texture count as a miss.
            if (
                textureX < 0 ||
                textureY < 0 ||
                textureX >= texture.width ||
                textureY >= texture.height
            )
            {
                return false;
            }

            var pixel = texture.GetPixel(textureX, textureY);

            // A pixel counts as solid only when its alpha is above 8/255, about 0.031.
            return pixel.a > 8f / 255f;
        }

        /// <summary>
        /// 设置此植物自身是否被鼠标选中。
        /// </summary>
        public void SetHovered(bool value)
        {
            // Resolving first lets outside callers use this before Awake has run.
            ResolveReferences();
            // The request is forced to false in photo mode, without a plant, or for a wild plant.
            hovered = value && !CameraPhotoModeController.IsActive && plant != null && !plant.IsWild;

            if (hovered)
            {
                RefreshVisibleRanges();
            }
            else
            {
                HideAll();
            }
        }

        /// <summary>
        /// 隐藏场景中全部植物范围预览，用于关闭重叠 UI 或类似遮挡场景。
        /// </summary>
        public static void HideAllActivePreviews()
        {
            // Includes inactive objects. Update may hover a plant again on the next frame if the
            // pointer is still over it.
            var previews = FindObjectsOfType<PlantEffectRangePreview>(true);

            for (var i = 0; i < previews.Length; i++)
            {
                previews[i]?.SetHovered(false);
            }
        }

        /// <summary>
        /// 将衍生 Prefab 组件绑定到 runtime 实例的引用。
        /// </summary>
        public void Configure(
            PlantInstance source,
            CharacterAttackVisual circleVisual,
            PlantHybridRuntime runtime = null)
        {
            // Overwrites even with null. A later ResolveReferences refills only the fields that
            // are still null.
            plant = source;
            attackVisual = circleVisual;
            abilityRuntime = runtime;
            HideAll();
        }

        /// <summary>
        /// 按当前植物与鼠标命中目标，刷新敌方／友方范围可见性。
        /// </summary>
        public void RefreshVisibleRanges()
        {
            // Nothing is shown unless the plant exists, is not wild, is mature and alive, and has
            // a definition.
            if (CameraPhotoModeController.IsActive || plant == null || plant.IsWild || !plant.IsMature || !plant.IsAlive || plant.Definition == null)
            {
                HideAll();

                return;
            }

            // The `as` cast gives null when the runtime's Range is another type. In that case both
            // the circle and the plot previews hide.
            var range = abilityRuntime != null
                ? abilityRuntime.Range as PlantAbilityRangeConfiguration
                : plant.Definition.Range;

            // The two ally-cell types are previewed as plot highlights rather than a circle.
            var friendlyCellPreview = range != null && UsesFriendlyCellPreview(range.Type);

            // The circle is shown only when enabled, when the range has a radius, when it is not
            // an ally-cell type, and when a visual exists.
            var showingAttackRange =
                showAttackRange &&
                range != null &&
                range.HasRadiusRange &&
                !friendlyCellPreview &&
                attackVisual != null;

            if (attackVisual != null)
            {
                if (showingAttackRange)
                {
                    // Annulus types draw inner and outer radii. Every other radius type draws a
                    // plain circle.
                    if (
                        range.Type == PlantAbilityRangeType.EnemiesInAnnulus ||
                        range.Type == PlantAbilityRangeType.NearestEnemiesInAnnulus
                    )
                    {
                        attackVisual.ConfigureAnnulus(range.InnerRadius, range.OuterRadius, true);
                    }
                    else
                    {
                        attackVisual.ConfigureRange(range.Radius, true);
                    }

                    // Style is reapplied on every refresh. FirstAllyInLineToward still gets a
                    // circle here, drawn in the friendly color.
                    attackVisual.ConfigureRangeStyle(
                        rangeMaterial,
                        ResolveRangeColor(range.Type),
                        RangeLineWidth
                    );

                    // For example, the default enemy color keeps its RGB but its alpha of 0.72
                    // becomes the fill alpha of 0.16.
                    var fillColor = ResolveRangeColor(range.Type);
                    fillColor.a = RangeFillAlpha;

                    attackVisual.ConfigureRangeFillStyle(
                        rangeFillMaterial,
                        fillColor
                    );
                }
                else
                {
                    // Hides the circle for ally-cell ranges, for ranges without a radius, or when
                    // the option is off.
                    attackVisual.SetRangeVisible(false);
                }
            }

            // Plot previews are lit only for ally-cell types and only when the friendly option is
            // on.
            if (!showFriendlyEffectRange || range == null || !friendlyCellPreview)
            {
                HideFriendlyCells();

                return;
            }

            PlantGridTargetResolver.CollectPlots(plant, range.GridShape, visiblePlots);

            nextPlotPreviews.Clear();

            for (var i = 0; i < visiblePlots.Count; i++)
            {
                var plot = visiblePlots[i];

                // Plots without a FarmPlotFriendlyRangePreview are skipped. The Contains check
                // drops duplicates.
                var preview = plot != null
                    ? plot.GetComponent<FarmPlotFriendlyRangePreview>()
                    : null;

                if (preview != null && !nextPlotPreviews.Contains(preview))
                {
                    nextPlotPreviews.Add(preview);
                }
            }

            // Only previews that left the range are switched off, so plots in both sets stay lit.
            for (var i = 0; i < activePlotPreviews.Count; i++)
            {
                var preview = activePlotPreviews[i];

                if (preview != null && !nextPlotPreviews.Contains(preview))
                {
                    preview.SetVisible(false);
                }
            }

            // Every preview in the new set is told to show, including ones already shown.
            for (var i = 0; i < nextPlotPreviews.Count; i++)
            {
                nextPlotPreviews[i]?.SetVisible(true);
            }

            activePlotPreviews.Clear();
            activePlotPreviews.AddRange(nextPlotPreviews);
            // Counts distinct previews, which can be fewer than the plots collected.
            VisibleFriendlyCellCount = activePlotPreviews.Count;
        }

        private void HideAll()
        {
            if (attackVisual != null)
            {
                attackVisual.SetRangeVisible(false);
            }

            HideFriendlyCells();
        }

        /// <summary>
        /// Resets the count and all three lists, so a later refresh starts with nothing marked as
        /// lit.
        /// </summary>
        private void HideFriendlyCells()
        {
            VisibleFriendlyCellCount = 0;

            visiblePlots.Clear();
            nextPlotPreviews.Clear();

            for (var i = 0; i < activePlotPreviews.Count; i++)
            {
                activePlotPreviews[i]?.SetVisible(false);
            }

            activePlotPreviews.Clear();
        }

        /// <summary>
        /// Fills only fields that are still null, so inspector or Configure assignments are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (plant == null)
            {
                plant = GetComponent<PlantInstance>();
            }

            if (attackVisual == null)
            {
                // Transform.Find with a plain name searches only direct children.
                var dedicatedPreview =
                    transform.Find("_EffectRangePreview");

                attackVisual = dedicatedPreview != null
                    ? dedicatedPreview.GetComponent<CharacterAttackVisual>()
                    : GetComponentInChildren<CharacterAttackVisual>(true);
            }

            if (abilityRuntime == null)
            {
                abilityRuntime = GetComponent<PlantHybridRuntime>();
            }
        }

        /// <summary>
        /// Three ally-targeting types get the friendly color. All other types get the enemy color.
        /// </summary>
        private Color ResolveRangeColor(PlantAbilityRangeType type)
        {
            return type == PlantAbilityRangeType.AdjacentAllies ||
                   type == PlantAbilityRangeType.NearbyAlliesIncludingSelf ||
                   type == PlantAbilityRangeType.FirstAllyInLineToward
                ? friendlyRangeColor
                : enemyRangeColor;
        }

        /// <summary>
        /// A narrower set than ResolveRangeColor's, because FirstAllyInLineToward is excluded.
        /// </summary>
        private static bool UsesFriendlyCellPreview(PlantAbilityRangeType type)
        {
            return type == PlantAbilityRangeType.AdjacentAllies ||
                   type == PlantAbilityRangeType.NearbyAlliesIncludingSelf;
        }
    }
}
