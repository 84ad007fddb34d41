/*
 * Shows a tutorial message as dialogue, plays its sound cue, and succeeds once the dialogue's
 * minimum display has passed, unless the step was cancelled in the meantime.
 */
using System.Collections;
using Fenberio.Audio;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Message")]
    public sealed class TutorialMessageStep : TutorialStepBehaviour
    {
        [SerializeField]
        private string title = "教学提示";

        [SerializeField]
        private string body = "在这里填写教学说明。";

        [SerializeField]
        private string objective = string.Empty;

        [SerializeField]
        private bool allowSkip = true;

        [SerializeField]
        [Tooltip("使用不受暂停影响的现实时间。设为 0 时会在一帧后完成。")]
        private float displayDuration = 2f;

        [SerializeField]
        [Tooltip("显示该提示时播放，可配置语音或提示音。")]
        private SoundCue shownSound = new SoundCue();

        [SerializeField]
        private GameplayAction allowedActions;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // A null context ends the step without marking success.
            if (context == null)
            {
                yield break;
            }

            ShowDialogueList(context, allowSkip, null);
            SoundManager.TryPlaySfx(shownSound);
            // Polls once per frame until the minimum display is over.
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
            // Negative durations entered in the Inspector are clamped to zero.
            displayDuration = Mathf.Max(0f, displayDuration);
        }
    }
}
