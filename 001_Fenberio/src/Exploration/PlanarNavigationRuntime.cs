/*
 * Declares planar collision shapes (circle or box) and whether a collider is movable or static.
 */
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Events;
using UnityEngine;

namespace Fenberio.Exploration
{
    public enum PlanarCollisionShape
    {
        Circle,
        Box
    }

    public enum PlanarCollisionMobility
    {
        Movable,
        Static
    }
}
