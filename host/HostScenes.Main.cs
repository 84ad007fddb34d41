using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Gym;
using Fenberio.Inventory;
using Fenberio.Platform;
using Fenberio.Tutorials;
using Fenberio.UI;
using Fenberio.World;
using Fenberio.World.ResourcePlacement;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Fenberio.Host.HostUi;

namespace Fenberio.Host
{
    /// <summary>
    /// "MainScene" (the farm: run, time, events, quests, the world, the HUD and the panels jobs
    /// open) and "Gym" (the code-built test scene). Each scene root is built inactive and switched
    /// on at the end, so every Awake sees its serialized fields, as after Unity's scene load.
    /// </summary>
    public static partial class HostScenes
    {
        private static void BuildMainScene()
        {
            // Systems: the run and its clocks.
            var systems = new GameObject("Systems");
            systems.SetActive(false);
            systems.AddComponent<PlatformBootstrap>();
            var context = systems.AddComponent<ExplorationWorldContext>();
            context.Configure(ExplorationViewMode.TwoPointFiveD, ExplorationMovementPlane.WorldXZ);
            var grid = systems.AddComponent<LandGrid>();
            grid.Configure(Vector2.zero, 1f, 0f, true, ExplorationMovementPlane.WorldXZ);

            var sun = Object("Daylight", systems.transform);
            sun.AddComponent<Light>();
            sun.AddComponent<TimeController>();

            var campaign = Resources.Load<CampaignDefinition>("Campaigns/Campaign");
            var run = Object("RunDirector", systems.transform);
            var economy = run.AddComponent<EconomyController>();
            economy.Configure(campaign);
            run.AddComponent<RunStatistics>();
            run.AddComponent<RunAchievementService>().Configure(Resources.Load<RunAchievementCatalog>("Catalogs/RunAchievementCatalog"));
            var director = run.AddComponent<RunDirector>();
            director.Configure(campaign);

            // The schedule the scene holds on the system (its serialized fields, as the scene file keeps them).
            var events = Object("WorldEventSystem", systems.transform).AddComponent<WorldEventSystem>();
            JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("Events/WorldEventSchedule").text, events);
            var weather = Object("Weather", systems.transform);
            weather.AddComponent<RainWeatherController>().Configure(EventById("rain"));
            weather.AddComponent<DroughtWeatherController>().Configure(EventById("drought"));
            var quests = Object("QuestSystem", systems.transform).AddComponent<QuestSystem>();
            Sound();

            // The world.
            var world = new GameObject("World");
            world.SetActive(false);
            var itemPickup = Resources.Load<WorldPickup>(HostPrefabs.ItemPickup);
            var coinPickup = Resources.Load<WorldPickup>(HostPrefabs.CoinPickup);

            // The farm's ground: a 64 m terrain whose surface is y = 0, that ponds are dug into
            // and fields painted on.
            var ground = Object("Terrain", world.transform);
            ground.transform.position = new Vector3(-32f, -1f, -32f);
            var groundData = new TerrainData { heightmapResolution = 129, size = new Vector3(64f, 2f, 64f) };
            var heights = new float[129, 129];
            for (int y = 0; y < 129; y++)
                for (int x = 0; x < 129; x++) heights[y, x] = 0.5f;
            groundData.SetHeights(0, 0, heights);
            ground.AddComponent<Terrain>().terrainData = groundData;

            var home = Object("Home", world.transform);
            home.transform.position = Vector3.zero;
            // Attackers reach the home from the edge of its capsule (CharacterAttack).
            home.AddComponent<CapsuleCollider>().radius = 1f;
            HostPrefabs.Visual(home.transform, 2, 2);
            // Its cell is taken: nothing is tilled, dug or placed inside the home.
            home.AddComponent<LandGridCell>();
            home.AddComponent<CharacterHealth>().Configure(CombatFaction.Home, 100f);
            home.AddComponent<EnemyObjective>().Configure(EnemyObjectiveKind.Home);
            Set(home.AddComponent<HomeStorage>(), "enableManualInteraction", true);

            var spawn = Object("PlayerSpawnPoint", world.transform);
            spawn.transform.position = new Vector3(0f, 0f, -2f);
            var spawnPoint = spawn.AddComponent<CharacterSpawnPoint>();
            Set(spawnPoint, "characterPrefab", Resources.Load<GameObject>(HostPrefabs.Player));

            // The night spawners by the ids the waves and the first-night tutorial name.
            EnemySpawner(world.transform, "east", new Vector3(14f, 0f, 0f), itemPickup, coinPickup);
            EnemySpawner(world.transform, "north", new Vector3(0f, 0f, 14f), itemPickup, coinPickup);
            EnemySpawner(world.transform, "south", new Vector3(0f, 0f, -14f), itemPickup, coinPickup);

            // The scene chest the campaign's opening kit goes into, found by its name.
            GameObject chest = HostPrefabs.BuildTreasureChest("TreasureChest", itemPickup, coinPickup).gameObject;
            chest.transform.SetParent(world.transform, false);
            chest.transform.position = new Vector3(-3f, 0f, 0f);
            chest.SetActive(true);

            var pond = Object("WaterPond", world.transform);
            pond.transform.position = new Vector3(4f, 0f, 0f);
            pond.AddComponent<BoxCollider2D>().isTrigger = true;
            HostPrefabs.Visual(pond.transform, 1, 1, true);
            pond.AddComponent<WaterPond>().Configure(6, 6, FindItem(ItemKind.Water));
            pond.GetComponent<GatherableObject>().ConfigureDropPrefab(itemPickup);

            var board = Object("QuestBoard", world.transform);
            board.transform.position = new Vector3(-2f, 0f, 4f);
            board.AddComponent<BoxCollider>();
            HostPrefabs.Visual(board.transform, 1, 1);
            board.AddComponent<QuestBoard>().Configure(quests, FindEvent(WorldEventCategory.Quest), itemPickup, coinPickup);

            var well = Object("WishingWell", world.transform);
            well.transform.position = new Vector3(-5f, 0f, -3f);
            well.AddComponent<BoxCollider>();
            HostPrefabs.Visual(well.transform, 1, 1);
            well.AddComponent<LandGridCell>();
            var offering = well.AddComponent<WishingWellOffering>();
            offering.ConfigureEvent(EventById("wishing_well"));
            Set(offering, "rewardDrop", HostPrefabs.RewardDrop(itemPickup));

            // Wild plants and event chests are placed inside the global area, not in the blank one
            // around the home and the fields beside it.
            PlacementArea(world.transform, "WildArea", ResourcePlacementPolygonType.Global, 10f);
            PlacementArea(world.transform, "HomeArea", ResourcePlacementPolygonType.Blank, 5f);
            // Two trees in the wild area to gather wood from.
            Tree(world.transform, new Vector3(-7f, 0f, 1f), itemPickup);
            Tree(world.transform, new Vector3(-8f, 0f, -2f), itemPickup);
            // A fixed layout, so a run's wild plants stand where they stood the last time.
            Set(Object("WildPlants", world.transform).AddComponent<WildPlantResourceDirector>(), "randomSeed", 1);

            var merchantPoint = Object("MerchantSpawnPoint", world.transform);
            merchantPoint.transform.position = new Vector3(3f, 0f, 4f);
            var questPoint = Object("QuestNpcSpawnPoint", world.transform);
            questPoint.transform.position = new Vector3(-4f, 0f, 4f);
            var content = Object("WorldEventContent", world.transform);
            content.AddComponent<WorldEventContentController>().Configure(EventEntries(merchantPoint.transform, questPoint.transform), content.transform);

