/*
 * Lists the states a run can be in: the day and night cycle, the Victory and Failed end states,
 * and Endless.
 */
using System;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 当前昼夜阶段。
    /// </summary>
    public enum RunPhase
    {
        Day,
        Night,
        /// <summary>一局的自然胜利结算阶段。</summary>
        Victory,
        Failed,
        Endless
    }
}
