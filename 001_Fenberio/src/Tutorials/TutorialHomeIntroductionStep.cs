/*
 * Runs the tutorial step that introduces the player's home. Before anything else, Run looks up a
 * HomeStorage when no home transform is set. It then requires a context with a Player and logs an
 * error and stops if either is missing. It opens a skippable dialogue list, plays the introduction
 * cue, and waits frame by frame while the dialogue's minimum display time is pending. After that
 * it plays the completion cue and marks the step as succeeded.
 */
using System.Collections;
using Fenberio.Audio;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Home Introduction")]
    public sealed class TutorialHomeIntroductionStep : TutorialStepBehaviour
    {
        /// <summary>
        /// These values stay serialized but are hidden in the inspector; OnValidate still clamps
        /// them.
        /// </summary>
        [SerializeField, HideInInspector]
        private Transform homeTarget;
        [SerializeField, HideInInspector]
        private float focusDuration = 2.8f;
        [SerializeField, HideInInspector]
        private float cameraTransitionDuration = 0.8f;
        [SerializeField, HideInInspector]
        private int homeHealthFocusDialogueNumber = 2;
        [SerializeField]
        private MultiPlatformText introductionTitle =
            new MultiPlatformText("认识家园");
        [SerializeField]
        private MultiPlatformText introductionBody =
            new MultiPlatformText("这里是你的家园。怪物会优先攻击家园和种植植物；家园生命归零时，本局结束。");
        [SerializeField]
        private MultiPlatformText introductionObjective =
            new MultiPlatformText("查看镜头聚焦的家园");
        [SerializeField, Tooltip("镜头聚焦结束得更早时，介绍仍会显示到该时长。")]
        private float introductionMinimumDisplayDuration = 2f;
        [SerializeField, Tooltip("镜头开始聚焦家园并显示介绍文案时播放。可配置语音或提示音。")]
        private SoundCue introductionSound = new SoundCue();
        [SerializeField, Tooltip("家园介绍结束、镜头返回角色时播放。")]
        private SoundCue completionSound = new SoundCue();

        public Transform HomeTarget => homeTarget;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Resolving before the Player check means HomeTarget is filled even on a run that then
            // aborts.
            ResolveReferences();

            // This component is passed as the log context, so clicking the message selects it.
            if (context == null || context.Player == null)
            {
                Debug.LogError(
                    "[Tutorial] Home introduction is missing Player.",
                    this);
                yield break;
            }

            // Passing true always allows skipping here; the sound below starts in the same frame
            // the dialogue appears.
            ShowDialogueList(context, true);
            SoundManager.TryPlaySfx(introductionSound);
            while (IsCurrentDialogueMinimumPending(context))
                yield return null;

            // Reached only after the wait loop ends, so the completion cue plays just before
            // success is reported.
            SoundManager.TryPlaySfx(completionSound);
            MarkSucceeded();
        }

        private void ResolveReferences()
        {
            if (homeTarget == null)
            {
                // The true argument also finds a HomeStorage on an inactive object.
                HomeStorage home = FindObjectOfType<HomeStorage>(true);
                if (home != null)
                    homeTarget = home.transform;
            }

        }

        private void OnValidate()
        {
            focusDuration = Mathf.Max(0f, focusDuration);
            // The transition duration keeps a floor of 0.01 rather than 0, so 0 becomes 0.01.
            cameraTransitionDuration = Mathf.Max(
                0.01f,
                cameraTransitionDuration);
            // The dialogue number is at least 1, so 0 or -3 becomes 1.
            homeHealthFocusDialogueNumber = Mathf.Max(
                1,
                homeHealthFocusDialogueNumber);
            introductionMinimumDisplayDuration =
                Mathf.Max(0f, introductionMinimumDisplayDuration);
        }
    }
}
