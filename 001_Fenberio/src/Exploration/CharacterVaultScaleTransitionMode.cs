/*
 * Chooses how a character's scale changes during a vault: a smooth transition or a punch.
 */
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Exploration;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    public enum CharacterVaultScaleTransitionMode
    {
        [InspectorName("Smooth")]
        Smooth,
        [InspectorName("Punch")]
        Punch
    }
}
