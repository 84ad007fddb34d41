/*
 * Stores a performance-mode toggle in PlayerPrefs. When the mode is on, it lowers several
 * QualitySettings values and doubles the intervals returned by the Resolve helpers. When it is
 * off, it restores a snapshot of QualitySettings taken before the first change. Reading IsEnabled
 * loads the saved value lazily. Setting it saves and raises ModeChanged only when the value
 * changes. The saved mode is applied after the first scene loads, and all static state is reset at
 * subsystem registration.
 */
using UnityEngine;

namespace Fenberio.Core
{
    public static class PerformanceModePreferences
    {
        public const string PlayerPrefsKey = "Fenberio.Performance.ModeEnabled";
        public const float EnemyDecisionIntervalMultiplier = 2f;
        public const float NavigationIntervalMultiplier = 2f;
        public const float EnemyIndicatorRefreshInterval = 0.1f;

        /// <summary>
        /// -1 means not yet read from PlayerPrefs, 0 means off and 1 means on.
        /// </summary>
        private static int cachedEnabled = -1;
        /// <summary>
        /// The snapshot is taken once per session, so a restore returns QualitySettings to the
        /// values present at the first apply, not the values present just before enabling.
        /// </summary>
        private static bool qualitySnapshotCaptured;
        private static QualitySnapshot qualitySnapshot;

        public static event System.Action<bool> ModeChanged;

        public static bool IsEnabled
        {
            get
            {
                if (cachedEnabled < 0)
                {
                    cachedEnabled = PlayerPrefs.GetInt(PlayerPrefsKey, 0) != 0 ? 1 : 0;
                }
                return cachedEnabled != 0;
            }
            set
            {
                // Reads through the getter so that the saved value is loaded before it is
                // overwritten.
                bool wasEnabled = IsEnabled;
                cachedEnabled = value ? 1 : 0;
                if (wasEnabled == value)
                {
                    // Setting the same value still re-applies the quality settings, but does not
                    // save or raise ModeChanged.
                    ApplyQualityMode(value);
                    return;
                }

                PlayerPrefs.SetInt(PlayerPrefsKey, cachedEnabled);
                PlayerPrefs.Save();
                ApplyQualityMode(value);
                ModeChanged?.Invoke(value);
            }
        }

        public static float ResolveEnemyDecisionInterval(float baseInterval)
        {
            // With base 0.5, the result is 1.0 when the mode is on and 0.5 when it is off. Any
            // result below 0.05 is raised to 0.05.
            return Mathf.Max(0.05f, baseInterval * (IsEnabled ? EnemyDecisionIntervalMultiplier : 1f));
        }

        public static float ResolveNavigationInterval(float baseInterval)
        {
            return Mathf.Max(0.05f, baseInterval * (IsEnabled ? NavigationIntervalMultiplier : 1f));
        }

        public static float ResolveFailedNavigationInterval(float baseInterval)
        {
            // The floor here is the 0.1 indicator interval rather than 0.05, so a base of 0.03
            // gives 0.1.
            return Mathf.Max(EnemyIndicatorRefreshInterval, baseInterval * (IsEnabled ? NavigationIntervalMultiplier : 1f));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplySavedMode()
        {
            ApplyQualityMode(IsEnabled);
        }

        private static void ApplyQualityMode(bool enabled)
        {
            // The snapshot is captured before any change is made, so even a session that starts
            // with the mode on records the original settings.
            CaptureQualitySnapshot();
            if (!enabled)
            {
                qualitySnapshot.Restore();
                return;
            }

            QualitySettings.shadows = ShadowQuality.Disable;
            QualitySettings.shadowDistance = 0f;
            QualitySettings.antiAliasing = 0;
            QualitySettings.softParticles = false;
            QualitySettings.realtimeReflectionProbes = false;
            // Min only lowers these values. For example, 4 pixel lights become 1, and a value of 0
            // stays 0.
            QualitySettings.pixelLightCount = Mathf.Min(QualitySettings.pixelLightCount, 1);
            QualitySettings.particleRaycastBudget = Mathf.Min(QualitySettings.particleRaycastBudget, 32);
        }

        private static void CaptureQualitySnapshot()
        {
            if (qualitySnapshotCaptured)
            {
                return;
            }
            qualitySnapshot = QualitySnapshot.Capture();
            qualitySnapshotCaptured = true;
        }

        private struct QualitySnapshot
        {
            public ShadowQuality Shadows;
            public float ShadowDistance;
            public int AntiAliasing;
            public bool SoftParticles;
            public bool RealtimeReflectionProbes;
            public int PixelLightCount;
            public int ParticleRaycastBudget;

            public static QualitySnapshot Capture()
            {
                return new QualitySnapshot
                {
                    Shadows = QualitySettings.shadows,
                    ShadowDistance = QualitySettings.shadowDistance,
                    AntiAliasing = QualitySettings.antiAliasing,
                    SoftParticles = QualitySettings.softParticles,
                    RealtimeReflectionProbes = QualitySettings.realtimeReflectionProbes,
                    PixelLightCount = QualitySettings.pixelLightCount,
                    ParticleRaycastBudget = QualitySettings.particleRaycastBudget
                };
            }

            public void Restore()
            {
                QualitySettings.shadows = Shadows;
                QualitySettings.shadowDistance = ShadowDistance;
                QualitySettings.antiAliasing = AntiAliasing;
                QualitySettings.softParticles = SoftParticles;
                QualitySettings.realtimeReflectionProbes = RealtimeReflectionProbes;
                QualitySettings.pixelLightCount = PixelLightCount;
                QualitySettings.particleRaycastBudget = ParticleRaycastBudget;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            cachedEnabled = -1;
            qualitySnapshotCaptured = false;
            qualitySnapshot = default;
            // Clears subscribers left over from an earlier session, along with the cached mode and
            // the snapshot.
            ModeChanged = null;
        }
    }
}
