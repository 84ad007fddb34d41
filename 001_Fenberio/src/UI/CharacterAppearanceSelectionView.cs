/*
 * Runs the character appearance screen shown before a run. It loads the appearance catalog,
 * rebuilds the skin, hat and clothing option cards from it, composes a live preview, and on
 * confirmation commits the appearance and player name before handing off to a loading transition
 * and the gameplay scene. Choices made while browsing go to CharacterAppearanceSelection with
 * unlock: false, and only Confirm commits them. Every selection, and every skin or outfit unlock
 * while the panel is active, reruns the rebuild, which destroys and respawns all cards. Start and
 * Open pause time. Leaving through confirmation or the title button restores speed 1 before a
 * scene loads.
 */
using System.Collections.Generic;
using Fenberio.Appearance;
using Fenberio.Compendium;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Presentation-only selection panel. Catalog and unlock rules own data; this view owns
    /// temporary UI state and commits only the player's confirmed choices.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Character Appearance Selection View")]
    public sealed class CharacterAppearanceSelectionView : MonoBehaviour
    {
        /// <summary>
        /// Default pool for the random name button. It seeds randomNameCandidates and is exposed
        /// unchanged as DefaultRandomNameCandidates.
        /// </summary>
        private static readonly string[] BuiltInRandomNames =
        {
            "小黑", "小白", "小橘", "小灰", "奶糖", "芝麻", "团子", "糯米", "布丁", "豆包",
            "年糕", "麻薯", "汤圆", "可乐", "雪碧", "奶茶", "咖啡", "摩卡", "拿铁", "焦糖",
            "蜜桃", "草莓", "蓝莓", "柠檬", "芒果", "西瓜", "葡萄", "樱桃", "苹果", "杏仁",
            "栗子", "花生", "瓜子", "核桃", "松子", "榛子", "饼干", "蛋糕", "泡芙", "曲奇",
            "蛋挞", "吐司", "面包", "贝果", "可颂", "海苔", "紫菜", "肉松", "奶酪", "黄油",
            "胡椒", "椒盐", "糖豆", "星星", "月亮", "太阳", "云朵", "雨滴", "雪花", "风铃",
            "露珠", "萤火", "小麦", "稻米", "玉米", "南瓜", "土豆", "萝卜", "蘑菇", "竹笋",
            "四叶", "幸运", "花花", "朵朵", "桃桃", "果果", "毛球", "绒绒", "圆圆", "胖胖",
            "软软", "暖暖", "闪闪", "亮亮", "悠悠", "乐乐", "安安", "宁宁", "米米", "咪咪",
            "喵喵", "呼呼", "咕噜", "啵啵", "嘟嘟", "噗噗", "跳跳", "跑跑", "闹闹", "乖乖",
        };

        [Header("Authored UI")]
        [SerializeField] private GameObject panel;
        [SerializeField] private Image previewImage;
        [SerializeField] private Image previewLeftHandImage;
        [SerializeField] private Image previewRightHandImage;
        [SerializeField] private Transform skinGridRoot;
        [SerializeField] private Transform hatGridRoot;
        [SerializeField] private Transform clothingGridRoot;
        [SerializeField] private CharacterSkinCarousel skinCarousel;
        [SerializeField] private CharacterAppearanceOptionView skinOptionTemplate;
        [SerializeField] private CharacterAppearanceOptionView optionTemplate;
        [SerializeField] private TMP_InputField playerNameInput;
        [SerializeField] private Button randomNameButton;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button returnToTitleButton;
        [SerializeField] private CharacterStartConfirmationDialogView confirmationDialog;

        [Header("Random Name")]
        [SerializeField] private List<string> randomNameCandidates = new List<string>(BuiltInRandomNames);

        [Header("Scene Flow")]
        [SerializeField] private string gameplaySceneName = "MainScene";
        [SerializeField] private string titleSceneName = "Title";

        [Header("Auto Save Prompt")]
        [SerializeField, TextArea(2, 3)] private string autoSaveHintMessage =
            "当该标志出现时游戏会自动存档";

        /// <summary>
        /// Negative values are blocked in the inspector by Min and again by the clamping
        /// properties, which are what ConfirmSelection passes on.
        /// </summary>
        [SerializeField, Min(0f)]
        private float autoSaveHintFadeInDuration = 0.35f;

        [SerializeField, Min(0f)]
        private float autoSaveHintVisibleDuration = 3f;

        /// <summary>
        /// Reloaded on every Populate. If loading returns null, the previous selections and cards
        /// stay as they were.
        /// </summary>
        private CharacterAppearanceCatalog catalog;
        private CharacterSkinDefinition selectedSkin;
        /// <summary>
        /// Null for hat or clothing means the "none" card is the active choice. That card is
        /// spawned first in each outfit grid.
        /// </summary>
        private CharacterOutfitDefinition selectedHat;
        private CharacterOutfitDefinition selectedClothing;
        /// <summary>
        /// Runtime objects built by ComposeExpanded for the current preview. This component owns
        /// them, and DestroyPreview releases them before each recomposition and in OnDestroy.
        /// </summary>
        private Sprite previewSprite;
        private Texture2D previewTexture;
        /// <summary>
        /// Set by Start. BeginNewRun uses it to tell whether Open must run now or whether Start is
        /// still pending and will populate the panel itself.
        /// </summary>
        private bool hasStarted;
        /// <summary>
        /// Blocks a second ConfirmSelection while the auto-save transition is playing. Open and
        /// BeginNewRun clear it so a reopened panel can confirm again.
        /// </summary>
        private bool gameplayTransitionStarted;

        public GameObject SelectionPanel => panel;
        public bool IsOpen => panel != null && panel.activeSelf;
        public TMP_InputField PlayerNameInput => playerNameInput;
        /// <summary>
        /// Falls back to the first child Button named exactly "RandomName", inactive ones included.
        /// Awake caches the result in the field so OnDestroy removes the listener from the same
        /// button.
        /// </summary>
        public Button RandomNameButton => randomNameButton != null
            ? randomNameButton
            : FindButtonInChildren("RandomName");
        public IReadOnlyList<string> RandomNameCandidates => randomNameCandidates;
        public static IReadOnlyList<string> DefaultRandomNameCandidates => BuiltInRandomNames;
        public CharacterStartConfirmationDialogView ConfirmationDialog => confirmationDialog;
        public Button ReturnToTitleButton => returnToTitleButton;
        public Image PreviewLeftHandImage => previewLeftHandImage;
        public Image PreviewRightHandImage => previewRightHandImage;
        public CharacterSkinCarousel SkinCarousel => skinCarousel;
        public Transform SkinGridRoot => skinGridRoot;
        public Transform HatGridRoot => hatGridRoot;
        public Transform ClothingGridRoot => clothingGridRoot;
        public CharacterAppearanceOptionView SkinOptionTemplate => skinOptionTemplate;
        public string GameplaySceneName => gameplaySceneName;
        public string TitleSceneName => titleSceneName;
        public string AutoSaveHintMessage => autoSaveHintMessage;

        public float AutoSaveHintFadeInDuration =>
            Mathf.Max(0f, autoSaveHintFadeInDuration);

        public float AutoSaveHintVisibleDuration =>
            Mathf.Max(0f, autoSaveHintVisibleDuration);

        /// <summary>
        /// Pixels of transparent margin added to each side of a skin sprite for its card. A 100x120
        /// sprite becomes a 228x248 canvas in CreateSkinSlotDisplaySprite.
        /// </summary>
        public const int SkinSlotPaddingPerSide = 64;

        private void Awake()
        {
            // Sample cards are removed before any listener or carousel setup, so no later option
            // rebuild can count them.
            RemoveAuthoredOptionPreviews();
            randomNameButton = RandomNameButton;
            randomNameButton?.onClick.AddListener(GenerateRandomName);
            confirmButton?.onClick.AddListener(RequestConfirmation);
            returnToTitleButton?.onClick.AddListener(ReturnToTitle);
            // The carousel is bound in Awake and again in ConfigureSelectionPresentation, so a
            // carousel assigned later is bound too.
            skinCarousel?.Bind(this);
        }

        /// <summary>
        /// Option cards are created exclusively from the catalog. Authored samples must never
        /// become a second, permanent copy of the inventory.
        /// </summary>
        private void RemoveAuthoredOptionPreviews()
        {
            // The true argument includes inactive children, so hidden sample cards are found as
            // well.
            var previews = GetComponentsInChildren<CharacterSelectionPreviewCardMarker>(true);
            for (int i = 0; i < previews.Length; i++)
            {
                var preview = previews[i];
                if (preview == null)
                {
                    continue;
                }

                // Destroy only takes effect at the end of the frame. Deactivating first keeps the
                // sample out of view and out of layout for the rest of this frame.
                preview.gameObject.SetActive(false);
                Destroy(preview.gameObject);
            }
        }

        private void OnEnable()
        {
            // Compendium rewards are discrete facts. Reacting directly is cheaper and clearer than
            // polling from Update, and the unsubscription pairs the event with the active panel.
            CompendiumUnlockService.Unlocked += HandleUnlocked;
        }

        private void Start()
        {
            // The flag is set before populating so BeginNewRun calls made from here on go through
            // Open.
            hasStarted = true;
            PreparePlayerNameInput();
            Populate();
            if (panel != null)
            {
                panel.SetActive(true);
            }

            // Personalization is a real gameplay pause, not merely a hidden menu.
            PauseForCharacterSelection();
        }

        private void OnDisable()
        {
            CompendiumUnlockService.Unlocked -= HandleUnlocked;
        }

        private void OnDestroy()
        {
            // Mirrors the listeners added in Awake. It also hides the dialog and releases every
            // runtime sprite and texture this view created.
            randomNameButton?.onClick.RemoveListener(GenerateRandomName);
            confirmButton?.onClick.RemoveListener(RequestConfirmation);
            returnToTitleButton?.onClick.RemoveListener(ReturnToTitle);
            confirmationDialog?.Hide();
            DestroyPreview();
            DestroySkinSlotSpriteCache();
        }

        /// <summary>
        /// Re-entry path for a component that has already started. It resets the transition guard,
        /// puts input back into character selection, reloads the stored name and rebuilds the cards
        /// from the catalog.
        /// </summary>
        public void Open()
        {
            gameplayTransitionStarted = false;
            GameplayInputGate.EnterCharacterSelection();
            confirmationDialog?.Hide();
            PreparePlayerNameInput();
            Populate();
            if (panel != null)
            {
                panel.SetActive(true);
            }

            PauseForCharacterSelection();
        }

        /// <summary>
        /// Title/menu `开始游戏` entry: start a completely fresh run. Reset the in-run appearance
        /// selection (it only lives for this run) so every choice here starts from defaults, then
        /// reveal this panel. Re-enabling an always-active panel does not run Start(), so undo the
        /// leftover panel-close -> resume-time-scale setup here instead.
        /// </summary>
        public void ShowOpeningScreen()
        {
            // Same as BeginNewRun. The reset, activation and pause all happen there.
            BeginNewRun();
        }

        /// <summary>
        /// Handles three cases. An inactive object is only activated, with no Open call here. An
        /// active, started object reopens through Open. An active object that has not started does
        /// nothing further, because its pending Start populates and pauses.
        /// </summary>
        public void BeginNewRun()
        {
            gameplayTransitionStarted = false;
            GameplayInputGate.EnterCharacterSelection();
            confirmationDialog?.Hide();
            // The stored selection is cleared before any Populate, so EnsureDefaults and the
            // unlock checks start from a fresh state.
            CharacterAppearanceSelection.ResetForNewRun();
            if (!gameObject.activeInHierarchy)
            {
                gameObject.SetActive(true);
                return;
            }

            if (hasStarted)
            {
                Open();
            }
        }

        /// <summary>
        /// Confirms directly, without the dialog. Populating first covers a call made before any
        /// selection exists. If no skin is unlocked, selectedSkin stays null and ConfirmSelection
        /// does nothing.
        /// </summary>
        public void EnterGameplay()
        {
            if (selectedSkin == null)
            {
                Populate();
            }

            ConfirmSelection();
        }

        private void Populate()
        {
            catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            // Runs before the stored ids are read so that FindSkin and FindOutfit get ids chosen
            // from this catalog.
            CharacterAppearanceSelection.EnsureDefaults(catalog);

            // An item unlocked while the panel is open should appear immediately. Remain on the
            // previously selected item rather than jumping the player behind their back.
            selectedSkin = catalog.FindSkin(CharacterAppearanceSelection.SkinId);
            if (!IsUnlocked(selectedSkin))
            {
                // Falls back to the first unlocked skin in catalog order. The result is null when
                // none is unlocked, which disables confirmation.
                selectedSkin = FindFirstUnlockedSkin();
            }

            selectedHat = catalog.FindOutfit(CharacterAppearanceSelection.HatId,
                CharacterOutfitSlot.Hat);
            // A stored hat that is missing or locked falls back to the "none" card. The stored id
            // itself is not rewritten here.
            if (!IsUnlocked(selectedHat))
            {
                selectedHat = null;
            }

            selectedClothing = catalog.FindOutfit(CharacterAppearanceSelection.ClothingId,
                CharacterOutfitSlot.Clothing);
            if (!IsUnlocked(selectedClothing))
            {
                selectedClothing = null;
            }

            // The grids are rebuilt before the preview. Both read the selected fields resolved
            // above.
            RebuildOptionGrids();
            RefreshPreview();
        }

        private void RebuildOptionGrids()
        {
            // Old cards are cleared even when the rebuild then stops for a missing catalog or
            // template, so no stale cards remain.
            ClearOptions();
            if (catalog == null || optionTemplate == null)
            {
                return;
            }

            // A carousel covers only the compact list, leaving at least one extra card on each
            // side beyond the one remaining visible. Duplicate cyclic guard cards preserve this
            // invariant even when this non-traveling presentation is rebuilt.
            var visualOrder = BuildCyclicVisualOrder(catalog.Skins.Count,
                FindSelectedSkinIndex());
            // Guard slots repeat inventory indices, so one skin can get two cards. Each card calls
            // RequestSkinSelection for that same skin, and both show as selected when it is the
            // current one.
            for (int visualIndex = 0; visualIndex < visualOrder.Length; visualIndex++)
            {
                var skin = catalog.Skins[visualOrder[visualIndex]];
                if (skin == null)
                {
                    continue;
                }

                // The variable is declared before the call so the click lambda captures it and
                // later receives the card that SpawnOption returned. Each loop pass has its own
                // variable.
                CharacterAppearanceOptionView skinOption = null;
                skinOption = SpawnOption(skinGridRoot,
                    skinOptionTemplate != null ? skinOptionTemplate : optionTemplate,
                    GetSkinSlotDisplaySprite(skin.Sprite), skin.DisplayName, IsUnlocked(skin),
                    skin == selectedSkin, false, () => RequestSkinSelection(skin, skinOption));
            }

            // The "none" card is always unlocked and passes isNone true. It is selected whenever
            // no hat is chosen.
            SpawnOption(hatGridRoot, (Sprite)null, "无", true, selectedHat == null, true,
                () => SelectOutfit(CharacterOutfitSlot.Hat, null));
            foreach (var outfit in catalog.EnumerateOutfits(CharacterOutfitSlot.Hat))
            {
                SpawnOption(hatGridRoot, outfit.Sprite, outfit.DisplayName, IsUnlocked(outfit),
                    outfit == selectedHat, false, () => SelectOutfit(CharacterOutfitSlot.Hat,
                        outfit));
            }

            SpawnOption(clothingGridRoot, (Sprite)null, "无", true, selectedClothing == null,
                true, () => SelectOutfit(CharacterOutfitSlot.Clothing, null));
            foreach (var outfit in catalog.EnumerateOutfits(CharacterOutfitSlot.Clothing))
            {
                SpawnOption(clothingGridRoot, outfit.Sprite, outfit.DisplayName,
                    IsUnlocked(outfit), outfit == selectedClothing, false,
                    () => SelectOutfit(CharacterOutfitSlot.Clothing, outfit));
            }

            // Canvas groups can otherwise preserve the previous panel's geometry; the
            // inventory must be laid out after replacing the evolving skin options.
            RebuildLayout(skinGridRoot);
            // Layout is forced for all three grids before the carousel refresh, so the carousel
            // works on the updated geometry.
            RebuildLayout(hatGridRoot);
            RebuildLayout(clothingGridRoot);
            skinCarousel?.RefreshAfterRebuild();
        }

        /// <summary>
        /// Builds a cycle around the selection that places the selected entry at slot
        /// count / 2. The value is an inventory index, not a visual slot.
        /// </summary>
        public static int[] BuildCyclicSkinOrder(int count, int selectedIndex)
        {
            // An empty inventory returns an empty array. This also keeps PositiveModulo from being
            // called with a zero modulus.
            if (count <= 0)
            {
                return System.Array.Empty<int>();
            }

            // Out-of-range indices are clamped. With count 5, a selectedIndex of -1 is treated as
            // 0 and 9 as 4.
            selectedIndex = Mathf.Clamp(selectedIndex, 0, count - 1);
            int targetSlot = count / 2;
            // Shifts the start so the selected index lands at count / 2. With count 5 and selected
            // 1 the start is -1, giving [4,0,1,2,3] with 1 at slot 2. With count 4 and selected 0
            // the result is [2,3,0,1].
            int indexAtSlotZero = selectedIndex - targetSlot;
            var order = new int[count];
            for (int slot = 0; slot < count; slot++)
            {
                order[slot] = PositiveModulo(indexAtSlotZero + slot, count);
            }
            return order;
        }

        /// <summary>
        /// Expands the stable cyclic inventory by up to two guard cards on each side, plus one
        /// trailing guard for even counts. Inventories of one or two items get no guards.
        /// </summary>
        public static int[] BuildCyclicVisualOrder(int count, int selectedIndex)
        {
            var inventoryOrder = BuildCyclicSkinOrder(count, selectedIndex);
            if (inventoryOrder.Length <= 2)
            {
                return inventoryOrder;
            }

            // Gives one guard per side for 3 or 4 items and two per side from 5 items on. An even
            // count adds one trailing guard, so the total length is always odd and the selected
            // card sits in the exact middle.
            int guardsBefore = Mathf.Min(2, (inventoryOrder.Length - 1) / 2);
            int trailingGuards = inventoryOrder.Length % 2 == 0 ? 1 : 0;
            var expanded = new int[inventoryOrder.Length + guardsBefore * 2 + trailingGuards];
            for (int visualSlot = 0; visualSlot < expanded.Length; visualSlot++)
            {
                // Each visual slot reads the inventory order shifted back by guardsBefore. With
                // count 5 and selected 1, the inventory [4,0,1,2,3] expands to
                // [2,3,4,0,1,2,3,4,0], and 1 sits at slot 4 of 9. With count 4 and selected 0, the
                // result is [1,2,3,0,1,2,3], and 0 sits at slot 3 of 7.
                expanded[visualSlot] = inventoryOrder[
                    PositiveModulo(visualSlot - guardsBefore, inventoryOrder.Length)];
            }

            return expanded;
        }

        /// <summary>
        /// Steps the skin selection: `direction > 0` moves forward, a negative value backward.
        /// Locked items are skipped deliberately. Wrapping keeps the list behaving as a ring.
        /// </summary>
        public void SelectRelativeSkin(int direction)
        {
            if (catalog == null || catalog.Skins.Count == 0 || direction == 0)
            {
                return;
            }

            int count = catalog.Skins.Count;
            int index = FindSelectedSkinIndex();
            if (index < 0)
            {
                index = 0;
            }

            // Only the sign of direction matters, so a value of 3 still moves a single step.
            int step = direction > 0 ? 1 : -1;
            // After count steps the walk is back at the start. If no other skin is unlocked, that
            // last step selects the current skin again and rebuilds.
            for (int attempt = 0; attempt < count; attempt++)
            {
                index = PositiveModulo(index + step, count);
                var candidate = catalog.Skins[index];
                if (IsUnlocked(candidate))
                {
                    SelectSkin(candidate);
                    return;
                }
            }
        }

        /// <summary>
        /// Matches by reference. An unmatched or missing selection yields 0 rather than -1.
        /// </summary>
        private int FindSelectedSkinIndex()
        {
            if (catalog == null || selectedSkin == null)
            {
                return 0;
            }

            for (int i = 0; i < catalog.Skins.Count; i++)
            {
                if (catalog.Skins[i] == selectedSkin)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// In C#, % keeps the sign of the dividend, so this shifts negative results up: -1 mod 5
        /// gives 4. Callers ensure the modulus is positive.
        /// </summary>
        private static int PositiveModulo(int value, int modulus)
        {
            int result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        private CharacterAppearanceOptionView SpawnOption(Transform root, Sprite icon, string displayName,
            bool unlocked, bool selected, bool isNone, System.Action clicked)
        {
            // Overload for hat and clothing cards, which always use the shared optionTemplate.
            return SpawnOption(root, optionTemplate, icon, displayName, unlocked, selected, isNone, clicked);
        }

        private CharacterAppearanceOptionView SpawnOption(Transform root,
            CharacterAppearanceOptionView template, Sprite icon, string displayName, bool unlocked,
            bool selected, bool isNone, System.Action clicked)
        {
            // A missing grid or template spawns nothing. The caller gets null, and no card is
            // tracked for later clearing.
            if (root == null || template == null)
            {
                return null;
            }

            var option = Instantiate(template, root);
            // Templates can be kept inactive in the scene, and the copy inherits that state, so it
            // is activated explicitly.
            option.gameObject.SetActive(true);
            option.Configure(icon, displayName, unlocked, selected, isNone, clicked);
            // Tracked so ClearOptions can destroy the card on the next rebuild.
            spawnedOptions.Add(option);
            return option;
        }

        private void RequestSkinSelection(CharacterSkinDefinition skin, CharacterAppearanceOptionView option)
        {
            // Clicking a locked card or the already selected one does nothing, so no carousel
            // animation starts.
            if (!IsUnlocked(skin) || skin == selectedSkin)
            {
                return;
            }

            var cardTransform = option != null ? option.transform as RectTransform : null;
            // When the carousel accepts the click and returns true, the selection is left to the
            // callback it was given. Otherwise the skin is selected at once.
            if (skinCarousel != null &&
                skinCarousel.AnimateClickedSelection(cardTransform, () => SelectSkin(skin)))
            {
                return;
            }

            SelectSkin(skin);
        }

        private void SelectSkin(CharacterSkinDefinition skin)
        {
            // Also rejects null, because IsUnlocked is false for null. This covers both the
            // carousel path and the relative-step path.
            if (!IsUnlocked(skin))
            {
                return;
            }

            selectedSkin = skin;
            // unlock: false keeps the choice in memory only. Only ConfirmSelection commits it.
            CharacterAppearanceSelection.SetSkin(skin.Id, unlock: false);
            // The full rebuild re-centres the cyclic order around the new skin.
            RebuildOptionGrids();
            RefreshPreview();
        }

        private void SelectOutfit(CharacterOutfitSlot slot, CharacterOutfitDefinition outfit)
        {
            // Null is allowed here and means "none", stored as an empty id. Only a real outfit
            // that is locked is refused.
            if (outfit != null && !IsUnlocked(outfit))
            {
                return;
            }

            if (slot == CharacterOutfitSlot.Hat)
            {
                selectedHat = outfit;
            }
            else
            {
                selectedClothing = outfit;
            }

            CharacterAppearanceSelection.SetOutfit(slot, outfit != null ? outfit.Id : string.Empty,
                unlock: false);
            RebuildOptionGrids();
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            // When there is no skin sprite or no preview Image, the previous preview is left in
            // place and is not destroyed.
            if (selectedSkin?.Sprite == null || previewImage == null)
            {
                return;
            }

            // The previous composed sprite and texture are released before new ones are made, so
            // repeated selections do not pile up runtime objects.
            DestroyPreview();
            // Keep preview framing identical to the selectable skin cards.
            // Because every skin occupies the same padded canvas, the panel
            // can be switched without the body appearing larger or smaller.
            previewSprite = CharacterAppearanceComposer.ComposeExpanded(
                selectedSkin.Sprite, selectedClothing, selectedHat, false, out previewTexture);
            previewImage.sprite = previewSprite;
            // If composition returns null, the image is hidden rather than left showing an empty
            // sprite.
            previewImage.enabled = previewSprite != null;
            RefreshPreviewHands();
        }

        private void RefreshPreviewHands()
        {
            // Without a skin the hands fall back to white.
            var handColor = selectedSkin != null ? selectedSkin.HandColor : Color.white;
            RefreshPreviewHand(previewLeftHandImage, handColor);
            RefreshPreviewHand(previewRightHandImage, handColor);
        }

        private static void RefreshPreviewHand(Image hand, Color color)
        {
            if (hand == null)
            {
                return;
            }

            hand.color = color;
            // A hand Image is shown only when it has a sprite assigned. Only its tint is changed
            // here.
            hand.enabled = hand.sprite != null;
        }

        /// <summary>
        /// Runtime alternative to inspector wiring. It rebinds the carousel and recolours the hand
        /// images so they match the current skin.
        /// </summary>
        public void ConfigureSelectionPresentation(CharacterSkinCarousel valueSkinCarousel,
            CharacterAppearanceOptionView valueSkinOptionTemplate,
            Image valuePreviewLeftHandImage, Image valuePreviewRightHandImage)
        {
            skinCarousel = valueSkinCarousel;
            skinOptionTemplate = valueSkinOptionTemplate;
            previewLeftHandImage = valuePreviewLeftHandImage;
            previewRightHandImage = valuePreviewRightHandImage;
            skinCarousel?.Bind(this);
            RefreshPreviewHands();
        }

        public void RequestConfirmation()
        {
            if (selectedSkin == null)
            {
                return;
            }

            // The sanitized name is written back into the input, so the dialog and the field show
            // the same text.
            var resolvedName = ResolvePlayerName();
            if (playerNameInput != null)
            {
                playerNameInput.SetTextWithoutNotify(resolvedName);
            }

            if (confirmationDialog != null)
            {
                // ConfirmSelection is passed as the dialog's confirm action. Without a dialog the
                // selection is confirmed immediately.
                confirmationDialog.Show(resolvedName, ConfirmSelection, null);
            }
            else
            {
                ConfirmSelection();
            }
        }

        public void GenerateRandomName()
        {
            if (playerNameInput == null)
            {
                return;
            }

            // Random.Range with int bounds excludes the maximum, so the value is never negative.
            var generatedName = SelectRandomName(randomNameCandidates, playerNameInput.text,
                UnityEngine.Random.Range(0, int.MaxValue));
            if (!string.IsNullOrEmpty(generatedName))
            {
                playerNameInput.SetTextWithoutNotify(generatedName);
            }
        }

        /// <summary>
        /// Test seam for explicitly supplied names, duplicate configuration and reroll guarantees.
        /// </summary>
        public static string SelectRandomName(IReadOnlyList<string> candidates,
            string currentName, int randomValue)
        {
            // A null or empty pool, or one holding only blank entries, falls back to this built-in
            // name.
            if (candidates == null || candidates.Count == 0)
            {
                return "小黑";
            }

            var options = new List<string>(candidates.Count);
            string current = string.IsNullOrWhiteSpace(currentName)
                ? string.Empty
                : currentName.Trim();
            for (int i = 0; i < candidates.Count; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                string trimmed = candidate.Trim();
                // Duplicates are detected after trimming with case-sensitive string equality, so
                // "A" and " A" count once.
                if (!options.Contains(trimmed))
                {
                    options.Add(trimmed);
                }
            }

            if (options.Count == 0)
            {
                return "小黑";
            }

            // The current name is removed only when another option remains, so a reroll differs
            // from the displayed name. For candidates [" A","A","B"] with current "A", the options
            // end as [B], and B is returned for any randomValue.
            if (options.Count > 1)
            {
                options.Remove(current);
            }

            // PositiveModulo keeps negative test values in range. For options [X,Y,Z], randomValue
            // -1 picks Z.
            int selected = PositiveModulo(randomValue, options.Count);
            return options[selected];
        }

        private void ConfirmSelection()
        {
            // Repeated clicks while the transition runs are ignored here, as is a state with no
            // unlocked skin.
            if (selectedSkin == null || gameplayTransitionStarted)
            {
                return;
            }

            // The name is stored first. The input is then refreshed from the service, so it shows
            // whatever form the service kept.
            LocalLeaderboardService.SetPlayerName(ResolvePlayerName());
            if (playerNameInput != null)
            {
                playerNameInput.SetTextWithoutNotify(
                    LocalLeaderboardService.GetPlayerName(null));
            }

            CharacterAppearanceSelection.Confirm(selectedSkin.Id,
                selectedHat != null ? selectedHat.Id : string.Empty,
                selectedClothing != null ? selectedClothing.Id : string.Empty);

            // Outside play mode the transition view is skipped: the panel is hidden, then time and
            // input are restored and the scene loads at once.
            if (!Application.isPlaying)
            {
                if (panel != null)
                {
                    panel.SetActive(false);
                }
                FinishEnteringGameplay();
                LoadScene(gameplaySceneName);
                return;
            }

            // The scene is checked before the guard flag is set, so a missing scene logs an error
            // and leaves confirmation available for another try.
            if (!CanLoadScene(gameplaySceneName))
            {
                return;
            }

            gameplayTransitionStarted = true;
            confirmationDialog?.Hide();
            // The loading screen always looks up the skin with id "default", not the skin the
            // player chose. It gets no sprite when that skin or the catalog is missing.
            var loadingSkin = catalog != null
                ? catalog.FindSkin("default")
                : null;
            var promptFont = playerNameInput != null && playerNameInput.textComponent != null
                ? playerNameInput.textComponent.font
                : TMP_Settings.defaultFontAsset;
            // The left hand sprite is preferred, then the right one. BeginGameplaySceneTransition
            // is handed over, so time is restored and the scene loads only when the view invokes
            // it.
            CharacterAutoSaveTransitionView.Show(
                loadingSkin?.Sprite,
                previewLeftHandImage != null ? previewLeftHandImage.sprite
                    : previewRightHandImage != null ? previewRightHandImage.sprite : null,
                loadingSkin != null ? loadingSkin.HandColor : Color.black,
                promptFont,
                autoSaveHintMessage,
                AutoSaveHintFadeInDuration,
                AutoSaveHintVisibleDuration,
                BeginGameplaySceneTransition);
        }

        private void BeginGameplaySceneTransition()
        {
            FinishEnteringGameplay();
            LoadScene(gameplaySceneName);
        }

        public void ReturnToTitle()
        {
            confirmationDialog?.Hide();
            // This run hasn't been confirmed into gameplay; drop its temporary appearance choices.
            CharacterAppearanceSelection.ResetForNewRun();
            // Time and input are restored before leaving, since this screen paused them.
            FinishEnteringGameplay();
            LoadScene(titleSceneName);
        }

        public void ConfigureSceneFlow(Button valueReturnToTitleButton,
            string valueGameplaySceneName = "MainScene", string valueTitleSceneName = "Title")
        {
            returnToTitleButton = valueReturnToTitleButton;
            // Blank names are replaced with the built-in defaults rather than stored as blank.
            gameplaySceneName = string.IsNullOrWhiteSpace(valueGameplaySceneName)
                ? "MainScene"
                : valueGameplaySceneName;
            titleSceneName = string.IsNullOrWhiteSpace(valueTitleSceneName)
                ? "Title"
                : valueTitleSceneName;
        }

        private void LoadScene(string sceneName)
        {
            if (!CanLoadScene(sceneName))
            {
                return;
            }

            // Title-menu navigation is a real scene switch, not an overlay swap.
            SceneTransitionLoader.LoadScene(sceneName);
        }

        private bool CanLoadScene(string sceneName)
        {
            // CanStreamedLevelBeLoaded is false for scenes absent from Build Settings. Blank names
            // are rejected before that check.
            if (!string.IsNullOrWhiteSpace(sceneName) &&
                Application.CanStreamedLevelBeLoaded(sceneName))
            {
                return true;
            }

            // Logged with this component as context, so selecting the message highlights the view
            // in the editor.
            Debug.LogError($"[CharacterAppearanceSelectionView] Scene '{sceneName}' is not available in Build Settings.", this);
            return false;
        }

        private static void FinishEnteringGameplay()
        {
            GameplayInputGate.EnterGameplay();

            // The TimeController is preferred when it exists. Time.timeScale is set directly only
            // when it does not.
            if (TimeController.Instance != null)
            {
                TimeController.Instance.SetSpeed(1f);
            }
            else
            {
                Time.timeScale = 1f;
            }
        }

        private string ResolvePlayerName()
        {
            // Sanitizes the field's text, or the stored name when there is no field. Confirmation
            // and the dialog both use this same rule.
            return LocalLeaderboardService.SanitizePlayerName(
                playerNameInput != null
                    ? playerNameInput.text
                    : LocalLeaderboardService.GetPlayerName(null));
        }

        private static void PauseForCharacterSelection()
        {
            GameplayInputGate.EnterCharacterSelection();

            // Prefer the existing controller so future pause menus see a consistent game state.
            if (TimeController.Instance != null)
            {
                // Speed 0 pauses the game while the panel is open. FinishEnteringGameplay undoes
                // it with speed 1 through the same controller or timeScale.
                TimeController.Instance.SetSpeed(0f);
            }
            else
            {
                Time.timeScale = 0f;
            }
        }

        private void PreparePlayerNameInput()
        {
            if (playerNameInput == null)
            {
                return;
            }

            // Limits the field to 20 characters on a single line. The stored name is then loaded
            // without firing change listeners.
            playerNameInput.characterLimit = 20;
            playerNameInput.lineType = TMP_InputField.LineType.SingleLine;
            playerNameInput.SetTextWithoutNotify(LocalLeaderboardService.GetPlayerName(null));
        }

        private Button FindButtonInChildren(string buttonName)
        {
            var buttons = GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                // Returns the first exact name match in hierarchy order, or null.
                if (buttons[i] != null && buttons[i].name == buttonName)
                {
                    return buttons[i];
                }
            }

            return null;
        }

        private CharacterSkinDefinition FindFirstUnlockedSkin()
        {
            if (catalog == null)
            {
                return null;
            }

            for (int i = 0; i < catalog.Skins.Count; i++)
            {
                var skin = catalog.Skins[i];
                if (IsUnlocked(skin))
                {
                    return skin;
                }
            }

            return null;
        }

        /// <summary>
        /// Null is never unlocked. Otherwise a skin counts as unlocked when it is unlocked by
        /// default or recorded under the Skin category.
        /// </summary>
        private static bool IsUnlocked(CharacterSkinDefinition skin)
        {
            return skin != null && (skin.UnlockedByDefault ||
                CompendiumUnlockService.IsUnlocked(CompendiumCategory.Skin, skin.Id));
        }

        private static bool IsUnlocked(CharacterOutfitDefinition outfit)
        {
            return outfit != null && (outfit.UnlockedByDefault || CompendiumUnlockService.IsUnlocked(
                CompendiumCategory.Outfit, outfit.Id));
        }

        private void HandleUnlocked(CompendiumCategory category, string id)
        {
            // Other unlock categories cannot change this panel, so they are ignored.
            if (category != CompendiumCategory.Skin && category != CompendiumCategory.Outfit)
            {
                return;
            }

            // Keep modal selection work free: only visible panels need live discovery refreshes.
            if (panel != null && panel.activeInHierarchy)
            {
                // Repopulating keeps the current choices when they are still unlocked and adds
                // cards for the newly unlocked items.
                Populate();
            }
        }

        private void ClearOptions()
        {
            for (int i = 0; i < spawnedOptions.Count; i++)
            {
                if (spawnedOptions[i] != null)
                {
                    // Destroy is deferred, but the list is cleared now, so the next rebuild tracks
                    // only its new cards.
                    Destroy(spawnedOptions[i].gameObject);
                }
            }

            spawnedOptions.Clear();
        }

        private static void RebuildLayout(Transform root)
        {
            // Only RectTransforms take part in UI layout, so a plain Transform root is skipped.
            if (root is RectTransform rectTransform)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            }
        }

        private void DestroyPreview()
        {
            if (previewSprite != null)
            {
                Destroy(previewSprite);
            }

            if (previewTexture != null)
            {
                Destroy(previewTexture);
            }

            previewSprite = null;
            previewTexture = null;
        }

        private readonly List<CharacterAppearanceOptionView> spawnedOptions =
            new List<CharacterAppearanceOptionView>();
        /// <summary>
        /// Keyed by the source sprite for the component's whole lifetime. Rebuilds reuse padded
        /// sprites instead of creating a new texture on every click.
        /// </summary>
        private readonly Dictionary<Sprite, RuntimeSkinSlotSprite> skinSlotSpriteCache =
            new Dictionary<Sprite, RuntimeSkinSlotSprite>();

        private Sprite GetSkinSlotDisplaySprite(Sprite source)
        {
            if (source == null)
            {
                return null;
            }

            if (skinSlotSpriteCache.TryGetValue(source, out var cached))
            {
                return cached.Sprite;
            }

            var displaySprite = CreateSkinSlotDisplaySprite(source, out var displayTexture);
            // A failed composition, or one that returns the source itself, falls back to the
            // source and is not cached, so it is tried again on the next rebuild.
            if (displaySprite == null || displaySprite == source || displayTexture == null)
            {
                return source;
            }

            skinSlotSpriteCache.Add(source, new RuntimeSkinSlotSprite
            {
                Sprite = displaySprite,
                Texture = displayTexture
            });
            return displaySprite;
        }

        public static Sprite CreateSkinSlotDisplaySprite(Sprite source, out Texture2D texture)
        {
            texture = null;
            if (source == null)
            {
                return null;
            }

            // Sizes are rounded from the sprite rect and kept at least 1 pixel.
            int sourceWidth = Mathf.Max(1, Mathf.RoundToInt(source.rect.width));
            int sourceHeight = Mathf.Max(1, Mathf.RoundToInt(source.rect.height));
            int paddedWidth = sourceWidth + SkinSlotPaddingPerSide * 2;
            int paddedHeight = sourceHeight + SkinSlotPaddingPerSide * 2;
            // No overlay layers are added. The padded canvas size and the original size are passed
            // on, which gives every card the same margin around its skin.
            return SpriteOverlayComposer.Compose(
                source,
                System.Array.Empty<SpriteOverlayLayer>(),
                out texture,
                "SkinSlotDisplay",
                0,
                false,
                null,
                new Vector2Int(paddedWidth, paddedHeight),
                new Vector2Int(sourceWidth, sourceHeight));
        }

        private void DestroySkinSlotSpriteCache()
        {
            // Both the sprite and its backing texture are destroyed, because each was created at
            // runtime for a card.
            foreach (var cached in skinSlotSpriteCache.Values)
            {
                if (cached?.Sprite != null)
                {
                    Destroy(cached.Sprite);
                }

                if (cached?.Texture != null)
                {
                    Destroy(cached.Texture);
                }
            }

            skinSlotSpriteCache.Clear();
        }

        /// <summary>
        /// Keeps each runtime sprite with its texture so both can be released together.
        /// </summary>
        private sealed class RuntimeSkinSlotSprite
        {
            public Sprite Sprite;
            public Texture2D Texture;
        }
    }
}
