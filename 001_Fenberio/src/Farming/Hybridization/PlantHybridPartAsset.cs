/*
 * Defines one plant part (head, body or root) as an editor asset, and works out which parts a
 * hybrid inherits from its two parent plants. PlantHybridProbability holds each side's chance per
 * part and sums them up. PlantHybridPartAsset serves display, stats, anchors and grid cells, and
 * hands out the ability configuration that matches its kind. It creates that configuration on
 * demand and fills it from the hidden module fields when it is still unconfigured.
 * PlantHybridPartInheritanceResolver gathers one role's parts from the primary parent, and
 * optionally the other parent. It then collapses parts with the same function to the rarest one
 * and records the visual source and which parents contributed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// Immutable per-part inheritance chances for a hybrid of two plants.
    /// </summary>
    public readonly struct PlantHybridProbability
    {
        /// <summary>
        /// The default value has every chance at zero, so each head, body and root pair sums to 0
        /// and IsValid is false.
        /// </summary>
        public static PlantHybridProbability Invalid => default;
        public PlantHybridProbability(float leftHeadChance, float rightHeadChance, float leftBodyChance, float rightBodyChance, float leftRootChance, float rightRootChance, float familyDifference)
        {
            LeftHeadChance = leftHeadChance;
            RightHeadChance = rightHeadChance;
            LeftBodyChance = leftBodyChance;
            RightBodyChance = rightBodyChance;
            LeftRootChance = leftRootChance;
            RightRootChance = rightRootChance;
            FamilyDifference = familyDifference;
        }

        public float LeftHeadChance { get; }
        public float RightHeadChance { get; }
        public float LeftBodyChance { get; }
        public float RightBodyChance { get; }
        public float LeftRootChance { get; }
        public float RightRootChance { get; }
        [Obsolete("部件继承概率现已按头、身体、根部分别计算，请使用对应部件属性。")]
        public float LeftPartChance => LeftHeadChance;
        [Obsolete("部件继承概率现已按头、身体、根部分别计算，请使用对应部件属性。")]
        public float RightPartChance => RightHeadChance;
        public float FamilyDifference { get; }
        /// <summary>
        /// Multiplies the larger side of each part pair. For example, heads 0.6/0.4, bodies 0.7/0.3
        /// and roots 0.5/0.5 give 0.6 × 0.7 × 0.5 = 0.21.
        /// </summary>
        public float MostLikelyCombinationChance => Mathf.Max(LeftHeadChance, RightHeadChance) * Mathf.Max(LeftBodyChance, RightBodyChance) * Mathf.Max(LeftRootChance, RightRootChance);
        /// <summary>
        /// FamilyDifference is not bounded when it is stored, so it is clamped here. For example,
        /// 1.4 gives 1 and -0.2 gives 0.
        /// </summary>
        public float Instability => Mathf.Clamp01(FamilyDifference);
        /// <summary>
        /// Each of the three parts needs a positive combined chance. A single part with both sides
        /// at zero makes the whole probability invalid.
        /// </summary>
        public bool IsValid => LeftHeadChance + RightHeadChance > 0f && LeftBodyChance + RightBodyChance > 0f && LeftRootChance + RightRootChance > 0f;
    }

    [CreateAssetMenu(fileName = "PlantHybridPart", menuName = "Fenberio/Farming/Hybrid Part")]
    public sealed class PlantHybridPartAsset : ScriptableObject, IPlantHybridPartDefinition, IPlantAbilityPartDefinition, IPlantThreePartVisualDefinition, IPlantPartStatDefinition, IPlantPartDetailDefinition
    {
        /// <summary>
        /// A blank id is allowed. PartId then falls back to the asset's own name.
        /// </summary>
        [SerializeField] private string partId;
        [SerializeField] private string displayName;
        [SerializeField] private PlantHybridPartKind kind;
        [SerializeField, HideInInspector] private PlantFamilyDefinition family;
        [SerializeField, TextArea(3, 7), Tooltip("纯用于 UI 显示，不作为能力参数。身体描述支持触发器占位符，根部描述支持范围器占位符；可用项和复制按钮会显示在配置工具的描述框下方。")]
        private string detailDescription;
        [SerializeField, TextArea(2, 5), Tooltip("效果器命中敌方目标时显示的独立描述。支持 {enemyValue}、{enemyDamage}、{enemyDuration} 占位符。")]
        private string enemyDetailDescription;
        [SerializeField, TextArea(2, 5), Tooltip("效果器命中友方目标时显示的独立描述。支持 {friendlyValue}、{friendlyDuration} 占位符。")]
        private string friendlyDetailDescription;
        [SerializeField, Tooltip("身体／触发器或根部／范围器显示在植物详情右上角的图标。未配置时不显示。")]
        private Sprite detailIcon;
        [SerializeField, Tooltip("当前植物的范围器作用于敌方时，效果器词条在详情右上角显示的图标。未配置时兼容回退到旧词条 Icon。")]
        private Sprite enemyDetailIcon;
        [SerializeField, Tooltip("当前植物的范围器作用于友方时，效果器词条在详情右上角显示的图标。未配置时兼容回退到旧词条 Icon。")]
        private Sprite friendlyDetailIcon;
        /// <summary>
        /// These hidden flags persist whether OnValidate has already copied the older values into
        /// the per-relation fields, so each copy runs once per asset.
        /// </summary>
        [SerializeField, HideInInspector] private bool relationDescriptionsMigrated;
        [SerializeField, HideInInspector] private bool detailsMigrated;
        /// <summary>
        /// Read through GrowthContribution, which turns negative values into 0.
        /// </summary>
        [SerializeField, Tooltip("最终植物的阶段成长需求由头部、身体、根部的成长值贡献相加得到；数值越低越容易形成战力，因此会提高最终植物的稀有度评分。")] private int growthContribution = 1;
        [SerializeField, Tooltip("最终植物的最大生命由三个部件的该数值相加得到；收获金币直接等于收获时的当前生命，因此该数值也会间接提高满血收获产出和最终植物的稀有度评分。")] private int vitalityContribution = 2;
        [SerializeField, Tooltip("部件能力本身的基础稀有度。最终植物会综合三个部件的稀有度、成长值与生命值计算稀有度。")] private PlantRarity rarity;
        /// <summary>
        /// Single power value read by both relation powers until relationPowersMigrated is set.
        /// After that, OnValidate has copied it into enemyAbilityPower and friendlyAbilityPower for
        /// heads.
        /// </summary>
        [SerializeField, HideInInspector] private float abilityPower = 1f;
        [SerializeField, HideInInspector] private bool relationPowersMigrated;
        [SerializeField, Tooltip("对敌方目标结算时使用：伤害与燃烧填写实际点数；易伤、移动减速、攻击减速直接填写比例（0.2 表示 20%）。")] private float enemyAbilityPower = 1f;
        [SerializeField, Tooltip("对友方目标结算时使用：治疗、护盾与成长填写实际点数；全行动加速、攻击加速直接填写比例（0.2 表示 20%）。")] private float friendlyAbilityPower = 1f;
        [SerializeField, Tooltip("状态施加到敌方目标时的持续时间，例如眩晕、减速、易伤或燃烧。")] private float enemyEffectDuration = 2f;
        [SerializeField, Tooltip("状态施加到友方目标时的持续时间，例如无敌、免控、加速或护盾。")] private float friendlyEffectDuration = 2f;
        [SerializeField, HideInInspector] private bool relationDurationsMigrated;
        [SerializeField, HideInInspector, Tooltip("旧版头部攻速，仅保留用于资产兼容；新版触发周期与多次触发参数在身体的触发器配置中设置。")] private float attackSpeed = 1f;
        /// <summary>
        /// Stored unclamped. ConnectionAnchor and the other anchor getters clamp each axis into
        /// 0..1 when read.
        /// </summary>
        [SerializeField, Tooltip("部件自身纹理内的归一化连接点：头部为下连接点，身体为上连接点，根部为上连接点。")] private Vector2 connectionAnchor = new Vector2(0.5f, 0.5f);
        [SerializeField, Tooltip("身体纹理内用于连接根部／底座的归一化连接点；原连接点用于连接头部。")] private Vector2 lowerConnectionAnchor = new Vector2(0.5f, 0f);
        [SerializeField, HideInInspector, Tooltip("旧版独立画布位置，仅保留用于资产兼容；新版合成使用三部件连接点自动接合。")] private Vector2 canvasAnchor = new Vector2(0.5f, 0.5f);
        [SerializeField, Tooltip("已经切好的透明部件素材；纯逻辑根部允许不配置 Sprite。")] private Sprite sprite;
        [SerializeField, Tooltip("该部件进入合成画布时使用的 X/Y 缩放。")] private Vector2 scale = Vector2.one;
        [SerializeField, Range(-180f, 180f)] private float rotation;
        [SerializeField, HideInInspector] private bool statsMigrated;
        /// <summary>
        /// An empty or null list does not mean no cells. GridCells then returns a single default
        /// cell for the part's kind.
        /// </summary>
        [SerializeField, HideInInspector] private List<PlantGridCellDefinition> gridCells = new List<PlantGridCellDefinition>();
        [SerializeField, HideInInspector] private PlantHybridAbilityDefinition ability = new PlantHybridAbilityDefinition();
        [SerializeField] private PlantAbilityEffectConfiguration effect = new PlantAbilityEffectConfiguration();
        [SerializeField] private PlantAbilityTriggerConfiguration trigger = new PlantAbilityTriggerConfiguration();
        [SerializeField] private PlantAbilityRangeConfiguration range = new PlantAbilityRangeConfiguration();
        /// <summary>
        /// Hidden module fields that EnsureEffect, EnsureTrigger and EnsureRange import from when
        /// the matching configuration is not yet configured.
        /// </summary>
        [SerializeField, HideInInspector] private PlantAbilityEffectModule effectModule;
        [SerializeField, HideInInspector] private PlantAbilityTriggerModule triggerModule;
        [SerializeField, HideInInspector] private PlantAbilityRangeModule rangeModule;

        /// <summary>
        /// Trimmed when set; otherwise the asset name is used, so the id is never blank for a named
        /// asset.
        /// </summary>
        public string PartId => HasValidId(partId) ? partId.Trim() : name;
        public string DisplayName => !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : PartId;
        public PlantHybridPartKind Kind => kind;
        public PlantFamilyDefinition Family => family;
        /// <summary>
        /// A head combines its separately formatted enemy and friendly texts. Bodies and roots
        /// format their single description, trimmed, with blank treated as empty.
        /// </summary>
        public string DetailDescription => IsHead
            ? PlantPartDescriptionFormatter.CombineRelationDescriptions(EnemyDetailDescription, FriendlyDetailDescription)
            : PlantPartDescriptionFormatter.FormatPartDescription(this, NormalizeDescription(detailDescription));
        /// <summary>
        /// Non-heads always give an empty string, because only heads keep separate enemy and
        /// friendly texts.
        /// </summary>
        public string EnemyDetailDescription => IsHead ? PlantPartDescriptionFormatter.FormatRelationDescription(this, ResolveRelationDescription(true), true) : string.Empty;
        public string FriendlyDetailDescription => IsHead ? PlantPartDescriptionFormatter.FormatRelationDescription(this, ResolveRelationDescription(false), false) : string.Empty;
        public Sprite DetailIcon => detailIcon;
        /// <summary>
        /// Only heads use the relation-specific icon. If it is unset, or the part is not a head,
        /// the shared detailIcon is returned.
        /// </summary>
        public Sprite EnemyDetailIcon => IsHead && enemyDetailIcon != null ? enemyDetailIcon : detailIcon;
        public Sprite FriendlyDetailIcon => IsHead && friendlyDetailIcon != null ? friendlyDetailIcon : detailIcon;
        public bool DetailsMigrated => detailsMigrated;
        public PlantRarity Rarity => rarity;
        /// <summary>
        /// Clamped to at least 0, so a negative serialized value never lowers the summed growth.
        /// </summary>
        public int GrowthContribution => Mathf.Max(0, growthContribution);
        public int VitalityContribution => Mathf.Max(0, vitalityContribution);
        /// <summary>
        /// Before the relation flag is set, both relations read abilityPower. In either case the
        /// result is at least 0.01, so a power of 0 reads as 0.01.
        /// </summary>
        public float EnemyAbilityPower => relationPowersMigrated ? Mathf.Max(0.01f, enemyAbilityPower) : Mathf.Max(0.01f, abilityPower);
        public float FriendlyAbilityPower => relationPowersMigrated ? Mathf.Max(0.01f, friendlyAbilityPower) : Mathf.Max(0.01f, abilityPower);
        /// <summary>
        /// Once the flag is set, the result is at least 0.05. Before that, heads take
        /// Effect.Duration, and because Effect is null for other kinds they get 2.
        /// </summary>
        public float EnemyEffectDuration => relationDurationsMigrated ? Mathf.Max(0.05f, enemyEffectDuration) : Effect == null ? 2f : Effect.Duration;
        public float FriendlyEffectDuration => relationDurationsMigrated ? Mathf.Max(0.05f, friendlyEffectDuration) : Effect == null ? 2f : Effect.Duration;
        /// <summary>
        /// Alias of EnemyAbilityPower. The friendly power is only reachable through
        /// FriendlyAbilityPower.
        /// </summary>
        public float AbilityPower => EnemyAbilityPower;
        public float AttackSpeed => Mathf.Max(0.01f, attackSpeed);
        public bool StatsMigrated => statsMigrated;
        public Sprite Sprite => sprite;
        /// <summary>
        /// Normalised connection point inside the part's own texture:
        /// the lower point for heads and the upper point for bodies and roots.
        /// </summary>
        public Vector2 ConnectionAnchor => Clamp01(connectionAnchor);

        /// <summary>The lower normalised point used by body textures.</summary>
        public Vector2 LowerConnectionAnchor => Clamp01(lowerConnectionAnchor);

        /// <summary>Legacy canvas anchor kept for compatibility; assembly joins parts by their connection anchors instead.</summary>
        public Vector2 CanvasAnchor => Clamp01(canvasAnchor);

        /// <summary>
        /// Each axis is clamped to at least 0.01, so a zero or negative scale never collapses or
        /// mirrors the part.
        /// </summary>
        public Vector2 Scale => new Vector2(Mathf.Max(0.01f, scale.x), Mathf.Max(0.01f, scale.y));
        public float Rotation => rotation;
        public IReadOnlyList<PlantGridCellDefinition> GridCells
        {
            get
            {
                // The default list is built fresh on each read and is not stored.
                // EnsureDefaultGridCells is what writes it into the asset.
                return gridCells != null && gridCells.Count > 0 ? gridCells : GetDefaultGridCells(kind);
            }
        }
        public PlantHybridAbilityDefinition Ability => ability;
        /// <summary>
        /// Non-null only for bodies. Reading it can change the serialized trigger, because
        /// EnsureTrigger creates it and imports from the module field.
        /// </summary>
        public PlantAbilityTriggerConfiguration Trigger => kind == PlantHybridPartKind.Body ? EnsureTrigger() : null;
        /// <summary>
        /// Non-null only for roots, with the same create-and-import side effect through
        /// EnsureRange.
        /// </summary>
        public PlantAbilityRangeConfiguration Range => kind == PlantHybridPartKind.Root ? EnsureRange() : null;
        /// <summary>
        /// Non-null only for heads, with the same create-and-import side effect through
        /// EnsureEffect.
        /// </summary>
        public PlantAbilityEffectConfiguration Effect => kind == PlantHybridPartKind.Head ? EnsureEffect() : null;
        public string TheoreticalStrength => PlantAbilityTheoryCalculator.BuildDisplayText(this);
        [Obsolete("仅用于旧资产迁移，请使用 Trigger。")]
        public PlantAbilityTriggerModule TriggerModule => kind == PlantHybridPartKind.Body ? triggerModule : null;
        [Obsolete("仅用于旧资产迁移，请使用 Range。")]
        public PlantAbilityRangeModule RangeModule => kind == PlantHybridPartKind.Root ? rangeModule : null;
        [Obsolete("仅用于旧资产迁移，请使用 Effect。")]
        public PlantAbilityEffectModule EffectModule => kind == PlantHybridPartKind.Head ? effectModule : null;
        /// <summary>
        /// True with a sprite alone, or with an unconfigured sprite when the configuration for its
        /// own kind reports configured. The getter for the matching kind is non-null, so the
        /// dereference is reached only for that kind.
        /// </summary>
        public bool IsConfigured => sprite != null ||
            (kind == PlantHybridPartKind.Head && Effect.IsConfigured) ||
            (kind == PlantHybridPartKind.Body && Trigger.IsConfigured) ||
            (kind == PlantHybridPartKind.Root && Range.IsConfigured);

        /// <summary>
        /// Resolves the active relation icon for the final assembled plant.
        /// Non-head parts keep their single icon because their descriptions are relation independent.
        /// </summary>
        public Sprite ResolveDetailIcon(PlantAbilityRangeConfiguration currentRange)
        {
            // Body and root icons do not depend on who the range targets, so the range passed in
            // is ignored for them.
            if (!IsHead)
            {
                return DetailIcon;
            }

            PlantAbilitySupportedRelations relations = PlantPartDescriptionFormatter.GetSupportedRelations(currentRange);
            if (relations == PlantAbilitySupportedRelations.Friendly)
            {
                return FriendlyDetailIcon;
            }

            if (relations == PlantAbilitySupportedRelations.Hostile)
            {
                return EnemyDetailIcon;
            }

            // For Both, the enemy icon is preferred. Because EnemyDetailIcon already falls back to
            // detailIcon, the friendly icon is used only when both of those are unset. Any other
            // relation value gives null.
            return relations == PlantAbilitySupportedRelations.Both ? EnemyDetailIcon != null ? EnemyDetailIcon : FriendlyDetailIcon : null;
        }

        /// <summary>
        /// Returns true only when this call turns an unconfigured configuration into a configured
        /// one by importing from the module field. An already configured part, one that stays
        /// unconfigured, or an unknown kind gives false.
        /// </summary>
        public bool MigrateLegacyAbilityConfiguration()
        {
            if (kind == PlantHybridPartKind.Head)
            {
                // The state has to be captured before EnsureEffect, because that call may import
                // and change IsConfigured.
                bool wasConfigured = effect != null && effect.IsConfigured;
                _ = EnsureEffect();
                return !wasConfigured && effect.IsConfigured;
            }

            if (kind == PlantHybridPartKind.Body)
            {
                bool wasConfigured = trigger != null && trigger.IsConfigured;
                _ = EnsureTrigger();
                return !wasConfigured && trigger.IsConfigured;
            }

            if (kind == PlantHybridPartKind.Root)
            {
                bool wasConfigured = range != null && range.IsConfigured;
                _ = EnsureRange();
                return !wasConfigured && range.IsConfigured;
            }

            return false;
        }

        /// <summary>
        /// Replaces the stored cells with clones of the non-null inputs. A null input leaves the
        /// list empty, and GridCells then reports the default cell again.
        /// </summary>
        public void SetGridCells(IEnumerable<PlantGridCellDefinition> values)
        {
            if (gridCells == null)
            {
                gridCells = new List<PlantGridCellDefinition>();
            }

            // Copying before Clear matters when the caller passes this asset's own list, for
            // example the value of GridCells. Otherwise Clear would empty the source before the
            // loop reads it.
            if (values != null) values = new List<PlantGridCellDefinition>(values);
            gridCells.Clear();
            if (values == null)
            {
                return;
            }

            foreach (PlantGridCellDefinition value in values)
            {
                if (value != null)
                {
                    // Cloning stops later edits to the caller's cell objects from changing this
                    // asset's serialized data.
                    gridCells.Add(value.Clone());
                }
            }
        }

        /// <summary>
        /// Writes the single kind-based default cell into the asset, but only when no cells are
        /// stored. Existing cells are never replaced.
        /// </summary>
        public void EnsureDefaultGridCells()
        {
            if (gridCells != null && gridCells.Count > 0)
            {
                return;
            }

            SetGridCells(GetDefaultGridCells(kind));
        }

        /// <summary>
        /// Copies only the kind, family, visuals and ability from the older embedded definition.
        /// Id, names, descriptions, stats, lower anchor, grid cells and the three configurations
        /// keep their current values. A null source changes nothing, not even kind.
        /// </summary>
        public void CopyFrom(PlantHybridPartDefinition source, PlantHybridPartKind valueKind)
        {
            if (source == null)
            {
                return;
            }

            kind = valueKind;
            family = source.Family;
            sprite = source.Sprite;
            connectionAnchor = source.ConnectionAnchor;
            canvasAnchor = source.CanvasAnchor;
            scale = source.Scale;
            rotation = source.Rotation;
            // A null ability from the source is replaced with a fresh definition, so Ability stays
            // non-null after a copy.
            ability = source.Ability ?? new PlantHybridAbilityDefinition();
        }

        private bool HasValidId(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
        private bool IsHead => kind == PlantHybridPartKind.Head;
        private bool IsBody => kind == PlantHybridPartKind.Body;
        private bool IsRoot => kind == PlantHybridPartKind.Root;
        private bool UsesEffectDuration => IsHead && effect != null && effect.UsesDuration;

        /// <summary>
        /// Runs only for heads. Unity calls OnValidate in the editor when the asset is loaded or
        /// edited, so each step is guarded by a persisted flag.
        /// </summary>
        private void OnValidate()
        {
            // Fills only the relation descriptions that are blank, splitting the combined
            // detailDescription. Text already entered is never overwritten.
            if (IsHead && !relationDescriptionsMigrated)
            {
                PlantPartDescriptionFormatter.SplitLegacyDescription(detailDescription, out string enemy, out string friendly);
                if (string.IsNullOrWhiteSpace(enemyDetailDescription))
                {
                    enemyDetailDescription = enemy;
                }

                if (string.IsNullOrWhiteSpace(friendlyDetailDescription))
                {
                    friendlyDetailDescription = friendly;
                }

                // The flag is set only if at least one relation text ends up non-blank. An asset
                // with no description text is therefore split again on every validation.
                relationDescriptionsMigrated = !string.IsNullOrWhiteSpace(enemyDetailDescription) || !string.IsNullOrWhiteSpace(friendlyDetailDescription);
            }

            if (IsHead && !relationPowersMigrated)
            {
                // Both relations get the single power, raised to at least 0.01. For example, 0
                // becomes 0.01 for enemy and friendly alike.
                float legacy = Mathf.Max(0.01f, abilityPower);
                enemyAbilityPower = legacy;
                friendlyAbilityPower = legacy;
                relationPowersMigrated = true;
            }

            if (IsHead && !relationDurationsMigrated)
            {
                // A head with no effect object gets 2, the same fallback the duration getters use
                // before this flag is set.
                float legacyDuration = effect != null ? effect.Duration : 2f;
                enemyEffectDuration = legacyDuration;
                friendlyEffectDuration = legacyDuration;
                relationDurationsMigrated = true;
            }
        }

        private PlantAbilityTriggerConfiguration EnsureTrigger()
        {
            if (trigger == null)
            {
                trigger = new PlantAbilityTriggerConfiguration();
            }

            // Imports only when the configuration is unconfigured. Once configured, later edits to
            // triggerModule are no longer picked up.
            if (!trigger.IsConfigured && triggerModule != null)
            {
                trigger.ImportLegacy(triggerModule);
            }

            return trigger;
        }

        private PlantAbilityRangeConfiguration EnsureRange()
        {
            if (range == null)
            {
                range = new PlantAbilityRangeConfiguration();
            }

            if (!range.IsConfigured && rangeModule != null)
            {
                range.ImportLegacy(rangeModule);
            }

            return range;
        }

        private PlantAbilityEffectConfiguration EnsureEffect()
        {
            if (effect == null)
            {
                effect = new PlantAbilityEffectConfiguration();
            }

            if (!effect.IsConfigured && effectModule != null)
            {
                effect.ImportLegacy(effectModule);
            }

            return effect;
        }

        /// <summary>
        /// A non-blank dedicated text wins, trimmed. Otherwise the relation's half of the combined
        /// detailDescription is used, so unmigrated heads still show text.
        /// </summary>
        private string ResolveRelationDescription(bool enemy)
        {
            string dedicated = enemy ? enemyDetailDescription : friendlyDetailDescription;
            if (!string.IsNullOrWhiteSpace(dedicated))
            {
                return dedicated.Trim();
            }

            PlantPartDescriptionFormatter.SplitLegacyDescription(detailDescription, out string enemyDescription, out string friendly);
            return enemy ? enemyDescription : friendly;
        }

        private static string NormalizeDescription(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;
        }

        private static Vector2 Clamp01(Vector2 value)
        {
            return new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }

        /// <summary>
        /// Gives one cell at the origin, facing the direction that matches the part's kind. Any
        /// kind other than Body or Head is treated as Root.
        /// </summary>
        private static IReadOnlyList<PlantGridCellDefinition> GetDefaultGridCells(PlantHybridPartKind kind)
        {
            PlantGridNodeDirection direction = kind switch
            {
                PlantHybridPartKind.Body => PlantGridNodeDirection.Body,
                PlantHybridPartKind.Head => PlantGridNodeDirection.Head,
                _ => PlantGridNodeDirection.Root
            };

            return new[] { new PlantGridCellDefinition(Vector2Int.zero, direction) };
        }
    }

    /// <summary>Older asset-embedded fields retained so existing ScriptableObjects remain readable.</summary>
    [Serializable]
    public sealed class PlantHybridPartDefinition : IPlantHybridPartDefinition
    {
        [SerializeField, HideInInspector] private PlantFamilyDefinition family;
        // Back-compat for existing assets. New parts use PlantHybridPartAsset plus three-part connectors.
        [SerializeField, Tooltip("已经切好的透明头部或身体素材。")] private Sprite sprite;
        [SerializeField, Tooltip("部件自身纹理内的归一化连接点。合成时头部连接点会对齐身体连接点。")] private Vector2 connectionAnchor = new Vector2(0.5f, 0.5f);
        [SerializeField, Tooltip("原版植物中该部件连接点在 521x512 合成画布上的归一化位置。")] private Vector2 canvasAnchor = new Vector2(0.5f, 0.5f);
        [SerializeField, Tooltip("该部件进入合成画布时使用的 X/Y 缩放。")] private Vector2 scale = Vector2.one;
        [SerializeField, Range(-180f, 180f), Tooltip("该部件进入合成画布时绕连接锚点的旋转角度。")] private float rotation;
        [SerializeField, Tooltip("该头部或身体独立提供的攻击、治疗等能力。")] private PlantHybridAbilityDefinition ability = new PlantHybridAbilityDefinition();

        public PlantFamilyDefinition Family => family;
        public Sprite Sprite => sprite;
        public Vector2 ConnectionAnchor => Clamp01(connectionAnchor);
        public Vector2 CanvasAnchor => Clamp01(canvasAnchor);
        public Vector2 Scale => new Vector2(Mathf.Max(0.01f, scale.x), Mathf.Max(0.01f, scale.y));
        public float Rotation => rotation;
        public PlantHybridAbilityDefinition Ability => ability;
        /// <summary>
        /// Here only a sprite counts as configured, unlike PlantHybridPartAsset.IsConfigured, which
        /// also accepts an ability configuration.
        /// </summary>
        public bool IsConfigured => sprite != null;

        private static Vector2 Clamp01(Vector2 value)
        {
            return new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }
    }

    public readonly struct PlantHybridRoleInheritance
    {
        public PlantHybridRoleInheritance(PlantDefinition visualSource, IReadOnlyList<PlantHybridPartAsset> parts, bool inheritedFromLeft, bool inheritedFromRight)
        {
            VisualSource = visualSource;
            // A null list becomes an empty array, so Parts is never null and PrimaryPart can index
            // it safely.
            Parts = parts ?? Array.Empty<PlantHybridPartAsset>();
            InheritedFromLeft = inheritedFromLeft;
            InheritedFromRight = inheritedFromRight;
        }

        public PlantDefinition VisualSource { get; }
        public IReadOnlyList<PlantHybridPartAsset> Parts { get; }
        public bool InheritedFromLeft { get; }
        public bool InheritedFromRight { get; }
        public PlantHybridPartAsset PrimaryPart => Parts != null && Parts.Count > 0 ? Parts[0] : null;
        /// <summary>
        /// Valid only with both a visual source plant and at least one inherited part.
        /// </summary>
        public bool IsValid => VisualSource != null && PrimaryPart != null;
    }

    public static class PlantHybridPartInheritanceResolver
    {
        /// <summary>
        /// Builds one role's inherited parts. primaryFromLeft picks which parent is primary. The
        /// secondary parent adds parts only when the settings allow repeated terms and
        /// includeSecondary is true. Without settings, repeated terms are off, so only the
        /// primary's first part is considered.
        /// </summary>
        public static PlantHybridRoleInheritance Resolve(
            PlantHybridizationSettings settings,
            PlantDefinition left,
            PlantDefinition right,
            PlantHybridPartKind kind,
            bool primaryFromLeft,
            bool includeSecondary)
        {
            PlantDefinition primarySource = primaryFromLeft ? left : right;
            PlantDefinition secondarySource = primaryFromLeft ? right : left;
            bool repeatedTerms = settings != null && settings.AllowRepeatedTerms;
            List<PlantHybridPartAsset> combined = new List<PlantHybridPartAsset>();
            // With repeated terms off, only the primary parent's first part is taken. If that
            // entry is null, nothing is added from the primary.
            AddRoleParts(combined, primarySource, kind, repeatedTerms);
            if (repeatedTerms && includeSecondary)
            {
                AddRoleParts(combined, secondarySource, kind, true);
            }

            // Normalizing can put a secondary part in slot 0 when it outranks a primary part with
            // the same function. That is why the visual source is decided after this step.
            NormalizeDominantTerms(combined);
            // The visual comes from the parent whose own list holds the first retained part. For
            // example, if the secondary's rarer head replaced the primary's, the secondary parent
            // supplies the visual.
            PlantDefinition visual = ContainsReference(primarySource?.GetHybridPartAssets(kind), combined.Count > 0 ? combined[0] : null) ? primarySource : secondarySource;
            // Checks by reference, so an asset shared by both parents marks both sides as
            // contributing.
            bool fromLeft = ContainsAny(left?.GetHybridPartAssets(kind), combined);
            bool fromRight = ContainsAny(right?.GetHybridPartAssets(kind), combined);
            return new PlantHybridRoleInheritance(visual, combined.ToArray(), fromLeft, fromRight);
        }

        /// <summary>
        /// Works in place. It drops null entries and keeps one part per function, with the rarest
        /// in the earliest slot. Rarity is compared by enum order, and a tie keeps the earlier
        /// part. For example, [A fire Common, B heal Rare, C fire Epic] becomes [C, B].
        /// </summary>
        public static void NormalizeDominantTerms(List<PlantHybridPartAsset> parts)
        {
            if (parts == null)
            {
                return;
            }

            for (int primary = 0; primary < parts.Count; primary++)
            {
                PlantHybridPartAsset current = parts[primary];
                if (current == null)
                {
                    // The post-decrement moves the index back after the removal, so the element
                    // that shifts into this slot is examined on the next pass.
                    parts.RemoveAt(primary--);
                    continue;
                }

                // Scanning from the end lets RemoveAt(secondary) run without skipping elements
                // that are still unchecked. It also never moves the entries before the primary
                // slot.
                for (int secondary = parts.Count - 1; secondary > primary; secondary--)
                {
                    PlantHybridPartAsset candidate = parts[secondary];
                    if (!HasSameFunction(current, candidate))
                    {
                        continue;
                    }

                    // Only a strictly higher rarity replaces the kept part. Later candidates are
                    // then compared against the new holder.
                    if (candidate.Rarity > current.Rarity)
                    {
                        parts[primary] = candidate;
                        current = candidate;
                    }

                    parts.RemoveAt(secondary);
                }
            }
        }

        /// <summary>
        /// Null inputs or different kinds never match. Heads match only when both the enemy and the
        /// friendly effect types are equal.
        /// </summary>
        public static bool HasSameFunction(PlantHybridPartAsset a, PlantHybridPartAsset b)
        {
            if (a == null || b == null || a.Kind != b.Kind)
            {
                return false;
            }

            if (a.Kind == PlantHybridPartKind.Head)
            {
                return a.Effect != null && b.Effect != null && a.Effect.EnemyEffectType == b.Effect.EnemyEffectType && a.Effect.FriendlyEffectType == b.Effect.FriendlyEffectType;
            }

            if (a.Kind == PlantHybridPartKind.Body)
            {
                return a.Trigger != null && b.Trigger != null && a.Trigger.Type == b.Trigger.Type;
            }

            // Roots, and any kind other than head or body, are compared by range type. A part
            // whose matching configuration is null never matches.
            return a.Range != null && b.Range != null && a.Range.Type == b.Range.Type;
        }

        private static void AddRoleParts(ICollection<PlantHybridPartAsset> target, PlantDefinition source, PlantHybridPartKind kind, bool includeAll)
        {
            IReadOnlyList<PlantHybridPartAsset> parts = source?.GetHybridPartAssets(kind);
            if (parts == null || parts.Count == 0)
            {
                return;
            }

            // Takes either every entry or only the first. Null entries are skipped in both cases,
            // so the count of added parts can be smaller.
            int count = includeAll ? parts.Count : 1;
            for (int index = 0; index < count; index++)
            {
                if (parts[index] != null)
                {
                    target.Add(parts[index]);
                }
            }
        }

        /// <summary>
        /// Uses reference equality, so two distinct assets with identical data do not count as the
        /// same part.
        /// </summary>
        private static bool ContainsReference(IReadOnlyList<PlantHybridPartAsset> parts, PlantHybridPartAsset target)
        {
            for (int index = 0; parts != null && index < parts.Count; index++)
            {
                if (ReferenceEquals(parts[index], target))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as any part in the parent's list is one of the retained parts. A null list
        /// on either side gives false.
        /// </summary>
        private static bool ContainsAny(IReadOnlyList<PlantHybridPartAsset> source, IReadOnlyList<PlantHybridPartAsset> retained)
        {
            for (int sourceIndex = 0; source != null && sourceIndex < source.Count; sourceIndex++)
            {
                for (int retainedIndex = 0; retained != null && retainedIndex < retained.Count; retainedIndex++)
                {
                    if (ReferenceEquals(source[sourceIndex], retained[retainedIndex]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
