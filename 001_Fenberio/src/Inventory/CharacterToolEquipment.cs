/*
 * Manages what a character holds in its hand: a watering can that stores a fractional amount of
 * water, and a weapon whose visual and attack settings follow the selected inventory stack.
 * Inventory and weather events feed RefreshEquipment, TryRefillWateringCanFromInventory and
 * EnsureRainState. These keep the held visuals, the hand angle, the attack overrides and the can's
 * level in step. Each frame, Update resolves an aim point on the movement plane and, while the
 * button is held, runs a watering stroke. The stroke splits a per-frame water budget across nearby
 * farm plots by how much of the spray circle covers each plot's cell. Rain without drought pins
 * the can at full capacity, and whole units of Water-kind items in the hotbar or backpack top up
 * any free space.
 */
using System.Collections.Generic;
using System.Text;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.UI;
using Fenberio.Events;
using Fenberio.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.Inventory
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(90)]
    [AddComponentMenu("Fenberio/Character/Character Tool Equipment")]
    public sealed class CharacterToolEquipment : MonoBehaviour, ICharacterControl, IWaterStorage,
        IWateringCanStorage, IGMDebugInfoProvider
    {
        private const string WateringCanItemId = "watering_can";
        private const string TennisRacketItemId = "tennis_racket";
        private const string WateringCanResourcePath = "Tools/WateringCanHeld";
        private const string WateringRippleResourcePath = "Tools/WateringRipple";
        /// <summary>
        /// Tolerance for every float comparison on water. Levels at or below it count as empty, and
        /// changes at or below it are treated as no change.
        /// </summary>
        private const float EmptyWaterThreshold = 0.0001f;
        private const string LeftHandName = "Visual_LeftHand";
        private const string LegacyRacketVisualName = "SM_Prop_Tennis_Racket_01";

        [Header("References")]
        [SerializeField] private CharacterInventory inventory;
        [SerializeField] private CharacterAttack attack;
        [SerializeField] private CharacterInteraction interaction;
        [SerializeField] private Transform heldItemRoot;
        [SerializeField] private BillboardSprite heldHandBillboard;
        [SerializeField] private GameObject tennisRacketVisual;
        [SerializeField] private ItemDefinition tennisRacketItem;

        [Header("Watering Can")]
        [SerializeField, Min(0.01f)] private float waterCapacity = 10f;
        [SerializeField] private ItemDefinition wateringCanItem;
        [SerializeField] private GameObject wateringCanHeldPrefab;
        [SerializeField] private GameObject wateringRipplePrefab;
        /// <summary>
        /// Per-second budget for the whole spray circle, not for each plot. At 2 units per second
        /// and a 0.02 s frame, one frame can hand out at most 0.04 units, split across the plots it
        /// covers.
        /// </summary>
        [SerializeField, Min(0.01f), Tooltip("整个洒水圆每秒可分配的水量。")]
        private float wateringUnitsPerSecond = 2f;
        [SerializeField, Min(0.05f), Tooltip("落点圆形洒水范围的半径。")]
        private float wateringAreaRadius = 1f;
        /// <summary>
        /// The aim point is pulled back to this planar distance from the character. The same radius
        /// is drawn as the gizmo circle.
        /// </summary>
        [SerializeField, Min(0.1f)] private float maximumWateringRadius = 3f;
        /// <summary>
        /// Raw serialized level. Readers go through CurrentWater, which clamps it into
        /// 0..WaterCapacity.
        /// </summary>
        [SerializeField, Min(0f)] private float currentWater;
        /// <summary>
        /// Grid resolution for the sampling branch of CalculateCircleCellOverlapFraction.
        /// ClampWater keeps it in 8..64.
        /// </summary>
        [SerializeField, Range(8, 64), Tooltip("圆形与田地格子重叠面积的采样精度。")]
        private int overlapSamplesPerAxis = 24;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private WateringCanHeldVisual wateringCanVisual;
        private WateringRippleVisual wateringRippleVisual;
        private GameObject activeWeaponVisual;
        private GameObject activeWeaponPrefab;
        /// <summary>
        /// True only when activeWeaponVisual was instantiated here. That decides whether releasing
        /// it destroys the object or only hides it.
        /// </summary>
        private bool ownsActiveWeaponVisual;
        private bool wateringStrokeActive;
        /// <summary>
        /// Set once, the first time heldItemRoot is found. authoredHeldHandRoll then keeps that
        /// transform's original z angle, so equipment rolls can be applied relative to it.
        /// </summary>
        private bool hasAuthoredHeldHandRoll;
        private float authoredHeldHandRoll;
        private float activeHeldHandRoll;
        /// <summary>
        /// Plots that have accepted water since the current stroke began. This decides the "new
        /// plot" flags passed to FarmPlot.AddWater.
        /// </summary>
        private readonly HashSet<FarmPlot> wateredPlotsThisStroke = new HashSet<FarmPlot>();
        /// <summary>
        /// Reused every frame by ApplyAreaWatering, so building the candidate list does not
        /// allocate a new list.
        /// </summary>
        private readonly List<WateringCandidate> wateringCandidates = new List<WateringCandidate>();
        /// <summary>
        /// Per-plot Time.time before which the watering charm may not fire again on that plot.
        /// </summary>
        private readonly Dictionary<FarmPlot, float> nextWateringAbilityTimes = new Dictionary<FarmPlot, float>();
        /// <summary>
        /// Re-entry guard for TryRefillWateringCanFromInventory. While a transfer runs, nested
        /// calls (for example from inventory change handlers) return 0 without moving items.
        /// </summary>
        private bool transferringInventoryWater;
        /// <summary>
        /// Plots found when the stroke began. Plots added during a stroke are not watered until the
        /// next stroke starts.
        /// </summary>
        private FarmPlot[] cachedPlots = System.Array.Empty<FarmPlot>();
        private CharacterHealth ownerHealth;

        /// <summary>
        /// Raised with (current, capacity) whenever the level moves by more than
        /// EmptyWaterThreshold.
        /// </summary>
        public event System.Action<float, float> WaterChanged;

        public CharacterInventory Inventory => inventory;
        public ItemDefinition WateringCanItem => wateringCanItem;
        public ItemDefinition TennisRacketItem => tennisRacketItem;
        public float WaterCapacity => Mathf.Max(0.01f, waterCapacity);
        public float CurrentWater => Mathf.Clamp(currentWater, 0f, WaterCapacity);
        /// <summary>
        /// Rounded up, so a can holding 2.4 units reports 3 through this interface.
        /// </summary>
        int IWaterStorage.WaterCapacity => Mathf.CeilToInt(WaterCapacity);
        int IWaterStorage.CurrentWater => Mathf.CeilToInt(CurrentWater);
        bool IWateringCanStorage.IsWateringCanStorage => true;
        /// <summary>
        /// WaterCapacity never drops below 0.01, so the zero branch is never taken in practice.
        /// </summary>
        public float WaterNormalized => WaterCapacity > 0f ? Mathf.Clamp01(CurrentWater / WaterCapacity) : 0f;
        public float MaximumWateringRadius => Mathf.Max(0.1f, maximumWateringRadius);
        public float WateringAreaRadius => Mathf.Max(0.05f, wateringAreaRadius);
        public float WateringUnitsPerSecond => Mathf.Max(0.01f, wateringUnitsPerSecond);
        public bool HasUsableWater => CurrentWater > EmptyWaterThreshold;

        /// <summary>
        /// Requires an assigned definition whose Kind is WateringCan, and at least one of it in the
        /// inventory.
        /// </summary>
        public bool HasWateringCan =>
            wateringCanItem != null && wateringCanItem.Kind == ItemKind.WateringCan &&
            inventory != null && inventory.Count(wateringCanItem) > 0;

        /// <summary>
        /// Whole units of free space in the can. With capacity 10 and 7.5 stored, floor(2.5 +
        /// 0.0001) gives 2. The threshold keeps a level such as 7.00005 from losing a unit to float
        /// error. The value is 0 when there is no can.
        /// </summary>
        public int WholeWaterUnitsAvailable =>
            HasWateringCan ? Mathf.Max(0, Mathf.FloorToInt(WaterCapacity - CurrentWater + EmptyWaterThreshold)) : 0;

        /// <summary>
        /// The can must be owned and selected. The racket check only needs the selected stack to
        /// match.
        /// </summary>
        public bool IsWateringCanSelected => HasWateringCan && IsSelected(wateringCanItem);
        public bool IsTennisRacketSelected => IsSelected(tennisRacketItem);
        /// <summary>
        /// The selected stack's item, only when its Kind is Weapon. Otherwise null, including when
        /// the inventory or the stack is missing or empty.
        /// </summary>
        public ItemDefinition SelectedWeaponItem
        {
            get
            {
                if (inventory == null)
                {
                    return null;
                }

                ItemStack selected = inventory.SelectedStack;
                ItemDefinition item = selected != null && !selected.IsEmpty ? selected.Item : null;
                return item != null && item.Kind == ItemKind.Weapon ? item : null;
            }
        }

        public bool IsWeaponSelected => SelectedWeaponItem != null;
        public GameObject ActiveWeaponVisual => activeWeaponVisual;
        public GameObject ActiveWeaponPrefab => activeWeaponPrefab;
        public float ActiveHeldHandRotationDegrees => activeHeldHandRoll;
        /// <summary>
        /// Ordering key for the GM debug panel, plus the heading shown there.
        /// </summary>
        public int GMDebugPriority => 145;
        public string GMDebugTitle => name + " (Held Tools)";

        /// <summary>
        /// ResolveReferences runs first because both visual lookups depend on heldItemRoot. Water
        /// is clamped before rain may fill the can, and equipment is refreshed last, once the can
        /// level and references are settled.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            EnsureWateringCanVisual();
            EnsureWateringRippleVisual();
            ClampWater();
            EnsureRainState();
            RefreshEquipment();
        }

        /// <summary>
        /// Each handler is removed before it is added, so re-enabling, or an earlier ConfigureItems
        /// subscription, does not register it twice. The weather events are static, which is why
        /// OnDisable must remove them again.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
                inventory.Changed += HandleInventoryChanged;
                inventory.Hotbar.Changed -= HandleInventoryContainerChanged;
                inventory.Hotbar.Changed += HandleInventoryContainerChanged;
                inventory.Backpack.Changed -= HandleInventoryContainerChanged;
                inventory.Backpack.Changed += HandleInventoryContainerChanged;
            }

            EnsureWateringCanVisual();
            EnsureWateringRippleVisual();
            RainWeatherController.RainStateChanged -= HandleWeatherStateChanged;
            RainWeatherController.RainStateChanged += HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged -= HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged += HandleWeatherStateChanged;
            EnsureRainState();
            TryRefillWateringCanFromInventory();
            RefreshEquipment();
        }

        /// <summary>
        /// Passing 0 and false under this component's key clears the overrides it placed on the
        /// attack, so a disabled component leaves no weapon range, interval or damage suppression
        /// behind. The hand billboard is reset to no extra roll.
        /// </summary>
        private void OnDisable()
        {
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
                inventory.Hotbar.Changed -= HandleInventoryContainerChanged;
                inventory.Backpack.Changed -= HandleInventoryContainerChanged;
            }

            RainWeatherController.RainStateChanged -= HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged -= HandleWeatherStateChanged;
            StopWateringEffects();
            heldHandBillboard?.SetEquipmentPresentationRoll(0f);
            attack?.SetRuntimeAttackRangeOverride(this, 0f);
            attack?.SetRuntimeAttackIntervalOverride(this, 0f);
            attack?.SetRuntimeDamageSuppressed(this, false);
        }

        /// <summary>
        /// Watering only proceeds with the can selected and holding usable water, no interaction in
        /// progress, and the Interaction action allowed. The stream and ripple are drawn as an
        /// aiming preview even when the button is not held. BeginWateringStroke must run before
        /// ApplyAreaWatering so that cachedPlots is filled.
        /// </summary>
        private void Update()
        {
            if (!IsWateringCanSelected || !HasUsableWater ||
                (interaction != null && interaction.IsInteracting) ||
                !GameplayActionGate.Allows(GameplayAction.Interaction))
            {
                // A leftover level between 0 and the threshold is snapped to exactly 0, so the can
                // does not hold an unusable trace.
                if (!HasUsableWater && CurrentWater > 0f)
                {
                    SetWater(0f);
                }

                StopWateringEffects();
                return;
            }

            // Holding counts only if the pointer is off the HUD and off any EventSystem UI, and no
            // touch control has claimed input.
            bool overHud = ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition)
                           || IsAnyPointerOverUi();
            bool holding = Input.GetMouseButton(0) && !overHud && !TouchUIBlocker.AnyClaimed;
            // With no camera, or when the cursor ray never meets the movement plane, effects are
            // hidden and the stroke ends.
            if (!TryResolveAimPoint(out Vector3 target, out ExplorationMovementPlane plane))
            {
                StopWateringEffects();
                return;
            }

            wateringCanVisual?.DrawStream(target, plane, holding);
            wateringRippleVisual?.DrawRipple(target, plane, WateringAreaRadius, holding);
            if (!holding)
            {
                EndWateringStroke();
                return;
            }

            if (!wateringStrokeActive)
            {
                BeginWateringStroke();
            }

            ApplyAreaWatering(target, plane, Time.deltaTime);

            // The stroke can empty the can within this frame. The visuals then stop right away
            // instead of on the next frame.
            if (!HasUsableWater)
            {
                SetWater(0f);
                StopWateringEffects();
            }
        }

        /// <summary>
        /// Checks the default (mouse) pointer first, then each touch still in progress by its
        /// finger id. Ended and cancelled touches are ignored.
        /// </summary>
        private static bool IsAnyPointerOverUi()
        {
            var es = EventSystem.current;
            if (es == null) return false;
            if (es.IsPointerOverGameObject()) return true;
            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.touches[i];
                if (t.phase is TouchPhase.Ended or TouchPhase.Canceled) continue;
                if (es.IsPointerOverGameObject(t.fingerId)) return true;
            }
            return false;
        }
        private void StopWateringEffects()
        {
            wateringCanVisual?.SetStreamVisible(false);
            wateringRippleVisual?.SetVisible(false);
            EndWateringStroke();
        }

        /// <summary>
        /// Returns how much was actually added, capped by capacity: with capacity 10 and 8.5
        /// stored, a request of 3 stores 1.5. No event fires when the gain is within the threshold.
        /// Unlike SetWater, it does not trigger an inventory refill.
        /// </summary>
        public float StoreWater(float requestedAmount)
        {
            if (!HasWateringCan || requestedAmount <= 0f)
            {
                return 0f;
            }

            float before = CurrentWater;
            currentWater = Mathf.Min(WaterCapacity, before + requestedAmount);
            float stored = currentWater - before;
            if (stored > EmptyWaterThreshold)
            {
                WaterChanged?.Invoke(CurrentWater, WaterCapacity);
                debug?.Log(this, nameof(CharacterToolEquipment),
                    $"Stored {stored:F2} water; can {CurrentWater:F2}/{WaterCapacity:F2}.");
            }

            return stored;
        }

        /// <summary>
        /// Clamps the request to the whole units of free space, then stores exactly that many. With
        /// 2 units free, a request of 5 stores and returns 2. It returns 0 if the store came up
        /// short.
        /// </summary>
        public int StoreWholeWaterUnits(int requestedUnits)
        {
            int amount = Mathf.Min(Mathf.Max(0, requestedUnits), WholeWaterUnitsAvailable);
            return amount > 0 && StoreWater(amount) >= amount - EmptyWaterThreshold ? amount : 0;
        }

        /// <summary>
        /// While the can is owned and it rains without drought, the requested amount is ignored and
        /// the can is set full: SetWater(3) then yields WaterCapacity. Returns whether the level
        /// moved by more than the threshold. Only on a real change does it raise WaterChanged and
        /// pull more water from the inventory, so a drained can refills at once from carried water
        /// items.
        /// </summary>
        public bool SetWater(float amount)
        {
            float before = CurrentWater;
            currentWater = HasWateringCan
                           && RainWeatherController.IsRaining
                           && !DroughtWeatherController.IsDroughtActive
                ? WaterCapacity
                : Mathf.Clamp(amount, 0f, WaterCapacity);
            if (Mathf.Abs(CurrentWater - before) <= EmptyWaterThreshold)
            {
                return false;
            }

            WaterChanged?.Invoke(CurrentWater, WaterCapacity);
            TryRefillWateringCanFromInventory();
            return true;
        }

        /// <summary>
        /// Gated by the equipped charm's TriggersPlantAbilityWhenWatering and a per-plot cooldown.
        /// The cooldown is recorded before the plants are tried, so it starts even when no plant
        /// ability fires. Returns the number of plants on the plot whose hybrid runtime reported a
        /// successful execution.
        /// </summary>
        public int NotifyPlotWatered(FarmPlot plot)
        {
            if (plot == null || inventory == null)
            {
                return 0;
            }

            AuxiliaryEquipmentModifiers charm =
                AuxiliaryEquipmentEffects.Resolve(inventory);
            if (!charm.TriggersPlantAbilityWhenWatering)
            {
                return 0;
            }

            float now = Time.time;
            // The small tolerance lets a call landing at almost exactly nextTime still fire.
            if (nextWateringAbilityTimes.TryGetValue(plot, out float nextTime) &&
                now + 0.0001f < nextTime)
            {
                return 0;
            }

            nextWateringAbilityTimes[plot] = now + charm.WateringPlantAbilityInterval;

            if (ownerHealth == null)
            {
                ownerHealth = GetComponent<CharacterHealth>();
            }

            int allowed = 0;
            IReadOnlyList<PlantInstance> plants = plot.Plants;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantInstance plant = plants[i];
                if (plant == null)
                {
                    continue;
                }

                // Plants without a PlantHybridRuntime component are skipped. ownerHealth may still
                // be null if this object has no CharacterHealth.
                Fenberio.Farming.Hybridization.PlantHybridRuntime runtime =
                    plant.GetComponent<Fenberio.Farming.Hybridization.PlantHybridRuntime>();
                if (runtime != null && runtime.TryExecuteFromWatering(ownerHealth, attack))
                {
                    allowed++;
                }
            }

            if (allowed > 0)
            {
                debug?.Log(
                    this,
                    nameof(CharacterToolEquipment),
                    $"Water charm triggered {allowed} plant ability(s) on {plot.name}.");
            }

            return allowed;
        }

        /// <summary>
        /// Returns true only if the level actually rose. A can already full, for example from rain,
        /// gives false.
        /// </summary>
        public bool FillToCapacity()
        {
            if (!HasWateringCan)
            {
                return false;
            }

            float before = CurrentWater;
            SetWater(WaterCapacity);
            return CurrentWater > before + EmptyWaterThreshold;
        }

        void IWaterStorage.SetWater(int amount) => SetWater(amount);

        /// <summary>
        /// Takes up to the requested amount, limited by what is stored, and reports it rounded up.
        /// With 2.3 stored and a request of 5, 2.3 is removed and takenAmount is 3. During rain
        /// without drought the level is not reduced; the can is just reasserted as full.
        /// </summary>
        public bool TryTake(int requestedAmount, out int takenAmount)
        {
            float available = CurrentWater;
            float amount = Mathf.Min(Mathf.Max(0, requestedAmount), available);
            takenAmount = Mathf.CeilToInt(amount);
            if (amount <= EmptyWaterThreshold)
            {
                return false;
            }

            if (!RainWeatherController.IsRaining || DroughtWeatherController.IsDroughtActive)
            {
                SetWater(available - amount);
            }
            else
            {
                EnsureRainState();
            }
            return true;
        }

        /// <summary>
        /// Applies the same minimums as ClampWater. SetWater(currentWater) re-clamps the level to
        /// the new capacity and raises the change event. A larger capacity may open whole units,
        /// hence the refill attempt afterwards.
        /// </summary>
        public void ConfigureWatering(float capacity, float unitsPerSecond, float areaRadius, float maximumRadius)
        {
            waterCapacity = Mathf.Max(0.01f, capacity);
            wateringUnitsPerSecond = Mathf.Max(0.01f, unitsPerSecond);
            wateringAreaRadius = Mathf.Max(0.05f, areaRadius);
            maximumWateringRadius = Mathf.Max(0.1f, maximumRadius);
            SetWater(currentWater);
            TryRefillWateringCanFromInventory();
        }

        /// <summary>
        /// Detaches from the previous inventory's three events before swapping, so old containers
        /// stop calling back into this component.
        /// </summary>
        public void ConfigureItems(CharacterInventory characterInventory,
            ItemDefinition canItem, ItemDefinition racketItem)
        {
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
                inventory.Hotbar.Changed -= HandleInventoryContainerChanged;
                inventory.Backpack.Changed -= HandleInventoryContainerChanged;
            }

            inventory = characterInventory;
            wateringCanItem = canItem;
            tennisRacketItem = racketItem;
            if (inventory != null)
            {
                inventory.Changed += HandleInventoryChanged;
                inventory.Hotbar.Changed += HandleInventoryContainerChanged;
                inventory.Backpack.Changed += HandleInventoryContainerChanged;
            }

            TryRefillWateringCanFromInventory();
            RefreshEquipment();
        }

        /// <summary>
        /// A general inventory change can alter the selection, so the equipment refresh runs as
        /// well as the rain and refill checks.
        /// </summary>
        private void HandleInventoryChanged()
        {
            EnsureRainState();
            TryRefillWateringCanFromInventory();
            RefreshEquipment();
        }

        /// <summary>
        /// Container-only changes affect carried water and the can's presence, but not the visuals,
        /// so no equipment refresh runs here.
        /// </summary>
        private void HandleInventoryContainerChanged()
        {
            EnsureRainState();
            TryRefillWateringCanFromInventory();
        }

        /// <summary>
        /// The flag is not used. EnsureRainState reads both the rain and drought states directly.
        /// </summary>
        private void HandleWeatherStateChanged(bool active)
        {
            EnsureRainState();
        }

        /// <summary>
        /// Fills the can only when it is owned, it is raining and no drought is active. Otherwise
        /// the level is left as it is.
        /// </summary>
        private void EnsureRainState()
        {
            if (!HasWateringCan || !RainWeatherController.IsRaining ||
                DroughtWeatherController.IsDroughtActive)
            {
                return;
            }

            SetWater(WaterCapacity);
        }

        /// <summary>
        /// Moves whole units of Water-kind items into the can's free space, hotbar sources before
        /// backpack ones. With 3 units free, 2 of water A in the hotbar and 5 of water B in the
        /// backpack, it takes 2 of A, then 1 of B. Items are removed before the water is stored.
        /// The return value is the number of units stored.
        /// </summary>
        private int TryRefillWateringCanFromInventory()
        {
            if (transferringInventoryWater || inventory == null || WholeWaterUnitsAvailable <= 0)
            {
                return 0;
            }

            var sources = new List<ItemDefinition>();
            CollectWaterItems(inventory.Hotbar, sources);
            CollectWaterItems(inventory.Backpack, sources);
            if (sources.Count == 0)
            {
                return 0;
            }

            int needed = WholeWaterUnitsAvailable;
            int transferred = 0;
            transferringInventoryWater = true;
            // The finally block clears the re-entry guard even if removing or storing throws, so
            // later refills are not blocked for good.
            try
            {
                for (int i = 0; i < sources.Count && transferred < needed; i++)
                {
                    ItemDefinition source = sources[i];
                    int amount = Mathf.Min(inventory.Count(source), needed - transferred);
                    if (amount <= 0 || !inventory.TryRemove(source, amount))
                    {
                        continue;
                    }

                    transferred += StoreWholeWaterUnits(amount);
                }
            }
            finally
            {
                transferringInventoryWater = false;
            }

            if (transferred > 0)
            {
                debug?.Log(this, nameof(CharacterToolEquipment),
                    $"Filled can from inventory by {transferred}; " +
                    $"can {CurrentWater:F2}/{WaterCapacity:F2}.");
            }

            return transferred;
        }

        /// <summary>
        /// Adds each distinct Water-kind definition once, in slot order. Stack sizes are read later
        /// through inventory.Count.
        /// </summary>
        private static void CollectWaterItems(InventoryContainer container, List<ItemDefinition> results)
        {
            if (container == null || results == null)
            {
                return;
            }

            for (int i = 0; i < container.SlotCount; i++)
            {
                ItemStack stack = container.GetSlot(i);
                ItemDefinition item = stack != null && !stack.IsEmpty ? stack.Item : null;
                if (item != null && item.Kind == ItemKind.Water && !results.Contains(item))
                {
                    results.Add(item);
                }
            }
        }

        /// <summary>
        /// The can takes priority over a weapon for the hand angle; their item kinds differ, so
        /// both cannot be the selected item at once. Attack range and interval use the weapon's
        /// values, or 0 to clear them. Damage is suppressed whenever no weapon is selected,
        /// including while the can is out.
        /// </summary>
        private void RefreshEquipment()
        {
            ResolveReferences();
            EnsureWateringCanVisual();
            EnsureWateringRippleVisual();
            ItemDefinition selectedWeapon = SelectedWeaponItem;
            bool weaponSelected = selectedWeapon != null;
            bool canSelected = IsWateringCanSelected;
            EnsureWeaponVisual(selectedWeapon);
            // SetActive is called only when the state really differs, which avoids needless enable
            // and disable callbacks on the visuals.
            if (activeWeaponVisual != null && activeWeaponVisual.activeSelf != weaponSelected)
            {
                activeWeaponVisual.SetActive(weaponSelected);
            }

            if (wateringCanVisual != null && wateringCanVisual.gameObject.activeSelf != canSelected)
            {
                wateringCanVisual.gameObject.SetActive(canSelected);
            }

            if (wateringRippleVisual != null && wateringRippleVisual.gameObject.activeSelf != canSelected)
            {
                wateringRippleVisual.gameObject.SetActive(canSelected);
            }

            if (!canSelected)
            {
                wateringCanVisual?.SetStreamVisible(false);
                wateringRippleVisual?.SetVisible(false);
            }

            ItemDefinition heldEquipment = canSelected
                ? wateringCanItem
                : weaponSelected ? selectedWeapon : null;
            ApplyHeldHandRotation(heldEquipment);

            attack?.SetRuntimeAttackRangeOverride(this, weaponSelected ? selectedWeapon.WeaponAttackRange : 0f);
            attack?.SetRuntimeAttackIntervalOverride(this, weaponSelected ? selectedWeapon.WeaponAttackInterval : 0f);
            attack?.SetRuntimeDamageSuppressed(this, !weaponSelected);
        }

        /// <summary>
        /// Without a captured authored roll, the roll is only recorded. With one, a billboard gets
        /// the offset from the authored angle to the item's angle: authored 350 (stored as -10) and
        /// item 20 give a delta of 30. Without a billboard, the absolute angle is written to
        /// heldItemRoot's z. With no item selected, the hand returns to its authored roll.
        /// </summary>
        private void ApplyHeldHandRotation(ItemDefinition selectedEquipment)
        {
            if (!hasAuthoredHeldHandRoll)
            {
                activeHeldHandRoll = selectedEquipment != null
                    ? selectedEquipment.HeldHandRotationDegrees
                    : 0f;
                return;
            }

            activeHeldHandRoll = selectedEquipment != null
                ? selectedEquipment.HeldHandRotationDegrees
                : authoredHeldHandRoll;
            float delta = selectedEquipment != null
                ? Mathf.DeltaAngle(authoredHeldHandRoll, activeHeldHandRoll)
                : 0f;
            if (heldHandBillboard != null)
            {
                heldHandBillboard.SetEquipmentPresentationRoll(delta);
                return;
            }

            if (heldItemRoot == null)
            {
                return;
            }

            Vector3 euler = heldItemRoot.localEulerAngles;
            euler.z = activeHeldHandRoll;
            heldItemRoot.localEulerAngles = euler;
        }

        /// <summary>
        /// Matches by definition reference, not by id or kind.
        /// </summary>
        private bool IsSelected(ItemDefinition item)
        {
            if (item == null || inventory == null)
            {
                return false;
            }

            ItemStack selected = inventory.SelectedStack;
            return selected != null && !selected.IsEmpty && selected.Item == item;
        }

        /// <summary>
        /// Casts the cursor ray from the follow camera, or from Camera.main, onto a plane through
        /// the character. The plane faces up for WorldXZ and forward otherwise. The hit is then
        /// clamped to MaximumWateringRadius and put back at the character's depth: with a radius of
        /// 3, a cursor 5 units away along one axis yields a point 3 units away. Returns false
        /// without a camera, or when Plane.Raycast reports no forward hit.
        /// </summary>
        private bool TryResolveAimPoint(out Vector3 worldPoint, out ExplorationMovementPlane plane)
        {
            worldPoint = default;
            plane = MovementPlaneUtility.Resolve(this);
            Camera aimCamera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            if (aimCamera == null)
            {
                return false;
            }

            Vector3 normal = plane == ExplorationMovementPlane.WorldXZ ? Vector3.up : Vector3.forward;
            var movementPlane = new Plane(normal, transform.position);
            Ray ray = aimCamera.ScreenPointToRay(Input.mousePosition);
            if (!movementPlane.Raycast(ray, out float distance))
            {
                return false;
            }

            Vector3 raycastPoint = ray.GetPoint(distance);
            Vector2 origin = MovementPlaneUtility.WorldToPlanar(transform.position, plane);
            Vector2 delta = Vector2.ClampMagnitude(
                MovementPlaneUtility.WorldToPlanar(raycastPoint, plane) - origin,
                MaximumWateringRadius);
            float depth = MovementPlaneUtility.GetPlaneCoordinate(transform.position, plane);
            worldPoint = MovementPlaneUtility.PlanarToWorld(origin + delta, depth, plane);
            return true;
        }

        /// <summary>
        /// Scans the scene for plots once per stroke rather than every frame.
        /// </summary>
        private void BeginWateringStroke()
        {
            wateringStrokeActive = true;
            wateredPlotsThisStroke.Clear();
            cachedPlots = FindObjectsOfType<FarmPlot>();
        }

        /// <summary>
        /// Safe to call repeatedly; it does nothing unless a stroke is active.
        /// </summary>
        private void EndWateringStroke()
        {
            if (!wateringStrokeActive)
            {
                return;
            }

            wateringStrokeActive = false;
            wateredPlotsThisStroke.Clear();
            cachedPlots = System.Array.Empty<FarmPlot>();
        }

        /// <summary>
        /// First pass: each usable plot asks for min(its free storage, budget × overlap). Second
        /// pass: every request is scaled by the same factor when the can holds less than the total.
        /// With a budget of 0.04, overlaps of 0.5 and 0.25 ask for 0.02 and 0.01; a can holding
        /// 0.015 scales both by 0.5. Only what the plots report as accepted is taken from the can.
        /// </summary>
        private void ApplyAreaWatering(Vector3 target, ExplorationMovementPlane plane, float deltaTime)
        {
            float available = CurrentWater;
            float strokeBudget = WateringUnitsPerSecond * Mathf.Max(0f, deltaTime);
            if (available <= EmptyWaterThreshold || strokeBudget <= EmptyWaterThreshold)
            {
                return;
            }

            LandGrid grid = LandGrid.Instance;
            float cellSize = grid != null ? grid.CellSize : 1f;
            Vector2 center = MovementPlaneUtility.WorldToPlanar(target, plane);
            wateringCandidates.Clear();
            float totalRequest = 0f;

            for (int i = 0; i < cachedPlots.Length; i++)
            {
                FarmPlot plot = cachedPlots[i];
                if (plot == null || !plot.isActiveAndEnabled || !plot.CanReceiveWater)
                {
                    continue;
                }

                Vector2 plotCenter = MovementPlaneUtility.WorldToPlanar(plot.transform.position, plane);
                float overlap = CalculateCircleCellOverlapFraction(
                    center, plotCenter, WateringAreaRadius, cellSize, overlapSamplesPerAxis);
                if (overlap <= EmptyWaterThreshold)
                {
                    continue;
                }

                float capacityRequest = Mathf.Max(0f, plot.MaxStoredWater - plot.CurrentWater);
                float amount = Mathf.Min(capacityRequest, strokeBudget * overlap);
                if (amount <= EmptyWaterThreshold)
                {
                    continue;
                }

                wateringCandidates.Add(new WateringCandidate(plot, amount));
                totalRequest += amount;
            }

            if (totalRequest <= EmptyWaterThreshold)
            {
                return;
            }

            // When many plots can absorb more than the tool currently holds,
            // scale them consistently rather than letting sort order starve some
            // plots. The held tool never generates or implicitly creates water.
            float inventoryScale = Mathf.Min(1f, available / totalRequest);
            // used sums the accepted amounts, which can be less than what was offered.
            float used = 0f;
            // Stays true until some plot accepts water this stroke. So only the first plot to
            // accept water in a stroke gets the third AddWater flag set.
            bool sawPurePlotThisStroke = wateredPlotsThisStroke.Count == 0;
            for (int i = 0; i < wateringCandidates.Count; i++)
            {
                WateringCandidate candidate = wateringCandidates[i];
                bool newPlotThisStroke = !wateredPlotsThisStroke.Contains(candidate.Plot);
                float accepted = candidate.Plot.AddWater(
                    candidate.Amount * inventoryScale, newPlotThisStroke,
                    newPlotThisStroke && sawPurePlotThisStroke);
                if (accepted <= EmptyWaterThreshold)
                {
                    continue;
                }

                used += accepted;
                wateredPlotsThisStroke.Add(candidate.Plot);
                // Runs for every accepting plot on every frame of the stroke. The charm's per-plot
                // cooldown limits how often plants actually react.
                NotifyPlotWatered(candidate.Plot);
                sawPurePlotThisStroke = false;
            }

            if (used <= EmptyWaterThreshold)
            {
                return;
            }

            // Deducted through SetWater, so during rain the can snaps back to full and the
            // inventory refill is attempted.
            SetWater(CurrentWater - used);
            debug?.Log(this, nameof(CharacterToolEquipment),
                $"Area watered {wateringCandidates.Count} plot(s), " +
                $"used {used:0.###}; can {CurrentWater:F2}/{WaterCapacity:F2}.");
        }

        /// <summary>
        /// Returns the fraction of the circle's area that lies inside the square cell, not the
        /// fraction of the cell that is covered. A tangent or separated circle gives 0. A circle
        /// wholly inside the cell gives 1. A cell wholly inside the circle gives cell area over
        /// disc area: radius 1 and cell 1 with matching centres gives 1/π, about 0.318. Any other
        /// case is estimated by sampling.
        /// </summary>
        public static float CalculateCircleCellOverlapFraction(
            Vector2 circleCenter,
            Vector2 cellCenter,
            float circleRadius,
            float cellSize,
            int samplesPerAxis = 32)
        {
            float radius = Mathf.Max(EmptyWaterThreshold, circleRadius);
            float tile = Mathf.Max(EmptyWaterThreshold, cellSize);
            float halfTile = tile * 0.5f;
            float minX = cellCenter.x - halfTile;
            float maxX = cellCenter.x + halfTile;
            float minY = cellCenter.y - halfTile;
            float maxY = cellCenter.y + halfTile;
            float radiusSqr = radius * radius;

            float nearestX = Mathf.Clamp(circleCenter.x, minX, maxX);
            float nearestY = Mathf.Clamp(circleCenter.y, minY, maxY);
            // Uses the cell point nearest to the centre; a distance equal to the radius counts as
            // no overlap.
            if ((new Vector2(nearestX, nearestY) - circleCenter).sqrMagnitude >= radiusSqr)
            {
                return 0f;
            }

            bool contains =
                circleCenter.x - radius >= minX && circleCenter.x + radius <= maxX &&
                circleCenter.y - radius >= minY && circleCenter.y + radius <= maxY;
            if (contains)
            {
                return 1f;
            }

            // The farthest cell corner from the centre. If it lies within the radius, the whole
            // cell does.
            float farX = Mathf.Max(Mathf.Abs(minX - circleCenter.x), Mathf.Abs(maxX - circleCenter.x));
            float farY = Mathf.Max(Mathf.Abs(minY - circleCenter.y), Mathf.Abs(maxY - circleCenter.y));
            bool fullyInside = farX * farX + farY * farY <= radiusSqr;
            float discArea = Mathf.PI * radiusSqr;
            if (fullyInside)
            {
                return Mathf.Clamp01((tile * tile) / discArea);
            }

            // Sample count is clamped to 4..128. Points sit at the centres of a samples × samples
            // grid over the cell, and each inside point adds step² of area. With 24 samples and a
            // 1-unit cell, each point is worth 1/576 of a unit area.
            int samples = Mathf.Clamp(samplesPerAxis, 4, 128);
            float step = tile / samples;
            int insideSamples = 0;
            for (int y = 0; y < samples; y++)
            {
                float sampleY = minY + (y + 0.5f) * step;
                for (int x = 0; x < samples; x++)
                {
                    float sampleX = minX + (x + 0.5f) * step;
                    float dx = sampleX - circleCenter.x;
                    float dy = sampleY - circleCenter.y;
                    if (dx * dx + dy * dy <= radiusSqr)
                    {
                        insideSamples++;
                    }
                }
            }

            return Mathf.Clamp01((insideSamples * step * step) / discArea);
        }

        /// <summary>
        /// Prefers an existing WateringCanHeldVisual under the hand, including inactive ones. Only
        /// then does it instantiate the prefab, from the field or from Resources. Nothing is
        /// created while heldItemRoot is unresolved.
        /// </summary>
        private void EnsureWateringCanVisual()
        {
            ResolveReferences();
            if (wateringCanVisual != null)
            {
                return;
            }

            if (heldItemRoot == null)
            {
                return;
            }

            wateringCanVisual = heldItemRoot.GetComponentInChildren<WateringCanHeldVisual>(true);
            if (wateringCanVisual != null)
            {
                return;
            }

            if (wateringCanHeldPrefab == null)
            {
                wateringCanHeldPrefab = Resources.Load<GameObject>(WateringCanResourcePath);
            }

            if (wateringCanHeldPrefab == null)
            {
                return;
            }

            GameObject instance = Instantiate(wateringCanHeldPrefab, heldItemRoot, false);
            instance.name = "WateringCanHeld";
            wateringCanVisual = instance.GetComponent<WateringCanHeldVisual>();
            if (wateringCanVisual == null)
            {
                wateringCanVisual = instance.GetComponentInChildren<WateringCanHeldVisual>(true);
            }
        }

        /// <summary>
        /// No weapon hides the current visual but keeps it for reuse. A weapon without a held
        /// prefab falls back to the scene racket object, which is never owned. The same prefab as
        /// before reuses the live instance. Any other prefab releases the old visual and
        /// instantiates the new one under the hand.
        /// </summary>
        private void EnsureWeaponVisual(ItemDefinition selectedWeapon)
        {
            GameObject weaponPrefab = selectedWeapon != null ? selectedWeapon.HeldPrefab : null;
            if (selectedWeapon == null)
            {
                if (activeWeaponVisual != null)
                {
                    activeWeaponVisual.SetActive(false);
                }

                return;
            }

            if (weaponPrefab == null)
            {
                // Definitions created before the data contract had only the
                // authored racket. Preserve that compatibility without adding a
                // second racket whenever a generic weapon has no prefab.
                if (activeWeaponVisual != tennisRacketVisual)
                {
                    ReleaseActiveWeaponVisual();
                    activeWeaponVisual = tennisRacketVisual;
                    activeWeaponPrefab = null;
                    ownsActiveWeaponVisual = false;
                }

                return;
            }

            if (activeWeaponVisual != null && activeWeaponPrefab == weaponPrefab)
            {
                return;
            }

            ReleaseActiveWeaponVisual();
            if (heldItemRoot == null)
            {
                return;
            }

            activeWeaponVisual = Instantiate(weaponPrefab, heldItemRoot, false);
            activeWeaponVisual.name = weaponPrefab.name;
            activeWeaponPrefab = weaponPrefab;
            ownsActiveWeaponVisual = true;
        }

        /// <summary>
        /// Destroys only instances this component created: Destroy in play mode, DestroyImmediate
        /// in edit mode, where Destroy cannot be used. A borrowed object such as the scene racket
        /// is only hidden. All tracking fields are reset either way.
        /// </summary>
        private void ReleaseActiveWeaponVisual()
        {
            if (activeWeaponVisual != null && ownsActiveWeaponVisual)
            {
                activeWeaponVisual.SetActive(false);
                if (Application.isPlaying)
                {
                    Destroy(activeWeaponVisual);
                }
                else
                {
                    DestroyImmediate(activeWeaponVisual);
                }
            }
            else if (activeWeaponVisual != null)
            {
                activeWeaponVisual.SetActive(false);
            }

            activeWeaponVisual = null;
            activeWeaponPrefab = null;
            ownsActiveWeaponVisual = false;
        }

        /// <summary>
        /// The ripple is parented to the character's own transform rather than the hand, and an
        /// existing child ripple is reused before any prefab is loaded.
        /// </summary>
        private void EnsureWateringRippleVisual()
        {
            ResolveReferences();
            if (wateringRippleVisual != null)
            {
                return;
            }

            wateringRippleVisual = GetComponentInChildren<WateringRippleVisual>(true);
            if (wateringRippleVisual != null)
            {
                return;
            }

            if (wateringRipplePrefab == null)
            {
                wateringRipplePrefab = Resources.Load<GameObject>(WateringRippleResourcePath);
            }

            if (wateringRipplePrefab == null)
            {
                return;
            }

            GameObject instance = Instantiate(wateringRipplePrefab, transform, false);
            instance.name = "WateringRipple";
            wateringRippleVisual = instance.GetComponent<WateringRippleVisual>();
            if (wateringRippleVisual == null)
            {
                wateringRippleVisual = instance.GetComponentInChildren<WateringRippleVisual>(true);
            }
        }

        /// <summary>
        /// Fills any reference left empty from this GameObject, its LeftHandName child, Resources
        /// and the item catalog. It runs often, so every branch first checks that its field is
        /// still missing.
        /// </summary>
        private void ResolveReferences()
        {
            if (inventory == null) inventory = GetComponent<CharacterInventory>();
            if (attack == null) attack = GetComponent<CharacterAttack>();
            if (interaction == null) interaction = GetComponent<CharacterInteraction>();

            if (heldItemRoot == null)
            {
                Transform leftHand = transform.Find(LeftHandName);
                if (leftHand != null)
                {
                    heldItemRoot = leftHand;
                }
            }

            if (heldItemRoot != null && !hasAuthoredHeldHandRoll)
            {
                // DeltaAngle maps the stored 0..360 angle into -180..180, so 350 becomes -10.
                authoredHeldHandRoll = Mathf.DeltaAngle(0f, heldItemRoot.localEulerAngles.z);
                activeHeldHandRoll = authoredHeldHandRoll;
                hasAuthoredHeldHandRoll = true;
            }

            if (heldHandBillboard == null && heldItemRoot != null)
            {
                heldHandBillboard = heldItemRoot.GetComponent<BillboardSprite>();
            }

            if (tennisRacketVisual == null && heldItemRoot != null)
            {
                Transform oldRacket = heldItemRoot.Find(LegacyRacketVisualName);
                if (oldRacket != null)
                {
                    tennisRacketVisual = oldRacket.gameObject;
                }
            }

            if (wateringCanHeldPrefab == null)
            {
                wateringCanHeldPrefab = Resources.Load<GameObject>(WateringCanResourcePath);
            }

            if (wateringRipplePrefab == null)
            {
                wateringRipplePrefab = Resources.Load<GameObject>(WateringRippleResourcePath);
            }

            if (wateringCanItem == null || tennisRacketItem == null)
            {
                // Looks up the can and racket definitions by their fixed ids. Definitions assigned
                // in the inspector are kept.
                var catalog = Resources.Load<ItemCatalog>("Catalogs/ItemCatalog");
                if (catalog != null)
                {
                    if (wateringCanItem == null && catalog.TryFind(WateringCanItemId, out ItemDefinition found))
                        wateringCanItem = found;
                    if (tennisRacketItem == null && catalog.TryFind(TennisRacketItemId, out ItemDefinition racket))
                        tennisRacketItem = racket;
                }
            }
        }

        /// <summary>
        /// Enforces the same minimums as the public properties directly on the serialized fields,
        /// and fits the stored level into the new capacity.
        /// </summary>
        private void ClampWater()
        {
            waterCapacity = Mathf.Max(0.01f, waterCapacity);
            currentWater = Mathf.Clamp(currentWater, 0f, waterCapacity);
            wateringUnitsPerSecond = Mathf.Max(0.01f, wateringUnitsPerSecond);
            wateringAreaRadius = Mathf.Max(0.05f, wateringAreaRadius);
            maximumWateringRadius = Mathf.Max(0.1f, maximumWateringRadius);
            overlapSamplesPerAxis = Mathf.Clamp(overlapSamplesPerAxis, 8, 64);
        }

        /// <summary>
        /// Reference lookup runs only outside play mode, since play mode resolves them in Awake and
        /// OnEnable.
        /// </summary>
        private void OnValidate()
        {
            ClampWater();
            if (!Application.isPlaying)
            {
                ResolveReferences();
            }
        }

        /// <summary>
        /// Unselected drawing happens only when the debug settings ask for it. Selected drawing
        /// defaults to on when no settings object exists.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false)) DrawWateringRadius();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true)) DrawWateringRadius();
        }

        /// <summary>
        /// Shows the maximum aim radius around the character on the resolved movement plane.
        /// </summary>
        private void DrawWateringRadius()
        {
            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(this);
            Gizmos.color = new Color(0.2f, 0.7f, 1f, 0.8f);
            MovementPlaneUtility.DrawWireCircle(transform.position, MaximumWateringRadius, plane, 64);
        }

        /// <summary>
        /// "locked full" uses the same condition as SetWater, so it shows exactly when SetWater
        /// ignores its amount. The attack line reads true when no attack component exists.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Held Tools]");
            builder.Append("Selected: ");
            if (IsWateringCanSelected)
            {
                builder.AppendLine("Watering Can");
            }
            else if (SelectedWeaponItem != null)
            {
                builder.AppendLine(SelectedWeaponItem.DisplayName);
            }
            else
            {
                builder.AppendLine("None");
            }

            builder.Append("Water: ").Append(CurrentWater.ToString("F2"))
                .Append('/').AppendLine(WaterCapacity.ToString("F2"));
            builder.Append("Rain storage: ")
                .AppendLine(HasWateringCan && RainWeatherController.IsRaining &&
                            !DroughtWeatherController.IsDroughtActive
                    ? "locked full"
                    : "off");
            builder.Append("Water radius: ").AppendLine(MaximumWateringRadius.ToString("F2"));
            builder.Append("Watering area: R").Append(WateringAreaRadius.ToString("F2"))
                .Append(" @ ").Append(WateringUnitsPerSecond.ToString("F2")).AppendLine("/s");
            builder.Append("Held hand angle: ").Append(activeHeldHandRoll.ToString("F1")).AppendLine(" deg");
            builder.Append("Nozzle aiming: ").AppendLine((wateringCanVisual != null && wateringCanVisual.IsAiming).ToString());
            builder.Append("Nozzle aim smooth: ").Append(wateringCanVisual != null ? wateringCanVisual.AimSmoothTime.ToString("F2") : "missing").AppendLine(" s");
            builder.Append("Ripple visual: ").AppendLine(wateringRippleVisual != null ? "ready" : "missing");
            builder.Append("Attack enabled: ").AppendLine((attack == null || attack.CanDealDamage).ToString());
        }

        /// <summary>
        /// A plot and its unscaled request for one frame, kept so the can-limited scale can be
        /// applied to every candidate in the second pass.
        /// </summary>
        private readonly struct WateringCandidate
        {
            public WateringCandidate(FarmPlot plot, float amount)
            {
                Plot = plot;
                Amount = amount;
            }

            public FarmPlot Plot { get; }
            public float Amount { get; }
        }
    }
}
