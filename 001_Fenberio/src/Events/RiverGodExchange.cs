/*
 * Controls a pickup-style river god in three stages. On enable in Play mode it sinks its moving
 * root by an offset and tweens it back up to the pose it had at enable time, and only then joins
 * the world interaction registry. A successful interaction takes the actor's selected inventory
 * item, rolls a random reward, spawns it as a drop and raises Exchanged. After that it shrinks the
 * root to nothing and destroys itself. The exchanged, emerging, disappearing and
 * interactionRegistered flags decide both CanInteract and registry membership. The treasure-chest
 * reward entry, group and roll types further down are plain serializable data holders.
 */
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.World;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// 河神交换事件。Play 模式自动从起始偏移上浮到最终水面位置。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/River God Exchange")]
    public sealed class RiverGodExchange : MonoBehaviour, IWorldInteractable, IWorldInteractionPriority,
        IWorldInteractionPivotIndicator, IGMDebugInfoProvider, IWorldEventSceneEntity
    {
        [Header("Exchange")]
        // 默认兜底；配置事件时由数据资产接管。
        [SerializeField, HideInInspector] private RandomItemRewardTable randomRewards = new RandomItemRewardTable();
        [SerializeField] private WorldItemRewardDropSettings rewardDrop = new WorldItemRewardDropSettings();
        /// <summary>
        /// The Min attribute only limits Inspector input; GetInteractionDuration clamps again when
        /// the value is read.
        /// </summary>
        [SerializeField, Min(0f)] private float interactionDuration = 0.45f;
        [SerializeField, Tooltip("附近存在多个可交互物时的默认选择优先级；池塘等普通交互物默认为 0。")]
        private int interactionPriority = 100;

        [Header("Pond Placement")]
        [SerializeField, Tooltip("河神相对池塘水面的法线方向偏移。")]
        private float pondSurfaceOffset = 0.08f;

        [Header("Emerge From Water")]
        [SerializeField, Tooltip("实际从水面下升起的节点；未配置时移动河神根节点。")]
        private Transform animatedRoot;
        [SerializeField, Tooltip("相对最终水面位置的起始偏移。")]
        private Vector3 submergedOffset = new Vector3(0f, -0.9f, 0f);
        [SerializeField, Min(0f)] private float emergenceDuration = 0.65f;
        /// <summary>
        /// Sampled with a linear 0..1 progress. Because the result feeds LerpUnclamped, curve
        /// values below 0 or above 1 overshoot past the start or surface pose.
        /// </summary>
        [SerializeField] private AnimationCurve emergenceCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        [SerializeField] private GameObject emergenceEffectPrefab;

        [Header("Disappear")]
        [SerializeField, Min(0.01f)] private float disappearDuration = 0.35f;
        /// <summary>
        /// Spawned at the god's position with identity rotation when an exchange succeeds.
        /// </summary>
        [SerializeField] private GameObject exchangeEffectPrefab;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Once exchanged is true it is never cleared, so a later enable skips the rise and the god
        /// can never be registered again.
        /// </summary>
        private bool exchanged;
        private bool emerging;
        private bool disappearing;
        private bool interactionRegistered;
        private Coroutine emergenceRoutine;
        /// <summary>
        /// Stored so OnDisable can snap an interrupted rise back to the surface pose.
        /// </summary>
        private Vector3 emergenceSurfacePosition;
        private Quaternion emergenceSurfaceRotation;

        [SerializeField, HideInInspector] private WorldEventDefinition worldEvent;

        public event Action<ItemDefinition, RandomItemRewardRoll> Exchanged;

        public Transform InteractionTransform => transform;
        public int InteractionPriority => interactionPriority;
        public int GMDebugPriority => 35;
        public string GMDebugTitle => "河神交换";
        public bool HasExchanged => exchanged;
        public RandomItemRewardTable RandomRewards => randomRewards;
        public WorldItemRewardDropSettings RewardDrop => rewardDrop;
        public float PondSurfaceOffset => pondSurfaceOffset;
        public bool IsEmerging => emerging;
        public float EmergenceDuration => Mathf.Max(0f, emergenceDuration);
        public Vector3 SubmergedOffset => submergedOffset;
        /// <summary>
        /// Without a configured event definition the id falls back to a fixed default.
        /// </summary>
        public string WorldEventId => worldEvent != null ? worldEvent.EventId : "river_god";

        /// <summary>
        /// A null definition clears worldEvent but keeps the current reward table. A non-null one
        /// replaces the table reference with the definition's own table, so later rolls use that
        /// asset's data.
        /// </summary>
        public void ConfigureEvent(WorldEventDefinition definition)
        {
            worldEvent = definition;
            if (definition != null)
            {
                randomRewards = definition.RandomItemRewards;
            }
        }

        /// <summary>
        /// Each enable in Play mode restarts the rise from the current pose; outside Play mode
        /// BeginEmergence registers at once.
        /// </summary>
        private void OnEnable()
        {
            if (!exchanged)
            {
                BeginEmergence();
            }
        }

        private void OnDisable()
        {
            // Stopping the rise puts the transform back at the surface pose. Emerging is cleared so a later
            // enable can start over.
            UnregisterInteraction();
            // A finished rise has already reached the surface, so only a routine that is still
            // running needs the snap back.
            if (emergenceRoutine != null)
            {
                StopCoroutine(emergenceRoutine);
                emergenceRoutine = null;
                Transform moving = animatedRoot != null ? animatedRoot : transform;
                moving.SetPositionAndRotation(emergenceSurfacePosition, emergenceSurfaceRotation);
            }
            emerging = false;
        }

        public string GetInteractionLabel(GameObject actor)
        {
            // If the actor has no inventory or nothing is selected, the generic prompt is shown
            // instead of the item name.
            ItemDefinition sacrifice = ResolveInventory(actor)?.SelectedStack?.Item;
            return sacrifice == null ? "选择任意物品与河神交换" : "交给河神：" + sacrifice.DisplayName;
        }

        public float GetInteractionDuration(GameObject actor)
            => Mathf.Max(0f, interactionDuration);

        /// <summary>
        /// The selected stack is not checked here, so the prompt can appear with nothing selected;
        /// Interact rejects that case.
        /// </summary>
        public bool CanInteract(GameObject actor)
        {
            CharacterInventory inventory = ResolveInventory(actor);
            return !exchanged && !emerging && !disappearing && inventory != null && randomRewards.HasValidReward
                && rewardDrop.IsConfigured;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
            {
                return false;
            }

            CharacterInventory inventory = ResolveInventory(actor);
            // The reward is rolled before anything is consumed, so an empty selection or a failed
            // roll leaves the inventory untouched.
            if (inventory == null || inventory.SelectedStack == null || inventory.SelectedStack.IsEmpty || !randomRewards.TryRoll(out RandomItemRewardRoll reward))
            {
                return false;
            }
            // If consuming fails after a successful roll, that roll is thrown away and nothing is
            // spawned.
            if (!inventory.TryConsumeSelected(out ItemDefinition sacrifice))
            {
                return false;
            }

            // Setting exchanged and leaving the registry come before spawning and raising the
            // event, so any handler that calls CanInteract again gets false.
            exchanged = true;
            UnregisterInteraction();
            // The returned pickup is used only for the log line below; a null result does not stop
            // the exchange.
            WorldPickup pickup = rewardDrop.Spawn(this, reward);
            if (exchangeEffectPrefab != null)
            {
                GameObject effect = Instantiate(exchangeEffectPrefab, transform.position, Quaternion.identity);
                effect.AddComponent<ParticleEffectAutoDestroy>();
            }
            Exchanged?.Invoke(sacrifice, reward);
            debug.Log(this, nameof(RiverGodExchange), $"Exchanged {sacrifice.DisplayName} for {reward.Item.DisplayName} x{reward.Amount}; "
                + $"pickup={(pickup != null ? pickup.name : "missing")}.");
            // Interact still returns true while the shrink runs; the disappearing flag keeps
            // CanInteract false until the object is destroyed.
            BeginDisappear();
            return true;
        }

        /// <summary>
        /// 按池塘数量等概率选择一处水池；同一处池塘尽量从边缘网格等概率选起点，
        /// 避免中心格子总是位于无法靠近的小池塘里。
        /// </summary>
        public bool TryChoosePondSpawnPosition(IReadOnlyList<WaterPond> ponds, System.Random random, out Vector3 position)
        {
            // Returns a position only; the caller has to move the god there. The result is the
            // surface point of one cell plus pondSurfaceOffset.
            position = default;
            if (ponds == null || ponds.Count == 0)
            {
                return false;
            }

            var candidates = new List<WaterPond>(ponds.Count);
            for (int i = 0; i < ponds.Count; i++)
            {
                WaterPond pond = ponds[i];
                // Inactive, disabled, null and cell-less ponds are skipped, so a list made only of
                // those returns false.
                if (pond != null && pond.isActiveAndEnabled && pond.CellCount > 0)
                {
                    candidates.Add(pond);
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }

            // Without a supplied generator the choice is unseeded and cannot be reproduced.
            random ??= new System.Random();
            // Every eligible pond has the same chance whatever its size. With one 2-cell pond and
            // one 40-cell pond, each is picked half the time.
            WaterPond selected = candidates[random.Next(candidates.Count)];
            int selectedIndex = PickReachableBoundaryCell(selected, random);
            Vector2 center = selected.GetShapeCellCenter(selectedIndex);
            // Shape cell centres are 2D. On the XZ plane the second component becomes local z;
            // otherwise it becomes local y with z at 0.
            Vector3 localCenter = selected.OccupiedPlane == Fenberio.Exploration.ExplorationMovementPlane.WorldXZ
                ? new Vector3(center.x, 0f, center.y)
                : new Vector3(center.x, center.y, 0f);
            Vector3 localNormal = selected.OccupiedPlane == Fenberio.Exploration.ExplorationMovementPlane.WorldXZ ? Vector3.up : Vector3.forward;
            // TransformPoint applies the pond's position, rotation and scale to the cell centre.
            // The normal offset is added in world space along world up or forward.
            position = selected.transform.TransformPoint(localCenter) + localNormal * pondSurfaceOffset;
            return true;
        }

        /// <summary>
        /// Returns an index into OccupiedCellOffsets, which GetShapeCellCenter is then given, so
        /// both must use the same cell order. A boundary cell is one missing at least one of its
        /// four orthogonal neighbours. In a solid 3x3 block, the 8 outer cells qualify and the
        /// centre cell does not.
        /// </summary>
        private static int PickReachableBoundaryCell(WaterPond pond, System.Random random)
        {
            IReadOnlyList<Vector2Int> cells = pond.OccupiedCellOffsets;
            // A null list, or a pond with at most one cell, falls back to index 0.
            if (cells == null || cells.Count <= 1)
            {
                return 0;
            }

            // The set is used for fast neighbour lookups. If the list has duplicate offsets, each
            // copy's index can still become a candidate.
            var cellSet = new HashSet<Vector2Int>();
            for (int index = 0; index < cells.Count; index++)
            {
                cellSet.Add(cells[index]);
            }

            var boundaryCandidates = new List<int>();
            Vector2Int[] orthogonal =
            {
                Vector2Int.left,
                Vector2Int.right,
                Vector2Int.up,
                Vector2Int.down,
            };
            for (int index = 0; index < cells.Count; index++)
            {
                for (int direction = 0; direction < orthogonal.Length; direction++)
                {
                    if (!cellSet.Contains(cells[index] + orthogonal[direction]))
                    {
                        boundaryCandidates.Add(index);
                        // The break adds each cell at most once, however many of its sides are
                        // open.
                        break;
                    }
                }
            }

            return boundaryCandidates.Count > 0
                ? boundaryCandidates[random.Next(boundaryCandidates.Count)]
                : random.Next(cells.Count);
        }

        /// <summary>
        /// Only writes the state flags, the priority and the reward count; Rewards must be non-null
        /// here.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[River God]");
            builder.Append("Exchanged: ").AppendLine(exchanged ? "yes" : "no");
            builder.Append("Emerging: ").AppendLine(emerging ? "yes" : "no");
            builder.Append("Interaction priority: ").AppendLine(interactionPriority.ToString());
            builder.Append("Reward options: ").AppendLine(randomRewards.Rewards.Count.ToString());
        }

        /// <summary>
        /// Pose at enable time is read from animatedRoot when one is assigned, else from the god's
        /// own transform.
        /// </summary>
        private void BeginEmergence()
        {
            Transform moving = animatedRoot != null ? animatedRoot : transform;
            // The transform's pose at enable time is taken as the final surface pose, so it must
            // already sit at the water position. An interrupted rise is snapped back to the surface
            // on disable, so re-enabling starts from the same surface pose.
            Vector3 surfacePosition = moving.position;
            Quaternion surfaceRotation = moving.rotation;
            // Outside Play mode no coroutine is started, so the god stays at the surface and
            // registers immediately.
            if (!Application.isPlaying)
            {
                moving.SetPositionAndRotation(surfacePosition, surfaceRotation);
                emerging = false;
                RegisterInteraction();
                return;
            }

            emerging = true;
            UnregisterInteraction();
            // The root is placed at the submerged pose before the first frame, so it never shows
            // at the surface before rising.
            moving.SetPositionAndRotation(surfacePosition + submergedOffset, surfaceRotation);
            // The splash uses the surface pose rather than the submerged start.
            SpawnEmergenceEffect(surfacePosition, surfaceRotation);
            // A rise still running is stopped first, so two coroutines never move the same
            // transform.
            if (emergenceRoutine != null)
            {
                StopCoroutine(emergenceRoutine);
            }
            emergenceSurfacePosition = surfacePosition;
            emergenceSurfaceRotation = surfaceRotation;
            emergenceRoutine = StartCoroutine(EmergeRoutine(moving, surfacePosition, surfaceRotation));
        }

        /// <summary>
        /// Uses unscaledDeltaTime, so the rise still plays when Time.timeScale is 0. With duration
        /// 0.65 and 0.325 s elapsed, the linear progress is 0.5. The default curve keeps it at 0.5,
        /// so the root sits halfway from -0.9 to the surface, at -0.45.
        /// </summary>
        private IEnumerator EmergeRoutine(Transform moving, Vector3 surfacePosition, Quaternion surfaceRotation)
        {
            Vector3 from = surfacePosition + submergedOffset;
            float duration = Mathf.Max(0f, emergenceDuration);
            // With zero duration the loop is skipped and the snap runs inside StartCoroutine, on
            // the same frame the rise began.
            if (duration > 0f)
            {
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    float linear = Mathf.Clamp01(elapsed / duration);
                    float eased = emergenceCurve != null && emergenceCurve.length > 0
                        ? emergenceCurve.Evaluate(linear)
                        : linear;
                    moving.position = Vector3.LerpUnclamped(from, surfacePosition, eased);
                    // Rotation is held at the surface rotation on every frame; only position is
                    // animated.
                    moving.rotation = surfaceRotation;
                    yield return null;
                }
            }

            moving.SetPositionAndRotation(surfacePosition, surfaceRotation);
            emergenceRoutine = null;
            emerging = false;
            // An exchange or disappearance that started mid-rise keeps the god out of the
            // registry.
            if (!exchanged && !disappearing)
            {
                RegisterInteraction();
            }
        }

        /// <summary>
        /// Repeated calls register the god only once, and calls made while it is rising, exchanged
        /// or vanishing are ignored.
        /// </summary>
        private void RegisterInteraction()
        {
            if (interactionRegistered || emerging || exchanged || disappearing)
            {
                return;
            }
            WorldInteractionRegistry.Register(this);
            interactionRegistered = true;
        }

        /// <summary>
        /// Safe to call repeatedly; it only calls the registry if this component registered itself.
        /// </summary>
        private void UnregisterInteraction()
        {
            if (!interactionRegistered)
            {
                return;
            }
            WorldInteractionRegistry.Unregister(this);
            interactionRegistered = false;
        }

        /// <summary>
        /// A prefab splash gets ParticleEffectAutoDestroy. Without a prefab, a one-shot particle
        /// object is built in code, and its stopAction destroys it after playback.
        /// </summary>
        private void SpawnEmergenceEffect(Vector3 position, Quaternion rotation)
        {
            if (emergenceEffectPrefab != null)
            {
                GameObject effect = Instantiate(emergenceEffectPrefab, position, rotation);
                effect.AddComponent<ParticleEffectAutoDestroy>();
                return;
            }

            var effectObject = new GameObject("RiverGodWaterEmergenceEffect");
            effectObject.transform.SetPositionAndRotation(position, rotation);
            ParticleSystem particles = effectObject.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.duration = 0.5f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.17f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.82f, 1f, 0.85f),
                new Color(0.9f, 0.98f, 1f, 0.95f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.12f;
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = particles.emission;
            // The emission rate is zero, so the single burst of 22 particles at time 0 is the only
            // output.
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 22) });
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.38f;
            shape.radiusThickness = 0.35f;
            var particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
            // The high sorting order draws the splash above sprites that use default ordering.
            particleRenderer.sortingOrder = 100;
            particles.Play(true);
        }

        /// <summary>
        /// The disappearing flag makes this run once, even if Interact is re-entered.
        /// </summary>
        private void BeginDisappear()
        {
            if (disappearing)
            {
                return;
            }
            disappearing = true;
            // Outside Play mode the object is only deactivated, not destroyed.
            if (!Application.isPlaying)
            {
                gameObject.SetActive(false);
                return;
            }
            StartCoroutine(DisappearRoutine());
        }

        /// <summary>
        /// Scales linearly from the starting scale down to zero. With 0.35 s and 0.175 s elapsed, t
        /// is 0.5 and the scale is halved. The 0.001 minimum step ends the loop even when unscaled
        /// delta time is zero. The whole GameObject is destroyed, even when animatedRoot is a
        /// child.
        /// </summary>
        private IEnumerator DisappearRoutine()
        {
            Transform target = animatedRoot != null ? animatedRoot : transform;
            Vector3 initialScale = target.localScale;
            float elapsed = 0f;
            while (elapsed < disappearDuration)
            {
                elapsed += Mathf.Max(0.001f, Time.unscaledDeltaTime);
                float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, disappearDuration));
                target.localScale = initialScale * (1f - t);
                yield return null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Looks on the actor first, then walks up its parents; a null actor gives null.
        /// </summary>
        private static CharacterInventory ResolveInventory(GameObject actor)
        {
            if (actor == null)
            {
                return null;
            }
            CharacterInventory inventory = actor.GetComponent<CharacterInventory>();
            return inventory != null ? inventory : actor.GetComponentInParent<CharacterInventory>();
        }
    }

    [Serializable]
    public sealed class TreasureChestRewardEntry
    {
        [SerializeField] private TreasureChestRewardType type;
        [SerializeField] private ItemDefinition item;
        [SerializeField, Min(1)] private int amount = 1;
        [SerializeField, Tooltip("种子的名称、图标和堆叠上限均由该植物命中的三部件映射生成。")]
        private Fenberio.Farming.PlantDefinition seedPlant;

        public TreasureChestRewardType Type => type;
        /// <summary>
        /// A Seed entry uses the plant's seed item and ignores the item field; every other type,
        /// Coins included, returns the item field.
        /// </summary>
        public ItemDefinition Item => !IsSeed ? item :
            seedPlant != null ? seedPlant.SeedItem : null;
        public int Amount => Mathf.Max(1, amount);
        /// <summary>
        /// Coins are valid with no item; Item and Seed entries need Item to resolve to non-null.
        /// </summary>
        public bool IsValid => type == TreasureChestRewardType.Coins || Item != null;
        private bool IsItem => type == TreasureChestRewardType.Item;
        private bool IsSeed => type == TreasureChestRewardType.Seed;

        public TreasureChestRewardEntry() { }

        /// <summary>
        /// This constructor never sets seedPlant, so a Seed entry built here has a null Item and
        /// IsValid is false.
        /// </summary>
        public TreasureChestRewardEntry(TreasureChestRewardType rewardType, int rewardAmount, ItemDefinition definition = null)
        {
            type = rewardType;
            item = definition;
            amount = Mathf.Max(1, rewardAmount);
        }
    }

    [Serializable]
    public sealed class TreasureChestRewardGroup
    {
        [SerializeField] private string displayName = "奖励组";
        [SerializeField] private List<TreasureChestRewardEntry> rewards = new List<TreasureChestRewardEntry>();

        /// <summary>
        /// A blank or whitespace name falls back to the default label; other names are trimmed.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? "奖励组" : displayName.Trim();
        public IReadOnlyList<TreasureChestRewardEntry> Rewards => rewards;

        /// <summary>
        /// True as soon as one non-null valid entry is found; a null or all-invalid list gives
        /// false.
        /// </summary>
        public bool HasValidReward
        {
            get
            {
                if (rewards == null)
                {
                    return false;
                }
                for (int index = 0; index < rewards.Count; index++)
                {
                    if (rewards[index] != null && rewards[index].IsValid)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public TreasureChestRewardGroup() { }

        /// <summary>
        /// Entries are copied into a new list, so later changes to the source do not reach the
        /// group; null gives an empty list.
        /// </summary>
        public TreasureChestRewardGroup(string groupName, IEnumerable<TreasureChestRewardEntry> entries)
        {
            displayName = string.IsNullOrWhiteSpace(groupName) ? "奖励组" : groupName.Trim();
            rewards = entries != null
                ? new List<TreasureChestRewardEntry>(entries)
                : new List<TreasureChestRewardEntry>();
        }
    }

    /// <summary>
    /// Immutable result of one chest reward roll; Amount is clamped to at least 1, the same rule
    /// the entries use.
    /// </summary>
    public readonly struct TreasureChestRewardRoll
    {
        public TreasureChestRewardType Type { get; }
        public ItemDefinition Item { get; }
        public int Amount { get; }

        public TreasureChestRewardRoll(TreasureChestRewardType type, ItemDefinition item, int amount)
        {
            Type = type;
            Item = item;
            Amount = Mathf.Max(1, amount);
        }
    }

}
