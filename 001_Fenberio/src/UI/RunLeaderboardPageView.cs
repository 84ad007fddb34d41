/*
 * Shows the local leaderboard as a scrollable list of pooled rows, highlighting and centring the
 * current run, and owns the damage tooltip that row icons open. RecordAndPopulate saves the
 * finished run through LocalLeaderboardService and then calls Populate with the reloaded ranking.
 * Populate hides the tooltip and updates the labels. It then hides every row, clones extra rows
 * from a template when needed, shows one row per entry, and resizes and scrolls the content. Every
 * pooled row is linked to this page through SetPage, both when bound and when cloned. The rows
 * array only grows.
 */
using System;
using System.Collections.Generic;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Leaderboard Page View")]
    public sealed class RunLeaderboardPageView : MonoBehaviour
    {
        public const int MaximumRows = 7;

        #region Fields

        [SerializeField]
        private TMP_Text titleLabel;

        [SerializeField]
        private TMP_Text currentRankLabel;

        [SerializeField]
        private TMP_Text emptyLabel;

        [SerializeField]
        private RunLeaderboardRowView[] rows;

        [SerializeField]
        private RunDamageTooltipView tooltip;

        [SerializeField]
        [Min(1f)]
        [Tooltip("本局记录在排行榜列表中的放大倍数。")]
        private float currentRunRowScale = 1.25f;

        [SerializeField]
        private ScrollRect scrollRect;

        [SerializeField]
        private RectTransform rowsContent;

        [SerializeField]
        private RunLeaderboardRowView rowTemplate;

        /// <summary>
        /// Passed to LocalLeaderboardService.GetPlayerName as the fallback name.
        /// </summary>
        [SerializeField]
        [Tooltip("本地排行榜默认玩家名。已保存的开局名称优先。")]
        private string fallbackPlayerName = "小黑";

        #endregion

        #region Properties

        public TMP_Text TitleLabel => titleLabel;

        public TMP_Text CurrentRankLabel => currentRankLabel;

        public TMP_Text EmptyLabel => emptyLabel;

        public RunLeaderboardRowView[] Rows => rows;

        public RunDamageTooltipView Tooltip => tooltip;

        public ScrollRect ScrollRect => scrollRect;

        public RectTransform RowsContent => rowsContent;

        #endregion

        #region Public Methods

        public void ConfigureReferences(TMP_Text valueTitleLabel,
            TMP_Text valueCurrentRankLabel,
            TMP_Text valueEmptyLabel,
            RunLeaderboardRowView[] valueRows,
            RunDamageTooltipView valueTooltip)
        {
            titleLabel = valueTitleLabel;
            currentRankLabel = valueCurrentRankLabel;
            emptyLabel = valueEmptyLabel;
            rows = valueRows;
            tooltip = valueTooltip;
            // BindRows runs here so rows assigned from code get this page as well.
            BindRows();
        }

        public void ConfigureScrolling(ScrollRect valueScrollRect,
            RectTransform valueRowsContent,
            RunLeaderboardRowView valueRowTemplate)
        {
            scrollRect = valueScrollRect;
            rowsContent = valueRowsContent;
            rowTemplate = valueRowTemplate;
        }

        /// <summary>
        /// The entry is written before the ranking is reloaded, so the current run is already in
        /// the list when entryId is looked up.
        /// </summary>
        public void RecordAndPopulate(string entryId,
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            string playerName = LocalLeaderboardService.GetPlayerName(fallbackPlayerName);
            LocalLeaderboardService.RecordOrUpdate(entryId, playerName, settlement, statistics);
            Populate(LocalLeaderboardService.LoadRankedEntries(), entryId);
        }

        public void Populate(IReadOnlyList<LocalLeaderboardEntry> entries, string currentEntryId)
        {
            BindRows();
            // The tooltip is closed before rows are rebound, so it cannot stay anchored to a row
            // that now shows another entry.
            tooltip?.Hide();
            int count = entries != null ? entries.Count : 0;
            // The result is used as a one-based rank, where zero or less means the entry was not
            // found. Entry index 0 therefore matches rank 1.
            int highlightRowIndex = LocalLeaderboardService.FindRank(entries, currentEntryId);

            if (titleLabel != null)
            {
                titleLabel.text = $"本地排行榜  ({count})";
            }

            if (emptyLabel != null)
            {
                emptyLabel.gameObject.SetActive(count == 0);
                emptyLabel.text = "暂无本地结算记录";
            }

            if (currentRankLabel != null)
            {
                // The rank label appears only when the current entry is in the list. Its text
                // shows the rank, the player name and the days survived.
                currentRankLabel.gameObject.SetActive(highlightRowIndex > 0);
                if (highlightRowIndex > 0)
                {
                    LocalLeaderboardEntry currentEntry = entries[highlightRowIndex - 1];
                    currentRankLabel.text = $"本局排名 #{highlightRowIndex}   " +
                        currentEntry.PlayerName + "   " +
                        $"撑过 {currentEntry.DayReached} 天";
                }
            }

            // Hiding all rows first leaves clones and rows beyond the new count inactive, so the
            // height sum below skips them.
            HideRows();
            EnsureRowCapacity(count);
            // An empty list returns here without resizing or scrolling.
            if (count == 0 || rows == null || rows.Length == 0)
            {
                return;
            }

            for (int index = 0; index < count; index++)
            {
                ShowRow(index, entries[index], index + 1, index + 1 == highlightRowIndex);
            }

            // The rank is already one-based. A value of 0 or less scrolls to the top.
            RebuildAndScrollToRank(highlightRowIndex);
        }

        public void ShowTooltip(RectTransform anchor,
            LocalLeaderboardDamageSource source,
            string displayNameOverride = null)
        {
            tooltip?.Show(anchor, source, displayNameOverride);
        }

        public void HideTooltip()
        {
            tooltip?.Hide();
        }

        #endregion

        #region Private Methods

        private void ShowRow(int rowIndex, LocalLeaderboardEntry entry, int rank, bool isCurrentRun)
        {
            RunLeaderboardRowView row = rows[rowIndex];
            if (row == null)
            {
                return;
            }

            row.Show(entry, rank, isCurrentRun, currentRunRowScale);
        }

        private void HideRows()
        {
            if (rows == null)
            {
                return;
            }

            for (int index = 0; index < rows.Length; index++)
            {
                rows[index]?.Hide();
            }
        }

        /// <summary>
        /// Grows the pool to requiredCount by cloning rowTemplate, or the first row when no
        /// template is set, under rowsContent or the template's parent. Clones are appended
        /// inactive at unit scale and named by position. Example: 7 rows and 9 entries add
        /// LeaderboardRow8 and LeaderboardRow9. With no template the pool stays unchanged.
        /// </summary>
        private void EnsureRowCapacity(int requiredCount)
        {
            if (requiredCount <= 0)
            {
                return;
            }

            BindRows();
            if (rows != null && rows.Length >= requiredCount)
            {
                return;
            }

            RunLeaderboardRowView template = rowTemplate;
            if (template == null && rows != null && rows.Length > 0)
            {
                template = rows[0];
            }

            if (template == null)
            {
                return;
            }

            Transform parent = rowsContent != null ? rowsContent : template.transform.parent;
            var createdRows = new List<RunLeaderboardRowView>(
                Mathf.Max(requiredCount, rows != null ? rows.Length : 0));
            if (rows != null)
            {
                createdRows.AddRange(rows);
            }

            while (createdRows.Count < requiredCount)
            {
                RunLeaderboardRowView row = Instantiate(template, parent);
                row.name = $"LeaderboardRow{createdRows.Count + 1}";
                row.transform.localScale = Vector3.one;
                row.gameObject.SetActive(false);
                // Clones are linked to this page, just as BindRows does for existing rows.
                row.SetPage(this);
                createdRows.Add(row);
            }

            rows = createdRows.ToArray();
        }

        /// <summary>
        /// Sizes the content to the active rows and centres the one-based rank in the viewport as
        /// far as scrolling allows.
        /// </summary>
        private void RebuildAndScrollToRank(int rank)
        {
            if (scrollRect == null || rowsContent == null)
            {
                return;
            }

            VerticalLayoutGroup layoutGroup = rowsContent.GetComponent<VerticalLayoutGroup>();
            float spacing = layoutGroup != null ? layoutGroup.spacing : 0f;
            float padding = layoutGroup != null ? layoutGroup.padding.top : 0f;
            float bottomPadding = layoutGroup != null ? layoutGroup.padding.bottom : 0f;
            // Heights include each row's localScale, because rect height leaves scale out.
            // Example: padding 10 and 10, spacing 5, and rows of 40 and 50 (scaled 1.25) give 20 +
            // 90 + 5 = 115.
            float totalHeight = padding + bottomPadding;
            int activeRowCount = 0;
            for (int index = 0; index < rows.Length; index++)
            {
                RunLeaderboardRowView row = rows[index];
                if (row == null || !row.gameObject.activeSelf)
                {
                    continue;
                }

                RectTransform rowRect = row.transform as RectTransform;
                if (activeRowCount > 0)
                {
                    totalHeight += spacing;
                }

                totalHeight += rowRect.rect.height * rowRect.localScale.y;
                activeRowCount++;
            }

            rowsContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rowsContent);

            if (rank <= 0 || rank > rows.Length)
            {
                scrollRect.verticalNormalizedPosition = 1f;
                return;
            }

            RectTransform viewport = scrollRect.viewport;
            if (viewport == null)
            {
                return;
            }

            float maxScroll = Mathf.Max(0f, rowsContent.rect.height - viewport.rect.height);
            // This is the top padding, plus full height and spacing for each row above, plus half
            // the target row. Example: padding 10, rows of 40, spacing 5 and rank 2 give 10 + 45 +
            // 20 = 75.
            float rowCenter = padding;
            for (int index = 0; index < rank; index++)
            {
                RectTransform rowRect = rows[index].transform as RectTransform;
                float rowHeight = rowRect.rect.height * rowRect.localScale.y;
                if (index == rank - 1)
                {
                    rowCenter += rowHeight * 0.5f;
                }
                else
                {
                    rowCenter += rowHeight + spacing;
                }
            }

            // Half the viewport is subtracted to centre the row, and the result is clamped between
            // 0 and the content's overflow. Example: 75 with a 100-high viewport becomes 25.
            float targetScroll = Mathf.Clamp(rowCenter - viewport.rect.height * 0.5f, 0f, maxScroll);
            Vector2 position = rowsContent.anchoredPosition;
            position.y = targetScroll;
            rowsContent.anchoredPosition = position;
        }

        /// <summary>
        /// Gathers row views under rowsContent or this object, inactive ones included, only when
        /// the pool is empty. It links every row to this page on each call.
        /// </summary>
        private void BindRows()
        {
            if (rows == null || rows.Length == 0)
            {
                Transform searchRoot = rowsContent != null ? rowsContent : transform;
                rows = searchRoot.GetComponentsInChildren<RunLeaderboardRowView>(true);
            }

            for (int index = 0; index < rows.Length; index++)
            {
                rows[index]?.SetPage(this);
            }
        }

        /// <summary>
        /// Deactivating the page also closes any open tooltip.
        /// </summary>
        private void OnDisable()
        {
            tooltip?.Hide();
        }

        #endregion
    }
}
