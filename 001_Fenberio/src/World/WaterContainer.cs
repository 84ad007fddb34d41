/*
 * Holds an integer amount of water between 0 and capacity, and drains one unit per configured span
 * of game time. While it rains and no drought is active, the container reads as full and is
 * written back to full on weather events, time ticks and every LateUpdate. Enabled instances
 * register in a static list so rain can fill them all at once. Changes to the reported amount
 * raise WaterChanged with the new amount and the capacity. The component also supplies GM debug
 * text and a countdown to the next loss.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.World
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Water Container")]
    public sealed class WaterContainer : MonoBehaviour, IWaterStorage, IGMDebugInfoProvider, IGameTimeCountdownSource
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable. FillAllActiveForRain also prunes entries
        /// for destroyed objects.
        /// </summary>
        private static readonly List<WaterContainer> ActiveContainers = new List<WaterContainer>();
        public static IReadOnlyList<WaterContainer> AllActive => ActiveContainers;

        [SerializeField, Min(1)] private int capacity = 6;
        /// <summary>
        /// The stored amount. During rain CurrentWater ignores it and reports Capacity, so read
        /// CurrentWater wherever the visible value matters.
        /// </summary>
        [SerializeField, Min(0)] private int currentWater = 6;
        [SerializeField, Min(0.01f), InspectorName("每份水流失所需游戏小时")]
        [Tooltip("每经过该游戏时长，容器流失 1 份水。")]
        private float waterLossHoursPerUnit = 12f;
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();
        private GameTimeIntervalClock waterLossClock;

        /// <summary>
        /// Raised with (current amount, capacity).
        /// </summary>
        public event Action<int, int> WaterChanged;

        /// <summary>
        /// Water capacity of this container in water units.
        /// </summary>
        public int Capacity => Mathf.Max(1, capacity);
        /// <summary>
        /// Backward-compatible alias for the older container capacity API.
        /// </summary>
        public int WaterCapacity => Capacity;
        /// <summary>
        /// 当前持有水量。
        /// </summary>
        public int CurrentWater => RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive ? Capacity : Mathf.Clamp(currentWater, 0, Capacity);
        /// <summary>
        /// Derived from CurrentWater, so a container never reads as empty while rain keeps it full.
        /// </summary>
        public bool IsEmpty => CurrentWater <= 0;
        public bool IsFull => CurrentWater >= Capacity;

        public int GMDebugPriority => 240;
        public string GMDebugTitle => $"{name} (Water Container)";

        /// <summary>
        /// Clamps the serialized amount before anything reads it, then applies rain at once.
        /// </summary>
        private void Awake()
        {
            ClampWater();
            EnsureRainState();
        }

        /// <summary>
        /// Contains guards against registering twice. The loss clock is reset only if it was never
        /// initialized, so disabling and re-enabling keeps the running interval.
        /// </summary>
        private void OnEnable()
        {
            if (!ActiveContainers.Contains(this))
                ActiveContainers.Add(this);
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged += HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged += HandleWeatherStateChanged;
            EnsureRainState();
            if (!waterLossClock.IsInitialized)
                ResetWaterLossClock();
        }

        /// <summary>
        /// Unsubscribing from the static events stops a disabled or destroyed container from still
        /// handling time and weather.
        /// </summary>
        private void OnDisable()
        {
            ActiveContainers.Remove(this);
            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged -= HandleWeatherStateChanged;
            DroughtWeatherController.DroughtStateChanged -= HandleWeatherStateChanged;
        }

        /// <summary>
        /// Polls the weather every frame so rain also fills the container when no state event
        /// reached it.
        /// </summary>
        private void LateUpdate()
        {
            EnsureRainState();
        }

        private void OnValidate()
        {
            capacity = Mathf.Max(1, capacity);
            waterLossHoursPerUnit = Mathf.Max(0.01f, waterLossHoursPerUnit);
            ClampWater();
        }

        /// <summary>
        /// 配置容器容量与起始水量。
        /// </summary>
        public void Configure(int newCapacity, int startingWater)
        {
            // Capacity is set first so SetWater clamps the starting amount against the new
            // capacity.
            capacity = Mathf.Max(1, newCapacity);
            SetWater(startingWater);
        }

        /// <summary>
        /// 直接设定当前水量，并按容量自动钳制范围。
        /// </summary>
        public void SetWater(int amount)
        {
            // While rain holds, the requested amount is ignored and the stored value becomes
            // Capacity. The loss clock restarts only when the visible amount rises, so a refill
            // starts a full interval while a withdrawal leaves the countdown running.
            int previous = CurrentWater;
            currentWater = RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive
                ? Capacity
                : Mathf.Clamp(amount, 0, Capacity);
            if (CurrentWater > previous)
                ResetWaterLossClock();
            NotifyIfChanged(previous);
        }

        /// <summary>
        /// 尝试取走最多 requestedAmount 份水。返回值表示实际取走数量是否大于 0。
        /// </summary>
        public bool TryTake(int requestedAmount, out int takenAmount)
        {
            // The amount taken is capped by what is visible: with 3 units and a request for 5, 3
            // are taken and SetWater(0) runs. During rain the take still reports success but the
            // water stays full.
            takenAmount = Mathf.Min(Mathf.Max(0, requestedAmount), CurrentWater);
            if (takenAmount <= 0)
                return false;

            if (!RainWeatherController.IsRaining || DroughtWeatherController.IsDroughtActive)
                SetWater(CurrentWater - takenAmount);
            else
                EnsureRainState();
            return true;
        }

        /// <summary>
        /// Fills regardless of weather. The return value compares the stored, not the reported,
        /// amount, so it is true only when the stored value was below capacity.
        /// </summary>
        public bool FillToCapacity()
        {
            int previous = Mathf.Clamp(currentWater, 0, Capacity);
            currentWater = Capacity;
            if (previous < currentWater)
                ResetWaterLossClock();
            if (previous != currentWater)
                WaterChanged?.Invoke(currentWater, Capacity);
            return previous < Capacity;
        }

        public static int FillAllActiveForRain()
        {
            int changedCount = 0;
            // Iterating backwards lets RemoveAt drop destroyed entries without skipping any; the
            // null check relies on Unity's destroyed-object equality.
            for (int i = ActiveContainers.Count - 1; i >= 0; i--)
            {
                WaterContainer container = ActiveContainers[i];
                if (container == null)
                {
                    ActiveContainers.RemoveAt(i);
                    continue;
                }

                if (container.FillToCapacity())
                    changedCount++;
            }

            return changedCount;
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Water Container]");
            builder.Append("Water: ").Append(CurrentWater).Append(" / ").AppendLine(Capacity.ToString());
            builder.Append("Rain lock: ").AppendLine(RainWeatherController.IsRaining ? "full" : "off");
            if (CurrentWater > 0 && TimeController.Instance != null)
                builder.Append("Next water loss: ")
                    .Append(waterLossClock.GetRemainingHours(TimeController.Instance.AbsoluteHours, waterLossHoursPerUnit).ToString("F2"))
                    .AppendLine(" game hours");
        }

        /// <summary>
        /// Each unit the clock reports as consumed removes one water, capped at what is stored: 3
        /// consumed with 2 stored removes 2. Intervals that pass during rain or while empty are
        /// consumed without any loss.
        /// </summary>
        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            int consumed = waterLossClock.ConsumeElapsed(absoluteHours, waterLossHoursPerUnit);
            if (consumed <= 0)
                return;

            if (RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive)
            {
                EnsureRainState();
                return;
            }

            if (currentWater <= 0)
                return;

            int previous = CurrentWater;
            int amount = Mathf.Min(consumed, currentWater);
            currentWater -= amount;
            NotifyIfChanged(previous);
            debug.Log(this, nameof(WaterContainer), $"Game time consumed {amount} water; storage {CurrentWater}/{Capacity}.");
        }

        /// <summary>
        /// Restarting the interval on every weather change means draining after rain ends starts
        /// from a full interval.
        /// </summary>
        private void HandleWeatherStateChanged(bool active)
        {
            EnsureRainState();
            ResetWaterLossClock();
        }

        /// <summary>
        /// With no TimeController instance, the clock keeps its previous state.
        /// </summary>
        private void ResetWaterLossClock()
        {
            if (TimeController.Instance == null)
                return;
            waterLossClock.Reset(TimeController.Instance.AbsoluteHours, waterLossHoursPerUnit);
        }

        /// <summary>
        /// States with no running countdown are reported with -1 hours and a reason, in this order:
        /// rain, empty, no time system.
        /// </summary>
        public void CollectGameTimeCountdowns(List<GameTimeCountdownInfo> results)
        {
            if (results == null)
                return;

            if (RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "下雨中，水量保持满"));
                return;
            }

            if (CurrentWater <= 0)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "水量已空"));
                return;
            }

            TimeController time = TimeController.Instance;
            if (time == null)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "时间系统未就绪"));
                return;
            }

            results.Add(new GameTimeCountdownInfo(
                "水分 -1",
                waterLossClock.GetRemainingHours(time.AbsoluteHours, waterLossHoursPerUnit),
                null));
        }

        /// <summary>
        /// Raises WaterChanged only when the stored value was below capacity, so the per-frame call
        /// is silent otherwise. It does not restart the loss clock.
        /// </summary>
        private void EnsureRainState()
        {
            if (!RainWeatherController.IsRaining
                || DroughtWeatherController.IsDroughtActive
                || currentWater >= Capacity)
                return;

            int previous = Mathf.Clamp(currentWater, 0, Capacity);
            currentWater = Capacity;
            WaterChanged?.Invoke(currentWater, Capacity);
            debug.Log(this, nameof(WaterContainer), $"Rain keeps container full at {CurrentWater}/{Capacity} (previously {previous}).");
        }

        private void ClampWater()
        {
            currentWater = Mathf.Clamp(currentWater, 0, Capacity);
        }

        /// <summary>
        /// Compares against the reported amount, so a change that rain hides raises no event.
        /// </summary>
        private void NotifyIfChanged(int previous)
        {
            int current = CurrentWater;
            if (current != previous)
                WaterChanged?.Invoke(current, Capacity);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.2f, 0.75f, 1f, 0.9f);
            Gizmos.DrawWireCube(transform.position, new Vector3(0.9f, 0.9f, 0f));
        }
    }
}
