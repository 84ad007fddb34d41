/*
 * A serializable coin-amount option paired with a draw weight; the getters, the internal
 * constructor and Validate all clamp the amount to at least 1 and the weight to at least 0.
 */
using System;
using UnityEngine;

namespace Fenberio.Inventory
{
    /// <summary>Opção de moedas do bônus por item colhido, com um peso de sorteio.</summary>
    [Serializable]
    public sealed class HarvestBonusCoinReward
    {
        [SerializeField] private int coinAmount = 1;
        [SerializeField] private float weight = 1f;

        public int CoinAmount => Mathf.Max(1, coinAmount);
        public float Weight => Mathf.Max(0f, weight);

        public HarvestBonusCoinReward()
        {
        }

        internal HarvestBonusCoinReward(int amount, float optionWeight)
        {
            coinAmount = Mathf.Max(1, amount);
            weight = Mathf.Max(0f, optionWeight);
        }

        /// <summary>
        /// Writes the clamped values back into the serialized fields, so stored data matches what
        /// the getters report.
        /// </summary>
        internal void Validate()
        {
            coinAmount = Mathf.Max(1, coinAmount);
            weight = Mathf.Max(0f, weight);
        }
    }
}
