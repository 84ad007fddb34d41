using Fenberio.Gameplay;
using UnityEngine;
namespace Fenberio.Inventory
{
    /// <summary>
    /// 装备配装原语。
    /// </summary>
    public enum AuxiliaryEquipmentEffect
    {
        /// <summary>玩家角色普通攻击的攻击范围。</summary>
        PlayerAttackAreaOfEffect,
        /// <summary>杂交结果的种子随机概率影响。</summary>
        HybridizationSeedInfluence,
        /// <summary>交互操作时间缩短。</summary>
        InteractionTimeReduction,
        /// <summary>玩家普通攻击间隔缩短。</summary>
        PlayerAttackSpeedBoost,
        /// <summary>收获作物时额外获得金币。</summary>
        HarvestBonusCoins,
        /// <summary>向商人买入时降低商品价格。</summary>
        MerchantPurchaseDiscount,
        /// <summary>影响天气随机事件的概率。</summary>
        WeatherLuck,
        /// <summary>增加怪物接近玩家的概率。</summary>
        MonsterPlayerAggro,
        /// <summary>浇水时触发植物能力。</summary>
        WateringPlantAbilityTrigger,
        /// <summary>额外浇灌干旱土地。</summary>
        [InspectorName("额外灌溉无水土地")]
        AdditionalDryPlotWatering,
        /// <summary>每日白天开始时增加时长。</summary>
        [InspectorName("白天时长增加")]
        DayDurationBonus
    }
}
