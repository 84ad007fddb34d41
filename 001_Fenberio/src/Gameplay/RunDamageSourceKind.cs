using Fenberio.Combat;
using UnityEngine;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 单局战斗或治理时间线所支持的伤害来源类型。
    /// </summary>
    public enum RunDamageSourceKind
    {
        /// <summary>参与本局的玩家角色。</summary>
        Player,
        /// <summary>玩家的植物。</summary>
        Plant,
        /// <summary>参与本局的玩家家园实体。</summary>
        Home,
        /// <summary>其他非敌方来源，供调用方报告。</summary>
        OtherFriendly
    }
}
