/*
 * Classifies what a quest asks for and which state it is in. Both enums are stored by position, so
 * inserting a member in the middle would shift the saved integers of every member after it.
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
    public enum QuestObjectiveType
    {
        CollectItem,
        DefeatEnemy,
        SurviveNight,
        HomeUndamagedDays,
        PlayerUndamagedDays,
        HoldCoinsConsecutiveDays,
        /// <summary>击杀指定类型（HybridCode）的敌人</summary>
        PlayerDefeatEnemy,
        /// <summary>采摘指定植物（HybridCode）</summary>
        HarvestPlant,
        /// <summary>采摘任意带种子的植物（每颗计 1 次）</summary>
        CollectAnySeed
    }

    public enum QuestState
    {
        /// <summary>可接（未开始）</summary>
        Available,
        /// <summary>进行中</summary>
        Active,
        /// <summary>可领取奖励</summary>
        ReadyToClaim,
        /// <summary>
        /// Follows ReadyToClaim, keeping a finished quest separate from one whose reward is still
        /// waiting.
        /// </summary>
        Completed,
        Expired
    }
}
