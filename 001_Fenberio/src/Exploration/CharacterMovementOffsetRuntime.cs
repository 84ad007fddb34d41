/*
 * Picks how a character's movement offset target is defined, either as a radial radius or as eight
 * directional points, and whether the offset follows or opposes the movement direction.
 */
using Fenberio.Appearance;
using Fenberio.Combat;
using UnityEngine;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using System;
using Fenberio.Exploration;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    [Serializable]
    public enum CharacterMovementOffsetTargetMode
    {
        [InspectorName("径向半径")]
        Radial,
        [InspectorName("八向偏移点")]
        EightDirectionPoints
    }

    [Serializable]
    public enum CharacterMovementOffsetSyncMode
    {
        [InspectorName("同向同步")]
        SameDirection,
        [InspectorName("反向同步")]
        OppositeDirection
    }
}
