/*
 * Shows one plant's head, body and root parts in a hybrid-detail panel, along with their
 * inheritance chances and the plant's vitality and growth stats. Most public calls first run
 * EnsureTermViews. It finds or instantiates three term rows named HeadTerm, BodyTerm and RootTerm
 * under termRoot from termPrefab, wraps each in a PlantPartTermCollection and hides the older
 * description and probability labels. When no term prefab can be obtained, the same calls write
 * into those older labels instead. EnsureTermRowPartIconLayout attaches the effect, trigger and
 * range icons to the term rows and registers them with the PlantDetailPartIconGroup. The root
 * collection's hover event is forwarded through RangeDescriptionHoverChanged and unsubscribed in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 杂交详情 Prefab 上的本体描述、三部位族图标和附加信息编排。
    /// 不负责丢出结果柱、刷新预览或创建稀有度车道。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Column Details")]
    public sealed class PlantHybridColumnDetailsView : MonoBehaviour
    {
        /// <summary>
        /// Older per-part description labels, written only when term rows cannot be built. Once
        /// rows exist, HideLegacyPartFields deactivates them.
        /// </summary>
        [SerializeField]
        private TMP_Text headDescription;

        [SerializeField]
        private TMP_Text bodyDescription;

        [SerializeField]
        private TMP_Text rootDescription;

        /// <summary>
        /// The family icons are only assigned by ConfigureReferences and exposed through
        /// properties. No method here changes their sprites or visibility.
        /// </summary>
        [SerializeField]
        private Image headFamilyIcon;

        [SerializeField]
        private Image bodyFamilyIcon;

        [SerializeField]
        private Image rootFamilyIcon;

        [SerializeField]
        private TMP_Text statsLabel;

        /// <summary>
        /// Fallback chance labels, used by the probability setters and tutorial lookups when no
        /// visible term-row probability label exists.
        /// </summary>
        [SerializeField]
        private TMP_Text headProbability;

        [SerializeField]
        private TMP_Text bodyProbability;

        [SerializeField]
        private TMP_Text rootProbability;

        /// <summary>
        /// When this is null, Show writes the two stats as plain text into statsLabel instead.
        /// </summary>
        [Header("Plant Stats")]
        [SerializeField]
        private PlantStatDisplayView statDisplay;

        /// <summary>
        /// If left empty, EnsureTermViews loads it through PlantPartTermView.LoadHybridization. A
        /// null result keeps the whole view on the older label path.
        /// </summary>
        [Header("Reusable Part Terms")]
        [SerializeField]
        private PlantPartTermView termPrefab;

        /// <summary>
        /// Parent for the term rows. If unset when the rows are first built, it defaults to this
        /// object's own RectTransform.
        /// </summary>
        [SerializeField]
        private RectTransform termRoot;

        /// <summary>
        /// If unassigned, this is searched for among children, including inactive ones, or created
        /// as a "PartIcons" child by EnsureTermRowPartIconLayout.
        /// </summary>
        [Header("Detail Part Icons")]
        [SerializeField]
        private PlantDetailPartIconGroup partIconGroup;

        /// <summary>
        /// The three single-row views. They stay null until EnsureTermViews finds or creates them,
        /// and are never cleared afterwards.
        /// </summary>
        private PlantPartTermView headTerm;
        private PlantPartTermView bodyTerm;
        private PlantPartTermView rootTerm;
        /// <summary>
        /// Collections built once per row by EnsureTermCollections. Most calls null-check them and
        /// fall back to the matching single row view when a collection is missing.
        /// </summary>
        private PlantPartTermCollection headTerms;
        private PlantPartTermCollection bodyTerms;
        private PlantPartTermCollection rootTerms;

        /// <summary>
        /// 返回本详情本体的布局矩形。
        /// </summary>
        public RectTransform RectTransform => transform as RectTransform;

        /// <summary>
        /// 开发引导: Prefab 协议要求的本体描述文本引用，供滑块与稀有度刷新使用。
        /// </summary>
        public TMP_Text HeadDescription => headDescription;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Body/连接描述文本引用。
        /// </summary>
        public TMP_Text BodyDescription => bodyDescription;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Root/范围描述文本引用。
        /// </summary>
        public TMP_Text RootDescription => rootDescription;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Head 族图标引用，运行时不得加载 DisplayInfo。
        /// </summary>
        public Image HeadFamilyIcon => headFamilyIcon;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Body 族图标引用。
        /// </summary>
        public Image BodyFamilyIcon => bodyFamilyIcon;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Root 族图标引用。
        /// </summary>
        public Image RootFamilyIcon => rootFamilyIcon;

        /// <summary>
        /// 开发引导: Prefab 协议要求的植株属性文本引用，供滑块呈现详情直接刷新。
        /// </summary>
        public TMP_Text StatsLabel => statsLabel;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Head 几率文本引用，供继承和教学刷新使用。
        /// </summary>
        public TMP_Text HeadProbability => headProbability;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Body/连接几率文本引用。
        /// </summary>
        public TMP_Text BodyProbability => bodyProbability;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Root/范围几率文本引用。
        /// </summary>
        public TMP_Text RootProbability => rootProbability;

        /// <summary>
        /// 开发引导: Prefab 协议要求的植株属性呈现引用，展示 MAX VIT 与稳定 GR。
        /// </summary>
        public PlantStatDisplayView StatDisplay => statDisplay;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Head 本体资产术语行引用，基础前缀固定、身份资产替换。
        /// </summary>
        public PlantPartTermView HeadTerm => headTerm;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Body/连接资产术语行引用，基础连接词固定、范围替换。
        /// </summary>
        public PlantPartTermView BodyTerm => bodyTerm;

        /// <summary>
        /// 开发引导: Prefab 协议要求的 Root 生长资产术语行引用，保持固定换行占位。
        /// </summary>
        public PlantPartTermView RootTerm => rootTerm;

        /// <summary>
        /// 开发引导: 当前 Holder 资产中持久管理的术语行 Prefab 引用。
        /// </summary>
        public PlantPartTermView TermPrefab => termPrefab;

        /// <summary>
        /// 开发引导: Prefab 内用于属性图标与三个恒定编辑区的固定组件引用。
        /// </summary>
        public PlantDetailPartIconGroup PartIconGroup => partIconGroup;

        /// <summary>
        /// 范围教学的焦点需要覆盖 Root 术语行，而不是悬浮图标。
        /// </summary>
        public RectTransform TutorialRangeDetailsFocusTarget { get { return ResolveTutorialTermFocusTarget(PlantHybridPartKind.Root); } }

        /// <summary>
        /// 触发教学的焦点需要覆盖 Body 术语行，而不是固定 Body 图标。
        /// </summary>
        public RectTransform TutorialTriggerDetailsFocusTarget { get { return ResolveTutorialTermFocusTarget(PlantHybridPartKind.Body); } }

        /// <summary>
        /// 效果教学的焦点需要覆盖 Head 术语行，而不是固定 Head 图标。
        /// </summary>
        public RectTransform TutorialEffectDetailsFocusTarget { get { return ResolveTutorialTermFocusTarget(PlantHybridPartKind.Head); } }

        /// <summary>
        /// 开发引导: 范围编辑区悬停反馈状态变化事件，供保持范围显示系统订阅。
        /// </summary>
        public event Action<bool> RangeDescriptionHoverChanged;

        /// <summary>
        /// 教程开放范围、触发和效果几率时解析当前详情中的数字文本目标。
        /// 优先使用术语行中可见的几率文本，没有时回退到旧字段。
        /// </summary>
        public IReadOnlyList<TMP_Text> ResolveTutorialProbabilityLabels()
        {
            // Every PlantPartTermView below this object counts, not only the three main rows, but
            // only labels active in the hierarchy are kept, and each label is kept once.
            List<TMP_Text> labels = new List<TMP_Text>();
            PlantPartTermView[] terms = GetComponentsInChildren<PlantPartTermView>(true);
            foreach (PlantPartTermView term in terms)
            {
                TMP_Text probability = term?.ProbabilityLabel;
                if (probability == null || !probability.gameObject.activeInHierarchy || labels.Contains(probability))
                {
                    continue;
                }

                labels.Add(probability);
            }

            // The fallback labels are used only when no term-row label qualified, and they are
            // added in head, body, root order.
            if (labels.Count > 0)
            {
                return labels;
            }

            AddVisibleProbability(labels, headProbability);
            AddVisibleProbability(labels, bodyProbability);
            AddVisibleProbability(labels, rootProbability);
            return labels;
        }

        /// <summary>
        /// 获取某一部位描述中唯一的几率文本目标。教程成功图标应放在数字右侧，
        /// 不应该覆盖整行文本，因此这里只暴露数字而不是整行。
        /// </summary>
        public TMP_Text ResolveTutorialProbabilityLabel(PlantHybridPartKind kind)
        {
            // Any kind other than Root or Body resolves to the head row.
            PlantPartTermView term = kind == PlantHybridPartKind.Root ? rootTerm
                : kind == PlantHybridPartKind.Body ? bodyTerm : headTerm;
            TMP_Text label = term?.ProbabilityLabel;
            if (label != null && label.gameObject.activeInHierarchy)
            {
                return label;
            }

            // Returns null when neither the row label nor the fallback label is active, so callers
            // must handle a missing target.
            TMP_Text fallback = kind == PlantHybridPartKind.Root ? rootProbability
                : kind == PlantHybridPartKind.Body ? bodyProbability : headProbability;
            return fallback != null && fallback.gameObject.activeInHierarchy ? fallback : null;
        }

        private void Awake()
        {
            // Term rows must exist before the icon layout runs, because the icons are parented to
            // headTerm, bodyTerm and rootTerm.
            EnsureTermViews();
            EnsureDetailedPartIconLayout();
        }

        private void OnDestroy()
        {
            // rootTerms is the only collection with a subscription, added when it was created, so
            // it is the only one to detach.
            if (rootTerms != null)
            {
                rootTerms.HoverChanged -= HandleRangeDescriptionHoverChanged;
            }
        }

        /// <summary>
        /// 开发引导: 统一展示一株选中植物的三维详情。
        /// </summary>
        public void Show(PlantDefinition plant)
        {
            // A null plant clears the panel rather than leaving the previous plant's text visible.
            if (plant == null)
            {
                Clear();
                return;
            }

            // On the term-row path, every part's asset list is shown together with the plant's
            // Range. The older path below shows only the single asset per part as plain text
            // tinted by rarity.
            if (EnsureTermViews())
            {
                EnsureTermCollections();
                rootTerms.Show(plant.RootPartAssets, plant.RarityBalanceSettings, null, plant.Range);
                bodyTerms.Show(plant.BodyPartAssets, plant.RarityBalanceSettings, null, plant.Range);
                headTerms.Show(plant.HeadPartAssets, plant.RarityBalanceSettings, null, plant.Range);
            }
            else
            {
                SetLegacyPart(
                    headDescription,
                    plant.HeadPartAsset,
                    plant.RarityBalanceSettings);
                SetLegacyPart(
                    bodyDescription,
                    plant.BodyPartAsset,
                    plant.RarityBalanceSettings);
                SetLegacyPart(
                    rootDescription,
                    plant.RootPartAsset,
                    plant.RarityBalanceSettings);
            }

            // The icon group is resolved on each call, which may find it, create it or re-check
            // its layout before it receives the asset lists.
            ResolvePartIconGroup()?.Show(
                plant.HeadPartAssets,
                plant.BodyPartAssets,
                plant.RootPartAssets,
                plant.Range);

            // Either the stat component or the plain text label shows vitality and growth, never
            // both.
            if (statDisplay != null)
            {
                statDisplay.Show(plant.MaxVitality, plant.TotalGrowthRequired);
            }
            else
            {
                SetText(
                    statsLabel,
                    $"生命 {plant.MaxVitality}    成长 {plant.TotalGrowthRequired}");
            }
        }

        /// <summary>
        /// 开发引导: 同一概率被 Head、Body 和 Root 术语行共享。
        /// </summary>
        public void SetPartProbabilities(float chance)
        {
            // Passing the same value three times keeps a single code path. For example, 0.5 sets
            // all three rows to the same chance.
            SetPartProbabilities(chance, chance, chance);
        }

        /// <summary>
        /// 开发引导: 继承预览使用三个独立概率刷新三个固定术语行。
        /// </summary>
        public void SetPartProbabilities(float headChance, float bodyChance, float rootChance)
        {
            // On the older path, values are formatted by FormatChance, so 0.125 shows as "12.5%"
            // and anything above 1 shows as "100%".
            if (EnsureTermViews())
            {
                EnsureTermCollections();
                headTerms.SetProbability(headChance);
                bodyTerms.SetProbability(bodyChance);
                rootTerms.SetProbability(rootChance);
            }
            else
            {
                SetText(headProbability, FormatChance(headChance));
                SetText(bodyProbability, FormatChance(bodyChance));
                SetText(rootProbability, FormatChance(rootChance));
            }
        }

        /// <summary>
        /// 开发引导: 清除当前继承几率；资产文本保持为稳定结果的上下文。
        /// </summary>
        public void ClearProbabilities()
        {
            // A chance of zero is written rather than hiding the numbers. On the older path the
            // labels are also reactivated so "0%" stays visible.
            if (EnsureTermViews())
            {
                EnsureTermCollections();
                headTerms.SetProbability(0f);
                bodyTerms.SetProbability(0f);
                rootTerms.SetProbability(0f);
            }
            else
            {
                SetText(headProbability, FormatChance(0f));
                SetText(bodyProbability, FormatChance(0f));
                SetText(rootProbability, FormatChance(0f));
                SetActive(headProbability, true);
                SetActive(bodyProbability, true);
                SetActive(rootProbability, true);
            }
        }

        /// <summary>
        /// 播放继承强调轨道脉冲；未激活的部位保持共享测量文本、颜色和缩放不变。
        /// </summary>
        public Tween PlayInheritanceFeedback(
            bool headInherited,
            bool bodyInherited,
            bool rootInherited,
            float pulseScale,
            int flashCount,
            float flashPhaseDuration,
            float holdDuration,
            float restoreDuration)
        {
            // Without term rows there is nothing to animate, so the caller gets null and must not
            // assume a tween exists.
            if (!EnsureTermViews())
            {
                return null;
            }

            EnsureTermCollections();
            // Each collection receives its own inherited flag and may return null. Only non-null
            // tweens are combined below.
            Tween headTween = headTerms.PlayInheritanceFeedback(headInherited, pulseScale, flashCount, flashPhaseDuration, holdDuration, restoreDuration);
            Tween bodyTween = bodyTerms.PlayInheritanceFeedback(bodyInherited, pulseScale, flashCount, flashPhaseDuration, holdDuration, restoreDuration);
            Tween rootTween = rootTerms.PlayInheritanceFeedback(rootInherited, pulseScale, flashCount, flashPhaseDuration, holdDuration, restoreDuration);

            // SetUpdate(true) lets the sequence run regardless of Time.timeScale. Join starts all
            // part tweens together, so the sequence lasts as long as the longest one.
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            bool appended = false;
            if (headTween != null)
            {
                sequence.Join(headTween);
                appended = true;
            }

            if (bodyTween != null)
            {
                sequence.Join(bodyTween);
                appended = true;
            }

            if (rootTween != null)
            {
                sequence.Join(rootTween);
                appended = true;
            }

            // When no part produced a tween, the empty sequence is killed and null is returned,
            // matching the no-rows case above.
            if (!appended)
            {
                sequence.Kill();
                return null;
            }

            return sequence;
        }

        /// <summary>
        /// 停用当前详情上的继承强调，并恢复三个小术语行的稳定呈现。
        /// </summary>
        public void ResetInheritanceFeedback()
        {
            // Collections are reset when present. The single row views are reset only for parts
            // whose collection was never built.
            headTerms?.ResetInheritanceFeedback();
            bodyTerms?.ResetInheritanceFeedback();
            rootTerms?.ResetInheritanceFeedback();
            if (headTerms == null)
            {
                headTerm?.ResetInheritanceFeedback();
            }

            if (bodyTerms == null)
            {
                bodyTerm?.ResetInheritanceFeedback();
            }

            if (rootTerms == null)
            {
                rootTerm?.ResetInheritanceFeedback();
            }
        }

        /// <summary>
        /// 开发引导: 悬停图标时，为 Head 术语行设置对应关系的反馈。
        /// 空支持时只恢复文本而不画反馈。
        /// </summary>
        public void SetEffectRelationHoverFeedback(PlantAbilitySupportedRelations relations)
        {
            // This can build the term rows as a side effect, which Clear relies on through its
            // first call.
            if (!EnsureTermViews())
            {
                return;
            }

            EnsureTermCollections();
            // None removes any relation highlight instead of drawing one. Other values are passed
            // through unchanged.
            if (relations == PlantAbilitySupportedRelations.None)
            {
                headTerms?.ResetRelationHoverFeedback();
                if (headTerms == null)
                {
                    headTerm?.ResetRelationHoverFeedback();
                }

                return;
            }

            headTerms?.SetRelationHoverFeedback(relations);
            if (headTerms == null)
            {
                headTerm?.SetRelationHoverFeedback(relations);
            }
        }

        /// <summary>
        /// 开发引导: 清空详情，避免上一株植物的文本残留。
        /// </summary>
        public void Clear()
        {
            // Hover and inheritance feedback are reset first, then the text, stats and icons are
            // cleared. ClearProbabilities runs last, so chances end at zero rather than blank.
            SetEffectRelationHoverFeedback(PlantAbilitySupportedRelations.None);
            ResetInheritanceFeedback();
            headTerms?.Clear();
            bodyTerms?.Clear();
            rootTerms?.Clear();
            if (headTerms == null)
            {
                headTerm?.Clear();
            }

            if (bodyTerms == null)
            {
                bodyTerm?.Clear();
            }

            if (rootTerms == null)
            {
                rootTerm?.Clear();
            }

            SetText(headDescription, string.Empty);
            SetText(bodyDescription, string.Empty);
            SetText(rootDescription, string.Empty);
            SetText(statsLabel, string.Empty);
            statDisplay?.Clear();
            ResolvePartIconGroup()?.Clear();
            ClearProbabilities();
        }

        /// <summary>
        /// 清空资产术语及属性后显示占位布局，避免空容器把提示塌缩。
        /// </summary>
        public void ShowEmptyLayout()
        {
            // Unlike Clear, this fills each term row with a placeholder so the container keeps its
            // height. On the older path the empty labels are kept active for the same reason.
            ResetInheritanceFeedback();
            if (EnsureTermViews())
            {
                EnsureTermCollections();
                headTerms.ShowPlaceholder("等待投入种子");
                bodyTerms.ShowPlaceholder("等待投入种子");
                rootTerms.ShowPlaceholder("等待投入种子");
            }
            else
            {
                SetText(headDescription, string.Empty);
                SetText(bodyDescription, string.Empty);
                SetText(rootDescription, string.Empty);
                SetActive(headDescription, true);
                SetActive(bodyDescription, true);
                SetActive(rootDescription, true);
            }

            // The stat display shows its own placeholder, while the icon group and plain stats
            // label are emptied.
            statDisplay?.ShowPlaceholder();
            ResolvePartIconGroup()?.Clear();
            SetText(statsLabel, string.Empty);
        }

        /// <summary>
        /// 开发引导: 供资产缺失或旧测试场景保留的静态标签配置入口。
        /// </summary>
        public void ConfigureReferences(
            TMP_Text head,
            TMP_Text body,
            TMP_Text root,
            TMP_Text stats,
            TMP_Text headChance = null,
            TMP_Text bodyChance = null,
            TMP_Text rootChance = null,
            Image headFamily = null,
            Image bodyFamily = null,
            Image rootFamily = null)
        {
            // Every reference is overwritten, so omitted optional arguments set those fields to
            // null rather than keeping earlier values.
            headDescription = head;
            bodyDescription = body;
            rootDescription = root;
            statsLabel = stats;
            headProbability = headChance;
            bodyProbability = bodyChance;
            rootProbability = rootChance;
            headFamilyIcon = headFamily;
            bodyFamilyIcon = bodyFamily;
            rootFamilyIcon = rootFamily;
        }

        /// <summary>
        /// 注入术语行 Prefab 及其父节点。
        /// </summary>
        public void ConfigureTermPrefab(PlantPartTermView prefab, RectTransform root = null)
        {
            // A null root is replaced by this object's RectTransform only if the term rows have
            // not yet been built.
            termPrefab = prefab;
            termRoot = root;
        }

        /// <summary>
        /// 注入植株属性呈现组件。
        /// </summary>
        public void ConfigureStatDisplay(PlantStatDisplayView display)
        {
            statDisplay = display;
        }

        /// <summary>
        /// 开发引导: 用 Holder 脚本上的持久引用显式连接预览详情 Prefab 的部位图标引用。
        /// </summary>
        public void ConfigurePartIconGroup(PlantDetailPartIconGroup group)
        {
            partIconGroup = group;
        }

        private RectTransform ResolveTutorialTermFocusTarget(PlantHybridPartKind kind)
        {
            // Tutorial focus targets come from the collection rather than from the icons. They are
            // null when the rows cannot be built.
            if (!EnsureTermViews())
            {
                return null;
            }

            EnsureTermCollections();
            PlantPartTermCollection term = kind == PlantHybridPartKind.Root ? rootTerms
                : kind == PlantHybridPartKind.Body ? bodyTerms : headTerms;
            return term?.TutorialFocusTarget;
        }

        private PlantDetailPartIconGroup ResolvePartIconGroup()
        {
            // The group is found lazily, then the layout check runs, which may create the group
            // and reattach icons on every call.
            if (partIconGroup == null)
            {
                partIconGroup = GetComponentInChildren<PlantDetailPartIconGroup>(true);
            }

            EnsureDetailedPartIconLayout();
            return partIconGroup;
        }

        private void EnsureDetailedPartIconLayout()
        {
            EnsureTermRowPartIconLayout();
        }

        /// <summary>
        /// 图标必须依附术语行，否则可展示文本扩展后会把固定行带得偏离裁剪窗口。
        /// 只创建/校正持久引用，不克隆复杂 Prefab。
        /// </summary>
        public bool EnsureTermRowPartIconLayout()
        {
            // Returns true when anything was created, moved, renamed or rewired, and false without
            // touching anything when term rows are unavailable.
            if (!EnsureTermViews())
            {
                return false;
            }

            bool changed = false;
            if (partIconGroup == null)
            {
                partIconGroup = GetComponentInChildren<PlantDetailPartIconGroup>(true);
            }

            if (partIconGroup == null)
            {
                // A fallback container is anchored and pivoted at the top-right corner, 16 units
                // in from each edge, with zero size.
                GameObject iconContainer = new GameObject(
                    "PartIcons",
                    typeof(RectTransform),
                    typeof(PlantDetailPartIconGroup));
                iconContainer.layer = gameObject.layer;
                RectTransform containerRect = iconContainer.GetComponent<RectTransform>();
                containerRect.SetParent(transform, false);
                containerRect.anchorMin = Vector2.one;
                containerRect.anchorMax = Vector2.one;
                containerRect.pivot = Vector2.one;
                containerRect.anchoredPosition = new Vector2(-16f, -16f);
                containerRect.sizeDelta = Vector2.zero;
                partIconGroup = iconContainer.GetComponent<PlantDetailPartIconGroup>();
                changed = true;
            }

            // The head row carries two icons: the enemy effect at the row's top-left and the
            // friendly effect 40 units below it.
            Image enemyEffect = EnsureRowIcon(
                headTerm.transform,
                "EnemyEffectIcon",
                partIconGroup.EnemyEffectIcon,
                Vector2.zero,
                out bool effectChanged);
            changed |= effectChanged;
            Image friendlyEffect = EnsureRowIcon(
                headTerm.transform,
                "FriendlyEffectIcon",
                partIconGroup.FriendlyEffectIcon,
                new Vector2(0f, -40f),
                out effectChanged);
            changed |= effectChanged;
            Image triggerIcon = EnsureRowIcon(
                bodyTerm.transform,
                "TriggerIcon",
                partIconGroup.TriggerIcon,
                Vector2.zero,
                out bool triggerChanged);
            changed |= triggerChanged;
            Image rangeIcon = EnsureRowIcon(
                rootTerm.transform,
                "RangeIcon",
                partIconGroup.RangeIcon,
                Vector2.zero,
                out bool rangeChanged);
            changed |= rangeChanged;
            // If the group's stored icons differ from the resolved ones, both configure calls
            // rewrite them, with the enemy icon doubling as the general effect icon.
            bool referencesChanged = partIconGroup.EffectIcon != enemyEffect
                || partIconGroup.FriendlyEffectIcon != friendlyEffect
                || partIconGroup.TriggerIcon != triggerIcon
                || partIconGroup.RangeIcon != rangeIcon;
            if (referencesChanged)
            {
                partIconGroup.ConfigureReferences(enemyEffect, triggerIcon, rangeIcon);
                partIconGroup.ConfigureSplitEffectReferences(enemyEffect, friendlyEffect);
                changed = true;
            }

            // Any other Image directly under the group's own transform is removed, so only the
            // four resolved icons stay registered.
            changed |= RemoveObsoleteControllerIcons(enemyEffect, friendlyEffect, triggerIcon, rangeIcon);
            // In play mode the group is cleared so that icons start empty. In the editor the
            // layout is left as found.
            if (Application.isPlaying)
            {
                partIconGroup.Clear();
            }
            return changed;
        }

        private static Image EnsureRowIcon(
            Transform parent,
            string objectName,
            Image candidate,
            Vector2 defaultPosition,
            out bool changed)
        {
            changed = false;
            // Resolution order is a child with the exact name under the row, then the group's
            // current reference, then a new icon.
            Transform existingTransform = parent != null ? parent.Find(objectName) : null;
            Image icon = existingTransform != null ? existingTransform.GetComponent<Image>() : null;
            if (icon == null)
            {
                icon = candidate;
            }

            // Captured before any changes: the rect is reset to defaults only when an existing
            // icon came from another parent, so icons already on the row keep their positions.
            bool apply = icon == null || icon.transform.parent != parent;
            if (icon == null)
            {
                icon = CreateDetailPartIcon(parent, objectName, defaultPosition);
                changed = true;
            }
            else
            {
                if (icon.transform.parent != parent)
                {
                    icon.rectTransform.SetParent(parent, false);
                    changed = true;
                }

                if (icon.name != objectName)
                {
                    icon.name = objectName;
                    changed = true;
                }

                if (apply)
                {
                    ApplyDefaultRowIconRect(icon.rectTransform, defaultPosition);
                    changed = true;
                }

                // These settings are applied on every check, so an icon taken from elsewhere keeps
                // its aspect and does not block pointer input.
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }

            // ignoreLayout keeps any layout group on the row from positioning or sizing the icon,
            // which stays at its anchored spot.
            LayoutElement layout = icon.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = icon.gameObject.AddComponent<LayoutElement>();
                changed = true;
            }

            if (!layout.ignoreLayout)
            {
                layout.ignoreLayout = true;
                changed = true;
            }
            return icon;
        }

        private static Image CreateDetailPartIcon(Transform parent, string objectName, Vector2 defaultPosition)
        {
            // The new object takes the row's layer so it renders with the same cameras and
            // canvases as the row.
            GameObject iconObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(LayoutElement))
            {
                layer = parent.gameObject.layer
            };
            RectTransform rect = iconObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            ApplyDefaultRowIconRect(rect, defaultPosition);

            Image icon = iconObject.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // New icons start disabled and inactive, so nothing appears until the group shows
            // them.
            icon.enabled = false;
            iconObject.SetActive(false);

            LayoutElement layout = iconObject.GetComponent<LayoutElement>();
            layout.ignoreLayout = true;
            // The preferred size is 40×40, while ApplyDefaultRowIconRect sets the rect itself to
            // 36×36.
            layout.preferredWidth = 40f;
            layout.preferredHeight = 40f;
            return icon;
        }

        private static void ApplyDefaultRowIconRect(RectTransform rect, Vector2 position)
        {
            // The top-left anchor and pivot measure positions from the row's top-left corner. For
            // example, (0, -40) sits 40 units down.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(36f, 36f);
        }

        private bool RemoveObsoleteControllerIcons(params Image[] retained)
        {
            if (partIconGroup == null)
            {
                return false;
            }

            bool changed = false;
            // The loop walks backwards because DestroyImmediate removes children at once, and
            // going in reverse keeps the remaining indices valid.
            for (int i = partIconGroup.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = partIconGroup.transform.GetChild(i);
                Image image = child.GetComponent<Image>();
                if (image == null || Array.IndexOf(retained, image) >= 0)
                {
                    continue;
                }

                changed = true;
                // Destroy defers removal to the end of the frame in play mode. In the editor
                // DestroyImmediate is used, because Destroy cannot run outside play mode.
                if (Application.isPlaying)
                {
                    Destroy(child.gameObject);
                }
                else
                {
                    DestroyImmediate(child.gameObject);
                }
            }

            return changed;
        }

        private bool EnsureTermViews()
        {
            // This fast path lets repeated calls cost only three null checks once the rows exist.
            if (headTerm != null && bodyTerm != null && rootTerm != null)
            {
                return true;
            }

            if (termPrefab == null)
            {
                // When the load also fails, false is returned and every caller switches to the
                // older label path.
                termPrefab = PlantPartTermView.LoadHybridization();
            }

            if (termPrefab == null)
            {
                return false;
            }

            if (termRoot == null)
            {
                termRoot = RectTransform;
            }

            // Rows are matched by exact name among termRoot descendants, including inactive ones.
            // Missing rows are created at y 0, -30 and -60, which stacks three 30-unit rows.
            headTerm = FindTerm("HeadTerm") ?? CreateTerm("HeadTerm", 0f);
            bodyTerm = FindTerm("BodyTerm") ?? CreateTerm("BodyTerm", -30f);
            rootTerm = FindTerm("RootTerm") ?? CreateTerm("RootTerm", -60f);
            EnsureTermCollections();
            // Hiding the older labels here means they disappear the first time rows are ready,
            // even if a caller later writes into them.
            HideLegacyPartFields();
            return headTerm != null && bodyTerm != null && rootTerm != null;
        }

        private void EnsureTermCollections()
        {
            // Each collection is created once and kept. A later change to termPrefab does not
            // rebuild existing collections.
            if (headTerm != null && headTerms == null)
            {
                headTerms = new PlantPartTermCollection(headTerm, termPrefab);
            }

            if (bodyTerm != null && bodyTerms == null)
            {
                bodyTerms = new PlantPartTermCollection(bodyTerm, termPrefab);
            }

            if (rootTerm != null && rootTerms == null)
            {
                rootTerms = new PlantPartTermCollection(rootTerm, termPrefab);
                // This is the only place the hover handler is attached, and it pairs with the
                // removal in OnDestroy.
                rootTerms.HoverChanged += HandleRangeDescriptionHoverChanged;
            }
        }

        private void HandleRangeDescriptionHoverChanged(bool hovering)
        {
            RangeDescriptionHoverChanged?.Invoke(hovering);
        }

        private PlantPartTermView CreateTerm(string objectName, float y)
        {
            PlantPartTermView view = Instantiate(termPrefab, termRoot);
            view.name = objectName;
            if (view.transform is RectTransform rect)
            {
                // The row stretches across the parent's width, is pinned to the top, and is 30
                // units tall at the given vertical offset.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(0f, y);
                rect.sizeDelta = new Vector2(0f, 30f);
            }

            return view;
        }

        private PlantPartTermView FindTerm(string objectName)
        {
            if (termRoot == null)
            {
                return null;
            }

            // The first match by name wins, so duplicate names resolve to whichever one
            // GetComponentsInChildren returns first.
            PlantPartTermView[] terms = termRoot.GetComponentsInChildren<PlantPartTermView>(true);
            foreach (PlantPartTermView term in terms)
            {
                if (term != null && term.name == objectName)
                {
                    return term;
                }
            }

            return null;
        }

        private void HideLegacyPartFields()
        {
            // Both the descriptions and the chance labels are hidden, because term rows now show
            // that text.
            SetActive(headDescription, false);
            SetActive(bodyDescription, false);
            SetActive(rootDescription, false);
            SetActive(headProbability, false);
            SetActive(bodyProbability, false);
            SetActive(rootProbability, false);
        }

        private static void SetLegacyPart(
            TMP_Text label,
            PlantHybridPartAsset part,
            PlantHybridizationSettings settings)
        {
            if (label == null)
            {
                return;
            }

            // A missing part gives empty text. The color falls back to white unless both the
            // settings and the part are present.
            label.text = part != null ? part.DetailDescription : string.Empty;
            label.color = settings != null && part != null
                ? settings.GetRarityTextColor(part.Rarity)
                : Color.white;
        }

        private static void SetText(TMP_Text label, string value)
        {
            if (label != null)
            {
                label.text = value ?? string.Empty;
            }
        }

        private static string FormatChance(float chance)
        {
            // The chance is clamped to 0–1 and shown with at most one decimal. For example,
            // 0.12345 becomes "12.3%" and -0.2 becomes "0%".
            return $"{Mathf.Clamp01(chance) * 100f:0.#}%";
        }

        private static void SetActive(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void AddVisibleProbability(
            ICollection<TMP_Text> labels,
            TMP_Text label)
        {
            // Null, inactive and already listed labels are skipped, matching the filter applied to
            // term-row labels.
            if (label == null || !label.gameObject.activeInHierarchy || labels.Contains(label))
            {
                return;
            }

            labels.Add(label);
        }
    }
}
