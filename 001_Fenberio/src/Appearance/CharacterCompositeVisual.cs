/*
 * Holds serializable skin and outfit entries whose public properties each read from a separate
 * configuration asset when one is referenced, and otherwise from the inline fields stored beside
 * it. Callers read only the properties, so an entry built with the asset constructor and an entry
 * carrying inline data look the same from outside. The inline fallback applies a few rules of its
 * own: outfit scale has a floor, the composite-pivot flag needs the clothing slot, and back-sprite
 * inclusion is stored inverted.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Appearance
{
    [System.Serializable]
    public sealed class CharacterSkinDefinition
    {
        /// <summary>
        /// When this reference is set, every public property reads from it and the inline fields
        /// are ignored; Unity's null comparison also treats a destroyed asset as missing, which
        /// switches the entry back to its inline data.
        /// </summary>
        [SerializeField, Tooltip("独立的皮肤配置资产。旧内嵌数据仅在该引用为空时作为兼容回退。")]
        private CharacterSkinAsset asset;
        [SerializeField, Tooltip("不包含帽子和衣服的角色基础图片。")]
        private Sprite sprite;
        [SerializeField, Tooltip("角色向世界 Z+ 方向移动时使用的背面素材。")]
        private Sprite backSprite;
        [SerializeField, Tooltip("选择该皮肤后应用到角色 Visual Animator 的控制器。")]
        private RuntimeAnimatorController animatorController;
        [SerializeField, Tooltip("进入局内并应用该皮肤时，同时设置角色左手和右手的颜色。")]
        private Color handColor = Color.black;
        [SerializeField, ColorUsage(true, true), Tooltip("进入局内并应用该皮肤时，写入角色运行时材质实例的 _OutlineColor。")]
        private Color outlineColor = Color.white;
        [SerializeField, Tooltip("启用后，新存档无需额外条件即可选择该皮肤。")]
        private bool unlockedByDefault;
        [SerializeField, Tooltip("皮肤在图鉴和解锁提示中显示的稀有度。")]
        private Fenberio.Compendium.CompendiumRarity rarity;
        [SerializeField, TextArea(3, 6), Tooltip("皮肤的主题、风格和背景说明。")]
        private string description;
        [SerializeField, TextArea(2, 5), Tooltip("向玩家说明该皮肤如何解锁。")]
        private string unlockDescription;
        [SerializeField, Tooltip("皮肤的唯一标识，供存档、图鉴和 GM 指令引用。")]
        private string id = "skin";
        [SerializeField, Tooltip("角色选择界面和图鉴中显示的皮肤名称。")]
        private string displayName = "皮肤";

        /// <summary>
        /// The parameterless constructor keeps the type creatable by Unity serialization, with the
        /// inline defaults above in effect.
        /// </summary>
        public CharacterSkinDefinition() { }

        /// <summary>
        /// Passing null here gives an entry that reports the inline defaults, such as the id "skin"
        /// and black hands.
        /// </summary>
        public CharacterSkinDefinition(CharacterSkinAsset asset)
        {
            this.asset = asset;
        }

        /// <summary>
        /// This is evaluated on every property read rather than cached, so each property follows
        /// the asset reference as it currently stands.
        /// </summary>
        private bool UsesLegacyData => asset == null;

        public CharacterSkinAsset Asset => asset;
        /// <summary>
        /// With the asset set, the inline id is never read, so editing it has no effect on that
        /// entry.
        /// </summary>
        public string Id => UsesLegacyData ? id : asset.Id;
        public string DisplayName => UsesLegacyData ? displayName : asset.DisplayName;
        public Sprite Sprite => UsesLegacyData ? sprite : asset.Sprite;
        public Sprite BackSprite => UsesLegacyData ? backSprite : asset.BackSprite;
        public RuntimeAnimatorController AnimatorController => UsesLegacyData ? animatorController : asset.AnimatorController;
        public Color HandColor => UsesLegacyData ? handColor : asset.HandColor;
        public Color OutlineColor => UsesLegacyData ? outlineColor : asset.OutlineColor;
        public bool UnlockedByDefault => UsesLegacyData ? unlockedByDefault : asset.UnlockedByDefault;
        public Fenberio.Compendium.CompendiumRarity Rarity => UsesLegacyData ? rarity : asset.Rarity;
        public string Description => UsesLegacyData ? description : asset.Description;
        public string UnlockDescription => UsesLegacyData ? unlockDescription : asset.UnlockDescription;
    }

    [System.Serializable]
    public sealed class CharacterOutfitDefinition
    {
        [SerializeField, Tooltip("独立的帽子或衣服配置资产。旧内嵌数据仅在该引用为空时作为兼容回退。")]
        private CharacterOutfitAsset asset;
        [SerializeField, Tooltip("决定该装扮显示在帽子层还是衣服层。")]
        private CharacterOutfitSlot slot;
        [SerializeField, Tooltip("角色面向镜头时合成到基础皮肤上的透明装扮图片。")]
        private Sprite sprite;
        [SerializeField, Tooltip("角色背对镜头时使用的装扮图片；未配置时继续使用正面装扮 Sprite。")]
        private Sprite backSprite;
        [SerializeField, Tooltip("装扮中心在角色画布中的归一化坐标；(0.5, 0.5) 表示位于角色 Sprite 中心。")]
        private Vector2 normalizedPosition = new Vector2(0.5f, 0.5f);
        [SerializeField, Tooltip("装扮相对自身 Sprite 原始大小的合成缩放倍率。")]
        private float scale = 1f;
        [SerializeField, Tooltip("开启后，合成结果使用当前朝向衣服 Sprite 的轴心；关闭时继续使用角色皮肤 Sprite 的轴心。")]
        private bool useClothingPivotAsCompositePivot;
        [SerializeField, Tooltip("开启后，该装扮只参与角色正面合成，切换到背面 Sprite 时不会出现。")]
        private bool excludeFromBackSprite;
        [SerializeField, Tooltip("启用后，新存档无需额外条件即可选择该装扮。")]
        private bool unlockedByDefault;
        [SerializeField, Tooltip("装扮在图鉴和解锁提示中显示的稀有度。")]
        private Fenberio.Compendium.CompendiumRarity rarity;
        [SerializeField, TextArea(3, 6), Tooltip("装扮的主题、造型和背景说明。")]
        private string description;
        [SerializeField, TextArea(2, 5), Tooltip("向玩家说明该装扮如何解锁。")]
        private string unlockDescription;
        [SerializeField, Tooltip("装扮的唯一标识，供存档、图鉴和 GM 指令引用。")]
        private string id = "outfit";
        [SerializeField, Tooltip("角色选择界面和图鉴中显示的装扮名称。")]
        private string displayName = "装扮";

        public CharacterOutfitDefinition() { }

        public CharacterOutfitDefinition(CharacterOutfitAsset asset)
        {
            this.asset = asset;
        }

        private bool UsesLegacyData => asset == null;

        private bool UsesLegacyClothingData => UsesLegacyData && slot == CharacterOutfitSlot.Clothing;

        public CharacterOutfitAsset Asset => asset;
        public string Id => UsesLegacyData ? id : asset.Id;
        public string DisplayName => UsesLegacyData ? displayName : asset.DisplayName;
        /// <summary>
        /// Slot chooses the hat or clothing layer, and with inline data it also gates the pivot
        /// flag below.
        /// </summary>
        public CharacterOutfitSlot Slot => UsesLegacyData ? slot : asset.Slot;
        public Sprite Sprite => UsesLegacyData ? sprite : asset.Sprite;
        public Sprite BackSprite => UsesLegacyData ? backSprite : asset.BackSprite;
        public Vector2 NormalizedPosition => UsesLegacyData ? normalizedPosition : asset.NormalizedPosition;
        /// <summary>
        /// Inline scale has a floor of 0.01 so a zero or negative value cannot collapse the outfit:
        /// 0 becomes 0.01 and 2 stays 2. The asset's Scale is passed through here without that
        /// floor.
        /// </summary>
        public float Scale => UsesLegacyData ? Mathf.Max(0.01f, scale) : asset.Scale;
        /// <summary>
        /// With inline data the flag only counts for the clothing slot, so a hat with it ticked
        /// still reports false; with an asset, the asset alone decides.
        /// </summary>
        public bool UseClothingPivotAsCompositePivot => UsesLegacyData
            ? slot == CharacterOutfitSlot.Clothing && useClothingPivotAsCompositePivot
            : asset.UseClothingPivotAsCompositePivot;
        /// <summary>
        /// The inline field is stored as an exclusion and is negated here, so leaving
        /// excludeFromBackSprite unticked means the outfit is also composed on the back sprite.
        /// </summary>
        public bool ComposeOnBackSprite => UsesLegacyData ? !excludeFromBackSprite : asset.ComposeOnBackSprite;
        public bool UnlockedByDefault => UsesLegacyData ? unlockedByDefault : asset.UnlockedByDefault;
        public Fenberio.Compendium.CompendiumRarity Rarity => UsesLegacyData ? rarity : asset.Rarity;
        public string Description => UsesLegacyData ? description : asset.Description;
        public string UnlockDescription => UsesLegacyData ? unlockDescription : asset.UnlockDescription;
    }
}
