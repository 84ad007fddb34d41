/*
 * Sets which part of the day-night cycle an event NPC is present in; Day is member zero, so an NPC
 * whose field is never set is a daytime NPC.
 */
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Events
{
    public enum NpcAppearancePeriod
    {
        /// <summary>白天才出现：DayEnd/昼夜切换时消失，重入白天场景时出现。</summary>
        Day,
        /// <summary>夜晚才出现。</summary>
        Night,
        /// <summary>各个时段都出现，仅被结束条件、领取奖励或到期清理后移除。</summary>
        AllDay
    }
}
