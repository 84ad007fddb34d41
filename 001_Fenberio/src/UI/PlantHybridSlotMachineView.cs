/*
 * Drives the three reel slot machine shown during plant hybridization. ShowPreview takes a valid
 * preview, shows both parents' stats, loads candidate combinations into the visible reels, enables
 * the lever and starts a coroutine that keeps cycling those candidates. A lever pull only raises
 * LeverPulled; the subscriber is expected to answer with PlaySpin. PlaySpin stops the cycling and
 * rolls each produced result's reel in turn, reveals its seed, holds briefly, waits for optional
 * reveal feedback and then calls onCompleted. ShowCompleted binds the first three output slots to
 * the reels for collection, and ShowUnavailable resets everything. visibleResultCount, from 0 to
 * 3, decides which reels are active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Slot Machine")]
    public sealed class PlantHybridSlotMachineView : MonoBehaviour
    {
        /// <summary>
        /// Returns true when it has started feedback and will call onCompleted later; false lets
        /// the spin go on at once.
        /// </summary>
        public delegate bool ResultRevealFeedbackHandler(PlantHybridizationResult result, Action onCompleted);

        [Tooltip("滚轮切换候选词条的时间间隔（秒，使用未缩放时间）。")]
        [SerializeField, Min(0.03f)] private float tickInterval = 0.09f;
        [Tooltip("两边投入完成后，结果槽自动轮换可能植物结果的时间间隔（秒，使用未缩放时间）。")]
        [SerializeField, Min(0.1f)] private float previewCycleInterval = 0.65f;
        /// <summary>
        /// The three stop times are cumulative: GetResultRollDuration turns them into per reel roll
        /// lengths.
        /// </summary>
        [Tooltip("第 1 个结果格停止时间（秒）。")]
        [SerializeField, Min(0.2f)] private float rootStopTime = 0.75f;
        [Tooltip("第 2 个结果格停止时间（秒）。")]
        [SerializeField, Min(0.2f)] private float bodyStopTime = 1.05f;
        [Tooltip("第 3 个结果格停止时间（秒）。")]
        [SerializeField, Min(0.2f)] private float headStopTime = 1.35f;
        [Tooltip("每个结果停止后，保留结果再闪烁继承词条的时间（秒）。")]
        [SerializeField, Min(0f)] private float resultHoldTime = 0.25f;
        [Tooltip("产出多个结果时，相邻两个结果之间至少滚动的时间（秒，使用未缩放时间）。")]
        [SerializeField, Min(0.1f)] private float multipleResultInterval = 0.7f;

        [SerializeField] private PlantHybridLeverView lever;
        [SerializeField] private PlantHybridSlotReelView rootReel;
        [SerializeField] private PlantHybridSlotReelView bodyReel;
        [SerializeField] private PlantHybridSlotReelView headReel;
        [SerializeField] private PlantStatDisplayView leftStats;
        [SerializeField] private PlantStatDisplayView rightStats;
        [SerializeField] private PlantStatDisplayView resultStats;
        [SerializeField] private TMPro.TMP_Text instructionLabel;

        public event Action LeverPulled;

        /// <summary>
        /// Its IsValid gates lever interaction, preview cycling and PlaySpin.
        /// </summary>
        private PlantHybridPreview preview;
        private PlantHybridizationSettings settings;
        private Coroutine previewRoutine;
        private Coroutine spinRoutine;
        private Action spinCompleted;
        private ResultRevealFeedbackHandler resultRevealFeedback;
        private bool interactionEnabled;
        private int visibleResultCount;

        /// <summary>
        /// Derived from the coroutine handle, which Spin clears when it finishes and CancelSpin
        /// clears when it stops it.
        /// </summary>
        public bool IsSpinning => spinRoutine != null;
        public bool IsPreviewCycling => previewRoutine != null;
        public int VisibleResultCount => visibleResultCount;
        public float PreviewCycleInterval => previewCycleInterval;
        public float MultipleResultInterval => multipleResultInterval;

        public PlantHybridLeverView Lever => lever;
        public PlantHybridSlotReelView RootReel => rootReel;
        public PlantHybridSlotReelView BodyReel => bodyReel;
        public PlantHybridSlotReelView HeadReel => headReel;
        /// <summary>
        /// Aliases: the root, body and head reels double as result reels 1, 2 and 3.
        /// </summary>
        public PlantHybridSlotReelView Result1Reel => rootReel;
        public PlantHybridSlotReelView Result2Reel => bodyReel;
        public PlantHybridSlotReelView Result3Reel => headReel;

        private void Awake()
        {
            if (lever != null)
            {
                lever.Pulled += HandleLeverPulled;
            }

            SetVisibleResultCount(0);
            SetInteractionEnabled(false);
        }

        /// <summary>
        /// Clearing the handles keeps IsSpinning and IsPreviewCycling accurate; the pending
        /// onCompleted is dropped and never fires.
        /// </summary>
        private void OnDisable()
        {
            StopPreviewCycle();
            CancelSpin();
        }

        private void OnDestroy()
        {
            StopPreviewCycle();
            if (lever != null)
            {
                lever.Pulled -= HandleLeverPulled;
            }
        }

        public void ConfigureReferences(PlantHybridLeverView valueLever,
            PlantHybridSlotReelView valueRootReel, PlantHybridSlotReelView valueBodyReel,
            PlantHybridSlotReelView valueHeadReel, PlantStatDisplayView valueLeftStats,
            PlantStatDisplayView valueRightStats, PlantStatDisplayView valueResultStats,
            TMPro.TMP_Text valueInstruction)
        {
            // Unsubscribes from the old lever first so a reassignment does not leave a handler on
            // it or subscribe twice.
            if (lever != null)
            {
                lever.Pulled -= HandleLeverPulled;
            }

            lever = valueLever;
            rootReel = valueRootReel;
            bodyReel = valueBodyReel;
            headReel = valueHeadReel;
            leftStats = valueLeftStats;
            rightStats = valueRightStats;
            resultStats = valueResultStats;
            instructionLabel = valueInstruction;
            // Reapplies the current visibility to the newly assigned reels.
            SetVisibleResultCount(visibleResultCount);
            // Subscribes only in play mode; in edit mode the lever keeps no handler.
            if (lever != null && Application.isPlaying)
            {
                lever.Pulled += HandleLeverPulled;
            }
        }

        public void ShowPreview(PlantHybridPreview valuePreview, PlantHybridizationSettings valueSettings,
            int producedResultCount = 3)
        {
            StopPreviewCycle();
            preview = valuePreview;
            settings = valueSettings;
            if (!preview.IsValid)
            {
                ShowUnavailable("请先投入并分配两株亲本的种子");
                return;
            }

            // A valid preview always shows at least one reel, unlike ShowCompleted, which allows
            // zero.
            producedResultCount = Mathf.Clamp(producedResultCount, 1, 3);
            SetVisibleResultCount(producedResultCount);
            leftStats?.Show(preview.Left.MaxVitality, preview.Left.TotalGrowthRequired);
            rightStats?.Show(preview.Right.MaxVitality, preview.Right.TotalGrowthRequired);
            // The last argument is the reel's result index, 0 to 2.
            rootReel?.ConfigureCombinationCandidates(preview, settings, 0);
            if (producedResultCount >= 2)
            {
                bodyReel?.ConfigureCombinationCandidates(preview, settings, 1);
            }
            else
            {
                bodyReel?.Clear("未产出");
            }

            if (producedResultCount >= 3)
            {
                headReel?.ConfigureCombinationCandidates(preview, settings, 2);
            }
            else
            {
                headReel?.Clear("未产出");
            }

            resultStats?.Clear();
            if (instructionLabel != null)
            {
                instructionLabel.text = "当前可产出 " + producedResultCount + " 粒；按住拉杆向下拉，开始杂交";
            }

            // Still enables the lever only if the preview is valid and no spin is running.
            SetInteractionEnabled(true);
            StartPreviewCycle();
        }

        public void ShowUnavailable(string message)
        {
            StopPreviewCycle();
            // Resetting the preview keeps the lever disabled, stops any later preview cycle from
            // starting and makes PlaySpin refuse.
            preview = default;
            SetVisibleResultCount(0);
            rootReel?.Clear("等待投入");
            bodyReel?.Clear("等待投入");
            headReel?.Clear("等待投入");
            leftStats?.ShowPlaceholder();
            rightStats?.ShowPlaceholder();
            resultStats?.ShowPlaceholder();
            if (instructionLabel != null)
            {
                instructionLabel.text = message ?? string.Empty;
            }

            SetInteractionEnabled(false);
        }

        public void ShowCompleted(InventoryContainer output, PlantHybridizationSettings valueSettings,
            int producedResultCount = 3, [CanBeNull] Action<int> quickWithdraw = null)
        {
            StopPreviewCycle();
            settings = valueSettings;
            producedResultCount = Mathf.Clamp(producedResultCount, 0, 3);
            SetVisibleResultCount(producedResultCount);
            var first = ShowOutputAt(rootReel, output, 0, producedResultCount, quickWithdraw);
            var second = ShowOutputAt(bodyReel, output, 1, producedResultCount, quickWithdraw);
            var third = ShowOutputAt(headReel, output, 2, producedResultCount, quickWithdraw);
            // The result panel shows the first seed still waiting, in slot order.
            ShowResultStats(first ?? second ?? third);
            // Counts every filled slot among the first three, whatever producedResultCount says.
            int pending = CountPendingResults(output);
            if (instructionLabel != null)
            {
                instructionLabel.text = pending > 0
                    ? "请取走剩余 " + pending + " 个杂交结果种子"
                    : "本轮 " + producedResultCount + " 个杂交结果种子已全部领取";
            }

            SetInteractionEnabled(false);
        }

        public bool PlaySpin(PlantHybridizationBatchResult batch, PlantHybridizationSettings valueSettings,
            Action onCompleted, ResultRevealFeedbackHandler onResultRevealed = null)
        {
            // Rejects empty batches and batches of more than three, since there are only three
            // reels. A false return changes no state.
            if (!batch.Succeeded || batch.Results == null || batch.Results.Count <= 0
                || batch.Results.Count > 3 || !preview.IsValid)
            {
                return false;
            }

            for (int i = 0; i < batch.Results.Count; i++)
            {
                if (!HasValidResult(batch.Results, i))
                {
                    return false;
                }
            }

            // The preview cycle and any earlier spin are stopped before the new callbacks are
            // stored; the earlier spin's onCompleted is dropped.
            StopPreviewCycle();
            CancelSpin();
            SetVisibleResultCount(batch.Results.Count);
            settings = valueSettings;
            spinCompleted = onCompleted;
            resultRevealFeedback = onResultRevealed;
            SetInteractionEnabled(false);
            if (instructionLabel != null)
            {
                instructionLabel.text = batch.Results.Count + " 个种子的部件组合正在重组……";
            }

            spinRoutine = StartCoroutine(Spin(batch.Results));
            return true;
        }

        /// <summary>
        /// Stops the spin where it is, leaves the reels showing whatever they had and discards both
        /// callbacks without invoking them.
        /// </summary>
        public void CancelSpin()
        {
            if (spinRoutine != null)
            {
                StopCoroutine(spinRoutine);
            }

            spinRoutine = null;
            spinCompleted = null;
            resultRevealFeedback = null;
        }

        public void SetInteractionEnabled(bool value)
        {
            // The requested value is combined with the view's own state, so true cannot enable the
            // lever without a valid preview or during a spin.
            interactionEnabled = value && preview.IsValid && !IsSpinning;
            lever?.SetInteractable(interactionEnabled);
        }

        private void StartPreviewCycle()
        {
            // Coroutines run only in play mode on an active object, and with no visible reel there
            // is nothing to cycle. Callers stop any earlier cycle first.
            if (!Application.isPlaying || !isActiveAndEnabled || !preview.IsValid || visibleResultCount <= 0)
            {
                return;
            }

            previewRoutine = StartCoroutine(CyclePreviewCandidates());
        }

        private void StopPreviewCycle()
        {
            if (previewRoutine != null)
            {
                StopCoroutine(previewRoutine);
            }

            previewRoutine = null;
        }

        private IEnumerator CyclePreviewCandidates()
        {
            // The loop also ends by itself once the preview becomes invalid or a spin starts.
            while (preview.IsValid && !IsSpinning)
            {
                // The 0.1 second floor also covers values set from code that bypass the Min
                // attribute.
                yield return new WaitForSecondsRealtime(Mathf.Max(0.1f, previewCycleInterval));
                AdvancePreviewCandidates();
            }

            // Clears the handle when the loop ends on its own, so IsPreviewCycling turns false.
            previewRoutine = null;
        }

        private void AdvancePreviewCandidates()
        {
            if (visibleResultCount >= 1)
            {
                rootReel?.ShowNextCombination(true);
            }

            if (visibleResultCount >= 2)
            {
                bodyReel?.ShowNextCombination(true);
            }

            if (visibleResultCount >= 3)
            {
                headReel?.ShowNextCombination(true);
            }
        }

        private void SetVisibleResultCount(int count)
        {
            visibleResultCount = Mathf.Clamp(count, 0, 3);
            SetReelVisible(rootReel, visibleResultCount >= 1);
            SetReelVisible(bodyReel, visibleResultCount >= 2);
            SetReelVisible(headReel, visibleResultCount >= 3);
        }

        private static void SetReelVisible([CanBeNull] PlantHybridSlotReelView reel, bool visible)
        {
            // Reads activeSelf first so a reel already in the wanted state is left untouched.
            if (reel != null && reel.gameObject.activeSelf != visible)
            {
                reel.gameObject.SetActive(visible);
            }
        }

        private IEnumerator Spin(IReadOnlyList<PlantHybridizationResult> results)
        {
            // Reels without a result are cleared before rolling starts, so only produced reels
            // animate.
            int resultCount = Mathf.Clamp(results?.Count ?? 0, 0, 3);
            if (resultCount < 2)
            {
                bodyReel?.Clear("未产出");
            }

            if (resultCount < 3)
            {
                headReel?.Clear("未产出");
            }

            // Reels roll one after another: each result is revealed, held and given its feedback
            // before the next reel moves.
            for (int index = 0; index < resultCount; index++)
            {
                var reel = GetResultReel(index);
                float duration = GetResultRollDuration(index);
                // Yielding the nested IEnumerator makes Unity wait until the roll finishes.
                yield return RollResult(reel, duration);
                var result = results[index];
                reel?.ShowFinal(result.ResultSeed, settings);
                // The result panel follows each reveal, so it ends on the last result's seed.
                ShowResultStats(result.ResultSeed);
                if (resultHoldTime > 0f)
                {
                    yield return new WaitForSecondsRealtime(resultHoldTime);
                }

                yield return PlayResultRevealFeedback(result);
            }

            // The handle and callbacks are cleared before onCompleted runs, so the callback sees
            // IsSpinning as false and can start another spin without its own state being wiped.
            spinRoutine = null;
            var completed = spinCompleted;
            spinCompleted = null;
            resultRevealFeedback = null;
            completed?.Invoke();
        }

        private IEnumerator RollResult(PlantHybridSlotReelView reel, float duration)
        {
            float elapsed = 0f;
            float nextTick = 0f;
            duration = Mathf.Max(0.2f, duration);
            while (elapsed < duration)
            {
                // Unscaled time keeps the reels rolling while Time.timeScale is zero.
                elapsed += Time.unscaledDeltaTime;
                // nextTick starts at 0, so the reel changes on the first frame; after that it
                // changes at most once per frame. Example: 0.09 second ticks over 0.75 seconds
                // give about eight or nine changes, depending on frame rate.
                if (elapsed >= nextTick)
                {
                    reel?.ShowNextCombination(true);
                    nextTick = elapsed + Mathf.Max(0.03f, tickInterval);
                }

                yield return null;
            }
        }

        private IEnumerator PlayResultRevealFeedback(PlantHybridizationResult result)
        {
            var feedback = resultRevealFeedback;
            if (feedback == null)
            {
                yield break;
            }

            bool completed = false;
            // The handler may call the completion callback before it returns, in which case the
            // wait below ends at once. If it returns true but never calls it, the spin waits
            // indefinitely.
            if (!feedback(result, () => completed = true))
            {
                yield break;
            }

            while (!completed)
            {
                yield return null;
            }
        }

        private PlantHybridSlotReelView GetResultReel(int index)
        {
            // Any index of 2 or more maps to the head reel.
            return index switch
            {
                0 => rootReel,
                1 => bodyReel,
                _ => headReel,
            };
        }

        private float GetResultRollDuration(int index)
        {
            // The first reel rolls for rootStopTime; later reels roll for the gap between
            // consecutive stop times, but never less than multipleResultInterval. Defaults: reel 1
            // rolls 0.75 s, and reels 2 and 3 have gaps of 0.30 s, raised to 0.7 s.
            if (index <= 0)
            {
                return Mathf.Max(0.2f, rootStopTime);
            }

            float segment = index == 1 ? bodyStopTime - rootStopTime : headStopTime - bodyStopTime;
            return Mathf.Max(0.1f, multipleResultInterval, segment);
        }

        [CanBeNull]
        private ItemDefinition ShowOutputAt(PlantHybridSlotReelView reel, InventoryContainer output,
            int index, int producedResultCount, [CanBeNull] Action<int> quickWithdraw)
        {
            // Slots past the produced count are shown as not produced, even if they hold an item.
            if (index >= producedResultCount)
            {
                reel?.Clear("未产出");
                return null;
            }

            // Output slot index matches reel index.
            var stack = output?.GetSlot(index);
            var item = stack != null && !stack.IsEmpty ? stack.Item : null;
            // A filled slot binds the reel to it, with quickWithdraw attached; an empty one means
            // that seed was already collected.
            if (item != null)
            {
                reel?.BindOutput(output, index, settings, quickWithdraw);
            }
            else
            {
                reel?.Clear("已领取");
            }

            return item;
        }

        private static bool HasValidResult(IReadOnlyList<PlantHybridizationResult> results, int index)
        {
            return results != null && index >= 0 && index < results.Count
                && results[index].Succeeded && results[index].ResultSeed != null;
        }

        private static int CountPendingResults(InventoryContainer output)
        {
            int pending = 0;
            // Looks at no more than the first three slots; a null output counts as zero.
            for (int i = 0; output != null && i < Mathf.Min(3, output.SlotCount); i++)
            {
                var stack = output.GetSlot(i);
                if (stack != null && !stack.IsEmpty)
                {
                    pending++;
                }
            }

            return pending;
        }

        private void ShowResultStats(ItemDefinition seed)
        {
            // The seed is resolved to its plant definition through PlantRegistry; a seed with no
            // match clears the panel.
            var result = seed != null ? PlantRegistry.FindBySeed(seed) : null;
            if (result != null)
            {
                resultStats?.Show(result.MaxVitality, result.TotalGrowthRequired);
            }
            else
            {
                resultStats?.Clear();
            }
        }

        private void HandleLeverPulled()
        {
            // The view never starts a spin itself; it only forwards pulls made while the lever is
            // enabled and nothing is spinning.
            if (interactionEnabled && !IsSpinning)
            {
                LeverPulled?.Invoke();
            }
        }
    }
}