            // The camera looks at the farm from behind the spawn point.
            var cameraObject = Object("Main Camera", world.transform);
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 9f, -17f);
            cameraObject.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            var follow = cameraObject.AddComponent<CameraFollow3D>();
            // The follow target a scene can hold; CharacterRespawnCameraFocus hands over the spawned player.
            Set(follow, "target", spawn.transform);
            cameraObject.AddComponent<WorldSpriteDepthSorting>();
            cameraObject.AddComponent<CameraHomeFocusInput>();
            cameraObject.AddComponent<CameraPhotoModeController>();
            cameraObject.AddComponent<CharacterRespawnCameraFocus>().Configure(follow, spawnPoint, 0.35f);

            // The screen: HUD, panels, flows and the tutorial.
            EventSystem();
            Canvas hud = Hud(spawnPoint);
            Canvas panels = Panels();
            Canvas flows = Flows(spawnPoint);
            Canvas overlay = PortraitOverlay();

            systems.SetActive(true);
            world.SetActive(true);
            hud.gameObject.SetActive(true);
            panels.gameObject.SetActive(true);
            flows.gameObject.SetActive(true);
            overlay.gameObject.SetActive(true);
        }

        /// <summary>
        /// A phone browser's ask for landscape and fullscreen, above every other canvas: the rotate
        /// warning with its phone image and the fullscreen prompt, both hidden until the overlay shows them.
        /// </summary>
        private static Canvas PortraitOverlay()
        {
            Canvas canvas = Canvas("MobileWebGLPortraitOverlay", 100);
            canvas.gameObject.SetActive(false);
            var overlay = canvas.gameObject.AddComponent<MobileWebGLPortraitOverlay>();
            RectTransform warning = Panel(canvas.transform, "PortraitWarning", true);
            Placed(Text(warning, "Message", "请将手机横屏"), 0.2f, 0.6f, 0.8f, 0.8f);
            Image phone = Placed(Image(warning, "Phone"), 0.4f, 0.3f, 0.6f, 0.55f);
            RectTransform prompt = Panel(canvas.transform, "FullscreenPrompt", true);
            Placed(Text(prompt, "Message", "进入全屏开始游戏"), 0.2f, 0.6f, 0.8f, 0.8f);
            Button confirm = Placed(Button(prompt, "Confirm", "全屏"), 0.3f, 0.3f, 0.48f, 0.4f);
            Button cancel = Placed(Button(prompt, "Cancel", "取消"), 0.52f, 0.3f, 0.7f, 0.4f);
            Set(overlay, "panelPortraitWarning", warning.gameObject);
            Set(overlay, "panelFullscreenPrompt", prompt.gameObject);
            Set(overlay, "phoneImageRect", phone.rectTransform);
            Set(overlay, "confirmFullscreenButton", confirm);
            Set(overlay, "cancelFullscreenButton", cancel);
            warning.gameObject.SetActive(false);
            prompt.gameObject.SetActive(false);
            return canvas;
        }

        /// <summary>A square resource placement polygon around the origin.</summary>
        private static void PlacementArea(Transform parent, string name, ResourcePlacementPolygonType type, float halfSize)
        {
            var area = Object(name, parent).AddComponent<ResourcePlacementPolygon>();
            area.SetPolygonType(type);
            Set(area, "vertices", new List<Vector2>
            {
                new Vector2(-halfSize, -halfSize), new Vector2(-halfSize, halfSize),
                new Vector2(halfSize, halfSize), new Vector2(halfSize, -halfSize)
            });
        }

        /// <summary>A resource gathered three times for wood, each time a pickup.</summary>
        private static void Tree(Transform parent, Vector3 position, WorldPickup itemPickup)
        {
            var tree = Object("Tree", parent);
            tree.transform.position = position;
            tree.AddComponent<BoxCollider2D>().isTrigger = true;
            HostPrefabs.Visual(tree.transform, 1, 2);
            tree.AddComponent<LandGridCell>();
            tree.AddComponent<GatherableObject>();
            var resource = tree.AddComponent<HarvestableResource>();
            resource.Initialize(WorldPickup.PickupType.Item, 3, Resources.Load<ItemDefinition>("Items/Wood"));
            Set(resource, "dropPrefab", itemPickup);
        }

        private static void EnemySpawner(Transform parent, string id, Vector3 position, WorldPickup itemPickup, WorldPickup coinPickup)
        {
            var point = Object("EnemySpawnPoint_" + id, parent);
            point.transform.position = position;
            var spawner = point.AddComponent<CharacterNightEnemySpawner>();
            Set(spawner, "spawnPointId", id);
            Set(spawner, "enemyPrefab", Resources.Load<CharacterNightEnemyAI>(HostPrefabs.Enemy));
            Set(spawner, "itemPickupPrefab", itemPickup);
            Set(spawner, "coinPickupPrefab", coinPickup);
        }

        private static ItemDefinition FindItem(ItemKind kind)
        {
            ItemCatalog catalog = ItemCatalog.LoadDefault();
            if (catalog == null) return null;
            foreach (ItemDefinition item in catalog.Items)
                if (item != null && item.Kind == kind) return item;
            return null;
        }

        /// <summary>An event by the id the game's own code names it with.</summary>
        private static WorldEventDefinition EventById(string id)
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            return catalog != null && catalog.TryFind(id, out WorldEventDefinition definition) ? definition : null;
        }

        private static WorldEventDefinition FindEvent(WorldEventCategory category)
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null) return null;
            foreach (WorldEventDefinition definition in catalog.Events)
                if (definition != null && definition.Category == category) return definition;
            return null;
        }

        /// <summary>The inspector rows tying the catalog's NPC and chest events to their prefabs.</summary>
        private static List<WorldEventSpawnEntry> EventEntries(Transform merchantPoint, Transform questPoint)
        {
            var entries = new List<WorldEventSpawnEntry>();
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null) return entries;
            foreach (WorldEventDefinition definition in catalog.Events)
            {
                if (definition == null) continue;
                switch (definition.Category)
                {
                    case WorldEventCategory.Merchant:
                        entries.Add(new WorldEventSpawnEntry(definition, Resources.Load<GameObject>(HostPrefabs.Merchant), merchantPoint));
                        break;
                    case WorldEventCategory.Quest:
                        entries.Add(new WorldEventSpawnEntry(definition, Resources.Load<GameObject>(HostPrefabs.QuestNpc), questPoint));
                        break;
                    case WorldEventCategory.Visitor:
                        entries.Add(new WorldEventSpawnEntry(definition, Resources.Load<GameObject>(HostPrefabs.RiverGod)));
                        break;
                    case WorldEventCategory.Treasure:
                        entries.Add(new WorldEventSpawnEntry(definition, Resources.Load<GameObject>(HostPrefabs.TreasureChest)));
                        break;
                }
            }

            return entries;
        }

        private static Canvas Hud(CharacterSpawnPoint spawnPoint)
        {
            Canvas canvas = Canvas("ExplorationHUD");
            canvas.gameObject.SetActive(false);
            Transform root = canvas.transform;

            RectTransform resources = Region(root, "Resources", 0.0f, 0.92f, 0.25f, 1.0f);
            Object("Coins", resources, typeof(RectTransform)).AddComponent<CurrentCoinsView>().Configure(Text(resources, "CoinsLabel"));
            Set(resources.gameObject.AddComponent<DateStatusView>(), "dateLabel", Text(resources, "Date"));

            RectTransform hotbar = Region(root, "Hotbar", 0.25f, 0.0f, 0.75f, 0.1f);
            ToggleGroup group = hotbar.gameObject.AddComponent<ToggleGroup>();
            var slots = new HotbarSlotView[10];
            for (int i = 0; i < slots.Length; i++) slots[i] = HotbarSlot(hotbar, "Slot" + (i + 1), (i + 1) % 10);

            RectTransform health = Region(root, "Health", 0.0f, 0.84f, 0.25f, 0.92f);
            var hudView = canvas.gameObject.AddComponent<ExplorationGameplayHud>();
            Set(hudView, "rootCanvas", canvas);
            Set(hudView, "resourcesPanel", resources);
            Set(hudView, "hotbarPanel", hotbar);
            Set(hudView, "interactionLabel", Placed(Text(root, "Interaction"), 0.35f, 0.12f, 0.65f, 0.16f));
            Set(hudView, "healthPanel", health);
            Set(hudView, "playerHealthSlider", Slider(health, "PlayerHealth"));
            Set(hudView, "playerHealthLabel", Text(health, "PlayerHealthLabel"));
            Set(hudView, "homeHealthSlider", Slider(health, "HomeHealth"));
            Set(hudView, "homeHealthLabel", Text(health, "HomeHealthLabel"));
            Set(hudView, "hotbarSlots", slots);
            Set(hudView, "hotbarToggleGroup", group);
            Set(hudView, "worldItemDropPrefab", Resources.Load<WorldPickup>(HostPrefabs.ItemPickup));

            RectTransform timeline = Region(root, "Timeline", 0.35f, 0.94f, 0.65f, 1.0f);
            var bar = timeline.gameObject.AddComponent<TimeTimelineBar>();
            RectTransform track = Panel(timeline, "Track");
            Set(bar, "handleTrack", track);
            Set(bar, "handle", Panel(track, "Handle"));
            Set(bar, "timeLabel", Text(timeline, "Time"));
            Set(bar, "dateLabel", Text(timeline, "Date"));
            Set(bar, "battleMarker", Panel(track, "BattleMarker"));
            Set(bar, "loanMarker", Panel(track, "LoanMarker"));

            // The calendar: the cycle over the days' column, whose layout the view runs once to find the rows'
            // slots; a day's badges one under another beside its date.
            RectTransform calendar = Region(root, "Calendar", 0.88f, 0.4f, 1.0f, 0.78f);
            TMP_Text cycle = Placed(Text(calendar, "Cycle"), 0f, 0.92f, 1f, 1f);
            RectTransform daysRoot = Region(calendar, "Days", 0f, 0f, 1f, 0.92f);
            daysRoot.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 4f;
            FiveDayCalendarEventBadgeView badge = CalendarBadge();
            var days = new FiveDayCalendarDayView[5];
            for (int i = 0; i < days.Length; i++)
            {
                RectTransform day = Panel(daysRoot, "Day" + (i + 1));
                days[i] = day.gameObject.AddComponent<FiveDayCalendarDayView>();
                TMP_Text date = Placed(Text(day, "Day"), 0f, 0f, 0.35f, 1f);
                Image background = Placed(Image(day, "Background"), 0f, 0f, 1f, 1f);
                RectTransform events = Region(day, "Events", 0.35f, 0f, 1f, 1f);
                var column = events.gameObject.AddComponent<VerticalLayoutGroup>();
                column.childForceExpandHeight = false;
                // Room at the right for a loan's prepay button, which slides out past its badge's right edge.
                column.padding = new RectOffset(0, 60, 0, 0);
                days[i].Configure(date, background, events, badge, null);
            }
            calendar.gameObject.AddComponent<FiveDayCalendarView>().Configure(cycle, days);

            QuestProgress(Region(root, "QuestProgress", 0.0f, 0.6f, 0.2f, 0.8f));

            // The passive items held (lucky coin, …), in the column under the health.
            RectTransform passive = Region(root, "PassiveItems", 0.0f, 0.8f, 0.25f, 0.84f);
            Image passiveIcon = Image(passive, "IconTemplate");
            Text(passiveIcon.transform, "Amount");
            passive.gameObject.AddComponent<PersistentPassiveItemBarView>().Configure(passive, passiveIcon);

            // The wishing well's drop target beside the hotbar.
            RectTransform wellDrop = Region(root, "WishingWellDrop", 0.75f, 0.0f, 0.85f, 0.1f);
            var wellZone = wellDrop.gameObject.AddComponent<WishingWellQuickDropZone>();
            Set(wellZone, "background", wellDrop.gameObject.AddComponent<Image>());
            Set(wellZone, "itemIcon", Image(wellDrop, "Icon"));
            Set(wellZone, "label", Text(wellDrop, "Label"));

            // One speed is always chosen (1x at the start): the toggles share a group that can't be
            // switched off.
            RectTransform speed = Region(root, "Speed", 0.8f, 0.94f, 1.0f, 1.0f);
            var speedView = speed.gameObject.AddComponent<GameplaySpeedControlsView>();
            ToggleGroup speedGroup = speed.gameObject.AddComponent<ToggleGroup>();
            Set(speedView, "pauseToggle", SpeedToggle(speed, "Pause", "暂停", speedGroup));
            Toggle normal = SpeedToggle(speed, "Normal", "1x", speedGroup);
            normal.isOn = true;
            Set(speedView, "normalSpeedToggle", normal);
            Set(speedView, "fastSpeedToggle", SpeedToggle(speed, "Fast", "2x", speedGroup));

            RectTransform frameRate = Region(root, "Frame Rate Display", 0.65f, 0.94f, 0.8f, 1.0f);
            RectTransform frameRateValue = Panel(frameRate, "Value");
            frameRate.gameObject.AddComponent<FrameRateDisplay>().Configure(frameRateValue.gameObject, Text(frameRateValue, "Label"));

            RectTransform debt = Region(root, "Debt", 0.8f, 0.78f, 1.0f, 0.94f);
            var debtView = debt.gameObject.AddComponent<EconomyDebtView>();
            Set(debtView, "nextDueDayLabel", Text(debt, "NextDueDay"));
            Set(debtView, "nextDueAmountLabel", Text(debt, "NextDueAmount"));
            Set(debtView, "totalDebtLabel", Text(debt, "TotalDebt"));
            Set(debtView, "countdownLabel", Text(debt, "Countdown"));
            Button prepay = Button(debt, "Prepay", "提前还款");
            Set(debtView, "prepayButton", prepay);
            Set(debtView, "prepayButtonLabel", prepay.transform.Find("Label").GetComponent<TMP_Text>());

            RectTransform rain = Region(root, "Rain", 0.35f, 0.9f, 0.65f, 0.94f);
            var rainView = rain.gameObject.AddComponent<RainStatusView>();
            RectTransform rainRoot = Panel(rain, "Status");
            Set(rainView, "statusRoot", rainRoot.gameObject);
            Set(rainView, "statusLabel", Text(rainRoot, "Label"));

            RectTransform respawn = Region(root, "Respawn", 0.4f, 0.66f, 0.6f, 0.72f);
            respawn.gameObject.AddComponent<CharacterRespawnCountdownView>().Configure(Text(respawn, "Countdown"), spawnPoint, false);

            // The HUD's toggles and entry buttons (their shortcuts: P compendium, Space hybridization).
            RectTransform toggles = Region(root, "Toggles", 0.0f, 0.3f, 0.08f, 0.5f);
            Button grid = Button(toggles, "WorldGrid", "网格");
            grid.gameObject.AddComponent<WorldGridToggleView>().Configure(grid, grid.GetComponent<Image>(), grid.transform.Find("Label").GetComponent<TMP_Text>());
            Button watering = Button(toggles, "AutomaticWatering", "自动浇水");
            watering.gameObject.AddComponent<AutomaticWateringModeToggleView>().Configure(watering, watering.GetComponent<Image>(), watering.transform.Find("Label").GetComponent<TMP_Text>());
            Button cameraMode = Button(toggles, "CameraFollowMode", "镜头");
            cameraMode.gameObject.AddComponent<CameraFollowModeToggleView>().Configure(cameraMode, cameraMode.GetComponent<Image>(), cameraMode.transform.Find("Label").GetComponent<TMP_Text>());

            RectTransform entries = Region(root, "Entries", 0.92f, 0.2f, 1.0f, 0.4f);
            EntryButton(entries, "CompendiumButton", "图鉴", HudPanelEntryButton.PanelTarget.Compendium);
            EntryButton(entries, "HybridizationButton", "杂交", HudPanelEntryButton.PanelTarget.Hybridization);
            EntryButton(entries, "PauseButton", "菜单", HudPanelEntryButton.PanelTarget.PauseMenu);

            // The on-screen controls of touch platforms, tagged for PlatformBootstrap (shown at the first
            // gameplay-ready on a mobile platform, or by the GM's joystick switch), each a child of the
            // tag's root as photo mode looks them up: the stick bottom left with the camera buttons
            // beside it, the actions bottom right; the photo buttons show in photo mode only.
            RectTransform mobile = Panel(root, "MobileWidget");
            mobile.gameObject.tag = "MobileWidget";
            mobile.gameObject.AddComponent<MobileControlsController>();
            RectTransform stick = Panel(mobile, "Joystick", true);
            var joystick = stick.gameObject.AddComponent<Joystick>();
            Set(joystick, "background", stick);
            Set(joystick, "handle", (RectTransform)Image(stick, "Handle").transform);
            Place(stick, 0f, 0f, 0.13f, 0.3f);
            MobileButton(mobile, "RotateLeft", "左转", MobileButtonInput.ButtonType.RotateLeft, 0.13f, 0.2f);
            MobileButton(mobile, "RotateRight", "右转", MobileButtonInput.ButtonType.RotateRight, 0.19f, 0.2f);
            MobileButtonInput followMode = MobileButton(mobile, "ToggleCameraFollowMode", "镜头", MobileButtonInput.ButtonType.ToggleCameraFollowMode, 0.13f, 0.1f);
            Set(followMode, "lockedModeSprite", Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero, 1f));
            Set(followMode, "freeLookModeSprite", Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero, 1f));
            // The zoom slider above the camera buttons, hidden until its button slides it in.
            Slider zoom = Placed(Slider(mobile, "CameraZoomSlider"), 0.13f, 0.3f, 0.25f, 0.35f);
            zoom.gameObject.AddComponent<CameraZoomSliderBinding>();
            zoom.gameObject.AddComponent<CanvasGroup>();
            zoom.gameObject.SetActive(false);
            Set(MobileButton(mobile, "ToggleCameraZoomSlider", "缩放", MobileButtonInput.ButtonType.ToggleCameraZoomSlider, 0.19f, 0.1f), "cameraZoomSlider", zoom.gameObject);
            MobileButton(mobile, "FocusHome", "回家", MobileButtonInput.ButtonType.FocusHome, 0.13f, 0f);
            MobileButton(mobile, "TogglePhotoMode", "拍照", MobileButtonInput.ButtonType.TogglePhotoMode, 0.19f, 0f);
            MobileButton(mobile, "Interact", "交互", MobileButtonInput.ButtonType.Interact, 0.82f, 0.1f);
            MobileButton(mobile, "Attack", "攻击", MobileButtonInput.ButtonType.Attack, 0.88f, 0.1f);
            MobileButton(mobile, "PhotoScreenshot", "截图", MobileButtonInput.ButtonType.PhotoScreenshot, 0.76f, 0.1f).gameObject.SetActive(false);
            MobileButton(mobile, "PhotoAscend", "上升", MobileButtonInput.ButtonType.PhotoAscend, 0.76f, 0.2f).gameObject.SetActive(false);
            MobileButton(mobile, "PhotoDescend", "下降", MobileButtonInput.ButtonType.PhotoDescend, 0.82f, 0.2f).gameObject.SetActive(false);
            mobile.gameObject.SetActive(false);

            RectTransform feedback = Region(root, "Feedback", 0.3f, 0.74f, 0.7f, 0.8f);
            var toast = feedback.gameObject.AddComponent<HudFeedbackView>();
            GameObject indicator = Object("Indicator", feedback, typeof(RectTransform));
            Set(toast, "feedbackIndicator", indicator);
            Set(toast, "feedbackLabel", Text(indicator.transform, "Message"));
            Set(toast, "canvasGroup", feedback.gameObject.AddComponent<CanvasGroup>());
            // The drought's standing message goes to these toasts.
            feedback.gameObject.AddComponent<DroughtFeedbackSource>();

            RectTransform announcement = Region(root, "Announcement", 0.3f, 0.82f, 0.7f, 0.9f);
            var announce = announcement.gameObject.AddComponent<EventAnnouncementView>();
            RectTransform announceVisual = Panel(announcement, "Visual");
            Set(announce, "visualRoot", announceVisual.gameObject);
            Set(announce, "canvasGroup", announcement.gameObject.AddComponent<CanvasGroup>());
            Set(announce, "messageLabel", Text(announceVisual, "Message"));

            // Lays the HUD's rows and columns out in their regions, away from the screen's middle
            // where the world is clicked.
            foreach (string row in new[] { "Resources", "Hotbar", "Health", "Timeline", "Speed" })
                Spread((RectTransform)root.Find(row), true);
            foreach (string column in new[] { "Debt", "Toggles", "Entries" })
                Spread((RectTransform)root.Find(column), false);
            return canvas;
        }

        /// <summary>A HUD area anchored to a part of the screen (fractions of its width and height).</summary>
        private static RectTransform Region(Transform parent, string name, float xMin, float yMin, float xMax, float yMax)
        {
            RectTransform rect = Panel(parent, name);
            Place(rect, xMin, yMin, xMax, yMax);
            return rect;
        }

        /// <summary>Gives each child of the area an equal slice of it, left to right or top to bottom.</summary>
        private static void Spread(RectTransform area, bool horizontal)
        {
            int count = area.childCount;
            for (int i = 0; i < count; i++)
            {
                var child = (RectTransform)area.GetChild(i);
                float from = (float)i / count, to = (float)(i + 1) / count;
                if (horizontal) Place(child, from, 0f, to, 1f);
                else Place(child, 0f, 1f - to, 1f, 1f - from);
            }
        }

        /// <summary>A touch button in a cell of the screen (0.06 of its width, 0.1 of its height) from x, y.</summary>
        private static MobileButtonInput MobileButton(Transform parent, string name, string label, MobileButtonInput.ButtonType type, float x, float y)
        {
            Button button = Placed(Button(parent, name, label), x, y, x + 0.06f, y + 0.1f);
            return Set(button.gameObject.AddComponent<MobileButtonInput>(), "buttonType", type);
        }

        private static Toggle SpeedToggle(Transform parent, string name, string label, ToggleGroup group)
        {
            Toggle toggle = Toggle(parent, name, label);
            toggle.group = group;
            return toggle;
        }

        /// <summary>A quest's progress: the HUD's live quest, and the quest deadline in a calendar badge.</summary>
        private static QuestProgressHudView QuestProgress(RectTransform root)
        {
            var view = root.gameObject.AddComponent<QuestProgressHudView>();
            // The icon (and the check over it) at the left; the description, reward and progress one under another
            // beside it, the strike through the description.
            GameObject check = Placed(Object("Check", root, typeof(RectTransform)).transform, 0f, 0.4f, 0.2f, 1f).gameObject;
            view.Configure(Panel(root, "Panel"), root.gameObject.AddComponent<CanvasGroup>(), Placed(Image(root, "Icon"), 0f, 0.4f, 0.2f, 1f),
                Placed(Text(root, "Description"), 0.2f, 0.6f, 1f, 1f), Placed(Text(root, "Reward"), 0.2f, 0.3f, 1f, 0.6f),
                Placed(Text(root, "Progress"), 0.2f, 0f, 1f, 0.3f), check, Placed(Image(root, "Strike"), 0.2f, 0.75f, 1f, 0.85f));
            return view;
        }

        /// <summary>
        /// The calendar's badge prefab, cloned into a day for each of its events, its loan (with the
        /// prepay button) and a quest deadline.
        /// </summary>
        private static FiveDayCalendarEventBadgeView CalendarBadge()
        {
            var go = new GameObject("EventPrompt", typeof(RectTransform));
            go.SetActive(false);
            var badge = go.AddComponent<FiveDayCalendarEventBadgeView>();
            // The loan's prepay button, a small tab the view slides out past the badge's right edge.
            Button prepay = Button(go.transform, "Prepay", "提前还款");
            ((RectTransform)prepay.transform).sizeDelta = new Vector2(60f, 24f);
            // The icon (its symbol over it where it has no art) at the badge's left, the amount or a quest's progress
            // beside it.
            badge.Configure(Placed(Image(go.transform, "Icon"), 0f, 0f, 0.25f, 1f), Placed(Text(go.transform, "Symbol"), 0f, 0f, 0.25f, 1f),
                Placed(Text(go.transform, "Amount"), 0.25f, 0f, 1f, 1f),
                go.AddComponent<LayoutElement>(), prepay, prepay.transform.Find("Label").GetComponent<TMP_Text>());
            badge.ConfigureQuestProgress(QuestProgress(Region(go.transform, "QuestProgress", 0.25f, 0f, 1f, 1f)));
            PlayerLoop.MarkAsPrefab(go);
            go.SetActive(true);
            return badge;
        }

        private static void EntryButton(Transform parent, string name, string label, HudPanelEntryButton.PanelTarget target)
        {
            Button(parent, name, label).gameObject.AddComponent<HudPanelEntryButton>().Configure(target, true);
        }

        private static HotbarSlotView HotbarSlot(Transform parent, string name, int key)
        {
            Toggle toggle = Toggle(parent, name, string.Empty);
            var slot = toggle.gameObject.AddComponent<HotbarSlotView>();
            Set(slot, "toggle", toggle);
            // Inside the slot: the icon and highlight over it, the key hint top left, the amount over the name at
            // the bottom.
            Set(slot, "icon", Placed(Image(toggle.transform, "Icon"), 0f, 0f, 1f, 1f));
            Set(slot, "itemNameLabel", Placed(Text(toggle.transform, "Name"), 0f, 0f, 1f, 0.3f));
            Set(slot, "amountLabel", Placed(Text(toggle.transform, "Amount"), 0.55f, 0.3f, 1f, 0.55f));
            Set(slot, "keyHintLabel", Placed(Text(toggle.transform, "Key", key.ToString()), 0f, 0.7f, 0.3f, 1f));
            Set(slot, "selectedHighlight", Placed(Image(toggle.transform, "Selected"), 0f, 0f, 1f, 1f));
            return slot;
        }

        private static Canvas Panels()
        {
            Canvas canvas = Canvas("PanelsCanvas", 10);
            canvas.gameObject.SetActive(false);
            Transform root = canvas.transform;
            var settings = Resources.Load<PlantHybridizationSettings>("Plants/PlantHybridizationSettings");

            // Home: storage and hybridization.
            RectTransform homeRoot = Panel(root, "HomeManagement");
            var home = homeRoot.gameObject.AddComponent<HomeManagementPanel>();
            // The home panel right of the shared storage, clear of the HUD's columns, hotbar and debt: the
            // parents' columns at its sides, the result over the slot machine between them, the close button
            // top right.
            RectTransform homePanel = Region(homeRoot, "Panel", 0.34f, 0.12f, 0.87f, 0.78f);
            RectTransform storageRoot = Panel(homePanel, "Storage");
            var storage = storageRoot.gameObject.AddComponent<HomeStoragePanel>();
            HotbarSlotView storageTemplate = HotbarSlot(storageRoot, "SlotTemplate", 0);
            storageTemplate.gameObject.SetActive(false);
            storage.ConfigureReferences(Panel(storageRoot, "Slots"), storageTemplate, Text(storageRoot, "Status"));
            // The settings pick the layout: the slot machine (the default) or the classic panel.
            PlantHybridizationPanel hybridization = Hybridization(homePanel, "ClassicHybridization", settings);
            PlantHybridizationPanel slotMachine = Hybridization(homePanel, "Hybridization", settings);
            slotMachine.ConfigureSlotMachineView(SlotMachine(slotMachine.transform));
            home.ConfigureReferences(homePanel.gameObject, Placed(Button(homePanel, "Close", "关闭"), 0.88f, 0.92f, 1f, 1f), storage, hybridization);
            home.ConfigureHybridizationModes(settings, hybridization, slotMachine);
            homePanel.gameObject.SetActive(false);

            // Grafting.
            RectTransform graftRoot = Panel(root, "Grafting");
            var graft = graftRoot.gameObject.AddComponent<PlantGraftingPanel>();
            // The grafting box: the names over the subject (its workspace on it), the donor part (the cutter
            // on it) and the donors' list; the status and confirm above the part buttons the panel puts along
            // its bottom.
            RectTransform graftPanel = Region(graftRoot, "Panel", 0.15f, 0.12f, 0.85f, 0.78f);
            RectTransform workspace = Region(graftPanel, "Workspace", 0.02f, 0.2f, 0.45f, 0.9f);
            Image fragment = Image(workspace, "Fragment");
            var manipulator = fragment.gameObject.AddComponent<PlantGraftFragmentManipulator>();
            manipulator.ConfigureReferences((RectTransform)fragment.transform, workspace);
            Button donorButton = Button(graftPanel, "DonorTemplate", string.Empty);
            var donorTemplate = donorButton.gameObject.AddComponent<PlantGraftDonorOptionView>();
            donorTemplate.ConfigureReferences(donorButton, donorButton.GetComponent<Image>(), Image(donorButton.transform, "Icon"),
                donorButton.transform.Find("Label").GetComponent<TMP_Text>());
            donorButton.gameObject.SetActive(false);
            Image cutImage = Placed(Image(graftPanel, "Cutter"), 0.5f, 0.2f, 0.75f, 0.9f);
            var cutter = cutImage.gameObject.AddComponent<PlantGraftCutCanvas>();
            var line = Object("Line", cutImage.transform, typeof(RectTransform)).AddComponent<PlantGraftPolylineGraphic>();
            cutter.ConfigureReferences(cutImage, line);
            RectTransform probabilityTemplateRoot = Panel(graftPanel, "ProbabilityTemplate");
            var probabilityTemplate = probabilityTemplateRoot.gameObject.AddComponent<PlantGraftProbabilityRowView>();
            probabilityTemplate.ConfigureReferences(Image(probabilityTemplateRoot, "Marker"), Text(probabilityTemplateRoot, "Name"),
                Text(probabilityTemplateRoot, "Probability"), Text(probabilityTemplateRoot, "Effect"));
            probabilityTemplateRoot.gameObject.SetActive(false);
            RectTransform donors = Region(graftPanel, "Donors", 0.77f, 0.2f, 0.98f, 0.9f);
            donors.gameObject.AddComponent<GridLayoutGroup>().cellSize = new Vector2(260f, 60f);
            graft.ConfigureReferences(graftPanel.gameObject, Placed(Button(graftPanel, "Close", "关闭"), 0.87f, 0.92f, 0.99f, 0.99f),
                Placed(Button(graftPanel, "Confirm", "嫁接"), 0.8f, 0.08f, 0.98f, 0.18f), Button(graftPanel, "Reset", "重置"),
                Placed(Text(graftPanel, "Status"), 0.02f, 0.08f, 0.78f, 0.18f), Placed(Text(graftPanel, "SubjectName"), 0.02f, 0.92f, 0.45f, 1f),
                Placed(Image(graftPanel, "Subject"), 0.02f, 0.2f, 0.45f, 0.9f), workspace, fragment, manipulator, Slider(graftPanel, "Rotation", -180f, 180f),
                donors, donorTemplate, Placed(Text(graftPanel, "DonorName"), 0.5f, 0.92f, 0.85f, 1f), Placed(Image(graftPanel, "Donor"), 0.5f, 0.2f, 0.75f, 0.9f), cutter,
                Panel(graftPanel, "Probabilities"), probabilityTemplate);
            graftPanel.gameObject.SetActive(false);

            // Merchant.
            RectTransform shopRoot = Panel(root, "MerchantShop");
            var shop = shopRoot.gameObject.AddComponent<MerchantShopView>();
            // The shop where the home panel sits, beside the shared storage: the title and coins in the top
            // strip over the offers' grid the view builds, the sell button over and the refresh under the
            // sell zone it puts at the panel's right.
            RectTransform shopPanel = Region(shopRoot, "Panel", 0.34f, 0.12f, 0.87f, 0.78f);
            Set(shop, "panel", shopPanel.gameObject);
            Set(shop, "titleLabel", Placed(Text(shopPanel, "Title"), 0.02f, 0.91f, 0.5f, 1f));
            Set(shop, "coinsLabel", Placed(Text(shopPanel, "Coins"), 0.5f, 0.91f, 0.84f, 1f));
            var offers = new MerchantOfferRowView[3];
            for (int i = 0; i < offers.Length; i++) offers[i] = OfferRow(shopPanel, "Offer" + (i + 1));
            Set(shop, "offerRows", offers);
            Set(shop, "sellSelectedButton", Placed(Button(shopPanel, "SellSelected", "出售"), 0.735f, 0.75f, 0.98f, 0.82f));
            Set(shop, "refreshButton", Placed(Button(shopPanel, "Refresh", "刷新"), 0.735f, 0.18f, 0.98f, 0.25f));
            Set(shop, "refreshPriceLabel", Placed(Text(shopPanel, "RefreshPrice"), 0.735f, 0.11f, 0.98f, 0.18f));
            Set(shop, "closeButton", Placed(Button(shopPanel, "Close", "关闭"), 0.86f, 0.92f, 0.98f, 0.99f));
            shopPanel.gameObject.SetActive(false);
            // The home storage shown beside the shop (its items dragged to the sell zone) and beside
            // the hybridization, which takes it before its own: right of the HUD's toggles, its slots in
            // a grid over its status.
            RectTransform sharedRoot = Region(root, "SharedStorage", 0.09f, 0.12f, 0.33f, 0.78f);
            var shared = sharedRoot.gameObject.AddComponent<HomeStoragePanel>();
            HotbarSlotView sharedTemplate = HotbarSlot(sharedRoot, "SlotTemplate", 0);
            sharedTemplate.gameObject.SetActive(false);
            RectTransform sharedSlots = Region(sharedRoot, "Slots", 0f, 0.1f, 1f, 1f);
            GridLayoutGroup sharedGrid = sharedSlots.gameObject.AddComponent<GridLayoutGroup>();
            sharedGrid.cellSize = new Vector2(70f, 70f);
            sharedGrid.spacing = new Vector2(6f, 6f);
            shared.ConfigureReferences(sharedSlots, sharedTemplate, Placed(Text(sharedRoot, "Status"), 0f, 0f, 1f, 0.1f));
            shared.ConfigureStandaloneSharedPanel(true);
            Set(shop, "standaloneStoragePanel", shared);
            sharedRoot.gameObject.SetActive(false);

            // Quest board.
            RectTransform questRoot = Panel(root, "QuestBoardView");
            var questView = questRoot.gameObject.AddComponent<QuestBoardView>();
            // Its rows one under another with the close button last, each row's texts beside its action.
            RectTransform questPanel = Region(questRoot, "Panel", 0.34f, 0.12f, 0.87f, 0.78f);
            questPanel.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 6f;
            Set(questView, "panel", questPanel.gameObject);
            var rows = new QuestRowView[3];
            for (int i = 0; i < rows.Length; i++)
            {
                RectTransform rowRoot = Panel(questPanel, "Quest" + (i + 1));
                rows[i] = rowRoot.gameObject.AddComponent<QuestRowView>();
                Button action = Placed(Button(rowRoot, "Action", "接取"), 0.78f, 0.2f, 1f, 0.8f);
                Set(rows[i], "titleLabel", Placed(Text(rowRoot, "Title"), 0f, 0.66f, 0.75f, 1f));
                Set(rows[i], "descriptionLabel", Placed(Text(rowRoot, "Description"), 0f, 0.33f, 0.75f, 0.66f));
                Set(rows[i], "progressLabel", Placed(Text(rowRoot, "Progress"), 0f, 0f, 0.75f, 0.33f));
                Set(rows[i], "actionButton", action);
                Set(rows[i], "actionLabel", action.transform.Find("Label").GetComponent<TMP_Text>());
            }

            Set(questView, "rows", rows);
            Set(questView, "closeButton", Button(questPanel, "Close", "关闭"));
            questPanel.gameObject.SetActive(false);

            Compendium(root);
            return canvas;
        }

        private static PlantHybridizationPanel Hybridization(Transform parent, string name, PlantHybridizationSettings settings)
        {
            // The parents' columns at the sides; between them the result at the top, the status and the buttons
            // at the bottom (the slot machine goes between).
            RectTransform root = Panel(parent, name);
            var panel = root.gameObject.AddComponent<PlantHybridizationPanel>();
            RectTransform resultRoot = Region(root, "Result", 0.27f, 0.62f, 0.73f, 0.92f);
            var result = resultRoot.gameObject.AddComponent<PlantHybridResultView>();
            Set(result, "previewImage", Placed(Image(resultRoot, "Preview"), 0.02f, 0.3f, 0.4f, 1f));
            Set(result, "seedSlot", Placed(HotbarSlot(resultRoot, "Seed", 0), 0.55f, 0.3f, 0.8f, 1f));
            Set(result, "questionLabel", Placed(Text(resultRoot, "Question", "?"), 0.02f, 0.3f, 0.4f, 1f));
            Set(result, "nameLabel", Placed(Text(resultRoot, "Name"), 0f, 0.15f, 1f, 0.3f));
            Set(result, "probabilityLabel", Placed(Text(resultRoot, "Probability"), 0f, 0f, 1f, 0.15f));
            panel.ConfigureReferences(settings, Placed(SeedInput(root, "Left"), 0f, 0f, 0.26f, 0.9f), Placed(SeedInput(root, "Right"), 0.74f, 0f, 1f, 0.9f),
                result, Placed(Button(root, "Hybridize", "杂交"), 0.27f, 0.01f, 0.42f, 0.09f), Placed(Button(root, "Clear", "清空"), 0.425f, 0.01f, 0.575f, 0.09f),
                Placed(Text(root, "Status"), 0.27f, 0.1f, 0.73f, 0.16f));
            panel.ConfigureReturnResultsButton(Placed(Button(root, "ReturnResults", "收回结果"), 0.58f, 0.01f, 0.73f, 0.09f));
            return panel;
        }

        /// <summary>The slot-machine layout: a reel per part (root, body, head) side by side, the lever at their
        /// right, the instruction under them.</summary>
        private static PlantHybridSlotMachineView SlotMachine(Transform parent)
        {
            RectTransform root = Region(parent, "SlotMachine", 0.27f, 0.17f, 0.73f, 0.6f);
            var view = root.gameObject.AddComponent<PlantHybridSlotMachineView>();
            RectTransform leverRoot = Region(root, "Lever", 0.78f, 0.15f, 1f, 1f);
            var lever = leverRoot.gameObject.AddComponent<PlantHybridLeverView>();
            Image handle = Image(leverRoot, "Handle");
            lever.ConfigureReferences((RectTransform)handle.transform, handle);
            view.ConfigureReferences(lever, Placed(Reel(root, "RootReel"), 0f, 0.15f, 0.24f, 1f), Placed(Reel(root, "BodyReel"), 0.26f, 0.15f, 0.5f, 1f),
                Placed(Reel(root, "HeadReel"), 0.52f, 0.15f, 0.76f, 1f), null, null, null, Placed(Text(root, "Instruction"), 0f, 0f, 1f, 0.15f));
            return view;
        }

        private static PlantHybridSlotReelView Reel(Transform parent, string name)
        {
            RectTransform root = Panel(parent, name);
            var reel = root.gameObject.AddComponent<PlantHybridSlotReelView>();
            RectTransform content = Panel(root, "Content");
            // Its title over the window where it rolls the result slots, the parents' odds under it.
            reel.ConfigureReferences(Placed(Text(root, "Title"), 0f, 0.88f, 1f, 1f), Placed(Text(root, "LeftProbability"), 0f, 0f, 0.5f, 0.12f),
                Placed(Text(root, "RightProbability"), 0.5f, 0f, 1f, 0.12f), Text(content, "Text"), content.gameObject.AddComponent<CanvasGroup>(), HotbarSlot(root, "Result", 0));
            return reel;
        }

        private static PlantHybridSeedInputView SeedInput(Transform parent, string name)
        {
            // The title, name and seed slot over the part bar the view centres on the column's inner edge, the plant
            // beside the bar, the allocation and clear under it.
            RectTransform root = Panel(parent, name);
            var input = root.gameObject.AddComponent<PlantHybridSeedInputView>();
            Set(input, "titleLabel", Placed(Text(root, "Title"), 0f, 0.94f, 1f, 1f));
            Set(input, "maturePreview", Placed(Image(root, "Preview"), 0.33f, 0.35f, 0.67f, 0.65f));
            Set(input, "matureNameLabel", Placed(Text(root, "Name"), 0f, 0.89f, 1f, 0.94f));
            Set(input, "seedSlot", Placed(HotbarSlot(root, "Seed", 0), 0.33f, 0.76f, 0.67f, 0.89f));
            Set(input, "headAllocationLabel", Placed(Text(root, "Allocation"), 0.3f, 0.14f, 0.7f, 0.24f));
            Set(input, "decreaseButton", Placed(Button(root, "Decrease", "-"), 0.05f, 0.14f, 0.3f, 0.24f));
            Set(input, "increaseButton", Placed(Button(root, "Increase", "+"), 0.7f, 0.14f, 0.95f, 0.24f));
            Set(input, "clearButton", Placed(Button(root, "Clear", "清空"), 0.25f, 0.02f, 0.75f, 0.12f));
            return input;
        }

        private static MerchantOfferRowView OfferRow(Transform parent, string name)
        {
            RectTransform root = Panel(parent, name);
            var row = root.gameObject.AddComponent<MerchantOfferRowView>();
            Set(row, "icon", Image(root, "Icon"));
            Set(row, "itemLabel", Text(root, "Item"));
            Set(row, "priceLabel", Text(root, "Price"));
            Set(row, "stockLabel", Text(root, "Stock"));
            Set(row, "buyButton", Button(root, "Buy", "购买"));
            Set(row, "soldOutLabel", Text(root, "SoldOut"));
            return row;
        }

        private static Canvas Flows(CharacterSpawnPoint spawnPoint)
        {
            Canvas canvas = Canvas("FlowsCanvas", 20);
            canvas.gameObject.SetActive(false);
            Transform root = canvas.transform;

            // Pause menu (Esc) with the settings page: a window in the middle whose pages fill it, the main page's
            // buttons one under another, each page's back button at its bottom; the restart prompt covers the page
            // under it, its two buttons side by side.
            RectTransform pauseRoot = Panel(root, "PauseMenu");
            var pause = pauseRoot.gameObject.AddComponent<PauseMenuView>();
            RectTransform modal = Region(pauseRoot, "Modal", 0.35f, 0.2f, 0.65f, 0.8f);
            RectTransform main = Panel(modal, "Main");
            main.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 12f;
            RectTransform settingsPage = Panel(modal, "SettingsPage");
            SettingsView(settingsPage);
            RectTransform helpPage = Panel(modal, "HelpPage");
            Placed(Text(helpPage, "Text", "WASD 移动，F 交互，1-0 选择物品，Esc 暂停"), 0f, 0.15f, 1f, 1f);
            RectTransform restartPanel = Panel(modal, "RestartConfirmation", true);
            Set(pause, "modalRoot", modal.gameObject);
            Set(pause, "mainPage", main.gameObject);
            Set(pause, "settingsPage", settingsPage.gameObject);
            Set(pause, "helpPage", helpPage.gameObject);
            Set(pause, "restartConfirmationPanel", restartPanel.gameObject);
            Set(pause, "continueButton", Button(main, "Continue", "继续"));
            Set(pause, "restartButton", Button(main, "Restart", "重新开始"));
            Set(pause, "settingsButton", Button(main, "Settings", "设置"));
            Set(pause, "helpButton", Button(main, "Help", "帮助"));
            Set(pause, "returnToTitleButton", Button(main, "ReturnToTitle", "返回标题"));
            Set(pause, "exitButton", Button(main, "Exit", "退出"));
            Set(pause, "settingsBackButton", Placed(Button(settingsPage, "Back", "返回"), 0.7f, 0f, 1f, 0.07f));
            Set(pause, "helpBackButton", Placed(Button(helpPage, "Back", "返回"), 0.3f, 0f, 0.7f, 0.1f));
            Set(pause, "restartConfirmButton", Placed(Button(restartPanel, "Confirm", "确认"), 0.05f, 0.45f, 0.45f, 0.55f));
            Set(pause, "restartCancelButton", Placed(Button(restartPanel, "Cancel", "取消"), 0.55f, 0.45f, 0.95f, 0.55f));
            modal.gameObject.SetActive(false);

            // Run result (victory, endless, leaderboards): a window with the title and message at its top, the page
            // tabs in a row under them over the page shown, the run's three choices in a row at its bottom.
            RectTransform resultRoot = Panel(root, "RunResult");
            var result = resultRoot.gameObject.AddComponent<RunResultFlow>();
            RectTransform resultPanel = Region(resultRoot, "Panel", 0.2f, 0.1f, 0.8f, 0.9f);
            RectTransform summaryRoot = Region(resultPanel, "Summary", 0f, 0.13f, 1f, 0.72f);
            var summary = summaryRoot.gameObject.AddComponent<RunDamageSummaryView>();
            summary.ConfigureReferences(Placed(Text(summaryRoot, "TotalDamage"), 0f, 0.88f, 1f, 1f),
                Placed(Text(summaryRoot, "Breakdown"), 0f, 0.4f, 1f, 0.88f), new RunDamageRowView[0],
                Placed(Text(summaryRoot, "AchievementTitle"), 0f, 0.3f, 1f, 0.4f), Placed(Text(summaryRoot, "Achievements"), 0f, 0f, 1f, 0.3f));
            RunLeaderboardPageView local = Placed(LocalLeaderboard(resultPanel, "Leaderboard"), 0f, 0.13f, 1f, 0.72f);
            RunGlobalLeaderboardPageView global = Placed(GlobalLeaderboard(resultPanel, "GlobalLeaderboard"), 0f, 0.13f, 1f, 0.72f);
            result.ConfigureReferences(resultPanel.gameObject, Placed(Text(resultPanel, "Title"), 0f, 0.9f, 1f, 1f),
                Placed(Text(resultPanel, "Message"), 0f, 0.82f, 1f, 0.9f), summary, local,
                Placed(Button(resultPanel, "SummaryTab", "总结"), 0f, 0.74f, 0.2f, 0.81f),
                Placed(Button(resultPanel, "LeaderboardTab", "排行榜"), 0.2f, 0.74f, 0.4f, 0.81f),
                Placed(Button(resultPanel, "ContinueEndless", "继续无尽"), 0f, 0f, 0.32f, 0.1f),
                Placed(Button(resultPanel, "Restart", "重新开始"), 0.34f, 0f, 0.66f, 0.1f),
                Placed(Button(resultPanel, "ReturnToTitle", "返回标题"), 0.68f, 0f, 1f, 0.1f), global,
                Placed(Button(resultPanel, "GlobalTab", "全球"), 0.4f, 0.74f, 0.6f, 0.81f));
            resultPanel.gameObject.SetActive(false);

            // Failure (home destroyed, loan default): a box in the middle, its title and message over its two buttons.
            RectTransform failureRoot = Panel(root, "GameFailure");
            var failure = failureRoot.gameObject.AddComponent<GameFailureFlow>();
            RectTransform failurePanel = Region(failureRoot, "Panel", 0.35f, 0.3f, 0.65f, 0.7f);
            failure.Configure(failurePanel.gameObject, Placed(Text(failurePanel, "Title"), 0f, 0.75f, 1f, 1f),
                Placed(Text(failurePanel, "Message"), 0f, 0.3f, 1f, 0.75f),
                Placed(Button(failurePanel, "Restart", "重新开始"), 0.05f, 0.05f, 0.45f, 0.25f),
                Placed(Button(failurePanel, "ReturnToTitle", "返回标题"), 0.55f, 0.05f, 0.95f, 0.25f));
            failurePanel.gameObject.SetActive(false);

            // Tutorial: the director with its entry prompt and HUD.
            RectTransform tutorialRoot = Panel(root, "Tutorial");
            RectTransform promptRoot = Panel(tutorialRoot, "EntryPrompt");
            var prompt = promptRoot.gameObject.AddComponent<TutorialEntryPromptView>();
            // The entry prompt's box in the middle (it holds the game until answered), its message over its two
            // buttons.
            RectTransform promptVisual = Region(promptRoot, "Visual", 0.35f, 0.4f, 0.65f, 0.6f);
            Set(prompt, "visualRoot", promptVisual.gameObject);
            Set(prompt, "canvasGroup", promptRoot.gameObject.AddComponent<CanvasGroup>());
            Set(prompt, "messageLabel", Placed(Text(promptVisual, "Message"), 0f, 0.4f, 1f, 1f));
            Set(prompt, "startButton", Placed(Button(promptVisual, "StartTutorial", "开始教学"), 0.05f, 0.05f, 0.45f, 0.35f));
            Set(prompt, "skipButton", Placed(Button(promptVisual, "SkipTutorial", "跳过"), 0.55f, 0.05f, 0.95f, 0.35f));
            RectTransform tutorialHudRoot = Panel(tutorialRoot, "TutorialHud");
            var tutorialHud = tutorialHudRoot.gameObject.AddComponent<TutorialHudView>();
            // The tutorial's dialogue box low on the screen, over the interaction prompt: its title, body and
            // objective one under another, the skip button at its right.
            RectTransform tutorialVisual = Region(tutorialHudRoot, "Visual", 0.3f, 0.17f, 0.7f, 0.32f);
            Set(tutorialHud, "visualRoot", tutorialVisual.gameObject);
            Set(tutorialHud, "canvasGroup", tutorialHudRoot.gameObject.AddComponent<CanvasGroup>());
            Set(tutorialHud, "titleLabel", Placed(Text(tutorialVisual, "Title"), 0f, 0.7f, 0.85f, 1f));
            Set(tutorialHud, "bodyLabel", Placed(Text(tutorialVisual, "Body"), 0f, 0.3f, 0.85f, 0.7f));
            Set(tutorialHud, "objectiveLabel", Placed(Text(tutorialVisual, "Objective"), 0f, 0f, 0.85f, 0.3f));
            Set(tutorialHud, "skipButton", Placed(Button(tutorialVisual, "Skip", "跳过"), 0.87f, 0f, 1f, 0.3f));
            var director = tutorialRoot.gameObject.AddComponent<TutorialDirector>();
            Set(director, "spawnPoint", spawnPoint);
            Set(director, "tutorialInitialTreasureChestContent", Resources.Load<TreasureChestContentDefinition>("Treasure/StarterChest"));
            Set(director, "hud", tutorialHud);
            Set(director, "entryPrompt", prompt);
            var steps = new TutorialStepBehaviour[]
            {
                Object("HomeIntroduction", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialHomeIntroductionStep>(),
                Object("TreasureChest", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialTreasureChestInteractionStep>(),
                Object("PlantSeed", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialPlantSeedStep>(),
                Object("CollectWater", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialCollectWaterStep>(),
                Object("WaterPlantedPlot", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialWaterPlantedPlotStep>(),
                Object("FirstNightDefense", tutorialRoot, typeof(RectTransform)).AddComponent<TutorialFirstNightDefenseStep>(),
            };
            // Each step's dialogue pages, the serialized fields the scene holds on the step's object.
            foreach (TutorialStepBehaviour step in steps)
                JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("Tutorials/" + step.name).text, step);
            Set(director, "steps", steps);
            return canvas;
        }

        private static void BuildGym()
        {
            var root = new GameObject("Gym");
            root.SetActive(false);
            Object("Daylight", root.transform, typeof(Light)).AddComponent<TimeController>();
            PlantCatalog plants = PlantCatalog.LoadDefault();
            EnemyCatalog enemies = EnemyCatalog.LoadDefault();
            var gym = root.AddComponent<GymSceneController>();
            gym.Configure(Resources.Load<FarmPlot>(HostPrefabs.FarmPlot),
                plants != null ? new List<PlantDefinition>(plants.Plants).ToArray() : null,
                enemies != null ? new List<EnemyDefinition>(enemies.Enemies).ToArray() : null,
                Resources.Load<GameObject>(HostPrefabs.Player), gym.AuthoringVersion);
            // The test plant and monster stand within reach of each other (the thorn pea's is 3 m).
            Set(gym, "selectedPlantSpawnPosition", new Vector3(-1f, 0f, 5.15f));
            Set(gym, "selectedEnemySpawnPosition", new Vector3(1f, 0f, 5.15f));
            EventSystem();
            root.SetActive(true);
        }
    }
}
