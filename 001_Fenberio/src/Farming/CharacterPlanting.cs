/*
 * Lets a character plant seeds in farm plots and then water, fertilize or harvest one focused
 * plant. Each planting request goes through CanPlant, which looks up the seed's plant definition,
 * needs plot space and rejects spots too close to an existing plant. Creation then instantiates
 * the prefab under the plot's container, initializes and registers it, focuses it, plays a sound
 * and raises Planted. The planting paths differ only in how the seed leaves the inventory, while
 * restoring builds plants without touching the inventory. Care actions act only when the focused
 * plant is in interaction range; otherwise the motor is sent towards it.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Planting")]
    public sealed class CharacterPlanting : MonoBehaviour
    {
        /// <summary>
        /// Distance on the movement plane that must separate plants: IsPositionFree rejects a spot
        /// closer than this to any existing plant, and the debug gizmo draws it as a circle.
        /// </summary>
        [SerializeField, Min(0.2f)] private float minimumPlantSpacing = 0.85f;

        /// <summary>
        /// Handed to each new plant's Initialize; both Configure overloads overwrite it, with null
        /// when no material is given.
        /// </summary>
        [SerializeField] private Material spriteMaterial;
        [Header("Audio")][SerializeField] private SoundCue plantedSound = new SoundCue();
        [Header("Debug")][SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private CharacterInventory inventory;
        private CharacterMotor2D motor;
        private CharacterInteraction playerInteraction;
        /// <summary>
        /// Set by Focus and by each successful planting, and cleared only by a successful harvest;
        /// the restore path leaves it unchanged.
        /// </summary>
        private PlantInstance focusedPlant;

        /// <summary>
        /// Raised only after the new plant is registered with its plot, passing the definition's
        /// seed item.
        /// </summary>
        public event Action<FarmPlot, PlantInstance, ItemDefinition> Planted;
        public PlantInstance FocusedPlant => this.focusedPlant;

        private void Awake()
        {
            this.ResolveReferences();
        }

        /// <summary>
        /// Fetches sibling components on the same GameObject; any of them may be null. Public entry
        /// points call this again, so they also work when called before Awake.
        /// </summary>
        private void ResolveReferences()
        {
            this.inventory = this.GetComponent<CharacterInventory>();
            this.motor = this.GetComponent<CharacterMotor2D>();
            this.playerInteraction = this.GetComponent<CharacterInteraction>();
        }

        /// <summary>
        /// Seed and prefab are pushed into the definition only when one is given, but the material
        /// is replaced either way.
        /// </summary>
        public void Configure(PlantDefinition definition, ItemDefinition seed, PlantInstance prefab, Material material = null)
        {
            if (definition != null)
            {
                definition.ConfigureReferences(seed, prefab);
            }

            this.spriteMaterial = material;
        }

        /// <summary>Configures the sprite material only.</summary>
        public void Configure(Material material = null)
        {
            this.spriteMaterial = material;
        }

        public bool TryGetPlantDefinition(ItemDefinition seed, out PlantDefinition definition)
        {
            definition = this.ResolvePlant(seed);
            return definition != null;
        }

        /// <summary>
        /// Returns null when no plant is registered for the seed.
        /// </summary>
        public Sprite GetMaturePreviewSprite(ItemDefinition seed)
        {
            if (!this.TryGetPlantDefinition(seed, out PlantDefinition definition))
            {
                return null;
            }

            return definition.GetStageSprite(PlantStage.Mature);
        }

        /// <summary>
        /// Finds the FarmPlot on the hit collider or its parents. worldPoint is only used for the
        /// plot's CanPlantAt check; the plant's spot still comes from ResolvePlantPosition, and the
        /// seed comes from the selected stack.
        /// </summary>
        public bool TryPlantAt(Vector3 worldPoint, Collider2D hitCollider)
        {
            FarmPlot plot = hitCollider != null ? hitCollider.GetComponentInParent<FarmPlot>() : null;
            return plot != null && plot.CanPlantAt(worldPoint) && this.TryPlant(plot);
        }

        /// <summary>
        /// The spot is derived from the plot container's position in the same way as in the
        /// creation paths, so the spacing test checks the spot the plant would take. For example,
        /// with a spacing of 0.85, a plant 0.5 away makes this false.
        /// </summary>
        public bool CanPlant(FarmPlot plot, ItemDefinition seed)
        {
            this.ResolveReferences();
            if (plot == null || seed == null || this.inventory == null || !plot.HasSpace)
            {
                return false;
            }

            if (this.ResolvePlant(seed) == null)
            {
                return false;
            }

            Vector3 plantPosition = plot.ResolvePlantPosition(plot.PlantContainer.position);
            return this.IsPositionFree(plantPosition);
        }

        /// <summary>
        /// Plants from the selected inventory stack, which must be non-empty and of seed kind.
        /// </summary>
        public bool TryPlant(FarmPlot plot)
        {
            this.ResolveReferences();
            ItemStack stack = this.inventory != null ? this.inventory.SelectedStack : null;
            if (stack == null || stack.IsEmpty || stack.Item.Kind != ItemKind.Seed || !this.CanPlant(plot, stack.Item))
            {
                return false;
            }

            PlantDefinition plant = this.ResolvePlant(stack.Item);
            Vector3 position = plot.ResolvePlantPosition(plot.PlantContainer.position);
            // CreatePlant repeats the checks and then consumes the selected seed itself.
            return this.CreatePlant(plant, position, plot);
        }

        /// <summary>
        /// Plants the given seed, consuming one of it from the inventory.
        /// </summary>
        public bool TryPlant(FarmPlot plot, ItemDefinition seed)
        {
            // Works whether or not the seed is selected: it removes one seed first and, if
            // creation then fails, adds it back, so a failed attempt leaves the count unchanged.
            this.ResolveReferences();
            if (!this.CanPlant(plot, seed))
            {
                return false;
            }

            if (this.inventory == null || this.inventory.Count(seed) <= 0)
            {
                return false;
            }

            PlantDefinition plant = this.ResolvePlant(seed);
            Vector3 position = plot.ResolvePlantPosition(plot.PlantContainer.position);
            if (!this.inventory.TryRemove(seed, 1))
            {
                return false;
            }

            if (!this.CreatePlantWithoutConsuming(plant, position, plot))
            {
                this.inventory.Add(seed, 1);
                return false;
            }

            return true;
        }

        public void Focus(PlantInstance plant)
        {
            this.focusedPlant = plant;
        }

        /// <summary>
        /// False when nothing is focused or the plant is out of range; in the second case
        /// ResolveFocused has already set a motor destination, so a later call can succeed once the
        /// character has arrived.
        /// </summary>
        public bool WaterFocused()
        {
            PlantInstance plant = this.ResolveFocused();
            return plant != null && this.focusedPlant.TryWater(this.inventory);
        }

        public bool FertilizeFocused()
        {
            PlantInstance plant = this.ResolveFocused();
            return plant != null && this.focusedPlant.TryFertilize(this.inventory);
        }

        public bool HarvestFocused()
        {
            PlantInstance plant = this.ResolveFocused();
            if (plant == null || !plant.Harvest(this.inventory))
            {
                return false;
            }

            // Focus is dropped only after a successful harvest, so later actions do not target the
            // harvested plant.
            this.focusedPlant = null;
            return true;
        }

        private bool CreatePlant(PlantDefinition definition, Vector3 position, FarmPlot plot)
        {
            if (definition == null || this.inventory == null || plot == null || !plot.HasSpace || !this.IsPositionFree(position))
            {
                return false;
            }

            ItemStack selected = this.inventory.SelectedStack;
            // The selected stack must hold exactly this definition's seed, because consumption
            // below takes from the selected stack.
            if (selected == null || selected.Item != definition.SeedItem)
            {
                return false;
            }

            // The prefab is checked before consuming, so a missing prefab does not use up a seed.
            if (definition.PlantPrefab == null)
            {
                Debug.LogError($"[CharacterPlanting] {definition.DisplayName} has no Plant Prefab configured in Plant Config.", this);
                return false;
            }

            // The consumed seed must match the definition; otherwise planting stops here.
            if (!this.inventory.TryConsumeSelectedSeed(out ItemDefinition seed) || seed != definition.SeedItem)
            {
                return false;
            }

            return this.CreatePlantWithoutConsuming(definition, position, plot);
        }

        private bool CreatePlantWithoutConsuming(PlantDefinition definition, Vector3 position, FarmPlot plot)
        {
            if (definition == null || this.inventory == null || plot == null || !plot.HasSpace || !this.IsPositionFree(position))
            {
                return false;
            }

            PlantInstance prefab = definition.PlantPrefab;
            if (prefab == null)
            {
                Debug.LogError($"[CharacterPlanting] {definition.DisplayName} has no Plant Prefab configured in Plant Config.", this);
                return false;
            }

            // Parented under the plot's PlantContainer, at the resolved position.
            PlantInstance instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, plot.PlantContainer);
            instance.name = definition.DisplayName;
            instance.Initialize(definition, this.inventory, this.spriteMaterial, plot);
            // When the plot refuses the plant, the instance is destroyed so that no unregistered
            // plant is left in the scene.
            if (!plot.Register(instance))
            {
                UnityEngine.Object.Destroy(instance.gameObject);
                return false;
            }

            Fenberio.Rendering.PlacementScalePunch.PlayOrDefault(instance.transform);
            this.focusedPlant = instance;
            // Falls back to the shared collect sound when the configured cue could not be played.
            if (!SoundManager.TryPlaySfx(this.plantedSound)) GameplayAudioRouter.TryPlayCollect();
            this.debug.Log(this, nameof(CharacterPlanting), $"Planted {definition.DisplayName} at {position} on {plot.name}.");
            this.Planted?.Invoke(plot, instance, definition.SeedItem);
            return true;
        }

        private PlantDefinition ResolvePlant(ItemDefinition seed)
        {
            return PlantRegistry.FindBySeed(seed);
        }

        /// <summary>
        /// Creates a plant instance without consuming from inventory or requiring a selected stack.
        /// </summary>
        public PlantInstance CreatePlantForRestore(PlantDefinition definition, FarmPlot plot)
        {
            // Unlike planting, this skips the inventory and the spacing check and does not focus,
            // play sound or raise Planted. It returns null on any failure.
            this.ResolveReferences();
            if (definition == null || plot == null || !plot.HasSpace)
            {
                return null;
            }

            PlantInstance prefab = definition.PlantPrefab;
            if (prefab == null)
            {
                Debug.LogWarning($"[CharacterPlanting] {definition.DisplayName} has no Plant Prefab configured, cannot restore.", this);
                return null;
            }

            Vector3 position = plot.ResolvePlantPosition(plot.PlantContainer.position);
            PlantInstance instance = Instantiate(prefab, position, Quaternion.identity, plot.PlantContainer);
            instance.name = definition.DisplayName;
            instance.Initialize(definition, this.inventory, this.spriteMaterial, plot);
            if (!plot.Register(instance))
            {
                Destroy(instance.gameObject);
                return null;
            }

            return instance;
        }

        private PlantInstance ResolveFocused()
        {
            if (this.focusedPlant == null)
            {
                return null;
            }

            // For example, with the default range of 1.55, a plant 1.2 away is returned; a plant
            // 2.0 away makes the motor head for it, and null is returned.
            if (this.MovementPlaneDistance(this.transform.position, this.focusedPlant.transform.position) <= this.CurrentInteractionRange)
            {
                return this.focusedPlant;
            }

            this.motor?.SetDestination(this.focusedPlant.transform.position);
            return null;
        }

        private bool IsPositionFree(Vector3 position)
        {
            // Checks every PlantInstance in the shared list, across all plots, not just the target
            // plot; null entries are skipped.
            IReadOnlyList<PlantInstance> plants = PlantInstance.All;
            for (int i = 0; i < plants.Count; i++)
            {
                if (plants[i] != null && this.MovementPlaneDistance(plants[i].transform.position, position) < this.minimumPlantSpacing)
                {
                    return false;
                }
            }

            return true;
        }

        private float MovementPlaneDistance(Vector3 a, Vector3 b)
        {
            // Uses the motor's plane when a motor exists; otherwise it resolves a plane from this
            // component.
            return this.motor != null
                ? this.motor.DistanceOnMovementPlane(a, b)
                : MovementPlaneUtility.Distance(a, b, MovementPlaneUtility.Resolve(this));
        }

        private float CurrentInteractionRange
        {
            get
            {
                // 1.55 is the fallback range when the character has no CharacterInteraction.
                return this.playerInteraction != null
                    ? this.playerInteraction.InteractionRange
                    : 1.55f;
            }
        }

        private void OnDrawGizmos()
        {
            // Always-on gizmos need debug settings that allow unselected drawing.
            if (this.debug != null && this.debug.ShouldDraw(false))
            {
                this.DrawDebugGizmos();
            }
        }

        private void OnDrawGizmosSelected()
        {
            // When the object is selected, gizmos are drawn even without debug settings.
            if (this.debug == null || this.debug.ShouldDraw(true))
            {
                this.DrawDebugGizmos();
            }
        }

        private void DrawDebugGizmos()
        {
            // The circle shows the spacing radius around the focused plant, or around the
            // character when nothing is focused, on the same plane used for distance checks.
            Vector3 gizmoCenter = this.focusedPlant != null ? this.focusedPlant.transform.position : this.transform.position;
            Gizmos.color = new Color(0.3f, 0.8f, 0.25f, 0.6f);
            MovementPlaneUtility.DrawWireCircle(
                gizmoCenter,
                this.minimumPlantSpacing,
                this.motor != null ? this.motor.MovementPlane : MovementPlaneUtility.Resolve(this));
            if (this.focusedPlant != null)
            {
                Gizmos.DrawLine(this.transform.position, this.focusedPlant.transform.position);
            }
        }
    }
}
