/*
 * Keeps a float water amount for a world pickup that is a watering-can item, exposed through two
 * storage interfaces with rounded-up integer views. While it is raining and no drought is active,
 * the can is kept full: enabling, Bind, Configure and weather change events all refill it, and
 * takes leave the amount unchanged. Otherwise SetWater and TryTake keep the amount clamped between
 * zero and capacity.
 */
using Fenberio.Events;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// Stores water on a watering can picked up in the world.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorldPickup))]
    [AddComponentMenu("Fenberio/World/World Watering Can Storage")]
    public sealed class WorldWateringCanStorage : MonoBehaviour, IWaterStorage, IWateringCanStorage
    {
        /// <summary>
        /// Amounts at or below this count as no change for fill results and as nothing taken.
        /// </summary>
        private const float EmptyThreshold = 0.0001f;

        [SerializeField] private WorldPickup pickup;
        [SerializeField, Min(0.01f)] private float capacity = 10f;
        /// <summary>
        /// Raw serialized value; readers go through StoredWater, which clamps it into range.
        /// </summary>
        [SerializeField, Min(0f)] private float currentWater;

        /// <summary>Whether the bound pickup is a watering can.</summary>
        public bool IsWateringCan
        {
            get
            {
                return pickup != null
                    && pickup.Type == WorldPickup.PickupType.Item
                    && pickup.Item != null
                    && pickup.Item.Kind == ItemKind.WateringCan;
            }
        }

        bool IWateringCanStorage.IsWateringCanStorage => IsWateringCan;

        /// <summary>Maximum storable water.</summary>
        public float Capacity => Mathf.Max(0.01f, capacity);

        /// <summary>Current exact stored water.</summary>
        public float StoredWater => Mathf.Clamp(currentWater, 0f, Capacity);

        /// <summary>
        /// Rounded up, so a fractional capacity still reports room for the fraction.
        /// </summary>
        public int WaterCapacity => Mathf.CeilToInt(Capacity);

        /// <summary>
        /// Rounded up, so any remaining fraction shows as a whole unit; for example, 0.2 stored
        /// reports 1.
        /// </summary>
        public int CurrentWater => Mathf.CeilToInt(StoredWater);

        private void Awake()
        {
            ResolvePickup();
            ClampWater();
        }

        private void OnEnable()
        {
            ResolvePickup();
            // Subscribed here and removed in OnDisable; EnsureRainState picks up any rain that
            // started while the component was disabled.
            RainWeatherController.RainStateChanged += HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged += HandleWeatherStateChanged;
            EnsureRainState();
        }

        private void OnDisable()
        {
            RainWeatherController.RainStateChanged -= HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged -= HandleWeatherStateChanged;
        }

        private void OnValidate()
        {
            ResolvePickup();
            capacity = Mathf.Max(0.01f, capacity);
            ClampWater();
        }

        /// <summary>Binds this storage to its owner pickup.</summary>
        public void Bind(WorldPickup owner)
        {
            // A null owner falls back to the pickup on this GameObject.
            pickup = owner != null ? owner : GetComponent<WorldPickup>();
            EnsureRainState();
        }

        /// <summary>Configures hidden capacity and starting water.</summary>
        public void Configure(float waterCapacity, float startingWater)
        {
            capacity = Mathf.Max(0.01f, waterCapacity);
            currentWater = Mathf.Clamp(startingWater, 0f, Capacity);
            EnsureRainState();
        }

        /// <summary>Fills to maximum capacity.</summary>
        public bool FillToCapacity()
        {
            if (!IsWateringCan)
            {
                return false;
            }

            float before = StoredWater;
            currentWater = Capacity;
            // True only if the water rose by more than the threshold; an already full can returns
            // false.
            return currentWater > before + EmptyThreshold;
        }

        public void SetWater(int amount)
        {
            SetWater((float)amount);
        }

        /// <summary>Sets exact stored water.</summary>
        public void SetWater(float amount)
        {
            if (!IsWateringCan)
            {
                return;
            }

            // During rain without drought, any requested amount is ignored and the can is set
            // full.
            currentWater = RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive
                ? Capacity
                : Mathf.Clamp(amount, 0f, Capacity);
        }

        public bool TryTake(int requestedAmount, out int takenAmount)
        {
            float before = StoredWater;
            // A negative request becomes zero, and the take is limited to what is stored. Example:
            // with 2.5 stored, a request of 3 takes 2.5 and reports takenAmount 3.
            float taken = Mathf.Min(Mathf.Max(0, requestedAmount), before);
            takenAmount = Mathf.CeilToInt(taken);

            // Fails without touching the water when nothing meaningful can be taken.
            if (taken <= EmptyThreshold)
            {
                return false;
            }

            // Under rain without drought the take succeeds but the can stays full, so the water is
            // effectively unlimited.
            if (RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive)
            {
                EnsureRainState();
                return true;
            }

            SetWater(before - taken);
            return true;
        }

        private void HandleWeatherStateChanged(bool active)
        {
            // The flag is ignored; both controllers' static states are read again.
            EnsureRainState();
        }

        private void EnsureRainState()
        {
            if (!IsWateringCan || !RainWeatherController.IsRaining || DroughtWeatherController.IsDroughtActive)
            {
                return;
            }

            FillToCapacity();
        }

        private void ResolvePickup()
        {
            if (pickup == null)
            {
                pickup = GetComponent<WorldPickup>();
            }
        }

        private void ClampWater()
        {
            currentWater = Mathf.Clamp(currentWater, 0f, Capacity);
        }
    }
}
