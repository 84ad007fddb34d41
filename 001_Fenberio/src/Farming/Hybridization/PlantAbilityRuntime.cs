/*
 * Defines the context handed to ability modules and the ScriptableObject base classes for trigger,
 * range and effect modules. It also defines the component that binds a range module to a plant
 * runtime. A context is built from the runtime plus an optional instigator, attack, amount and
 * trigger target. Range modules fill a mutable target list, effect modules receive a read-only
 * list of targets, and all three base classes share the same display-name and summary formatting.
 * The range component gates target collection on its own state and, when allowed, installs a
 * line-based radius preview.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>把技能模块挂到装备者身上所需的上下文。</summary>
    public sealed class PlantAbilityContext
    {
        /// <summary>
        /// A null runtime gives a null Source, and a negative triggerAmount is clamped, so -5
        /// becomes 0.
        /// </summary>
        internal PlantAbilityContext(PlantHybridRuntime runtime, CharacterHealth instigator = null, CharacterAttack instigatorAttack = null, float triggerAmount = 0f, CharacterHealth triggerTarget = null)
        {
            Runtime = runtime;
            Source = runtime != null ? runtime.Source : null;
            Instigator = instigator;
            InstigatorAttack = instigatorAttack;
            TriggerTarget = triggerTarget;
            TriggerAmount = Mathf.Max(0f, triggerAmount);
        }

        public PlantHybridRuntime Runtime { get; }
        public PlantInstance Source { get; }
        /// <summary>
        /// Null when there is no Source, so modules must check it before use.
        /// </summary>
        public CharacterHealth SourceHealth => Source != null ? Source.Health : null;
        public CharacterHealth Instigator { get; }
        public CharacterAttack InstigatorAttack { get; }
        public CharacterHealth TriggerTarget { get; }
        public float TriggerAmount { get; }
    }

    public abstract class PlantAbilityTriggerModule : ScriptableObject, IPlantAbilityTriggerModule
    {
        /// <summary>
        /// The description only feeds BuildSummary.
        /// </summary>
        [SerializeField, Tooltip("策划备注；真正的触发规则由下方参数决定。"), TextArea(2, 4)]
        private string description;

        protected abstract string ModuleTypeName { get; }
        protected abstract string ConfigurationGuideText { get; }
        public string ModuleType => ModuleTypeName;
        public string ConfigurationGuide => ConfigurationGuideText;
        /// <summary>
        /// A blank or whitespace-only display name falls back to the asset name, and any other name
        /// is trimmed.
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : name;
        [SerializeField, Tooltip("仅用于 UI 和调试显示，不决定触发逻辑。")]
        private string displayName = "触发器";
        /// <summary>
        /// Defaults for subclasses to override: an interval of 1, a single trigger and a repeat
        /// interval of 0.
        /// </summary>
        public virtual float TriggerInterval => 1f;
        public virtual int TriggerCount => 1;
        public virtual float RepeatInterval => 0f;

        public abstract IPlantAbilityTriggerRuntime CreateRuntime(PlantHybridRuntime runtime);

        /// <summary>
        /// Returns the display name alone, or the name, a full-width colon and the trimmed
        /// description.
        /// </summary>
        public virtual string BuildSummary()
        {
            return string.IsNullOrWhiteSpace(description)
                ? DisplayName
                : DisplayName + "：" + description.Trim();
        }
    }

    public abstract class PlantAbilityRangeModule : ScriptableObject, IPlantAbilityRangeModule
    {
        [SerializeField, Tooltip("策划备注；真正的范围由具体范围器参数决定。"), TextArea(2, 4)]
        private string description;

        [SerializeField, Tooltip("仅用于 UI 和调试显示，不决定选择目标的逻辑。")]
        private string displayName = "范围器";

        /// <summary>
        /// Preview settings are hidden from the inspector, and the line width getter floors them at
        /// 0.001.
        /// </summary>
        [SerializeField, HideInInspector]
        private Color previewColor = new Color(0.3f, 1f, 0.45f, 0.45f);
        [SerializeField, HideInInspector]
        private Material previewMaterial;
        [SerializeField, HideInInspector]
        private float previewLineWidth = 0.035f;

        protected abstract string ModuleTypeName { get; }
        protected abstract string ConfigurationGuideText { get; }
        public string ModuleType => ModuleTypeName;
        public string ConfigurationGuide => ConfigurationGuideText;
        public string DisplayName => !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : name;
        public Material PreviewMaterial => previewMaterial;
        public Color PreviewColor => previewColor;
        public float PreviewLineWidth => Mathf.Max(0.001f, previewLineWidth);
        public abstract int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets);

        public virtual string BuildSummary()
        {
            return string.IsNullOrWhiteSpace(description)
                ? DisplayName
                : DisplayName + "：" + description.Trim();
        }

        /// <summary>
        /// Adds only non-null, living targets that are not yet in the list, and reports whether one
        /// was added. Contains makes each call linear in the list length.
        /// </summary>
        protected static bool AddTarget(List<CharacterHealth> targets, CharacterHealth target)
        {
            if (targets == null || target == null || !target.IsAlive || targets.Contains(target))
            {
                return false;
            }

            targets.Add(target);
            return true;
        }
    }

    public abstract class PlantAbilityEffectModule : ScriptableObject, IPlantAbilityEffectModule
    {
        [SerializeField, Tooltip("仅用于 UI 和调试显示，不决定效果逻辑。")]
        private string displayName = "效果器";

        [SerializeField, Tooltip("策划备注；效果强度由头部 SO 的“效果强度”决定。"), TextArea(2, 4)]
        private string description;

        protected abstract string ModuleTypeName { get; }
        protected abstract string ConfigurationGuideText { get; }
        public string ModuleType => ModuleTypeName;
        public string ConfigurationGuide => ConfigurationGuideText;
        public string DisplayName => !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : name;

        public abstract int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets);

        public virtual string BuildSummary()
        {
            return string.IsNullOrWhiteSpace(description)
                ? DisplayName
                : DisplayName + "：" + description.Trim();
        }
    }

    /// <summary>特殊范围器部件；数值由对应 SO 解释，生命周期归技能头部管理。</summary>
    [AddComponentMenu("Fenberio/Farming/Runtime/Plant Ability Range")]
    public sealed class PlantAbilityRangeComponent : MonoBehaviour
    {
        private IPlantAbilityRangeModule configuration;
        private PlantHybridRuntime owner;
        /// <summary>
        /// Defaults to true, and the two-argument Configure keeps the preview on.
        /// </summary>
        private bool installPreview = true;

        public IPlantAbilityRangeModule Configuration => configuration;
        public PlantHybridRuntime Owner => owner;

        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityRangeModule valueConfiguration)
        {
            Configure(abilityOwner, valueConfiguration, true);
        }

        /// <summary>
        /// Calling it again re-runs preview installation for the new configuration.
        /// </summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityRangeModule valueConfiguration, bool valueInstallPreview)
        {
            owner = abilityOwner;
            configuration = valueConfiguration;
            installPreview = valueInstallPreview;
            // Disabled with a null configuration, so CollectTargets clears the list and returns 0.
            enabled = configuration != null;
            InstallRangePreview();
        }

        public int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets)
        {
            // Every failed gate clears the list, so targets from an earlier call are not left in
            // it.
            if (!isActiveAndEnabled || owner == null || configuration == null)
            {
                targets?.Clear();
                return 0;
            }

            return configuration.CollectTargets(context, targets);
        }

        private void InstallRangePreview()
        {
            // Skips when the preview is turned off or the owner hides it. A null owner gets past
            // this check but fails hasRadiusRange below.
            if (!installPreview || (owner != null && !owner.ShowRangePreview))
            {
                return;
            }

            var preview = GetComponent<PlantEffectRangePreview>();
            var rangeConfiguration = configuration as PlantAbilityRangeConfiguration;
            bool hasRadiusRange = owner != null && owner.ShowRangePreview
                && rangeConfiguration != null && rangeConfiguration.HasRadiusRange;
            // An existing preview is disabled rather than removed, so it can be re-enabled by a
            // later Configure.
            if (!hasRadiusRange)
            {
                if (preview != null)
                {
                    preview.enabled = false;
                }

                return;
            }

            // Reuses the attack visual that the existing preview already holds, and builds one
            // only when that is missing.
            CharacterAttackVisual lineRenderer = preview != null ? preview.AttackVisual : null;
            if (lineRenderer == null && rangeConfiguration != null && rangeConfiguration.HasRadiusRange)
            {
                var attackLine = GetComponent<LineRenderer>();
                if (attackLine == null)
                {
                    attackLine = gameObject.AddComponent<LineRenderer>();
                }

                // Sets up a closed loop in local space, so the ring moves with this object, and
                // leaves it disabled here.
                attackLine.useWorldSpace = false;
                attackLine.loop = true;
                attackLine.widthMultiplier = rangeConfiguration.PreviewLineWidth;
                attackLine.startColor = rangeConfiguration.PreviewColor;
                attackLine.endColor = rangeConfiguration.PreviewColor;
                attackLine.numCornerVertices = 2;
                if (rangeConfiguration.PreviewMaterial != null)
                {
                    attackLine.sharedMaterial = rangeConfiguration.PreviewMaterial;
                }

                attackLine.enabled = false;

                // The attack visual is reused or added, then handed to the preview in place of the
                // raw line.
                var attackVisual = GetComponent<CharacterAttackVisual>();
                if (attackVisual == null)
                {
                    attackVisual = gameObject.AddComponent<CharacterAttackVisual>();
                }

                lineRenderer = attackVisual;
            }

            if (preview == null)
            {
                preview = gameObject.AddComponent<PlantEffectRangePreview>();
            }

            preview.enabled = true;
            // Passes a null source when there is no owner.
            preview.Configure(owner != null ? owner.Source : null, lineRenderer, owner);
        }
    }
}
