using System;
using Fenberio.World;
using UnityEngine;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 游戏内动作类别，用于按类别限制玩家的动作请求。
    /// </summary>
    [Flags]
    public enum GameplayAction
    {
        /// <summary>不包含任何动作。</summary>
        None       = 0,
        /// <summary>玩家角色移动。</summary>
        Movement   = 1 << 0,
        /// <summary>玩家触发下的相机交互。</summary>
        Camera     = 1 << 1,
        /// <summary>打开/操作物品栏、制作和商店 UI。</summary>
        Inventory  = 1 << 2,
        /// <summary>开始或取消玩家侧世界交互。</summary>
        Interaction= 1 << 3,
        /// <summary>玩家主动攻击输入及觉醒技能请求。</summary>
        Combat     = 1 << 4,
        /// <summary>全部常规动作类别。</summary>
        All        = Movement | Camera | Inventory | Interaction | Combat
    }
}
