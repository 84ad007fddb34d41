/*
 * Stores one skin's Inspector configuration: id and display name, front and back base sprites, an
 * animator controller, hand and outline colours, a default-unlock flag, rarity and compendium
 * text. Each getter returns its field unchanged, with no clamping or fallback logic here. The
 * catalog wraps these assets in definitions, and the selection code stores their ids and records
 * unlocks by id.
 */
using Fenberio.Compendium;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>定义角色皮肤资产，包含选择界面显示信息和角色基础图片。</summary>
    [CreateAssetMenu(fileName = "CharacterSkin", menuName = "Fenberio/角色外观/皮肤")]
    public sealed class CharacterSkinAsset : ScriptableObject
    {
        /// <summary>
        /// New skin assets all start with this id until it is edited; catalog lookups return the
        /// first match, so a duplicate id hides later skins.
        /// </summary>
        [SerializeField, Tooltip("皮肤的唯一标识，供存档、图鉴和 GM 指令引用。")]
        private string id = "skin";

        [SerializeField, Tooltip("角色选择界面和图鉴中显示的皮肤名称。")]
        private string displayName = "皮肤";

        [SerializeField, Tooltip("不包含帽子和衣服的角色基础图片。")]
        private Sprite sprite;

        /// <summary>
        /// No fallback is applied here; the property returns null when nothing is assigned.
        /// </summary>
        [SerializeField, Tooltip("角色向世界 Z+ 方向移动时使用的背面素材。")]
        private Sprite backSprite;

        [SerializeField, Tooltip("选择该皮肤后应用到角色 Visual Animator 的控制器。")]
        private RuntimeAnimatorController animatorController;

        /// <summary>
        /// Defaults to opaque black.
        /// </summary>
        [SerializeField, Tooltip("进入局内并应用该皮肤时，同时设置角色左手和右手 SpriteRenderer 的颜色。")]
        private Color handColor = Color.black;

        /// <summary>
        /// With ColorUsage(true, true), the Inspector picker shows alpha and allows HDR values
        /// above 1, so the stored colour can be brighter than a plain colour field allows.
        /// </summary>
        [SerializeField, Tooltip("进入局内并应用该皮肤时，写入角色运行时材质实例的 _OutlineColor，不会修改共享材质资源。")]
        [ColorUsage(true, true)]
        private Color outlineColor = Color.white;

        [SerializeField, Tooltip("启用后，新存档无需额外条件即可选择该皮肤。")]
        private bool unlockedByDefault;

        [SerializeField, Tooltip("皮肤在图鉴和解锁提示中显示的稀有度。")]
        private CompendiumRarity rarity;

        [SerializeField, TextArea(3, 6), Tooltip("皮肤的主题、风格和背景说明。")]
        private string description;

        [SerializeField, TextArea(2, 5), Tooltip("向玩家说明该皮肤如何解锁。")]
        private string unlockDescription;

        /// <summary>获取用于存档和查找的稳定标识。</summary>
        public string Id => id;

        /// <summary>获取角色选择界面和图鉴中显示的名称。</summary>
        public string DisplayName => displayName;

        /// <summary>获取角色未装备帽子和衣服时使用的基础皮肤 Sprite。</summary>
        public Sprite Sprite => sprite;

        /// <summary>获取角色向世界 Z+ 方向朝向时使用的背面 Sprite；为空时沿用当前 Sprite。</summary>
        public Sprite BackSprite => backSprite;

        /// <summary>获取皮肤携带的角色动画控制器。</summary>
        public RuntimeAnimatorController AnimatorController => animatorController;

        /// <summary>获取进入局内时应用到角色左右手 SpriteRenderer 的颜色。</summary>
        public Color HandColor => handColor;

        /// <summary>获取进入局内时应用到角色运行时材质实例 _OutlineColor 的颜色。</summary>
        public Color OutlineColor => outlineColor;

        /// <summary>获取新存档是否默认可用。</summary>
        public bool UnlockedByDefault => unlockedByDefault;

        /// <summary>获取皮肤稀有度。</summary>
        public CompendiumRarity Rarity => rarity;

        /// <summary>获取皮肤说明。</summary>
        public string Description => description;

        /// <summary>获取解锁说明。</summary>
        public string UnlockDescription => unlockDescription;
    }
}
