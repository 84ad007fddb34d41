/*
 * Asset holding a single player aggro coefficient, read through a getter that turns any negative
 * value into zero.
 */
using UnityEngine;

namespace Fenberio.Combat
{
    [CreateAssetMenu(fileName = "CombatAggroSettings", menuName = "Fenberio/Combat/Aggro Settings")]
    public sealed class CombatAggroSettings : ScriptableObject
    {
        [SerializeField, Min(0f)] private float playerAggroCoefficient = 1f;

        public float PlayerAggroCoefficient => Mathf.Max(0f, playerAggroCoefficient);
    }
}
