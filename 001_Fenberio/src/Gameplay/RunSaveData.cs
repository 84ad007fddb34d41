/*
 * Serializable data for one saved run. RunSaveData is the root, and every other class here hangs
 * off its fields, either directly in lists or nested inside items, plots, plants, spawners,
 * pickups, merchants and quests. The classes are public fields marked Serializable, so a
 * serializer that walks public fields can write and rebuild the whole tree. The only logic is the
 * wild-plant growth-rate resolution. Every list, array and string starts non-null so a fresh
 * instance can be read without null checks, while genome references start null and stay so unless
 * assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [Serializable]
    public sealed class RunSaveData
    {
        /// <summary>
        /// Any instance built in code gets 1, while a loaded save keeps whatever value was written
        /// into it.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// Day counting starts at 1 in a fresh instance, not 0.
        /// </summary>
        public int dayIndex = 1;
        public float timeOfDay;
        public int coins;
        public int selectedSlot;
        public string skinId = string.Empty;
        public string hatId = string.Empty;
        public string clothingId = string.Empty;
        public string playerName = string.Empty;
        public List<RunSaveItemStack> hotbar = new List<RunSaveItemStack>();
        public List<RunSaveItemStack> storage = new List<RunSaveItemStack>();
        public List<RunSaveItemStack> persistentPassiveItems = new List<RunSaveItemStack>();
        public int pendingLoanDay;
        public int pendingLoanAmount;
        public float pendingLoanRemainingSeconds;
        /// <summary>
        /// Plain lists of day numbers with no uniqueness rule here, so the same day can appear
        /// twice unless the code filling them prevents it.
        /// </summary>
        public List<int> collectedLoanDays = new List<int>();
        public List<int> rewardedNights = new List<int>();
        public bool chestOpened;
        public List<RunSaveFarmPlot> plots = new List<RunSaveFarmPlot>();
        public List<RunSavePond> ponds = new List<RunSavePond>();
        public List<RunSaveObstacle> obstacles = new List<RunSaveObstacle>();
        /// <summary>
        /// Starts at -1 rather than 0, so a save that never set it can be told apart from one that
        /// stored zero health.
        /// </summary>
        public float homeHealth = -1f;
        public List<RunSavePlantDamageRow> plantDamageRows = new List<RunSavePlantDamageRow>();
        public List<string> lastNightPlantIds = new List<string>();
        /// <summary>
        /// Same -1 default as homeHealth, separating an unset amount from an empty one.
        /// </summary>
        public float toolWaterAmount = -1f;
        public List<RunSaveWildPlant> wildPlants = new List<RunSaveWildPlant>();
        /// <summary>
        /// Held as doubles, unlike the float timers elsewhere in this class.
        /// </summary>
        public List<double> wildAreaRegrowthHours = new List<double>();
        public bool isEndless;
        public List<RunSaveSpawnerState> spawners = new List<RunSaveSpawnerState>();
        /// <summary>
        /// Another -1 default, distinct from a stored value of zero.
        /// </summary>
        public float playerHealth = -1f;
        public float statisticsTotalDamage;
        public float statisticsPlayerDamage;
        public float statisticsHomeDamage;
        public float statisticsOtherFriendlyDamage;
        public int statisticsEnemiesDefeated;
        public List<RunSavePickup> pickups = new List<RunSavePickup>();
        public List<RunSaveMerchant> merchants = new List<RunSaveMerchant>();
        public List<RunSaveQuest> quests = new List<RunSaveQuest>();
        public int wishingWellAccumulatedValue;
        public int wishingWellOfferingCount;
        public int wishingWellRewardCount;
        /// <summary>
        /// A long, because tick counts run well past the int range.
        /// </summary>
        public long savedUtcTicks;
    }

    [Serializable]
    public sealed class RunSaveItemStack
    {
        public string itemId = string.Empty;
        public int amount;
        /// <summary>
        /// Null by default, so a stack carries a genome only when one is assigned.
        /// </summary>
        public RunSaveHybridGenome genome;
    }

    [Serializable]
    public sealed class RunSaveHybridGenome
    {
        public string hybridId = string.Empty;
        public string appearanceId = string.Empty;
        public string displayName = string.Empty;
        public string headSourcePlantId = string.Empty;
        public string bodySourcePlantId = string.Empty;
        public string rootSourcePlantId = string.Empty;
        public List<string> headPartIds = new List<string>();
        public List<string> bodyPartIds = new List<string>();
        public List<string> rootPartIds = new List<string>();
        public float leftHeadChance;
        public float rightHeadChance;
        public float leftBodyChance;
        public float rightBodyChance;
        public float leftRootChance;
        public float rightRootChance;
        public float familyDifference;
    }

    [Serializable]
    public sealed class RunSaveFarmPlot
    {
        public int cellX;
        public int cellY;
        public float storedWater;
        public List<RunSavePlant> plants = new List<RunSavePlant>();
    }

    [Serializable]
    public sealed class RunSavePlant
    {
        public string plantId = string.Empty;
        public RunSaveHybridGenome genome;
        public int stage;
        public float growth;
        public float vitality;
        /// <summary>
        /// A default of 1 leaves a plant unscaled when no scale was saved.
        /// </summary>
        public float matureVisualScale = 1f;
        public List<RunSaveGraft> grafts = new List<RunSaveGraft>();
    }

    [Serializable]
    public sealed class RunSaveGraft
    {
        public string partId = string.Empty;
        public string donorPlantId = string.Empty;
        public RunSaveHybridGenome donorGenome;
    }

    [Serializable]
    public sealed class RunSavePond
    {
        public List<RunSaveCoord> cells = new List<RunSaveCoord>();
        public int water;
    }

    [Serializable]
    public sealed class RunSaveObstacle
    {
        public string prefabName = string.Empty;
        public float posX;
        public float posY;
        public float posZ;
        public float rotX;
        public float rotY;
        public float rotZ;
        /// <summary>
        /// Defaults to -1 like the other health fields, marking it as unset.
        /// </summary>
        public float health = -1f;
    }

    [Serializable]
    public sealed class RunSaveCoord
    {
        public int x;
        public int y;
    }

    [Serializable]
    public sealed class RunSavePlantDamageRow
    {
        public string key = string.Empty;
        public string id = string.Empty;
        public string displayName = string.Empty;
        public float damage;
    }

    [Serializable]
    public sealed class RunSaveWildPlant
    {
        public string plantId = string.Empty;
        public float posX;
        public float posZ;
        public int stage;
        public float growth;
        /// <summary>
        /// With this default of 1, the legacy path yields 12 / 1 = 12 hours, matching
        /// growthGameHoursPerPoint's own default.
        /// </summary>
        public int growthPer12Hours = 1;
        public float growthGameHoursPerPoint = 12f;
        /// <summary>
        /// Needed because growthGameHoursPerPoint defaults to 12, so its value alone cannot show
        /// whether it was actually saved.
        /// </summary>
        public bool hasGrowthGameHoursPerPoint;
        public int remainingGathers = -1;

        /// <summary>
        /// Prefers the explicit hours-per-point when flagged, clamped at zero, so a stored -3 gives
        /// 0. Otherwise it converts the per-12-hour rate: growthPer12Hours 3 gives 12 / 3 = 4 hours
        /// per point, and 1 gives 12.
        /// </summary>
        public float ResolveGrowthGameHoursPerPoint()
        {
            if (hasGrowthGameHoursPerPoint)
            {
                return Mathf.Max(0f, growthGameHoursPerPoint);
            }

            // Zero or negative rates return 0 instead of dividing by zero or giving a negative
            // interval.
            if (growthPer12Hours <= 0)
            {
                return 0f;
            }

            return 12f / growthPer12Hours;
        }
    }

    [Serializable]
    public sealed class RunSaveSpawnerState
    {
        public string spawnPointId = string.Empty;
        public float waveElapsedSeconds;
        public int spawnedThisNight;
        /// <summary>
        /// An empty array rather than null, so reading its length on a fresh instance is always
        /// valid.
        /// </summary>
        public int[] groupSpawnedCounts = Array.Empty<int>();
        public bool waveFinished;
        public List<RunSaveEnemy> enemies = new List<RunSaveEnemy>();
    }

    [Serializable]
    public sealed class RunSaveEnemy
    {
        public string enemyId = string.Empty;
        public float posX;
        public float posY;
        public float posZ;
        public float health;
        public float healthMultiplier;
        /// <summary>
        /// Starts at 1, a neutral multiplier, while healthMultiplier keeps the int-like default of
        /// 0.
        /// </summary>
        public float statMultiplier = 1f;
        public bool facingRight = true;
    }

    [Serializable]
    public sealed class RunSavePickup
    {
        public int type;
        public string itemId = string.Empty;
        public int amount = 1;
        public RunSaveHybridGenome genome;
        public float posX;
        public float posY;
        public float posZ;
        public float wateringCanCapacity;
        /// <summary>
        /// -1 by default, separating an unset stored-water value from an empty can.
        /// </summary>
        public float wateringCanStoredWater = -1f;
        public bool autoCollectAllKinds;
        public bool deferCollection;
        public string prefabName = string.Empty;
    }

    [Serializable]
    public sealed class RunSaveMerchant
    {
        public string catalogName = string.Empty;
        public int successfulPurchaseCount;
        public int refreshCount;
        public List<RunSaveMerchantOffer> offers = new List<RunSaveMerchantOffer>();
    }

    [Serializable]
    public sealed class RunSaveMerchantOffer
    {
        public string itemId = string.Empty;
        public int quantity = 1;
        public int buyPrice;
        public int sellPrice;
        public int stock;
        /// <summary>
        /// -1 by default, so an offer with no saved remaining stock can be told apart from one that
        /// is sold out.
        /// </summary>
        public int remainingStock = -1;
        public RunSaveHybridGenome genome;
    }

    [Serializable]
    public sealed class RunSaveQuest
    {
        public string questId = string.Empty;
        public int state;
        public int progress;
        public int acceptedDay;
        public int deadlineDay;
        public bool rewardRolled;
        public int rewardCoins;
        /// <summary>
        /// Non-null even when no reward has been rolled yet, so it can be enumerated straight away.
        /// </summary>
        public List<RunSaveItemStack> rewardItems = new List<RunSaveItemStack>();
    }
}
