/*
 * A single scene-wide audio manager owns three AudioSources: music, one-shot SFX, and an overlay
 * music channel. Awake claims the static Instance, binds the sources, loads saved volumes from
 * PlayerPrefs, applies them and registers a GM panel drawer; OnDestroy reverses this and saves.
 * Each music channel changes clips through its own tracked fade-out, swap and fade-in coroutine,
 * so a new request cancels the pending one. SFX play as one-shots and wait for clip data that is
 * still loading. Every volume setter applies the new value, saves it and raises VolumeChanged.
 */
using System;
using System.Collections;
using Fenberio.Audio;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Managers
{
    /// <summary>
    /// The negative order runs this Awake ahead of default-order scripts, so Instance is usually
    /// set before other components look for it.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Audio/Sound Manager")]
    public sealed class SoundManager : MonoBehaviour
    {
        public static SoundManager Instance { get; private set; }
        /// <summary>
        /// Raised after every setter change, once the new volumes are applied and saved.
        /// </summary>
        public static event Action VolumeChanged;

        [SerializeField] private bool persistAcrossScenes = true;

        [Header("Channels")]
        [SerializeField] private AudioSource musicSource;
        [SerializeField] private AudioSource sfxSource;
        [SerializeField] private AudioSource overlayMusicSource;
        [Header("Volume")]
        [SerializeField, Range(0f, 1f)] private float masterVolume = 1f;
        [SerializeField, Range(0f, 1f)] private float musicVolume = 1f;
        [SerializeField, Range(0f, 1f)] private float sfxVolume = 1f;
        [SerializeField] private bool loadSavedSettings = true;
        [SerializeField] private bool muted;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Each routine field is paired with the clip that routine is moving to, or null when it is
        /// stopping the channel. PlayMusic compares the two to decide whether a request for the
        /// current clip can be ignored.
        /// </summary>
        private Coroutine musicRoutine;
        private AudioClip musicRoutineTarget;
        private Coroutine overlayMusicRoutine;
        private AudioClip overlayMusicRoutineTarget;
        /// <summary>
        /// Per-request scale from the last PlayMusic call, multiplied in by ApplyVolumes; it lasts
        /// until the next PlayMusic call.
        /// </summary>
        private float musicVolumeScale = 1f;
        private float overlayMusicVolumeScale = 1f;

        private const string MasterVolumeKey = "Fenberio.Audio.MasterVolume";
        private const string MusicVolumeKey = "Fenberio.Audio.MusicVolume";
        private const string SfxVolumeKey = "Fenberio.Audio.SfxVolume";
        private const string MutedKey = "Fenberio.Audio.Muted";
        /// <summary>
        /// The migration checks this stored version; once the stored value reaches
        /// CurrentSettingsVersion, the migration is skipped.
        /// </summary>
        private const string SettingsVersionKey = "Fenberio.Audio.SettingsVersion";
        private const int CurrentSettingsVersion = 1;
        private const string GmKey = "Audio";

        public float MasterVolume => masterVolume;
        public float MusicVolume => musicVolume;
        public float SfxVolume => sfxVolume;
        public bool IsMuted => muted;
        public AudioClip CurrentMusic => musicSource != null ? musicSource.clip : null;
        public AudioSource MusicChannel => musicSource;
        public AudioSource SfxChannel => sfxSource;
        public AudioSource OverlayMusicChannel => overlayMusicSource;

        private void Awake()
        {
            // A duplicate is only disabled, not destroyed; the Instance check in OnDestroy keeps
            // it from saving settings or clearing the real manager.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning($"[SoundManager] Duplicate manager on {name} was disabled.", this);
                enabled = false;
                return;
            }

            Instance = this;
            ResolveSources();
            // Saved settings are loaded before ApplyVolumes, so the first volumes pushed to the
            // sources are the saved ones.
            if (loadSavedSettings) LoadSettings();
            ApplyVolumes();
            if (Application.isPlaying && persistAcrossScenes) DontDestroyOnLoad(gameObject);
            GMPanel.RegisterCustomDrawer(GmKey, GmKey, DrawGmControls);
            debug.Log(this, nameof(SoundManager), "Audio channels ready.");
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            GMPanel.UnregisterCustomDrawer(GmKey);
            SaveSettings();
            Instance = null;
        }

        /// <summary>
        /// Clamps and reapplies after inspector edits, so the change is heard right away.
        /// </summary>
        private void OnValidate()
        {
            masterVolume = Mathf.Clamp01(masterVolume);
            musicVolume = Mathf.Clamp01(musicVolume);
            sfxVolume = Mathf.Clamp01(sfxVolume);
            ResolveSources();
            ApplyVolumes();
        }

        public static bool TryPlaySfx(SoundCue cue)
        {
            if (cue == null || !cue.IsConfigured) return false;
            // An unconfigured or null cue returns false quietly; a missing manager returns false
            // with a warning.
            if (Instance != null) return Instance.PlaySfx(cue);
            Debug.LogWarning("[SoundManager] A configured SFX could not play because no active SoundManager exists.");
            return false;
        }

        public bool PlaySfx(SoundCue cue)
        {
            if (cue == null || sfxSource == null) return false;

            AudioClip clip = cue.GetRandomClip();
            if (clip == null) return false;

            float pitch = cue.GetRandomPitch();
            // Clip data is loaded on demand. A failed load request, or a clip whose state is
            // Failed, returns false. A clip still Loading is queued and returns true even though
            // nothing is audible yet.
            if (clip.loadState == AudioDataLoadState.Unloaded && !clip.LoadAudioData())
            {
                Debug.LogWarning($"[SoundManager] Failed to request audio data for '{clip.name}'.", clip);
                return false;
            }

            if (clip.loadState == AudioDataLoadState.Loading)
            {
                // Pitch is rolled before waiting, so the delayed playback uses that same roll.
                StartCoroutine(PlaySfxWhenLoaded(clip, cue.Volume, pitch));
                return true;
            }

            if (clip.loadState == AudioDataLoadState.Failed)
            {
                Debug.LogWarning($"[SoundManager] Audio data failed to load for '{clip.name}'.", clip);
                return false;
            }

            PlayLoadedSfx(clip, cue.Volume, pitch);
            return true;
        }

        private IEnumerator PlaySfxWhenLoaded(AudioClip clip, float volume, float pitch)
        {
            while (clip != null && clip.loadState == AudioDataLoadState.Loading) yield return null;

            // Polls once per frame; a clip that has been destroyed in the meantime ends the wait
            // without a warning.
            if (clip == null) yield break;
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                Debug.LogWarning($"[SoundManager] Audio data failed to load for '{clip.name}'.", clip);
                yield break;
            }

            PlayLoadedSfx(clip, volume, pitch);
        }

        private void PlayLoadedSfx(AudioClip clip, float volume, float pitch)
        {
            if (sfxSource == null || clip == null) return;

            // Sets the pitch of the shared SFX source, which keeps that value until the next SFX
            // sets it again.
            sfxSource.pitch = pitch;
            sfxSource.PlayOneShot(clip, volume);
            debug.Log(this, nameof(SoundManager), $"SFX: {clip.name}");
        }

        public void PlayMusic(
            AudioClip clip, bool loop = true, float fadeDuration = 0.5f, float pitch = 1f,
            float volumeScale = 1f)
        {
            if (musicSource == null || clip == null) return;
            // The scale is stored before the early return, so a request that is ignored still
            // records it. The new scale only reaches the source at the next ApplyVolumes call,
            // from a setter or a clip change.
            musicVolumeScale = Mathf.Clamp01(volumeScale);
            // The pitch is clamped to -3..3, the range an AudioSource accepts.
            float targetPitch = Mathf.Clamp(pitch, -3f, 3f);

            // Same clip already playing at the same pitch is left alone, unless a pending change (such
            // as a StopMusic fade-out) is taking the channel elsewhere; the loop flag is not compared.
            if (musicSource.clip == clip && musicSource.isPlaying
                && (musicRoutine == null || musicRoutineTarget == clip)
                && Mathf.Approximately(musicSource.pitch, targetPitch)) return;

            // An interrupted routine leaves the volume wherever its fade had reached, and the new
            // routine fades out from that value.
            if (musicRoutine != null) StopCoroutine(musicRoutine);
            musicRoutineTarget = clip;
            musicRoutine = StartCoroutine(ChangeMusic(
                clip, loop, Mathf.Max(0f, fadeDuration), targetPitch));
        }

        public void StopMusic(float fadeDuration = 0.5f)
        {
            if (musicSource == null) return;
            if (musicRoutine != null) StopCoroutine(musicRoutine);
            // A null target marks the channel as leaving its clip, so a later PlayMusic with the
            // current clip restarts it instead of being ignored.
            musicRoutineTarget = null;
            // The stop path resets pitch to 1 and loop to false.
            musicRoutine = StartCoroutine(ChangeMusic(null, false, Mathf.Max(0f, fadeDuration), 1f));
        }

        /// <summary>
        /// Mirrors PlayMusic with its own source, routine, target and scale, so both music channels
        /// can fade at the same time without cancelling each other.
        /// </summary>
        public void PlayOverlayMusic(
            AudioClip clip, bool loop = true, float fadeDuration = 0.5f, float pitch = 1f,
            float volumeScale = 1f)
        {
            if (overlayMusicSource == null || clip == null) return;
            overlayMusicVolumeScale = Mathf.Clamp01(volumeScale);
            float targetPitch = Mathf.Clamp(pitch, -3f, 3f);

            if (overlayMusicSource.clip == clip && overlayMusicSource.isPlaying
                && (overlayMusicRoutine == null || overlayMusicRoutineTarget == clip)
                && Mathf.Approximately(overlayMusicSource.pitch, targetPitch)) return;

            if (overlayMusicRoutine != null) StopCoroutine(overlayMusicRoutine);
            overlayMusicRoutineTarget = clip;
            overlayMusicRoutine = StartCoroutine(ChangeOverlayMusic(
                clip, loop, Mathf.Max(0f, fadeDuration), targetPitch));
        }

        public void StopOverlayMusic(float fadeDuration = 0.5f)
        {
            if (overlayMusicSource == null) return;
            if (overlayMusicRoutine != null) StopCoroutine(overlayMusicRoutine);
            overlayMusicRoutineTarget = null;
            overlayMusicRoutine = StartCoroutine(ChangeOverlayMusic(
                null, false, Mathf.Max(0f, fadeDuration), 1f));
        }

        /// <summary>
        /// Each setter saves right away, so dragging a GM slider writes PlayerPrefs on every frame
        /// the value changes.
        /// </summary>
        public void SetMasterVolume(float value) { masterVolume = Mathf.Clamp01(value); CommitVolumeChange(); }
        public void SetMusicVolume(float value) { musicVolume = Mathf.Clamp01(value); CommitVolumeChange(); }
        public void SetSfxVolume(float value) { sfxVolume = Mathf.Clamp01(value); CommitVolumeChange(); }
        public void SetMuted(bool value) { muted = value; CommitVolumeChange(); }

        public void SaveSettings()
        {
            PlayerPrefs.SetFloat(MasterVolumeKey, masterVolume);
            PlayerPrefs.SetFloat(MusicVolumeKey, musicVolume);
            PlayerPrefs.SetFloat(SfxVolumeKey, sfxVolume);
            PlayerPrefs.SetInt(MutedKey, muted ? 1 : 0);
            PlayerPrefs.Save();
        }

        public void LoadSettings()
        {
            MigrateLegacySilentDefaults();
            // Each field's current value is the fallback, so a missing key keeps the inspector
            // value. Loaded values are not clamped here.
            masterVolume = PlayerPrefs.GetFloat(MasterVolumeKey, masterVolume);
            musicVolume = PlayerPrefs.GetFloat(MusicVolumeKey, musicVolume);
            sfxVolume = PlayerPrefs.GetFloat(SfxVolumeKey, sfxVolume);
            muted = PlayerPrefs.GetInt(MutedKey, muted ? 1 : 0) != 0;
        }

        private void MigrateLegacySilentDefaults()
        {
            // Runs once per stored version; the version is written even when nothing needed
            // changing.
            if (PlayerPrefs.GetInt(SettingsVersionKey, 0) >= CurrentSettingsVersion) return;

            // All three volume keys must exist and all be zero, with the muted flag 0 or missing.
            // Stored 0, 0, 0 unmuted becomes 1, 1, 1; the same zeros with muted 1 are left as they
            // are.
            bool hasLegacyVolumeValues = PlayerPrefs.HasKey(MasterVolumeKey)
                && PlayerPrefs.HasKey(MusicVolumeKey)
                && PlayerPrefs.HasKey(SfxVolumeKey);
            bool legacyVolumesAreZero = hasLegacyVolumeValues
                && Mathf.Approximately(PlayerPrefs.GetFloat(MasterVolumeKey), 0f)
                && Mathf.Approximately(PlayerPrefs.GetFloat(MusicVolumeKey), 0f)
                && Mathf.Approximately(PlayerPrefs.GetFloat(SfxVolumeKey), 0f);
            bool legacyUnmuted = PlayerPrefs.GetInt(MutedKey, 0) == 0;

            if (legacyVolumesAreZero && legacyUnmuted)
            {
                PlayerPrefs.SetFloat(MasterVolumeKey, 1f);
                PlayerPrefs.SetFloat(MusicVolumeKey, 1f);
                PlayerPrefs.SetFloat(SfxVolumeKey, 1f);
                Debug.Log("[SoundManager] Migrated legacy zero-volume defaults to audible values.");
            }

            PlayerPrefs.SetInt(SettingsVersionKey, CurrentSettingsVersion);
            PlayerPrefs.Save();
        }

        private IEnumerator ChangeMusic(AudioClip nextClip, bool loop, float duration, float pitch)
        {
            // The fade starts from the live volume, which may be partway through an interrupted
            // fade.
            float startVolume = musicSource.volume;
            if (musicSource.isPlaying && duration > 0f)
            {
                // Unscaled time keeps fades moving while Time.timeScale is 0. The loop exits
                // before reaching exactly 0, and Stop then cuts the rest.
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    musicSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / duration);
                    yield return null;
                }
            }

            musicSource.Stop();
            musicSource.clip = nextClip;
            musicSource.loop = loop;
            musicSource.pitch = pitch;
            // Recomputes this channel's target from master, music volume and scale, and also
            // resets the other two sources to their computed volumes.
            ApplyVolumes();

            if (nextClip != null)
            {
                // The target is read back after ApplyVolumes; master 0.8, music 0.5 and scale 1
                // fade in from 0 to 0.4.
                float targetVolume = musicSource.volume;
                musicSource.volume = duration > 0f ? 0f : targetVolume;
                musicSource.Play();
                if (duration > 0f)
                {
                    for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                    {
                        musicSource.volume = Mathf.Lerp(0f, targetVolume, elapsed / duration);
                        yield return null;
                    }
                    // Snaps to the exact target, because the loop ends one step short.
                    musicSource.volume = targetVolume;
                }
                debug.Log(this, nameof(SoundManager), $"Music: {nextClip.name}");
            }
            // Cleared only when the routine finishes; a routine that was stopped never gets here,
            // but its caller has already replaced the field.
            musicRoutine = null;
        }

        private IEnumerator ChangeOverlayMusic(
            AudioClip nextClip, bool loop, float duration, float pitch)
        {
            float startVolume = overlayMusicSource.volume;
            if (overlayMusicSource.isPlaying && duration > 0f)
            {
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    overlayMusicSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / duration);
                    yield return null;
                }
            }

            overlayMusicSource.Stop();
            overlayMusicSource.clip = nextClip;
            overlayMusicSource.loop = loop;
            overlayMusicSource.pitch = pitch;
            ApplyVolumes();

            if (nextClip != null)
            {
                float targetVolume = overlayMusicSource.volume;
                overlayMusicSource.volume = duration > 0f ? 0f : targetVolume;
                overlayMusicSource.Play();
                if (duration > 0f)
                {
                    for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                    {
                        overlayMusicSource.volume = Mathf.Lerp(0f, targetVolume, elapsed / duration);
                        yield return null;
                    }
                    overlayMusicSource.volume = targetVolume;
                }
                debug.Log(this, nameof(SoundManager), $"Overlay music: {nextClip.name}");
            }
            overlayMusicRoutine = null;
        }

        /// <summary>
        /// Empty slots are filled by component order: the first AudioSource on this GameObject for
        /// music, the second for SFX and the third for overlay. Assigned fields are kept. Both
        /// music sources get priority 0, the highest, and SFX gets 128; all three are fully 2D.
        /// </summary>
        private void ResolveSources()
        {
            AudioSource[] sources = GetComponents<AudioSource>();
            if (musicSource == null && sources.Length >= 1) musicSource = sources[0];
            if (sfxSource == null && sources.Length >= 2) sfxSource = sources[1];
            if (overlayMusicSource == null && sources.Length >= 3) overlayMusicSource = sources[2];

            if (musicSource != null)
            {
                musicSource.playOnAwake = false;
                musicSource.spatialBlend = 0f;
                musicSource.priority = 0;
            }
            if (sfxSource != null)
            {
                sfxSource.playOnAwake = false;
                sfxSource.loop = false;
                sfxSource.spatialBlend = 0f;
                sfxSource.priority = 128;
            }
            if (overlayMusicSource != null)
            {
                overlayMusicSource.playOnAwake = false;
                overlayMusicSource.spatialBlend = 0f;
                overlayMusicSource.priority = 0;
            }
        }

        /// <summary>
        /// Apply first, so listeners of VolumeChanged read sources that already carry the new
        /// volumes.
        /// </summary>
        private void CommitVolumeChange()
        {
            ApplyVolumes();
            SaveSettings();
            VolumeChanged?.Invoke();
        }

        private void ApplyVolumes()
        {
            // Mute zeroes only the effective master and keeps the stored values, so unmuting
            // restores them. Master 0.8, music 0.5 and scale 0.5 give a music volume of 0.2.
            float finalMaster = muted ? 0f : masterVolume;
            if (musicSource != null) musicSource.volume = finalMaster * musicVolume * musicVolumeScale;
            if (sfxSource != null) sfxSource.volume = finalMaster * sfxVolume;
            if (overlayMusicSource != null) overlayMusicSource.volume = finalMaster * musicVolume * overlayMusicVolumeScale;
        }

        /// <summary>
        /// Drawn by the GM panel's callback; each control writes through the same setters as
        /// gameplay code.
        /// </summary>
        private void DrawGmControls()
        {
            DrawVolumeSlider("Master", masterVolume, SetMasterVolume);
            DrawVolumeSlider("Music", musicVolume, SetMusicVolume);
            DrawVolumeSlider("SFX", sfxVolume, SetSfxVolume);
            GUILayout.BeginHorizontal();
            GUILayout.Label(muted ? "Muted" : "Active", GUILayout.Width(70f));
            if (GUILayout.Button(muted ? "Unmute" : "Mute")) SetMuted(!muted);
            GUILayout.EndHorizontal();
        }

        private static void DrawVolumeSlider(string label, float value, Action<float> setter)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(55f));
            float newValue = GUILayout.HorizontalSlider(value, 0f, 1f);
            GUILayout.Label(newValue.ToString("F2"), GUILayout.Width(38f));
            GUILayout.EndHorizontal();
            // Commits only when the slider actually moved, so idle frames do not save or raise
            // VolumeChanged.
            if (!Mathf.Approximately(newValue, value)) setter(newValue);
        }
    }
}
