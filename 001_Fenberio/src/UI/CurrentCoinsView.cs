/*
 * Shows the player's coin total on a label, the next loan payment, and a prepay button, and
 * briefly punch-scales the coin label when the total rises. OnEnable subscribes to day, loan and
 * button events, and BindInventory adds the inventory's Changed event; each of these routes into
 * Refresh. Update keeps polling until a player inventory is found or the economy singleton
 * changes. Refresh writes the coin text, then RefreshNextLoanPayment asks TryResolveDisplayedLoan
 * which loan to show. HandlePrepay raises a flag that makes Refresh return early while the prepay
 * runs, then refreshes once itself.
 */
using DG.Tweening;
using Fenberio.Combat;
using Fenberio.Economy;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Current Coins View")]
    public sealed class CurrentCoinsView : MonoBehaviour
    { [SerializeField] private TMP_Text valueLabel; [SerializeField] private string format = "金币 {0}";
        [SerializeField, Min(0f), Tooltip("获得金币时数字额外放大的强度。")] private float coinTextPunchScale = 0.2f;
        [SerializeField, Min(0.01f), Tooltip("获得金币时数字缩放 Punch 的持续时间。")] private float coinTextPunchDuration = 0.25f;
        [SerializeField, Tooltip("显示下一笔还款实际扣除的金币，格式固定为 -n。")]
        private TMP_Text nextLoanPaymentLabel;

        [SerializeField, Tooltip("CoinImage 下只包含背景和文字的提前还款按钮。")]
        private Button prepayButton;

        [SerializeField, Tooltip("固定显示为“提前还款n”，n 为本次还款金额。")]
        private TMP_Text prepayButtonLabel;

        /// <summary>
        /// hasDisplayedCoins stays false until the first Refresh after a label or inventory is
        /// bound, so that first write never counts as a gain and never punches.
        /// </summary>
        private CharacterInventory inventory; private Tween coinTextPunchTween; private Vector3 coinTextRestScale; private bool coinTextRestScaleCaptured; private int displayedCoins; private bool hasDisplayedCoins;
        private EconomyController observedEconomy;
        private bool suppressRefreshForPrepay;
        /// <summary>
        /// Stops any running punch before swapping labels so the old label is left at its rest
        /// scale; clearing the captured flag makes the new label's current scale its rest scale.
        /// </summary>
        public void Configure(TMP_Text label) { StopCoinTextPunch(); valueLabel = label; coinTextRestScaleCaptured = false; hasDisplayedCoins = false; CaptureCoinTextRestScale(); Refresh(); }
        private void OnEnable()
        { CaptureCoinTextRestScale(); TimeController.OnDayStarted += HandleDayStarted; RunDirector.DayConfigured += HandleDayConfigured; EconomyController.LoanCollected += HandleLoanCollected; EconomyController.LoanPrepaid += HandleLoanPrepaid; EconomyController.LoanCountdownChanged += HandleLoanCountdownChanged; if (prepayButton != null) prepayButton.onClick.AddListener(HandlePrepay); ResolveInventory(); observedEconomy = EconomyController.Instance; Refresh(); }
        private void OnDisable()
        { TimeController.OnDayStarted -= HandleDayStarted; RunDirector.DayConfigured -= HandleDayConfigured; EconomyController.LoanCollected -= HandleLoanCollected; EconomyController.LoanPrepaid -= HandleLoanPrepaid; EconomyController.LoanCountdownChanged -= HandleLoanCountdownChanged; if (prepayButton != null) prepayButton.onClick.RemoveListener(HandlePrepay); StopCoinTextPunch(); BindInventory(null); observedEconomy = null; }
        private void OnDestroy() => StopCoinTextPunch();
        /// <summary>
        /// While no inventory is bound this searches the scene every frame; a refresh happens only
        /// when a player inventory is found or the economy instance differs from the one last seen.
        /// </summary>
        private void Update()
        { bool refreshNeeded = false; if (inventory == null) { ResolveInventory(); refreshNeeded = inventory != null; } if (observedEconomy != EconomyController.Instance) { observedEconomy = EconomyController.Instance; refreshNeeded = true; } if (refreshNeeded) Refresh(); }
        private void ResolveInventory()
        {
            // Binds the first inventory whose object carries a CharacterHealth in the Player
            // faction; if none matches, the binding is left as it was and Update tries again next
            // frame.
            CharacterInventory[] all = FindObjectsOfType<CharacterInventory>();
            for (int i = 0; i < all.Length; i++) { CharacterHealth health = all[i].GetComponent<CharacterHealth>(); if (health == null || health.Faction != CombatFaction.Player) continue; BindInventory(all[i]); return; }
        }
        /// <summary>
        /// Moves the Changed subscription from the old inventory to the new one; passing null, as
        /// OnDisable does, only detaches.
        /// </summary>
        private void BindInventory(CharacterInventory value)
        { if (inventory == value) return; if (inventory != null) inventory.Changed -= Refresh; inventory = value; if (inventory != null) inventory.Changed += Refresh; hasDisplayedCoins = false; }
        /// <summary>
        /// A punch plays only on a rise over the last shown value: shown 10 then 15 punches, 15
        /// then 12 does not.
        /// </summary>
        private void Refresh()
        { if (suppressRefreshForPrepay) return; if (valueLabel == null) return; int coins = inventory != null ? inventory.Coins : 0; bool shouldPunch = hasDisplayedCoins && coins > displayedCoins; valueLabel.text = string.Format(format, coins); displayedCoins = coins; hasDisplayedCoins = true; RefreshNextLoanPayment(); if (shouldPunch) PlayCoinTextPunch(); }

        private void RefreshNextLoanPayment()
        {
            // The amount is clamped at zero for display, so with no loan both labels read 0 while
            // the button is hidden.
            bool hasLoan = TryResolveDisplayedLoan(out _, out int amount);
            if (nextLoanPaymentLabel != null)
            {
                nextLoanPaymentLabel.text = $"-{Mathf.Max(0, amount)}";
            }

            if (prepayButtonLabel != null)
            {
                prepayButtonLabel.text = $"提前还款{Mathf.Max(0, amount)}";
            }

            if (prepayButton != null)
            {
                prepayButton.gameObject.SetActive(hasLoan);
                // Visible but disabled when coins fall short: a loan of 30 with 25 coins shows the
                // button greyed out; without a bound inventory it is never interactable.
                prepayButton.interactable = hasLoan && inventory != null && inventory.Coins >= amount;
            }
        }

        /// <summary>
        /// During an active countdown the pending loan is shown, and it counts only if both its day
        /// and amount are positive; otherwise the economy's next upcoming loan is used.
        /// </summary>
        private static bool TryResolveDisplayedLoan(out int dueDay, out int amount)
        {
            EconomyController economy = EconomyController.Instance;
            if (economy == null)
            {
                dueDay = 0;
                amount = 0;
                return false;
            }

            if (economy.IsLoanCountdownActive)
            {
                dueDay = economy.PendingLoanDay;
                amount = economy.PendingLoanAmount;
                return dueDay > 0 && amount > 0;
            }

            return economy.TryGetNextUpcomingLoan(out dueDay, out amount);
        }

        private void HandlePrepay()
        {
            EconomyController economy = EconomyController.Instance;
            // While this flag is set, Refresh returns at once, so events raised inside the prepay
            // call do not redraw mid-operation; the finally block clears it even if the call
            // throws.
            suppressRefreshForPrepay = true;
            bool success;
            int amount = 0;
            try
            {
                success = economy != null
                          && TryResolveDisplayedLoan(out int dueDay, out _)
                          && economy.TryPrepayLoan(dueDay, out amount);
            }
            finally
            {
                suppressRefreshForPrepay = false;
            }

            // Any false result, whether from no economy, no loan found or a rejected prepay, shows
            // the same warning and then redraws.
            if (!success)
            {
                HudFeedback.Show("金币不足，无法提前还款", HudFeedbackTone.Warning, -1f);
                Refresh();
                return;
            }

            HudFeedback.Show($"已提前还款 {amount} 金币", HudFeedbackTone.Success, -1f);
            Refresh();
        }
        private void HandleDayStarted(int day) => Refresh();
        private void HandleDayConfigured(int day, CampaignDayDefinition definition) => Refresh();
        private void HandleLoanCollected(int day, int amount, bool paid) => Refresh();
        private void HandleLoanPrepaid(int day, int amount)
        {
            // Skipped during HandlePrepay, which refreshes once itself after the call.
            if (!suppressRefreshForPrepay) Refresh();
        }
        private void HandleLoanCountdownChanged(int day, int amount, float seconds) => Refresh();
        /// <summary>
        /// Captured only once per label so a scale read mid-punch is never taken as the rest scale.
        /// </summary>
        private void CaptureCoinTextRestScale() { if (valueLabel == null || coinTextRestScaleCaptured) return; coinTextRestScale = valueLabel.transform.localScale; coinTextRestScaleCaptured = true; }
        private void PlayCoinTextPunch()
        {
            CaptureCoinTextRestScale();
            if (valueLabel == null || !valueLabel.gameObject.activeInHierarchy) return;
            StopCoinTextPunch();
            // Resetting to rest before starting keeps back-to-back gains from stacking a punch on
            // an already enlarged label.
            valueLabel.transform.localScale = coinTextRestScale;
            // SetUpdate(true) runs the tween on unscaled time, so the punch still plays while the
            // game's time scale is zero.
            coinTextPunchTween = valueLabel.transform.DOPunchScale(Vector3.one * Mathf.Max(0f, coinTextPunchScale), Mathf.Max(0.01f, coinTextPunchDuration), 7, 0.65f
            ).SetEase(Ease.OutQuad).SetUpdate(true).OnComplete(() => { RestoreCoinTextRestScale(); coinTextPunchTween = null; });
        }
        /// <summary>
        /// Kill(false) does not fire OnComplete, so the rest scale is restored here directly.
        /// </summary>
        private void StopCoinTextPunch() { coinTextPunchTween?.Kill(false); coinTextPunchTween = null; RestoreCoinTextRestScale(); }
        private void RestoreCoinTextRestScale() { if (!coinTextRestScaleCaptured || valueLabel == null) return; valueLabel.transform.localScale = coinTextRestScale; }
    }
}
