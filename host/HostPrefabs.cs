using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;
using static Fenberio.Host.HostUi;

namespace Fenberio.Host
{
    /// <summary>
    /// The prefabs the data and the scenes name ("Prefabs/…"): GameObjects outside every scene
    /// (PlayerLoop.MarkAsPrefab), built like a prefab file holds them and cloned by the game's
    /// Instantiate. Components resolve their siblings themselves; only what a prefab file would
    /// wire is set here.
    /// </summary>
    public static class HostPrefabs
    {
        public const string Player = "Prefabs/Player";
        public const string Enemy = "Prefabs/Enemy";
        public const string Plant = "Prefabs/Plant";
        public const string FarmPlot = "Prefabs/FarmPlot";
        public const string WaterPond = "Prefabs/WaterPond";
        public const string ItemPickup = "Prefabs/ItemPickup";
        public const string CoinPickup = "Prefabs/CoinPickup";
        public const string Merchant = "Prefabs/Merchant";
        public const string TreasureChest = "Prefabs/TreasureChest";
        public const string QuestNpc = "Prefabs/QuestNpc";
        public const string RiverGod = "Prefabs/RiverGod";
        public const string WildPlant = "Prefabs/WildPlant";
        public const string Fence = "Prefabs/Fence";
        public const string Decoration = "Prefabs/Decoration";
        public const string WateringCanHeld = "Tools/WateringCanHeld";
        public const string WateringRipple = "Tools/WateringRipple";

        /// <summary>The part rows of the hybridization, compendium and hover details (PlantPartTermView).</summary>
        public static readonly string[] PartTerms = { "UI/PlantPartTerm", "UI/CompendiumPlantPartTerm", "UI/WorldHoverPlantPartTerm" };

        public static void Register()
        {
            // Missing art: one blank sprite where the plant parts name theirs (grafting builds on it),
            // at a pixels per unit that keeps a composed plant (a 1024-pixel canvas) in its 1 m cell.
            var blank = new Texture2D(32, 48);
            Resources.Register("Sprites/PlantPartPlaceholder", Sprite.Create(blank, new Rect(0f, 0f, 32f, 48f), new Vector2(0.5f, 0f), 1024f));
            WorldPickup itemPickup = BuildPickup("ItemPickup", WorldPickup.PickupType.Item);
            WorldPickup coinPickup = BuildPickup("CoinPickup", WorldPickup.PickupType.Coins);
            Finish(ItemPickup, itemPickup.gameObject);
            Finish(CoinPickup, coinPickup.gameObject);

            PlantInstance plant = BuildPlant(itemPickup, coinPickup);
            Finish(Plant, plant.gameObject);
            FarmPlot plot = BuildFarmPlot();
            Finish(FarmPlot, plot.gameObject);
            WaterPond pond = BuildWaterPond(itemPickup);
            Finish(WaterPond, pond.gameObject);
            Finish(Player, BuildPlayer(plot, pond));
            Finish(Enemy, BuildEnemy(itemPickup, coinPickup).gameObject);
            Finish(TreasureChest, BuildTreasureChest("TreasureChest", itemPickup, coinPickup).gameObject);
            Finish(WildPlant, BuildWildPlant(itemPickup));
            Finish(QuestNpc, BuildQuestNpc());
            Finish(RiverGod, BuildRiverGod());
            Finish(Fence, BuildPlaceable("Fence", PlaceableWorldObjectKind.Obstacle));
            Finish(Decoration, BuildPlaceable("Decoration", PlaceableWorldObjectKind.Decoration));
            Finish(WateringCanHeld, BuildWateringCan());
            Finish(WateringRipple, BuildWateringRipple());
            foreach (string path in PartTerms) Finish(path, BuildPartTerm());
            // Last: its catalog is the first data loaded, and the items it names reference the
            // prefabs above, which must be registered by then.
            Finish(Merchant, BuildMerchant());
        }

        /// <summary>The root starts inactive so nothing wakes while it is assembled.</summary>
        private static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>A child "Visual" with a SpriteRenderer, the name the game's components look up.</summary>
        internal static SpriteRenderer Visual(Transform parent)
        {
            var go = new GameObject("Visual");
            go.transform.SetParent(parent, false);
            return go.AddComponent<SpriteRenderer>();
        }

        /// <summary>
        /// A "Visual" with a blank placeholder sprite of width × height metres (a pixel a metre),
        /// standing on its bottom edge, or lying flat on the ground around its centre.
        /// </summary>
        internal static SpriteRenderer Visual(Transform parent, int width, int height, bool flat = false)
        {
            SpriteRenderer visual = Visual(parent);
            visual.sprite = Sprite.Create(new Texture2D(width, height), new Rect(0f, 0f, width, height), new Vector2(0.5f, flat ? 0.5f : 0f), 1f);
            if (flat) visual.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return visual;
        }

