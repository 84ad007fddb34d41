/*
 * Components with in-game countdown meaning implement this to append their timers to a
 * caller-owned list.
 */
using System.Collections.Generic;
using Fenberio.Managers;
using UnityEngine;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 由拥有游戏内倒计时语义的组件上报计时信息。
    /// </summary>
    public interface IGameTimeCountdownSource
    {
        void CollectGameTimeCountdowns(List<GameTimeCountdownInfo> results);
    }
}
