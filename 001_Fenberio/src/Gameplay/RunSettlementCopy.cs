/*
 * Holds the data for a run's end screen. RunSettlementCopy is inspector-editable title and message
 * text tied to one RunSettlementType. RunSettlementContext is an immutable bundle of the day, the
 * required payment and the available coins for a settlement, with its inputs clamped to valid
 * ranges.
 */
using System;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [Serializable]
    public sealed class RunSettlementCopy
    {
        [SerializeField, Tooltip("该文案对应的通关或失败原因。")]
        private RunSettlementType type;

        [SerializeField, Tooltip("结算界面顶部显示的标题。")]
        private string title;

        [SerializeField, TextArea(2, 4), Tooltip("支持 {day}、{required}、{available}、{totalDamage}、{playerDamage}、{enemiesDefeated} 占位符。")]
        private string message;

        public RunSettlementType Type => type;
        /// <summary>
        /// Null fields, for example on a copy built with the parameterless constructor and never
        /// edited, read back as empty strings.
        /// </summary>
        public string Title => title ?? string.Empty;
        public string Message => message ?? string.Empty;

        /// <summary>
        /// Leaves every field at its default, so Type is the enum's zero value until the inspector
        /// or serializer fills it.
        /// </summary>
        public RunSettlementCopy()
        {
        }

        public RunSettlementCopy(
            RunSettlementType settlementType,
            string heading,
            string body)
        {
            type = settlementType;
            title = heading;
            message = body;
        }
    }

    public readonly struct RunSettlementContext
    {
        public RunSettlementContext(
            RunSettlementType type,
            int day,
            int requiredPayment = 0,
            int availableCoins = 0)
        {
            Type = type;
            // Day is at least 1, and payment and coins are at least 0. For example, day -2,
            // required -5 and coins 10 give Day 1, RequiredPayment 0 and AvailableCoins 10.
            Day = Mathf.Max(1, day);
            RequiredPayment = Mathf.Max(0, requiredPayment);
            AvailableCoins = Mathf.Max(0, availableCoins);
        }

        public RunSettlementType Type { get; }
        public int Day { get; }
        public int RequiredPayment { get; }
        public int AvailableCoins { get; }
        public bool IsVictory => Type == RunSettlementType.Victory;
    }
}