        /// <summary>Takes the object out of the scene as a prefab asset, active so its clones are.</summary>
        private static void Finish(string path, GameObject root)
        {
            PlayerLoop.MarkAsPrefab(root);
            root.SetActive(true);
            Resources.Register(path, root);
        }

        private static WorldPickup BuildPickup(string name, WorldPickup.PickupType type)
        {
            GameObject go = Root(name);
            go.AddComponent<SphereCollider>().isTrigger = true;
            var pickup = go.AddComponent<WorldPickup>();
            Set(pickup, "type", type);
            Set(pickup, "visualRenderer", Visual(go.transform));
            return pickup;
        }

        private static PlantInstance BuildPlant(WorldPickup itemPickup, WorldPickup coinPickup)
        {
            GameObject go = Root("Plant");
            // Walked through, as the wild plants the game builds (navigation does not route round plants).
            go.AddComponent<BoxCollider>().isTrigger = true;
            var health = go.AddComponent<CharacterHealth>();
            Set(health, "faction", CombatFaction.Plant);
            go.AddComponent<CharacterStatus>();
            go.AddComponent<CharacterAttack>();
            var plant = go.AddComponent<PlantInstance>();
            Set(plant, "visual", Visual(go.transform));
            Set(plant, "seedDropPrefab", itemPickup);
            Set(plant, "coinDropPrefab", coinPickup);
            Set(plant, "health", health);
            return plant;
        }

        private static FarmPlot BuildFarmPlot()
        {
            GameObject go = Root("FarmPlot");
            var area = go.AddComponent<BoxCollider2D>();
            area.isTrigger = true;
            var plot = go.AddComponent<FarmPlot>();
            var container = new GameObject("Plants");
            container.transform.SetParent(go.transform, false);
            Set(plot, "plantContainer", container.transform);
            Set(plot, "plantingArea", area);
            // Its cell, lying flat as the pond's: a pointer finds the field by it, and a plant dropped on it.
            Set(plot, "plotVisual", Visual(go.transform, 1, 1, true));
            go.AddComponent<LandGridCell>();
            return plot;
        }

        private static WaterPond BuildWaterPond(WorldPickup itemPickup)
        {
            GameObject go = Root("WaterPond");
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            var pond = go.AddComponent<WaterPond>();
            // The water it gives; a dug pond starts empty.
            pond.Configure(World.WaterPond.MaxWaterPerCell, 0, Resources.Load<ItemDefinition>("Items/Water"));
            go.GetComponent<GatherableObject>().ConfigureDropPrefab(itemPickup);
            Visual(go.transform, 1, 1, true);
            return pond;
        }

        private static GameObject BuildPlayer(FarmPlot plotPrefab, WaterPond pondPrefab)
        {
            GameObject go = Root("Player");
            go.tag = "Player";
            // The body and hands the player's components find by name; items are held in the left hand.
            Visual(go.transform).name = "Visual_Body";
            Visual(go.transform).name = "Visual_LeftHand";
            Visual(go.transform).name = "Visual_RightHand";
            // Narrow enough that the fence vault's fixed 0.75 m carries it clear of a fence.
            go.AddComponent<CharacterController>().radius = 0.25f;
            var motor = go.AddComponent<CharacterMotor2D>();
            Set(motor, "movementPlane", ExplorationMovementPlane.WorldXZ);
            go.AddComponent<CharacterFacing2D>();
            go.AddComponent<CharacterMovementInput>();
            go.AddComponent<CharacterInteractionSensor>();
            go.AddComponent<CharacterInteraction>();
            go.AddComponent<CharacterItemPlacement>();
            // The placement previews: a cell for the field and the pond, the plant's sprite, and a
            // copy of the obstacle's prefab.
            var preview = go.AddComponent<CharacterPlacementPreview>();
            Set(preview, "fieldPreview", Preview(go.transform, "FieldPreview", true));
            Set(preview, "plantPreview", Preview(go.transform, "PlantPreview", false));
            Set(preview, "pondPreview", Preview(go.transform, "PondPreview", true));
            SpriteRenderer obstaclePreview = Preview(go.transform, "ObstaclePreview", false);
            Set(preview, "obstaclePreview", obstaclePreview);
            Set(preview, "obstacleVisualPreview", obstaclePreview.gameObject.AddComponent<ObstaclePlacementPreview>());
            // Over the head: the speech bubble and the progress of a hold-F action.
            NpcSpeechBubbleView.Create(go.transform, new Vector3(0f, 1.5f, 0f), null).name = "PlayerSpeechBubble";
            go.AddComponent<PlayerInteractionSpeechBubble>();
            ProgressView(go.transform);
            go.AddComponent<CharacterInventory>();
            go.AddComponent<CharacterInventoryInput>();
            go.AddComponent<CharacterAttack>();
            go.AddComponent<CharacterToolEquipment>();
            var tilling = go.AddComponent<CharacterTilling>();
            Set(tilling, "fieldPrefab", plotPrefab);
            go.AddComponent<CharacterPlanting>();
            var digging = go.AddComponent<CharacterPondDigging>();
            Set(digging, "pondPrefab", pondPrefab);
            go.AddComponent<CharacterObstaclePlacement>();
            var interactionInput = go.AddComponent<CharacterInteractionInput>();
            interactionInput.Configure(go.GetComponent<CharacterInteraction>(), true);
            Set(interactionInput, "enableDoubleClickAutoAction", true);
            go.AddComponent<CharacterAttackInput>();
            go.AddComponent<CharacterAutoAttack>();
            var health = go.AddComponent<CharacterHealth>();
            Set(health, "faction", CombatFaction.Player);
            Set(health, "maxHealth", 20f);
            go.AddComponent<CharacterStatus>();
            go.AddComponent<CharacterEffectPopup>();
            go.AddComponent<CharacterRespawn>();
            go.AddComponent<PlayerAppearance>();
            go.AddComponent<CharacterDirectionalSprite>();
            go.AddComponent<CharacterAutoActionQueue>();
            go.AddComponent<CharacterAutoGatherController>();
            go.AddComponent<CharacterSimplePathfinder>();
            go.AddComponent<CharacterFenceVault>();
            return go;
        }

