/*
 * Renders one local leaderboard entry as a reusable row. Show fills the rank, name and day labels,
 * tints and enlarges the row for the current run, and hands each damage source to a fixed pool of
 * icon slots. Hide closes tooltips, hides icons, resets the scale and deactivates the row. The row
 * keeps a page reference that it shares with its icons by passing it into each icon's Show. That
 * reference is set by SetPage or found among the parents on the first Show, and any open page
 * tooltip is closed whenever the row is refilled, hidden or disabled. ConfigureReferences wires
 * the serialized fields from code.
 */
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Leaderboard Row View")]
    public sealed class RunLeaderboardRowView : MonoBehaviour
    {
        [SerializeField] private Image background;
        [SerializeField] private Color normalColor = new Color(0.17f, 0.145f, 0.1f, 0.92f);
        [SerializeField] private Color currentRunColor = new Color(0.42f, 0.31f, 0.1f, 0.98f);
        [SerializeField] private TMP_Text rankLabel;
        [SerializeField] private TMP_Text playerNameLabel;
        [SerializeField] private TMP_Text dayLabel;
        /// <summary>
        /// A fixed pool of icon slots. Sources beyond its length are dropped, unused slots are
        /// hidden, and null slots are skipped.
        /// </summary>
        [SerializeField] private RunLeaderboardDamageIconView[] damageSourceIcons;

        /// <summary>
        /// This may stay null. Every use is null-conditional, so without a page no tooltips are
        /// closed and icons receive a null page.
        /// </summary>
        private RunLeaderboardPageView page;

        public Image Background => background;
        public TMP_Text RankLabel => rankLabel;
        public TMP_Text PlayerNameLabel => playerNameLabel;
        public TMP_Text DayLabel => dayLabel;
        public RunLeaderboardDamageIconView[] DamageSourceIcons => damageSourceIcons;

        public void SetPage(RunLeaderboardPageView value)
        {
            page = value;
        }

        public void Show(LocalLeaderboardEntry entry, int rank, bool isCurrentRun, float currentRunScale)
        {
            // A null entry hides the row rather than leaving stale text from an earlier use.
            if (entry == null)
            {
                Hide();
                return;
            }

            // Resolved before the icons are populated, so that they receive the page reference.
            ResolvePage();
            gameObject.SetActive(true);
            // The current run's row can grow but never shrink: a currentRunScale of 0.8 gives 1
            // and 1.15 gives 1.15. Other rows are reset to 1 because rows are reused.
            transform.localScale = Vector3.one * (isCurrentRun ? Mathf.Max(1f, currentRunScale) : 1f);
            if (background != null)
            {
                background.color = isCurrentRun ? currentRunColor : normalColor;
            }

            if (rankLabel != null)
            {
                // The rank is shown as passed, for example 3 becomes "#3". It is not checked for
                // being positive.
                rankLabel.text = $"#{rank}";
            }

            if (playerNameLabel != null)
            {
                playerNameLabel.text = entry.PlayerName;
            }

            if (dayLabel != null)
            {
                dayLabel.text = $"{entry.DayReached} 天";
            }

            // The player name is forwarded so that player-kind sources can show it.
            PopulateDamageSources(entry.DamageSources, entry.PlayerName);
        }

        public void Hide()
        {
            // Tooltip and icons are cleared and the scale is reset before deactivation, so a
            // reused row starts from normal size.
            page?.HideTooltip();
            HideDamageSources();
            transform.localScale = Vector3.one;
            gameObject.SetActive(false);
        }

        public void ConfigureReferences(
            Image valueBackground,
            TMP_Text valueRankLabel,
            TMP_Text valuePlayerNameLabel,
            TMP_Text valueDayLabel,
            RunLeaderboardDamageIconView[] valueDamageSourceIcons)
        {
            background = valueBackground;
            rankLabel = valueRankLabel;
            playerNameLabel = valuePlayerNameLabel;
            dayLabel = valueDayLabel;
            damageSourceIcons = valueDamageSourceIcons;
        }

        private void PopulateDamageSources(
            System.Collections.Generic.IReadOnlyList<LocalLeaderboardDamageSource> sources,
            string playerName)
        {
            page?.HideTooltip();
            if (damageSourceIcons == null)
            {
                return;
            }

            // Example: 5 sources and 3 slots show 3 icons. Null sources count as 0, so every slot
            // is hidden.
            var source_count = sources != null
                ? Mathf.Min(sources.Count, damageSourceIcons.Length)
                : 0;
            for (var index = 0; index < damageSourceIcons.Length; index++)
            {
                var icon = damageSourceIcons[index];
                if (icon == null)
                {
                    continue;
                }

                if (index < source_count)
                {
                    // The null-forgiving operator holds because source_count is 0 when sources is
                    // null, so this branch is never reached then.
                    var source = sources![index];
                    // Only Player-kind sources receive the name; every other kind receives null.
                    icon.Show(
                        page,
                        source,
                        source.Kind == RunDamageSourceKind.Player ? playerName : null);
                }
                else
                {
                    icon.Hide();
                }
            }
        }

        private void HideDamageSources()
        {
            if (damageSourceIcons == null)
            {
                return;
            }

            for (var index = 0; index < damageSourceIcons.Length; index++)
            {
                damageSourceIcons[index]?.Hide();
            }
        }

        private void ResolvePage()
        {
            if (page == null)
            {
                // The true argument makes the search include inactive parents.
                page = GetComponentInParent<RunLeaderboardPageView>(true);
            }
        }

        private void OnDisable()
        {
            // Covers deactivation from outside Hide, such as a parent being turned off.
            page?.HideTooltip();
        }
    }
}
