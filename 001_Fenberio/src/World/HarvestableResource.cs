/*
 * A world resource that can be harvested a limited number of times. Each successful Interact
 * scatters one unit through GatheredPickupBurst, decrements remainingHarvests and plays a sound.
 * At zero it either hides its collider and sprite and schedules Respawn after respawnSeconds, or
 * destroys itself. It registers with WorldInteractionRegistry while enabled and reports its state
 * to the GM debug panel. When a GatherableObject is attached, its interaction transform and
 * duration take precedence over this component's own fields.
 */
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.World
{
    [DisallowMultipleComponent]
    public sealed class HarvestableResource : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider
    {
        /// <summary>
        /// Filled from the same GameObject by ResolveReferences when left unset.
        /// </summary>
        [SerializeField, Tooltip("来自采集物母 Prefab 的通用交互配置；未配置时使用本组件的兼容字段。")] private GatherableObject gatherable;
        [SerializeField] private ItemDefinition yieldItem;
        [SerializeField] private WorldPickup.PickupType yieldType;
        /// <summary>
        /// This is the number of harvests before depletion, not the quantity per harvest; each
        /// harvest drops one unit.
        /// </summary>
        [SerializeField, Min(1)] private int yieldAmount = 1;
        /// <summary>
        /// The scatter ranges are (min, max) pairs sampled per pickup.
        /// </summary>
        [SerializeField] private Vector2 scatterDistance = new Vector2(0.75f, 1.35f);
        [SerializeField] private Vector2 scatterHeight = new Vector2(0.9f, 1.45f);
        [SerializeField] private Vector2 scatterDuration = new Vector2(0.5f, 0.78f);
        [SerializeField] private Vector2 scatterSpins = new Vector2(0.5f, 1.5f);
        /// <summary>
        /// Zero means the object is destroyed when depleted instead of respawning.
        /// </summary>
        [SerializeField, Min(0f)] private float respawnSeconds;
        [SerializeField, Min(0f)] private float interactionDuration = 0.9f;
        [SerializeField] private WorldPickup dropPrefab;
        [Header("Audio")]
        [SerializeField] private SoundCue harvestedSound = new SoundCue();
        [SerializeField] private SoundCue depletedSound = new SoundCue();
        [SerializeField] private SoundCue respawnedSound = new SoundCue();
        [SerializeField] private SpriteRenderer visual;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private Collider2D cachedCollider;
        /// <summary>
        /// Counts down from MaximumHarvests; CanInteract refuses at zero, and Respawn or Initialize
        /// restores it.
        /// </summary>
        private int remainingHarvests;

        public ItemDefinition YieldItem => yieldItem;
        public WorldPickup.PickupType YieldType => yieldType;
        /// <summary>
        /// Clamps to at least 1 even if the serialized value is lower.
        /// </summary>
        public int MaximumHarvests => Mathf.Max(1, yieldAmount);
        public Transform InteractionTransform => gatherable != null ? gatherable.InteractionTransform : transform;
        public int RemainingHarvests => remainingHarvests;

        public string GetInteractionLabel(GameObject actor)
        {
            // The label names the item only for item-type yields that have a definition; every
            // other case shows the generic label.
            return yieldType == WorldPickup.PickupType.Item && yieldItem != null
                ? "采集 " + yieldItem.DisplayName
                : "采集资源";
        }

        public float GetInteractionDuration(GameObject actor)
        {
            return gatherable != null ? gatherable.InteractionDuration : interactionDuration;
        }

        public int GMDebugPriority => 210;
        public string GMDebugTitle => name + " (Resource)";

        /// <summary>
        /// Sets remainingHarvests directly, so a call after Awake resets the count; amount is
        /// clamped to at least 1 and a negative delay to 0.
        /// </summary>
        public void Initialize(WorldPickup.PickupType type, int amount, ItemDefinition item = null, float respawnDelay = 0f)
        {
            yieldType = type;
            yieldAmount = Mathf.Max(1, amount);
            remainingHarvests = yieldAmount;
            yieldItem = item;
            respawnSeconds = Mathf.Max(0f, respawnDelay);
        }

        private void Awake()
        {
            ResolveReferences();
            cachedCollider = GetComponent<Collider2D>();
            // Starts at full capacity; a later Initialize call overrides this.
            remainingHarvests = Mathf.Max(1, yieldAmount);
        }

        private void OnEnable()
        {
            WorldInteractionRegistry.Register(this);
        }

        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
        }

        private void OnValidate()
        {
            yieldAmount = Mathf.Max(1, yieldAmount);
            respawnSeconds = Mathf.Max(0f, respawnSeconds);
            interactionDuration = Mathf.Max(0f, interactionDuration);
            ResolveReferences();
        }

        public bool CanInteract(GameObject actor)
        {
            // Only actors that carry a CharacterInventory can harvest.
            return actor != null && remainingHarvests > 0 && actor.GetComponent<CharacterInventory>() != null;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
            {
                return false;
            }

            // The harvest is counted only when a drop actually spawned, so a missing prefab or a
            // failed spawn leaves the count unchanged.
            if (!SpawnDrop(actor))
            {
                return false;
            }

            remainingHarvests--;
            // Falls back to the generic collect sound when the configured cue does not play.
            if (!SoundManager.TryPlaySfx(harvestedSound))
            {
                GameplayAudioRouter.TryPlayCollect();
            }

            debug.Log(this, nameof(HarvestableResource), $"Harvested one {yieldType}; {remainingHarvests} remaining.");

            // Example: with yieldAmount 3, the first two harvests return here and the third
            // reaches the depletion branch.
            if (remainingHarvests > 0)
            {
                return true;
            }

            SoundManager.TryPlaySfx(depletedSound);
            if (respawnSeconds > 0f)
            {
                // Only the collider and sprite are turned off, so the GameObject stays active and
                // registered while hidden; CanInteract already refuses because remainingHarvests
                // is zero.
                SetAvailable(false);
                Invoke(nameof(Respawn), respawnSeconds);
            }
            else
            {
                Destroy(gameObject);
            }

            return true;
        }

        /// <summary>
        /// Passes an amount of 1, so each harvest yields one pickup. Returns false, with an error
        /// log, when no drop prefab is set, and also returns false when no pickup spawned.
        /// </summary>
        private bool SpawnDrop(GameObject actor)
        {
            if (dropPrefab == null)
            {
                Debug.LogError("[HarvestableResource] " + name + " has no Drop Prefab configured.", this);
                return false;
            }

            // 采摘交互统一不再生成可交互箱子，进入 Interact 流程后一律散射 Pickup。
            return GatheredPickupBurst.Spawn(
                       this,
                       actor,
                       dropPrefab,
                       yieldType,
                       1,
                       yieldItem,
                       scatterDistance,
                       scatterHeight,
                       scatterDuration,
                       scatterSpins) != null;
        }

        private void Respawn()
        {
            remainingHarvests = Mathf.Max(1, yieldAmount);
            SetAvailable(true);
            SoundManager.TryPlaySfx(respawnedSound);
            debug.Log(this, nameof(HarvestableResource), $"Respawned with {remainingHarvests} harvests.");
        }

        /// <summary>
        /// Either the collider or the sprite may be absent; each is toggled only if present.
        /// </summary>
        private void SetAvailable(bool available)
        {
            if (cachedCollider != null)
            {
                cachedCollider.enabled = available;
            }

            if (visual != null)
            {
                visual.enabled = available;
            }
        }

        /// <summary>
        /// Draws only when the debug settings allow drawing while unselected.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// Draws for the selected object when the debug settings allow it, and also when there are
        /// no debug settings.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawDebugGizmos();
            }
        }

        private void DrawDebugGizmos()
        {
            // Nothing is drawn when a GatherableObject is attached.
            if (gatherable != null)
            {
                return;
            }

            // Falls back to GetComponent because gizmos also run in edit mode, before Awake has
            // cached the collider.
            Collider2D surface = cachedCollider != null ? cachedCollider : GetComponent<Collider2D>();
            Gizmos.color = new Color(0.3f, 0.9f, 0.35f, 0.75f);
            if (surface != null)
            {
                Gizmos.DrawWireCube(surface.bounds.center, surface.bounds.size);
            }
            else
            {
                Gizmos.DrawWireSphere(transform.position, 0.2f);
            }
        }

        /// <summary>
        /// Writes the drop name, remaining and configured harvest counts, respawn delay, and this
        /// component's own interaction duration.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Harvestable]");
            builder.Append("Drop: ").AppendLine(yieldItem != null ? yieldItem.DisplayName : yieldType.ToString());
            builder.Append("Remaining: ").Append(remainingHarvests).Append(" / ").AppendLine(yieldAmount.ToString());
            builder.Append("Respawn: ").Append(respawnSeconds.ToString("F1")).AppendLine("s");
            builder.Append("Interaction: ").Append(interactionDuration.ToString("F2")).AppendLine("s");
        }

        /// <summary>
        /// Fills only empty references: gatherable from the same object, and visual from the first
        /// SpriteRenderer in the children, inactive ones included.
        /// </summary>
        private void ResolveReferences()
        {
            if (gatherable == null)
            {
                gatherable = GetComponent<GatherableObject>();
            }

            if (visual == null)
            {
                visual = GetComponentInChildren<SpriteRenderer>(true);
            }
        }
    }
}
