/*
 * Runs a mature planted plant's periodic friendly effect, which is healing for now. While
 * simulation is not gated, Update counts a cooldown down. At zero it reads the current stage
 * definition and heals plants inside that stage's grid shape. This timer path skips plants whose
 * definition has configured hybrid parts. TryApplyExternalEffect instead takes a stage definition
 * from the caller and relies on the caller's own timing. Successful heals are reported through
 * EffectPerformed and a debug log. GM debug text and a selection gizmo show the configuration and
 * the covered plots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Managers;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlantInstance))]
    [AddComponentMenu("Fenberio/Farming/Plant Friendly Effect")]
    /// <summary>
    /// 成熟植物的友方效果。
    /// 目前支持周期性治疗作用范围内的植物。
    /// </summary>
    public sealed class PlantFriendlyEffect : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("References")]
        [SerializeField]
        private PlantInstance source;

        [SerializeField]
        private CharacterEffectPopup effectPopup;

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new();

        /// <summary>
        /// Reused buffer that PlantGridTargetResolver.CollectPlants refills on every heal pass.
        /// </summary>
        private readonly List<PlantInstance> targets = new List<PlantInstance>();
        /// <summary>
        /// Seconds until the timer path tries again. It is reset to the stage interval whenever a
        /// stage definition passes its timing check, whether or not anyone was healed.
        /// </summary>
        private float cooldown;
        /// <summary>
        /// Reset to 0 at the start of each heal pass. It then counts targets whose Heal call
        /// returned true.
        /// </summary>
        private int lastAffectedCount;

        public PlantInstance Source => source;

        /// <summary>
        /// Raised only when at least one plant was healed, with the number healed.
        /// </summary>
        public event Action<PlantFriendlyEffect, int> EffectPerformed;

        public float CooldownRemaining => cooldown;

        public int LastAffectedCount => lastAffectedCount;

        public int GMDebugPriority => 116;

        public string GMDebugTitle => $"{name} (Plant Friendly Effect)";

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        private void Update()
        {
            // While the gate is blocked the cooldown is frozen as well.
            if (GameplaySimulationGate.IsBlocked)
            {
                return;
            }

            cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);

            if (cooldown > 0f)
            {
                return;
            }

            // If this returns early for a missing definition or disallowed timing, the cooldown
            // stays at 0 and the check repeats every frame.
            TryApplyConfiguredEffect();
        }

        /// <summary>
        /// 如果旧植物定义或本地状态效果配置了友方治疗，则立即检查并执行。
        /// 如果面向组合的植物已配置杂交部件，则保持静默，让新的运行时信号接管。
        /// </summary>
        public bool TryApplyConfiguredEffect()
        {
            ResolveReferences();

            if (!TryGetDefinition(out var definition))
            {
                return false;
            }

            // Outside allowed timing the cooldown is not reset, so the next frame checks again.
            if (!IsTimingAllowed(definition))
            {
                return false;
            }

            // The cooldown is set before applying, so the interval starts even if nobody is
            // healed. An interval of 0 makes the effect try every unblocked frame.
            cooldown = definition.FriendlyEffectInterval;
            return ApplyEffect(definition);
        }

        /// <summary>
        /// 应用由植物状态效果提供的独立友方效果。
        /// Context 中的计时器决定执行间隔。
        /// </summary>
        public bool TryApplyExternalEffect(PlantStageDefinition definition)
        {
            ResolveReferences();

            // This path does not check configured hybrid parts or the cooldown. It does require
            // the definition itself to allow a friendly effect.
            if (source == null || source.IsWild || !source.IsMature || !source.IsAlive ||
                definition == null || !definition.CanApplyFriendlyEffect ||
                !IsTimingAllowed(definition))
            {
                return false;
            }

            // Returns true once the effect was attempted, even if no plant was actually healed.
            ApplyEffect(definition);
            return true;
        }

        private bool ApplyEffect(PlantStageDefinition definition)
        {
            // Any type other than Heal does nothing and returns false.
            return definition.FriendlyEffectType == PlantFriendlyEffectType.Heal &&
                   ApplyHealing(definition);
        }

        private static bool IsTimingAllowed(PlantStageDefinition definition)
        {
            // Because && binds tighter than ||, timing is allowed when the effect is not
            // NightOnly, or when a TimeController exists and reports night. Without a
            // TimeController, NightOnly effects never run.
            return definition.FriendlyEffectTiming != PlantEffectTiming.NightOnly ||
                   TimeController.Instance != null && TimeController.Instance.IsNight;
        }

        private bool ApplyHealing(PlantStageDefinition definition)
        {
            PlantGridTargetResolver.CollectPlants(
                source,
                definition.FriendlyRangeShape,
                targets
            );

            lastAffectedCount = 0;

            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                var health = target != null ? target.Health : null;

                if (health == null)
                {
                    continue;
                }

                // Only targets whose Heal call reports success are counted and get an effect
                // prefab.
                if (!health.Heal(definition.FriendlyEffectValue))
                {
                    continue;
                }

                lastAffectedCount++;

                // The prefab is spawned at the target's position with no rotation and no parent.
                if (definition.FriendlyEffectPrefab != null)
                {
                    Instantiate(
                        definition.FriendlyEffectPrefab,
                        target.transform.position,
                        Quaternion.identity
                    );
                }
            }

            // No sound, event or log when nothing was healed.
            if (lastAffectedCount <= 0)
            {
                return false;
            }

            SoundManager.TryPlaySfx(definition.FriendlyEffectSound);

            EffectPerformed?.Invoke(this, lastAffectedCount);

            debug.Log(
                this,
                "PlantFriendlyEffect",
                $"{source.name} healed {lastAffectedCount} allied plants for {definition.FriendlyEffectValue:F1}."
            );

            return true;
        }

        private bool TryGetDefinition(out PlantStageDefinition stageDefinition)
        {
            stageDefinition = null;

            // The timer and gizmo paths stop for wild, immature, dead or undefined plants, and for
            // definitions with configured hybrid parts.
            if (
                source == null ||
                source.IsWild ||
                !source.IsMature ||
                !source.IsAlive ||
                source.Definition == null ||
                source.Definition.HasConfiguredHybridParts
            )
            {
                return false;
            }

            // Uses the stage matching the plant's current stage, which must allow a friendly
            // effect.
            stageDefinition = source.Definition.GetStage(source.Stage);

            return stageDefinition != null && stageDefinition.CanApplyFriendlyEffect;
        }

        private void ResolveReferences()
        {
            if (source == null)
            {
                source = GetComponent<PlantInstance>();
            }

            if (effectPopup == null)
            {
                effectPopup = GetComponent<CharacterEffectPopup>();
            }
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Plant Friendly Effect]");

            // Reads the current stage without the wild, maturity or hybrid checks, so it also
            // reports plants the timer path skips.
            var stageDefinition = source != null && source.Definition != null
                ? source.Definition.GetStage(source.Stage)
                : null;

            builder.Append("Type: ")
                .AppendLine(
                    stageDefinition != null
                        ? stageDefinition.FriendlyEffectType.ToString()
                        : "none"
                );

            builder.Append("Shape: ")
                .AppendLine(
                    stageDefinition != null
                        ? stageDefinition.FriendlyRangeShape.ToString()
                        : "none"
                );

            builder.Append("Cooldown: ")
                .AppendLine(cooldown.ToString("F2"));

            builder.Append("Last affected: ")
                .AppendLine(lastAffectedCount.ToString());
        }

        /// <summary>
        /// Uses the same eligibility as the timer path, so nothing is drawn for hybrid-configured
        /// or immature plants.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            ResolveReferences();

            if (!TryGetDefinition(out var stageDefinition))
            {
                return;
            }

            var cells = new List<FarmPlot>();

            PlantGridTargetResolver.CollectPlots(
                source,
                stageDefinition.FriendlyRangeShape,
                cells
            );

            Gizmos.color = new Color(0.35f, 1f, 0.45f, 0.8f);

            // Falls back to a one-unit cell when no LandGrid exists.
            var cellSize = LandGrid.Instance != null
                ? LandGrid.Instance.CellSize
                : 1f;

            // On the WorldXZ plane each cell is drawn flat in X and Z. Otherwise it is drawn flat
            // in X and Y, with a thin third axis.
            var verticalPlane = MovementPlaneUtility.ActivePlane ==
                                ExplorationMovementPlane.WorldXZ;

            var diamondSize = verticalPlane
                ? new Vector3(cellSize, 0.02f, cellSize)
                : new Vector3(cellSize, cellSize, 0.02f);

            for (var i = 0; i < cells.Count; i++)
            {
                // Scaling to 0.9 leaves a gap between neighbouring cells. For example, a cell size
                // of 1 draws 0.9-wide boxes.
                Gizmos.DrawWireCube(
                    cells[i].transform.position,
                    diamondSize * 0.9f
                );
            }
        }
    }
}
