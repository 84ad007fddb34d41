using System;
using Fenberio.Combat;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 杂交角色标签，对应植物的职业定位。
    /// </summary>
    public enum PlantRole
    {
        /// <summary>
        /// Members serialize by position, so Attack is 0; add new roles after Support.
        /// </summary>
        [InspectorName("攻击")]
        Attack,
        [InspectorName("防御")]
        Defense,
        [InspectorName("辅助")]
        Support,
        /// <summary>
        /// No role yet: an expression set left at None matches no plant.
        /// </summary>
        [InspectorName("未设置")]
        None
    }
}
