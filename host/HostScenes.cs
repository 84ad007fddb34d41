using Fenberio.Managers;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Fenberio.Host.HostUi;

namespace Fenberio.Host
{
    /// <summary>
    /// The scenes the game loads by name, each the shortest composition of the game's own classes
    /// that its code expects. Roots are built inactive and switched on at the end, so Awake sees
    /// its serialized fields set, as after Unity's scene load.
    /// </summary>
    public static partial class HostScenes
    {
        public static void Register()
        {
            HostPrefabs.Register();
            SceneManager.RegisterScene("Title", _ => BuildTitle());
            SceneManager.RegisterScene("BackgroundIntroduction", _ => BuildBackgroundIntroduction());
            SceneManager.RegisterScene("CharacterSelection", _ => BuildCharacterSelection());
            SceneManager.RegisterScene("Loading", _ => BuildLoading());
            SceneManager.RegisterScene("MainScene", _ => BuildMainScene());
            SceneManager.RegisterScene("Gym", _ => BuildGym());
        }

        private static Canvas SceneCanvas(string name)
        {
            Canvas canvas = Canvas(name);
            canvas.gameObject.SetActive(false);
            EventSystem();
            return canvas;
        }

        private static void BuildTitle()
        {
            Canvas canvas = SceneCanvas("TitleCanvas");
            Transform root = canvas.transform;
            Sound();
            // The main page's buttons one under another in the middle of the screen.
            RectTransform main = Panel(root, "MainPage");
            Place(main, 0.4f, 0.1f, 0.6f, 0.8f);
            main.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 16f;
            Button continueButton = Button(main, "Continue", "继续");
            TMP_Text continueLabel = Text(main, "ContinueStatus");
            Button start = Button(main, "Start", "开始");
            Button compendium = Button(main, "Compendium", "图鉴");
            Button leaderboard = Button(main, "Leaderboard", "排行榜");
            Button settings = Button(main, "Settings", "设置");
            Button credits = Button(main, "Credits", "制作人员");
            Button exit = Button(main, "Exit", "退出");

            RectTransform settingsPage = Panel(root, "SettingsPage");
            GameSettingsView settingsView = SettingsView(settingsPage);
            Button settingsBack = Placed(Button(settingsPage, "Back", "返回"), 0.44f, 0.04f, 0.56f, 0.11f);
            RectTransform creditsPage = Panel(root, "CreditsPage");
            Placed(Text(creditsPage, "Text", "Fenberio"), 0.3f, 0.3f, 0.7f, 0.8f);
            Button creditsBack = Placed(Button(creditsPage, "Back", "返回"), 0.44f, 0.04f, 0.56f, 0.11f);

            CompendiumView compendiumView = Compendium(root);
            TitleLeaderboardView leaderboardView = Leaderboard(root);
            var view = canvas.gameObject.AddComponent<TitleScreenView>();
            view.ConfigureReferences(main.gameObject, continueButton, start, compendium, settings, credits, exit,
                continueLabel, settingsPage.gameObject, settingsView, settingsBack, creditsPage.gameObject,
                creditsBack, compendiumView);
            view.ConfigureLeaderboardReferences(leaderboard, leaderboardView);
            canvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// The sound manager with its music, effects and overlay channels. It keeps itself across
        /// scene loads; the one of a later scene then disables itself.
        /// </summary>
        internal static void Sound()
        {
            Object("SoundManager", null, typeof(AudioSource), typeof(AudioSource), typeof(AudioSource)).AddComponent<SoundManager>();
        }

        internal static GameSettingsView SettingsView(Transform parent)
        {
            var view = Add<GameSettingsView>(parent.gameObject);
            Set(view, "masterVolume", Slider(parent, "MasterVolume"));
            Set(view, "musicVolume", Slider(parent, "MusicVolume"));
            Set(view, "sfxVolume", Slider(parent, "SfxVolume"));
            Set(view, "muteToggle", Toggle(parent, "Mute", "静音"));
            Set(view, "fullscreenToggle", Toggle(parent, "Fullscreen", "全屏"));
            var resolution = Object("Resolution", parent, typeof(RectTransform)).AddComponent<TMP_Dropdown>();
            resolution.captionText = Placed(Text(resolution.transform, "Label"), 0f, 0f, 1f, 1f);
            // The list's template, inactive below the dropdown: one toggle item at its top, whose label shows an option.
            RectTransform template = Panel(resolution.transform, "Template", true);
            Place(template, 0f, -6f, 1f, 0f);
            Toggle item = Placed(Toggle(Panel(Panel(template, "Viewport"), "Content"), "Item", string.Empty), 0f, 5f / 6f, 1f, 1f);
            Set(resolution, "m_Template", template);
            Set(resolution, "m_ItemText", item.transform.Find("Label").GetComponent<TMP_Text>());
            template.gameObject.SetActive(false);
            Set(view, "resolutionDropdown", resolution);
            Set(view, "freeLookSensitivitySlider", Slider(parent, "FreeLookSensitivity", 0f, 100f));
            Set(view, "freeLookInvertXToggle", Toggle(parent, "FreeLookInvertX", "水平反转"));
            Set(view, "freeLookInvertYToggle", Toggle(parent, "FreeLookInvertY", "垂直反转"));
            Set(view, "detailsDisplayModeToggle", Toggle(parent, "DetailsDisplayMode", "悬停详情"));
            Set(view, "pauseOnWorldDetailsToggle", Toggle(parent, "PauseOnWorldDetails", "详情暂停"));
            Set(view, "worldDetailsTimeScaleSlider", Slider(parent, "WorldDetailsTimeScale"));
            // The attack and performance toggles' own labels name the mode chosen.
            Toggle attack = Toggle(parent, "AutomaticAttack", "自动攻击");
            Set(view, "automaticAttackToggle", attack);
            Set(view, "attackModeLabel", attack.transform.Find("Label").GetComponent<TMP_Text>());
            Toggle performance = Toggle(parent, "PerformanceMode", "性能模式");
            Set(view, "performanceModeToggle", performance);
            Set(view, "performanceModeLabel", performance.transform.Find("Label").GetComponent<TMP_Text>());
            // The controls in two columns of seven, one under another; the page's back button goes below them.
            for (int i = 0; i < parent.childCount; i++)
            {
                float x = i < 7 ? 0.15f : 0.57f, y = 0.9f - i % 7 * 0.1f;
                Place((RectTransform)parent.GetChild(i), x, y - 0.07f, x + 0.28f, y);
            }

            return view;
        }

        internal static CompendiumView Compendium(Transform parent)
        {
            RectTransform panel = Panel(parent, "Compendium");
            var view = panel.gameObject.AddComponent<CompendiumView>();
            RectTransform content = Panel(panel, "Content");
            Set(view, "panel", content.gameObject);
            // The title and filters over the grid, the tabs left of it, the detail pane right of it, the close button
            // at the top right (clear of the title screen's own close button in the corner).
            Set(view, "closeButton", Placed(Button(content, "Close", "关闭"), 0.84f, 0.88f, 0.92f, 0.95f));
            // The tabs in CompendiumCategory's order, one under another 100 apart; the view adds the event tab after
            // them itself, a step further, and pushes the selected tab out to the left.
            RectTransform categories = Region(content, "Categories", 0.02f, 0.08f, 0.12f, 0.86f);
            Button[] tabs =
            {
                Button(categories, "Plant", "植物"), Button(categories, "Enemy", "怪物"), Button(categories, "Item", "道具"),
                Button(categories, "Skin", "皮肤"), Button(categories, "Outfit", "装扮"), Button(categories, "PlantPart", "词条"),
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                var tab = (RectTransform)tabs[i].transform;
                tab.anchorMin = new Vector2(0f, 1f);
                tab.anchorMax = Vector2.one;
                tab.sizeDelta = new Vector2(0f, 80f);
                tab.anchoredPosition = new Vector2(0f, -40f - 100f * i);
            }

            Set(view, "categoryButtons", tabs);
            Set(view, "categoryTitle", Placed(Text(content, "CategoryTitle"), 0.15f, 0.88f, 0.6f, 0.96f));
            // The filters in CompendiumEntryFilter's order, in a row.
            RectTransform filters = Region(content, "Filters", 0.15f, 0.8f, 0.6f, 0.86f);
            Set(view, "filterToggles", new[]
            {
                Toggle(filters, "All", "全部"), Toggle(filters, "Unlocked", "已解锁"), Toggle(filters, "Locked", "未解锁"),
                Toggle(filters, "Favorite", "收藏"), Toggle(filters, "NewlyUnlocked", "新解锁"),
            });
            Spread(filters, true);
            // A page's 15 cells in five columns; a cell's favourite toggle in its top right corner.
            RectTransform grid = Region(content, "Grid", 0.14f, 0.14f, 0.64f, 0.78f);
            var cells = grid.gameObject.AddComponent<GridLayoutGroup>();
            cells.cellSize = new Vector2(180f, 180f);
            cells.spacing = new Vector2(12f, 12f);
            cells.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            cells.constraintCount = 5;
            Set(view, "gridRoot", grid);
            Button entry = Button(grid, "EntryTemplate", string.Empty);
            var entryView = entry.gameObject.AddComponent<CompendiumEntryView>();
            entryView.ConfigureReferences(entry, Image(entry.transform, "Icon"), Text(entry.transform, "Name"),
                Text(entry.transform, "Locked"), Text(entry.transform, "New", "新"), Placed(Toggle(entry.transform, "Favorite", "收藏"), 0.8f, 0.8f, 1f, 1f));
            Set(view, "entryTemplate", entryView);

            // The detail pane: the icon at its top, then the name, the description and the plant's or category's
            // details, the favourite toggle at its foot.
            RectTransform detail = Region(content, "Detail", 0.66f, 0.1f, 0.97f, 0.84f);
            Set(view, "detailIcon", Placed(Image(detail, "Icon"), 0.3f, 0.72f, 0.7f, 1f));
            Set(view, "detailName", Placed(Text(detail, "Name"), 0f, 0.62f, 1f, 0.72f));
            Set(view, "detailDescription", Placed(Text(detail, "Description"), 0f, 0.38f, 1f, 0.62f));
            var plantDetails = Region(detail, "PlantDetails", 0f, 0.12f, 1f, 0.38f).gameObject.AddComponent<PlantCompendiumDetailView>();
            Set(view, "plantDetails", Set(plantDetails, "plantIdLabel", Text(plantDetails.transform, "PlantId")));
            var categoryDetails = Region(detail, "CategoryDetails", 0f, 0.12f, 1f, 0.38f).gameObject.AddComponent<CategoryCompendiumDetailView>();
            Set(view, "categoryDetails", Set(categoryDetails, "description", Text(categoryDetails.transform, "Description")));
            Set(view, "detailFavoriteToggle", Placed(Toggle(detail, "Favorite", "收藏"), 0.35f, 0.01f, 0.65f, 0.09f));

            RectTransform pagination = Region(content, "Pagination", 0.15f, 0.04f, 0.6f, 0.11f);
            Set(view, "previousPageButton", Button(pagination, "Previous", "上一页"));
            Set(view, "pageLabel", Text(pagination, "Page"));
            Set(view, "nextPageButton", Button(pagination, "Next", "下一页"));
            Spread(pagination, true);
            return view;
        }

        internal static TitleLeaderboardView Leaderboard(Transform parent)
        {
            RectTransform shell = Panel(parent, "LeaderboardShell");
            var view = shell.gameObject.AddComponent<TitleLeaderboardView>();
            // The tabs in a row at the top, the close button at the right (clear of the title screen's own in the
            // corner), the pages below them.
            view.ConfigureReferences(Placed(Button(shell, "LocalTab", "本地"), 0.3f, 0.88f, 0.42f, 0.94f),
                Placed(Button(shell, "GlobalTab", "全球"), 0.44f, 0.88f, 0.56f, 0.94f), Placed(Button(shell, "Close", "关闭"), 0.84f, 0.88f, 0.92f, 0.94f),
                Placed(LocalLeaderboard(shell, "Local"), 0.15f, 0.05f, 0.85f, 0.86f), Placed(GlobalLeaderboard(shell, "Global"), 0.15f, 0.05f, 0.85f, 0.86f));
            shell.gameObject.SetActive(false);
            return view;
        }

        /// <summary>The local ranking page with its first row, which the page clones for further runs.</summary>
        internal static RunLeaderboardPageView LocalLeaderboard(Transform parent, string name)
        {
            RectTransform root = Panel(parent, name);
            var page = root.gameObject.AddComponent<RunLeaderboardPageView>();
            RectTransform rowRoot = FirstRow(root, "LeaderboardRow1", out ScrollRect scroll);
            var row = rowRoot.gameObject.AddComponent<RunLeaderboardRowView>();
            // The run's damage sources, an icon each ("?" where it has no art) in a line over the row's right half;
            // the page's tooltip tells an icon's source and damage.
            RectTransform sources = Region(rowRoot, "DamageSources", 0.5f, 0f, 1f, 1f);
            var line = sources.gameObject.AddComponent<HorizontalLayoutGroup>();
            line.childControlWidth = line.childControlHeight = line.childForceExpandWidth = false;
            var icons = new RunLeaderboardDamageIconView[Fenberio.Gameplay.LocalLeaderboardEntry.MaximumDamageSources];
            for (int i = 0; i < icons.Length; i++)
            {
                Image icon = Image(sources, "DamageSource" + (i + 1));
                ((RectTransform)icon.transform).sizeDelta = new Vector2(40f, 40f);
                icons[i] = icon.gameObject.AddComponent<RunLeaderboardDamageIconView>();
                icons[i].ConfigureReferences(icon, Placed(Text(icon.transform, "Fallback", "?"), 0f, 0f, 1f, 1f));
            }
            row.ConfigureReferences(rowRoot.GetComponent<Image>(), Placed(Text(rowRoot, "Rank"), 0f, 0f, 0.1f, 1f),
                Placed(Text(rowRoot, "Name"), 0.1f, 0f, 0.35f, 1f), Placed(Text(rowRoot, "Day"), 0.35f, 0f, 0.5f, 1f), icons);
            // The tooltip card lets the pointer through to the icon it shows over, so a second right-click closes it.
            Image card = Image(root, "DamageTooltip");
            card.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            var tooltip = card.gameObject.AddComponent<RunDamageTooltipView>();
            tooltip.ConfigureReferences((RectTransform)card.transform, Text(card.transform, "Label"));
            page.ConfigureReferences(Placed(Text(root, "Title"), 0f, 0.92f, 1f, 1f), Placed(Text(root, "CurrentRank"), 0f, 0.84f, 1f, 0.92f),
                Placed(Text(root, "Empty"), 0f, 0.4f, 1f, 0.6f), new[] { row }, tooltip);
            page.ConfigureScrolling(scroll, (RectTransform)rowRoot.parent, row);
            return page;
        }

        /// <summary>The online ranking page with its first row, which the page clones for further players.</summary>
        internal static RunGlobalLeaderboardPageView GlobalLeaderboard(Transform parent, string name)
        {
            RectTransform root = Panel(parent, name);
            var page = root.gameObject.AddComponent<RunGlobalLeaderboardPageView>();
            Set(page, "titleLabel", Placed(Text(root, "Title"), 0f, 0.92f, 1f, 1f));
            Set(page, "currentRankLabel", Placed(Text(root, "CurrentRank"), 0f, 0.84f, 1f, 0.92f));
            Set(page, "emptyLabel", Placed(Text(root, "Empty"), 0f, 0.4f, 1f, 0.6f));
            RectTransform rowRoot = FirstRow(root, "GlobalLeaderboardRow1", out ScrollRect scroll);
            var row = rowRoot.gameObject.AddComponent<RunGlobalLeaderboardRowView>();
            row.ConfigureReferences(rowRoot.GetComponent<Image>(), Text(rowRoot, "Rank"), Text(rowRoot, "Name"), Text(rowRoot, "Day"),
                Text(rowRoot, "Result"), Text(rowRoot, "Damage"));
            Spread(rowRoot, true);
            Set(page, "rows", new[] { row });
            Set(page, "scrollRect", scroll);
            Set(page, "rowsContent", rowRoot.parent);
            Set(page, "rowTemplate", row);
            return page;
        }

        /// <summary>
        /// A ranking page's first row, 60 high, in its list below the page's labels: a ScrollRect whose masked
        /// viewport holds the content, which stacks the rows from its top and which the page sizes and scrolls.
        /// </summary>
        private static RectTransform FirstRow(RectTransform page, string name, out ScrollRect scroll)
        {
            RectTransform list = Region(page, "Rows", 0f, 0f, 1f, 0.82f);
            scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = Panel(list, "Viewport");
            scroll.viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Region(scroll.viewport, "Content", 0f, 1f, 1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            Set(scroll, "m_Content", content);
            Set(scroll, "m_Horizontal", false);
            // Rows keep their height; the spacing leaves room for the current run's enlarged row.
            var stack = content.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 8f;
            stack.childControlHeight = stack.childForceExpandHeight = false;
            RectTransform row = Panel(content, name, true);
            row.sizeDelta = new Vector2(0f, 60f);
            return row;
        }

        private static void BuildBackgroundIntroduction()
        {
            Canvas canvas = SceneCanvas("IntroductionCanvas");
            RectTransform host = Panel(canvas.transform, "Slides");
            // Each page's caption is a clone of the template, where the template sits on the page.
            TMP_Text caption = Placed(Text(canvas.transform, "CaptionTemplate"), 0.1f, 0.05f, 0.8f, 0.2f);
            caption.gameObject.SetActive(false);
            var view = canvas.gameObject.AddComponent<BackgroundIntroductionView>();
            view.Configure(Resources.Load<BackgroundIntroductionDefinition>("Intro/BackgroundIntroduction"), host, caption,
                Placed(Text(canvas.transform, "Page"), 0.88f, 0.9f, 0.98f, 0.97f),
                Placed(Button(canvas.transform, "Advance", "继续"), 0.85f, 0.05f, 0.97f, 0.13f));
            canvas.gameObject.SetActive(true);
        }

        private static void BuildCharacterSelection()
        {
            Canvas canvas = SceneCanvas("SelectionCanvas");
            Transform root = canvas.transform;
            RectTransform panel = Panel(root, "Panel");
            var view = canvas.gameObject.AddComponent<CharacterAppearanceSelectionView>();
            Set(view, "panel", panel.gameObject);
            Set(view, "previewImage", Placed(Image(panel, "Preview"), 0.05f, 0.25f, 0.3f, 0.85f));
            // The skin cards sit in the carousel's content, which a swipe slides; the carousel's image
            // takes a drag anywhere on it.
            RectTransform carouselRoot = Placed(Panel(panel, "SkinCarousel", true), 0.35f, 0.62f, 0.95f, 0.85f);
            RectTransform skins = Cards(Panel(carouselRoot, "Content"));
            Set(view, "skinGridRoot", skins);
            Set(view, "hatGridRoot", Cards(Region(panel, "Hats", 0.35f, 0.44f, 0.95f, 0.58f)));
            Set(view, "clothingGridRoot", Cards(Region(panel, "Clothing", 0.35f, 0.26f, 0.95f, 0.4f)));
            Set(view, "optionTemplate", OptionTemplate(panel));
            Set(view, "playerNameInput", Placed(InputField(panel, "PlayerName"), 0.35f, 0.08f, 0.6f, 0.16f));
            Set(view, "randomNameButton", Placed(Button(panel, "RandomName", "随机名字"), 0.62f, 0.08f, 0.72f, 0.16f));
            Set(view, "confirmButton", Placed(Button(panel, "Confirm", "确认"), 0.8f, 0.08f, 0.95f, 0.16f));

            // The dialog's backdrop covers the panel while it is open.
            RectTransform dialogRoot = Panel(root, "ConfirmDialog");
            var dialog = dialogRoot.gameObject.AddComponent<CharacterStartConfirmationDialogView>();
            RectTransform visual = Panel(dialogRoot, "Visual", true);
            Set(dialog, "visualRoot", visual.gameObject);
            Set(dialog, "messageLabel", Placed(Text(visual, "Message"), 0.3f, 0.52f, 0.7f, 0.62f));
            Set(dialog, "confirmButton", Placed(Button(visual, "Yes", "确认"), 0.41f, 0.4f, 0.49f, 0.48f));
            Set(dialog, "cancelButton", Placed(Button(visual, "No", "取消"), 0.51f, 0.4f, 0.59f, 0.48f));
            Set(view, "confirmationDialog", dialog);

            // The indicator rests card-sized at the carousel's centre and lets clicks through to the cards.
            Image indicator = Image(carouselRoot, "SelectionIndicator");
            indicator.raycastTarget = false;
            var carousel = carouselRoot.gameObject.AddComponent<CharacterSkinCarousel>();
            carousel.Configure(view, skins, indicator.rectTransform);
            view.ConfigureSelectionPresentation(carousel, OptionTemplate(panel), Placed(Image(panel, "LeftHand"), 0.05f, 0.45f, 0.09f, 0.52f),
                Placed(Image(panel, "RightHand"), 0.26f, 0.45f, 0.3f, 0.52f));
            view.ConfigureSceneFlow(Placed(Button(panel, "ReturnToTitle", "返回标题"), 0.02f, 0.9f, 0.12f, 0.97f));
            canvas.gameObject.SetActive(true);
        }

        private static CharacterAppearanceOptionView OptionTemplate(Transform parent)
        {
            Button button = Button(parent, "OptionTemplate", string.Empty);
            var option = button.gameObject.AddComponent<CharacterAppearanceOptionView>();
            option.ConfigureReferences(button, button.GetComponent<Image>(), Placed(Image(button.transform, "Icon"), 0.1f, 0.3f, 0.9f, 0.95f),
                Placed(Text(button.transform, "Name"), 0f, 0f, 1f, 0.3f), Placed(Text(button.transform, "State"), 0.7f, 0.7f, 1f, 1f));
            button.gameObject.SetActive(false);
            return option;
        }

        /// <summary>The area lays its option cards out in centred rows, a card's width and a gap apart, as the carousel's stride steps them.</summary>
        private static RectTransform Cards(RectTransform area)
        {
            var grid = area.gameObject.AddComponent<GridLayoutGroup>();
            grid.spacing = new Vector2(4f, 4f);
            grid.childAlignment = TextAnchor.MiddleCenter;
            return area;
        }

        private static void BuildLoading()
        {
            Canvas canvas = SceneCanvas("LoadingCanvas");
            LoadingView(canvas.transform);
            canvas.gameObject.SetActive(true);
        }

        private static SceneTransitionLoadingView LoadingView(Transform parent)
        {
            // On the root: the view keeps itself (DontDestroyOnLoad) through the load it starts.
            RectTransform viewport = Panel(parent, "Viewport");
            // The view sizes the grid and scrolls it from the viewport's top left corner.
            RectTransform grid = Panel(viewport, "Grid");
            grid.anchorMin = grid.anchorMax = grid.pivot = new Vector2(0f, 1f);
            var view = parent.gameObject.AddComponent<SceneTransitionLoadingView>();
            Image cell = Image(grid, "Cell");
            cell.gameObject.SetActive(false);
            // The tip and the progress in a band along the bottom.
            view.Configure(viewport, grid, grid.gameObject.AddComponent<GridLayoutGroup>(), cell, new Sprite[0],
                parent.gameObject.AddComponent<CanvasGroup>(), Placed(Text(viewport, "Progress"), 0f, 0f, 1f, 0.06f));
            view.ConfigureTips(Resources.Load<LoadingTipsDefinition>("UI/LoadingTips"), Placed(Text(viewport, "Tip"), 0f, 0.06f, 1f, 0.13f));
            return view;
        }
    }
}
