/*
 * Fills the end-of-run summary with the total damage, a per-source damage breakdown and the
 * achievements unlocked in the run. Populate writes all the content, and PlayDamageAnimations then
 * starts the bar growth, so callers run them in that order. The breakdown uses the serialized bar
 * rows when any exist, with every bar scaled against the largest shown damage. Otherwise it falls
 * back to a plain multi-line text label.
 */
using System.Collections.Generic;
using System.Text;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Damage Summary View")]
    public sealed class RunDamageSummaryView : MonoBehaviour
    {
        /// <summary>
        /// Caps the breakdown at ten entries in both the bar layout and the text layout. Sources
        /// past the cap are not shown.
        /// </summary>
        public const int MaximumRows = 10;

        [SerializeField] private TMP_Text totalDamageLabel;
        [SerializeField] private TMP_Text damageBreakdownLabel;
        [SerializeField] private RunDamageRowView[] damageRows;
        [SerializeField] private TMP_Text achievementTitleLabel;
        [SerializeField] private TMP_Text achievementListLabel;
        [Header("Damage Bars")]
        [SerializeField, Min(1f), Tooltip("伤害条每秒增长的像素数。所有条使用相同速度，较短的条会更早停止。")]
        private float damageBarPixelsPerSecond = 360f;
        [SerializeField] private Color playerDamageColor = new Color(0.25f, 0.68f, 1f, 1f);
        [SerializeField] private Color homeDamageColor = new Color(1f, 0.58f, 0.20f, 1f);
        [SerializeField] private Color otherFriendlyDamageColor = new Color(0.74f, 0.44f, 0.96f, 1f);
        /// <summary>
        /// Plant sources cycle through this palette in the order they appear.
        /// </summary>
        [SerializeField] private Color[] plantDamageColors = new[]
        {
            new Color(0.35f, 0.82f, 0.42f, 1f),
            new Color(0.20f, 0.78f, 0.76f, 1f),
            new Color(0.95f, 0.78f, 0.24f, 1f),
            new Color(0.96f, 0.42f, 0.35f, 1f),
            new Color(0.66f, 0.48f, 0.95f, 1f),
            new Color(0.96f, 0.50f, 0.76f, 1f),
        };

        public TMP_Text TotalDamageLabel => totalDamageLabel;
        public TMP_Text DamageBreakdownLabel => damageBreakdownLabel;
        public RunDamageRowView[] DamageRows => damageRows;
        public TMP_Text AchievementTitleLabel => achievementTitleLabel;
        public TMP_Text AchievementListLabel => achievementListLabel;

        public void ConfigureReferences(
            TMP_Text valueTotalDamageLabel,
            TMP_Text valueDamageBreakdownLabel,
            RunDamageRowView[] valueDamageRows,
            TMP_Text valueAchievementTitleLabel,
            TMP_Text valueAchievementListLabel)
        {
            totalDamageLabel = valueTotalDamageLabel;
            damageBreakdownLabel = valueDamageBreakdownLabel;
            damageRows = valueDamageRows;
            achievementTitleLabel = valueAchievementTitleLabel;
            achievementListLabel = valueAchievementListLabel;
        }

        public void Populate(
            RunStatisticsSnapshot statistics,
            IReadOnlyList<RunAchievementDefinition> achievements)
        {
            PopulateStatistics(statistics);
            PopulateAchievements(achievements);
        }

        public void PlayDamageAnimations()
        {
            if (damageRows == null)
            {
                return;
            }
            // Forcing a canvas update first gives the bar tracks their laid-out widths, which each
            // row reads when its animation starts.
            Canvas.ForceUpdateCanvases();
            for (int index = 0; index < damageRows.Length; index++)
            {
                RunDamageRowView row = damageRows[index];
                // Rows that Populate hid, or rows under an inactive parent, are skipped, since a
                // coroutine cannot start on an inactive object.
                if (row != null && row.gameObject.activeInHierarchy)
                {
                    row.PlayAnimation();
                }
            }
        }

        private void PopulateStatistics(RunStatisticsSnapshot statistics)
        {
            if (statistics == null)
            {
                // A null snapshot leaves the damage section untouched, while Populate still writes
                // the achievements.
                return;
            }
            if (totalDamageLabel != null)
            {
                totalDamageLabel.text = "总伤害：" + FormatDamage(statistics.TotalDamage);
            }
            // Without a breakdown label, the rest of this method is skipped, bar rows included.
            if (damageBreakdownLabel == null)
            {
                return;
            }
            if (statistics.DamageBreakdown.Count == 0)
            {
                // With no damage sources, every bar is hidden and the label shows a placeholder
                // message instead.
                HideDamageRows();
                damageBreakdownLabel.gameObject.SetActive(true);
                damageBreakdownLabel.text = "暂无伤害记录";
                return;
            }
            int count = Mathf.Min(MaximumRows, statistics.DamageBreakdown.Count);
            if (damageRows != null && damageRows.Length > 0)
            {
                damageBreakdownLabel.gameObject.SetActive(false);
                // The maximum covers only the entries that will be shown, so the longest visible
                // bar spans the full track. Example: damages 120, 60 and 30 give fractions 1, 0.5
                // and 0.25.
                float maximumDamage = 0f;
                for (int index = 0; index < count; index++)
                {
                    maximumDamage = Mathf.Max(
                        maximumDamage,
                        statistics.DamageBreakdown[index].Damage);
                }
                int plantIndex = 0;
                for (int index = 0; index < damageRows.Length; index++)
                {
                    RunDamageRowView row = damageRows[index];
                    if (row == null)
                    {
                        continue;
                    }
                    // Entries are matched to row slots by index, so a null slot skips its entry
                    // rather than shifting later entries up.
                    if (index < count)
                    {
                        RunDamageBreakdown sourceRow = statistics.DamageBreakdown[index];
                        row.Show(
                            sourceRow,
                            maximumDamage,
                            ResolveDamageColor(sourceRow, plantIndex),
                            damageBarPixelsPerSecond);
                        // Only plant entries advance the palette index. With the six default
                        // colours, the seventh plant reuses the first colour, and players or homes
                        // never use up a colour.
                        if (sourceRow.Kind == RunDamageSourceKind.Plant)
                        {
                            plantIndex++;
                        }
                    }
                    else
                    {
                        row.Hide();
                    }
                }
                return;
            }
            // Text fallback when no bar rows are configured: one line per source, with the name
            // and the formatted damage.
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < count; index++)
            {
                RunDamageBreakdown row = statistics.DamageBreakdown[index];
                if (index > 0) builder.AppendLine();
                builder.Append(row.DisplayName).Append("  ").Append(FormatDamage(row.Damage));
            }
            damageBreakdownLabel.text = builder.ToString();
        }

        private void PopulateAchievements(IReadOnlyList<RunAchievementDefinition> achievements)
        {
            // A null list counts as empty. The title count includes any null entries, which the
            // list below skips.
            int count = achievements != null ? achievements.Count : 0;
            if (achievementTitleLabel != null)
            {
                achievementTitleLabel.text = $"本局新解锁成就（{count}）";
            }
            if (achievementListLabel == null)
            {
                return;
            }
            if (count == 0)
            {
                achievementListLabel.text = "本局没有触发新成就";
                return;
            }
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < count; index++)
            {
                RunAchievementDefinition achievement = achievements[index];
                if (achievement == null) continue;
                // A separator is added only after something has been written, so skipped null
                // entries leave no blank lines.
                if (builder.Length > 0) builder.AppendLine();
                builder.Append("◆ ").Append(achievement.DisplayName);
                // The description is appended only when it has visible text, so entries without
                // one show just the name.
                if (!string.IsNullOrWhiteSpace(achievement.Description))
                {
                    builder.Append("：").Append(achievement.Description);
                }
            }
            achievementListLabel.text = builder.ToString();
        }

        private void HideDamageRows()
        {
            if (damageRows == null)
            {
                return;
            }
            for (int index = 0; index < damageRows.Length; index++)
            {
                damageRows[index]?.Hide();
            }
        }

        private Color ResolveDamageColor(RunDamageBreakdown row, int plantColorIndex)
        {
            if (row == null)
            {
                return otherFriendlyDamageColor;
            }
            switch (row.Kind)
            {
                case RunDamageSourceKind.Player:
                    return playerDamageColor;
                case RunDamageSourceKind.Home:
                    return homeDamageColor;
                case RunDamageSourceKind.Plant:
                    // Abs and modulo keep any index inside the palette. An empty or missing
                    // palette falls back to a fixed green.
                    return plantDamageColors != null && plantDamageColors.Length > 0
                        ? plantDamageColors[Mathf.Abs(plantColorIndex) % plantDamageColors.Length]
                        : new Color(0.35f, 0.82f, 0.42f, 1f);
                default:
                    return otherFriendlyDamageColor;
            }
        }

        private static string FormatDamage(float value)
        {
            // Negative values show as 0, and at most one decimal is kept: 12.34 becomes 12.3 and
            // 12 stays 12.
            return Mathf.Max(0f, value).ToString("0.#");
        }
    }
}
