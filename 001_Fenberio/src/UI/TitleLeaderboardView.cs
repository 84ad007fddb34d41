using Fenberio.Gameplay;
using Fenberio.Gameplay.Online;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Scene-owned title leaderboard shell. The two local and online page widgets are
    /// populated independently so cloud failure cannot affect best-local display.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Title Leaderboard View")]
    public sealed class TitleLeaderboardView : MonoBehaviour
    {
        [SerializeField]
        private Button localTabButton;
        [SerializeField]
        private Button globalTabButton;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private RunLeaderboardPageView localPage;
        [SerializeField]
        private RunGlobalLeaderboardPageView globalPage;

        /// <summary>
        /// Each increment invalidates online callbacks still in flight; a callback acts only if its
        /// captured value still matches.
        /// </summary>
        private int globalRequestVersion;

        /// <summary>Local-tab selection button.</summary>
        public Button LocalTabButton => localTabButton;

        /// <summary>Online-tab selection button.</summary>
        public Button GlobalTabButton => globalTabButton;

        /// <summary>Button that closes the leaderboard shell.</summary>
        public Button CloseButton => closeButton;

        /// <summary>Local presentation page.</summary>
        public RunLeaderboardPageView LocalPage => localPage;

        /// <summary>Online presentation page.</summary>
        public RunGlobalLeaderboardPageView GlobalPage => globalPage;

        /// <summary>True while the title-owned shell is visible.</summary>
        public bool IsOpen => gameObject.activeSelf;

        private void Awake()
        {
            // Listeners bind to the buttons present when Awake runs and stay bound while the shell
            // is hidden.
            localTabButton?.onClick.AddListener(ShowLocal);
            globalTabButton?.onClick.AddListener(ShowGlobal);
            closeButton?.onClick.AddListener(Close);
        }

        private void OnDestroy()
        {
            localTabButton?.onClick.RemoveListener(ShowLocal);
            globalTabButton?.onClick.RemoveListener(ShowGlobal);
            closeButton?.onClick.RemoveListener(Close);
        }

        private void OnDisable()
        {
            // Disabling the shell drops any pending online results.
            globalRequestVersion++;
        }

        /// <summary>Assigns scene-authored controls and presentation pages.</summary>
        public void ConfigureReferences(
            Button valueLocalTabButton,
            Button valueGlobalTabButton,
            Button valueCloseButton,
            RunLeaderboardPageView valueLocalPage,
            RunGlobalLeaderboardPageView valueGlobalPage)
        {
            localTabButton = valueLocalTabButton;
            globalTabButton = valueGlobalTabButton;
            closeButton = valueCloseButton;
            localPage = valueLocalPage;
            globalPage = valueGlobalPage;
        }

        /// <summary>Opens the shell on top, starting on the local tab.</summary>
        public void Open()
        {
            gameObject.SetActive(true);
            // Last sibling draws the shell above the other title UI.
            transform.SetAsLastSibling();
            ShowLocal();
        }

        /// <summary>Closes or hides the title-owned shell.</summary>
        public void Close()
        {
            globalRequestVersion++;
            gameObject.SetActive(false);
        }

        /// <summary>Shows only local history and cancels any pending online order.</summary>
        public void ShowLocal()
        {
            // Bumping the version stops a late online response from filling the hidden online
            // page.
            globalRequestVersion++;
            SetVisiblePage(showLocal: true);
            localPage?.Populate(LocalLeaderboardService.LoadRankedEntries(), null);
        }

        /// <summary>
        /// Shows the online page empty at once, then fills it with the requested entries
        /// and the current player's rank when they arrive.
        /// </summary>
        public void ShowGlobal()
        {
            SetVisiblePage(showLocal: false);
            // The version is captured after the increment, so only callbacks from this call can
            // pass the check.
            int requestVersion = ++globalRequestVersion;
            string playerId = OnlineLeaderboardProvider.CurrentPlayerId;
            // Shows an empty page at once so entries from an earlier open are not visible while
            // loading; rank -1 means no rank yet.
            globalPage?.Populate(Array.Empty<GlobalLeaderboardEntry>(), playerId, -1);

            OnlineLeaderboardProvider.GetTopEntries((bool success, IReadOnlyList<GlobalLeaderboardEntry> entries) =>
            {
                if (!IsCurrentGlobalRequest(requestVersion))
                    return;
                if (!success)
                {
                    // On failure the page is cleared rather than keeping older entries.
                    globalPage?.Populate(Array.Empty<GlobalLeaderboardEntry>(), playerId, -1);
                    return;
                }

                // Entries appear first without a rank; the rank is requested only after a
                // successful fetch and then repopulates the same entries.
                globalPage?.Populate(entries, playerId, -1);
                OnlineLeaderboardProvider.GetCurrentPlayerRank(rank =>
                {
                    if (IsCurrentGlobalRequest(requestVersion))
                        globalPage?.Populate(entries, playerId, rank);
                });
            });
        }

        private void SetVisiblePage(bool showLocal)
        {
            if (localPage != null)
                localPage.gameObject.SetActive(showLocal);
            if (globalPage != null)
                globalPage.gameObject.SetActive(!showLocal);

            // The active tab's button is disabled, so only the other tab can be clicked.
            if (localTabButton != null)
                localTabButton.interactable = !showLocal;
            if (globalTabButton != null)
                globalTabButton.interactable = showLocal;
        }

        private bool IsCurrentGlobalRequest(int requestVersion)
        {
            // this != null uses Unity's destroyed-object check, so a callback arriving after
            // destruction does nothing.
            return this != null
                   && isActiveAndEnabled
                   && requestVersion == globalRequestVersion
                   && globalPage != null
                   && globalPage.gameObject.activeSelf;
        }
    }
}
