/*
 * Switches plant-panel stats between a text form and an icon form.
 */
using Fenberio.Farming;
using Fenberio.Combat;
using Fenberio.Inventory;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 植物管理面板属性范围、触发与影响的展示方式。
    /// </summary>
    public enum PlantStatDisplayMode
    {
        Text,
        Icons
    }
}
