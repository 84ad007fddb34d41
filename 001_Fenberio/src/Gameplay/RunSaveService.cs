/*
 * Saves one run's progress to a single JSON file and puts it back into the scene later. Capture
 * walks the live scene and fills a RunSaveData from the time controller, the character's
 * inventory, home storage, economy, plots, ponds, obstacles, chest, home and player health,
 * spawners with their alive enemies, ground pickups, merchants and quests. SaveCheckpoint writes
 * that object to disk, and LoadFromFile reads it back and checks its version. A loaded save is
 * parked with SetPendingRestore and taken exactly once through ConsumePendingRestore, which also
 * sets RestoredThisSession. The data is then pushed back by RestoreWorld and, in a separate call,
 * RestoreEncounter. The two static properties are the only shared state; they are reset when a
 * session starts and by Clear.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Gameplay
{
    /// <summary>
    /// 本局进度存档服务。
    ///
    /// 设计要点：
    /// - 进度只记到天级：保存的时间点一律钉在当天 0 点，读档时回到存档那一天的 0 点。
    /// - 存档文件为单文件 JSON（persistentDataPath 下的 run_save.json）。
    /// </summary>
    public static class RunSaveService
    {
        /// <summary>
        /// Combined with Application.persistentDataPath, this gives every install exactly one save
        /// location. Each new checkpoint replaces the previous file rather than adding a second
        /// one.
        /// </summary>
        private const string FileName = "run_save.json";
        /// <summary>
        /// LoadFromFile accepts a file only when its version equals this value. Raising the number
        /// therefore makes every existing save load as null instead of being read.
        /// </summary>
        private const int CurrentVersion = 1;

        /// <summary>进入新会话（编辑器 Domain Reload / 应用重启）时清空静态状态。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            // Unity does not reset static fields on its own when domain reload is disabled.
            // Clearing them at SubsystemRegistration keeps a pending restore from an earlier play
            // session from being applied to a fresh one.
            PendingRestore = null;
            RestoredThisSession = false;
        }

        /// <summary>待应用的读档数据，消费后清空。</summary>
        public static RunSaveData PendingRestore { get; private set; }

        /// <summary>
        /// True from a SetPendingRestore call with non-null data until the next
        /// ConsumePendingRestore, Clear or session reset.
        /// </summary>
        public static bool HasPendingRestore { get { return PendingRestore != null; } }

        /// <summary>本次会话是否从存档恢复过。</summary>
        public static bool RestoredThisSession { get; internal set; }

        /// <summary>存档文件的完整路径。</summary>
        public static string StoragePath
        {
            // Recomputed on every access. Path.Combine joins the platform's persistent data folder
            // with the fixed file name.
            get { return System.IO.Path.Combine(Application.persistentDataPath, FileName); }
        }

        /// <summary>是否存在可继续的本局存档。</summary>
        public static bool HasSave()
        {
            // Any exception from the file system check is reported as "no save", so menu code can
            // call this without its own guard.
            try
            {
                // Only checks that the file exists. A file with broken JSON or the wrong version
                // still counts here; LoadFromFile is what rejects those.
                return System.IO.File.Exists(StoragePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 抓取当前世界状态并写入存档文件。
        /// </summary>
        public static void SaveCheckpoint()
        {
            // Capture, the write and the summary log all sit inside one try. A failure at any step
            // is logged as a warning and nothing is thrown to the caller.
            try
            {
                // 杂交面板可能把输入框的值留在暂存里，存档前先提交。
                Fenberio.UI.PlantHybridizationPanel.FlushAllPanels();

                // The snapshot is taken from the live scene first and only then serialized. If a
                // step inside Capture throws, no file is written for this call.
                RunSaveData data = Capture();
                WriteFile(data);
                TimeController timeController = TimeController.Instance;
                // Used only for the log line below. Null spawner records are skipped and add
                // nothing.
                int savedEnemyCount = 0;
                for (int spawnerIndex = 0; spawnerIndex < data.spawners.Count; spawnerIndex++)
                {
                    if (data.spawners[spawnerIndex] != null)
                    {
                        savedEnemyCount += data.spawners[spawnerIndex].enemies.Count;
                    }
                }
                // Formats the live clock, not the checkpoint. The code reads timeOfDay as hours
                // with a fractional part: 13.75 floors to 13, and 0.75 × 60 = 45, so it prints
                // 13:45. Without a TimeController the text falls back to a placeholder.
                string clockText = timeController != null
                    ? $"第 {timeController.DayIndex} 天 {Mathf.FloorToInt(timeController.timeOfDay):00}:{Mathf.FloorToInt(timeController.timeOfDay % 1f * 60f):00}"
                    : "未知";
                // The log shows both the moment the save was triggered and the day-start
                // checkpoint actually stored, because the two differ whenever a save happens after
                // midnight of the day.
                Debug.Log($"[RunSaveService] 存档写入完成：触发时游戏时间 {clockText}，"
                    + $"checkpoint 记为第 {data.dayIndex} 天 0 点。"
                    + $"（金币 {data.coins}、田地 {data.plots.Count}、植物 {CountSavedPlants(data)}、"
                    + $"水塘 {data.ponds.Count}、障碍 {data.obstacles.Count}、"
                    + $"存活怪 {savedEnemyCount}、野生植物 {data.wildPlants.Count}、掉落物 {data.pickups.Count}）");
            }
            catch (Exception exception)
            {
                // The exception is swallowed after logging. A caller cannot learn whether the
                // write succeeded except through HasSave or the log.
                Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to write save checkpoint.\n{exception}");
            }
        }

        /// <summary>
        /// Totals the plants across all saved plot records for the summary log; null plot records
        /// contribute zero.
        /// </summary>
        private static int CountSavedPlants(RunSaveData data)
        {
            int count = 0;
            for (int plotIndex = 0; plotIndex < data.plots.Count; plotIndex++)
            {
                if (data.plots[plotIndex] != null)
                {
                    count += data.plots[plotIndex].plants.Count;
                }
            }

            return count;
        }

        /// <summary>从磁盘读取存档，不存在或损坏时返回 null。</summary>
        public static RunSaveData LoadFromFile()
        {
            // Every failure path ends in null: a missing file, a read error, JSON that cannot be
            // parsed, or a mismatched version. Callers therefore need only a null check.
            try
            {
                if (!System.IO.File.Exists(StoragePath))
                {
                    return null;
                }

                string json = System.IO.File.ReadAllText(StoragePath);
                // Text that JsonUtility cannot parse ends up in the catch below and also produces
                // null.
                RunSaveData data = JsonUtility.FromJson<RunSaveData>(json);
                // The version is compared for strict equality, so both older and newer version
                // numbers are rejected.
                if (data == null || data.version != CurrentVersion)
                {
                    Debug.LogWarning($"[{nameof(RunSaveService)}] Save file is missing or has an unsupported version, ignored.");
                    return null;
                }

                return data;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to load save file.\n{exception}");
                return null;
            }
        }

        /// <summary>登记待应用的读档数据。</summary>
        public static void SetPendingRestore(RunSaveData data)
        {
            // Replaces any earlier pending data without applying it, and passing null cancels a
            // pending restore. RestoredThisSession is not touched here; only ConsumePendingRestore
            // sets it.
            PendingRestore = data;
        }

        /// <summary>取走并清空待应用的读档数据。</summary>
        public static RunSaveData ConsumePendingRestore()
        {
            // Take-then-clear, so a save is applied at most once. A second call returns null and
            // leaves RestoredThisSession as it was.
            RunSaveData data = PendingRestore;
            PendingRestore = null;
            if (data != null)
            {
                RestoredThisSession = true;
            }

            return data;
        }

        /// <summary>删除存档文件与待应用数据。</summary>
        public static void Clear()
        {
            // In-memory state is reset before the file is touched, so even when deletion throws,
            // no pending restore or restored flag remains.
            PendingRestore = null;
            RestoredThisSession = false;
            try
            {
                if (System.IO.File.Exists(StoragePath))
                {
                    // If Delete throws, the failure is only logged. The file may still be on disk,
                    // and HasSave will keep returning true.
                    System.IO.File.Delete(StoragePath);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to delete save file.\n{exception}");
            }
        }

        private static void WriteFile(RunSaveData data)
        {
            // The second argument makes the JSON pretty-printed. WriteAllText overwrites the
            // existing file in place, and any IO exception propagates to the catch in
            // SaveCheckpoint.
            string json = JsonUtility.ToJson(data, true);
            System.IO.File.WriteAllText(StoragePath, json);
        }

        // -------------------- 抓取当前世界状态 ------------------------------

        /// <summary>抓取当前会话的全部需存档状态。</summary>
        public static RunSaveData Capture()
        {
            // Starts from a fresh record and fills each section only from scene objects it can
            // find. A section whose object is missing keeps the record's default values. Several
            // numeric fields use -1 to mean "not captured", and RestoreWorld skips those on load.
            RunSaveData data = new RunSaveData();

            // 记为当天起点（0 点）。
            TimeController timeController = TimeController.Instance;
            // Without a TimeController, dayIndex and timeOfDay keep their defaults.
            if (timeController != null)
            {
                data.dayIndex = timeController.DayIndex;
                // The time is pinned to the start of the day whatever the clock shows. A save
                // triggered on day 4 at 18:30 records day 4 at 0, so loading replays that whole
                // day.
                data.timeOfDay = 0f;
            }

            // Null appearance ids are stored as empty strings, so the JSON always carries a string
            // value for these fields.
            data.skinId = Appearance.CharacterAppearanceSelection.SkinId ?? string.Empty;
            data.hatId = Appearance.CharacterAppearanceSelection.HatId ?? string.Empty;
            data.clothingId = Appearance.CharacterAppearanceSelection.ClothingId ?? string.Empty;
            data.playerName = LocalLeaderboardService.GetPlayerName(null);

            // FindObjectOfType returns a single active instance. The hotbar, coins, passive items,
            // tool water and player health below all come from this one object's GameObject.
            Inventory.CharacterInventory inventory = UnityEngine.Object.FindObjectOfType<Inventory.CharacterInventory>();
            if (inventory != null)
            {
                // Coins, the selected slot, the hotbar and passive items are captured only when an
                // inventory exists. Otherwise their fields and lists stay as the record
                // constructed them.
                data.coins = inventory.Coins;
                data.selectedSlot = inventory.SelectedSlot;
                CaptureContainer(inventory.Hotbar, data.hotbar);
                CapturePassiveItems(inventory.PersistentPassiveItems, data.persistentPassiveItems);
            }

            Inventory.HomeStorage homeStorage = UnityEngine.Object.FindObjectOfType<Inventory.HomeStorage>();
            // Storage is captured only when both the HomeStorage and its Seeds container are
            // present.
            if (homeStorage != null && homeStorage.Seeds != null)
            {
                CaptureContainer(homeStorage.Seeds, data.storage);
            }

            Economy.EconomyController economy = Economy.EconomyController.Instance;
            if (economy != null)
            {
                // The economy writes its own fields into the same record; what it stores lives in
                // EconomyController.
                economy.CaptureProgress(data);
            }

            // Plots, ponds and obstacles each append records to their own lists on data.
            CapturePlots(data);
            CapturePonds(data);
            CaptureObstacles(data);

            // 场景自带的宝箱直接记录是否已开启。
            Events.TreasureChest authoredChest = FindSceneAuthoredChest();
            // The live chest state is preferred. If no scene chest with the exact authored name is
            // found, the static flag set elsewhere during this session is used instead.
            data.chestOpened = authoredChest != null
                ? authoredChest.IsOpened
                : Events.TreasureChest.SceneAuthoredChestOpenedThisSession;

            // Recorded as false when no RunDirector instance exists.
            data.isEndless = RunDirector.Instance != null && RunDirector.Instance.IsEndless;

            Combat.CharacterHealth homeHealth = ResolveHomeHealth();
            // -1 marks "no home health found", and RestoreWorld restores home health only when the
            // value is 0 or more.
            data.homeHealth = homeHealth != null ? homeHealth.Health : -1f;
            RunStatistics.Instance?.CaptureProgress(data);
            // The tool equipment is looked up on the inventory's GameObject. Its water is stored
            // as -1 when the component or the inventory is absent, and the -1 makes RestoreWorld
            // skip it.
            Inventory.CharacterToolEquipment toolEquipment = inventory != null
                ? inventory.GetComponent<Inventory.CharacterToolEquipment>()
                : null;
            data.toolWaterAmount = toolEquipment != null ? toolEquipment.CurrentWater : -1f;

            Events.WishingWellOffering wishingWell = UnityEngine.Object.FindObjectOfType<Events.WishingWellOffering>();
            if (wishingWell != null)
            {
                // When no well exists at capture, these fields keep their defaults. RestoreWorld
                // still calls RestoreState on any well present at load, so such a save resets the
                // well to those default values.
                data.wishingWellAccumulatedValue = wishingWell.AccumulatedValue;
                data.wishingWellOfferingCount = wishingWell.OfferingCount;
                data.wishingWellRewardCount = wishingWell.RewardCount;
            }

            var director = UnityEngine.Object.FindObjectOfType<World.ResourcePlacement.WildPlantResourceDirector>();
            // The wild plant director serializes its own section into data.
            director?.CaptureTo(data);

            // Appends one spawner record per active spawner, together with its alive enemies.
            CaptureEncounter(data);

            if (inventory != null)
            {
                Combat.CharacterHealth playerHealth = inventory.GetComponent<Combat.CharacterHealth>();
                // A dead player is saved at MaxHealth, so a load never starts the player at zero;
                // with 0 health and 100 max the save holds 100. The value is -1 when there is no
                // health component, and it keeps its default when there is no inventory.
                data.playerHealth = playerHealth != null
                    ? (playerHealth.IsAlive ? playerHealth.Health : playerHealth.MaxHealth)
                    : -1f;
            }

            // Ground pickups and merchant offers are captured after everything else that touches
            // the same objects.
            CapturePickups(data);
            CaptureMerchants(data);

            // Falls back to a scene search when the singleton Instance is not set. Nothing is
            // captured when neither lookup finds a quest system.
            Events.QuestSystem questSystem = Events.QuestSystem.Instance ?? UnityEngine.Object.FindObjectOfType<Events.QuestSystem>();
            questSystem?.CaptureProgress(data);

            // Wall-clock UTC ticks (100-nanosecond units), not game time. Nothing in this file
            // reads the value back.
            data.savedUtcTicks = DateTime.UtcNow.Ticks;
            return data;
        }

        /// <summary>
        /// Records only ground pickups of the Item and Coins types. The prefab name is taken from
        /// the instance name so that RestorePickups can find a matching template again.
        /// </summary>
        private static void CapturePickups(RunSaveData data)
        {
            World.WorldPickup[] pickups = UnityEngine.Object.FindObjectsOfType<World.WorldPickup>();
            for (int pickupIndex = 0; pickupIndex < pickups.Length; pickupIndex++)
            {
                World.WorldPickup pickup = pickups[pickupIndex];
                if (pickup == null)
                {
                    continue;
                }

                World.WorldPickup.PickupType type = pickup.Type;

                // Any other pickup type is not saved and disappears on reload.
                if (type != World.WorldPickup.PickupType.Item && type != World.WorldPickup.PickupType.Coins)
                {
                    continue;
                }
                Inventory.ItemDefinition pickupItem = pickup.Item;

                // An Item pickup with no item definition cannot be rebuilt, so it is dropped.
                if (type == World.WorldPickup.PickupType.Item && pickupItem == null)
                {
                    continue;
                }

                string sceneName = pickup.gameObject.name;
                // Unity appends "(Clone)" to instantiated objects' names, so "Drop(Clone)" is
                // stored as "Drop". The name is kept whole when the marker is absent (-1) or sits
                // at index 0.
                int cloneMarker = sceneName.IndexOf("(Clone)", StringComparison.Ordinal);
                World.WorldPickupAutoCollect autoCollect = pickup.GetComponent<World.WorldPickupAutoCollect>();
                // The type is stored as its int value. A genome is stored only for hybrid items.
                // The auto-collect flags are false when the pickup has no WorldPickupAutoCollect
                // component.
                RunSavePickup record = new RunSavePickup
                {
                    type = (int)type,
                    itemId = pickupItem != null ? pickupItem.ItemId : string.Empty,
                    genome = pickupItem != null && pickupItem.HybridGenome != null ? CaptureGenome(pickupItem.HybridGenome) : null,
                    amount = pickup.Amount,
                    posX = pickup.transform.position.x,
                    posY = pickup.transform.position.y,
                    posZ = pickup.transform.position.z,
                    prefabName = cloneMarker > 0 ? sceneName.Substring(0, cloneMarker).Trim() : sceneName,
                    autoCollectAllKinds = autoCollect != null && autoCollect.CollectAllItemKinds,
                    deferCollection = autoCollect != null && autoCollect.IsWaitingForDeferredCollectorExit
                };

                // Watering-can water and capacity are stored only for can pickups that have
                // storage; other records keep the defaults of those fields.
                if (pickup.IsWateringCanItem && pickup.WateringCanStorage != null)
                {
                    record.wateringCanStoredWater = pickup.WateringCanStorage.StoredWater;
                    record.wateringCanCapacity = pickup.WateringCanStorage.Capacity;
                }

                data.pickups.Add(record);
            }
        }

        /// <summary>
        /// Shops that are inactive or disabled are skipped, so their offers are not saved. Each
        /// active shop appends its own merchant record to data.
        /// </summary>
        private static void CaptureMerchants(RunSaveData data)
        {
            Economy.MerchantShop[] shops = UnityEngine.Object.FindObjectsOfType<Economy.MerchantShop>();
            for (int shopIndex = 0; shopIndex < shops.Length; shopIndex++)
            {
                Economy.MerchantShop shop = shops[shopIndex];
                if (shop == null || !shop.isActiveAndEnabled)
                {
                    continue;
                }

                shop.CaptureProgress(data);
            }
        }

        private static void CaptureEncounter(RunSaveData data)
        {
            // FindObjectsOfType without the includeInactive argument returns only active spawners.
            // Each spawner becomes one record, keyed by SpawnPointId, which FindSpawner matches on
            // restore.
            Combat.CharacterNightEnemySpawner[] spawners = UnityEngine.Object.FindObjectsOfType<Combat.CharacterNightEnemySpawner>();
            for (int spawnerIndex = 0; spawnerIndex < spawners.Length; spawnerIndex++)
            {
                Combat.CharacterNightEnemySpawner spawner = spawners[spawnerIndex];
                if (spawner == null)
                {
                    continue;
                }

                // waveFinished is just the negation of IsWaveActive. A spawner with no active
                // wave, whether its wave ended or never began, is therefore recorded as finished.
                RunSaveSpawnerState state = new RunSaveSpawnerState
                {
                    spawnPointId = spawner.SpawnPointId,
                    waveFinished = !spawner.IsWaveActive
                };

                // Wave timing and per-group counts are read only while a wave runs. For a finished
                // spawner those fields keep their record defaults.
                if (spawner.IsWaveActive)
                {
                    spawner.CaptureWaveState(out state.waveElapsedSeconds, out state.spawnedThisNight, out int[] waveGroupCounts);
                    state.groupSpawnedCounts = waveGroupCounts;
                }

                // Alive enemies are recorded whether or not the wave is active.
                IReadOnlyList<Combat.CharacterNightEnemyAI> aliveEnemies = spawner.AliveEnemies;
                for (int enemyIndex = 0; enemyIndex < aliveEnemies.Count; enemyIndex++)
                {
                    Combat.CharacterNightEnemyAI enemy = aliveEnemies[enemyIndex];
                    if (enemy == null)
                    {
                        continue;
                    }

                    Combat.EnemyRuntimeIdentity identity = enemy.GetComponent<Combat.EnemyRuntimeIdentity>();
                    Combat.EnemyDefinition definition = identity != null ? identity.Definition : null;
                    Combat.CharacterHealth health = enemy.GetComponent<Combat.CharacterHealth>();
                    Exploration.CharacterFacing2D facing = enemy.GetComponent<Exploration.CharacterFacing2D>();

                    // Each enemy falls back per missing component: an empty enemyId without an
                    // identity, health -1 without a health component, multipliers of 1 without an
                    // identity, and facing right when there is no facing component.
                    state.enemies.Add(new RunSaveEnemy
                    {
                        enemyId = definition != null ? definition.EnemyId : string.Empty,
                        posX = enemy.transform.position.x,
                        posY = enemy.transform.position.y,
                        posZ = enemy.transform.position.z,
                        health = health != null ? health.Health : -1f,
                        statMultiplier = identity != null ? identity.StatMultiplier : 1f,
                        healthMultiplier = identity != null ? identity.HealthMultiplier : 1f,
                        facingRight = facing == null || facing.IsFacingRight
                    });
                }

                data.spawners.Add(state);
            }
        }

        /// <summary>
        /// Writes one record per slot, empty slots included, so a record's list index equals its
        /// slot index. RestoreContainer relies on that positional mapping. A 6-slot hotbar with an
        /// item only in slot 2 yields 6 records, 5 of them with an empty id and amount 0.
        /// </summary>
        private static void CaptureContainer(Inventory.InventoryContainer container, List<RunSaveItemStack> output)
        {
            if (container == null)
            {
                return;
            }

            for (int slotIndex = 0; slotIndex < container.SlotCount; slotIndex++)
            {
                Inventory.ItemStack stack = container.GetSlot(slotIndex);
                Inventory.ItemDefinition item = stack != null ? stack.Item : null;
                int amount = stack != null ? stack.Amount : 0;
                // An empty slot becomes an empty id with amount 0 and no genome. RestoreContainer
                // skips such records because their amount is 0 or less.
                RunSaveItemStack itemSave = new RunSaveItemStack
                {
                    itemId = item != null ? item.ItemId : string.Empty,
                    amount = amount,
                    genome = item != null && item.HybridGenome != null ? CaptureGenome(item.HybridGenome) : null
                };

                output.Add(itemSave);
            }
        }

        /// <summary>
        /// Unlike CaptureContainer, this drops empty and null entries, so only real items are kept,
        /// in collection order. Nothing is written when either argument is null.
        /// </summary>
        private static void CapturePassiveItems(Inventory.PersistentPassiveItemCollection collection, List<RunSaveItemStack> output)
        {
            if (collection == null || output == null)
            {
                return;
            }

            IReadOnlyList<Inventory.ItemStack> entries = collection.Entries;
            for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                Inventory.ItemStack entry = entries[entryIndex];
                if (entry == null || entry.IsEmpty || entry.Item == null)
                {
                    continue;
                }

                output.Add(new RunSaveItemStack
                {
                    itemId = entry.Item.ItemId,
                    amount = entry.Amount,
                    genome = entry.Item.HybridGenome != null ? CaptureGenome(entry.Item.HybridGenome) : null
                });
            }
        }

        /// <summary>
        /// A plot's cell comes from LandGrid.WorldToGrid. Without a grid, world x and z are
        /// rounded, so (3.4, 0, 7.6) becomes cell (3, 8). FindPlotAt uses the same rule on restore,
        /// and the two must stay in step.
        /// </summary>
        private static void CapturePlots(RunSaveData data)
        {
            FarmPlot[] plots = UnityEngine.Object.FindObjectsOfType<FarmPlot>();
            LandGrid landGrid = LandGrid.Instance;

            for (int plotIndex = 0; plotIndex < plots.Length; plotIndex++)
            {
                FarmPlot plot = plots[plotIndex];
                if (plot == null)
                {
                    continue;
                }

                // Stored water is saved with the cell so that RestorePlots can set it before
                // replanting.
                RunSaveFarmPlot plotSave = new RunSaveFarmPlot
                {
                    cellX = landGrid != null ? landGrid.WorldToGrid(plot.transform.position).x : Mathf.RoundToInt(plot.transform.position.x),
                    cellY = landGrid != null ? landGrid.WorldToGrid(plot.transform.position).y : Mathf.RoundToInt(plot.transform.position.z),
                    storedWater = plot.CurrentWater
                };

                IReadOnlyList<PlantInstance> plants = plot.Plants;
                if (plants != null)
                {
                    for (int plantIndex = 0; plantIndex < plants.Count; plantIndex++)
                    {
                        // CapturePlant ignores null entries, so a plot's record can hold fewer
                        // plants than its list.
                        CapturePlant(plants[plantIndex], plotSave.plants);
                    }
                }

                data.plots.Add(plotSave);
            }
        }

        /// <summary>
        /// Saves the plant's definition id and genome, its growth state, and any active grafts. The
        /// genome comes from the definition, not from the instance.
        /// </summary>
        private static void CapturePlant(PlantInstance plant, List<RunSavePlant> output)
        {
            if (plant == null)
            {
                return;
            }

            PlantDefinition definition = plant.Definition;
            // The stage is stored as an int and cast back to PlantStage on restore. Reordering
            // that enum would change the meaning of existing saves.
            RunSavePlant plantSave = new RunSavePlant
            {
                plantId = definition != null ? definition.PlantId : string.Empty,
                genome = definition != null && definition.HybridGenome != null ? CaptureGenome(definition.HybridGenome) : null,
                stage = (int)plant.Stage,
                growth = plant.Growth,
                vitality = plant.VitalityValue,
                matureVisualScale = plant.MatureVisualScaleMultiplier
            };

            // Each graft keeps the donor's id and genome plus the grafted part's id. On restore,
            // ResolvePlantDefinition rebuilds the donor and FindPartById locates the part.
            Farming.Grafting.PlantGraftRuntime graftRuntime = plant.GetComponent<Farming.Grafting.PlantGraftRuntime>();
            if (graftRuntime != null && graftRuntime.Grafts != null)
            {
                IReadOnlyList<Farming.Grafting.ActivePlantPartGraft> activeGrafts = graftRuntime.Grafts;
                for (int graftIndex = 0; graftIndex < activeGrafts.Count; graftIndex++)
                {
                    Farming.Grafting.ActivePlantPartGraft activeGraft = activeGrafts[graftIndex];
                    if (activeGraft == null)
                    {
                        continue;
                    }

                    PlantDefinition donorDefinition = activeGraft.DonorDefinition;
                    // A missing donor or part is stored as empty ids. RestoreGrafts then fails to
                    // resolve it and skips that graft with a warning.
                    RunSaveGraft graftSave = new RunSaveGraft
                    {
                        donorPlantId = donorDefinition != null ? donorDefinition.PlantId : string.Empty,
                        donorGenome = donorDefinition != null && donorDefinition.HybridGenome != null
                            ? CaptureGenome(donorDefinition.HybridGenome)
                            : null,
                        partId = activeGraft.DonorPart != null ? activeGraft.DonorPart.PartId : string.Empty
                    };

                    plantSave.grafts.Add(graftSave);
                }
            }

            output.Add(plantSave);
        }

        /// <summary>
        /// 把杂交基因组转成可存档的记录：来源植物、各部位的部件 PartId 与各部位概率。
        /// </summary>
        public static RunSaveHybridGenome CaptureGenome(Farming.Hybridization.PlantHybridGenome genome)
        {
            // genome is dereferenced without a check; every caller in this file tests it for null
            // first. Null text fields become empty strings.
            RunSaveHybridGenome saved = new RunSaveHybridGenome
            {
                hybridId = genome.HybridId ?? string.Empty,
                appearanceId = Farming.Hybridization.PlantHybridizationService.ResolveAppearanceId(genome),
                displayName = genome.DisplayName ?? string.Empty,
                headSourcePlantId = genome.HeadSource != null ? genome.HeadSource.PlantId : string.Empty,
                bodySourcePlantId = genome.BodySource != null ? genome.BodySource.PlantId : string.Empty,
                rootSourcePlantId = genome.RootSource != null ? genome.RootSource.PlantId : string.Empty
            };

            // Each part list keeps its length and order, with null parts written as empty ids.
            AppendPartIds(genome.HeadParts, saved.headPartIds);
            AppendPartIds(genome.BodyParts, saved.bodyPartIds);
            AppendPartIds(genome.RootParts, saved.rootPartIds);

            // The seven probability values are copied unchanged from genome.Probability.
            saved.leftHeadChance = genome.Probability.LeftHeadChance;
            saved.rightHeadChance = genome.Probability.RightHeadChance;
            saved.leftBodyChance = genome.Probability.LeftBodyChance;
            saved.rightBodyChance = genome.Probability.RightBodyChance;
            saved.leftRootChance = genome.Probability.LeftRootChance;
            saved.rightRootChance = genome.Probability.RightRootChance;
            saved.familyDifference = genome.Probability.FamilyDifference;
            return saved;
        }

        /// <summary>
        /// A null source list writes nothing. A null entry becomes an empty string, so the
        /// positions in output still line up with the source list.
        /// </summary>
        private static void AppendPartIds(IReadOnlyList<Farming.Hybridization.PlantHybridPartAsset> parts, List<string> output)
        {
            if (parts == null)
            {
                return;
            }

            for (int partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                output.Add(parts[partIndex] != null ? parts[partIndex].PartId : string.Empty);
            }
        }

        /// <summary>
        /// Pond cells are computed from the grid's origin, cell size and movement plane. Without a
        /// LandGrid no ponds are saved at all.
        /// </summary>
        private static void CapturePonds(RunSaveData data)
        {
            LandGrid landGrid = LandGrid.Instance;
            if (landGrid == null)
            {
                return;
            }

            IReadOnlyList<World.WaterPond> ponds = World.WaterPond.AllActive;
            if (ponds == null)
            {
                return;
            }

            for (int pondIndex = 0; pondIndex < ponds.Count; pondIndex++)
            {
                World.WaterPond pond = ponds[pondIndex];
                if (pond == null)
                {
                    continue;
                }

                List<Vector2Int> cells = new List<Vector2Int>();
                // Fills cells with every grid coordinate the pond covers. A pond that covers no
                // cells is skipped below.
                pond.GetAllCellCoordinates(landGrid.Origin, landGrid.CellSize, landGrid.MovementPlane, cells);
                if (cells.Count == 0)
                {
                    continue;
                }

                // One record per pond: its current water plus all covered cells, which
                // RestorePonds hands back to CharacterPondDigging.RestorePond.
                RunSavePond pondSave = new RunSavePond { water = pond.CurrentWater };
                for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                {
                    pondSave.cells.Add(new RunSaveCoord { x = cells[cellIndex].x, y = cells[cellIndex].y });
                }

                data.ponds.Add(pondSave);
            }
        }

        /// <summary>
        /// Reads the static AllActive registry and records each obstacle's pose, its health (-1
        /// when there is no health component) and the prefab name that PlaceObstacleForRestore
        /// receives on load.
        /// </summary>
        private static void CaptureObstacles(RunSaveData data)
        {
            IReadOnlyList<Exploration.CharacterObstacle> obstacles = Exploration.CharacterObstacle.AllActive;
            if (obstacles == null)
            {
                return;
            }

            for (int obstacleIndex = 0; obstacleIndex < obstacles.Count; obstacleIndex++)
            {
                Exploration.CharacterObstacle obstacle = obstacles[obstacleIndex];
                if (obstacle == null)
                {
                    continue;
                }

                Transform transform = obstacle.transform;
                // The Euler angles are stored instead of the quaternion. Quaternion.Euler on
                // restore rebuilds the same rotation, even though the three angles can differ from
                // those originally set.
                Vector3 euler = transform.rotation.eulerAngles;
                Combat.CharacterHealth health = obstacle.GetComponent<Combat.CharacterHealth>();

                RunSaveObstacle obstacleSave = new RunSaveObstacle
                {
                    posX = transform.position.x,
                    posY = transform.position.y,
                    posZ = transform.position.z,
                    rotX = euler.x,
                    rotY = euler.y,
                    rotZ = euler.z,
                    health = health != null ? health.Health : -1f,
                    prefabName = ResolveObstacleDisplayName(obstacle)
                };

                data.obstacles.Add(obstacleSave);
            }
        }

        /// <summary>障碍物的预设名：优先取可放置物的显示名，否则去掉名称里「 [」起的后缀。</summary>
        private static string ResolveObstacleDisplayName(Exploration.CharacterObstacle obstacle)
        {
            World.PlaceableWorldObject placeable = obstacle.GetComponent<World.PlaceableWorldObject>();
            if (placeable != null && !string.IsNullOrEmpty(placeable.DisplayName))
            {
                return placeable.DisplayName;
            }

            // LastIndexOf trims only the final " [" suffix, so "Rock [3,4]" becomes "Rock". A name
            // that starts with " [" or lacks it is kept whole.
            string name = obstacle.gameObject.name;
            int markerIndex = name.LastIndexOf(" [", StringComparison.Ordinal);
            return markerIndex > 0 ? name.Substring(0, markerIndex) : name;
        }

        // -------------------- 应用读档数据到世界 ----------------------------

        /// <summary>把存档数据应用到当前世界。</summary>
        public static void RestoreWorld(RunSaveData save)
        {
            // A null save does nothing. The steps below add state onto whatever scene is loaded,
            // and only the inventory containers and passive items are cleared first.
            if (save == null)
            {
                return;
            }

            // 库存先清空再逐格放入。
            Inventory.CharacterInventory inventory = UnityEngine.Object.FindObjectOfType<Inventory.CharacterInventory>();
            // The can's water goes back before the slots, so their change events find the can as
            // saved and pour no water items into it.
            if (save.toolWaterAmount >= 0f && inventory != null)
            {
                Inventory.CharacterToolEquipment chTool = inventory.GetComponent<Inventory.CharacterToolEquipment>();
                chTool?.SetWater(save.toolWaterAmount);
            }

            // Each step here needs the one before it: the hotbar is cleared and refilled by slot,
            // water-kind stacks are merged, passive items are restored, and then the migration
            // runs over both.
            if (inventory != null)
            {
                RestoreContainer(inventory.Hotbar, save.hotbar);
                // Runs only after every saved slot has been placed, so it works on the complete
                // restored hotbar.
                inventory.Hotbar.MergeStacksByKind(Inventory.ItemKind.Water);
                RestorePassiveItems(inventory.PersistentPassiveItems, save.persistentPassiveItems);
                // Runs after both the hotbar and the passive collection hold their saved items.
                inventory.MigrateConfiguredPassiveItemsFromContainers();

                // Coins are applied as a delta through AddCoins. With 40 in the inventory and 100
                // saved it adds 60; with 10 saved it adds -30. Equal amounts skip the call.
                if (save.coins != inventory.Coins)
                {
                    inventory.AddCoins(save.coins - inventory.Coins);
                }

                // The slot is selected last, once the slots hold their saved contents.
                inventory.SelectSlot(save.selectedSlot);
            }

            Inventory.HomeStorage homeStorage = UnityEngine.Object.FindObjectOfType<Inventory.HomeStorage>();
            if (homeStorage != null && homeStorage.Seeds != null)
            {
                // 家园仓库允许按存档的槽位数扩容。
                RestoreContainer(homeStorage.Seeds, save.storage, expandToSavedSlotCount: true);
                // Merging runs after the storage is refilled, matching the hotbar step above.
                homeStorage.Seeds.MergeStacksByKind(Inventory.ItemKind.Water);
            }

            // Nothing is restored for the economy when no EconomyController instance exists.
            Economy.EconomyController.Instance?.RestoreProgress(save);

            // Plots are restored before the other world objects: existing plots at a saved cell
            // are reused, and missing ones are created.
            RestorePlots(save);
            RestorePonds(save);
            RestoreObstacles(save);

            // The chest is only ever set to opened. A save with chestOpened false leaves the scene
            // chest in whatever state it has.
            if (save.chestOpened)
            {
                Events.TreasureChest authoredChest = FindSceneAuthoredChest();
                authoredChest?.RestoreOpened(true);
            }

            // A value of -1 means no home health was captured, so the home keeps its current
            // health.
            if (save.homeHealth >= 0f)
            {
                Combat.CharacterHealth homeHealth = ResolveHomeHealth();
                homeHealth?.Restore(save.homeHealth);
            }

            Events.WishingWellOffering wishingWell = UnityEngine.Object.FindObjectOfType<Events.WishingWellOffering>();
            // Called whenever a well exists, even when the save was made without one; the default
            // values are then applied.
            wishingWell?.RestoreState(
                save.wishingWellAccumulatedValue,
                save.wishingWellOfferingCount,
                save.wishingWellRewardCount);

            RunStatistics.Instance?.RestoreProgress(save);

            var director = UnityEngine.Object.FindObjectOfType<World.ResourcePlacement.WildPlantResourceDirector>();
            director?.RestoreFrom(save);

            // Player health is skipped when it was stored as -1 or when no inventory exists to
            // carry the health component.
            if (save.playerHealth >= 0f && inventory != null)
            {
                Combat.CharacterHealth playerHealth = inventory.GetComponent<Combat.CharacterHealth>();
                playerHealth?.Restore(save.playerHealth);
            }

            // Pickups, merchants and quests are restored after the world objects and inventory
            // above.
            RestorePickups(save);
            RestoreMerchants(save);

            Events.QuestSystem questSystem = Events.QuestSystem.Instance ?? UnityEngine.Object.FindObjectOfType<Events.QuestSystem>();
            questSystem?.RestoreProgress(save);
        }

        /// <summary>Places the pickups that were on the ground at the checkpoint.</summary>
        private static void RestorePickups(RunSaveData save)
        {
            // An empty pickup list does nothing, so no catalog is loaded and no scene search is
            // made.
            if (save.pickups.Count == 0)
            {
                return;
            }

            // The true argument includes inactive spawners, because only their pickup prefab
            // references are needed here, not active spawning.
            Combat.CharacterNightEnemySpawner[] spawners = UnityEngine.Object.FindObjectsOfType<Combat.CharacterNightEnemySpawner>(true);
            // Loaded once and reused for every pickup record in the loop.
            Inventory.ItemCatalog catalog = Inventory.ItemCatalog.LoadDefault();
            Inventory.CharacterInventory characterInventory = UnityEngine.Object.FindObjectOfType<Inventory.CharacterInventory>();
            for (int pickupIndex = 0; pickupIndex < save.pickups.Count; pickupIndex++)
            {
                RunSavePickup saved = save.pickups[pickupIndex];
                // Records with zero or negative amounts are not placed.
                if (saved == null || saved.amount <= 0)
                {
                    continue;
                }

                bool isCoins = saved.type == (int)World.WorldPickup.PickupType.Coins;
                // A template is resolved for each record, so pickups from different sources get
                // their matching prefab back by name.
                World.WorldPickup template = ResolvePickupTemplate(saved.prefabName, isCoins, spawners);
                if (template == null)
                {
                    Debug.LogWarning("[RunSaveService] No pickup prefab template available, dropped pickup restore skipped.");
                    // This return ends the whole loop, so none of the records after this one are
                    // placed either.
                    return;
                }

                Inventory.ItemDefinition item = null;
                if (!isCoins)
                {
                    // Coins keep a null item. Item records go through the same genome, catalog and
                    // legacy order that ResolveItemForStack uses for inventory slots.
                    item = ResolveItemForStack(catalog, saved.itemId, saved.genome);
                    if (item == null)
                    {
                        Debug.LogWarning($"[RunSaveService] Save references unknown pickup item '{saved.itemId}', skipped.");
                        continue;
                    }
                }

                Vector3 position = new Vector3(saved.posX, saved.posY, saved.posZ);
                // The pickup is spawned at the saved position with identity rotation. Its name
                // gains "(Clone)" again, which CapturePickups strips on the next save.
                World.WorldPickup instance = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
                instance.Initialize(isCoins ? World.WorldPickup.PickupType.Coins : World.WorldPickup.PickupType.Item, saved.amount, item);

                // Watering-can contents travel with the pickup save record.
                if (saved.wateringCanStoredWater >= 0f && instance.IsWateringCanItem)
                {
                    // Reapplied only for records with stored water of 0 or more, and only when the
                    // spawned instance is itself a watering can.
                    instance.ConfigureWateringCanStorage(saved.wateringCanStoredWater, saved.wateringCanCapacity);
                }

                World.WorldPickupAutoCollect autoCollect = instance.GetComponent<World.WorldPickupAutoCollect>();
                if (saved.autoCollectAllKinds && autoCollect != null)
                {
                    // Restores the collect-all-kinds mode recorded from CollectAllItemKinds at
                    // capture time.
                    autoCollect.ConfigureForGatheredPickup(null);
                }

                // Re-register the deferred-collection wait.
                if (saved.deferCollection && autoCollect != null && characterInventory != null)
                {
                    // Needs the character inventory as the collector whose exit the pickup waits
                    // for. Without one, the wait is not re-registered.
                    autoCollect.DeferCollectionUntilCollectorExits(characterInventory);
                }
            }
        }

        /// <summary>
        /// The fallback is the coin or item prefab of the first spawner in the array. When a name
        /// is given, candidate prefabs are gathered from gatherables, plant instances, wild plants
        /// and all spawners, and the first exact ordinal name match wins.
        /// </summary>
        private static World.WorldPickup ResolvePickupTemplate(
            string prefabName,
            bool isCoins,
            Combat.CharacterNightEnemySpawner[] spawners)
        {
            // The first spawner depends on FindObjectsOfType's result order. With no spawners the
            // fallback is null, and RestorePickups then stops.
            Combat.CharacterNightEnemySpawner spawner = spawners != null && spawners.Length > 0 ? spawners[0] : null;
            World.WorldPickup fallback = spawner != null
                ? (isCoins ? spawner.CoinPickupPrefab : spawner.ItemPickupPrefab)
                : null;
            // Records without a saved prefab name go straight to the fallback.
            if (string.IsNullOrEmpty(prefabName))
            {
                return fallback;
            }

            // The initial capacity of 32 is only a starting size; the list grows as needed.
            List<World.WorldPickup> candidates = new List<World.WorldPickup>(32);
            World.GatherableObject[] gatherables = UnityEngine.Object.FindObjectsOfType<World.GatherableObject>(true);
            for (int index = 0; index < gatherables.Length; index++)
            {
                if (gatherables[index] != null && gatherables[index].DropPrefab != null)
                {
                    candidates.Add(gatherables[index].DropPrefab);
                }
            }
            Farming.PlantInstance[] mature = UnityEngine.Object.FindObjectsOfType<Farming.PlantInstance>(true);
            for (int index = 0; index < mature.Length; index++)
            {
                if (mature[index] == null)
                {
                    continue;
                }
                if (mature[index].SeedDropPrefab != null)
                {
                    candidates.Add(mature[index].SeedDropPrefab);
                }
                if (mature[index].CoinDropPrefab != null)
                {
                    candidates.Add(mature[index].CoinDropPrefab);
                }
            }
            World.WildPlantGatherable[] wildPlants = UnityEngine.Object.FindObjectsOfType<World.WildPlantGatherable>(true);
            for (int index = 0; index < wildPlants.Length; index++)
            {
                if (wildPlants[index] != null && wildPlants[index].SeedDropPrefab != null)
                {
                    candidates.Add(wildPlants[index].SeedDropPrefab);
                }
            }

            if (spawners != null)
            {
                for (int index = 0; index < spawners.Length; index++)
                {
                    Combat.CharacterNightEnemySpawner current = spawners[index];
                    if (current == null)
                    {
                        continue;
                    }

                    if (current.ItemPickupPrefab != null)
                    {
                        candidates.Add(current.ItemPickupPrefab);
                    }

                    if (current.CoinPickupPrefab != null)
                    {
                        candidates.Add(current.CoinPickupPrefab);
                    }
                }
            }

            // Candidates are checked in the order they were gathered, so when two prefabs share a
            // name, the source added first wins.
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                World.WorldPickup candidate = candidates[candidateIndex];
                if (candidate != null && string.Equals(candidate.name, prefabName, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return fallback;
        }

        /// <summary>Pushes saved merchant state back onto the shop whose catalog name matches.</summary>
        private static void RestoreMerchants(RunSaveData save)
        {
            // Nothing is done when the save holds no merchant records.
            if (save.merchants.Count == 0)
            {
                return;
            }

            // Includes inactive shops, unlike CaptureMerchants, which skips them. A saved record
            // can therefore land on a shop that is inactive at load time.
            Economy.MerchantShop[] shops = UnityEngine.Object.FindObjectsOfType<Economy.MerchantShop>(true);
            for (int savedIndex = 0; savedIndex < save.merchants.Count; savedIndex++)
            {
                RunSaveMerchant saved = save.merchants[savedIndex];
                if (saved == null)
                {
                    continue;
                }

                // The first shop whose catalog asset name equals the saved name, compared
                // ordinally, is used. Two records with the same catalog name both go to that same
                // shop.
                Economy.MerchantShop target = null;
                for (int shopIndex = 0; shopIndex < shops.Length; shopIndex++)
                {
                    Economy.MerchantShop shop = shops[shopIndex];
                    if (shop != null
                        && shop.Catalog != null
                        && string.Equals(shop.Catalog.name, saved.catalogName, StringComparison.Ordinal))
                    {
                        target = shop;
                        break;
                    }
                }

                if (target == null)
                {
                    Debug.LogWarning($"[RunSaveService] No merchant matches '{saved.catalogName}' in the scene, offers restore skipped.");
                    continue;
                }

                target.RestoreProgress(saved);
            }
        }

        /// <summary>
        /// 恢复刷怪流程进度与存活的怪：已完成的刷怪点保持结束状态，
        /// 未完成的刷怪点按需恢复到 checkpoint 时的进度。
        /// </summary>
        public static void RestoreEncounter(RunSaveData save, bool restoreWaveProgress = true)
        {
            // Kept separate from RestoreWorld so the caller decides when spawners are ready.
            // Nothing happens when the save is null or holds no spawner records.
            if (save == null || save.spawners.Count == 0)
            {
                return;
            }

            // Only active spawners are searched, matching CaptureEncounter, which also saw only
            // active ones.
            Combat.CharacterNightEnemySpawner[] spawners = UnityEngine.Object.FindObjectsOfType<Combat.CharacterNightEnemySpawner>();
            // When the enemy catalog fails to load, every saved enemy below is skipped with a
            // warning.
            Combat.EnemyCatalog enemyCatalog = Combat.EnemyCatalog.LoadDefault();

            for (int spawnerIndex = 0; spawnerIndex < save.spawners.Count; spawnerIndex++)
            {
                RunSaveSpawnerState state = save.spawners[spawnerIndex];
                if (state == null)
                {
                    continue;
                }

                Combat.CharacterNightEnemySpawner spawner = FindSpawner(spawners, state.spawnPointId);
                if (spawner == null)
                {
                    Debug.LogWarning($"[RunSaveService] No spawn point matches '{state.spawnPointId}', encounter progress skipped.");
                    continue;
                }

                // A finished spawner gets zero elapsed time and no group counts, so loading never
                // restarts a wave that had ended.
                if (state.waveFinished)
                {
                    // 读档不复活已完成的刷怪流程。
                    spawner.RestoreWaveState(0f, state.spawnedThisNight, null, waveFinished: true);
                }
                else if (restoreWaveProgress && state.groupSpawnedCounts != null && state.groupSpawnedCounts.Length > 0)
                {
                    // Wave progress is reapplied only when the caller allows it and per-group
                    // counts were saved. Otherwise the spawner is left as it is, but its saved
                    // enemies are still recreated below.
                    spawner.RestoreWaveState(state.waveElapsedSeconds, state.spawnedThisNight, state.groupSpawnedCounts, false);
                }

                // Enemies are recreated for every matched spawner, whichever branch ran above and
                // whatever restoreWaveProgress says.
                for (int enemyIndex = 0; enemyIndex < state.enemies.Count; enemyIndex++)
                {
                    RunSaveEnemy saved = state.enemies[enemyIndex];
                    if (saved == null)
                    {
                        continue;
                    }

                    Combat.EnemyDefinition definition = null;
                    // The saved enemyId must resolve in the catalog. Records that do not,
                    // including those saved with an empty id, are skipped with a warning.
                    if (enemyCatalog == null || !enemyCatalog.TryFind(saved.enemyId, out definition))
                    {
                        Debug.LogWarning($"[RunSaveService] Save references unknown enemy '{saved.enemyId}', skipped.");
                        continue;
                    }

                    Vector3 position = new Vector3(saved.posX, saved.posY, saved.posZ);
                    // Saved multipliers, health and facing are passed unchanged; the spawner owns
                    // how the enemy is rebuilt from them.
                    spawner.RestoreEnemy(definition, position, saved.statMultiplier, saved.health, saved.facingRight, saved.healthMultiplier);
                }
            }
        }

        /// <summary>
        /// Returns the first spawner whose SpawnPointId matches ordinally, or null. A null id
        /// matches only a spawner whose own id is null.
        /// </summary>
        private static Combat.CharacterNightEnemySpawner FindSpawner(
            Combat.CharacterNightEnemySpawner[] spawners,
            string spawnPointId)
        {
            for (int index = 0; index < spawners.Length; index++)
            {
                Combat.CharacterNightEnemySpawner spawner = spawners[index];
                if (spawner != null && string.Equals(spawner.SpawnPointId, spawnPointId, StringComparison.Ordinal))
                {
                    return spawner;
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by capture and restore. It prefers the first active objective of kind Home, then
        /// a health component on the HomeStorage GameObject, and returns null when neither exists.
        /// </summary>
        private static Combat.CharacterHealth ResolveHomeHealth()
        {
            for (int index = 0; index < Combat.EnemyObjective.AllActive.Count; index++)
            {
                Combat.EnemyObjective objective = Combat.EnemyObjective.AllActive[index];
                if (objective != null && objective.Kind == Combat.EnemyObjectiveKind.Home)
                {
                    return objective.Health;
                }
            }

            Inventory.HomeStorage homeStorage = UnityEngine.Object.FindObjectOfType<Inventory.HomeStorage>();
            return homeStorage != null ? homeStorage.GetComponent<Combat.CharacterHealth>() : null;
        }

        /// <summary>
        /// Clears the container and refills it by slot index. With expandToSavedSlotCount, the
        /// container first tries to grow to the saved count.
        /// </summary>
        private static void RestoreContainer(
            Inventory.InventoryContainer container,
            List<RunSaveItemStack> savedSlots,
            bool expandToSavedSlotCount = false)
        {
            if (container == null || savedSlots == null)
            {
                return;
            }

            // The result of TrySetSlotCount is not checked. The Mathf.Min below keeps indices
            // valid either way: 8 slots with 10 records restores slots 0–7 when growth fails and
            // all 10 when it succeeds.
            if (expandToSavedSlotCount && savedSlots.Count > container.SlotCount)
            {
                container.TrySetSlotCount(savedSlots.Count);
            }

            container.Clear();
            int count = Mathf.Min(container.SlotCount, savedSlots.Count);
            for (int slotIndex = 0; slotIndex < count; slotIndex++)
            {
                RunSaveItemStack saved = savedSlots[slotIndex];
                // Empty or null records leave the cleared slot empty.
                if (saved == null || saved.amount <= 0)
                {
                    continue;
                }

                Inventory.ItemDefinition item = ResolveItem(saved);

                // Unknown item references are skipped.
                if (item == null)
                {
                    Debug.LogWarning($"[{nameof(RunSaveService)}] Save slot {slotIndex} references unknown item '{saved.itemId}', skipped.");
                    continue;
                }

                // Each record goes back to the same index it was captured from, keeping the
                // positional mapping from CaptureContainer.
                container.SetSlot(slotIndex, item, saved.amount);
            }
        }

        /// <summary>
        /// Clears the collection before the null check on savedEntries, so a null list still leaves
        /// the collection empty. A null collection does nothing.
        /// </summary>
        private static void RestorePassiveItems(
            Inventory.PersistentPassiveItemCollection collection,
            List<RunSaveItemStack> savedEntries)
        {
            if (collection == null)
            {
                return;
            }

            collection.Clear();
            if (savedEntries == null)
            {
                return;
            }

            for (int entryIndex = 0; entryIndex < savedEntries.Count; entryIndex++)
            {
                RunSaveItemStack saved = savedEntries[entryIndex];
                if (saved == null || saved.amount <= 0)
                {
                    continue;
                }

                Inventory.ItemDefinition item = ResolveItem(saved);
                if (item == null)
                {
                    Debug.LogWarning($"[RunSaveService] Passive item save references unknown item '{saved.itemId}', skipped.");
                    continue;
                }

                collection.Add(item, saved.amount);
            }
        }

        /// <summary>
        /// Calls ItemCatalog.LoadDefault for every stack it resolves, then defers to
        /// ResolveItemForStack.
        /// </summary>
        private static Inventory.ItemDefinition ResolveItem(RunSaveItemStack saved)
        {
            Inventory.ItemCatalog fallbackCatalog = Inventory.ItemCatalog.LoadDefault();
            return ResolveItemForStack(fallbackCatalog, saved.itemId, saved.genome);
        }

        /// <summary>
        /// Tries three sources in order. A genome with data is recreated as a runtime seed and
        /// returned directly, even when that returns null, without falling back to the catalog.
        /// Otherwise the catalog is searched by id, and last a legacy runtime seed is rebuilt from
        /// the id.
        /// </summary>
        public static Inventory.ItemDefinition ResolveItemForStack(
            Inventory.ItemCatalog catalog,
            string itemId,
            RunSaveHybridGenome genome)
        {
            if (HasGenomeData(genome))
            {
                return Farming.Hybridization.PlantHybridizationService.TryRecreateRuntimeSeed(genome);
            }

            Inventory.ItemDefinition item;
            if (catalog != null && catalog.TryFind(itemId, out item))
            {
                return item;
            }

            return Farming.Hybridization.PlantHybridizationService.TryRecreateLegacyRuntimeSeed(itemId);
        }

        /// <summary>
        /// True when any of five ids is non-empty. A genome with only a displayName or part lists
        /// counts as empty and takes the catalog path.
        /// </summary>
        public static bool HasGenomeData(RunSaveHybridGenome genome)
        {
            return genome != null
                && (!string.IsNullOrEmpty(genome.appearanceId)
                    || !string.IsNullOrEmpty(genome.headSourcePlantId)
                    || !string.IsNullOrEmpty(genome.bodySourcePlantId)
                    || !string.IsNullOrEmpty(genome.rootSourcePlantId)
                    || !string.IsNullOrEmpty(genome.hybridId));
        }

        /// <summary>
        /// Tilling and planting are looked up once. Each saved plot reuses an existing plot at its
        /// cell or is created by tilling. Without a CharacterPlanting, plots and water are still
        /// restored but no plants.
        /// </summary>
        private static void RestorePlots(RunSaveData save)
        {
            CharacterTilling tilling = UnityEngine.Object.FindObjectOfType<CharacterTilling>();
            CharacterPlanting planting = UnityEngine.Object.FindObjectOfType<CharacterPlanting>();

            for (int plotIndex = 0; plotIndex < save.plots.Count; plotIndex++)
            {
                RunSaveFarmPlot plotSave = save.plots[plotIndex];
                if (plotSave == null)
                {
                    continue;
                }

                Vector2Int coordinate = new Vector2Int(plotSave.cellX, plotSave.cellY);
                FarmPlot plot = FindPlotAt(coordinate);
                if (plot == null)
                {
                    plot = tilling != null ? tilling.CreateFieldForRestore(coordinate) : null;
                    if (plot == null)
                    {
                        Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to restore farm plot at {coordinate}, skipped.");
                        continue;
                    }
                }

                // Water is set before plants are created and works the same on reused and newly
                // created plots.
                plot.SetWater(plotSave.storedWater);
                if (planting == null)
                {
                    continue;
                }

                for (int plantIndex = 0; plantIndex < plotSave.plants.Count; plantIndex++)
                {
                    RunSavePlant plantSave = plotSave.plants[plantIndex];
                    if (plantSave == null)
                    {
                        continue;
                    }

                    PlantInstance plant = CreatePlantForRestore(plantSave, plot, planting);
                    if (plant == null)
                    {
                        continue;
                    }

                    // The stage int is cast back to PlantStage. Growth state is applied after
                    // creation and before grafts.
                    plant.RestoreState((PlantStage)plantSave.stage, plantSave.growth, plantSave.vitality, plantSave.matureVisualScale);
                    // Grafts go on after the plant's state is restored.
                    RestoreGrafts(plant, plantSave.grafts);
                }
            }
        }

        private static PlantInstance CreatePlantForRestore(
            RunSavePlant savedPlant,
            FarmPlot plot,
            CharacterPlanting planting)
        {
            // A definition that cannot be resolved, or a plant the planting component fails to
            // create, gives null with a warning, and the caller skips that plant.
            PlantDefinition definition = ResolvePlantDefinition(savedPlant.plantId, savedPlant.genome);
            if (definition == null)
            {
                Debug.LogWarning($"[{nameof(RunSaveService)}] Save references unknown plant '{savedPlant.plantId}', skipped.");
                return null;
            }

            PlantInstance restoredPlant = planting.CreatePlantForRestore(definition, plot);
            if (restoredPlant == null)
            {
                Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to restore plant '{savedPlant.plantId}' at plot {plot.name}.");
            }

            return restoredPlant;
        }

        /// <summary>
        /// Follows the same order as ResolveItemForStack, but maps the recreated seed item back to
        /// its plant through PlantRegistry.FindBySeed. A genome with data that fails to recreate
        /// gives null without trying the catalog.
        /// </summary>
        private static PlantDefinition ResolvePlantDefinition(string plantId, RunSaveHybridGenome genome)
        {
            if (HasGenomeData(genome))
            {
                Inventory.ItemDefinition recreatedCurrent = Farming.Hybridization.PlantHybridizationService.TryRecreateRuntimeSeed(genome);
                return recreatedCurrent != null ? Farming.PlantRegistry.FindBySeed(recreatedCurrent) : null;
            }

            Farming.PlantCatalog catalog = Farming.PlantCatalog.LoadDefault();
            PlantDefinition basePlant;
            if (catalog != null && catalog.TryFind(plantId, out basePlant))
            {
                return basePlant;
            }

            Inventory.ItemDefinition recreatedLegacy = Farming.Hybridization.PlantHybridizationService.TryRecreateLegacyRuntimeSeed(plantId);
            return recreatedLegacy != null ? Farming.PlantRegistry.FindBySeed(recreatedLegacy) : null;
        }

        private static void RestoreGrafts(PlantInstance plant, List<RunSaveGraft> grafts)
        {
            if (plant == null || grafts == null || grafts.Count == 0)
            {
                return;
            }

            // The graft catalog is loaded once per plant. The 30 is used only when the catalog
            // fails to load.
            Farming.Grafting.PlantGraftCatalog grafting = Farming.Grafting.PlantGraftCatalog.Load();
            float sep = grafting != null ? grafting.PartSeparationAngle : 30f;
            for (int graftIndex = 0; graftIndex < grafts.Count; graftIndex++)
            {
                RunSaveGraft saved = grafts[graftIndex];
                if (saved == null)
                {
                    continue;
                }

                // The donor is resolved with the same genome, catalog and legacy order as the
                // plant itself. A graft whose donor or part cannot be found is skipped.
                PlantDefinition donor = ResolvePlantDefinition(saved.donorPlantId, saved.donorGenome);
                Farming.Hybridization.PlantHybridPartAsset part = donor != null ? FindPartById(donor, saved.partId) : null;
                if (donor == null || part == null)
                {
                    Debug.LogWarning($"[{nameof(RunSaveService)}] Save references unknown graft donor '{saved.donorPlantId}/{saved.partId}', skipped.");
                    continue;
                }

                string feedback;
                // Grafts are applied in saved order, and the feedback text is discarded.
                plant.ApplyPartGraft(donor, part, sep, out feedback);
            }
        }

        /// <summary>嫁接部件在父本的头/身体/根区域内按 PartId 查找。</summary>
        private static Farming.Hybridization.PlantHybridPartAsset FindPartById(
            PlantDefinition donor,
            string partId)
        {
            // Searches head, then body, then root. An id that appears in more than one kind
            // resolves to the first of those.
            Farming.Hybridization.PlantHybridPartAsset part = FindPartById(donor, Farming.Hybridization.PlantHybridPartKind.Head, partId);
            if (part != null)
            {
                return part;
            }

            part = FindPartById(donor, Farming.Hybridization.PlantHybridPartKind.Body, partId);
            if (part != null)
            {
                return part;
            }

            return FindPartById(donor, Farming.Hybridization.PlantHybridPartKind.Root, partId);
        }

        private static Farming.Hybridization.PlantHybridPartAsset FindPartById(
            PlantDefinition donor,
            Farming.Hybridization.PlantHybridPartKind kind,
            string partId)
        {
            // A null part list for this kind gives null, and matching compares PartId ordinally.
            IReadOnlyList<Farming.Hybridization.PlantHybridPartAsset> parts = donor.GetHybridPartAssets(kind);
            if (parts == null)
            {
                return null;
            }

            for (int partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                Farming.Hybridization.PlantHybridPartAsset part = parts[partIndex];
                if (part != null && string.Equals(part.PartId, partId, StringComparison.Ordinal))
                {
                    return part;
                }
            }

            return null;
        }

        private static void RestorePonds(RunSaveData save)
        {
            // Without a CharacterPondDigging in the scene, every saved pond is skipped without a
            // warning.
            CharacterPondDigging pondDigging = UnityEngine.Object.FindObjectOfType<CharacterPondDigging>();
            if (pondDigging == null)
            {
                return;
            }

            for (int pondIndex = 0; pondIndex < save.ponds.Count; pondIndex++)
            {
                RunSavePond pondSave = save.ponds[pondIndex];
                if (pondSave == null || pondSave.cells == null || pondSave.cells.Count == 0)
                {
                    continue;
                }

                List<Vector2Int> coordinates = new List<Vector2Int>(pondSave.cells.Count);
                for (int cellIndex = 0; cellIndex < pondSave.cells.Count; cellIndex++)
                {
                    RunSaveCoord cell = pondSave.cells[cellIndex];
                    coordinates.Add(new Vector2Int(cell.x, cell.y));
                }

                // Each pond's cells are handed over together with its water; a false result is
                // only logged, and the loop moves on.
                if (!pondDigging.RestorePond(coordinates, pondSave.water))
                {
                    Debug.LogWarning($"[{nameof(RunSaveService)}] Failed to restore water pond, skipped.");
                }
            }
        }

        private static void RestoreObstacles(RunSaveData save)
        {
            // Without a CharacterObstaclePlacement, no obstacles are placed.
            Exploration.CharacterObstaclePlacement obstaclePlacement = UnityEngine.Object.FindObjectOfType<Exploration.CharacterObstaclePlacement>();
            if (obstaclePlacement == null)
            {
                return;
            }

            for (int obstacleIndex = 0; obstacleIndex < save.obstacles.Count; obstacleIndex++)
            {
                RunSaveObstacle obstacleSave = save.obstacles[obstacleIndex];
                if (obstacleSave == null)
                {
                    continue;
                }

                Vector3 position = new Vector3(obstacleSave.posX, obstacleSave.posY, obstacleSave.posZ);
                Quaternion rotation = Quaternion.Euler(obstacleSave.rotX, obstacleSave.rotY, obstacleSave.rotZ);
                // Health is passed as saved, including -1 for obstacles that had no health
                // component.
                obstaclePlacement.PlaceObstacleForRestore(obstacleSave.prefabName, position, rotation, obstacleSave.health);
            }
        }

        /// <summary>
        /// Recomputes each plot's cell with the same rule as CapturePlots, so the two must stay in
        /// step. Every call rescans all plots in the scene.
        /// </summary>
        private static FarmPlot FindPlotAt(Vector2Int coordinate)
        {
            LandGrid landGrid = LandGrid.Instance;
            FarmPlot[] plots = UnityEngine.Object.FindObjectsOfType<FarmPlot>();
            for (int plotIndex = 0; plotIndex < plots.Length; plotIndex++)
            {
                FarmPlot plot = plots[plotIndex];
                if (plot == null)
                {
                    continue;
                }

                Vector2Int currentCoordinate = landGrid != null
                    ? landGrid.WorldToGrid(plot.transform.position)
                    : new Vector2Int(Mathf.RoundToInt(plot.transform.position.x), Mathf.RoundToInt(plot.transform.position.z));
                if (currentCoordinate == coordinate)
                {
                    return plot;
                }
            }

            return null;
        }

        private static Events.TreasureChest FindSceneAuthoredChest()
        {
            // The search includes inactive chests. It requires a valid scene and the exact name
            // "TreasureChest", so spawned copies named with "(Clone)" never match; only the one
            // placed in the scene does.
            Events.TreasureChest[] chests = UnityEngine.Object.FindObjectsOfType<Events.TreasureChest>(true);
            for (int chestIndex = 0; chestIndex < chests.Length; chestIndex++)
            {
                Events.TreasureChest chest = chests[chestIndex];
                if (chest != null && chest.gameObject.scene.IsValid() && chest.name == "TreasureChest")
                {
                    return chest;
                }
            }

            return null;
        }
    }
}
