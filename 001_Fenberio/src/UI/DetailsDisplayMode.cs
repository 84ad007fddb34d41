/*
 * Selects whether a details popup opens when the pointer hovers over its target or when the target
 * is clicked.
 */
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 详情弹窗的触发方式
    /// </summary>
    public enum DetailsDisplayMode
    {
        Hover,
        Click
    }
}
