// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioListener, mixer groups): playback state is kept, no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    /// <summary>A sound's length and format; it holds sample data only when SetData gives it some.</summary>
    public sealed class AudioClip : Object
    {

        public AudioClip() { }

        internal int samples { get; private set; }
        internal int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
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
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>The clips handed to PlayOneShot, for the host to read.</summary>
        internal List<AudioClip> OneShots { get; } = new List<AudioClip>();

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

        public void Play()
        {
            playing = true;
            paused = false;
            startedAt = Time.unscaledTime;
        }
        public void Stop() { playing = false; paused = false; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots.Add(clip);
            if (OneShots.Count > 64) OneShots.RemoveAt(0);
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
