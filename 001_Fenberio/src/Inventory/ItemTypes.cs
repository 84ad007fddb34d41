using Fenberio.Gameplay;
using Fenberio.Rendering;
using Fenberio.Tutorials;
using Fenberio.UI;
using Fenberio.World;
using Fenberio.World.ResourcePlacement;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Fenberio.Inventory
{
    /// <summary>
    /// 物品获得后的存放位置。
    /// </summary>
    public enum ItemAcquisitionDestination
    {
        /// <summary>
        /// InspectorName changes only the label; serialized data keeps the member's integer value.
        /// </summary>
        [InspectorName("背包 / 仓库")]
        InventoryStorage,
        [InspectorName("常驻被动物品栏")]
        PersistentPassiveBar
    }
    /// <summary>
    /// Items store their kind as an integer, so new kinds go at the end. Inserting earlier
    /// shifts every later value; Weapon is 11, for example.
    /// </summary>
    public enum ItemKind
    {
        /// <summary>种子，用于种植</summary>
        Seed,
        /// <summary>物质，用于杂交 / 仓库 / 卖钱</summary>
        Resource,
        /// <summary>工具，用于操作世界（开垦 / 灌溉 / 施肥）</summary>
        Tool,
        /// <summary>水源</summary>
        Water,
        /// <summary>肥料，用于为植物补充影响因子</summary>
        Fertilizer,
        /// <summary>开垦工具，点击空地时将整块地块开垦为耕地</summary>
        TillingTool,
        /// <summary>开池塘工具，可交替创建和移除湖心岛之外的圆形池塘</summary>
        PondTool,
        /// <summary>障碍工具，从物品栏选中物品后可直接放置同名障碍物</summary>
        ObstacleTool,
        /// <summary>家园装饰工具，从物品栏选中物品后可直接放置同名装饰物</summary>
        DecorationTool,
        /// <summary>嫁接工具，用于将伴侣植物的部分属性嫁接到主植物上</summary>
        GraftingTool,
        /// <summary>洒水壶，需要添加一种有效的水，再在植物管理面板中使用才能灌溉</summary>
        WateringCan,
        /// <summary>武器，需装备到当前主要快捷键 / 道具栏后才可使用其效果范围</summary>
        Weapon,
        /// <summary>不占武器栏位、为已携带武器和自身战斗参数提供加成的装备调和组件。</summary>
        AuxiliaryEquipment,
        /// <summary>未配置的物品；物品目录会将其剔除</summary>
        None,
        /// <summary>金币</summary>
        Coins
    }
}
