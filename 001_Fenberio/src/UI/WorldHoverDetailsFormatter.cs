/*
 * Builds the title and multi-line detail text for the tooltip shown when hovering over objects in
 * the game world. A caller first passes the hit object to TryResolveRoot, which walks up its
 * hierarchy and picks the GameObject that carries the highest-ranked gameplay component. That root
 * then goes to TryBuild, which checks the root's own components in a fixed order and fills a
 * StringBuilder through one helper for each kind of object. ShouldShowStatus decides on its own
 * whether the optional status paragraph appears, consulting in turn world event text, a
 * WorldHoverDetailsOptions component and a flag on the bound item. Everything is static with no
 * shared state; each call makes its own builder, and small switch helpers turn enum values into
 * display text.
 */
using System;
using System.Text;
using Fenberio.Combat;
using Fenberio.Compendium;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.UI
{
    public static class WorldHoverDetailsFormatter
    {
        /// <summary>
        /// Picks the object that should own the tooltip for a hit. Returns false, with target null
        /// and priority int.MinValue, when source is null, when it sits under any Canvas (so UI
        /// never gets a world tooltip), when it sits under a WaterPond, or when no component in the
        /// chain ranks above int.MinValue.
        /// </summary>
        public static bool TryResolveRoot(GameObject source, out GameObject target, out int priority)
        {
            target = null;
            priority = int.MinValue;
            // includeInactive is true here, so even an inactive Canvas or pond ancestor blocks the
            // hover.
            if (source == null || source.GetComponentInParent<Canvas>(true) != null)
            {
                return false;
            }

            if (source.GetComponentInParent<WaterPond>(true) != null)
            {
                return false;
            }

            // The array covers source and all its ancestors. Each entry is ranked by GetPriority,
            // and the root becomes the GameObject of the best one, so a PlantInstance (400) on a
            // parent beats a FarmPlot (210) on the hit child.
            MonoBehaviour[] components = source.GetComponentsInParent<MonoBehaviour>(true);
            for (int index = 0; index < components.Length; index++)
            {
                int componentPriority = GetPriority(components[index]);
                // The comparison is strict, so on a tie the earlier array entry wins. Components
                // ranked int.MinValue can never be chosen, because priority starts at that value.
                if (componentPriority <= priority)
                {
                    continue;
                }

                priority = componentPriority;
                target = components[index].gameObject;
            }

            return target != null;
        }

        /// <summary>
        /// Turns a resolved root into tooltip text. Only components on target itself are inspected,
        /// in the order below, and the first match wins. This order differs from the GetPriority
        /// order: an object with both a TreasureChest and a GatherableObject that has a configured
        /// reward is described as the gatherable here, even though the chest ranks higher during
        /// resolution. Returns false with empty strings for targets that are null, belong to a pond
        /// or are not recognised.
        /// </summary>
        public static bool TryBuild(GameObject target, out string title, out string details)
        {
            title = string.Empty;
            details = string.Empty;
            if (target == null)
            {
                return false;
            }

            // Repeats the pond check from TryResolveRoot, so a target passed in directly still
            // cannot describe pond pieces.
            if (target.GetComponentInParent<WaterPond>(true) != null)
            {
                return false;
            }

            StringBuilder builder = new StringBuilder(256);
            PlantInstance plant = target.GetComponent<PlantInstance>();
            if (plant != null)
            {
                BuildPlant(plant, builder, out title);
                // TrimEnd strips any trailing whitespace or newline the helper leaves at the end
                // of the builder.
                details = builder.ToString().TrimEnd();
                return true;
            }

            EnemyRuntimeIdentity enemyIdentity = target.GetComponent<EnemyRuntimeIdentity>();
            CharacterNightEnemyAI enemyAi = target.GetComponent<CharacterNightEnemyAI>();
            if (enemyIdentity != null || enemyAi != null)
            {
                BuildEnemy(enemyIdentity, enemyAi, builder, out title);
                details = builder.ToString().TrimEnd();
                return true;
            }

            WorldPickup pickup = target.GetComponent<WorldPickup>();
            if (pickup != null)
            {
                BuildPickup(pickup, builder, out title);
                details = builder.ToString().TrimEnd();
                return true;
            }

            HarvestableResource resource = target.GetComponent<HarvestableResource>();
            if (resource != null)
            {
                BuildResource(resource, builder, out title);
                details = builder.ToString().TrimEnd();
                return true;
            }

            WaterContainer waterContainer = target.GetComponent<WaterContainer>();
            if (waterContainer != null)
            {
                // A water container has no builder content. Its title is a non-blank DisplayName
                // from a sibling PlaceableWorldObject, or the literal fallback otherwise, and its
                // details stay empty.
                PlaceableWorldObject waterObject = target.GetComponent<PlaceableWorldObject>();
                title = waterObject != null && !string.IsNullOrWhiteSpace(waterObject.DisplayName)
                    ? waterObject.DisplayName
                    : "储水容器";
                details = string.Empty;
                return true;
            }

            GatherableObject gatherable = target.GetComponent<GatherableObject>();
            // A GatherableObject without a configured reward falls through, so a later branch such
            // as a world event, chest or interactable can still describe it.
            if (gatherable != null && gatherable.HasConfiguredReward)
            {
                BuildGatherable(gatherable, builder, out title);
                details = builder.ToString().TrimEnd();
                return true;
            }

            // This check runs before the TreasureChest branch, so a chest with an active event
            // shows the event name and trimmed description instead of its open state. A null
            // description becomes an empty string.
            if (TryResolveWorldEvent(target, out WorldEventDefinition worldEvent))
            {
                title = worldEvent.DisplayName;
                details = worldEvent.Description?.Trim() ?? string.Empty;
                return true;
            }

            TreasureChest treasureChest = target.GetComponent<TreasureChest>();
            if (treasureChest != null)
            {
                title = "宝箱";
                details = treasureChest.IsOpened ? "地图物品\n已开启" : "地图物品\n尚未开启";
                return true;
            }

            MerchantShop shop = target.GetComponent<MerchantShop>();
            if (shop != null)
            {
                MerchantCatalog catalog = shop.Catalog;
                // A shop with no catalog gets the fallback title and a product count of 0.
                title = catalog != null ? catalog.MerchantName : "商人";
                int slotCount = catalog != null ? catalog.SlotCount : 0;
                details = $"地图角色\n可交易商品 {slotCount} 种";
                return true;
            }

            HomeStorage storage = target.GetComponent<HomeStorage>();
            if (storage != null)
            {
                title = "家园种子仓库";
                // CountOccupied counts slots that hold a non-empty stack, so the details read
                // occupied/total; for example, 3 filled slots out of 12 gives 3/12.
                int occupied = CountOccupied(storage.Seeds);
                details = $"地图容器\n已用格子 {occupied}/{storage.Seeds.SlotCount}";
                return true;
            }

            FarmPlot farmPlot = target.GetComponent<FarmPlot>();
            if (farmPlot != null)
            {
                title = "田地";
                // Water goes through FormatNumber, so fractional levels print with one decimal,
                // while plant count and capacity print as they are. This branch and the fixed-text
                // branches below return without TrimEnd.
                builder.Append("种植格\n植物 ").Append(farmPlot.PlantCount)
                    .Append('/').Append(farmPlot.Capacity)
                    .Append("\n储水 ").Append(FormatNumber(farmPlot.CurrentWater))
                    .Append('/').Append(farmPlot.MaxStoredWater)
                    .Append("\n植物战斗 ").Append(farmPlot.EnablesPlantCombat ? "启用" : "关闭");
                details = builder.ToString();
                return true;
            }

            PlaceableWorldObject placeable = target.GetComponent<PlaceableWorldObject>();
            // Only decoration placeables take this branch; other kinds fall through to the
            // obstacle and interactable checks.
            if (placeable != null && placeable.Kind == PlaceableWorldObjectKind.Decoration)
            {
                title = placeable.DisplayName;
                builder.Append("地图装饰物\n放置方式 ").Append(placeable.SnapToGrid ? "格子吸附" : "自由摆放")
                    .Append("\n占用格子 ").Append(placeable.OccupiesGridCell ? "是" : "否");
                details = builder.ToString();
                return true;
            }

            CharacterObstacle obstacle = target.GetComponent<CharacterObstacle>();
            if (obstacle != null)
            {
                // Obstacles and generic interactables use the GameObject name as the title, with a
                // literal fallback when the name is blank.
                title = string.IsNullOrWhiteSpace(target.name) ? "障碍物" : target.name;
                builder.Append("地图障碍物\n")
                    .Append("阻挡怪物 ").Append(obstacle.BlocksEnemies ? "是" : "否")
                    .Append("\n寻路轮廓 ").Append(obstacle.UsesProjectedCollider ? "平面投影" : "基础半径");
                details = builder.ToString();
                return true;
            }

            // The last resort is any component on the target itself that implements
            // IWorldInteractable.
            if (HasWorldInteractable(target))
            {
                title = string.IsNullOrWhiteSpace(target.name) ? "地图目标" : target.name;
                details = "地图交互目标";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether the tooltip adds the optional status paragraph. A resolved world event
        /// settles the answer alone: the paragraph is shown only when the event's description is
        /// non-blank, whatever the options or item flags say.
        /// </summary>
        public static bool ShouldShowStatus(GameObject target)
        {
            if (TryResolveWorldEvent(target, out WorldEventDefinition worldEvent))
            {
                return !string.IsNullOrWhiteSpace(worldEvent.Description);
            }

            // A component on the domain source/root must override an opt-in on its parent item asset.
            WorldHoverDetailsOptions options = target != null ? target.GetComponentInParent<WorldHoverDetailsOptions>(true) : null;
            // The options lookup searches the target and its ancestors, inactive ones included, so
            // a component on a parent of the root still applies. When one is found, its ShowStatus
            // is final, even when it is false.
            if (options != null)
            {
                return options.ShowStatus;
            }

            // Without an options component, the bound item asset's ShowWorldHoverStatus flag
            // decides; if no item can be resolved, the answer is false.
            ItemDefinition item = ResolveConfiguredItem(target);
            return item != null && item.ShowWorldHoverStatus;
        }

        /// <summary>
        /// Finds the item asset a hover target is bound to, trying in turn the pickup item, the
        /// resource yield, the gatherable item, the planted seed and the wild plant seed. Each step
        /// returns only when its component and value both exist, except the plant step: it returns
        /// the definition's SeedItem as soon as the definition exists, even if that seed is null,
        /// so a wild plant component on the same object is never consulted.
        /// </summary>
        private static ItemDefinition ResolveConfiguredItem(GameObject target)
        {
            if (target == null)
            {
                return null;
            }

            WorldPickup pickup = target.GetComponent<WorldPickup>();
            if (pickup != null && pickup.Item != null)
            {
                return pickup.Item;
            }

            HarvestableResource resource = target.GetComponent<HarvestableResource>();
            if (resource != null && resource.YieldItem != null)
            {
                return resource.YieldItem;
            }

            GatherableObject gatherable = target.GetComponent<GatherableObject>();
            if (gatherable != null && gatherable.GatherItem != null)
            {
                return gatherable.GatherItem;
            }

            PlantInstance plant = target.GetComponent<PlantInstance>();
            if (plant != null && plant.Definition != null)
            {
                return plant.Definition.SeedItem;
            }

            WildPlantGatherable wildPlant = target.GetComponent<WildPlantGatherable>();
            return wildPlant != null && wildPlant.Definition != null ? wildPlant.Definition.SeedItem : null;
        }

        /// <summary>
        /// Ranks components for TryResolveRoot; a higher value wins. Because the checks use `is`,
        /// subclasses take their base type's rank, and a component matching several checks gets the
        /// first one listed. Unlisted components return int.MinValue and are never chosen.
        /// </summary>
        private static int GetPriority(MonoBehaviour component)
        {
            if (component is PlantInstance)
            {
                return 400;
            }

            if (component is EnemyRuntimeIdentity)
            {
                return 370;
            }

            if (component is CharacterNightEnemyAI)
            {
                return 360;
            }

            if (component is WorldPickup)
            {
                return 330;
            }

            if (component is HarvestableResource)
            {
                return 290;
            }

            // A rank of 279 places water containers between harvestable resources (290) and
            // treasure chests (270).
            if (component is WaterContainer)
            {
                return 279;
            }

            // Gatherables rank 250, below chests (270) and shops (260), even though their check
            // comes earlier in this chain.
            if (component is GatherableObject)
            {
                return 250;
            }

            if (component is TreasureChest)
            {
                return 270;
            }

            if (component is MerchantShop)
            {
                return 260;
            }

            if (component is HomeStorage)
            {
                return 230;
            }

            if (component is FarmPlot)
            {
                return 210;
            }

            if (component is CharacterObstacle)
            {
                return 190;
            }

            if (component is PlaceableWorldObject)
            {
                return 185;
            }

            // The interface check comes last, so each concrete type above keeps its higher rank
            // even if it also implements IWorldInteractable.
            if (component is IWorldInteractable)
            {
                return 100;
            }

            return int.MinValue;
        }

        /// <summary>
        /// Resolves the world event an object represents. A quest board or chest with an active
        /// event wins directly. Otherwise the first component that implements
        /// IWorldEventSceneEntity and has a non-blank id is looked up in the default catalog, and
        /// the method returns the result of that lookup without trying any later entities.
        /// </summary>
        private static bool TryResolveWorldEvent(GameObject target, out WorldEventDefinition definition)
        {
            definition = null;
            if (target == null)
            {
                return false;
            }

            QuestBoard questBoard = target.GetComponent<QuestBoard>();
            if (questBoard != null && questBoard.ActiveEvent != null)
            {
                definition = questBoard.ActiveEvent;
                return true;
            }

            TreasureChest chest = target.GetComponent<TreasureChest>();
            if (chest != null && chest.ActiveEvent != null)
            {
                definition = chest.ActiveEvent;
                return true;
            }

            MonoBehaviour[] components = target.GetComponents<MonoBehaviour>();
            for (int index = 0; index < components.Length; index++)
            {
                if (components[index] is IWorldEventSceneEntity entity && !string.IsNullOrWhiteSpace(entity.WorldEventId))
                {
                    // The catalog is loaded on every such call. A null catalog gives false with
                    // definition still null; an unknown id gives whatever TryFind reports.
                    WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
                    return catalog != null && catalog.TryFind(entity.WorldEventId, out definition);
                }
            }

            return false;
        }

        /// <summary>
        /// Fills in plant details in this order: stage and wild or planted flag, max vitality,
        /// growth progress while the plant is not mature, then either the hybrid ability summary
        /// or, when the definition has no complete ability, the current stage's attack and friendly
        /// effect, and finally any grafts. Without a definition, the title falls back to the object
        /// name, and only the first line, vitality and grafts appear.
        /// </summary>
        private static void BuildPlant(PlantInstance plant, StringBuilder builder, out string title)
        {
            PlantDefinition definition = plant.Definition;
            title = definition != null ? definition.DisplayName : plant.name;
            PlantStageDefinition stage = definition != null ? definition.GetStage(plant.Stage) : null;

            builder.Append("植物 · ").Append(StageLabel(plant.Stage))
                .Append(" · ").Append(plant.IsWild ? "野生" : "种植")
                .Append("\n生命 ").Append(plant.MaxVitality);

            // Growth shows the current value over the requirement for the current stage; for
            // example, Growth 12.5 with a requirement of 20 prints 12.5/20.
            if (!plant.IsMature && definition != null)
            {
                builder.Append("\n成长 ")
                    .Append(FormatNumber(plant.Growth))
                    .Append('/')
                    .Append(definition.GetGrowthRequired(plant.Stage));
            }

            if (definition != null && definition.HasCompleteAbility)
            {
                builder.Append("\n能力 ")
                    .Append(definition.Trigger.BuildSummary())
                    .Append(" → ")
                    .Append(definition.Range.BuildSummary())
                    .Append(" → ")
                    .Append(definition.Effect.BuildSummary())
                    .Append("  对敌 ")
                    .Append(FormatNumber(definition.EnemyAbilityPower))
                    .Append("  对友 ")
                    .Append(FormatNumber(definition.FriendlyAbilityPower));

                // Interval triggers always show their interval. Damage triggers show a cooldown
                // only when it is positive. Other trigger types add nothing extra.
                if (definition.Trigger.Type == Farming.Hybridization.PlantAbilityTriggerType.Interval)
                {
                    builder.Append("  触发间隔 ")
                        .Append(FormatNumber(definition.Trigger.Interval))
                        .Append("秒");
                }
                else if (definition.Trigger.Type == Farming.Hybridization.PlantAbilityTriggerType.Damaged
                    && definition.Trigger.Cooldown > 0f)
                {
                    builder.Append("  触发冷却 ")
                        .Append(FormatNumber(definition.Trigger.Cooldown))
                        .Append("秒");
                }
            }
            else
            {
                // Stage values are used only when the definition has no complete ability. Each
                // part is skipped when the stage is missing or lacks that capability.
                if (stage != null && stage.CanAttack)
                {
                    builder.Append("\n攻击 ").Append(stage.AttackDamage)
                        .Append("  范围 ").Append(FormatNumber(stage.AttackRange))
                        .Append("  间隔 ").Append(FormatNumber(stage.AttackInterval)).Append("秒");
                }

                if (stage != null && stage.CanApplyFriendlyEffect)
                {
                    // Heal shows the heal label; every other friendly effect type shares the
                    // generic label.
                    builder.Append("\n友方效果 ")
                        .Append(stage.FriendlyEffectType == PlantFriendlyEffectType.Heal ? "治疗" : "效果")
                        .Append(' ')
                        .Append(FormatNumber(stage.FriendlyEffectValue));
                }
            }

            AppendPlantGrafts(plant, builder);
        }

        /// <summary>
        /// Appends one graft line that lists the donor name and part label of each non-null graft,
        /// separated by the enumeration comma. A missing or empty graft runtime adds nothing; if
        /// every entry is null, only the line header is written.
        /// </summary>
        private static void AppendPlantGrafts(PlantInstance plant, StringBuilder builder)
        {
            Farming.Grafting.PlantGraftRuntime grafts = plant != null
                ? plant.GetComponent<Farming.Grafting.PlantGraftRuntime>()
                : null;
            if (grafts == null || grafts.Grafts == null || grafts.Grafts.Count == 0)
            {
                return;
            }

            builder.Append("\n嫁接 ");
            bool wroteGraft = false;
            for (int index = 0; index < grafts.Grafts.Count; index++)
            {
                Farming.Grafting.ActivePlantPartGraft graft = grafts.Grafts[index];
                if (graft == null)
                {
                    continue;
                }

                // The flag, not the index, controls the separator, so skipped null entries leave
                // no doubled separators: [A, null, B] gives "A (…)、B (…)".
                if (wroteGraft)
                {
                    builder.Append("、");
                }

                // A donor with no definition or a blank name shows the literal unknown-donor
                // fallback.
                string donorName = graft.DonorDefinition != null && !string.IsNullOrWhiteSpace(graft.DonorDefinition.DisplayName)
                    ? graft.DonorDefinition.DisplayName
                    : "未知供体";
                builder.Append(donorName)
                    .Append(" (")
                    .Append(Farming.Grafting.PlantGraftSession.GetPartLabel(graft.PartKind))
                    .Append(')');
                wroteGraft = true;
            }
        }

        /// <summary>
        /// Builds enemy details from whichever of identity and AI exists. The definition comes only
        /// from identity. So when identity is missing, the title is the AI's object name and the
        /// rank falls to Normal. When identity is present, its own Rank is used, not the
        /// definition's.
        /// </summary>
        private static void BuildEnemy(
            EnemyRuntimeIdentity identity,
            CharacterNightEnemyAI enemy,
            StringBuilder builder,
            out string title)
        {
            EnemyDefinition definition = identity != null ? identity.Definition : null;
            title = definition != null
                ? definition.DisplayName
                : enemy != null ? enemy.name : "怪物";

            EnemyRank rank = identity != null
                ? identity.Rank
                : definition != null ? definition.Rank : EnemyRank.Normal;
            // Health comes from the AI's CharacterHealth reference if there is one, and otherwise
            // from a component on the identity's GameObject. With neither, the health line is
            // skipped.
            CharacterHealth health = enemy != null
                ? enemy.CharacterHealth
                : identity != null ? identity.GetComponent<CharacterHealth>() : null;

            builder.Append(RankLabel(rank)).Append("怪物");
            if (health != null)
            {
                builder.Append("\n生命 ")
                    .Append(FormatNumber(health.Health))
                    .Append('/')
                    .Append(FormatNumber(health.MaxHealth));
            }

            // The attack and behaviour lines need the definition, so an enemy with only an AI
            // shows just its rank and health.
            if (definition != null)
            {
                builder.Append("\n攻击 ")
                    .Append(FormatNumber(definition.AttackDamage))
                    .Append("  范围 ")
                    .Append(FormatNumber(definition.AttackRange))
                    .Append("  间隔 ")
                    .Append(FormatNumber(definition.AttackInterval))
                    .Append("秒")
                    .Append("\n行为 ")
                    .Append(BehaviorLabel(definition.MovementBehavior))
                    .Append("  攻击模式 ")
                    .Append(AttackModeLabel(definition.AttackMode));
            }
        }

        /// <summary>
        /// A pickup backed by an item shows only that item's trimmed description, or nothing if the
        /// description is blank. A pickup without an item shows its type label and amount.
        /// </summary>
        private static void BuildPickup(WorldPickup pickup, StringBuilder builder, out string title)
        {
            ItemDefinition item = pickup.Item;
            title = item != null ? item.DisplayName : PickupLabel(pickup.Type);

            if (item != null)
            {
                if (!string.IsNullOrWhiteSpace(item.Description))
                {
                    builder.Append(item.Description.Trim());
                }
                return;
            }

            builder.Append("地图掉落 · ")
                .Append(PickupLabel(pickup.Type))
                .Append("\n数量 x")
                .Append(pickup.Amount);
        }

        private static void BuildResource(HarvestableResource resource, StringBuilder builder, out string title)
        {
            ItemDefinition yield = resource.YieldItem;
            // With a yield item, the title is the item's name plus a suffix; otherwise it is the
            // object name. The per-harvest count line is fixed text showing 1 and is not read from
            // the resource.
            title = yield != null ? yield.DisplayName + "资源" : resource.name;

            builder.Append("地图采集物")
                .Append("\n剩余采集 ")
                .Append(resource.RemainingHarvests)
                .Append('/')
                .Append(resource.MaximumHarvests)
                .Append("\n每次掉落 1");

            if (yield != null)
            {
                AppendDescription(builder, yield.Description);
            }
        }

        /// <summary>
        /// Uses the same layout as resources, but with the gatherable's own remaining and maximum
        /// counts and its amount per gather. TryBuild calls it only when HasConfiguredReward is
        /// true.
        /// </summary>
        private static void BuildGatherable(GatherableObject gatherable, StringBuilder builder, out string title)
        {
            ItemDefinition item = gatherable.GatherItem;
            title = item != null ? item.DisplayName : gatherable.name;
            builder.Append("地图采集物")
                .Append("\n剩余采集 ").Append(gatherable.RemainingGatherCount)
                .Append('/').Append(gatherable.MaximumGatherCount)
                .Append("\n每次获得 x").Append(gatherable.GatherAmount);
            if (item != null)
            {
                AppendDescription(builder, item.Description);
            }
        }

        /// <summary>
        /// Appends a single-line, length-capped description on a line of its own. Null or blank
        /// text adds nothing, not even the newline.
        /// </summary>
        private static void AppendDescription(StringBuilder builder, string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return;
            }

            // Line breaks become spaces so the excerpt stays on one line; a CRLF pair becomes two
            // spaces.
            string normalized = description.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // The cap is 42 characters: a 50-character description keeps its first 42 and gains an
            // ellipsis, for 43 characters in all, while one of exactly 42 is left whole.
            if (normalized.Length > 42)
            {
                normalized = normalized.Substring(0, 42) + "…";
            }

            builder.Append('\n').Append(normalized);
        }

        /// <summary>
        /// A null container counts as 0, and null or empty stacks are not counted.
        /// </summary>
        private static int CountOccupied(InventoryContainer container)
        {
            if (container == null)
            {
                return 0;
            }

            int occupied = 0;
            for (int slot = 0; slot < container.SlotCount; slot++)
            {
                ItemStack stack = container.GetSlot(slot);
                if (stack != null && !stack.IsEmpty)
                {
                    occupied++;
                }
            }
            return occupied;
        }

        /// <summary>
        /// Only the target's own components are checked, not those of its children or parents.
        /// </summary>
        private static bool HasWorldInteractable(GameObject target)
        {
            MonoBehaviour[] components = target.GetComponents<MonoBehaviour>();
            for (int index = 0; index < components.Length; index++)
            {
                if (components[index] is IWorldInteractable)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any stage other than Seedling and Mature, the seed stage included, gets the seed label.
        /// </summary>
        private static string StageLabel(PlantStage stage)
        {
            switch (stage)
            {
                case PlantStage.Seedling:
                    return "幼苗";
                case PlantStage.Mature:
                    return "成熟";
                default:
                    return "种子";
            }
        }

        /// <summary>
        /// Any rank not listed shares the Normal label.
        /// </summary>
        private static string RankLabel(EnemyRank rank)
        {
            switch (rank)
            {
                case EnemyRank.Elite:
                    return "精英";
                case EnemyRank.Boss:
                    return "首领";
                default:
                    return "普通";
            }
        }

        /// <summary>
        /// The default covers direct chasing and any behaviour not listed.
        /// </summary>
        private static string BehaviorLabel(EnemyMovementBehavior behavior)
        {
            switch (behavior)
            {
                case EnemyMovementBehavior.KeepDistance:
                    return "保持距离";
                case EnemyMovementBehavior.Orbit:
                    return "环绕目标";
                case EnemyMovementBehavior.Charger:
                    return "蓄力冲锋";
                default:
                    return "直接追击";
            }
        }

        /// <summary>
        /// The default covers melee and any attack mode not listed.
        /// </summary>
        private static string AttackModeLabel(EnemyAttackMode mode)
        {
            switch (mode)
            {
                case EnemyAttackMode.HeavyStrike:
                    return "强化打击";
                case EnemyAttackMode.Projectile:
                    return "远程投射物";
                case EnemyAttackMode.AreaPulse:
                    return "范围脉冲";
                case EnemyAttackMode.AoeSlam:
                    return "AOE 蓄力下砸";
                case EnemyAttackMode.ProjectileVolley:
                    return "扇形齐射";
                default:
                    return "近战";
            }
        }

        private static string ItemKindLabel(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Seed:
                    return "种子";
                case ItemKind.Tool:
                    return "工具";
                case ItemKind.Water:
                    return "水";
                case ItemKind.Fertilizer:
                    return "化肥";
                case ItemKind.TillingTool:
                    return "开垦工具";
                case ItemKind.PondTool:
                    return "水塘工具";
                case ItemKind.ObstacleTool:
                    return "障碍工具";
                case ItemKind.WateringCan:
                    return "洒水壶";
                case ItemKind.Weapon:
                    return "武器";
                case ItemKind.AuxiliaryEquipment:
                    return "辅助装备";
                default:
                    return "资源";
            }
        }

        /// <summary>
        /// The default covers generic items and any pickup type not listed.
        /// </summary>
        private static string PickupLabel(WorldPickup.PickupType type)
        {
            switch (type)
            {
                case WorldPickup.PickupType.Water:
                    return "水";
                case WorldPickup.PickupType.Fertilizer:
                    return "化肥";
                case WorldPickup.PickupType.Coins:
                    return "金币";
                default:
                    return "物品";
            }
        }

        private static string RarityLabel(CompendiumRarity rarity)
        {
            switch (rarity)
            {
                case CompendiumRarity.Uncommon:
                    return "少见";
                case CompendiumRarity.Rare:
                    return "稀有";
                case CompendiumRarity.Epic:
                    return "史诗";
                case CompendiumRarity.Legendary:
                    return "传说";
                default:
                    return "普通";
            }
        }

        /// <summary>
        /// Values that look whole print without decimals, and others print with one decimal in the
        /// current culture's format. For example, 3f gives "3", 2.46f gives "2.5", and 2.96f gives
        /// "3.0", because Approximately treats a value as whole only when it is extremely close to
        /// the rounded integer.
        /// </summary>
        private static string FormatNumber(float value)
        {
            return Mathf.Approximately(value, Mathf.Round(value))
                ? Mathf.RoundToInt(value).ToString()
                : value.ToString("0.0");
        }
    }
}
