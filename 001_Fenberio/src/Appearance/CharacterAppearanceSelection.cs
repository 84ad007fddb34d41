/*
 * Keeps the current skin, hat and clothing ids and a confirmed flag as static state shared by
 * menus and the run start. Setters look up the default catalog, store the matched definition's
 * canonical Id rather than the caller's text, can record an unlock, and raise Changed. Confirm
 * applies a full selection and then raises Changed and Confirmed. EnsureDefaults performs a
 * one-time PlayerPrefs migration: if the old generic "skin" or "outfit" entry was unlocked, every
 * catalog id with the matching prefix is unlocked. It then fills in the first skin when the stored
 * id matches none.
 */
using Fenberio.Compendium;
using UnityEngine;
using System;

namespace Fenberio.Appearance
{
    /// <summary>保存局外界面当前选择，并通过命令式接口统一校验和更新装扮。</summary>
    public static class CharacterAppearanceSelection
    {
        /// <summary>
        /// Once PlayerPrefs holds a non-zero value under this key, the migration never runs again
        /// for that PlayerPrefs store.
        /// </summary>
        private const string UniqueIdUnlockMigrationKey =
            "Fenberio.Appearance.UniqueIdUnlockMigration.V1";

        /// <summary>
        /// A single Confirm call can raise Changed up to four times, three times from the inner
        /// setters and once more itself, before Confirmed fires.
        /// </summary>
        public static event Action Changed;
        public static event Action Confirmed;

        /// <summary>
        /// An empty string means nothing is selected. A stored value is always a definition's Id,
        /// never a display name.
        /// </summary>
        public static string SkinId { get; private set; } = string.Empty;
        public static string HatId { get; private set; } = string.Empty;
        public static string ClothingId { get; private set; } = string.Empty;
        public static bool IsConfirmed { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so statics and event
        /// subscribers left over from an earlier play session are cleared even when domain reload
        /// is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            SkinId = string.Empty;
            HatId = string.Empty;
            ClothingId = string.Empty;
            IsConfirmed = false;
            Changed = null;
            Confirmed = null;
        }

        /// <summary>确保选中“默认”皮肤；角色皮肤始终保留一个可用值。</summary>
        public static void EnsureDefaults(CharacterAppearanceCatalog catalog = null)
        {
            if (catalog == null)
            {
                catalog = CharacterAppearanceCatalog.LoadDefault();
            }

            // An absent or empty catalog skips both the migration and the default skin, leaving
            // SkinId unchanged.
            if (catalog == null || catalog.Skins.Count == 0)
            {
                return;
            }

            MigrateLegacyDuplicateIdUnlocks(catalog);

            // An empty or unknown SkinId falls back to the first catalog skin; no Changed event is
            // raised for this.
            if (catalog.FindSkin(SkinId) == null)
            {
                SkinId = catalog.Skins[0].Id;
            }
        }

