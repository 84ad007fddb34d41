/*
 * Spawns coin and item pickups at the character's position when its CharacterHealth raises Died,
 * or whenever DropNow is called. Drops come from either an EnemyDefinition or a LootTable, and
 * every method that assigns one clears the other, so DropNow reads from a single source. Each
 * rolled amount goes through ScaleDropAmount, which applies the drop multiplier with random
 * rounding. The Died subscription follows OnEnable and OnDisable.
 */
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Combat
{
    [RequireComponent(typeof(CharacterHealth))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Loot Drop")]
    public sealed class CharacterLootDrop : MonoBehaviour
    {
        /// <summary>
        /// This is the only source set in the inspector; enemyDefinition can be assigned only from
        /// code.
        /// </summary>
        [SerializeField] private LootTable lootTable;
        [SerializeField] private WorldPickup itemPickupPrefab;
        [SerializeField] private WorldPickup coinPickupPrefab;
        [SerializeField] private Transform dropParent;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Buffer handed to the item roll call on each drop, kept as a field so it is not
        /// reallocated.
        /// </summary>
        private readonly List<LootItemRoll> itemRolls = new List<LootItemRoll>();
        /// <summary>
        /// Handed to SpawnCoinDrops on each drop; nothing else in this class reads it.
        /// </summary>
        private readonly List<WorldPickup> coinDrops = new List<WorldPickup>();
        private CharacterHealth health;
        private EnemyDefinition enemyDefinition;
        private bool subscribed;
        /// <summary>
        /// Both Configure overloads reset this to 1, while SetLootTable and SetEnemyDefinition
        /// leave it as it is.
        /// </summary>
        private float dropAmountMultiplier = 1f;

        public LootTable LootTable => lootTable;
        public EnemyDefinition EnemyDefinition => enemyDefinition;
        public float DropAmountMultiplier => Mathf.Max(.01f, dropAmountMultiplier);

        private void Awake() { health = GetComponent<CharacterHealth>(); }
        private void OnEnable() { Subscribe(); }
        private void OnDisable() { Unsubscribe(); }

        public void Configure(LootTable table, WorldPickup defaultItemPickup, WorldPickup defaultCoinPickup, Transform parent = null)
        {
            enemyDefinition = null;
            lootTable = table;
            dropAmountMultiplier = 1f;
            itemPickupPrefab = defaultItemPickup;
            coinPickupPrefab = defaultCoinPickup;
            dropParent = parent;
        }

        public void Configure(EnemyDefinition definition, WorldPickup defaultItemPickup, WorldPickup defaultCoinPickup, Transform parent = null)
        {
            enemyDefinition = definition;
            lootTable = null;
            dropAmountMultiplier = 1f;
            itemPickupPrefab = defaultItemPickup;
            coinPickupPrefab = defaultCoinPickup;
            dropParent = parent;
        }

        public void SetLootTable(LootTable table)
        {
            enemyDefinition = null;
            lootTable = table;
        }

        public void SetEnemyDefinition(EnemyDefinition definition)
        {
            enemyDefinition = definition;
            lootTable = null;
        }

        public void SetDropAmountMultiplier(float multiplier)
        {
            dropAmountMultiplier = Mathf.Max(.01f, multiplier);
        }

        private void HandleDied(CharacterHealth receiver, CharacterAttack source)
        {
            DropNow();
        }

        public void DropNow()
        {
            // With neither source there is nothing to roll, so no pickups spawn.
            if (enemyDefinition == null && lootTable == null) return;

            var origin = transform.position;
            // Coins are rolled and scaled on their own, so coins and each item stack get
            // independent random rounding.
            int coins = enemyDefinition != null ? enemyDefinition.RollDropCoins() : lootTable.RollCoins();
            coins = ScaleDropAmount(coins);
            // A missing coin prefab skips coins, but items still drop.
            if (coins > 0 && coinPickupPrefab != null)
                WorldItemDropSpawner.SpawnCoinDrops(coinPickupPrefab, coins, origin, dropParent, coinDrops);

            if (enemyDefinition != null)
                enemyDefinition.RollDropItems(itemRolls);
            else
                lootTable.RollItems(itemRolls);
            for (int i = 0; i < itemRolls.Count; i++)
            {
                var roll = itemRolls[i];
                // Skips empty or non-positive rolls, and skips every item when no item prefab is
                // set.
                if (roll.Item == null || roll.Amount <= 0 || itemPickupPrefab == null) continue;
                int amount = ScaleDropAmount(roll.Amount);
                if (amount > 0) WorldItemDropSpawner.SpawnItem(itemPickupPrefab, roll.Item, amount, origin, dropParent);
            }
            // The coin figure is the scaled total. The stack count counts every rolled entry,
            // including any skipped above.
            debug.Log(this, nameof(CharacterLootDrop), $"Dropped {coins} coin(s) and {itemRolls.Count} item stack(s) at {origin}.");
        }

        private int ScaleDropAmount(int baseAmount)
        {
            // Zero or negative rolls stay at zero, so the Max(1, …) below cannot create a drop
            // from nothing.
            if (baseAmount <= 0) return 0;
            float scaled = baseAmount * DropAmountMultiplier;
            int whole = Mathf.FloorToInt(scaled);
            float fraction = scaled - whole;
            // Example: 3 at multiplier 1.5 gives 4.5, so the result is 4 plus a 50% chance of 5,
            // and the average stays at 4.5.
            if (fraction > 0f && Random.value < fraction) whole++;
            // Any positive roll yields at least one: 1 at multiplier 0.2 gives 0.2, which rounds
            // to 0 or 1 but is raised to 1, so multipliers below 1 never remove a drop entirely.
            return Mathf.Max(1, whole);
        }

        private void Subscribe()
        {
            if (subscribed) return;
            // Fetches health again if it is still null, and returns without subscribing when there
            // is none.
            if (health == null) health = GetComponent<CharacterHealth>();
            if (health == null) return;
            health.Died += HandleDied;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null) return;
            health.Died -= HandleDied;
            subscribed = false;
        }
    }
}
