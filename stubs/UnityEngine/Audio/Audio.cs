// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioListener, mixers): playback state is kept, no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    /// <summary>A sound's length and format; it holds sample data only when SetData gives it some.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data;

        public AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType { get; set; }
        public bool preloadAudioData { get; set; } = true;
        public bool loadInBackground { get; set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = Math.Max(0, lengthSamples),
                channels = Math.Max(1, channels),
                frequency = Math.Max(1, frequency),
                data = new float[Math.Max(0, lengthSamples) * Math.Max(1, channels)]
            };
        }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            data ??= new float[samples * channels];
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) data[start + i] = values[i];
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data != null && start + i < data.Length ? data[start + i] : 0f;
            return true;
        }
    }

    /// <summary>Keeps its settings and whether it plays: a non-looping clip stops after its length of (unscaled) time.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private bool paused;
        private float startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>The clips handed to PlayOneShot, for the host to read.</summary>
        public List<AudioClip> OneShots { get; } = new List<AudioClip>();

        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                if (!loop && clip != null && clip.length > 0f && Time.unscaledTime - startedAt >= clip.length / Math.Max(0.01f, Math.Abs(pitch)))
                    playing = false;
                return playing;
            }
        }

        public float time
        {
            get => playing ? Time.unscaledTime - startedAt : 0f;
            set => startedAt = Time.unscaledTime - value;
        }

        public void Play()
        {
            playing = true;
            paused = false;
            startedAt = Time.unscaledTime;
        }

        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); startedAt += delay; }
        public void PlayScheduled(double time) => Play();
        public void Stop() { playing = false; paused = false; }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots.Add(clip);
            if (OneShots.Count > 64) OneShots.RemoveAt(0);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    /// <summary>A mixer whose exposed parameters are kept by name.</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> exposed = new Dictionary<string, float>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool SetFloat(string name, float value) { exposed[name] = value; return true; }

        public bool GetFloat(string name, out float value) => exposed.TryGetValue(name, out value);

        public bool ClearFloat(string name) => exposed.Remove(name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }
}
