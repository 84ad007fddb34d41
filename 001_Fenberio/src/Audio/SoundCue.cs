/*
 * Describes one configurable sound effect made of a clip list, a volume multiplier and a pitch
 * range, which playback code reads through a random clip pick, a random pitch and a clamped
 * volume. A private label summarising clip lengths is built from the same clip list.
 */
using System;
using UnityEngine;

namespace Fenberio.Audio
{
    /// <summary>
    /// 表示一次可在 Inspector 中配置的游戏音效请求。
    /// 播放时只选择一个片段，避免同一事件的多个录音同时响起。
    /// </summary>
    [Serializable]
    public sealed class SoundCue
    {
        [SerializeField, Tooltip("触发时从非空片段中随机选择一个播放。")]
        private AudioClip[] clips = Array.Empty<AudioClip>();

        [SerializeField, Range(0f, 1f), Tooltip("该音效相对音效通道总音量的播放倍率。")]
        private float volume = 1f;

        [SerializeField, Tooltip("每次播放时在 X 到 Y 之间随机选择音高倍率。")]
        private Vector2 pitchRange = Vector2.one;

        public bool IsConfigured
        {
            // This is true once the array has any slot, even if every slot is empty, in which case
            // GetRandomClip still returns null.
            get { return clips != null && clips.Length > 0; }
        }

        private string DurationLabel => BuildDurationLabel();

        public float Volume
        {
            get { return Mathf.Clamp01(volume); }
        }

        /// <summary>
        /// 从非空片段中随机选择一个。一个非空片段也会走同一规则。
        /// </summary>
        public AudioClip GetRandomClip()
        {
            if (clips == null || clips.Length == 0)
            {
                return null;
            }

            // The search starts at a random slot and walks forward with wrap-around to the first
            // non-null clip; for example, [null, A, null] with start 2 checks slots 2 and 0, then
            // returns A at slot 1.
            int startIndex = UnityEngine.Random.Range(0, clips.Length);
            for (int offset = 0; offset < clips.Length; offset++)
            {
                AudioClip candidate = clips[(startIndex + offset) % clips.Length];
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        public float GetRandomPitch()
        {
            // Both ends are clamped to ±3 and swapped when reversed, so (1.2, 0.8) gives a pitch
            // between 0.8 and 1.2; equal ends return that value without a random draw.
            float minPitch = Mathf.Clamp(pitchRange.x, -3f, 3f);
            float maxPitch = Mathf.Clamp(pitchRange.y, -3f, 3f);

            if (minPitch > maxPitch)
            {
                float temporary = maxPitch;
                maxPitch = minPitch;
                minPitch = temporary;
            }

            return Mathf.Approximately(minPitch, maxPitch)
                ? minPitch
                : UnityEngine.Random.Range(minPitch, maxPitch);
        }

        private string BuildDurationLabel()
        {
            // The shortest and longest lengths of the non-null clips give either a single value or
            // a range with two decimals, so 0.5 s and 1.25 s become "0.50-1.25" plus the seconds
            // suffix; with no valid clips the label is empty.
            float minimum = float.PositiveInfinity;
            float maximum = 0f;
            int validCount = 0;

            for (int index = 0; clips != null && index < clips.Length; index++)
            {
                AudioClip clip = clips[index];
                if (clip == null)
                {
                    continue;
                }

                minimum = Mathf.Min(minimum, clip.length);
                maximum = Mathf.Max(maximum, clip.length);
                validCount++;
            }

            if (validCount == 0)
            {
                return string.Empty;
            }

            return Mathf.Approximately(minimum, maximum)
                ? $"{maximum:0.00} 秒"
                : $"{minimum:0.00}-{maximum:0.00} 秒";
        }
    }
}