        /// <summary>A one-cell placement preview, standing or lying flat.</summary>
        private static SpriteRenderer Preview(Transform parent, string name, bool flat)
        {
            SpriteRenderer preview = Visual(parent, 1, 1, flat);
            preview.name = name;
            return preview;
        }

        /// <summary>The world-space bar over the head that hold-F actions fill.</summary>
        private static void ProgressView(Transform parent)
        {
            GameObject go = Object("InteractionProgress", parent, typeof(RectTransform));
            go.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            go.transform.localScale = Vector3.one * 0.006f;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            UnityEngine.UI.Image fill = Image(go.transform, "Fill");
            fill.type = UnityEngine.UI.Image.Type.Filled;
            var view = go.AddComponent<WorldInteractionProgressView>();
            Set(view, "rootCanvas", canvas);
            Set(view, "actionLabel", Text(go.transform, "Action"));
            Set(view, "progressFill", fill);
        }

        private static CharacterNightEnemyAI BuildEnemy(WorldPickup itemPickup, WorldPickup coinPickup)
        {
            GameObject go = Root("Enemy");
            Visual(go.transform);
            // As narrow as the player's, so an enemy stopped against it is still within its 0.55 m reach.
            go.AddComponent<CharacterController>().radius = 0.25f;
            var health = go.AddComponent<CharacterHealth>();
            Set(health, "faction", CombatFaction.Enemy);
            var motor = go.AddComponent<CharacterMotor2D>();
            Set(motor, "movementPlane", ExplorationMovementPlane.WorldXZ);
            go.AddComponent<CharacterStatus>();
            var attack = go.AddComponent<CharacterAttack>();
            Set(attack, "targetFactions", CombatFactionMask.Player | CombatFactionMask.Plant | CombatFactionMask.Home | CombatFactionMask.Barricade);
            go.AddComponent<CharacterStagger>();
            go.AddComponent<CharacterEnemyMovementBehavior>();
            go.AddComponent<CharacterSimplePathfinder>();
            var loot = go.AddComponent<CharacterLootDrop>();
            Set(loot, "itemPickupPrefab", itemPickup);
            Set(loot, "coinPickupPrefab", coinPickup);
            return go.AddComponent<CharacterNightEnemyAI>();
        }

        internal static TreasureChest BuildTreasureChest(string name, WorldPickup itemPickup, WorldPickup coinPickup)
        {
            GameObject go = Root(name);
            go.AddComponent<BoxCollider>();
            Visual(go.transform);
            var chest = go.AddComponent<TreasureChest>();
            Set(chest, "itemPickupPrefab", itemPickup);
            Set(chest, "coinPickupPrefab", coinPickup);
            return chest;
        }

        private static GameObject BuildMerchant()
        {
            GameObject go = Root("Merchant");
            go.AddComponent<BoxCollider>();
            Visual(go.transform);
            var shop = go.AddComponent<MerchantShop>();
            Set(shop, "catalog", Resources.Load<MerchantCatalog>("Merchants/MerchantCatalog"));
            return go;
        }

