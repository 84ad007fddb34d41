/*
 * Keeps a plant's grafts as a serialized list of donor parts and turns each one into an extra
 * ability runtime on the same GameObject. TryAddGraft checks a new donor part, allows one graft
 * per part kind, appends it and rebuilds the runtimes. Start also rebuilds them and asks the
 * PlantInstance to redraw its grafted look. Each runtime combines the plant's own trigger, range
 * and effect with the one module the grafted part replaces.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming.Hybridization;
using UnityEngine;

namespace Fenberio.Farming.Grafting
{
    /// <summary>
    /// Serializable runtime donor reference on a living plant instance.
    /// This is deliberately not a ScriptableObject asset.
    /// </summary>
    [Serializable]
    public sealed class ActivePlantPartGraft
    {
        [SerializeField] private string graftId;
        [SerializeField] private PlantDefinition donorDefinition;
        [SerializeField] private PlantHybridPartAsset donorPart;
        [SerializeField] private PlantHybridPartKind partKind;

        public string GraftId => graftId;
        public PlantDefinition DonorDefinition => donorDefinition;
        public PlantHybridPartAsset DonorPart => donorPart;
        public PlantHybridPartKind PartKind => partKind;

        /// <summary>
        /// The kind is read from the part itself; a null part falls back to Head.
        /// </summary>
        public ActivePlantPartGraft(string id, PlantDefinition donor, PlantHybridPartAsset part)
        {
            graftId = id;
            donorDefinition = donor;
            donorPart = part;
            partKind = part != null ? part.Kind : PlantHybridPartKind.Head;
        }
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Farming/Plant Part Graft Runtime")]
    public sealed class PlantGraftRuntime : MonoBehaviour
    {
        /// <summary>
        /// Only the graft list is serialized; the runtimes built from it are recreated by
        /// RebuildAbilityRuntimes.
        /// </summary>
        [SerializeField] private List<ActivePlantPartGraft> grafts = new List<ActivePlantPartGraft>();
        private readonly List<PlantHybridRuntime> abilityRuntimes = new List<PlantHybridRuntime>();
        private PlantInstance plant;

        public IReadOnlyList<ActivePlantPartGraft> Grafts => grafts;

        private void Awake()
        {
            plant = GetComponent<PlantInstance>();
        }

        /// <summary>
        /// Start runs after Awake, so plant is already cached here. The visual is refreshed only
        /// when there is at least one graft, using the catalog's separation angle, or 30 degrees
        /// when no catalog loads.
        /// </summary>
        private void Start()
        {
            RebuildAbilityRuntimes();
            if (plant == null || grafts.Count == 0)
            {
                return;
            }

            PlantGraftCatalog catalog = PlantGraftCatalog.Load();
            plant.RefreshPartGraftVisual(grafts, catalog != null ? catalog.PartSeparationAngle : 30f);
        }

        public bool HasGraft(PlantHybridPartKind kind)
        {
            for (int i = 0; i < grafts.Count; i++)
            {
                if (grafts[i] != null && grafts[i].PartKind == kind)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false with a message in error when the plant, its definition, the donor or the
        /// part is missing, or when that part kind is already grafted. On success the graft is
        /// appended and the runtimes are rebuilt.
        /// </summary>
        public bool TryAddGraft(PlantDefinition donor, PlantHybridPartAsset part, out string error)
        {
            error = string.Empty;
            if (plant == null)
            {
                plant = GetComponent<PlantInstance>();
            }
            if (plant == null || plant.Definition == null || donor == null || part == null)
            {
                error = "嫁接数据不完整。";
                return false;
            }
            if (HasGraft(part.Kind))
            {
                error = "该植物已经嫁接过" + PlantGraftSession.GetPartLabel(part.Kind) + "。";
                return false;
            }

            // Joins the target plant id, part kind, donor plant id and part id with underscores,
            // for example A_Head_B_p1.
            string id = $"{plant.Definition.PlantId}_{part.Kind}_{donor.PlantId}_{part.PartId}";
            grafts.Add(new ActivePlantPartGraft(id, donor, part));
            RebuildAbilityRuntimes();
            return true;
        }

        /// <summary>
        /// Returns the donor part of the first graft of that kind, or null when there is none.
        /// </summary>
        public PlantHybridPartAsset GetGraftedPart(PlantHybridPartKind kind)
        {
            for (int i = 0; i < grafts.Count; i++)
            {
                ActivePlantPartGraft graft = grafts[i];
                if (graft != null && graft.PartKind == kind)
                {
                    return graft.DonorPart;
                }
            }
            return null;
        }

        private void RebuildAbilityRuntimes()
        {
            if (plant == null)
            {
                plant = GetComponent<PlantInstance>();
            }

            // Old runtimes are torn down first; Destroy only takes effect later in the frame, so
            // disabling them stops them running in the meantime.
            for (int i = 0; i < abilityRuntimes.Count; i++)
            {
                PlantHybridRuntime runtime = abilityRuntimes[i];
                if (runtime != null)
                {
                    runtime.DisposeRuntimeComponents();
                    runtime.enabled = false;
                    Destroy(runtime);
                }
            }
            abilityRuntimes.Clear();

            // Without a definition there are no base modules to combine with, so no runtimes are
            // built.
            if (plant == null || plant.Definition == null)
            {
                return;
            }

            for (int i = 0; i < grafts.Count; i++)
            {
                ActivePlantPartGraft graft = grafts[i];
                if (graft?.DonorPart == null)
                {
                    continue;
                }

                ResolvePipeline(
                    graft,
                    out IPlantAbilityTriggerModule trigger,
                    out IPlantAbilityRangeModule range,
                    out IPlantAbilityEffectModule effect,
                    out float enemyPower,
                    out float friendlyPower,
                    out float enemyDuration,
                    out float friendlyDuration);
                // A graft whose combined pipeline lacks a trigger, a range or an effect produces
                // no runtime.
                if (trigger == null || range == null || effect == null)
                {
                    continue;
                }

                PlantHybridRuntime runtime = gameObject.AddComponent<PlantHybridRuntime>();
                runtime.ConfigureOverride(
                    $"嫁接词条：{PlantGraftSession.GetPartLabel(graft.PartKind)}",
                    trigger,
                    range,
                    effect,
                    enemyPower,
                    friendlyPower,
                    enemyDuration,
                    friendlyDuration);
                abilityRuntimes.Add(runtime);
            }

            // The presenter is bound to the first PlantHybridRuntime on the object whose
            // IsOverride is false; if none qualifies, nothing is bound.
            PlantVisualStatePresenter presenter = GetComponent<PlantVisualStatePresenter>();
            if (presenter != null)
            {
                PlantHybridRuntime[] builtInRuntimes = GetComponents<PlantHybridRuntime>();
                for (int i = 0; i < builtInRuntimes.Length; i++)
                {
                    if (builtInRuntimes[i] != null && !builtInRuntimes[i].IsOverride)
                    {
                        presenter.BindAbilityRuntime(builtInRuntimes[i]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the plant definition's own modules and numbers, then swaps in what the
        /// grafted kind supplies: a head replaces the effect plus both powers and durations, a body
        /// the trigger, a root the range. Example: a head graft yields the plant's trigger and
        /// range with the donor's effect. The caller must already have checked plant and
        /// Definition.
        /// </summary>
        private void ResolvePipeline(
            ActivePlantPartGraft graft,
            out IPlantAbilityTriggerModule trigger,
            out IPlantAbilityRangeModule range,
            out IPlantAbilityEffectModule effect,
            out float enemyPower,
            out float friendlyPower,
            out float enemyDuration,
            out float friendlyDuration)
        {
            // This local shadows the field; this.plant is the PlantInstance component.
            PlantDefinition plant = this.plant.Definition;
            trigger = plant.Trigger;
            range = plant.Range;
            effect = plant.Effect;
            enemyPower = plant.EnemyAbilityPower;
            friendlyPower = plant.FriendlyAbilityPower;
            enemyDuration = plant.EnemyEffectDuration;
            friendlyDuration = plant.FriendlyEffectDuration;

            switch (graft.PartKind)
            {
                case PlantHybridPartKind.Head:
                    PlantHybridPartAsset head = graft.DonorPart;
                    effect = head.Effect;
                    enemyPower = head.EnemyAbilityPower;
                    friendlyPower = head.FriendlyAbilityPower;
                    enemyDuration = head.EnemyEffectDuration;
                    friendlyDuration = head.FriendlyEffectDuration;
                    break;
                case PlantHybridPartKind.Body:
                    trigger = graft.DonorPart.Trigger;
                    break;
                case PlantHybridPartKind.Root:
                    range = graft.DonorPart.Range;
                    break;
            }
        }
    }
}
