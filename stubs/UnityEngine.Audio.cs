// Stand-in for Unity's audio: clips hold real samples, sources keep their play state and are
// advanced by the frame loop, and the listener mixes what plays and hands the mix to its
// OnAudioFilterRead components, as Unity's audio thread would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        /// <summary>
        /// Every clip reports Loaded and LoadAudioData succeeds at once because the samples stay in
        /// memory from Create; in Unity a clip can be unloaded or still loading.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency, data = new float[lengthSamples * Math.Max(1, channels)] };

        public bool SetData(float[] src, int offsetSamples)
        {
            Array.Copy(src, 0, data, offsetSamples * channels, Math.Min(src.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] dst, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < dst.Length; i++) dst[i] = data.Length == 0 ? 0 : data[(start + i) % data.Length];
            return true;
        }
        internal float Frame(int sample, int ch) => sample < 0 || sample >= samples ? 0f : data[sample * channels + Math.Min(ch, channels - 1)];
    }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> AllSources = new List<AudioSource>();
        /// <summary>Every one-shot that played, newest last, so the host can show what was heard.</summary>
        public static readonly List<(string source, string clip, float volume)> OneShots = new List<(string, string, float)>();
        public static event Action<AudioSource, AudioClip, float> OneShotPlayed;

        private float playhead;
        private readonly List<(AudioClip clip, float vol, float at)> shots = new List<(AudioClip, float, float)>();
        private AudioClip clipNow;
        /// <summary>A new clip stops the source, as in Unity; a stopped source plays from the time set before Play.</summary>
        public AudioClip clip { get => clipNow; set { if (value != clipNow) { isPlaying = IsPaused = false; playhead = 0; } clipNow = value; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public bool IsPaused { get; private set; }

        public AudioSource() { AllSources.Add(this); }
        internal override void OnRemoved() { AllSources.Remove(this); }

        public float time
        {
            get => clip == null ? 0f : playhead / clip.frequency;
            set => playhead = clip == null ? 0 : Mathf.Clamp(value, 0, clip.length) * clip.frequency;
        }
        public int timeSamples { get => (int)playhead; set => playhead = value; }

        public void Play() { if (clip == null) return; if (!IsPaused && isPlaying) playhead = 0; isPlaying = true; IsPaused = false; }
        /// <summary>
        /// The delay is ignored. This call and the next two start playback at once, while Unity
        /// waits the delay or schedules on the DSP clock.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void PlayScheduled(double t) { Play(); }
        public void Stop() { isPlaying = false; IsPaused = false; playhead = 0; shots.Clear(); }
        public void Pause() { if (isPlaying) { isPlaying = false; IsPaused = true; } }
        public void UnPause() { if (IsPaused) { isPlaying = true; IsPaused = false; } }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            var c = clip;
            if (c == null) return;
            OneShots.Add((name, c.name, volumeScale));
            shots.Add((c, volumeScale, 0));
            OneShotPlayed?.Invoke(this, c, volumeScale);
        }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio"); go.transform.position = position;
            var s = go.AddComponent<AudioSource>(); s.clip = c; s.volume = volume; s.spatialBlend = 1f; s.Play();
            Destroy(go, c.length);
        }

        internal void Mix(float[] buf, int frames, int rate)
        {
            // The gain ignores AudioListener.pause, so unlike Unity, pausing the listener does not
            // silence the sources.
            bool on = gameObject != null && gameObject.activeInHierarchy && enabled && !mute;
            float g = on ? volume * Gain3D() : 0f;
            if (isPlaying && clip != null)
            {
                // Math.Abs makes a negative pitch play forward at the same speed, while Unity
                // plays the clip backward.
                float step = clip.frequency * Math.Abs(pitch) / rate;
                for (int i = 0; i < frames; i++)
                {
                    int s = (int)playhead;
                    if (s >= clip.samples) { if (loop && clip.samples > 0) { playhead -= clip.samples; s = (int)playhead; } else { isPlaying = false; playhead = 0; break; } }
                    buf[i * 2] += clip.Frame(s, 0) * g; buf[i * 2 + 1] += clip.Frame(s, 1) * g;
                    playhead += step;
                }
            }
            for (int k = shots.Count - 1; k >= 0; k--)
            {
                var (c, v, at) = shots[k];
                float step = c.frequency * Math.Abs(pitch) / rate;
                for (int i = 0; i < frames; i++, at += step) { int s = (int)at; if (s >= c.samples) break; buf[i * 2] += c.Frame(s, 0) * g * v; buf[i * 2 + 1] += c.Frame(s, 1) * g * v; }
                if (at >= c.samples) shots.RemoveAt(k); else shots[k] = (c, v, at);
            }
        }
        private float Gain3D()
        {
            var l = AudioListener.Current;
            if (spatialBlend <= 0f || l == null) return 1f;
            float d = Vector3.Distance(l.transform.position, transform.position);
            // spatialBlend only scales the volume by distance. There is no panning by direction,
            // panStereo is ignored and Custom rolloff uses the inverse curve, unlike Unity.
            float g3 = rolloffMode == AudioRolloffMode.Linear ? 1f - Mathf.InverseLerp(minDistance, maxDistance, d) : Mathf.Min(1f, minDistance / Mathf.Max(d, 0.0001f));
            return Mathf.Lerp(1f, g3, spatialBlend);
        }

        internal static void AdvanceAll(float dt)
        {
            int rate = AudioSettings.outputSampleRate, frames = Math.Max(1, (int)(dt * rate));
            var buf = new float[frames * 2];
            foreach (var s in AllSources.ToArray()) if (!s.destroyed) s.Mix(buf, frames, rate);
            var l = AudioListener.Current;
            if (l == null) return;
            for (int i = 0; i < buf.Length; i++) buf[i] *= AudioListener.volume;
            foreach (var c in l.gameObject.GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && c.enabled) m.Invoke(c, new object[] { buf, 2 });
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        internal static AudioListener Current => Object.FindObjectsOfType<AudioListener>().FirstOrDefault(l => l.enabled);
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        public static double dspTime => Time.realtimeSinceStartup;
    }

    /// <summary>
    /// These filters only hold their settings. Nothing in the mix reads them, so the sound passes
    /// through unfiltered, unlike in Unity.
    /// </summary>
    public sealed class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public sealed class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float highpassResonanceQ { get; set; } = 1f; }
}

namespace UnityEngine.Audio
{
    // Stand-in for Unity's audio mixer group.
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup> { new AudioMixerGroup { name = "Master" } };
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.FindAll(g => g.name.Contains(subPath)).ToArray();
    }
}
