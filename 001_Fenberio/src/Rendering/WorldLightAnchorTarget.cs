/*
 * Selects what a world light is anchored to: the player or the home.
 */
using UnityEngine;
namespace Fenberio.Rendering
{
    public enum WorldLightAnchorTarget
    {
        [InspectorName("玩家")]
        Player,
        [InspectorName("家")]
        Home,
    }
}
