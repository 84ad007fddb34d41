/*
 * Shows the step's dialogue list, with skipping allowed per allowSkip, and waits frame by frame
 * until IsCurrentDialogueMinimumPending turns false. It then marks the step succeeded unless
 * cancellation was requested. A null context ends the coroutine without success. The text fields
 * default to PC-only strings, which GetText also returns on mobile because an empty mobile string
 * falls back to pcText.
 */
using System.Collections;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Background Introduction")]
    public sealed class TutorialBackgroundIntroductionStep : TutorialStepBehaviour
    {
        [SerializeField]
        private MultiPlatformText title = new MultiPlatformText("背景介绍");

        [SerializeField]
        private MultiPlatformText body = new MultiPlatformText("在这里填写故事背景。");

        [SerializeField]
        private MultiPlatformText objective = new MultiPlatformText(string.Empty);

        [SerializeField]
        private bool allowSkip = true;

        [SerializeField]
        [Tooltip("使用不受暂停影响的现实时间；可在上方对话列表内继续增加多页背景介绍。")]
        private float minimumDisplayDuration = 2f;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            if (context == null)
            {
                yield break;
            }

            ShowDialogueList(context, allowSkip);
            while (IsCurrentDialogueMinimumPending(context))
            {
                yield return null;
            }

            if (!context.IsCancellationRequested)
            {
                MarkSucceeded();
            }
        }

        private void OnValidate()
        {
            // Negative durations are clamped to zero in the inspector.
            minimumDisplayDuration = Mathf.Max(0f, minimumDisplayDuration);
        }
    }
}
