/*
 * Fills a scrollable global leaderboard list from a list of entries and brings the current
 * player's row into view. Populate does all the work in order: it binds the row views, finds the
 * current player by id, and updates the title, empty and rank labels. It then hides every row,
 * clones more rows when the list outgrows the pool, and shows one row per entry, enlarging the
 * player's row. Last, it resizes the content and scrolls. The rows array is the shared state; it
 * only grows, and rows past the current entry count stay hidden.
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
    [AddComponentMenu("Fenberio/UI/Run Global Leaderboard Page View")]
    public sealed class RunGlobalLeaderboardPageView : MonoBehaviour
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
        private RunGlobalLeaderboardRowView[] rows;

        [SerializeField]
        private ScrollRect scrollRect;

        [SerializeField]
        private RectTransform rowsContent;

        [SerializeField]
        private RunGlobalLeaderboardRowView rowTemplate;

        #endregion

        #region Properties

        public TMP_Text TitleLabel => titleLabel;

        public TMP_Text CurrentRankLabel => currentRankLabel;

        public TMP_Text EmptyLabel => emptyLabel;

        /// <summary>
        /// Passed to every row's Show, which clamps it to at least 1; the scroll math below reads
        /// the resulting scaled height.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("当前玩家所在行在榜单中的放大倍数。")]
        private float currentPlayerScale = 1.25f;

        #endregion

        #region Public Methods

        /// <summary>
        /// Entries are taken to be in rank order, since each row's rank is its index plus one.
        /// currentPlayerRank only feeds the rank label when the player is not in entries, and -1
        /// means no rank is known.
        /// </summary>
        public void Populate(IReadOnlyList<GlobalLeaderboardEntry> entries,
            string currentPlayerId,
            int currentPlayerRank = -1)
        {
            BindRows();

            int entryCount = entries != null ? entries.Count : 0;
            int highlightRowIndex = FindCurrentPlayerIndex(entries, currentPlayerId);
            UpdateTitleAndCurrentRank(entryCount, highlightRowIndex, currentPlayerId, currentPlayerRank);

            // Hiding first makes clones start hidden and keeps rows left over from a longer
            // earlier list out of the height sum, which only counts active rows.
            HideRows();
            EnsureRowCapacity(entryCount);

            if (entryCount == 0 || rows == null || rows.Length == 0)
            {
                ScrollToTop();
                return;
            }

            for (int index = 0; index < entryCount; index++)
            {
                ShowRow(index, entries[index], index + 1, index == highlightRowIndex);
            }

            // Adding one turns the zero-based index into a rank; a player not found gives 0, which
            // scrolls to the top.
            RebuildAndScrollToRank(highlightRowIndex + 1);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the index of the first non-null entry whose PlayerId matches by exact ordinal
        /// comparison, or -1 for null entries, a blank id or no match.
        /// </summary>
        private static int FindCurrentPlayerIndex(IReadOnlyList<GlobalLeaderboardEntry> entries,
            string currentPlayerId)
        {
            if (entries == null || string.IsNullOrWhiteSpace(currentPlayerId))
            {
                return -1;
            }

            for (int index = 0; index < entries.Count; index++)
            {
                if (entries[index] != null &&
                    string.Equals(entries[index].PlayerId, currentPlayerId, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// The rank label is shown whenever it is assigned, and its text comes from the first case
        /// that holds. If the player is in the list, it shows the list position. Failing that, an
        /// id with a positive currentPlayerRank shows that rank marked as outside the top 50. An id
        /// alone shows a not-yet-ranked message, and with no id it shows a not-connected message.
        /// </summary>
        private void UpdateTitleAndCurrentRank(int count,
            int highlightRowIndex,
            string currentPlayerId,
            int currentPlayerRank)
        {
            if (titleLabel != null)
            {
                titleLabel.text = $"全球排行榜  ({count})";
            }

            if (emptyLabel != null)
            {
                bool hasNoEntries = count == 0;
                emptyLabel.gameObject.SetActive(hasNoEntries);
                emptyLabel.text = "暂无全球榜单数据";
            }

            if (currentRankLabel == null)
            {
                return;
            }

            if (highlightRowIndex >= 0)
            {
                currentRankLabel.gameObject.SetActive(true);
                currentRankLabel.text = $"你的全球排名 #{highlightRowIndex + 1}";
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentPlayerId) && currentPlayerRank > 0)
            {
                currentRankLabel.gameObject.SetActive(true);
                currentRankLabel.text = $"你的全球排名 #{currentPlayerRank}  未入前50";
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentPlayerId))
            {
                currentRankLabel.gameObject.SetActive(true);
                currentRankLabel.text = "暂未入榜，请先完成一局游戏";
                return;
            }

            currentRankLabel.gameObject.SetActive(true);
            currentRankLabel.text = "暂未连接到全球榜单";
        }

        private void ShowRow(int rowIndex,
            GlobalLeaderboardEntry entry,
            int rank,
            bool isCurrentPlayer)
        {
            RunGlobalLeaderboardRowView row = rows[rowIndex];
            if (row == null)
            {
                return;
            }

            row.Show(entry, rank, isCurrentPlayer, currentPlayerScale);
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
        /// template is set, under rowsContent or the template's parent. Existing rows keep their
        /// order, and clones are appended inactive at unit scale. With no template the pool is left
        /// unchanged. Example: 7 rows and 10 entries appends GlobalLeaderboardRow8 to
        /// GlobalLeaderboardRow10.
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

            RunGlobalLeaderboardRowView template = rowTemplate;
            if (template == null && rows != null && rows.Length > 0)
            {
                template = rows[0];
            }

            if (template == null)
            {
                return;
            }

            Transform parent = rowsContent != null ? rowsContent : template.transform.parent;
            var createdRows = new List<RunGlobalLeaderboardRowView>(
                Mathf.Max(requiredCount, rows != null ? rows.Length : 0));
            if (rows != null)
            {
                createdRows.AddRange(rows);
            }

            while (createdRows.Count < requiredCount)
            {
                RunGlobalLeaderboardRowView row = Instantiate(template, parent);
                row.name = $"GlobalLeaderboardRow{createdRows.Count + 1}";
                row.transform.localScale = Vector3.one;
                row.gameObject.SetActive(false);
                createdRows.Add(row);
            }

            rows = createdRows.ToArray();
        }

        /// <summary>
        /// Sizes the content to the visible rows, then centres the row of the given one-based rank
        /// in the viewport as far as scrolling allows. Ranks outside 1 to rows.Length scroll to the
        /// top.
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
            // Heights are summed by hand with each row's localScale, because a rect's height
            // leaves out its scale. Example: padding 10 top and bottom, spacing 5, and rows of 40,
            // 50 (scaled 1.25) and 40 give 20 + 130 + 10 = 160.
            float totalHeight = padding + bottomPadding;
            int activeRowCount = 0;
            for (int index = 0; index < rows.Length; index++)
            {
                RunGlobalLeaderboardRowView row = rows[index];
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
            // Forcing the update makes the rect sizes read below reflect the new height in this
            // frame.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rowsContent);

            if (rank <= 0 || rank > rows.Length)
            {
                ScrollToTop();
                return;
            }

            RectTransform viewport = scrollRect.viewport;
            if (viewport == null)
            {
                return;
            }

            float maxScroll = Mathf.Max(0f, rowsContent.rect.height - viewport.rect.height);
            // rowCenter becomes the distance from the content top to the target row's centre.
            // Example: padding 10, rows of 40, spacing 5 and rank 3 give 10 + 45 + 45 + 20 = 120.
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

            // Subtracting half the viewport centres the row: a 200-high viewport turns 120 into
            // 20, which is then clamped between 0 and the content's overflow.
            float targetScroll = Mathf.Clamp(rowCenter - viewport.rect.height * 0.5f, 0f, maxScroll);
            Vector2 position = rowsContent.anchoredPosition;
            position.y = targetScroll;
            rowsContent.anchoredPosition = position;
        }

        private void ScrollToTop()
        {
            if (scrollRect != null)
            {
                scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Only fills an empty pool, taking every row view under rowsContent or this object,
        /// inactive ones included.
        /// </summary>
        private void BindRows()
        {
            if (rows == null || rows.Length == 0)
            {
                Transform searchRoot = rowsContent != null ? rowsContent : transform;
                rows = searchRoot.GetComponentsInChildren<RunGlobalLeaderboardRowView>(true);
            }
        }

        #endregion
    }
}
