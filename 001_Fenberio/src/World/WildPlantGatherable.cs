/*
 * Turns a scene object into a wild plant that grows on game time and, once mature, can be gathered
 * to scatter its seed item as a world pickup. While enabled, WildPlantGatherable listens to
 * TimeController events and turns elapsed game hours into growth points through a
 * GameTimeIntervalClock. When the definition's requirement is met, the plant switches from the
 * seed look to the mature look. RefreshVisual then swaps the sprite, re-poses the visual and tells
 * the sibling GatherableObject whether interaction is open. WorldInteractionRegistry keeps a
 * static list of enabled interactables, and WorldItemDropSpawner instantiates and initializes
 * pickup prefabs for items and coins.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// The sibling GatherableObject holds the reward item, gather counts and availability; this
    /// component decides when that reward may be taken and turns it into a seed burst.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(GatherableObject))]
    [AddComponentMenu("Fenberio/World/Wild Plant Gatherable")]
    public sealed class WildPlantGatherable : MonoBehaviour, IWorldInteractable, IWorldInteractionSelectionFeedback
    {
        /// <summary>
        /// Enabled on the per-instance selection material to draw the outline, so the visual's
        /// shader must support this keyword for anything to show.
        /// </summary>
        private const string OutlineKeyword = "OUTBASE_ON";
        /// <summary>
        /// Enabled plants, exposed through All; OnEnable adds with a duplicate check and OnDisable
        /// removes.
        /// </summary>
        private static readonly List<WildPlantGatherable> ActiveGatherables = new List<WildPlantGatherable>();

        [Header("Wild plant growth")]
        [SerializeField] private PlantDefinition definition;
        /// <summary>
        /// Only Mature versus not-Mature matters here: any other stage draws as the seed sprite and
        /// keeps growing.
        /// </summary>
        [SerializeField] private PlantStage stage = PlantStage.Mature;
        /// <summary>
        /// With 12, the plant gains one point per 12 game hours; a definition requiring 3 points
        /// therefore matures it after 36 game hours.
        /// </summary>
        [SerializeField, Min(0f), InspectorName("每点成长值所需游戏小时"),
         Tooltip("Game hours required to gain one growth point. Set to 0 to disable natural growth.")]
        private float growthGameHoursPerPoint = 12f;
        /// <summary>
        /// Points toward ActiveGrowthRequired; set back to zero on maturing.
        /// </summary>
        [SerializeField, Min(0f)] private float growth;
        [SerializeField] private SpriteRenderer visual;

        [Header("Wild plant seed drop")]
        [SerializeField] private WorldPickup seedDropPrefab;
        /// <summary>
        /// Each scatter vector is handed unchanged to GatheredPickupBurst.Spawn when seeds drop.
        /// </summary>
        [SerializeField] private Vector2 seedScatterDistance = new Vector2(0.75f, 1.35f);
        [SerializeField] private Vector2 seedScatterHeight = new Vector2(0.9f, 1.45f);
        [SerializeField] private Vector2 seedScatterDuration = new Vector2(0.5f, 0.78f);
        [SerializeField] private Vector2 seedScatterSpins = new Vector2(0.5f, 1.5f);

        private GatherableObject gatherable;
        /// <summary>
        /// The visual's local position and scale at rest, captured once per target transform; the
        /// seed pose is derived from these so repeated refreshes don't compound the shrink.
        /// </summary>
        private Transform visualPoseTarget;
        private Vector3 visualRestLocalPosition;
        private Vector3 visualRestLocalScale;
        private bool visualRestPoseInitialized;
        /// <summary>
        /// Reset with the current absolute hours and rate, then asked in HandleAbsoluteTimeChanged
        /// how many whole growth points have elapsed.
        /// </summary>
        private GameTimeIntervalClock growthClock;
        private bool interactionSelected;
        /// <summary>
        /// The renderer given the cloned material, its original material to restore, and the clone;
        /// ReleaseSelectionMaterial always clears all three together.
        /// </summary>
        private SpriteRenderer selectionRenderer;
        private Material selectionSourceMaterial;
        private Material selectionRuntimeMaterial;

        public static IReadOnlyList<WildPlantGatherable> All => ActiveGatherables;
        public event Action<WildPlantGatherable, WorldPickup> SeedDropSpawned;

        public PlantDefinition Definition => definition;
        public PlantStage Stage => stage;
        public float Growth => Mathf.Max(0f, growth);
        public float GrowthGameHoursPerPoint => Mathf.Max(0f, growthGameHoursPerPoint);
        public bool IsMature => stage == PlantStage.Mature;
        public WorldPickup SeedDropPrefab => seedDropPrefab;
        /// <summary>
        /// Falls back to this object's transform when no GatherableObject has been resolved.
        /// </summary>
        public Transform InteractionTransform => gatherable != null ? gatherable.InteractionTransform : transform;

        private void Awake()
        {
            // References come first because the rest pose is read from the visual that
            // ResolveReferences may locate.
            ResolveReferences();
            CaptureVisualRestPose();
        }

        private void OnEnable()
        {
            if (!ActiveGatherables.Contains(this)) ActiveGatherables.Add(this);
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            TimeController.OnNightStarted += HandleNightChanged;
            TimeController.OnNightEnded += HandleNightChanged;
            // Restarting the clock at the current time means hours that passed while disabled are
            // not credited as growth.
            ResetGrowthClock();
            ResolveReferences();
            // Lets the definition bring the serialized stage and growth into a valid active state
            // before the first redraw.
            NormalizeActiveGrowthState();
            RefreshVisual();
            // Clears any outline left from before the object was disabled.
            SetInteractionSelected(false);
            WorldInteractionRegistry.Register(this);
        }

        private void OnDisable()
        {
            ActiveGatherables.Remove(this);
            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            TimeController.OnNightStarted -= HandleNightChanged;
            TimeController.OnNightEnded -= HandleNightChanged;
            WorldInteractionRegistry.Unregister(this);
            // isActiveAndEnabled is already false here, so this releases the cloned material and
            // restores the original.
            SetInteractionSelected(false);
        }

        private void OnDestroy()
        {
            // Covers a clone still alive at destruction, restoring the renderer's material before
            // destroying it.
            ReleaseSelectionMaterial();
        }

        public void SetInteractionSelected(bool selected)
        {
            // An inactive component can never be selected, so it never keeps a cloned material.
            interactionSelected = selected && isActiveAndEnabled;
            RefreshSelectionOutline();
        }

        public string GetInteractionLabel(GameObject actor)
        {
            // Immature plants are still interactable (they show a message), so they get a generic
            // label.
            if (!IsMature) return "互动";
            var item = gatherable != null ? gatherable.GatherItem : null;
            return item != null ? "采集 " + item.DisplayName : "采集";
        }

        public float GetInteractionDuration(GameObject actor) => gatherable != null ? gatherable.InteractionDuration : 0f;

        public bool CanInteract(GameObject actor)
        {
            // The actor must carry a CharacterInventory, whatever the stage.
            if (gatherable == null || actor == null || actor.GetComponent<CharacterInventory>() == null) return false;
            // An immature plant accepts interaction whenever it has a definition, which lets
            // Interact show the not-ready message.
            if (!IsMature) return definition != null;
            return seedDropPrefab != null && gatherable.IsGatherAvailable;
        }

        public bool CanPrepareAsTutorialTarget(GameObject actor)
        {
            // Resolves references first so gatherable is populated for the checks below.
            ResolveReferences();
            // Unlike CanInteract, this ignores stage and current availability and only needs a
            // configured reward with gathers left, since preparing can force maturity.
            return seedDropPrefab != null && gatherable != null && gatherable.HasConfiguredReward
                && gatherable.RemainingGatherCount > 0 && actor != null && actor.GetComponent<CharacterInventory>() != null;
        }

        public bool TryPrepareAsTutorialTarget(GameObject actor)
        {
            if (!CanPrepareAsTutorialTarget(actor)) return false;
            // Forcing maturity and redrawing also reopens interaction on the gatherable; the final
            // CanInteract still requires the gatherable to report a gather available.
            if (!IsMature)
            {
                stage = PlantStage.Mature;
                growth = 0f;
                RefreshVisual();
            }
            return CanInteract(actor);
        }

        public bool TryPrepareAsOpeningMaturePlant()
        {
            // Needs only a definition; reward and actor are not checked here.
            if (definition == null) return false;
            if (!IsMature)
            {
                stage = PlantStage.Mature;
                growth = 0f;
                ResetGrowthClock();
                RefreshVisual();
            }
            return IsMature;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor)) return false;
            if (!IsMature)
            {
                // Returns true with no gathers consumed; the message shows only if the actor has a
                // speech bubble component.
                actor.GetComponent<PlayerInteractionSpeechBubble>()?.ShowImmatureWildPlantMessage();
                return true;
            }
            // The gatherable reports the item and total amount taken, which become a single seed
            // burst.
            if (!gatherable.TryConsumeAllGathers(out ItemDefinition item, out int amount)) return false;
            SpawnSeedDrop(item, amount, actor);
            return true;
        }

        public void Initialize(PlantDefinition plantDefinition, float gameHoursPerGrowthPoint, PlantStage initialStage, bool configureGatherReward = true)
        {
            definition = plantDefinition;
            growthGameHoursPerPoint = Mathf.Max(0f, gameHoursPerGrowthPoint);
            if (definition != null) definition.ResolveActiveGrowthState(initialStage, 0f, out stage, out growth);
            else { stage = initialStage == PlantStage.Mature ? PlantStage.Mature : PlantStage.Seed; growth = 0f; }
            ResetGrowthClock();
            ResolveReferences();
            CaptureVisualRestPose();
            // Keeps the gatherable's amount, count, respawn and depletion settings and only swaps
            // the reward item to the definition's seed.
            if (configureGatherReward && gatherable != null && definition != null && definition.SeedItem != null)
            {
                gatherable.ConfigureReward(definition.SeedItem, gatherable.GatherAmount, gatherable.MaximumGatherCount, gatherable.RespawnSeconds, gatherable.DestroyWhenDepleted);
            }
            RefreshVisual();
        }

        public void RestoreGrowthState(PlantStage savedStage, float savedGrowth)
        {
            // The definition resolves the saved pair; without one, non-Mature stages become Seed
            // and negative growth is clamped to zero.
            if (definition != null) definition.ResolveActiveGrowthState(savedStage, savedGrowth, out stage, out growth);
            else { stage = savedStage == PlantStage.Mature ? PlantStage.Mature : PlantStage.Seed; growth = Mathf.Max(0f, savedGrowth); }
            // The clock restarts at the current time, so growth resumes counting from the moment
            // of restoring.
            ResetGrowthClock();
            RefreshVisual();
        }

        public void AddGrowth(float amount)
        {
            // Ignores non-positive amounts and plants already mature; nothing here ever moves a
            // plant back from Mature.
            if (definition == null || amount <= 0f || IsMature) return;
            PlantStage previousStage = stage;
            growth += amount;
            // Excess points are dropped: with a requirement of 3, growth 2 plus 5 points gives
            // Mature with growth 0, not 4.
            if (growth >= definition.ActiveGrowthRequired) { stage = PlantStage.Mature; growth = 0f; }
            RefreshVisual();
            // The effect plays only when the stage actually changed, which here means on maturing.
            if (stage != previousStage) PlayStageGrowthEffect();
        }

        public static WildPlantGatherable CreateRuntime(PlantDefinition plantDefinition, Vector3 position, Transform parent, float gameHoursPerGrowthPoint, PlantStage initialStage, bool playGrowthEffectOnSpawn = true)
        {
            GameObject prefab = ResolveRuntimePrefab(plantDefinition);
            if (prefab != null)
            {
                GameObject duplicatedGameObject = Instantiate(prefab, new Vector3(position.x, 0f, position.z), Quaternion.identity, parent);
                // plantDefinition is non-null here because ResolveRuntimePrefab returns null for a
                // null definition.
                duplicatedGameObject.name = "Wild " + plantDefinition.DisplayName;
                WildPlantGatherable duplicated = duplicatedGameObject.GetComponent<WildPlantGatherable>();
                // Adds the component when the prefab lacks one.
                if (duplicated == null) duplicated = duplicatedGameObject.AddComponent<WildPlantGatherable>();
                duplicated.Initialize(plantDefinition, gameHoursPerGrowthPoint, initialStage);
                if (playGrowthEffectOnSpawn) duplicated.PlayStageGrowthEffect();
                return duplicated;
            }
            GameObject go = new GameObject(plantDefinition != null ? "Wild " + plantDefinition.DisplayName : "Wild Gatherable");
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(position.x, 0f, position.z);
            // Fallback hierarchy: root with LandGridCell and a trigger collider, a child named
            // "Visual" with a billboarded sprite (the name ResolveReferences looks for), and the
            // gatherable.
            go.AddComponent<LandGridCell>();
            BoxCollider2D boxCollider = go.AddComponent<BoxCollider2D>();
            boxCollider.isTrigger = true;

            GameObject visualObject = new GameObject("Visual");
            visualObject.transform.SetParent(go.transform, false);
            SpriteRenderer spriteRenderer = visualObject.AddComponent<SpriteRenderer>();
            spriteRenderer.spriteSortPoint = SpriteSortPoint.Pivot;
            visualObject.AddComponent<BillboardSprite>().Configure(BillboardSurfaceMode.Upright, true);

            GatherableObject gather = go.AddComponent<GatherableObject>();
            gather.Configure(1f, null);
            // Fallback reward: one item per gather, three gathers, no respawn, destroyed when
            // depleted; the item is the seed item or null.
            gather.ConfigureReward(plantDefinition != null ? plantDefinition.SeedItem : null, 1, 3, 0f, true);
            // On an active object AddComponent runs Awake and OnEnable at once; Initialize then
            // applies the definition and redraws using the explicitly assigned visual.
            WildPlantGatherable wildPlant = go.AddComponent<WildPlantGatherable>();
            wildPlant.visual = spriteRenderer;
            wildPlant.Initialize(plantDefinition, gameHoursPerGrowthPoint, initialStage);
            if (playGrowthEffectOnSpawn) wildPlant.PlayStageGrowthEffect();
            return wildPlant;
        }

        private static GameObject ResolveRuntimePrefab(PlantDefinition plantDefinition)
        {
            // Lookup order is the definition's own prefab, then the hybrid genome's body, head and
            // root sources; null when none provides one.
            if (plantDefinition == null) return null;
            if (plantDefinition.WildGatherablePrefab != null) return plantDefinition.WildGatherablePrefab;
            PlantHybridGenome genome = plantDefinition.HybridGenome;
            if (genome == null) return null;
            if (genome.BodySource != null && genome.BodySource.WildGatherablePrefab != null) return genome.BodySource.WildGatherablePrefab;
            if (genome.HeadSource != null && genome.HeadSource.WildGatherablePrefab != null) return genome.HeadSource.WildGatherablePrefab;
            if (genome.RootSource != null && genome.RootSource.WildGatherablePrefab != null) return genome.RootSource.WildGatherablePrefab;
            return null;
        }

        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            // Skipped without a definition, once mature, or when the rate is zero (growth
            // disabled).
            if (definition == null || IsMature || GrowthGameHoursPerPoint <= 0f) return;
            int gainedPoints = growthClock.ConsumeElapsed(absoluteHours, GrowthGameHoursPerPoint);
            if (gainedPoints <= 0) return;
            AddGrowth(gainedPoints);
        }

        private void ResetGrowthClock()
        {
            // Leaves the clock untouched when there is no TimeController or growth is disabled.
            if (TimeController.Instance == null || GrowthGameHoursPerPoint <= 0f) return;
            growthClock.Reset(TimeController.Instance.AbsoluteHours, GrowthGameHoursPerPoint);
        }

        private void HandleNightChanged(int _)
        {
            // Night start and end both redraw so the sprite switches between its day and night
            // variants.
            RefreshVisual();
        }

        private void RefreshVisual()
        {
            // Every redraw re-runs ResolveReferences, which can also re-point the reward item at
            // the seed item.
            ResolveReferences();
            if (visual == null || definition == null) return;
            bool isNight = TimeController.Instance != null && TimeController.Instance.IsNight;
            visual.spriteSortPoint = SpriteSortPoint.Pivot;
            // Any non-Mature stage asks the definition for the Seed sprite.
            visual.sprite = definition.GetWorldVisualSprite(IsMature ? PlantStage.Mature : PlantStage.Seed, isNight);
            ApplyGrowthStageVisualPose();
            // Interaction on the gatherable is opened exactly when the plant is mature and closed
            // otherwise.
            if (gatherable != null) gatherable.SetExternalInteractionAvailable(IsMature);
            RefreshSelectionOutline();
        }

        private void RefreshSelectionOutline()
        {
            // Not selected: put the original material back and drop any clone.
            if (!interactionSelected)
            {
                ReleaseSelectionMaterial();
                return;
            }
            if (visual == null) return;
            // Still showing our clone on the same renderer, so it is reused and only the keyword
            // is reapplied.
            if (selectionRuntimeMaterial != null && selectionRenderer == visual &&
                visual.sharedMaterial == selectionRuntimeMaterial)
            {
                selectionRuntimeMaterial.EnableKeyword(OutlineKeyword);
                return;
            }
            // The visual or its material has changed, so the old clone is released and the current
            // material is copied afresh.
            ReleaseSelectionMaterial();
            Material sourceMaterial = visual.sharedMaterial;
            if (sourceMaterial == null) return;
            selectionRenderer = visual;
            selectionSourceMaterial = sourceMaterial;
            // DontSave keeps the clone out of saved scenes and assets.
            selectionRuntimeMaterial = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + " (Wild Plant Selection Instance)",
                hideFlags = HideFlags.DontSave
            };
            selectionRuntimeMaterial.EnableKeyword(OutlineKeyword);
            selectionRenderer.sharedMaterial = selectionRuntimeMaterial;
        }

        private void ReleaseSelectionMaterial()
        {
            // Restores the original only if the renderer still shows the clone, so a material set
            // elsewhere in the meantime is left alone.
            if (selectionRenderer != null && selectionRenderer.sharedMaterial == selectionRuntimeMaterial)
                selectionRenderer.sharedMaterial = selectionSourceMaterial;
            if (selectionRuntimeMaterial != null)
            {
                // Destroy is deferred in play mode; edit mode needs DestroyImmediate.
                if (Application.isPlaying) Destroy(selectionRuntimeMaterial);
                else DestroyImmediate(selectionRuntimeMaterial);
            }
            selectionRenderer = null;
            selectionSourceMaterial = null;
            selectionRuntimeMaterial = null;
        }

        private void ApplyGrowthStageVisualPose()
        {
            if (visual == null) return;
            CaptureVisualRestPose();
            if (!visualRestPoseInitialized) return;
            PlantHybridizationSettings balance = definition != null ? definition.RarityBalanceSettings : null;
            // Seed look multiplies the rest scale by SeedVisualScale (0.4 without settings) and
            // raises it by SeedVisualYOffset; rest scale (1,1,1) becomes (0.4,0.4,0.4). Mature
            // restores the rest pose exactly.
            if (!IsMature)
            {
                float seedScale = balance != null ? balance.SeedVisualScale : 0.4f;
                float seedYOffset = balance != null ? balance.SeedVisualYOffset : 0f;
                visualPoseTarget.localScale = visualRestLocalScale * seedScale;
                visualPoseTarget.localPosition = visualRestLocalPosition + Vector3.up * seedYOffset;
            }
            else
            {
                visualPoseTarget.localScale = visualRestLocalScale;
                visualPoseTarget.localPosition = visualRestLocalPosition;
            }
        }

        private void PlayStageGrowthEffect()
        {
            if (definition == null || visual == null) return;
            PlantHybridizationSettings balance = definition.RarityBalanceSettings;
            GameObject effectPrefab = balance != null ? balance.StageGrowthEffectPrefab : null;
            if (effectPrefab == null) return;
            // Parented to the visual at a small fixed offset, so it follows the sprite's pose.
            GameObject effect = Instantiate(effectPrefab, visual.transform, false);
            effect.transform.localPosition = new Vector3(0f, 0.25f, -0.01f);
            effect.transform.localRotation = Quaternion.identity;
            // In play mode it lives for the particle lifetime; in edit mode it is destroyed
            // immediately.
            if (Application.isPlaying) Destroy(effect, ResolveParticleEffectLifetime(effect));
            else DestroyImmediate(effect);
        }

        private void SpawnSeedDrop(ItemDefinition item, int amount, GameObject actor)
        {
            WorldPickup dropped = GatheredPickupBurst.Spawn(
                this,
                actor,
                seedDropPrefab,
                WorldPickup.PickupType.Item,
                amount,
                item,
                seedScatterDistance,
                seedScatterHeight,
                seedScatterDuration,
                seedScatterSpins);
            // Listeners hear only about drops that were actually spawned.
            if (dropped != null) SeedDropSpawned?.Invoke(this, dropped);
        }

        private static float ResolveParticleEffectLifetime(GameObject effect)
        {
            if (effect == null) return 0.1f;
            ParticleSystem[] systems = effect.GetComponentsInChildren<ParticleSystem>(true);
            float lifetime = 0f;
            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystem.MainModule main = systems[index].main;
                // Per system: maximum start delay plus duration plus maximum start lifetime.
                // Example: delay 0, duration 1, lifetime 0.5 gives 1.5, then 1.75 seconds after
                // the margin below.
                lifetime = Mathf.Max(lifetime, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            }
            // Adds a 0.25 second margin and never returns less than 0.1.
            return Mathf.Max(0.1f, lifetime + 0.25f);
        }

        private void ResolveReferences(bool configureRuntimeReward = true)
        {
            if (gatherable == null) gatherable = GetComponent<GatherableObject>();
            ItemDefinition expectedItem = definition != null ? definition.SeedItem : null;
            // The reward item is rewritten only for objects in a valid scene whose item differs
            // from the seed item; OnValidate passes false so inspector edits never change the
            // reward.
            if (configureRuntimeReward && gameObject.scene.IsValid() && gatherable != null && expectedItem != null && gatherable.GatherItem != expectedItem)
                gatherable.ConfigureReward(expectedItem, gatherable.GatherAmount, gatherable.MaximumGatherCount, gatherable.RespawnSeconds, gatherable.DestroyWhenDepleted);
            if (visual == null)
            {
                // A child named "Visual" wins; otherwise the first SpriteRenderer in children,
                // inactive ones included.
                Transform visualTransform = transform.Find("Visual");
                visual = visualTransform != null ? visualTransform.GetComponent<SpriteRenderer>() : GetComponentInChildren<SpriteRenderer>(true);
            }
        }

        private void CaptureVisualRestPose()
        {
            if (visual == null) return;
            Transform target = visual.transform;
            // Captured once per target, so poses applied later are not mistaken for the rest pose.
            if (visualRestPoseInitialized && visualPoseTarget == target) return;
            visualPoseTarget = target;
            visualRestLocalPosition = target.localPosition;
            visualRestLocalScale = target.localScale;
            visualRestPoseInitialized = true;
        }

        private void NormalizeActiveGrowthState()
        {
            if (definition == null) return;
            // The definition overwrites both fields with its resolved active state.
            definition.ResolveActiveGrowthState(stage, growth, out stage, out growth);
        }

        private void OnValidate()
        {
            // Clamps inspector values to non-negative and looks up references without touching the
            // reward.
            growth = Mathf.Max(0f, growth);
            growthGameHoursPerPoint = Mathf.Max(0f, growthGameHoursPerPoint);
            ResolveReferences(false);
        }
    }

    public static class WorldInteractionRegistry
    {
        /// <summary>
        /// Holds any enabled MonoBehaviour implementing IWorldInteractable; nulls,
        /// non-interactables and duplicates are refused in Register.
        /// </summary>
        private static readonly List<MonoBehaviour> Active = new List<MonoBehaviour>();

        public static IReadOnlyList<MonoBehaviour> AllActive => Active;

        /// <summary>
        /// Cleared at subsystem registration so entries from a previous play session don't carry
        /// over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Active.Clear();
        }

        public static void Register(MonoBehaviour behaviour)
        {
            if (behaviour == null || !(behaviour is IWorldInteractable) || Active.Contains(behaviour)) return;
            Active.Add(behaviour);
        }

        public static void Unregister(MonoBehaviour behaviour)
        {
            if (behaviour != null) Active.Remove(behaviour);
        }
    }

    public static class WorldItemDropSpawner
    {
        public static WorldPickup SpawnItem(WorldPickup prefab, ItemDefinition item, int amount, Vector3 position, Transform parent = null)
        {
            // Refuses a null item before delegating to Spawn.
            if (item == null) return null;
            return Spawn(prefab, WorldPickup.PickupType.Item, amount, item, position, parent);
        }

        public static WorldPickup SpawnCoins(WorldPickup prefab, int amount, Vector3 position, Transform parent = null)
        {
            // One pickup per coin, each worth 1: amount 3 spawns three pickups; returns the first
            // non-null one, or null.
            WorldPickup first = null;
            for (int index = 0; prefab != null && index < Mathf.Max(0, amount); index++)
            {
                WorldPickup coins = Spawn(prefab, WorldPickup.PickupType.Coins, 1, null, position, parent);
                if (first == null) first = coins;
            }
            return first;
        }

        public static int SpawnCoinDrops(
            WorldPickup prefab,
            int amount,
            Vector3 position,
            Transform parent,
            List<WorldPickup> results)
        {
            // Same loop as SpawnCoins, but the list is cleared first, gets every non-null pickup,
            // and the return value counts them.
            results?.Clear();
            int spawned = 0;
            for (int index = 0; prefab != null && index < Mathf.Max(0, amount); index++)
            {
                WorldPickup coins = Spawn(prefab, WorldPickup.PickupType.Coins, 1, null, position, parent);
                if (coins == null) continue;
                results?.Add(coins);
                spawned++;
            }
            return spawned;
        }

        public static WorldPickup Spawn(WorldPickup prefab, WorldPickup.PickupType pickupType, int amount, ItemDefinition item, Vector3 position, Transform parent = null)
        {
            // Refuses a null prefab, non-positive amounts, and Item pickups without an item; the
            // spawn is unrotated and initialized right after instantiation.
            if (prefab == null || amount <= 0) return null;
            if (pickupType == WorldPickup.PickupType.Item && item == null) return null;
            WorldPickup spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, parent);
            spawned.Initialize(pickupType, amount, item);
            return spawned;
        }
    }
}
