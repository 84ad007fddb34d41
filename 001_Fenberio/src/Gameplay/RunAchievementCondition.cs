using UnityEngine;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 进度达成条件：累计伤害 / 击败数 / 到达天数 / 胜利。
    /// </summary>
    public enum RunAchievementCondition
    {
        /// <summary>本局治理或实体来源累计造成伤害。</summary>
        TotalDamageAtLeast,
        /// <summary>玩家本人来源伤害，包含角色技能和定向攻击。</summary>
        PlayerDamageAtLeast,
        /// <summary>任意植物造成伤害。</summary>
        AnyPlantDamageAtLeast,
        /// <summary>特定主植物或分支 ID 的累计伤害。</summary>
        SpecificPlantDamageAtLeast,
        /// <summary>本局累计击败至少该数量的敌对角色。</summary>
        EnemiesDefeatedAtLeast,
        /// <summary>本局到达的日期。</summary>
        DayReachedAtLeast,
        /// <summary>完成一次胜利结算。</summary>
        Victory
    }
}
