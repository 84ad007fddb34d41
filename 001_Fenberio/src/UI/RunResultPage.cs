/*
 * Pages of the end-of-run screen: the run summary, then the local and global leaderboards.
 */
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 失败和胜利结算内容页。
    /// </summary>
    public enum RunResultPage
    {
        Summary,
        LocalLeaderboard,
        GlobalLeaderboard
    }
}
