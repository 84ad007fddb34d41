/*
 * Holds the skin and outfit lists that the appearance code looks up, and gives one shared instance
 * loaded from Resources. Each added asset is wrapped in a new definition and appended. Removal
 * deletes every entry that wraps the given asset. Lookups scan in list order, skip null entries,
 * and return the first definition whose Id or display name matches after trimming and ignoring
 * case, so an earlier entry shadows a later one with the same text. Outfit lookups can also be
 * limited to one slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>用于保存角色可用皮肤和装扮的全局资产，并暴露统一的查找和创建接口。</summary>
    [CreateAssetMenu(fileName = "CharacterAppearanceCatalog", menuName = "Fenberio/角色外观/角色外观目录")]
    public sealed class CharacterAppearanceCatalog : ScriptableObject
    {
        /// <summary>
        /// Path inside a Resources folder, without extension; LoadDefault returns null when no
        /// catalog asset is stored there.
        /// </summary>
        private const string DefaultResourcePath = "Catalogs/CharacterAppearanceCatalog";

        /// <summary>
        /// Entries can be null after editing in the Inspector, which is why every lookup and
        /// enumeration checks for null.
        /// </summary>
        [SerializeField, Tooltip("角色选择界面中可用的全部基础皮肤。")]
        private List<CharacterSkinDefinition> skins = new List<CharacterSkinDefinition>();

        [SerializeField, Tooltip("角色选择界面中可用的全部帽子和衣服。")]
        private List<CharacterOutfitDefinition> outfits = new List<CharacterOutfitDefinition>();

        /// <summary>获取目录中维护的全部皮肤定义。</summary>
        public IReadOnlyList<CharacterSkinDefinition> Skins => skins;

        /// <summary>获取目录中维护的全部帽子和衣服定义。</summary>
        public IReadOnlyList<CharacterOutfitDefinition> Outfits => outfits;

        /// <summary>向目录中添加一个皮肤资产；无效资产会被忽略。</summary>
        public void AddSkin(CharacterSkinAsset asset)
        {
            if (asset == null)
            {
                return;
            }

            // Nothing checks for duplicates, so adding the same asset twice gives two entries;
            // lookups return the first of them.
            skins.Add(new CharacterSkinDefinition(asset));
        }

        /// <summary>向目录中添加一个装扮资产；无效资产会被忽略。</summary>
        public void AddOutfit(CharacterOutfitAsset asset)
        {
            if (asset == null)
            {
                return;
            }

            outfits.Add(new CharacterOutfitDefinition(asset));
        }

        /// <summary>从目录移除指定皮肤资产，返回是否实际移除了匹配条目。</summary>
        public bool RemoveSkin(CharacterSkinAsset asset)
        {
            if (asset == null)
            {
                return false;
            }

            // RemoveAll removes every entry wrapping this asset, not just the first one. Null
            // entries give a null Asset that never equals the non-null argument, so they stay in
            // the list.
            return skins.RemoveAll(definition => definition?.Asset == asset) > 0;
        }

        /// <summary>从目录移除指定装扮资产，返回是否实际移除了匹配条目。</summary>
        public bool RemoveOutfit(CharacterOutfitAsset asset)
        {
            if (asset == null)
            {
                return false;
            }

            // Same rule as RemoveSkin: all matching outfit entries go, null entries stay, and the
            // result is true if at least one entry was removed.
            return outfits.RemoveAll(definition => definition?.Asset == asset) > 0;
        }

        /// <summary>
        /// 从 Resources 加载当前默认的角色外观目录。
        /// 设计原因：角色选择界面和装扮编辑窗口共享同一份数据，避免两端维护不同列表。
        /// </summary>
        /// <returns>默认角色外观目录；未创建时返回 null。</returns>
        public static CharacterAppearanceCatalog LoadDefault()
        {
            return Resources.Load<CharacterAppearanceCatalog>(DefaultResourcePath);
        }

        /// <summary>按标识或显示名称查找皮肤定义；无法匹配时返回空。</summary>
        public CharacterSkinDefinition FindSkin(string idOrName)
        {
            // A null, empty or blank query returns null without scanning, so an empty selected id
            // never matches a skin.
            if (string.IsNullOrWhiteSpace(idOrName))
            {
                return null;
            }

            for (int index = 0; index < skins.Count; index++)
            {
                CharacterSkinDefinition definition = skins[index];
                if (definition == null)
                {
                    continue;
                }

                // The Id is tried before the display name, but the list order decides which entry
                // wins: the first entry matching either field is returned.
                if (EqualsId(definition.Id, idOrName) ||
                    EqualsId(definition.DisplayName, idOrName))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>按槽位和名称查找装扮定义，保证帽子与衣服按各自配额匹配。</summary>
        public CharacterOutfitDefinition FindOutfit(string idOrName, CharacterOutfitSlot slot)
        {
            // A case-insensitive "none" means an empty slot and returns null. It is compared
            // without trimming, so " none " goes on to a normal search.
            if (string.IsNullOrWhiteSpace(idOrName) ||
                string.Equals(idOrName, "none", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            for (int index = 0; index < outfits.Count; index++)
            {
                CharacterOutfitDefinition definition = outfits[index];
                // Outfits in another slot are skipped, so a hat and a piece of clothing can share
                // a name without one being found for the other slot.
                if (definition == null || definition.Slot != slot)
                {
                    continue;
                }

                if (EqualsId(definition.Id, idOrName) ||
                    EqualsId(definition.DisplayName, idOrName))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>按名称查找任意装扮定义，供历史 GM 和图鉴调用方使用。</summary>
        public CharacterOutfitDefinition FindOutfit(string idOrName)
        {
            // Unlike the slot overload, this one does not treat "none" as special; it searches for
            // it like any other name across all slots.
            if (string.IsNullOrWhiteSpace(idOrName))
            {
                return null;
            }

            for (int index = 0; index < outfits.Count; index++)
            {
                CharacterOutfitDefinition definition = outfits[index];
                if (definition == null)
                {
                    continue;
                }

                if (EqualsId(definition.Id, idOrName) ||
                    EqualsId(definition.DisplayName, idOrName))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>按目录顺序枚举指定槽位的全部装扮定义。</summary>
        public IEnumerable<CharacterOutfitDefinition> EnumerateOutfits(CharacterOutfitSlot slot)
        {
            // This is a lazy iterator. The list is read only while the caller enumerates, so it
            // reflects the contents at that time.
            for (int index = 0; index < outfits.Count; index++)
            {
                CharacterOutfitDefinition definition = outfits[index];
                if (definition != null && definition.Slot == slot)
                {
                    yield return definition;
                }
            }
        }

        private static bool EqualsId(string left, string right)
        {
            // Both sides are trimmed and compared ordinally, ignoring case; for example, "
            // Outfit_Hat " matches "outfit_hat".
            return string.Equals(
                left?.Trim(),
                right?.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