        /// <summary>A wild plant (PlantDefinition.wildGatherablePrefab): gathered for its seeds, which it drops.</summary>
        private static GameObject BuildWildPlant(WorldPickup itemPickup)
        {
            GameObject go = Root("WildPlant");
            go.AddComponent<LandGridCell>();
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            SpriteRenderer visual = Visual(go.transform);
            visual.gameObject.AddComponent<BillboardSprite>().Configure(BillboardSurfaceMode.Upright, true);
            var gatherable = go.AddComponent<GatherableObject>();
            gatherable.Configure(1f, null);
            gatherable.ConfigureReward(null, 1, 3, 0f, true);
            gatherable.ConfigureDropPrefab(itemPickup);
            var wild = go.AddComponent<WildPlantGatherable>();
            Set(wild, "visual", visual);
            Set(wild, "seedDropPrefab", itemPickup);
            return go;
        }

        /// <summary>One part row: family icon and name, effect texts, stats and inheritance chance.</summary>
        private static GameObject BuildPartTerm()
        {
            GameObject go = Root("PlantPartTerm");
            go.AddComponent<RectTransform>();
            var term = go.AddComponent<PlantPartTermView>();
            Transform t = go.transform;
            term.ConfigureReferences(Image(t, "Icon"), Text(t, "Family"), Text(t, "Description"), Text(t, "Probability"));
            term.ConfigureRelationDescriptionLabels(Text(t, "EnemyDescription"), Text(t, "FriendlyDescription"));
            term.ConfigureStatsLabel(Text(t, "Stats"));
            term.ConfigureAnimationGroup(go.GetComponent<CanvasGroup>());
            return go;
        }

        /// <summary>How a well or the river god throws its reward: the shared item drop.</summary>
        internal static WorldItemRewardDropSettings RewardDrop(WorldPickup itemPickup)
        {
            var drop = new WorldItemRewardDropSettings();
            drop.Configure(itemPickup);
            return drop;
        }

        /// <summary>What an ObstacleTool / DecorationTool item places; an obstacle also blocks paths.</summary>
        private static GameObject BuildPlaceable(string name, PlaceableWorldObjectKind kind)
        {
            GameObject go = Root(name);
            var box = go.AddComponent<BoxCollider>();
            // A fence is a thin run on the layer CharacterFenceVault looks for; a decoration is walked
            // through, its box a trigger (DecorationFlattenSensor).
            if (kind == PlaceableWorldObjectKind.Obstacle)
            {
                go.layer = 11;
                box.size = new Vector3(1f, 1f, 0.2f);
                // A barricade: enemies whose way it blocks break it, and a save keeps its health.
                Set(go.AddComponent<CharacterHealth>(), "faction", CombatFaction.Barricade);
            }
            else box.isTrigger = true;
            Visual(go.transform);
            if (kind == PlaceableWorldObjectKind.Obstacle) go.AddComponent<CharacterObstacle>();
            var placeable = go.AddComponent<PlaceableWorldObject>();
            Set(placeable, "kind", kind);
            // The name a save stores and Continue finds the prefab by.
            Set(placeable, "displayName", name);
            return go;
        }

        /// <summary>The can in the left hand while the watering can is selected: a nozzle and its stream.</summary>
        private static GameObject BuildWateringCan()
        {
            GameObject go = Root("WateringCanHeld");
            Object("Nozzle", go.transform).transform.localPosition = new Vector3(0.3f, 0.1f, 0f);
            Object("Stream", go.transform).AddComponent<LineRenderer>();
            go.AddComponent<WateringCanHeldVisual>();
            return go;
        }

        /// <summary>The rings on the ground where the can pours.</summary>
        private static GameObject BuildWateringRipple()
        {
            GameObject go = Root("WateringRipple");
            Object("RangeRing", go.transform).AddComponent<LineRenderer>();
            Object("PulseRing", go.transform).AddComponent<LineRenderer>();
            go.AddComponent<WateringRippleVisual>();
            return go;
        }

        private static GameObject BuildRiverGod()
        {
            GameObject go = Root("RiverGod");
            go.AddComponent<BoxCollider>();
            Visual(go.transform);
            Set(go.AddComponent<RiverGodExchange>(), "rewardDrop", RewardDrop(Resources.Load<WorldPickup>(ItemPickup)));
            return go;
        }

        private static GameObject BuildQuestNpc()
        {
            GameObject go = Root("QuestNpc");
            go.AddComponent<BoxCollider>();
            Visual(go.transform);
            return go;
        }
    }
}
