/*
 * Tracks whether a drought world event is running and drains extra water from storage while it
 * lasts. World-event start and end notifications set a static flag and raise DroughtStateChanged
 * on each real change. Each day-end notification then scans every MonoBehaviour in the scene,
 * inactive ones included, and takes a fixed amount from each IWaterStorage that is not a watering
 * can. The flag is static, so all instances share it, and disabling any controller clears it.
 */
using System;
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Drought Weather Controller")]
    public sealed class DroughtWeatherController : MonoBehaviour
    {
        [SerializeField, Min(0), Tooltip("干旱持续期间，每个游戏日结束时，所有非洒水壶储水目标额外流失的水量。")]
        [InspectorName("干旱每日流失水量")]
        private int additionalWaterLossPerDay = 1;

        [SerializeField] private WorldEventDefinition droughtEvent;
        [SerializeField] private bool emptyStorageWhenDroughtStarts;
        [SerializeField] private FeatureDebugSettings debug = new();

        public static bool IsDroughtActive { get; private set; }
        /// <summary>
        /// Reads are clamped to zero, so a negative stored value behaves as no extra loss rather
        /// than adding water.
        /// </summary>
        public int AdditionalWaterLossPerDay => Mathf.Max(0, additionalWaterLossPerDay);

        public static event Action<bool> DroughtStateChanged;

        private void OnEnable()
        {
            WorldEventSystem.EventStarted += HandleEventStarted;
            WorldEventSystem.EventEnded += HandleEventEnded;
            TimeController.OnDayEnded += HandleDayEnded;
            // Calling Start here picks up a drought that was already active when the component is
            // re-enabled. Unity's own later Start call does no harm, because SetDrought ignores a
            // value it already holds.
            Start();
        }

        private void Start()
        {
            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null)
                return;

            // Every matching event calls SetDrought(true), but after the first match the rest
            // return early. Finding no drought event does not clear the flag.
            for (int i = 0; i < system.ActiveEvents.Count; i++)
            {
                if (IsDroughtEvent(system.ActiveEvents[i]))
                    SetDrought(true);
            }
        }

        private void OnDisable()
        {
            WorldEventSystem.EventStarted -= HandleEventStarted;
            WorldEventSystem.EventEnded -= HandleEventEnded;
            TimeController.OnDayEnded -= HandleDayEnded;
            // Clears the shared flag while this controller is disabled, even if the world event
            // itself is still running.
            SetDrought(false);
        }

        public void Configure(WorldEventDefinition definition)
        {
            droughtEvent = definition;
        }

        public void ConfigureWaterLossPerDay(int amount)
        {
            additionalWaterLossPerDay = Mathf.Max(0, amount);
        }

        private void HandleEventStarted(WorldEventDefinition definition, GameDate date)
        {
            if (!IsDroughtEvent(definition))
                return;

            SetDrought(true);
            // Emptying runs only after the flag is set, and like daily loss it skips watering-can
            // storage.
            if (emptyStorageWhenDroughtStarts)
                SetAllStorageWater(0);

            debug.Log(this, nameof(DroughtWeatherController), $"Drought started on day {date.AbsoluteDay}.");
        }

        private void HandleEventEnded(WorldEventDefinition definition, GameDate date)
        {
            if (!IsDroughtEvent(definition))
                return;

            SetDrought(false);
            debug.Log(this, nameof(DroughtWeatherController), $"Drought ended on day {date.AbsoluteDay}.");
        }

        private void HandleDayEnded(int day)
        {
            // The early return skips the scene-wide object scan on days with no drought or zero
            // loss.
            if (!IsDroughtActive || AdditionalWaterLossPerDay <= 0)
                return;

            // Passing true to FindObjectsOfType includes inactive objects, so storage on disabled
            // objects also loses water.
            int changedCount = ApplyWaterLoss(FindObjectsOfType<MonoBehaviour>(true), AdditionalWaterLossPerDay);
            debug.Log(this, nameof(DroughtWeatherController), $"Drought day {day} removed extra water from {changedCount} storage target(s).");
        }

        private void SetAllStorageWater(int amount)
        {
            MonoBehaviour[] behaviours = FindObjectsOfType<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is IWaterStorage storage && !IsWateringCanStorage(storage))
                    storage.SetWater(amount);
            }
        }

        /// <summary>
        /// Returns how many targets actually lost water. A null list or an amount of zero or less
        /// returns 0. Storage already at zero water is skipped before TryTake is called.
        /// </summary>
        internal static int ApplyWaterLoss(IReadOnlyList<MonoBehaviour> behaviours, int amount)
        {
            if (behaviours == null || amount <= 0)
                return 0;

            int changedCount = 0;
            for (int i = 0; i < behaviours.Count; i++)
            {
                if (behaviours[i] is IWaterStorage storage && storage.CurrentWater > 0 && !IsWateringCanStorage(storage))
                {
                    // Counting depends on the removed out value, not on the bool that TryTake
                    // returns.
                    storage.TryTake(amount, out int removed);
                    if (removed > 0)
                        changedCount++;
                }
            }

            return changedCount;
        }

        internal static bool IsWateringCanStorage(IWaterStorage storage)
        {
            // Both conditions are needed: a storage that implements IWateringCanStorage but
            // reports false is drained like any other.
            return storage is IWateringCanStorage canStorage && canStorage.IsWateringCanStorage;
        }

        private bool IsDroughtEvent(WorldEventDefinition definition)
        {
            // A definition matches when it is the assigned asset or when its EventId is "drought"
            // in any letter case, so "Drought" still matches when no asset is assigned.
            return definition != null && (definition == droughtEvent ||
                string.Equals(definition.EventId, "drought", StringComparison.OrdinalIgnoreCase));
        }

        private static void SetDrought(bool value)
        {
            // This guard ensures DroughtStateChanged fires only on transitions, never twice in a
            // row with the same value.
            if (IsDroughtActive == value)
                return;

            IsDroughtActive = value;
            DroughtStateChanged?.Invoke(value);
        }
    }
}
