/*
 * Choices for narrowing the compendium list: everything, lock state, favorites, or newly unlocked
 * entries.
 */
using Fenberio.Inventory;
using Fenberio.Rendering;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 图鉴列表的筛选条件。
    /// </summary>
    public enum CompendiumEntryFilter
    {
        All,
        Unlocked,
        Locked,
        Favorite,
        NewlyUnlocked
    }
}
