/*
 * Stores the player's details-display options in PlayerPrefs: click or hover mode, whether world
 * details pause the game, and the time scale used while they are shown. Each setter normalizes its
 * value, returns without saving when the stored value already matches, and otherwise saves
 * immediately and raises its change event. The time-scale getter also rewrites a stored value that
 * lies off the 0.5 grid.
 */
using System;
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.UI
{
    public static class DetailsDisplayPreferences
    {
        public const string PlayerPrefsKey  = "Fenberio.UI.DetailsDisplayMode";
        public const string PauseOnWorldDetailsPlayerPrefsKey = "Fenberio.UI.PauseOnWorldDetails";
        public const string WorldDetailsTimeScalePlayerPrefsKey = "Fenberio.UI.WorldDetailsTimeScale";
        public const float DefaultWorldDetailsTimeScale = 0f;
        public const float MinimumWorldDetailsTimeScale = 0f;
        public const float MaximumWorldDetailsTimeScale = 1f;
        public const float WorldDetailsTimeScaleStep = 0.5f;
        public const int ClickDetailsMouseButton = 1;

        public static event Action<DetailsDisplayMode> ModeChanged;
        public static event Action<bool> PauseOnWorldDetailsChanged;
        public static event Action<float> WorldDetailsTimeScaleChanged;

        public static DetailsDisplayMode Mode
        {
            get
            {
                // Anything stored other than the Click value, including unknown numbers, reads as
                // Hover; a missing key reads as Click.
                bool click = PlayerPrefs.GetInt(PlayerPrefsKey,
                         (int)DetailsDisplayMode.Click)
                    == (int)DetailsDisplayMode.Click;
                return click ? DetailsDisplayMode.Click : DetailsDisplayMode.Hover;
            }
            set
            {
                DetailsDisplayMode clamped = value == DetailsDisplayMode.Click
                    ? DetailsDisplayMode.Click : DetailsDisplayMode.Hover;
                // Comparing against the normalized value means re-setting the current mode neither
                // saves nor fires ModeChanged.
                if (Mode == clamped) return;
                PlayerPrefs.SetInt(PlayerPrefsKey, (int)clamped);
                PlayerPrefs.Save();
                ModeChanged?.Invoke(clamped);
            }
        }

        public static bool UsesHover => WorldHoverDetailsView.UsesHoverInteraction;

        /// <summary>
        /// Whether the game pauses while a world-detail popup is shown.
        /// </summary>
        public static bool PauseOnWorldDetails
        {
            // Defaults to pausing when unset; any non-zero stored value counts as true.
            get => PlayerPrefs.GetInt(PauseOnWorldDetailsPlayerPrefsKey, 1) != 0;
            set
            {
                if (PauseOnWorldDetails == value) return;
                PlayerPrefs.SetInt(PauseOnWorldDetailsPlayerPrefsKey, value ? 1 : 0);
                PlayerPrefs.Save();
                PauseOnWorldDetailsChanged?.Invoke(value);
            }
        }

        public static float WorldDetailsTimeScale
        {
            get
            {
                float stored = PlayerPrefs.GetFloat(
                    WorldDetailsTimeScalePlayerPrefsKey,
                    DefaultWorldDetailsTimeScale);
                float quantized = QuantizeWorldDetailsTimeScale(stored);
                // Snaps an off-grid stored value onto the grid and persists it, so reading this
                // property can write to PlayerPrefs.
                if (!Mathf.Approximately(stored, quantized))
                {
                    PlayerPrefs.SetFloat(WorldDetailsTimeScalePlayerPrefsKey, quantized);
                    PlayerPrefs.Save();
                }

                return quantized;
            }
            set
            {
                float quantized = QuantizeWorldDetailsTimeScale(value);
                if (Mathf.Approximately(WorldDetailsTimeScale, quantized)) return;
                PlayerPrefs.SetFloat(WorldDetailsTimeScalePlayerPrefsKey, quantized);
                PlayerPrefs.Save();
                WorldDetailsTimeScaleChanged?.Invoke(quantized);
            }
        }

        public static float QuantizeWorldDetailsTimeScale(float value)
        {
            float clamped = Mathf.Clamp(value,
                MinimumWorldDetailsTimeScale,
                MaximumWorldDetailsTimeScale);
            // Clamped to 0..1 then rounded to steps of 0.5, so only 0, 0.5 and 1 come out: 0.3
            // becomes 0.5 and 0.8 becomes 1. Mathf.Round sends halves to the even number, so 0.25
            // gives 0 and 0.75 gives 1.
            return Mathf.Round(clamped / WorldDetailsTimeScaleStep)
                   * WorldDetailsTimeScaleStep;
        }

        /// <summary>
        /// True for 0 and 0.5, false only at full speed.
        /// </summary>
        public static bool UsesWorldDetailsVisualEffects =>
            WorldDetailsTimeScale < MaximumWorldDetailsTimeScale;

        // Drops the previous run's static handler references.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            ModeChanged = null;
            PauseOnWorldDetailsChanged = null;
            WorldDetailsTimeScaleChanged = null;
        }
    }
}
