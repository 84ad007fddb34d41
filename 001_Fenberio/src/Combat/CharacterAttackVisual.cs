/*
 * Draws a character's attack range as circle lines and an optional filled mesh, on either the XZ
 * or the XY plane given by the movement plane. Callers set the shape through ConfigureRange or
 * ConfigureAnnulus, and style it with the style methods. Each of these writes fields and then
 * funnels into RefreshGeometry, which rewrites the line points and rebuilds the fill mesh when its
 * inputs have changed. PlayAttackPulse is separate and only runs in play mode. It grows a ring
 * from a fraction of the radius out to the full radius while fading it, then FinishPulse puts back
 * the captured colours. The fill mesh is built only in play mode; in the editor only the lines and
 * a gizmo are shown.
 */
using DG.Tweening;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    // 角色攻击范围可视化。编辑器状态和运行检定都调用 ConfigureRange；
    // 主动播放空挥动作时再由 AttackPulse helper 播一次扩散圆环。
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Attack Visual")]
    public sealed class CharacterAttackVisual : MonoBehaviour
    {
        // ==========================================
        // 场景引用 / 范围状态
        // ==========================================
        [SerializeField] private LineRenderer rangeLine;
        /// <summary>
        /// Second LineRenderer used for the pulse ring. ResolveLines may make it the same object as
        /// rangeLine, and several methods branch on that case.
        /// </summary>
        [SerializeField] private LineRenderer pulseLine;
        /// <summary>
        /// Inner circle of an annulus. If none is assigned, EnsureAnnulusInnerLine creates one at
        /// runtime.
        /// </summary>
        [SerializeField] private LineRenderer annulusInnerLine;
        [SerializeField] private MeshFilter rangeFillFilter;
        [SerializeField] private MeshRenderer rangeFillRenderer;
        /// <summary>
        /// Master switch for the fill. When it is false, every path that touches the fill renderer
        /// leaves it disabled.
        /// </summary>
        [SerializeField] private bool enableRangeFill;
        /// <summary>
        /// Kept within 0..rangeRadius by OnValidate and ConfigureAnnulus. It only takes effect
        /// while showAnnulus is true.
        /// </summary>
        [SerializeField, Min(0f)] private float annulusInnerRadius;
        /// <summary>
        /// Planar offset added to every circle point and fill vertex. x is always world x; y maps
        /// to z on the XZ plane and to y on the XY plane.
        /// </summary>
        [SerializeField] private Vector2 centerOffset;
        /// <summary>
        /// Read by RefreshGeometry and SetRangeVisible to enable the persistent range line and the
        /// fill.
        /// </summary>
        [SerializeField] private bool showRange;
        /// <summary>
        /// Set only when an annulus inner radius above 0.001 is configured. It gates the inner line
        /// and the hole in the fill.
        /// </summary>
        [SerializeField] private bool showAnnulus;

        // ==========================================
        // 范围 / 脉冲 / 填充配置
        // ==========================================
        [SerializeField, Min(0.05f)] private float rangeRadius = 1f;
        [SerializeField, Tooltip("攻击发生时是否播放由中心扩散到攻击半径的圆环。关闭不影响编辑器 Gizmo 或主动开启的范围预览。")] private bool enableAttackPulse = true;
        [SerializeField] private UnityEngine.Color rangeFillColor = new UnityEngine.Color(1f, 1f, 1f, 0.16f);
        [SerializeField, Min(0f)] private float rangeFillPlaneOffset = 0.015f;
        /// <summary>
        /// Shared by WriteCircle and the fill mesh, so the lines and the fill use the same
        /// resolution.
        /// </summary>
        [SerializeField, Range(12, 128)] private int segments = 64;
        /// <summary>
        /// Fraction of the end radius the pulse starts at. For example, 0.15 × 2 gives a 0.3 start
        /// radius.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float pulseStartRatio = 0.15f;
        /// <summary>
        /// Length in seconds of both the radius tween and the alpha tween, which run together.
        /// </summary>
        [SerializeField, Min(0.05f)] private float pulseDuration = 0.28f;
        /// <summary>
        /// Overshoot amount passed to Ease.OutBack. Higher values push the ring further past the
        /// end radius before it settles.
        /// </summary>
        [SerializeField, Min(0f)] private float pulseOvershoot = 1.1f;

        // ==========================================
        // 缓存字段
        // ==========================================
        private Sequence pulseSequence;
        /// <summary>
        /// Inputs the current fill mesh was built from; -1 means nothing has been built yet.
        /// RefreshRangeFillGeometry compares against these to skip rebuilding an unchanged mesh.
        /// </summary>
        private float builtFillOuterRadius = -1f;
        private float builtFillInnerRadius = -1f;
        private Vector2 builtFillCenterOffset;
        private float builtFillPlaneOffset = -1f;
        private int builtFillSegments = -1;
        private ExplorationMovementPlane builtFillPlane = ExplorationMovementPlane.WorldXZ;
        /// <summary>
        /// The pulse line's colours at full alpha. SetPulseAlpha scales from these each frame, so
        /// the fade never compounds.
        /// </summary>
        private Color pulseStartColor;
        private Color pulseEndColor;
        /// <summary>
        /// Stops CapturePulseColors from reading colours again while a fade has them partly
        /// transparent. OnValidate clears it so edited inspector colours are picked up.
        /// </summary>
        private bool colorsCaptured;
        /// <summary>
        /// Runtime-created mesh owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Mesh rangeFillMesh;
        /// <summary>
        /// Created lazily and reused, so setting the fill colour does not allocate a block each
        /// call.
        /// </summary>
        private MaterialPropertyBlock rangeFillProperties;

        /// <summary>应用配置后的外圈攻击半径。</summary>
        public float RangeRadius => rangeRadius;

        // ==========================================
        // 只读属性
        // ==========================================
        /// <summary>持续显示的攻击范围线。</summary>
        public LineRenderer RangeLine => rangeLine;

        /// <summary>半透明攻击范围面片的 MeshFilter。</summary>
        public MeshFilter RangeFillFilter => rangeFillFilter;

        /// <summary>攻击范围面片渲染器。</summary>
        public MeshRenderer RangeFillRenderer => rangeFillRenderer;

        /// <summary>测试用运行时范围面片 mesh。</summary>
        public Mesh RangeFillMesh => rangeFillFilter != null ? rangeFillFilter.sharedMesh : null;

        /// <summary>范围面片是否由脚本显示；关闭后任何运行时路径都不会启用 Renderer。</summary>
        public bool EnableRangeFill => enableRangeFill;

        /// <summary>范围面片颜色，供加载和后续配置共享。</summary>
        public UnityEngine.Color RangeFillColor => rangeFillColor;

        /// <summary>扇形命中 annulus 的内半径；普通范围为 0。</summary>
        public float AnnulusInnerRadius => annulusInnerRadius;

        /// <summary>攻击中心相对角色根展示轴的平面偏移；注册展示架把它评估到 XZ/XY。</summary>
        public Vector2 CenterOffset => centerOffset;

        /// <summary>展示注册板写入的平面；未注册时只用于本组件 Scene 预览。</summary>
        public ExplorationMovementPlane MovementPlane => MovementPlaneUtility.Resolve(this);

        /// <summary>按 MovementPlane 评估后的世界中心。</summary>
        public Vector3 WorldCenter => MovementPlaneUtility.LocalPlanarOffsetToWorld(
            transform,
            centerOffset,
            MovementPlane);

        /// <summary>持续范围线是否可见。</summary>
        public bool IsRangeVisible => showRange;

        /// <summary>
        /// Mirrors enableAttackPulse. When it is false, PlayAttackPulse returns without drawing.
        /// </summary>
        public bool AttackPulseEnabled => enableAttackPulse;

        // ==========================================
        // Unity 生命周期回调
        // ==========================================
        private void Awake()
        {
            // Resolve references before capturing colours and drawing. Drawing with unresolved
            // lines would silently skip them. Passing false leaves the fill mesh unbuilt until a
            // refresh that includes the fill.
            ResolveLines();
            ResolveFill();
            CapturePulseColors();
            RefreshGeometry(false);
        }

        private void OnEnable()
        {
            // With ExecuteAlways this also runs in the editor, so re-enabling the component
            // redraws the lines from the serialized state.
            ResolveLines();
            ResolveFill();
            CapturePulseColors();
            RefreshGeometry(false);
        }

        private void OnDisable()
        {
            // Stops any running pulse. A plain Kill does not run OnComplete, so the colours and
            // visibility are restored by hand below.
            pulseSequence?.Kill();
            pulseSequence = null;
            RestorePulseColors();
            // A pulse line shared with rangeLine is left alone, because it is also the persistent
            // range line.
            if (pulseLine != null && pulseLine != rangeLine)
            {
                pulseLine.enabled = false;
            }

            if (annulusInnerLine != null)
            {
                annulusInnerLine.enabled = false;
            }

            if (rangeFillRenderer != null)
            {
                rangeFillRenderer.enabled = false;
            }
        }

        private void OnDestroy()
        {
            // The mesh exists only after a play-mode fill build, so there may be nothing to free.
            if (rangeFillMesh == null)
            {
                return;
            }

            // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(rangeFillMesh);
            }
            else
            {
                DestroyImmediate(rangeFillMesh);
            }

            rangeFillMesh = null;
        }

        private void OnValidate()
        {
            // Applies the same minimums and ranges as the attributes and the Configure methods, so
            // values typed into the inspector follow the same rules.
            rangeRadius = Mathf.Max(0.05f, rangeRadius);
            annulusInnerRadius = Mathf.Clamp(annulusInnerRadius, 0f, rangeRadius);
            segments = Mathf.Clamp(segments, 12, 128);
            pulseDuration = Mathf.Max(0.05f, pulseDuration);
            rangeFillPlaneOffset = Mathf.Max(0f, rangeFillPlaneOffset);
            ResolveLines();
            ResolveFill();
            // Clearing the flag forces the pulse colours to be read again from the line's current
            // colours.
            colorsCaptured = false;
            CapturePulseColors();
            // Redraws the lines only. The fill is skipped here and is built at runtime through the
            // Configure paths.
            RefreshGeometry(false);
        }

        // ==========================================
        // 配置：范围、可见性、样式、中心偏移
        // ==========================================
        /// <summary>
        /// 编辑器预览和运行检定共用的持续范围配置入口。
        /// </summary>
        public void ConfigureRange(float radius, bool visible)
        {
            // Radii below 0.05 become 0.05. Any annulus state is cleared, so this always gives a
            // plain circle and a solid fill.
            rangeRadius = Mathf.Max(0.05f, radius);
            annulusInnerRadius = 0f;
            showAnnulus = false;
            showRange = visible;
            RefreshGeometry();
        }

        /// <summary>
        /// Switches to a ring from innerRadius to outerRadius. Outer is at least 0.05, and inner is
        /// clamped into 0..outer. For example, inner 5 with outer 3 becomes inner 3.
        /// </summary>
        public void ConfigureAnnulus(float innerRadius, float outerRadius, bool visible)
        {
            rangeRadius = Mathf.Max(0.05f, outerRadius);
            annulusInnerRadius = Mathf.Clamp(innerRadius, 0f, rangeRadius);
            // An inner radius of 0.001 or less counts as no hole, so ConfigureAnnulus(0, r, v)
            // behaves like ConfigureRange.
            showAnnulus = annulusInnerRadius > 0.001f;
            showRange = visible;
            ResolveLines();
            // Needs rangeLine resolved first, because the new inner line copies its transform and
            // style.
            EnsureAnnulusInnerLine();
            RefreshGeometry();
        }

        /// <summary>
        /// Only toggles visibility and never rebuilds geometry, so it is cheap to call every frame.
        /// </summary>
        public void SetRangeVisible(bool visible)
        {
            showRange = visible;
            if (rangeLine != null)
            {
                rangeLine.enabled = showRange;
            }

            if (annulusInnerLine != null)
            {
                annulusInnerLine.enabled = showRange && showAnnulus;
            }

            if (rangeFillRenderer != null)
            {
                // The fill also needs a material. A renderer with no material stays hidden even
                // when fill and range are both on.
                rangeFillRenderer.enabled = enableRangeFill && showRange && rangeFillRenderer.sharedMaterial != null;
            }
        }

        /// <summary>
        /// 允许上层样式包替换范围线材质和颜色。
        /// </summary>
        public void ConfigureRangeStyle(UnityEngine.Material material, UnityEngine.Color color, float width)
        {
            // Lines are resolved here because a style may be applied before Awake has run.
            ResolveLines();
            if (rangeLine == null)
            {
                return;
            }

            if (material != null)
            {
                rangeLine.sharedMaterial = material;
            }

            rangeLine.startColor = color;
            rangeLine.endColor = color;
            // When the pulse shares the range line, the new colour also becomes the pulse's
            // full-alpha colour. Otherwise a later restore would bring back the old colours.
            if (pulseLine == rangeLine)
            {
                pulseStartColor = color;
                pulseEndColor = color;
                colorsCaptured = true;
            }
            // Width is floored at 0.001, so a zero or negative width never hides the line.
            rangeLine.widthMultiplier = Mathf.Max(0.001f, width);
            // The inner ring takes the same style so both circles of an annulus match.
            if (annulusInnerLine != null)
            {
                if (material != null)
                {
                    annulusInnerLine.sharedMaterial = material;
                }

                annulusInnerLine.startColor = color;
                annulusInnerLine.endColor = color;
                annulusInnerLine.widthMultiplier = Mathf.Max(0.001f, width);
            }
        }

        /// <summary>
        /// 为攻击范围面片设置半透明材质和颜色。
        /// </summary>
        public void ConfigureRangeFillStyle(UnityEngine.Material material, UnityEngine.Color color)
        {
            ResolveFill();
            // The colour is stored even when there is no renderer, so a renderer resolved later
            // can use it.
            rangeFillColor = color;

            if (rangeFillRenderer == null)
            {
                return;
            }

            if (material != null)
            {
                rangeFillRenderer.sharedMaterial = material;
            }

            // Setting the colour through a property block gives this renderer its own tint without
            // touching the shared material. Reading the block first keeps any other values already
            // set on it.
            rangeFillProperties ??= new MaterialPropertyBlock();
            rangeFillRenderer.GetPropertyBlock(rangeFillProperties);
            rangeFillProperties.SetColor("_Color", rangeFillColor);
            rangeFillRenderer.SetPropertyBlock(rangeFillProperties);
            rangeFillRenderer.enabled = enableRangeFill && showRange && rangeFillRenderer.sharedMaterial != null;
        }

        /// <summary>
        /// 偏移范围中心。运行时如中心发生偏移，该方法会刷新可见范围。
        /// </summary>
        public void SetCenterOffset(Vector2 offset)
        {
            // The new offset moves all circles and the fill. The fill cache compares this offset,
            // so it triggers a mesh rebuild.
            centerOffset = offset;
            RefreshGeometry();
        }

        // ==========================================
        // 运行时：攻击脉冲动画（DOTween 驱动）
        // ==========================================
        /// <summary>
        /// 播放一次攻击范围扩散动画。该方法只处理表现，不参与伤害判定。
        /// </summary>
        public void PlayAttackPulse()
        {
            // Uses the current persistent radius.
            PlayAttackPulse(rangeRadius);
        }

        /// <summary>
        /// Uttou 的 AnnulusArc 主动攻击使用该重载临时扩到 outer，不回写持续范围状态。
        /// </summary>
        public void PlayAttackPulse(float radius)
        {
            // Pulses are play-mode only, because they need DOTween to update. They are also
            // skipped when the line is missing or pulses are turned off.
            if (!Application.isPlaying || pulseLine == null || !enableAttackPulse)
            {
                return;
            }

            // 只有主动播放空挥动作时才运行扩散动画。
            CapturePulseColors();
            // Kill the previous pulse, then restore its colours, so a pulse that was mid-fade does
            // not leave the new one starting partly transparent.
            pulseSequence?.Kill();
            RestorePulseColors();

            float endRadius = Mathf.Max(0.05f, radius);
            // Start is the end radius times pulseStartRatio, with a floor of 0.01. For example,
            // end 0.05 × 0.15 = 0.0075, which becomes 0.01.
            float startRadius = Mathf.Max(0.01f, endRadius * pulseStartRatio);
            WriteCircle(pulseLine, startRadius);
            pulseLine.enabled = true;

            // Rewrites every line point on each tween update. The point count follows segments, so
            // higher segment counts cost more per frame.
            Tween radiusTween = DOVirtual.Float(startRadius, endRadius, pulseDuration, value => WriteCircle(pulseLine, value))
                .SetEase(Ease.OutBack, pulseOvershoot);
            Tween alphaTween = DOVirtual.Float(1f, 0f, pulseDuration, SetPulseAlpha);
            // Join runs the alpha fade alongside the radius growth. SetLink lets DOTween kill the
            // sequence when this GameObject is destroyed.
            pulseSequence = DOTween.Sequence()
                .Append(radiusTween)
                .Join(alphaTween)
                .SetLink(gameObject)
                .OnComplete(FinishPulse);
        }

        private void FinishPulse()
        {
            RestorePulseColors();
            // A shared line ends the pulse at the pulse radius. It is redrawn at the persistent
            // radius and returned to the visibility showRange asks for.
            if (pulseLine == rangeLine)
            {
                WriteCircle(rangeLine, rangeRadius);
                rangeLine.enabled = showRange;
            }
            else if (pulseLine != null)
            {
                pulseLine.enabled = false;
            }

            pulseSequence = null;
        }

        private void RefreshGeometry(bool refreshFill = true)
        {
            if (rangeLine != null)
            {
                // The same line can also serve as the pulse line. A refresh during a pulse redraws
                // it at rangeRadius until the next tween update.
                WriteCircle(rangeLine, rangeRadius);
                rangeLine.enabled = showRange;
            }

            if (annulusInnerLine != null)
            {
                // The inner line is always redrawn, even when hidden. With no annulus the radius
                // is 0 and the line stays disabled.
                WriteCircle(annulusInnerLine, annulusInnerRadius);
                annulusInnerLine.enabled = showRange && showAnnulus;
            }

            if (refreshFill)
            {
                RefreshRangeFillGeometry();
            }

            // In the editor a separate pulse line gets full-radius points but stays hidden. Pulses
            // only run in play mode.
            if (pulseLine != null && pulseLine != rangeLine && !Application.isPlaying)
            {
                WriteCircle(pulseLine, rangeRadius);
                pulseLine.enabled = false;
            }
        }

        private void ResolveLines()
        {
            // The search includes inactive objects and this object itself. The first LineRenderer
            // found becomes the range line and the second the pulse line. Assigned references are
            // never replaced.
            LineRenderer[] lines = GetComponentsInChildren<LineRenderer>(true);
            if (rangeLine == null && lines.Length > 0)
            {
                rangeLine = lines[0];
            }

            if (pulseLine == null && lines.Length > 1)
            {
                pulseLine = lines[1];
            }

            // With a single LineRenderer, the pulse is drawn on the range line itself.
            if (pulseLine == null)
            {
                pulseLine = rangeLine;
            }
        }

        private void ResolveFill()
        {
            // Fills in whichever half of the filter/renderer pair is missing, from the same
            // GameObject as the half that is assigned.
            if (rangeFillFilter == null && rangeFillRenderer != null)
            {
                rangeFillFilter = rangeFillRenderer.GetComponent<MeshFilter>();
            }

            if (rangeFillRenderer == null && rangeFillFilter != null)
            {
                rangeFillRenderer = rangeFillFilter.GetComponent<MeshRenderer>();
            }
        }

        private void RefreshRangeFillGeometry()
        {
            ResolveFill();
            if (rangeFillFilter == null || rangeFillRenderer == null)
            {
                return;
            }

            if (!enableRangeFill)
            {
                rangeFillRenderer.enabled = false;
                return;
            }

            // In the editor the fill is always hidden and no mesh is created. That keeps runtime
            // meshes out of edit mode.
            if (!Application.isPlaying)
            {
                rangeFillRenderer.enabled = false;
                return;
            }

            ExplorationMovementPlane expectedPlane = MovementPlane;
            // With no annulus the fill is built with no hole, even if annulusInnerRadius still
            // holds a value.
            float expectedInnerRadius = showAnnulus ? annulusInnerRadius : 0f;
            // Rebuilds only when some input differs from the last build. Otherwise it just
            // refreshes visibility.
            if (rangeFillMesh != null &&
                Mathf.Approximately(builtFillOuterRadius, rangeRadius) &&
                Mathf.Approximately(builtFillInnerRadius, expectedInnerRadius) &&
                builtFillCenterOffset == centerOffset &&
                Mathf.Approximately(builtFillPlaneOffset, rangeFillPlaneOffset) &&
                builtFillSegments == segments &&
                builtFillPlane == expectedPlane)
            {
                rangeFillRenderer.enabled = enableRangeFill && showRange && rangeFillRenderer.sharedMaterial != null;
                return;
            }

            if (rangeFillMesh == null)
            {
                // DontSave keeps this generated mesh out of saved scenes.
                rangeFillMesh = new Mesh
                {
                    name = "Runtime Range Fill",
                    hideFlags = HideFlags.DontSave
                };
                rangeFillFilter.sharedMesh = rangeFillMesh;
            }

            BuildRangeFillMesh(
                rangeFillMesh,
                rangeRadius,
                expectedInnerRadius,
                centerOffset,
                rangeFillPlaneOffset,
                segments,
                expectedPlane);
            // Stores the built inputs so the next refresh can skip an unchanged mesh.
            builtFillOuterRadius = rangeRadius;
            builtFillInnerRadius = expectedInnerRadius;
            builtFillCenterOffset = centerOffset;
            builtFillPlaneOffset = rangeFillPlaneOffset;
            builtFillSegments = segments;
            builtFillPlane = expectedPlane;
            rangeFillRenderer.enabled = enableRangeFill && showRange && rangeFillRenderer.sharedMaterial != null;
        }

        /// <summary>
        /// 构建范围面片 mesh。内半径为 0 时实心，否则构建环形面片。
        /// </summary>
        public static void BuildRangeFillMesh(
            Mesh mesh,
            float outerRadius,
            float innerRadius,
            Vector2 center,
            float planeOffset,
            int segmentCount,
            ExplorationMovementPlane plane)
        {
            if (mesh == null)
            {
                return;
            }

            int count = Mathf.Clamp(segmentCount, 12, 128);
            float outer = Mathf.Max(0.05f, outerRadius);
            float inner = Mathf.Clamp(innerRadius, 0f, outer);
            float offset = Mathf.Max(0f, planeOffset);

            // Clear first, so assigning a smaller index array never references vertices from a
            // larger previous build.
            mesh.Clear();

            if (inner <= 0.001f)
            {
                BuildDisk(mesh, outer, center, offset, count, plane);
            }
            else
            {
                BuildAnnulus(mesh, inner, outer, center, offset, count, plane);
            }

            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Triangle fan around a centre vertex. The rim has count + 1 vertices, because the one at
        /// angle 2π repeats the first point. For count 64 that is 66 vertices and 64 triangles, or
        /// 192 indices. UVs map the rim onto the unit circle centred at (0.5, 0.5).
        /// </summary>
        private static void BuildDisk(Mesh mesh, float radius, Vector2 center, float planeOffset, int count, ExplorationMovementPlane plane)
        {
            var vertices = new Vector3[count + 2];
            var uv = new Vector2[vertices.Length];
            int[] triangles = new int[count * 3];

            vertices[0] = ToFillPoint(center, planeOffset, plane);
            uv[0] = new Vector2(0.5f, 0.5f);

            for (int i = 0; i <= count; i++)
            {
                float angle = i / (float)count * Mathf.PI * 2f;
                var unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vertices[i + 1] = ToFillPoint(center + unit * radius, planeOffset, plane);
                uv[i + 1] = new Vector2(0.5f, 0.5f) + unit * 0.5f;

                if (i < count)
                {
                    int tri = i * 3;
                    // Each triangle joins the centre to two neighbouring rim vertices, i + 1 and i
                    // + 2. The repeated rim vertex closes the last gap.
                    triangles[tri] = 0;
                    triangles[tri + 1] = i + 1;
                    triangles[tri + 2] = i + 2;
                }
            }

            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
        }

        /// <summary>
        /// Quad strip with an outer and an inner vertex at each of count + 1 angles. For count 64
        /// that is 130 vertices and 128 triangles, or 384 indices. Even indices are outer vertices
        /// and odd indices are inner ones.
        /// </summary>
        private static void BuildAnnulus(
            Mesh mesh,
            float innerRadius,
            float outerRadius,
            Vector2 center,
            float planeOffset,
            int count,
            ExplorationMovementPlane plane)
        {
            var vertices = new Vector3[(count + 1) * 2];
            var uv = new Vector2[vertices.Length];
            int[] triangles = new int[count * 6];

            // Inner UVs are scaled by the radius ratio, so the texture lines up with the disk
            // layout. For example, inner 1 with outer 4 gives a UV radius of 0.125.
            float innerUv = innerRadius / outerRadius * 0.5f;

            for (int i = 0; i <= count; i++)
            {
                float angle = i / (float)count * Mathf.PI * 2f;
                var unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                int vertexIndex = i * 2;
                vertices[vertexIndex] = ToFillPoint(center + unit * outerRadius, planeOffset, plane);
                vertices[vertexIndex + 1] = ToFillPoint(center + unit * innerRadius, planeOffset, plane);
                uv[vertexIndex] = new Vector2(0.5f, 0.5f) + unit * 0.5f;
                uv[vertexIndex + 1] = new Vector2(0.5f, 0.5f) + unit * innerUv;

                if (i < count)
                {
                    // Index of the next angle's outer vertex. Each quad splits into two triangles
                    // across outer i, outer i+1, inner i+1 and inner i.
                    int triangle = vertexIndex + 2;
                    int triangleIndex = i * 6;
                    triangles[triangleIndex] = vertexIndex;
                    triangles[triangleIndex + 1] = triangle;
                    triangles[triangleIndex + 2] = triangle + 1;
                    triangles[triangleIndex + 3] = vertexIndex;
                    triangles[triangleIndex + 4] = triangle + 1;
                    triangles[triangleIndex + 5] = vertexIndex + 1;
                }
            }

            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
        }

        private static Vector3 ToFillPoint(Vector2 planar, float planeOffset, ExplorationMovementPlane plane)
        {
            // On XZ the offset raises the fill along y. On any other plane it moves the fill
            // toward negative z.
            return plane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(planar.x, planeOffset, planar.y)
                : new Vector3(planar.x, planar.y, -planeOffset);
        }

        /// <summary>
        /// Kasane 弓术若要可见内环遮罩，由该组件以同一页材质补一条内径线。普通扇形保持单线。
        /// </summary>
        private void EnsureAnnulusInnerLine()
        {
            // Creates nothing in the editor or when there is no range line to copy. An existing
            // inner line is reused.
            if (annulusInnerLine != null || rangeLine == null || !Application.isPlaying)
            {
                return;
            }

            var child = new GameObject("Annulus Inner Range");
            child.layer = rangeLine.gameObject.layer;
            Transform sourceTransform = rangeLine.transform;
            Transform childTransform = child.transform;
            // Becomes a sibling of the range line with the same local transform, so both circles
            // share one space.
            childTransform.SetParent(sourceTransform.parent, false);
            childTransform.localPosition = sourceTransform.localPosition;
            childTransform.localRotation = sourceTransform.localRotation;
            childTransform.localScale = sourceTransform.localScale;
            annulusInnerLine = child.AddComponent<LineRenderer>();
            annulusInnerLine.sharedMaterial = rangeLine.sharedMaterial;
            annulusInnerLine.useWorldSpace = rangeLine.useWorldSpace;
            annulusInnerLine.loop = rangeLine.loop;
            annulusInnerLine.alignment = rangeLine.alignment;
            annulusInnerLine.textureMode = rangeLine.textureMode;
            annulusInnerLine.numCapVertices = rangeLine.numCapVertices;
            annulusInnerLine.numCornerVertices = rangeLine.numCornerVertices;
            annulusInnerLine.startColor = rangeLine.startColor;
            annulusInnerLine.endColor = rangeLine.endColor;
            annulusInnerLine.widthMultiplier = rangeLine.widthMultiplier;
            annulusInnerLine.widthCurve = rangeLine.widthCurve;
            annulusInnerLine.sortingLayerID = rangeLine.sortingLayerID;
            annulusInnerLine.sortingOrder = rangeLine.sortingOrder;
            annulusInnerLine.shadowCastingMode = rangeLine.shadowCastingMode;
            annulusInnerLine.receiveShadows = rangeLine.receiveShadows;
            // Starts hidden. ConfigureAnnulus calls RefreshGeometry next, which sets the real
            // visibility.
            annulusInnerLine.enabled = false;
        }

        // ==========================================
        // 构建 LineRenderer 顶点
        // ==========================================
        private void WriteCircle(LineRenderer line, float radius)
        {
            if (line == null)
            {
                return;
            }

            // A looped line closes itself, so it gets exactly segments points. An open line gets
            // one more point at 2π to close the circle by hand. For 64 segments that is 64 points
            // or 65.
            int count = line.loop ? segments : segments + 1;
            line.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                Vector2 planar = centerOffset + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                // On XZ the planar y becomes world z. On any other plane the circle lies in local
                // XY.
                Vector3 local = MovementPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector3(planar.x, 0f, planar.y)
                    : new Vector3(planar.x, planar.y, 0f);
                // Points are local to this transform. A world-space line gets them transformed
                // through this object.
                line.SetPosition(i, line.useWorldSpace ? transform.TransformPoint(local) : local);
            }
        }

        // ==========================================
        // 编辑器 Gizmo
        // ==========================================
        private void OnDrawGizmosSelected()
        {
            // When selected, draws a line from the character's root to the offset attack centre
            // and marks that centre with a small circle.
            Vector3 world = WorldCenter;
            Gizmos.color = new UnityEngine.Color(1f, 0.75f, 0.15f, 0.9f);
            Gizmos.DrawLine(transform.position, world);
            MovementPlaneUtility.DrawWireCircle(world, 0.06f, MovementPlane, 24);
        }

        private void CapturePulseColors()
        {
            // Captures once. Reading again mid-fade would store reduced alpha as the full colour.
            if (colorsCaptured || pulseLine == null)
            {
                return;
            }

            pulseStartColor = pulseLine.startColor;
            pulseEndColor = pulseLine.endColor;
            colorsCaptured = true;
        }

        private void SetPulseAlpha(float multiplier)
        {
            if (pulseLine == null)
            {
                return;
            }

            // Scales only alpha, and from the captured colours rather than the line's current
            // ones, so each update gives the exact fraction for that point in the tween.
            UnityEngine.Color start = pulseStartColor;
            UnityEngine.Color end = pulseEndColor;
            start.a *= multiplier;
            end.a *= multiplier;
            pulseLine.startColor = start;
            pulseLine.endColor = end;
        }

        private void RestorePulseColors()
        {
            // Before any capture there are no stored colours to restore.
            if (!colorsCaptured || pulseLine == null)
            {
                return;
            }

            pulseLine.startColor = pulseStartColor;
            pulseLine.endColor = pulseEndColor;
        }
    }
}
