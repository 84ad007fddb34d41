/*
 * Runs a tutorial step in which the player opens a treasure chest in the scene, then looks at or
 * picks up the items it drops. Run binds the chest closest to the player and shows the step's
 * dialogue list. It then loops one frame at a time while IsCurrentDialogueMinimumPending is true,
 * and in each frame UpdateConfiguredTarget checks the current page's target and reports it once it
 * is met. The chest's RewardPickupSpawned and RewardsSpawned events fill the reward list and
 * counts, and world-target clicks record which manual pickups have been viewed. These shared
 * fields are what the per-frame checks and OnDialoguePageShown read, and Cleanup resets all of
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.Platform;
using Fenberio.World;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Tutorials
{
[DisallowMultipleComponent]
[AddComponentMenu("Fenberio/Tutorial/Steps/Treasure Chest Interaction")]
public sealed class TutorialTreasureChestInteractionStep : TutorialStepBehaviour
{
    /// <summary>
    /// Matched exactly against GameObject names in the name-filtered passes of FindClosest;
    /// OnValidate trims it and falls back to the default when it is blank.
    /// </summary>
    [SerializeField] private string chestObjectName = "TreasureChest";
    [SerializeField] private float focusDuration = 1.8f;
    [SerializeField] private float cameraTransitionDuration = 0.65f;
    [SerializeField] private MultiPlatformText openingTitle = new MultiPlatformText("领取初始补给");
    [SerializeField] private MultiPlatformText openingBody = new MultiPlatformText("前往场景中的宝箱，靠近后使用交互键打开它。");
    [SerializeField] private MultiPlatformText openingObjective = new MultiPlatformText("打开宝箱");
    [SerializeField] private float openingMinimumDisplayDuration = 2f;
    [SerializeField] private MultiPlatformText pickupTitle = new MultiPlatformText("拾取初始道具");
    [SerializeField] private MultiPlatformText pickupBody = new MultiPlatformText("宝箱里的物品会散落在周围。靠近掉落物并使用交互键，把它们全部拾取。");
    [SerializeField] private MultiPlatformText pickupObjective = new MultiPlatformText("拾取宝箱掉落的所有初始道具");
    [SerializeField] private float pickupMinimumDisplayDuration = 2f;
    [SerializeField] private MultiPlatformText completionTitle = new MultiPlatformText("初始补给已领取");
    [SerializeField] private MultiPlatformText completionBody = new MultiPlatformText("道具已经放入快捷栏，可以继续下一步了。");
    [SerializeField] private MultiPlatformText completionObjective = new MultiPlatformText("初始补给已经全部领取");
    [SerializeField] private float completionHoldDuration = 0.8f;
    [SerializeField, HideInInspector, Tooltip("开启时必须打开宝箱并拾取全部掉落物；关闭时打开宝箱后即可进入下一步。")]
    private bool requireAllRequiredActions = true;
    [SerializeField] private bool allowSkip = true;
    [SerializeField] private GameplayAction allowedActions =
        GameplayAction.Movement | GameplayAction.Camera | GameplayAction.Interaction;
    [SerializeField, Tooltip("可不配置；运行时会按名称寻找场景中最近的 TreasureChest。")]
    private TreasureChest chestTarget;
    [SerializeField] private Fenberio.Audio.SoundCue startedSound = new Fenberio.Audio.SoundCue();
    [SerializeField] private Fenberio.Audio.SoundCue pickupSound = new Fenberio.Audio.SoundCue();
    [SerializeField] private Fenberio.Audio.SoundCue completedSound = new Fenberio.Audio.SoundCue();
    [SerializeField, Tooltip("移动端教程引导玩家使用交互键时高亮的按钮 Graphic（Image/Text 等）。")]
    private Graphic interactButtonGraphic;
    /// <summary>
    /// These three glow settings only take effect on mobile, and only when interactButtonGraphic
    /// has a material.
    /// </summary>
    [SerializeField, Min(0f)] private float interactButtonGlowIntensity = 10f;
    [SerializeField, Min(0.01f)] private float interactButtonGlowDuration = 0.8f;
    [SerializeField] private Color interactButtonGlowColor = new Color(1f, 0.84f, 0f, 1f);

    /// <summary>
    /// Each pickup reported by the bound chest, with no duplicates; HasUncollectedRewards prunes
    /// entries that were destroyed or deactivated.
    /// </summary>
    private readonly List<WorldPickup> spawnedRewards = new List<WorldPickup>();
    /// <summary>
    /// Manual pickups clicked while a ViewDroppedItem page is active; because it is a set, clicking
    /// the same pickup twice counts once.
    /// </summary>
    private readonly HashSet<WorldPickup> viewedManualRewards = new HashSet<WorldPickup>();
    private readonly TutorialInteractionTargetIndicatorSet interactionTargetIndicators = new TutorialInteractionTargetIndicatorSet();

    /// <summary>
    /// Set by the RewardsSpawned event, or on a CollectDroppedItem page once the chest is seen
    /// opened.
    /// </summary>
    private bool rewardsSpawned;
    private int spawnedRewardCount;
    /// <summary>
    /// Count of spawned pickups that need manual interaction; a view page with zero of them
    /// completes as soon as rewards have spawned.
    /// </summary>
    private int manualRewardCount;
    /// <summary>
    /// Kept so the event handlers, which receive no context, can still reach the HUD.
    /// </summary>
    private TutorialStepContext activeContext;
    /// <summary>
    /// Last page handled by UpdateConfiguredTarget, compared by reference; it starts as null, so
    /// the first non-null page begins its presentation.
    /// </summary>
    private TutorialDialoguePage observedTargetPage;
    private bool warnedMissingTarget;
    private bool pickupSoundPlayed;
    private bool tutorialChestSoundPlayed;
    /// <summary>
    /// Copy of the button's material that is assigned back to the button, so _Glow is animated on
    /// this copy.
    /// </summary>
    private Material glowMaterial;
    private Tween glowTween;

    public TreasureChest ChestTarget => chestTarget;
    public string ChestObjectName => chestObjectName;
    public bool RequireAllRequiredActions => requireAllRequiredActions;
    public GameplayAction AllowedActions => allowedActions;

    protected override IEnumerator Run(TutorialStepContext context)
    {
        // Without a player no chest can be resolved, so the step ends without calling
        // MarkSucceeded.
        if (context == null || context.Player == null)
        {
            Debug.LogError("[Tutorial] Treasure chest interaction step is missing Player.", this);
            yield break;
        }

        // Per-run flags are reset here because the same component may run more than once.
        activeContext = context;
        observedTargetPage = null;
        warnedMissingTarget = false;
        pickupSoundPlayed = false;
        tutorialChestSoundPlayed = false;
        // Subscribing to the chest before the dialogue appears makes sure drops spawned during any
        // later page are recorded.
        BindChest(ResolveChestForPlayer(context.Player));
        // The formatter replaces {current} and {total} in objective text with the viewed and
        // manual reward counts.
        ShowDialogueList(context, allowSkip, FormatManualRewardProgress);
        SoundManager.TryPlaySfx(startedSound);
        while (IsCurrentDialogueMinimumPending(context))
        {
            UpdateConfiguredTarget(context);
            yield return null;
        }

        // On cancellation the step exits without the completion sound and without marking success.
        if (context.IsCancellationRequested) yield break;

        // Presentation is torn down before the completion sound, and cancellation is checked again
        // right before success is reported.
        EndTargetPresentation();
        SoundManager.TryPlaySfx(completedSound);
        if (!context.IsCancellationRequested) MarkSucceeded();
    }

    private void UpdateConfiguredTarget(TutorialStepContext context)
    {
        TutorialDialoguePage currentPage = ActiveDialogueTargetPage;
        // When the page changes, the old page's glow and indicators are ended before the new ones
        // start, and the warning flag is reset so each page can log once.
        if (!ReferenceEquals(currentPage, observedTargetPage))
        {
            EndTargetPresentation();
            observedTargetPage = currentPage;
            warnedMissingTarget = false;
            BeginConfiguredTarget(context, currentPage);
        }

        // Played once per run, on the first frame the bound chest is seen opened, whatever page is
        // showing.
        if (!tutorialChestSoundPlayed && chestTarget != null && chestTarget.IsOpened)
        {
            tutorialChestSoundPlayed = true;
            Audio.GameplayAudioRouter.TryPlayTutorialChest();
        }

        if (currentPage == null) return;

        switch (currentPage.TargetType)
        {
            case TutorialDialogueTargetType.InteractWithObject:
                if (chestTarget != null && chestTarget.IsOpened)
                    ReportDialogueTargetCompleted(
                        currentPage.TargetType,
                        chestTarget.transform);
                break;
            case TutorialDialogueTargetType.ViewDroppedItem:
                // Completion needs spawned rewards plus enough distinct views; for example, with 3
                // pickups of which 2 are manual, two different manual pickups must be clicked.
                if (rewardsSpawned &&
                    (manualRewardCount <= 0 || viewedManualRewards.Count >= manualRewardCount))
                    ReportDialogueTargetCompleted(
                        currentPage.TargetType);
                break;
            case TutorialDialogueTargetType.CollectDroppedItem:
                // An opened chest counts as spawned even without the RewardsSpawned event; if it
                // dropped nothing, the list is empty, HasUncollectedRewards returns false, and the
                // page completes.
                if (!rewardsSpawned && chestTarget != null && chestTarget.IsOpened)
                    rewardsSpawned = true;
                // A null TargetItem means any remaining reward blocks completion; otherwise only
                // pickups of that item do.
                if (rewardsSpawned && !HasUncollectedRewards(currentPage.TargetItem))
                    ReportDialogueTargetCompleted(
                        currentPage.TargetType,
                        targetItem: currentPage.TargetItem);
                break;
        }
    }

    private void BeginConfiguredTarget(TutorialStepContext context, TutorialDialoguePage page)
    {
        if (page == null) return;

        if (page.TargetType == TutorialDialogueTargetType.InteractWithObject)
        {
            // A page may name its own chest, so the binding can move to a different chest here,
            // and BindChest moves the event subscriptions with it.
            BindChest(ResolveChestForPage(context?.Player, page));
            if (chestTarget == null)
            {
                // When the page names a chest that cannot be found, the warning is logged and no
                // glow or indicator is shown.
                WarnMissingTarget(page);
                return;
            }
            BeginInteractButtonGlow();
            interactionTargetIndicators.Show(context?.Hud, chestTarget);
            return;
        }

        if (page.TargetType != TutorialDialogueTargetType.ViewDroppedItem &&
            page.TargetType != TutorialDialogueTargetType.CollectDroppedItem)
            return;

        // The pickup sound plays once per run, on the first view or collect page.
        if (!pickupSoundPlayed)
        {
            pickupSoundPlayed = true;
            SoundManager.TryPlaySfx(pickupSound);
        }
        // If the rewards have not spawned yet, the spawn event handlers show the indicators later.
        if (rewardsSpawned)
            interactionTargetIndicators.Show(context?.Hud, spawnedRewards);
    }

    /// <summary>
    /// Called on every page change and at the end of a run; the glow fades out instead of stopping
    /// at once.
    /// </summary>
    private void EndTargetPresentation()
    {
        EndInteractButtonGlow();
        interactionTargetIndicators.Clear();
    }

    private void WarnMissingTarget(TutorialDialoguePage page)
    {
        // Logs only once per page, because UpdateConfiguredTarget clears the flag when the page
        // changes.
        if (warnedMissingTarget) return;
        warnedMissingTarget = true;
        Debug.LogError(
            $"[Tutorial] 当前 Text 配置了“{page.TargetType}”，但未找到指定宝箱 '{page.TargetObjectName}'.", this);
    }

    /// <summary>
    /// Tries three passes, each looser than the last: the closest unopened chest with the
    /// configured name, then a chest with that name even if opened, then any unopened chest. It
    /// returns null if none matches.
    /// </summary>
    public TreasureChest ResolveChestForPlayer(GameObject player)
    {
        if (IsSceneChest(chestTarget))
            return chestTarget;

        // The true argument also returns inactive objects; IsSceneChest later drops them.
        TreasureChest[] candidates = Object.FindObjectsOfType<TreasureChest>(true);
        TreasureChest resolved = FindClosest(candidates, player, true, false);
        if (resolved != null) return resolved;
        resolved = FindClosest(candidates, player, true, true);
        if (resolved != null) return resolved;
        resolved = FindClosest(candidates, player, false, false);
        return resolved;
    }

    private void BeginInteractButtonGlow()
    {
        // Does nothing unless a graphic is assigned and the platform is mobile.
        if (interactButtonGraphic == null) return;
        if (!PlatformBootstrap.IsMobile) return;
        Material mat = interactButtonGraphic.material;
        if (mat == null) return;
        // A new copy is made only the first time, or when the button's shader has changed since
        // the copy was made.
        if (glowMaterial == null || glowMaterial.shader != mat.shader)
        {
            glowMaterial = new Material(mat);
            interactButtonGraphic.material = glowMaterial;
        }
        glowMaterial.SetColor("_GlowColor", interactButtonGlowColor);
        glowMaterial.SetFloat("_Glow", 0f);
        // The previous tween is killed so that only one tween writes _Glow.
        glowTween?.Kill();
        // Pulses _Glow from 0 up to the intensity and back, looping forever; with intensity 10 and
        // duration 0.8, each half of the cycle takes 0.8 s.
        glowTween = DOTween.To(() => glowMaterial.GetFloat("_Glow"), v => glowMaterial.SetFloat("_Glow", v), interactButtonGlowIntensity, interactButtonGlowDuration)
            .SetEase(Ease.InOutQuad)
            .SetLoops(-1, LoopType.Yoyo);
    }

    private void EndInteractButtonGlow()
    {
        // If the glow never started, there is nothing to fade.
        if (glowMaterial == null) return;
        glowTween?.Kill();
        // Fades from the current value down to 0 over half the glow duration, but never less than
        // 0.1 s; 0.8 gives 0.4 s.
        glowTween = DOTween.To(() => glowMaterial.GetFloat("_Glow"), v => glowMaterial.SetFloat("_Glow", v), 0f, Mathf.Max(0.1f, interactButtonGlowDuration * 0.5f))
            .SetEase(Ease.InQuad);
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // Unlike EndInteractButtonGlow, the tween is killed and _Glow is set straight to 0 with no
        // fade.
        glowTween?.Kill();
        glowTween = null;
        if (glowMaterial != null) glowMaterial.SetFloat("_Glow", 0f);
        UnsubscribeFromChest();
        interactionTargetIndicators.Clear();
        spawnedRewards.Clear();
        viewedManualRewards.Clear();
        rewardsSpawned = false;
        spawnedRewardCount = 0;
        manualRewardCount = 0;
        activeContext = null;
        observedTargetPage = null;
        warnedMissingTarget = false;
        pickupSoundPlayed = false;
        tutorialChestSoundPlayed = false;
    }

    /// <summary>
    /// Finds the page's chest from its TargetObject, or from an object looked up by
    /// TargetObjectName. It checks that object, then its parents, then its children including
    /// inactive ones.
    /// </summary>
    private TreasureChest ResolveChestForPage(GameObject player, TutorialDialoguePage page)
    {
        if (page == null) return ResolveChestForPlayer(player);

        bool hasConfiguredTarget =
            page.TargetObject != null ||
            !string.IsNullOrWhiteSpace(page.TargetObjectName);
        Transform target = page.TargetObject;
        if (target == null && hasConfiguredTarget)
            target = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                page.TargetObjectName);
        if (target != null)
        {
            TreasureChest chest = target.GetComponent<TreasureChest>();
            if (chest == null) chest = target.GetComponentInParent<TreasureChest>();
            if (chest == null) chest = target.GetComponentInChildren<TreasureChest>(true);
            return chest;
        }

        // If the page configured a target that produced no chest, this returns null so the caller
        // logs a warning; it falls back to the player-nearest chest only when the page configures
        // nothing.
        return hasConfiguredTarget ? null : ResolveChestForPlayer(player);
    }

    private TreasureChest FindClosest(
        TreasureChest[] candidates,
        GameObject player,
        bool requireName,
        bool allowOpened)
    {
        TreasureChest result = null;
        float best = float.PositiveInfinity;
        // Without a player, distances are measured from this component's position.
        Vector3 origin = player != null ? player.transform.position : transform.position;
        ExplorationMovementPlane movementPlane = player != null
            ? MovementPlaneUtility.Resolve(player.transform)
            : MovementPlaneUtility.Resolve(this);
        for (int i = 0; candidates != null && i < candidates.Length; i++)
        {
            TreasureChest candidate = candidates[i];
            if (!IsSceneChest(candidate)) continue;
            if (!allowOpened && candidate.IsOpened) continue;
            if (requireName && candidate.gameObject.name != chestObjectName) continue;
            // Distance is measured in the player's movement plane, not as a plain 3D distance.
            float distance = MovementPlaneUtility.Distance(
                origin,
                candidate.transform.position,
                movementPlane);
            // The strict comparison means that on a tie, the chest that comes first in the array
            // wins.
            if (distance >= best) continue;
            result = candidate;
            best = distance;
        }

        return result;
    }

    private static bool IsSceneChest(TreasureChest chest)
    {
        // Rejects null, disabled or inactive chests, and any object that is not in a valid scene.
        return chest != null && chest.isActiveAndEnabled &&
               chest.gameObject.activeInHierarchy &&
               chest.gameObject.scene.IsValid();
    }

    private void BindChest(TreasureChest value)
    {
        // Binding the same chest again only re-subscribes, which does no harm because the handlers
        // are removed before they are added.
        if (chestTarget == value)
        {
            SubscribeToChest();
            return;
        }

        UnsubscribeFromChest();
        chestTarget = value;
        SubscribeToChest();
    }

    private void SubscribeToChest()
    {
        if (chestTarget == null) return;
        // Removing before adding keeps repeated calls from registering a handler twice.
        chestTarget.RewardPickupSpawned -= HandleRewardPickupSpawned;
        chestTarget.RewardsSpawned -= HandleRewardsSpawned;
        chestTarget.RewardPickupSpawned += HandleRewardPickupSpawned;
        chestTarget.RewardsSpawned += HandleRewardsSpawned;
        // WorldTargetClicked is a static event; it is only subscribed while a chest is bound.
        UI.WorldHoverDetailsView.WorldTargetClicked -= HandleWorldTargetClicked;
        UI.WorldHoverDetailsView.WorldTargetClicked += HandleWorldTargetClicked;
    }

    private void UnsubscribeFromChest()
    {
        if (chestTarget != null)
        {
            chestTarget.RewardPickupSpawned -= HandleRewardPickupSpawned;
            chestTarget.RewardsSpawned -= HandleRewardsSpawned;
        }
        UI.WorldHoverDetailsView.WorldTargetClicked -= HandleWorldTargetClicked;
    }

    private void HandleRewardPickupSpawned(WorldPickup pickup)
    {
        // Duplicate reports of the same pickup are ignored, so the counts stay accurate.
        if (pickup == null || spawnedRewards.Contains(pickup)) return;

        spawnedRewards.Add(pickup);
        bool wasManual = RequiresManualInteraction(pickup);
        if (wasManual)
            manualRewardCount++;
        TutorialDialoguePage page = ActiveDialogueTargetPage;
        // The whole list is passed each time, so the indicators include every pickup spawned so
        // far.
        if (page != null &&
            (page.TargetType == TutorialDialogueTargetType.ViewDroppedItem ||
             page.TargetType == TutorialDialogueTargetType.CollectDroppedItem))
            interactionTargetIndicators.Show(activeContext?.Hud, spawnedRewards);
    }

    private void HandleRewardsSpawned(int stackCount, int coinAmount)
    {
        // Negative stack counts are clamped to 0.
        spawnedRewardCount = Mathf.Max(0, stackCount);
        rewardsSpawned = true;
        TutorialDialoguePage page = ActiveDialogueTargetPage;
        if (page != null &&
            (page.TargetType == TutorialDialogueTargetType.ViewDroppedItem ||
             page.TargetType == TutorialDialogueTargetType.CollectDroppedItem))
            interactionTargetIndicators.Show(activeContext?.Hud, spawnedRewards);
        TutorialDialoguePage p2 = ActiveDialogueTargetPage;
        // A view page with no manual pickups completes as soon as the rewards finish spawning.
        if (p2 != null && p2.TargetType == TutorialDialogueTargetType.ViewDroppedItem &&
            manualRewardCount <= 0)
            ReportDialogueTargetCompleted(TutorialDialogueTargetType.ViewDroppedItem);
    }

    protected override void OnDialoguePageShown(
        TutorialStepContext context,
        TutorialDialogueGroup group,
        TutorialDialoguePage page,
        int pageIndex)
    {
        base.OnDialoguePageShown(context, group, page, pageIndex);
        if (page == null ||
            page.TargetType != TutorialDialogueTargetType.ViewDroppedItem)
            return;
        // The objective is reformatted when the page appears, so it shows progress already made,
        // such as 0/2.
        context?.Hud?.UpdateObjectiveText(
            FormatManualRewardProgress(page.Objective.GetText()));
        // Covers rewards that spawned or were viewed while an earlier page was showing.
        if (rewardsSpawned &&
            (manualRewardCount <= 0 || viewedManualRewards.Count >= manualRewardCount))
            ReportDialogueTargetCompleted(TutorialDialogueTargetType.ViewDroppedItem);
    }

    private void HandleWorldTargetClicked(GameObject targetObject)
    {
        if (targetObject == null) return;
        TutorialDialoguePage page = ActiveDialogueTargetPage;
        if (page == null || page.TargetType != TutorialDialogueTargetType.ViewDroppedItem)
            return;

        // Searching parents lets a click on a child object of a pickup count too.
        WorldPickup pickup = targetObject.GetComponentInParent<WorldPickup>();
        // Only manual pickups from this chest count, and each one only on its first click.
        if (pickup == null || !spawnedRewards.Contains(pickup) ||
            !RequiresManualInteraction(pickup) || !viewedManualRewards.Add(pickup))
            return;
        string objective = page.Objective.GetText();
        activeContext?.Hud?.UpdateObjectiveText(
            FormatManualRewardProgress(objective));
        // The zero-manual case is finished by HandleRewardsSpawned and OnDialoguePageShown, so
        // here the count must be positive.
        if (manualRewardCount > 0 && viewedManualRewards.Count >= manualRewardCount)
            ReportDialogueTargetCompleted(TutorialDialogueTargetType.ViewDroppedItem,
                pickup.transform, pickup.Item);
    }

    private string FormatManualRewardProgress(string text)
    {
        // With 1 of 3 viewed, "{current}/{total}" becomes "1/3"; null text becomes an empty
        // string.
        return (text ?? string.Empty)
            .Replace("{current}", viewedManualRewards.Count.ToString())
            .Replace("{total}", manualRewardCount.ToString());
    }

    private static bool RequiresManualInteraction(WorldPickup pickup)
    {
        if (pickup == null) return false;
        WorldPickupAutoCollect mode = pickup.GetComponent<WorldPickupAutoCollect>();
        // A pickup is manual when it has no auto-collect component, or when that component reports
        // it is not eligible.
        return mode == null || !mode.IsPickupEligible;
    }

    private bool HasUncollectedRewards(ItemDefinition requiredItem)
    {
        // The loop runs backward so that RemoveAt does not skip the next entry.
        for (int i = spawnedRewards.Count - 1; i >= 0; i--)
        {
            WorldPickup pickup = spawnedRewards[i];
            if (pickup == null || !pickup.gameObject.activeInHierarchy)
            {
                // 拾取会销毁 WorldPickup；已被收集的目标不再阻止步骤完成。
                spawnedRewards.RemoveAt(i);
                continue;
            }
            if (requiredItem == null || pickup.Item == requiredItem)
                return true;
        }
        return false;
    }

    private void OnValidate()
    {
        // Editor-side clamping keeps the name non-empty and all durations non-negative; the camera
        // transition is kept at 0.01 or more.
        chestObjectName = string.IsNullOrWhiteSpace(chestObjectName)
            ? "TreasureChest"
            : chestObjectName.Trim();
        focusDuration = Mathf.Max(0f, focusDuration);
        cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
        openingMinimumDisplayDuration = Mathf.Max(0f, openingMinimumDisplayDuration);
        pickupMinimumDisplayDuration = Mathf.Max(0f, pickupMinimumDisplayDuration);
        completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
    }
}
}
