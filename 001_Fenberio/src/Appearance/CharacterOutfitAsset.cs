/*
 * Stores one outfit's Inspector configuration: identity, slot, front and back sprites, placement
 * and scale on the character canvas, back-facing and pivot options, and compendium text. Getters
 * expose the raw fields, but Scale is clamped, UseClothingPivotAsCompositePivot also requires the
 * clothing slot, and the exclude flag is inverted into ComposeOnBackSprite. The composer reads
 * these values through outfit definitions to decide whether a layer is drawn, which sprite it
 * uses, where it sits, how large it is and, for clothing, the composite pivot.
 */
using Fenberio.Compendium;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>定义一个可绘制到角色上的帽子、衣服或同类装扮资产。</summary>
    [CreateAssetMenu(fileName = "CharacterOutfit", menuName = "Fenberio/角色外观/装扮")]
    public sealed class CharacterOutfitAsset : ScriptableObject
    {
        /// <summary>
        /// New assets all start with this id until it is edited; catalog lookups return the first
        /// match, so a duplicate id hides later entries.
        /// </summary>
        [SerializeField, Tooltip("装扮的唯一标识，供存档、图鉴和 GM 指令引用。")]
        private string id = "outfit";

        [SerializeField, Tooltip("角色选择界面和图鉴中显示的装扮名称。")]
        private string displayName = "装扮";

        [SerializeField, Tooltip("决定该装扮显示在帽子层还是衣服层。")]
        private CharacterOutfitSlot slot;

        [SerializeField, Tooltip("角色面向镜头时合成到基础皮肤上的透明装扮图片。")]
        private Sprite sprite;

        /// <summary>
        /// Used only on the back-facing path; when it is null, the composer draws the front sprite
        /// there instead.
        /// </summary>
        [SerializeField, Tooltip("角色背对镜头时使用的装扮图片；未配置时继续使用正面装扮 Sprite。")]
        private Sprite backSprite;

        /// <summary>
        /// This is the outfit's centre, not its corner: the composer subtracts half the display
        /// size from it to get the draw origin.
        /// </summary>
        [SerializeField, Tooltip("装扮中心在角色画布中的归一化坐标；(0.5, 0.5) 表示位于角色 Sprite 中心。")]
        private Vector2 normalizedPosition = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Read through Scale, which clamps zero or negative values to 0.01; the composer then
        /// multiplies it by 512 divided by the sprite's longest side.
        /// </summary>
        [SerializeField, Tooltip("装扮相对自身 Sprite 原始大小的合成缩放倍率。")]
        private float scale = 1f;

        /// <summary>
        /// Ignored on hats, because the getter also requires the clothing slot.
        /// </summary>
        [SerializeField, Tooltip("开启后，合成结果使用当前朝向衣服 Sprite 的轴心；关闭时继续使用角色皮肤 Sprite 的轴心。")]
        private bool useClothingPivotAsCompositePivot;

        /// <summary>
        /// When set, the outfit is dropped on back-facing compositions even if backSprite is
        /// assigned.
        /// </summary>
        [SerializeField, Tooltip("开启后，该装扮只参与角色正面合成，切换到背面 Sprite 时不会出现。")]
        private bool excludeFromBackSprite;

        [SerializeField, Tooltip("启用后，新存档无需额外条件即可选择该装扮。")]
        private bool unlockedByDefault;

        [SerializeField, Tooltip("装扮在图鉴和解锁提示中显示的稀有度。")]
        private CompendiumRarity rarity;

        [SerializeField, TextArea(3, 6), Tooltip("装扮的主题、造型和背景说明。")]
        private string description;

        [SerializeField, TextArea(2, 5), Tooltip("向玩家说明该装扮如何解锁。")]
        private string unlockDescription;

        /// <summary>获取用于存档和查找的稳定标识。</summary>
        public string Id => id;

        /// <summary>获取角色选择界面和图鉴中显示的名称。</summary>
        public string DisplayName => displayName;

        /// <summary>获取该装扮应装备到的槽位。</summary>
        public CharacterOutfitSlot Slot => slot;

        /// <summary>获取合成到角色上使用的装扮 Sprite。</summary>
        public Sprite Sprite => sprite;

        /// <summary>获取角色背对镜头时使用的装扮 Sprite；为空时继续使用正面 Sprite。</summary>
        public Sprite BackSprite => backSprite;

        /// <summary>获取装扮中心在角色合成画布中的归一化位置。</summary>
        public Vector2 NormalizedPosition => normalizedPosition;

        /// <summary>获取配置的装扮缩放倍率。</summary>
        public float Scale => Mathf.Max(0.01f, scale);

        /// <summary>装扮是否以自身轴心定义合成图本地坐标原点。</summary>
        public bool UseClothingPivotAsCompositePivot =>
            slot == CharacterOutfitSlot.Clothing && useClothingPivotAsCompositePivot;

        /// <summary>装扮是否参与角色背面 Sprite 的合成。</summary>
        public bool ComposeOnBackSprite => !excludeFromBackSprite;

        /// <summary>获取新存档是否默认可用。</summary>
        public bool UnlockedByDefault => unlockedByDefault;

        /// <summary>获取装扮稀有度。</summary>
        public CompendiumRarity Rarity => rarity;

        /// <summary>获取装扮说明。</summary>
        public string Description => description;

        /// <summary>获取解锁说明。</summary>
        public string UnlockDescription => unlockDescription;

        private bool IsClothing => slot == CharacterOutfitSlot.Clothing;
    }
}
