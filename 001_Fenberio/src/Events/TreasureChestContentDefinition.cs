/*
 * A ScriptableObject asset that describes one chest's content as an id, a display name and a list
 * of reward groups. Both text properties fall back to the asset's own name when their field is
 * blank, while InitializeNew and OnValidate trim the fields and fill in defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// Defines the complete independent content of one treasure chest.
    /// </summary>
    [CreateAssetMenu(
        fileName = "TreasureChestContent",
        menuName = "Fenberio/事件/宝箱内容配置")]
    public sealed class TreasureChestContentDefinition : ScriptableObject
    {
        [SerializeField, Tooltip("宝箱内容的唯一标识，用于局内流程配置和资产命名。")]
        private string contentId = "chest_content";

        [SerializeField] private string displayName = "宝箱内容";

        [SerializeField,
         Tooltip("每个宝箱从所有有效组中等概率随机一组，并生成该组内的全部奖励。")]
        private List<TreasureChestRewardGroup> rewardGroups = new List<TreasureChestRewardGroup>();

        /// <summary>
        /// A blank id resolves to the asset's name rather than the "chest_content" default that
        /// InitializeNew and OnValidate write.
        /// </summary>
        public string ContentId => string.IsNullOrWhiteSpace(contentId) ? name : contentId.Trim();
        public string DisplayName =>
            string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public IReadOnlyList<TreasureChestRewardGroup> RewardGroups => rewardGroups;
        /// <summary>
        /// True as soon as one non-null group reports a valid reward. A null list, an empty list,
        /// or a list of only null or invalid groups gives false.
        /// </summary>
        public bool HasValidReward
        {
            get
            {
                if (rewardGroups == null) return false;
                for (int index = 0; index < rewardGroups.Count; index++)
                {
                    if (rewardGroups[index] != null && rewardGroups[index].HasValidReward)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// contentId is assigned first because a blank name copies the resolved id. Example: id "
        /// gold " with name "" gives contentId "gold" and displayName "gold".
        /// </summary>
        public void InitializeNew(string id, string contentName)
        {
            contentId = string.IsNullOrWhiteSpace(id) ? "chest_content" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(contentName) ? contentId : contentName.Trim();
        }

        /// <summary>
        /// The groups are copied into a fresh list, so later changes to the caller's collection do
        /// not reach this asset. Null gives an empty list.
        /// </summary>
        public void ReplaceRewardGroups(IEnumerable<TreasureChestRewardGroup> groups)
        {
            rewardGroups = groups == null
                ? new List<TreasureChestRewardGroup>()
                : new List<TreasureChestRewardGroup>(groups);
        }

        private void OnValidate()
        {
            contentId = string.IsNullOrWhiteSpace(contentId) ? "chest_content" : contentId.Trim();
            displayName = string.IsNullOrWhiteSpace(displayName) ? contentId : displayName.Trim();
            // Keeps the list non-null so RewardGroups never exposes null after validation.
            rewardGroups ??= new List<TreasureChestRewardGroup>();
        }
    }
}
