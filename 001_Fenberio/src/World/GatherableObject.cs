/*
 * A world object holds a limited number of gathers of one item and hands them out either as a
 * scattered pickup burst or straight to a caller. In the built-in path, CanInteract and Interact
 * spawn the drop and CompleteGather counts it; at zero, Deplete schedules Respawn, destroys the
 * object or just hides it. When another enabled IWorldInteractable sits on the same object, the
 * built-in interaction turns itself off, and that component can spend gathers through
 * TryConsumeGather or TryConsumeAllGathers. The collider's enabled state and the "Visual" child
 * follow the available and externalInteractionAvailable flags, which SetPresentationAvailable and
 * SetExternalInteractionAvailable keep in step.
 */
using System.Text;
using Fenberio.Inventory;
using Fenberio.Core;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// Planted world collection anchor. It can be collected through the normal interaction, or
    /// another interactable component on the same object can take over the interaction and
    /// consume gathers from it.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Gatherable Object")]
    public sealed class GatherableObject : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider
    {
        /// <summary>
        /// Clamped to 0 or more both in OnValidate and in the InteractionDuration getter.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("完成一次采集需要持续交互的时间。低于交互 UI 阈值时不显示读条。")]
        private float interactionDuration = 0.55f;
        [Header("交互")]
        [SerializeField]
        [Tooltip("采集时角色靠近和检测的锚点；不配置时使用当前物体。")]
        private Transform interactionAnchor;

        [Header("采集产出")]
        [SerializeField]
        [Tooltip("通用采集物每次交互爆出的物品；落地后自动拾取。水塘等专用容器仍由自己的组件管理库存量。")]
        private ItemDefinition gatherItem;
        [SerializeField]
        [Min(1)]
        [Tooltip("每完成一次交互获得的物品数量。")]
        private int gatherAmount = 1;
        [SerializeField]
        [Min(1)]
        [Tooltip("枯竭前可完成的采集次数。")]
        private int maximumGatherCount = 1;
        [SerializeField]
        [Min(0f)]
        [Tooltip("枯竭后的刷新时间；为 0 时不刷新。")]
        private float respawnSeconds = 0f;
        [SerializeField]
        [Tooltip("不刷新时，枯竭后是否销毁整个采集物。")]
        private bool destroyWhenDepleted = true;

        [Header("采集爆出")]
        [SerializeField]
        [Tooltip("采集完成后用于生成世界掉落的通用 Prefab。")]
        private WorldPickup dropPrefab;
        /// <summary>
        /// These four ranges are passed unchanged to GatheredPickupBurst.Spawn.
        /// </summary>
        [SerializeField] private Vector2 scatterDistance = new Vector2(0.75f, 1.35f);
        [SerializeField] private Vector2 scatterHeight = new Vector2(0.9f, 1.45f);
        [SerializeField] private Vector2 scatterDuration = new Vector2(0.5f, 0.78f);
        [SerializeField] private Vector2 scatterSpins = new Vector2(0.5f, 1.5f);

        [Header("Audio")]
        [SerializeField] private Fenberio.Audio.SoundCue gatheredSound = new Fenberio.Audio.SoundCue();
        [SerializeField] private Fenberio.Audio.SoundCue depletedSound = new Fenberio.Audio.SoundCue();
        [SerializeField] private Fenberio.Audio.SoundCue respawnedSound = new Fenberio.Audio.SoundCue();

        [Header("Debug")]
        [SerializeField]
        [Tooltip("选中物体时是否显示采集碰撞范围。")]
        private bool showInteractionGizmo = true;
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Taken from this object in ResolveReferences; it is enabled only while the object is both
        /// available and externally enabled.
        /// </summary>
        private Collider2D interactionCollider;
        /// <summary>
        /// A direct child named "Visual", shown or hidden with availability. The object's own
        /// GameObject is never deactivated through this field.
        /// </summary>
        private GameObject visualRoot;
        private int remainingGatherCount;
        private bool available = true;
        /// <summary>
        /// Lets Awake and OnEnable both call InitializeRuntimeState without refilling the count
        /// after a disable and enable cycle. ConfigureReward clears it to force a refill, and
        /// RestoreRemainingGatherCount sets it so a later init cannot overwrite a restored count.
        /// </summary>
        private bool runtimeStateInitialized;
        /// <summary>
        /// Set only through SetExternalInteractionAvailable; it gates both IsGatherAvailable and
        /// the collider.
        /// </summary>
        private bool externalInteractionAvailable = true;

        public Transform InteractionTransform
        {
            get
            {
                return interactionAnchor != null ? interactionAnchor : transform;
            }
        }

        public float InteractionDuration
        {
            get
            {
                return Mathf.Max(0f, interactionDuration);
            }
        }

        public ItemDefinition GatherItem
        {
            get
            {
                return gatherItem;
            }
        }

        public int GatherAmount
        {
            get
            {
                // The getters clamp as OnValidate does, so values set without validation still
                // read as at least 1.
                return Mathf.Max(1, gatherAmount);
            }
        }

        public int MaximumGatherCount
        {
            get
            {
                return Mathf.Max(1, maximumGatherCount);
            }
        }

        public float RespawnSeconds
        {
            get
            {
                return Mathf.Max(0f, respawnSeconds);
            }
        }

        public bool DestroyWhenDepleted
        {
            get
            {
                return destroyWhenDepleted;
            }
        }

        public WorldPickup DropPrefab
        {
            get
            {
                return dropPrefab;
            }
        }

        public int RemainingGatherCount
        {
            get
            {
                return remainingGatherCount;
            }
        }

        public bool HasConfiguredReward
        {
            get
            {
                return gatherItem != null;
            }
        }

        public bool IsGatherAvailable
        {
            get
            {
                // All four must hold: not depleted, not blocked from outside, gathers left, and an
                // item assigned.
                return available
                    && externalInteractionAvailable
                    && remainingGatherCount > 0
                    && gatherItem != null;
            }
        }

        public int GMDebugPriority
        {
            get
            {
                return 285;
            }
        }

        public string GMDebugTitle
        {
            get
            {
                return name + " (Gatherable)";
            }
        }

        private void Awake()
        {
            ResolveReferences();
            InitializeRuntimeState();
        }

        /// <summary>
        /// Registers on each enable; OnDisable unregisters, so only enabled objects are in
        /// WorldInteractionRegistry.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            InitializeRuntimeState();
            WorldInteractionRegistry.Register(this);
        }

        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
            // A pending respawn is cancelled, and nothing here schedules it again on re-enable.
            CancelInvoke(nameof(Respawn));
        }

        /// <summary>
        /// Runs in the editor and clamps the serialized values into the ranges the getters assume.
        /// </summary>
        private void OnValidate()
        {
            interactionDuration = Mathf.Max(0f, interactionDuration);
            gatherAmount = Mathf.Max(1, gatherAmount);
            maximumGatherCount = Mathf.Max(1, maximumGatherCount);
            respawnSeconds = Mathf.Max(0f, respawnSeconds);
            ResolveReferences();
        }

        public string GetInteractionLabel(GameObject actor)
        {
            return gatherItem != null ? "采集 " + gatherItem.DisplayName : "采集";
        }

        public float GetInteractionDuration(GameObject actor)
        {
            return InteractionDuration;
        }

        public bool CanInteract(GameObject actor)
        {
            // The built-in interaction refuses when another interactable on this object has taken
            // over, when nothing is left to gather, or when there is no actor.
            if (HasSpecializedInteraction() || !IsGatherAvailable || actor == null)
            {
                return false;
            }
            // A drop prefab is needed to spawn the burst, and the actor must carry a
            // CharacterInventory.
            return dropPrefab != null && actor.GetComponent<CharacterInventory>() != null;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
            {
                return false;
            }

            // The gather is counted only after the drop spawns, so a failed spawn consumes
            // nothing.
            WorldPickup drop = SpawnGatherDrop(gatherItem, GatherAmount, actor);
            if (drop == null)
            {
                return false;
            }
            CompleteGather(GatherAmount);
            return true;
        }

        /// <summary>
        /// Spawns pickups without touching the gather count. Delegating components can pass
        /// themselves as interactionSource, and this object is used when none is given.
        /// </summary>
        public WorldPickup SpawnGatherDrop(ItemDefinition item, int amount, GameObject actor = null, IWorldInteractable interactionSource = null)
        {
            if (dropPrefab == null || item == null || amount <= 0)
            {
                return null;
            }
            return GatheredPickupBurst.Spawn(interactionSource ?? this, actor, dropPrefab, WorldPickup.PickupType.Item,
                amount, item, scatterDistance, scatterHeight, scatterDuration, scatterSpins);
        }

        /// <summary>
        /// Spends one gather and reports what it yields, leaving delivery to the caller. Both outs
        /// stay null and 0 when nothing is available.
        /// </summary>
        public bool TryConsumeGather(out ItemDefinition item, out int amount)
        {
            item = null;
            amount = 0;
            if (!IsGatherAvailable)
            {
                return false;
            }
            item = gatherItem;
            amount = GatherAmount;
            CompleteGather(amount);
            return true;
        }

        public bool TryConsumeAllGathers(out ItemDefinition item, out int amount)
        {
            item = null;
            amount = 0;
            if (!IsGatherAvailable)
            {
                return false;
            }
            item = gatherItem;
            int gathers = remainingGatherCount;
            // Computed in long to avoid overflow. Example: 3 per gather × 4 remaining = 12; any
            // product above int.MaxValue is clamped to int.MaxValue.
            long total = (long)GatherAmount * gathers;
            amount = total > int.MaxValue ? int.MaxValue : (int)total;
            CompleteGather(amount, gathers);
            return true;
        }

        public void Configure(float duration, Transform anchor = null)
        {
            // Only the hold time and anchor change; the gather state is left as it is.
            interactionDuration = Mathf.Max(0f, duration);
            interactionAnchor = anchor;
        }

        /// <summary>
        /// Applies production-facing gather rules after the object has been instantiated.
        /// Prefab references remain SerializeField-owned; call this before relying on the new
        /// rules in gameplay code.
        /// </summary>
        public void ConfigureReward(ItemDefinition item, int amountPerGather = 1,
            int gatherCount = 1, float respawnDelay = 0f, bool destroyOnDepletion = true)
        {
            gatherItem = item;
            gatherAmount = Mathf.Max(1, amountPerGather);
            maximumGatherCount = Mathf.Max(1, gatherCount);
            respawnSeconds = Mathf.Max(0f, respawnDelay);
            destroyWhenDepleted = destroyOnDepletion;
            // Clearing the flag makes InitializeRuntimeState refill the count to the new maximum
            // and mark the object available, and the presentation is then shown to match.
            runtimeStateInitialized = false;
            InitializeRuntimeState();
            SetPresentationAvailable(available);
        }

        /// <summary>Restores the remaining gather count; a negative value restores the maximum.</summary>
        public void RestoreRemainingGatherCount(int value)
        {
            // Example with maximum 3: an input of 5 gives 3, and −1 gives 3. An input of 0 hides
            // the object without calling Deplete, so no sound plays and no respawn or destroy
            // happens.
            runtimeStateInitialized = true;
            int maximum = MaximumGatherCount;
            remainingGatherCount = value < 0 ? maximum : Mathf.Clamp(value, 0, maximum);
            available = remainingGatherCount > 0;
            SetPresentationAvailable(available);
        }

        public void ConfigureDropPrefab(WorldPickup prefab)
        {
            dropPrefab = prefab;
        }

        /// <summary>Enables or disables gathering and the interaction collider from outside.</summary>
        public void SetExternalInteractionAvailable(bool value)
        {
            // Only the collider is updated here; the Visual child keeps following availability
            // alone.
            externalInteractionAvailable = value;
            if (interactionCollider != null)
            {
                interactionCollider.enabled = available && externalInteractionAvailable;
            }
        }

        /// <summary>
        /// Writes a plain-text status block for the GM debug view, including whether another
        /// interactable has taken over.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Gatherable]");
            builder.Append("Item: ").AppendLine(gatherItem != null ? gatherItem.DisplayName + " (" + gatherItem.ItemId + ")" : "none");
            builder.Append("Per gather: ").AppendLine(GatherAmount.ToString());
            builder.Append("Remaining: ").Append(remainingGatherCount).Append(" / ").AppendLine(MaximumGatherCount.ToString());
            builder.Append("Respawn: ").Append(respawnSeconds.ToString("F1")).AppendLine("s");
            builder.Append("Drop prefab: ").AppendLine(dropPrefab != null ? dropPrefab.name : "none");
            builder.Append("Delegated: ").AppendLine(HasSpecializedInteraction() ? "yes" : "no");
        }

        /// <summary>
        /// Fills the count and marks the object available only on the first call after the flag is
        /// cleared.
        /// </summary>
        private void InitializeRuntimeState()
        {
            if (runtimeStateInitialized)
            {
                return;
            }
            remainingGatherCount = MaximumGatherCount;
            available = true;
            runtimeStateInitialized = true;
        }

        private void CompleteGather(int collected, int consumedGatherCount = 1)
        {
            // At least one gather is consumed and the count never drops below 0. The collected
            // value is used only in the log message.
            remainingGatherCount = Mathf.Max(0, remainingGatherCount - Mathf.Max(1, consumedGatherCount));
            // Falls back to the shared collect sound when the gathered cue does not play.
            if (!SoundManager.TryPlaySfx(gatheredSound))
            {
                Fenberio.Audio.GameplayAudioRouter.TryPlayCollect();
            }
            debug.Log(this, "GatherableObject", string.Format("Gathered {0} x{1}; {2}/{3} gathers remain.",
                gatherItem.DisplayName, collected, remainingGatherCount, MaximumGatherCount));
            if (remainingGatherCount <= 0)
            {
                Deplete();
            }
        }

        private void Deplete()
        {
            available = false;
            SoundManager.TryPlaySfx(depletedSound);

            // Order of outcomes: respawn after a delay, otherwise destroy, otherwise just hide.
            // Outside play mode the object is only hidden.
            if (respawnSeconds > 0.0f && Application.isPlaying)
            {
                SetPresentationAvailable(false);
                Invoke(nameof(Respawn), respawnSeconds);
                return;
            }

            if (destroyWhenDepleted && Application.isPlaying)
            {
                Destroy(gameObject);
                return;
            }

            SetPresentationAvailable(false);
        }

        private void Respawn()
        {
            // Refills to the current maximum, then shows the object again.
            remainingGatherCount = MaximumGatherCount;
            available = true;
            SetPresentationAvailable(true);
            SoundManager.TryPlaySfx(respawnedSound);
            debug.Log(this, "GatherableObject", string.Format("Respawned with {0} gathers.", remainingGatherCount));
        }

        private void SetPresentationAvailable(bool value)
        {
            if (interactionCollider != null)
            {
                interactionCollider.enabled = value && externalInteractionAvailable;
            }

            // Skipped when Visual resolves to this GameObject, so deactivating it cannot disable
            // this component.
            if (visualRoot != null && visualRoot != gameObject)
            {
                visualRoot.SetActive(value);
            }
        }

        private bool HasSpecializedInteraction()
        {
            // Checked on each call, so enabling or disabling another interactable switches the
            // built-in interaction at once; disabled ones do not count.
            MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour == this || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                if (behaviour is IWorldInteractable)
                {
                    return true;
                }
            }
            return false;
        }

        private void ResolveReferences()
        {
            if (interactionCollider == null)
            {
                // Each reference is looked up only while still null, so these calls are cheap
                // after the first.
                interactionCollider = GetComponent<Collider2D>();
            }

            if (visualRoot == null)
            {
                // Transform.Find with a plain name searches only direct children.
                Transform visual = transform.Find("Visual");
                if (visual != null)
                {
                    visualRoot = visual.gameObject;
                }
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (!showInteractionGizmo)
            {
                return;
            }

            // Draws the collider's world bounds, or a small sphere at the interaction anchor when
            // there is no 2D collider.
            Collider2D collider = GetComponent<Collider2D>();
            Gizmos.color = new Color(0.25f, 0.9f, 0.55f, 0.85f);
            if (collider != null)
            {
                Gizmos.DrawWireCube(collider.bounds.center, collider.bounds.size);
            }
            else
            {
                Gizmos.DrawWireSphere(InteractionTransform.position, 0.2f);
            }
        }
    }
}
