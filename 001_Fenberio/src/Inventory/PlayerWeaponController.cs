/*
 * Two weapon settings: the motion an attack is played with, and whether it hits one target or an
 * area.
 */
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Rendering;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.EventSystems;
namespace Fenberio.Inventory
{
    public enum WeaponAttackMotion
    {
        DirectStrike,
        HorizontalSweepRoundTrip,
        ForwardThrust
    }
    public enum WeaponAttackMode
    {
        SingleTarget,
        AreaOfEffect
    }
}