        private static void MigrateLegacyDuplicateIdUnlocks(CharacterAppearanceCatalog catalog)
        {
            if (PlayerPrefs.GetInt(UniqueIdUnlockMigrationKey, 0) != 0)
            {
                return;
            }

            // Only the generic ids "skin" and "outfit" are checked. For example, an unlocked
            // "skin" leads to unlocking "skin_red" and "skin_blue", but not a skin whose id lacks
            // the "skin_" prefix.
            bool hadLegacySkinUnlock = CompendiumUnlockService.IsUnlocked(
                CompendiumCategory.Skin,
                "skin");
            bool hadLegacyOutfitUnlock = CompendiumUnlockService.IsUnlocked(
                CompendiumCategory.Outfit,
                "outfit");
            if (hadLegacySkinUnlock)
            {
                for (int index = 0; index < catalog.Skins.Count; index++)
                {
                    string id = catalog.Skins[index]?.Id;
                    if (!string.IsNullOrWhiteSpace(id) &&
                        id.StartsWith("skin_", StringComparison.OrdinalIgnoreCase))
                    {
                        CompendiumUnlockService.Unlock(
                            CompendiumCategory.Skin,
                            id);
                    }
                }
            }
            if (hadLegacyOutfitUnlock)
            {
                for (int index = 0; index < catalog.Outfits.Count; index++)
                {
                    string id = catalog.Outfits[index]?.Id;
                    if (!string.IsNullOrWhiteSpace(id) &&
                        id.StartsWith("outfit_", StringComparison.OrdinalIgnoreCase))
                    {
                        CompendiumUnlockService.Unlock(
                            CompendiumCategory.Outfit,
                            id);
                    }
                }
            }
            // The flag is written even when neither legacy unlock existed, so catalog entries
            // added later are never migrated. Save flushes it right away.
            PlayerPrefs.SetInt(UniqueIdUnlockMigrationKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>按标识或名称选择皮肤，并记录新存档的解锁状态。</summary>
        public static bool SetSkin(string idOrName, bool unlock = true)
        {
            // The catalog is reloaded on each call. When it is missing, every skin request fails
            // and returns false.
            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            CharacterSkinDefinition skin = catalog != null ? catalog.FindSkin(idOrName) : null;
            if (skin == null)
            {
                return false;
            }

            // The canonical Id replaces the query, so selecting by display name stores the id.
            SkinId = skin.Id;
            if (unlock)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Skin, skin.Id);
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>按槽位选择帽子或衣服；空标识或 none 表示不装备该槽位。</summary>
        public static bool SetOutfit(
            CharacterOutfitSlot slot,
            string idOrName,
            bool unlock = true)
        {
            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            // Blank or "none" clears the slot without a lookup and returns true, even when no
            // catalog exists.
            bool needsLookup = !string.IsNullOrWhiteSpace(idOrName) &&
                !string.Equals(idOrName, "none", StringComparison.OrdinalIgnoreCase);
            CharacterOutfitDefinition outfit = needsLookup && catalog != null
                ? catalog.FindOutfit(idOrName, slot)
                : null;
            // An unknown name returns false, leaves both slots unchanged and raises no event.
            if (needsLookup && outfit == null)
            {
                return false;
            }

            // Any slot other than Hat writes ClothingId.
            if (slot == CharacterOutfitSlot.Hat)
            {
                HatId = outfit != null ? outfit.Id : string.Empty;
            }
            else
            {
                ClothingId = outfit != null ? outfit.Id : string.Empty;
            }

            if (unlock && outfit != null)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Outfit, outfit.Id);
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>确认该局角色选择，空装备标识显式表示未装备。</summary>
        public static void Confirm(string skinId, string hatId, string clothingId)
        {
            // EnsureDefaults runs first, so a blank or unknown skinId leaves a valid current or
            // first skin in place. SetSkin's false result is ignored.
            EnsureDefaults(null);
            if (!string.IsNullOrWhiteSpace(skinId))
            {
                SetSkin(skinId, true);
            }
            // A blank or "none" hat or clothing id clears that slot. An unknown id keeps the
            // previous value because SetOutfit returns false without changing it.
            SetOutfit(CharacterOutfitSlot.Hat, hatId, true);
            SetOutfit(CharacterOutfitSlot.Clothing, clothingId, true);
            IsConfirmed = true;

            Changed?.Invoke();
            Confirmed?.Invoke();
        }

        /// <summary>
        /// 直接以首个皮肤和未装备状态确认角色。
        /// 设计原因：装扮界面已移除时，开局仍需要复用同一确认事件链初始化局内角色。
        /// </summary>
        /// <returns>目录中存在皮肤并完成确认时返回 true。</returns>
        public static bool ConfirmDefaultAppearance()
        {
            var catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null || catalog.Skins.Count == 0) return false;
            // This runs the migration, but the first skin is then forced regardless of the current
            // SkinId. Slots are cleared directly, so only the skin is unlocked.
            EnsureDefaults(catalog);
            var skin = catalog.Skins[0];
            if (skin == null || string.IsNullOrWhiteSpace(skin.Id)) return false;
            SkinId = skin.Id;
            HatId = string.Empty;
            ClothingId = string.Empty;
            IsConfirmed = true;
            CompendiumUnlockService.Unlock(CompendiumCategory.Skin, skin.Id);
            Changed?.Invoke();
            Confirmed?.Invoke();
            return true;
        }

        /// <summary>
        /// Only the flag is cleared; the ids remain, so the next run starts from the previous
        /// selection, and no event is raised.
        /// </summary>
        public static void ResetForNewRun()
        {
            IsConfirmed = false;
        }
    }
}
