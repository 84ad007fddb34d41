/*
 * Shows the player's coin count and loan state read from EconomyController, and lets the player
 * prepay the next upcoming loan with a button. On enable it subscribes to time, day, night-reward,
 * collection, prepay and countdown events, and every handler ends in Refresh. It also binds to the
 * first CharacterInventory whose CharacterHealth is in the player faction, so that inventory
 * changes refresh the view too. Until such an inventory exists, Update searches for one every
 * frame. While an automatic collection countdown runs, the countdown label is shown and a DOTween
 * punch plays each time the whole second changes, always starting from and returning to a captured
 * rest scale.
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
    [AddComponentMenu("Fenberio/UI/Economy Debt View")]
    public sealed class EconomyDebtView : MonoBehaviour
    {
        [Header("Values")]
        [SerializeField] private TMP_Text coinsLabel;
        [SerializeField] private TMP_Text nextDueDayLabel;
        [SerializeField] private TMP_Text nextDueAmountLabel;
        [SerializeField] private TMP_Text totalDebtLabel;
        [SerializeField] private TMP_Text countdownLabel;

        [Header("Action")]
        [SerializeField] private Button prepayButton;
        [SerializeField] private TMP_Text prepayButtonLabel;

        [Header("Countdown Tick Punch")]
        [SerializeField, Min(0f), Tooltip("还款倒计时每次刷新秒数时，文字额外放大的强度。")]
        private float countdownPunchScale = 0.18f;
        [SerializeField, Min(0.01f), Tooltip("还款倒计时每次刷新秒数时缩放 Punch 的持续时间。")]
        private float countdownPunchDuration = 0.25f;

        /// <summary>
        /// Player inventory that is currently bound, or null until ResolveInventory finds one;
        /// BindInventory keeps its Changed subscription matching this field.
        /// </summary>
        private CharacterInventory inventory;
        private Tween countdownPunchTween;
        /// <summary>
        /// Rest scale is captured only once, so a capture made while a punch is running can never
        /// record an enlarged scale as the rest value.
        /// </summary>
        private Vector3 countdownRestScale;
        private bool countdownRestScaleCaptured;
        /// <summary>
        /// -1 means no second is shown; because CeilToInt never yields -1 here, the first active
        /// refresh always counts as a change and plays a punch.
        /// </summary>
        private int displayedCountdownSecond = -1;

        private void OnEnable()
        {
            // Reset so the first countdown refresh after re-enabling punches again.
            displayedCountdownSecond = -1;
            CaptureCountdownRestScale();
            TimeController.OnTimeChanged += HandleTimeChanged;
            RunDirector.DayConfigured += HandleDayConfigured;
            EconomyController.NightRewardGranted += HandleNightReward;
            EconomyController.LoanCollected += HandleLoanCollected;
            EconomyController.LoanPrepaid += HandleLoanPrepaid;
            EconomyController.LoanCountdownChanged += HandleLoanCountdownChanged;
            if (prepayButton != null)
                prepayButton.onClick.AddListener(HandlePrepay);
            // Resolve before refreshing so the labels are filled at once; if no player inventory
            // exists yet, coins show 0 until Update binds one.
            ResolveInventory();
            Refresh();
        }

        private void OnDisable()
        {
            TimeController.OnTimeChanged -= HandleTimeChanged;
            RunDirector.DayConfigured -= HandleDayConfigured;
            EconomyController.NightRewardGranted -= HandleNightReward;
            EconomyController.LoanCollected -= HandleLoanCollected;
            EconomyController.LoanPrepaid -= HandleLoanPrepaid;
            EconomyController.LoanCountdownChanged -= HandleLoanCountdownChanged;
            if (prepayButton != null)
                prepayButton.onClick.RemoveListener(HandlePrepay);

            // BindInventory(null) removes the Changed handler, so a disabled view no longer
            // refreshes on inventory changes.
            displayedCountdownSecond = -1;
            StopCountdownPunch();
            BindInventory(null);
        }

        private void OnDestroy()
        {
            // Kills any running punch so no tween keeps driving this label's transform after
            // destruction.
            StopCountdownPunch();
        }

        private void Update()
        {
            // Polling only happens while unbound; once an inventory is bound, Update returns
            // immediately.
            if (inventory != null)
                return;
            ResolveInventory();
            if (inventory != null)
                Refresh();
        }

        public void Refresh()
        {
            int coins = inventory != null ? inventory.Coins : 0;
            if (coinsLabel != null)
                coinsLabel.text = $"目前金币：{coins}";

            EconomyController economy = EconomyController.Instance;
            int nextDay = 0;
            int nextAmount = 0;
            bool hasLoan = false;
            // A running countdown takes priority, so the pending loan being collected is shown
            // instead of the next upcoming one.
            if (economy != null && economy.IsLoanCountdownActive)
            {
                nextDay = economy.PendingLoanDay;
                nextAmount = economy.PendingLoanAmount;
                hasLoan = true;
            }
            else if (economy != null)
            {
                // A false result with no countdown means no loan is due, and the labels show the
                // settled state.
                hasLoan = economy.TryGetNextUpcomingLoan(out nextDay, out nextAmount);
            }

            // economy is non-null whenever hasLoan is true, because hasLoan is only set inside
            // branches that check economy; nextDay is a completed-night day converted to its
            // collection day.
            if (nextDueDayLabel != null)
                nextDueDayLabel.text = hasLoan
                    ? $"下次还款日：第 {EconomyController.GetCollectionDayForCompletedNight(nextDay)} 天 {EconomyController.FormatHour(economy.CollectionHour)}"
                    : "下次还款日：已结清";
            if (nextDueAmountLabel != null)
                nextDueAmountLabel.text = hasLoan ? $"下次还款：{nextAmount} 金币" : "下次还款：0 金币";
            if (totalDebtLabel != null)
                totalDebtLabel.text = $"总欠款：{(economy != null ? economy.GetOutstandingDebt() : 0)} 金币";

            if (countdownLabel != null)
            {
                bool active = economy != null && economy.IsLoanCountdownActive;
                countdownLabel.gameObject.SetActive(active);
                if (active)
                {
                    // Rounding up keeps the label at the remaining whole seconds: 2.3 s shows 3,
                    // and the label only changes to 2 once 2.0 s or less remains.
                    int seconds = Mathf.CeilToInt(economy.LoanCountdownRemainingSeconds);
                    // Refresh runs for many events, so the punch is tied to a change in the
                    // displayed integer and not to the call itself.
                    bool secondChanged = seconds != displayedCountdownSecond;
                    countdownLabel.text = $"自动还款倒计时：{seconds}";
                    displayedCountdownSecond = seconds;
                    if (secondChanged)
                        PlayCountdownPunch();
                }
                else
                {
                    // Clearing the second here makes the next countdown punch on its first value.
                    displayedCountdownSecond = -1;
                    StopCountdownPunch();
                }
            }

            // Prepay is enabled only when a loan exists and no collection countdown is running;
            // with a null economy hasLoan is already false.
            if (prepayButton != null)
                prepayButton.interactable = hasLoan && (economy == null || !economy.IsLoanCountdownActive);
            if (prepayButtonLabel != null)
                prepayButtonLabel.text = hasLoan ? $"提前偿还 {nextAmount} 金币" : "已结清";
        }

        private void HandlePrepay()
        {
            EconomyController economy = EconomyController.Instance;
            if (economy == null)
            {
                HudFeedback.Show("经济系统未就绪", HudFeedbackTone.Error);
                return;
            }

            // Prepays the next upcoming loan, which is the one displayed while no countdown runs;
            // if there is no loan or TryPrepayLoan returns false, the same error toast appears.
            if (!economy.TryGetNextUpcomingLoan(out int day, out int amount)
                || !economy.TryPrepayLoan(day, out _))
            {
                HudFeedback.Show("金币不足，无法提前还款", HudFeedbackTone.Error);
            }
            // Refreshes whether or not the prepay succeeded, so the labels and button match the
            // new economy state.
            Refresh();
        }

        private void HandleTimeChanged(float hour) => Refresh();
        private void HandleDayConfigured(int day, CampaignDayDefinition definition) => Refresh();
        private void HandleNightReward(int day, int amount)
        {
            HudFeedback.Show($"守夜奖励：{amount} 金币", HudFeedbackTone.Success);
            Refresh();
        }
        /// <summary>
        /// The paid flag selects both the message and the tone, success or error.
        /// </summary>
        private void HandleLoanCollected(int day, int amount, bool paid)
        {
            HudFeedback.Show(paid
                ? $"已偿还第 {EconomyController.GetCollectionDayForCompletedNight(day)} 天欠款：{amount} 金币"
                : $"第 {EconomyController.GetCollectionDayForCompletedNight(day)} 天欠款未能按期偿还",
                paid ? HudFeedbackTone.Success : HudFeedbackTone.Error);
            Refresh();
        }
        private void HandleLoanPrepaid(int day, int amount)
        {
            HudFeedback.Show($"已提前偿还第 {EconomyController.GetCollectionDayForCompletedNight(day)} 天欠款：{amount} 金币", HudFeedbackTone.Success);
            Refresh();
        }
        /// <summary>
        /// The countdown event is what drives the per-second label updates and punches.
        /// </summary>
        private void HandleLoanCountdownChanged(int day, int amount, float seconds) => Refresh();

        private void ResolveInventory()
        {
            // The first inventory whose CharacterHealth has the Player faction is bound;
            // inventories without CharacterHealth are skipped.
            CharacterInventory[] inventories = FindObjectsOfType<CharacterInventory>();
            for (int i = 0; i < inventories.Length; i++)
            {
                CharacterHealth health = inventories[i].GetComponent<CharacterHealth>();
                if (health == null || health.Faction != CombatFaction.Player)
                    continue;
                BindInventory(inventories[i]);
                return;
            }
        }

        /// <summary>
        /// The equality check stops a second subscription when the same inventory is bound again.
        /// </summary>
        private void BindInventory(CharacterInventory value)
        {
            if (inventory == value)
                return;
            if (inventory != null)
                inventory.Changed -= Refresh;
            inventory = value;
            if (inventory != null)
                inventory.Changed += Refresh;
        }

        private void CaptureCountdownRestScale()
        {
            if (countdownLabel == null || countdownRestScaleCaptured)
                return;
            countdownRestScale = countdownLabel.transform.localScale;
            countdownRestScaleCaptured = true;
        }

        /// <summary>
        /// Does nothing while the label is inactive in the hierarchy; Refresh activates the label
        /// before calling this.
        /// </summary>
        private void PlayCountdownPunch()
        {
            CaptureCountdownRestScale();
            if (countdownLabel == null || !countdownLabel.gameObject.activeInHierarchy)
                return;

            // Killing the previous tween and resetting the scale stops punches from stacking on an
            // already enlarged scale.
            StopCountdownPunch();
            countdownLabel.transform.localScale = countdownRestScale;
            // Strength and duration are clamped to the same minimums as the inspector fields;
            // SetUpdate(true) runs the tween on unscaled time, so it still plays when
            // Time.timeScale is 0.
            countdownPunchTween = countdownLabel.transform
                .DOPunchScale(
                    Vector3.one * Mathf.Max(0f, countdownPunchScale),
                    Mathf.Max(0.01f, countdownPunchDuration),
                    vibrato: 7,
                    elasticity: 0.65f)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // After the tween completes, the exact rest scale is restored and the stale
                    // handle is cleared.
                    RestoreCountdownRestScale();
                    countdownPunchTween = null;
                });
        }

        private void StopCountdownPunch()
        {
            // The handle is cleared even when it is already null, and the label is always put back
            // to its rest scale.
            Tween tween = countdownPunchTween;
            tween?.Kill();
            countdownPunchTween = null;
            RestoreCountdownRestScale();
        }

        private void RestoreCountdownRestScale()
        {
            // Does nothing until a rest scale has been captured, so an uncaptured default never
            // overwrites the label's scale.
            if (!countdownRestScaleCaptured || countdownLabel == null)
                return;
            countdownLabel.transform.localScale = countdownRestScale;
        }
    }
}
