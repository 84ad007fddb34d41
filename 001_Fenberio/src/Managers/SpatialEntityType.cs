/*
 * Entity categories for the spatial range service.
 */
using Fenberio.World;
using UnityEngine;
namespace Fenberio.Managers
{
    /// <summary>
    /// 空间范围服务的实体类型。
    /// </summary>
    public enum SpatialEntityType
    {
        PlanarCollisionBody,
        /// <summary>
        /// Its value equals the number of types before it, so it stays last.
        /// </summary>
        Count
    }
}
