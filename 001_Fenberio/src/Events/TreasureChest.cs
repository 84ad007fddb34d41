/*
 * Runs a one-shot overworld chest as a Unity component. It can fall from the sky to a landing
 * point, is opened by an actor that has a CharacterInventory, and then releases its rewards. While
 * it is neither opened nor arriving, it registers itself with WorldInteractionRegistry. Opening
 * starts one coroutine chain: shake, open effect, lid swing, rewards released part way through,
 * then a sink into the ground, navigation unblocking and destruction. Rewards are rolled lazily
 * and cached in rewardRolls, so RollRewards and the spawn path see the same result.
 * ConfigureContent clears that cache, so it has to be called before the first roll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// A one-time interactable overworld chest. It can be placed in a scene or
    /// spawned by a world event and despawns after a successful opening.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Treasure Chest")]
    public sealed class TreasureChest : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider, IWorldEventSceneEntity
    {
        /// <summary>
        /// Set through ConfigureEvent. A null value means the chest was not supplied by a world
        /// event, which MarkSceneAuthoredChestOpened depends on.
        /// </summary>
        [SerializeField] [HideInInspector]
        private WorldEventDefinition worldEvent;
        [SerializeField] private Transform dropParent;
        [SerializeField] private Transform rewardOrigin;
        /// <summary>
        /// Read only when no entry in ActiveRewardGroups has a valid reward. A non-null table alone
        /// is enough to make the chest interactable.
        /// </summary>
        [SerializeField]
        [Tooltip("仅当随机奖励组为空时使用，用于兼容旧宝箱内容。")]
        private LootTable lootTable;
        [SerializeField] private WorldPickup itemPickupPrefab;
        [SerializeField] private WorldPickup coinPickupPrefab;
        /// <summary>
        /// Ignored while runtimeContent holds a valid reward, because ActiveRewardGroups then
        /// returns the runtime content's groups instead.
        /// </summary>
        [SerializeField]
        [Tooltip("每次生成/打开宝箱时，从所有有效组中等概率随机一组；选中组内的全部奖励都会爆出。")]
        private List<TreasureChestRewardGroup> rewardGroups = new List<TreasureChestRewardGroup>();
        /// <summary>
        /// A local-space offset passed through TransformPoint, so it follows the chest's rotation
        /// and scale. Used only when rewardOrigin is unassigned.
        /// </summary>
        [SerializeField] private Vector3 rewardOriginOffset = new Vector3(0f, 0.72f, 0f);
        [SerializeField]
        [Tooltip("留空时震动整个宝箱；也可以指定只包含宝箱模型的子节点。")]
        private Transform shakeTarget;
        [SerializeField] [Min(0f)] private float shakeDuration = 0.32f;
        [SerializeField] [Min(0f)] private float shakeDistance = 0.06f;
        [SerializeField] [Min(0f)] private float shakeFrequency = 22f;
        [SerializeField] private Transform lid;
        /// <summary>
        /// Applied on top of the captured closed rotation rather than as an absolute rotation, so a
        /// lid authored at any angle swings by this delta.
        /// </summary>
        [SerializeField] private Vector3 openedLidLocalEuler = new Vector3(-105f, 0f, 0f);
        [SerializeField] [Min(0f)] private float openDuration = 0.45f;
        /// <summary>
        /// The curve peaks at 1.08 around 72% of the open time, and SetLidOpenAmount interpolates
        /// unclamped. The lid therefore swings about 8% past its open pose and then settles back.
        /// </summary>
        [SerializeField] private AnimationCurve openCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.72f, 1.08f),
            new Keyframe(1f, 1f));
        [SerializeField] private GameObject openEffectPrefab;
        [SerializeField]
        [Tooltip("宝箱 prefab 内的特效节点。留空时自动查找名为 jinguang 的子节点。初始化时会强制停播并隐藏，开箱后再播放。")]
        private GameObject embeddedOpenEffect;
        [SerializeField] private GameObject closedVisual;
        [SerializeField] private GameObject openedVisual;
        [SerializeField] [Min(0f)] private float arrivalHeight = 7f;
        [SerializeField] [Min(0f)] private float arrivalDuration = 3.5f;
        [SerializeField] [Min(0f)] private float arrivalDriftRadius = 0.35f;
        [SerializeField] [Min(0f)] private float arrivalDriftCycles = 1.25f;
        [SerializeField] private AnimationCurve arrivalCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField] [Min(0f)] private float sinkDelay = 0.35f;
        [SerializeField] [Min(0f)] private float sinkDuration = 1.8f;
        [SerializeField] [Min(0f)] private float sinkDistance = 1.25f;
        [SerializeField] private AnimationCurve sinkCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        /// <summary>
        /// Each Vector2 is a min/max pair fed to RandomRange, which sorts the two components, so
        /// authoring them in either order works.
        /// </summary>
        [SerializeField] private Vector2 scatterDistance = new Vector2(0.75f, 1.35f);
        [SerializeField] private Vector2 scatterHeight = new Vector2(0.90f, 1.45f);
        [SerializeField] private Vector2 scatterDuration = new Vector2(0.50f, 0.78f);
        [SerializeField] private Vector2 scatterSpins = new Vector2(0.5f, 1.5f);
        [SerializeField] [Min(0f)] private float interactionDuration = 0.65f;
        /// <summary>
        /// Only decides whether the chest leaves the interaction registry on opening. CanInteract
        /// refuses an opened chest either way.
        /// </summary>
        [SerializeField] private bool disableInteractionAfterOpening = true;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// A reusable buffer that lootTable.RollItems fills on the legacy path. It is only read
        /// during preparation.
        /// </summary>
        private readonly List<LootItemRoll> legacyItemRolls = new List<LootItemRoll>();
        /// <summary>
        /// The cached reward result. It is filled once by PrepareRewardsIfNeeded and read by
        /// RollRewards, CountVisualDrops and SpawnSelectedRewards until ResetPreparedRewards clears
        /// it.
        /// </summary>
        private readonly List<TreasureChestRewardRoll> rewardRolls = new List<TreasureChestRewardRoll>();
        /// <summary>
        /// Filled by WorldItemDropSpawner.SpawnCoinDrops. Only its first N entries are read, where
        /// N is the count that call returns.
        /// </summary>
        private readonly List<WorldPickup> spawnedCoinPickups = new List<WorldPickup>();
        private Coroutine openRoutine;
        private Coroutine arrivalRoutine;
        /// <summary>
        /// Captured in Awake and used as the base pose by SetLidOpenAmount. Every lid angle is
        /// computed from it, not from the lid's current rotation.
        /// </summary>
        private Quaternion closedLidLocalRotation = Quaternion.identity;
        private bool opened;
        private bool arriving;
        private bool rewardsPrepared;
        private bool sinking;
        /// <summary>
        /// A value of -2 means rewards are not prepared yet. A value of -1 means they are prepared
        /// with no group chosen (legacy loot table or nothing). Zero or more is the chosen index
        /// into ActiveRewardGroups.
        /// </summary>
        private int selectedRewardGroupIndex = -2;
        private string selectedRewardGroup = string.Empty;
        private TreasureChestContentDefinition runtimeContent;
        private CharacterInventory openingCollector;
        private Transform activeShakeTarget;
        private Vector3 shakeStartLocalPosition;
        private Vector3 arrivalLandingPosition;
        /// <summary>
        /// Captured when sinking starts, before the chest moves down, so the cleared navigation
        /// area matches the footprint it occupied while standing.
        /// </summary>
        private Bounds sinkNavigationBounds;
        /// <summary>
        /// Shared by all instances for the whole play session and cleared by ResetRuntimeState at
        /// subsystem registration.
        /// </summary>
        private static bool sceneAuthoredChestOpenedThisSession;

        public WorldEventDefinition ActiveEvent => worldEvent;
        /// <summary>
        /// Falls back to the id "treasure" when no world event has been assigned.
        /// </summary>
        public string WorldEventId => worldEvent != null ? worldEvent.EventId : "treasure";

        public void ConfigureEvent(WorldEventDefinition definition)
        {
            worldEvent = definition;
        }
        public event Action<int, int> RewardsSpawned;
        public event Action<WorldPickup> RewardPickupSpawned;

        public Transform InteractionTransform => transform;
        public bool IsOpened => opened;
        public bool IsArriving => arriving;
        public bool IsSinking => sinking;
        /// <summary>
        /// The public getters clamp to non-negative values, so callers never see a negative height,
        /// duration or distance even if a serialized value is negative.
        /// </summary>
        public float ArrivalHeight => Mathf.Max(0f, arrivalHeight);
        public float ArrivalDuration => Mathf.Max(0f, arrivalDuration);
        public float SinkDuration => Mathf.Max(0f, sinkDuration);
        public float SinkDistance => Mathf.Max(0f, sinkDistance);
        public static bool SceneAuthoredChestOpenedThisSession => sceneAuthoredChestOpenedThisSession;
        public Transform Lid => lid;
        public GameObject EmbeddedOpenEffect => embeddedOpenEffect;
        /// <summary>
        /// Returns the runtime content's groups while that content is valid, otherwise the
        /// serialized list.
        /// </summary>
        public IReadOnlyList<TreasureChestRewardGroup> RewardGroups => ActiveRewardGroups;
        public TreasureChestContentDefinition RuntimeContent => runtimeContent;
        public string SelectedRewardGroup => selectedRewardGroup;
        public int GMDebugPriority => 235;
        public string GMDebugTitle => $"{name} (Treasure Chest)";

        /// <summary>
        /// The lid is resolved before its rotation is stored, so an auto-found lid gets its real
        /// closed pose. The embedded effect is hidden here and shows only when the chest opens.
        /// </summary>
        private void Awake()
        {
            ResolveLid();
            PrepareEmbeddedOpenEffect();
            if (lid != null)
            {
                closedLidLocalRotation = lid.localRotation;
            }

            RefreshVisual();
        }

        /// <summary>
        /// A chest that is opened or still falling stays out of the registry. Arrival completion
        /// re-registers it later.
        /// </summary>
        private void OnEnable()
        {
            if (!opened && !arriving)
            {
                WorldInteractionRegistry.Register(this);
            }
        }

        /// <summary>
        /// Stops both coroutines without resuming them on re-enable. A chest disabled mid-fall is
        /// snapped to its landing point, so it is never left hanging in the air. The shake offset
        /// and the embedded effect are reset as well.
        /// </summary>
        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
            if (openRoutine != null)
            {
                StopCoroutine(openRoutine);
                openRoutine = null;
            }

            if (arrivalRoutine != null)
            {
                StopCoroutine(arrivalRoutine);
                arrivalRoutine = null;
            }

            if (arriving)
            {
                transform.position = arrivalLandingPosition;
            }
            arriving = false;
            sinking = false;
            RestoreShakeTransform();
            StopEmbeddedOpenEffect();
        }

        /// <summary>
        /// Returns an empty label whenever the chest cannot be opened, matching the opened and
        /// arriving part of CanInteract.
        /// </summary>
        public string GetInteractionLabel(GameObject actor)
        {
            return !opened && !arriving ? "打开宝箱" : string.Empty;
        }

        public float GetInteractionDuration(GameObject actor)
        {
            return interactionDuration;
        }

        /// <summary>
        /// Only actors carrying a CharacterInventory qualify, because Interact stores that
        /// inventory as the auto-collect target. HasConfiguredRewards is true with any loot table,
        /// even one that rolls nothing.
        /// </summary>
        public bool CanInteract(GameObject actor)
        {
            return !opened
                   && !arriving
                   && HasConfiguredRewards()
                   && actor != null
                   && actor.GetComponent<CharacterInventory>() != null;
        }

        /// <summary>
        /// Takes the chest out of the registry for the whole fall. In edit mode, or when duration
        /// or height is zero, it lands instantly and re-registers only if it is active and still
        /// unopened. Calling again restarts the fall from the top.
        /// </summary>
        public void BeginSkyArrival(Vector3 landingPosition)
        {
            arrivalLandingPosition = new Vector3(landingPosition.x, landingPosition.y, landingPosition.z);
            if (arrivalRoutine != null)
            {
                StopCoroutine(arrivalRoutine);
                arrivalRoutine = null;
            }

            WorldInteractionRegistry.Unregister(this);
            float duration = Mathf.Max(0f, arrivalDuration);
            float height = Mathf.Max(0f, arrivalHeight);
            if (!Application.isPlaying || duration <= 0f || height <= 0f)
            {
                transform.position = arrivalLandingPosition;
                arriving = false;
                if (isActiveAndEnabled && !opened)
                {
                    WorldInteractionRegistry.Register(this);
                }
                return;
            }

            arriving = true;
            arrivalRoutine = StartCoroutine(PlaySkyArrival());
        }

        /// <summary>
        /// A pure position function that also serves outside callers. For example, with height 7,
        /// cycles 1.25, radius 0.35 and the default ease curve at t = 0.5, the point is 3.5 above
        /// the landing spot and 0.175 off-center, at angle phase + 1.25π. At t = 1 the height and
        /// drift both reach zero, so the path ends exactly on the landing point.
        /// </summary>
        public Vector3 EvaluateSkyArrivalPosition(Vector3 landingPosition, float normalizedTime, float phaseRadians = 0f)
        {
            float clampedTime = Mathf.Clamp01(normalizedTime);
            float drop = Evaluate(arrivalCurve, clampedTime);
            float remainingDrift = 1f - clampedTime;
            float driftAngle = phaseRadians + clampedTime * Mathf.Max(0f, arrivalDriftCycles) * Mathf.PI * 2f;
            float driftRadius = Mathf.Max(0f, arrivalDriftRadius) * remainingDrift;
            return landingPosition
                   + Vector3.up * (Mathf.Max(0f, arrivalHeight) * (1f - drop))
                   + new Vector3(Mathf.Cos(driftAngle), 0f, Mathf.Sin(driftAngle)) * driftRadius;
        }

        /// <summary>
        /// Uses scaled Time.deltaTime, unlike the open and sink steps, so the fall pauses with the
        /// game. The 0.0001 floor keeps the division safe. A random phase gives each chest its own
        /// spiral, and the final assignment snaps to the exact landing point.
        /// </summary>
        private IEnumerator PlaySkyArrival()
        {
            float duration = Mathf.Max(0.0001f, arrivalDuration);
            float phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            transform.position = EvaluateSkyArrivalPosition(arrivalLandingPosition, 0f, phase);
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                transform.position = EvaluateSkyArrivalPosition(arrivalLandingPosition, t, phase);
                yield return null;
            }

            transform.position = arrivalLandingPosition;
            arriving = false;
            arrivalRoutine = null;
            if (isActiveAndEnabled && !opened)
            {
                WorldInteractionRegistry.Register(this);
            }

            debug.Log(this, nameof(TreasureChest), $"Sky arrival completed at {arrivalLandingPosition}.");
        }

        /// <summary>
        /// Sets opened before any animation starts, so a second Interact during the sequence fails
        /// CanInteract. The actor's inventory is kept as openingCollector for auto-collecting
        /// pickups. In edit mode every step runs at once and there is no sink or destroy.
        /// </summary>
        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
            {
                return false;
            }

            openingCollector = actor.GetComponent<CharacterInventory>();
            opened = true;
            MarkSceneAuthoredChestOpened();
            if (disableInteractionAfterOpening)
            {
                WorldInteractionRegistry.Unregister(this);
            }

            if (Application.isPlaying)
            {
                openRoutine = StartCoroutine(PlayOpenSequence());
            }
            else
            {
                SetLidOpenAmount(1f);
                RefreshVisual();
                SpawnOpenEffect();
                SpawnSelectedRewards();
            }

            return true;
        }

        /// <summary>
        /// Puts the chest straight into its opened state without shaking, effects or rewards. In
        /// play mode it unblocks navigation at its current footprint and destroys itself at once. A
        /// false value, or a chest that is already open, does nothing.
        /// </summary>
        public void RestoreOpened(bool value)
        {
            if (!value || opened)
            {
                return;
            }

            opened = true;
            MarkSceneAuthoredChestOpened();
            if (disableInteractionAfterOpening)
            {
                WorldInteractionRegistry.Unregister(this);
            }

            SetLidOpenAmount(1f);
            RefreshVisual();
            if (Application.isPlaying)
            {
                Bounds navigationBounds = CaptureNavigationBounds();
                ReleaseNavigationObstacle(navigationBounds);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Copies the cached rolls into the caller's list, so repeated calls return identical
        /// rewards until ConfigureContent or OnValidate resets them. The return value follows the
        /// selectedRewardGroupIndex convention, for example -1 for the legacy or empty path.
        /// </summary>
        public int RollRewards(List<TreasureChestRewardRoll> results)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            PrepareRewardsIfNeeded();
            results.Clear();
            for (int i = 0; i < rewardRolls.Count; i++)
            {
                results.Add(rewardRolls[i]);
            }

            return selectedRewardGroupIndex;
        }

        /// <summary>
        /// Content without a valid reward is treated as none, which falls back to the serialized
        /// groups. The reset makes the next preparation re-roll against the new source.
        /// </summary>
        public void ConfigureContent(TreasureChestContentDefinition content)
        {
            runtimeContent = content != null && content.HasValidReward ? content : null;
            ResetPreparedRewards();
        }

        /// <summary>
        /// Runs at most once per reset. A group is picked with equal probability among the valid
        /// ones. For example, groups [A invalid, B valid, C valid] give candidate indices [1, 2],
        /// and the integer Random.Range has an exclusive upper bound, so each is chosen half the
        /// time. Every valid entry of the chosen group becomes a roll.
        /// </summary>
        private void PrepareRewardsIfNeeded()
        {
            if (rewardsPrepared)
            {
                return;
            }

            rewardsPrepared = true;
            selectedRewardGroupIndex = -1;
            selectedRewardGroup = string.Empty;
            rewardRolls.Clear();

            IReadOnlyList<TreasureChestRewardGroup> groups = ActiveRewardGroups;
            List<int> validGroupIndices = new List<int>();
            for (int i = 0; groups != null && i < groups.Count; i++)
            {
                if (groups[i] != null && groups[i].HasValidReward)
                {
                    validGroupIndices.Add(i);
                }
            }

            if (validGroupIndices.Count > 0)
            {
                int groupIndex = validGroupIndices[UnityEngine.Random.Range(0, validGroupIndices.Count)];
                TreasureChestRewardGroup group = groups[groupIndex];
                selectedRewardGroupIndex = groupIndex;
                selectedRewardGroup = group.DisplayName;
                IReadOnlyList<TreasureChestRewardEntry> entries = group.Rewards;
                for (int j = 0; j < entries.Count; j++)
                {
                    TreasureChestRewardEntry entry = entries[j];
                    if (entry != null && entry.IsValid)
                    {
                        rewardRolls.Add(new TreasureChestRewardRoll(entry.Type, entry.Item, entry.Amount));
                    }
                }

                return;
            }

            // Legacy path: the index stays -1 and the group name comes from the loot table. With
            // no table, the chest ends prepared with no rolls.
            selectedRewardGroup = lootTable != null ? lootTable.DisplayName : string.Empty;
            if (lootTable == null)
            {
                return;
            }

            // A coin roll of zero or less adds no coin reward.
            int coins = lootTable.RollCoins();
            if (coins > 0)
            {
                rewardRolls.Add(new TreasureChestRewardRoll(TreasureChestRewardType.Coins, null, coins));
            }

            lootTable.RollItems(legacyItemRolls);
            for (int i = 0; i < legacyItemRolls.Count; i++)
            {
                LootItemRoll roll = legacyItemRolls[i];
                if (roll.Item != null && roll.Amount > 0)
                {
                    rewardRolls.Add(new TreasureChestRewardRoll(TreasureChestRewardType.Item, roll.Item, roll.Amount));
                }
            }
        }

        /// <summary>
        /// Steps run in order: shake, effect, lid. All timing uses unscaled time, so opening plays
        /// even with the time scale at zero. Rewards are released once, when the lid passes 42% of
        /// its open time.
        /// </summary>
        private IEnumerator PlayOpenSequence()
        {
            ResolveLid();
            yield return PlayPreOpenShake();

            float duration = Mathf.Max(0f, openDuration);
            bool rewardsReleased = false;
            SpawnOpenEffect();
            if (duration <= 0f)
            {
                SetLidOpenAmount(1f);
            }
            else
            {
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    SetLidOpenAmount(Evaluate(openCurve, normalized));
                    // For example, with openDuration 0.45 the rewards spawn on the first frame
                    // where elapsed reaches at least 0.189 seconds.
                    if (!rewardsReleased && normalized >= 0.42f)
                    {
                        SpawnSelectedRewards();
                        rewardsReleased = true;
                    }

                    yield return null;
                }

                SetLidOpenAmount(1f);
            }

            // Covers a zero open duration, and a single long frame that jumps from below 0.42
            // straight past the end of the loop.
            if (!rewardsReleased)
            {
                SpawnSelectedRewards();
            }

            RefreshVisual();
            yield return PlayOpenedSink();
            openRoutine = null;
        }

        /// <summary>
        /// For example, with sinkDistance 1.25 and the default ease curve at t = 0.5, the result is
        /// 0.625 below the start. Input outside 0 to 1 is clamped.
        /// </summary>
        public Vector3 EvaluateSinkPosition(Vector3 startPosition, float normalizedTime)
        {
            float evaluated = Evaluate(sinkCurve, Mathf.Clamp01(normalizedTime));
            return startPosition + Vector3.down * (Mathf.Max(0f, sinkDistance) * evaluated);
        }

        /// <summary>
        /// Waits sinkDelay in unscaled time, then lowers the chest and destroys it. A zero duration
        /// or distance skips the motion but still unblocks navigation and destroys the object.
        /// </summary>
        private IEnumerator PlayOpenedSink()
        {
            float delay = Mathf.Max(0f, sinkDelay);
            for (float elapsed = 0f; elapsed < delay; elapsed += Time.unscaledDeltaTime)
            {
                yield return null;
            }

            sinking = true;
            Vector3 startPosition = transform.position;
            sinkNavigationBounds = CaptureNavigationBounds();
            float duration = Mathf.Max(0f, sinkDuration);
            if (duration > 0f && sinkDistance > 0f)
            {
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    transform.position = EvaluateSinkPosition(startPosition, elapsed / duration);
                    yield return null;
                }
            }

            transform.position = EvaluateSinkPosition(startPosition, 1f);
            ReleaseNavigationObstacle(sinkNavigationBounds);
            sinking = false;
            openRoutine = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Returns the world-space union of collider bounds under the chest. With none, it falls
        /// back to a 0.1-unit cube at the chest's position, so grid clearing still gets a small
        /// area.
        /// </summary>
        private Bounds CaptureNavigationBounds()
        {
            // Colliders on inactive children and disabled Collider components are skipped.
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            Bounds bounds = default;
            bool hasBounds = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider item = colliders[i];
                if (item == null || !item.enabled || !item.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = item.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(item.bounds);
                }
            }

            if (!hasBounds)
            {
                bounds = new Bounds(transform.position, Vector3.one * 0.1f);
            }

            return bounds;
        }

        /// <summary>
        /// Disables every enabled CharacterObstacle under the chest, including ones on inactive
        /// children. Planar colliders are disabled only when they block navigation. Runtime blocked
        /// cells inside the given bounds are then cleared, but only on active grids that use the
        /// same movement plane as this chest.
        /// </summary>
        private void ReleaseNavigationObstacle(Bounds worldBounds)
        {
            CharacterObstacle[] pathObstacles = GetComponentsInChildren<CharacterObstacle>(true);
            for (int i = 0; i < pathObstacles.Length; i++)
            {
                if (pathObstacles[i] != null && pathObstacles[i].enabled)
                {
                    pathObstacles[i].enabled = false;
                }
            }

            ProjectedPlanarCollider[] planarColliders = GetComponentsInChildren<ProjectedPlanarCollider>(true);
            for (int i = 0; i < planarColliders.Length; i++)
            {
                if (planarColliders[i] != null && planarColliders[i].enabled && planarColliders[i].BlocksNavigation)
                {
                    planarColliders[i].enabled = false;
                }
            }

            IReadOnlyList<BakedPlanarNavigationGrid> grids = BakedPlanarNavigationGrid.AllActive;
            ExplorationMovementPlane movementPlane = MovementPlaneUtility.Resolve(this);
            for (int i = 0; i < grids.Count; i++)
            {
                BakedPlanarNavigationGrid grid = grids[i];
                if (grid != null && grid.isActiveAndEnabled && grid.MovementPlane == movementPlane)
                {
                    grid.ClearRuntimeBlockedCells(worldBounds);
                }
            }
        }

        /// <summary>
        /// Only a chest without a world event whose GameObject name is exactly "TreasureChest",
        /// compared case-sensitively, sets the session flag. A renamed instance or one with Unity's
        /// "(Clone)" suffix does not.
        /// </summary>
        private void MarkSceneAuthoredChestOpened()
        {
            if (worldEvent == null
                && string.Equals(name, nameof(TreasureChest), StringComparison.Ordinal))
            {
                sceneAuthoredChestOpenedThisSession = true;
            }
        }

        public static void ResetSceneAuthoredOpenedState()
        {
            sceneAuthoredChestOpenedThisSession = false;
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so the static flag is
        /// cleared even when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            ResetSceneAuthoredOpenedState();
        }

        /// <summary>
        /// Wobbles the target horizontally under a sine envelope that rises from 0 to 1 and back.
        /// The Z wave runs 1.618 times faster with a 0.7 phase offset, so the motion does not trace
        /// a straight line. For example, at half the duration the envelope is 1, so each axis moves
        /// up to the full shakeDistance (0.06 by default). Any zero setting skips the shake.
        /// </summary>
        private IEnumerator PlayPreOpenShake()
        {
            float duration = Mathf.Max(0f, shakeDuration);
            float distance = Mathf.Max(0f, shakeDistance);
            float frequency = Mathf.Max(0f, shakeFrequency);
            if (duration <= 0f || distance <= 0f || frequency <= 0f)
            {
                yield break;
            }

            activeShakeTarget = shakeTarget != null ? shakeTarget : transform;
            shakeStartLocalPosition = activeShakeTarget.localPosition;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                if (activeShakeTarget == null)
                {
                    yield break;
                }

                float normalized = elapsed / duration;
                float envelope = Mathf.Sin(Mathf.Clamp01(normalized) * Mathf.PI);
                float phase = elapsed * frequency * Mathf.PI * 2f;
                Vector3 wave = new Vector3(Mathf.Sin(phase), 0f, Mathf.Sin(phase * 1.618f + 0.7f));
                activeShakeTarget.localPosition = shakeStartLocalPosition + wave * (distance * envelope);
                yield return null;
            }

            RestoreShakeTransform();
        }

        /// <summary>
        /// Clears the target after restoring it, so later calls such as the one in OnDisable leave
        /// the transform alone.
        /// </summary>
        private void RestoreShakeTransform()
        {
            if (activeShakeTarget != null)
            {
                activeShakeTarget.localPosition = shakeStartLocalPosition;
            }

            activeShakeTarget = null;
        }

        /// <summary>
        /// Builds one ring of pickups from the cached rolls around a shared origin. A random
        /// angular offset rotates the whole ring. The running index is shared by coins and items,
        /// so all drops are spaced together. The coins count passed to RewardsSpawned is the number
        /// of coin pickups created, not the coin amount.
        /// </summary>
        private void SpawnSelectedRewards()
        {
            PrepareRewardsIfNeeded();

            Vector3 origin = rewardOrigin != null
                ? rewardOrigin.position
                : transform.TransformPoint(rewardOriginOffset);
            float angularOffset = UnityEngine.Random.Range(0f, 360f);
            ExplorationMovementPlane movementPlane = MovementPlaneUtility.Resolve(this);

            int spawned = 0;
            int coins = 0;
            int itemStacks = 0;
            int totalDrops = CountVisualDrops();
            for (int i = 0; i < rewardRolls.Count; i++)
            {
                TreasureChestRewardRoll roll = rewardRolls[i];
                WorldPickup prefab = roll.Type == TreasureChestRewardType.Coins
                    ? coinPickupPrefab
                    : itemPickupPrefab;
                // A roll whose prefab is missing, whose amount is not positive, or whose non-coin
                // item is null is logged and skipped. The remaining rolls still spawn.
                if (prefab == null
                    || roll.Amount <= 0
                    || (roll.Type != TreasureChestRewardType.Coins && roll.Item == null))
                {
                    Debug.LogWarning(
                        $"[{nameof(TreasureChest)}] Reward '{roll.Type}' could not spawn because its pickup prefab or item is missing.",
                        this);
                    continue;
                }

                if (roll.Type == TreasureChestRewardType.Coins)
                {
                    // The coin total may be split across several pickups. The returned count says
                    // how many buffer entries belong to this call.
                    int createdCoinPickups = WorldItemDropSpawner.SpawnCoinDrops(
                        prefab,
                        roll.Amount,
                        origin,
                        dropParent,
                        spawnedCoinPickups);
                    for (int c = 0; c < createdCoinPickups; c++)
                    {
                        WorldPickup coinPickup = spawnedCoinPickups[c];
                        LaunchRewardPickup(
                            coinPickup,
                            angularOffset,
                            itemStacks++,
                            totalDrops,
                            movementPlane,
                            autoCollectAtApex: true);
                        RewardPickupSpawned?.Invoke(coinPickup);
                    }

                    spawned += createdCoinPickups;
                    coins += createdCoinPickups;
                }
                else
                {
                    WorldPickup pickup = WorldItemDropSpawner.SpawnItem(
                        prefab,
                        roll.Item,
                        roll.Amount,
                        origin,
                        dropParent);
                    if (pickup != null)
                    {
                        // Item stacks auto-collect only when ShouldAutoCollectAtApex accepts their
                        // type or item kind.
                        bool autoCollect = ShouldAutoCollectAtApex(roll.Type, roll.Item);
                        LaunchRewardPickup(
                            pickup,
                            angularOffset,
                            itemStacks++,
                            totalDrops,
                            movementPlane,
                            autoCollectAtApex: autoCollect);
                        spawned++;
                        RewardPickupSpawned?.Invoke(pickup);
                    }
                }
            }

            RewardsSpawned?.Invoke(spawned, coins);
            debug.Log(this, nameof(TreasureChest),
                $"Opened reward group '{selectedRewardGroup}'; spawned {spawned} stack(s), including {coins} coins.");
        }

        /// <summary>
        /// Counts one slot per coin unit and one per item stack, with a minimum of 1 so the angle
        /// division is never by zero. For example, 5 coins and 2 items give 7 slots, about 51.4°
        /// apart. The count assumes one pickup per coin, so if fewer coin pickups are created the
        /// ring shows gaps.
        /// </summary>
        private int CountVisualDrops()
        {
            int count = 0;
            for (int i = 0; i < rewardRolls.Count; i++)
            {
                TreasureChestRewardRoll roll = rewardRolls[i];
                if (roll.Amount <= 0)
                {
                    continue;
                }

                count += roll.Type == TreasureChestRewardType.Coins
                    ? roll.Amount
                    : roll.Item != null ? 1 : 0;
            }

            return Mathf.Max(1, count);
        }

        /// <summary>
        /// Attaches or reuses a WorldPickupAutoCollect aimed at the opener, but only when an opener
        /// is known, and then launches the pickup through TreasureRewardScatter. For example, with
        /// offset 30°, index 2 and total 8, the direction is 30 + 90 = 120°, converted to world
        /// space on the chest's movement plane.
        /// </summary>
        private void LaunchRewardPickup(WorldPickup pickup,
                                       float angularOffset,
                                       int index,
                                       int total,
                                       ExplorationMovementPlane movementPlane,
                                       bool autoCollectAtApex)
        {
            if (pickup == null)
            {
                return;
            }

            if (autoCollectAtApex && openingCollector != null)
            {
                WorldPickupAutoCollect autoCollect = pickup.GetComponent<WorldPickupAutoCollect>();
                if (autoCollect == null)
                {
                    autoCollect = pickup.gameObject.AddComponent<WorldPickupAutoCollect>();
                }

                autoCollect.ConfigurePreferredCollector(openingCollector.gameObject, false);
            }

            float evenAngle = (angularOffset + 360f * index / Mathf.Max(1, total)) * Mathf.Deg2Rad;
            Vector3 planarDirection = MovementPlaneUtility.PlanarDirectionToWorld(
                new Vector2(Mathf.Cos(evenAngle), Mathf.Sin(evenAngle)),
                movementPlane);
            TreasureRewardScatter scatter = pickup.GetComponent<TreasureRewardScatter>();
            if (scatter == null)
            {
                scatter = pickup.gameObject.AddComponent<TreasureRewardScatter>();
            }

            scatter.Launch(
                planarDirection,
                RandomRange(scatterDistance),
                RandomRange(scatterHeight),
                RandomRange(scatterDuration),
                RandomRange(scatterSpins));
        }

        /// <summary>
        /// Coins and seed rewards always auto-collect, and so does any item whose kind is Seed,
        /// whatever the reward type.
        /// </summary>
        public static bool ShouldAutoCollectAtApex(TreasureChestRewardType rewardType, ItemDefinition item)
        {
            return rewardType == TreasureChestRewardType.Coins
                   || rewardType == TreasureChestRewardType.Seed
                   || (item != null && item.Kind == ItemKind.Seed);
        }

        /// <summary>
        /// Uses the first available source. An embedded effect is restarted from a cleared state.
        /// Otherwise a prefab instance is spawned and destroyed after 3 seconds in play mode or
        /// immediately in edit mode. Failing both, in play mode only, a 28-particle burst is built
        /// in code and destroys itself through its stop action.
        /// </summary>
        private void SpawnOpenEffect()
        {
            ResolveEmbeddedOpenEffect();
            if (embeddedOpenEffect != null)
            {
                embeddedOpenEffect.SetActive(true);
                ParticleSystem[] embeddedSystems = embeddedOpenEffect.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < embeddedSystems.Length; i++)
                {
                    if (embeddedSystems[i] == null)
                    {
                        continue;
                    }

                    embeddedSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    embeddedSystems[i].Play(true);
                }

                return;
            }

            Vector3 position = rewardOrigin != null
                ? rewardOrigin.position
                : transform.TransformPoint(rewardOriginOffset);
            if (openEffectPrefab != null)
            {
                GameObject effect = Instantiate(openEffectPrefab, position, transform.rotation);
                if (Application.isPlaying)
                {
                    Destroy(effect, 3f);
                }
                else
                {
                    DestroyImmediate(effect);
                }

                return;
            }

            if (!Application.isPlaying)
            {
                return;
            }

            GameObject runtimeEffect = new GameObject("TreasureChestOpenEffect");
            // The object stays inactive while the main module is configured, because a particle
            // system's duration cannot be changed while it plays.
            runtimeEffect.SetActive(false);
            runtimeEffect.transform.position = position;
            ParticleSystem particles = runtimeEffect.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.duration = 0.45f;
            main.loop = false;
            main.useUnscaledTime = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.65f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.08f),
                new Color(1f, 0.95f, 0.45f));
            main.gravityModifier = -0.08f;
            main.stopAction = ParticleSystemStopAction.Destroy;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 28) });

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.28f;

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sortingOrder = 150;
            runtimeEffect.SetActive(true);
            particles.Play(true);
        }

        private void PrepareEmbeddedOpenEffect()
        {
            ResolveEmbeddedOpenEffect();
            StopEmbeddedOpenEffect();
        }

        /// <summary>
        /// Keeps an assigned reference. Otherwise it takes the first descendant, including inactive
        /// ones and excluding the root, whose name equals "jinguang" ignoring case.
        /// </summary>
        private void ResolveEmbeddedOpenEffect()
        {
            if (embeddedOpenEffect != null)
            {
                return;
            }

            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate != transform
                    && string.Equals(candidate.name, "jinguang", StringComparison.OrdinalIgnoreCase))
                {
                    embeddedOpenEffect = candidate.gameObject;
                    return;
                }
            }
        }

        /// <summary>
        /// Stops with clear and then deactivates the object, so no leftover particles show before
        /// the next SpawnOpenEffect.
        /// </summary>
        private void StopEmbeddedOpenEffect()
        {
            ResolveEmbeddedOpenEffect();
            if (embeddedOpenEffect == null)
            {
                return;
            }

            ParticleSystem[] systems = embeddedOpenEffect.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null)
                {
                    systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            embeddedOpenEffect.SetActive(false);
        }

        /// <summary>
        /// Mirrors the source choice in PrepareRewardsIfNeeded: any valid group, otherwise the mere
        /// presence of a loot table.
        /// </summary>
        private bool HasConfiguredRewards()
        {
            IReadOnlyList<TreasureChestRewardGroup> groups = ActiveRewardGroups;
            for (int i = 0; groups != null && i < groups.Count; i++)
            {
                if (groups[i] != null && groups[i].HasValidReward)
                {
                    return true;
                }
            }

            return lootTable != null;
        }

        /// <summary>
        /// The runtime content wins only while it still reports a valid reward. Otherwise the
        /// serialized groups apply.
        /// </summary>
        private IReadOnlyList<TreasureChestRewardGroup> ActiveRewardGroups =>
            runtimeContent != null && runtimeContent.HasValidReward
                ? runtimeContent.RewardGroups
                : rewardGroups;

        /// <summary>
        /// Returns to the unprepared state (-2), so the next RollRewards or spawn draws a fresh
        /// group.
        /// </summary>
        private void ResetPreparedRewards()
        {
            rewardsPrepared = false;
            selectedRewardGroupIndex = -2;
            selectedRewardGroup = string.Empty;
            rewardRolls.Clear();
        }

        /// <summary>
        /// Keeps an assigned lid. Otherwise it takes the first descendant, in
        /// GetComponentsInChildren order and including inactive objects, whose name contains "Lid"
        /// ignoring case.
        /// </summary>
        private void ResolveLid()
        {
            if (lid != null)
            {
                return;
            }

            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != transform
                    && transforms[i].name.IndexOf("Lid", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lid = transforms[i];
                    break;
                }
            }
        }

        /// <summary>
        /// The amount is a fraction of the open delta and is not clamped. For example, the curve's
        /// 1.08 peak with the default -105° delta gives about -113.4° before settling at -105°.
        /// </summary>
        private void SetLidOpenAmount(float amount)
        {
            ResolveLid();
            if (lid == null)
            {
                return;
            }

            Quaternion openRotation = closedLidLocalRotation * Quaternion.Euler(openedLidLocalEuler);
            lid.localRotation = Quaternion.SlerpUnclamped(closedLidLocalRotation, openRotation, amount);
        }

        /// <summary>
        /// Swaps the closed and opened visuals when they are assigned, and forces the lid fully
        /// open once the chest counts as opened.
        /// </summary>
        private void RefreshVisual()
        {
            if (closedVisual != null)
            {
                closedVisual.SetActive(!opened);
            }

            if (openedVisual != null)
            {
                openedVisual.SetActive(opened);
            }

            if (opened)
            {
                SetLidOpenAmount(1f);
            }
        }

        /// <summary>
        /// A null or empty curve falls back to linear, returning t unchanged.
        /// </summary>
        private static float Evaluate(AnimationCurve curve, float t)
        {
            return curve == null || curve.length <= 0 ? t : curve.Evaluate(t);
        }

        /// <summary>
        /// Sorts the pair first, so (1.35, 0.75) samples the same range as (0.75, 1.35).
        /// </summary>
        private static float RandomRange(Vector2 range)
        {
            return UnityEngine.Random.Range(
                Mathf.Min(range.x, range.y),
                Mathf.Max(range.x, range.y));
        }

        /// <summary>
        /// Inspector changes throw away any prepared roll, so the next open uses the edited groups.
        /// Scalar timings and distances are clamped to be non-negative. The scatter ranges and
        /// curves are left as entered.
        /// </summary>
        private void OnValidate()
        {
            ResetPreparedRewards();
            interactionDuration = Mathf.Max(0f, interactionDuration);
            shakeDuration = Mathf.Max(0f, shakeDuration);
            shakeDistance = Mathf.Max(0f, shakeDistance);
            shakeFrequency = Mathf.Max(0f, shakeFrequency);
            openDuration = Mathf.Max(0f, openDuration);
            arrivalHeight = Mathf.Max(0f, arrivalHeight);
            arrivalDuration = Mathf.Max(0f, arrivalDuration);
            arrivalDriftRadius = Mathf.Max(0f, arrivalDriftRadius);
            arrivalDriftCycles = Mathf.Max(0f, arrivalDriftCycles);
            sinkDelay = Mathf.Max(0f, sinkDelay);
            sinkDuration = Mathf.Max(0f, sinkDuration);
            sinkDistance = Mathf.Max(0f, sinkDistance);
        }

        /// <summary>
        /// Writes a status block for the debug overlay. "prefab fallback" means no runtime content
        /// is set, and the group count reflects whichever source ActiveRewardGroups currently
        /// returns.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Treasure Chest]");
            builder.Append("Opened: ").AppendLine(opened ? "yes" : "no");
            builder.Append("Arriving: ").AppendLine(arriving ? "yes" : "no");
            builder.Append("Sky arrival: ").Append(ArrivalHeight.ToString("0.##"))
                .Append("m / ").Append(ArrivalDuration.ToString("0.##")).AppendLine("s");
            builder.Append("Opened sink: ").Append(SinkDistance.ToString("0.##"))
                .Append("m / ").Append(SinkDuration.ToString("0.##")).AppendLine("s");
            builder.Append("Runtime content: ")
                .AppendLine(runtimeContent != null ? runtimeContent.DisplayName : "prefab fallback");
            builder.Append("Reward groups: ")
                .AppendLine(ActiveRewardGroups != null ? ActiveRewardGroups.Count.ToString() : "0");
            builder.Append("Selected group: ").AppendLine(string.IsNullOrEmpty(selectedRewardGroup) ? "none" : selectedRewardGroup);
            builder.Append("Legacy loot: ").AppendLine(lootTable != null ? lootTable.name : "none");
            builder.Append("Pre-open shake: ").Append(shakeDuration.ToString("0.##"))
                .Append("s / ").Append(shakeDistance.ToString("0.###")).AppendLine("m");
            builder.Append("Lid: ").AppendLine(lid != null ? lid.name : "none");
        }
    }
}
