/*
 * Chooses background music from the active scene, time of day, rain and run outcome, and hands it
 * to SoundManager. On enable it subscribes to night start and end, rain changes, run settlement
 * and active-scene changes, and it unsubscribes on disable. When playOnEnable is set, it applies
 * the current scene straight away. Intro scenes get intro music and any overlay stopped; other
 * scenes get day or night music through PlayPhase. Rain plays on a separate overlay channel, and a
 * lost run swaps in a non-looping failure track. Each handler does nothing while
 * SoundManager.Instance is null.
 */
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenberio.Audio
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Audio/Day Night Audio")]
    public sealed class DayNightAudio : MonoBehaviour
    {
        /// <summary>
        /// Compared ordinally, so a scene name must match an entry exactly, including case.
        /// </summary>
        [SerializeField] private string[] introSceneNames = { "Title", "BackgroundIntroduction", "CharacterSelection" };
        [SerializeField] private AudioClip dayMusic;
        /// <summary>
        /// Pitch applies only to day music; night music always plays at pitch 1.
        /// </summary>
        [SerializeField, Range(0.1f, 3f)] private float dayMusicPitch = 1.35f;
        [SerializeField, Range(0f, 1f)] private float dayMusicVolume = 1f;
        /// <summary>
        /// One clip is picked per night start by GetRandomNightMusic, and null entries are skipped.
        /// </summary>
        [SerializeField] private AudioClip[] nightMusic;
        [SerializeField, Range(0f, 1f)] private float nightMusicVolume = 1f;
        [SerializeField] private AudioClip rainMusic;
        [SerializeField, Range(0f, 1f)] private float rainMusicVolume = 1f;
        [SerializeField] private AudioClip farmFailureMusic;
        [SerializeField, Range(0f, 1f)] private float farmFailureMusicVolume = 1f;
        [SerializeField, Min(0f)] private float fadeDuration = 0.75f;
        [SerializeField] private bool playOnEnable = true;
        [SerializeField] private SoundCue dayStartedSound = new SoundCue();
        [SerializeField] private SoundCue nightStartedSound = new SoundCue();
        [SerializeField] private AudioClip introMusic;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Held by the first instance to wake; a later copy disables itself and leaves this
        /// pointing at the first.
        /// </summary>
        public static DayNightAudio Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }

            Instance = this;
        }

        private void OnEnable()
        {
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            RainWeatherController.RainStateChanged += HandleRainStateChanged;
            RunDirector.RunSettled += HandleRunSettled;
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;

            // With this off, nothing plays until a time, rain, run or scene event arrives or a
            // caller invokes ApplyCurrentScene or ApplyCurrentPhase.
            if (playOnEnable)
            {
                // Passes false so enabling the component does not fire the day or night transition
                // sound.
                ApplyCurrentScene(false);
            }
        }

        private void OnDisable()
        {
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            RainWeatherController.RainStateChanged -= HandleRainStateChanged;
            RunDirector.RunSettled -= HandleRunSettled;
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
        }

        private void OnDestroy()
        {
            // Clears only when this object owns the slot, so destroying a disabled duplicate
            // leaves the live instance registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// A missing TimeController counts as day, so day music plays.
        /// </summary>
        public void ApplyCurrentPhase(bool playTransitionSound = true)
        {
            bool night = TimeController.Instance != null && TimeController.Instance.IsNight;
            PlayPhase(night, playTransitionSound);
        }

        public void ApplyCurrentScene(bool playTransitionSound = true)
        {
            SoundManager sound = SoundManager.Instance;
            if (sound == null)
            {
                return;
            }

            // In intro scenes the rain overlay is stopped first so it does not carry over; with no
            // intro clip assigned, the current main music is left playing.
            if (IsIntroScene(SceneManager.GetActiveScene().name))
            {
                sound.StopOverlayMusic(fadeDuration);
                if (introMusic != null)
                {
                    // Intro music always loops at pitch 1 and full volume, and it ignores the day
                    // and night volume settings.
                    sound.PlayMusic(introMusic, true, fadeDuration, 1f, 1f);
                }
                return;
            }

            ApplyCurrentPhase(playTransitionSound);
        }

        private void HandleActiveSceneChanged(Scene previous, Scene current)
        {
            // Scene loads never play the transition sound, only the music.
            ApplyCurrentScene(false);
        }

        private bool IsIntroScene(string sceneName)
        {
            // A null or empty name, or a missing list, counts as a gameplay scene.
            if (string.IsNullOrEmpty(sceneName) || introSceneNames == null)
            {
                return false;
            }

            for (int i = 0; i < introSceneNames.Length; i++)
            {
                if (string.Equals(introSceneNames[i], sceneName, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private void HandleNightStarted(int day)
        {
            // Time events pass true, so the night or day sting plays along with the music change.
            PlayPhase(true, true);
            debug.Log(this, nameof(DayNightAudio), $"Night music for day {day}.");
        }

        private void HandleNightEnded(int day)
        {
            PlayPhase(false, true);
            debug.Log(this, nameof(DayNightAudio), $"Day music for day {day}.");
        }

        private void PlayPhase(bool night, bool transitionSound)
        {
            SoundManager sound = SoundManager.Instance;
            if (sound == null)
            {
                return;
            }

            // A null clip skips the music call but still lets the transition sound play below.
            AudioClip clip = night
                ? GetRandomNightMusic()
                : dayMusic;
            if (clip != null)
            {
                sound.PlayMusic(
                    clip,
                    true,
                    fadeDuration,
                    night ? 1f : dayMusicPitch,
                    night ? nightMusicVolume : dayMusicVolume);
            }

            if (transitionSound)
            {
                sound.PlaySfx(night ? nightStartedSound : dayStartedSound);
            }
        }

        private void HandleRainStateChanged(bool raining)
        {
            SoundManager sound = SoundManager.Instance;
            if (sound == null)
            {
                return;
            }

            // Rain starting with no rain clip assigned falls through to StopOverlayMusic, the same
            // as rain ending.
            if (raining && rainMusic != null)
            {
                sound.PlayOverlayMusic(rainMusic, true, fadeDuration, 1f, rainMusicVolume);
                return;
            }

            sound.StopOverlayMusic(fadeDuration);
        }

        private void HandleRunSettled(RunSettlementContext settlement, RunStatisticsSnapshot statistics)
        {
            // A victory leaves the current music untouched; only a loss with a clip assigned
            // changes it.
            if (settlement.IsVictory || farmFailureMusic == null)
            {
                return;
            }

            // Loop is false, so the failure track plays once and is not followed by any other
            // music from this component.
            SoundManager.Instance?.PlayMusic(farmFailureMusic, false, fadeDuration, 1f, farmFailureMusicVolume);
        }

        private AudioClip GetRandomNightMusic()
        {
            if (nightMusic == null || nightMusic.Length == 0)
            {
                return null;
            }

            // Starts at a random index and wraps around until it finds a non-null clip. With 4
            // entries and a start of 2, it checks 2, 3, 0 and 1 in that order.
            int startIndex = Random.Range(0, nightMusic.Length);
            for (int offset = 0; offset < nightMusic.Length; offset++)
            {
                AudioClip clip = nightMusic[(startIndex + offset) % nightMusic.Length];
                if (clip != null)
                {
                    return clip;
                }
            }

            // Reached only when every entry is null.
            return null;
        }
    }
}
