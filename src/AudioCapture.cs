/*
 * Records a mono track at Rate from what the player hears and, if asked, from the microphone, then
 * hands back one mixed buffer. Begin first calls End to drop any capture in progress, then adds a
 * ListenerTap to the game's audio listener and subscribes a MicTap to Dissonance's recorded audio.
 * Each tap averages its channels and feeds a Resampler into its own list under a lock, because its
 * callback can run while Take empties the list. End takes both lists, detaches the taps, adds the
 * microphone at MicGain and soft-clips the sum. ToPcm16 and ToPcm8 turn the result into PCM bytes.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using UnityEngine;

namespace CompanyPhone;

/*
 * Captures what the player hears, through a tap on the game's audio
 * listener, and optionally the microphone, through Dissonance, while they
 * record a message on the CompanyPhone. Both are taken to mono at Rate
 * and mixed into one track when the recording ends.
 */
internal sealed class AudioCapture
{
    /// <summary>
    /// Every tap resamples to this rate, so End can line the two tracks up by sample index.
    /// </summary>
    internal const int Rate = 22050;

    private const float MicGain = 0.9f;
    /// <summary>
    /// A tap stops adding once its list holds more than this, that is 2,646,000 samples. The check
    /// runs once per callback, so a list can end slightly above it.
    /// </summary>
    private const int MaxSamples = Rate * 120;   // two minutes per track

    internal bool Running { get; private set; }
    /// <summary>
    /// Uses the same 0.01 threshold at which ListenerTap.GainFor returns zero.
    /// </summary>
    internal static bool GameMuted => AudioListener.volume < 0.01f;

    private ListenerTap tap;
    private MicTap mic;
    private Dissonance.DissonanceComms comms;

    internal void Begin(bool withMic)
    {
        // Ends and discards any capture in progress, so two taps are never attached at once.
        End();
        StartOfRound sor = StartOfRound.Instance;

        if (sor != null && sor.audioListener != null)
        {
            try
            {
                tap = sor.audioListener.gameObject.AddComponent<ListenerTap>();
                // The listener's output rate becomes the resampler's source rate, and Init also
                // reads the current master volume into the gain.
                tap.Init(AudioSettings.outputSampleRate);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not capture game audio: " + e.Message);
                tap = null;
            }
        }
        // Both sources are optional: a failure only logs a warning and leaves that source out.
        // Running is still set when neither attached, and End then returns null.
        if (withMic && sor != null && sor.voiceChatModule != null)
        {
            try
            {
                mic = new MicTap();
                comms = sor.voiceChatModule;
                comms.SubscribeToRecordedAudio(mic);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not capture microphone: " + e.Message);
                mic = null;
                comms = null;
            }
        }
        Running = true;
    }

    /// <summary>
    /// The mono recording so far. Null when nothing was captured.
    /// </summary>
    internal float[] End()
    {
        // A second call, or a call before Begin, returns null without touching the taps.
        if (!Running) return null;
        Running = false;

        float[] game = null, mic = null;
        // Take also clears the tap's resampler, so any audio callback that runs before Destroy
        // takes effect adds nothing.
        if (tap != null) { game = tap.Take(); UnityEngine.Object.Destroy(tap); tap = null; }
        if (this.mic != null)
        {
            // Unsubscribing comes before Take, so Dissonance stops appending before the list is
            // copied. A failure here is ignored so the samples are still collected.
            try { comms?.UnsubscribeFromRecordedAudio(this.mic); } catch { /* comms gone */ }
            mic = this.mic.Take();
            this.mic = null;
            comms = null;
        }
        if (game == null && mic == null) return null;

        // The shorter track is padded with silence: a 44100-sample game track and a 22050-sample
        // mic track give 44100 samples, and the second half is game audio alone.
        int n = Math.Max(game?.Length ?? 0, mic?.Length ?? 0);
        float[] mix = new float[n];
        for (int i = 0; i < n; i++)
        {
            float s = 0f;
            if (game != null && i < game.Length) s += game[i];
            if (mic != null && i < mic.Length) s += mic[i] * MicGain;
            mix[i] = SoftClip(s);
        }
        return mix;
    }

    // A soft knee above 0.8, so the sum of the two tracks does not clip hard.
    private static float SoftClip(float s)
    {
        float a = Math.Abs(s);
        if (a <= 0.8f) return s;
        // Magnitudes above 0.8 map into the range 0.8 to 1 and never reach 1. For a sum of 1.2,
        // (1.2 - 0.8) / 0.2 = 2 and tanh(2) ≈ 0.964, so the output is about 0.993, with the sign
        // restored afterwards.
        float k = 0.8f + 0.2f * (float)Math.Tanh((a - 0.8f) / 0.2f);
        return s < 0f ? -k : k;
    }

    /// <summary>
    /// Little-endian signed 16-bit, two bytes per sample: 1.0 becomes 32767, -1.0 becomes -32767,
    /// and anything further out is clamped to the short range. Null in gives null out.
    /// </summary>
    internal static byte[] ToPcm16(float[] samples)
    {
        if (samples == null) return null;
        byte[] pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            short v = (short)Mathf.Clamp(Mathf.RoundToInt(samples[i] * short.MaxValue), short.MinValue, short.MaxValue);
            pcm[i * 2] = (byte)(v & 0xFF);
            pcm[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        return pcm;
    }

    /// <summary>
    /// Unsigned 8-bit with 128 as silence: 0 gives 128, 1.0 gives 255 and -1.0 gives 1.
    /// </summary>
    internal static byte[] ToPcm8(float[] samples)
    {
        if (samples == null) return null;
        byte[] pcm = new byte[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            pcm[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(samples[i] * 127f) + 128, 0, 255);
        return pcm;
    }

    /// <summary>
    /// Mono from interleaved frames at any channel count and rate. The
    /// channels are averaged, and each output sample is the mean of the
    /// source samples it covers.
    /// </summary>
    internal static float[] Resample(float[] interleaved, int channels, int fromRate, int toRate)
    {
        // Bad arguments give null instead of throwing.
        if (interleaved == null || channels <= 0 || fromRate <= 0 || toRate <= 0) return null;

        var resampler = new Resampler(fromRate, toRate);
        // Trailing samples that do not fill a whole frame are dropped.
        int frames = interleaved.Length / channels;
        // Reserves the expected output length plus slack, capped so the cast cannot overflow. For
        // example, 48000 frames going from 48000 to 22050 reserve 22054.
        var output = new List<float>((int)Math.Min(int.MaxValue / 2, (long)frames * toRate / fromRate) + 4);

        for (int i = 0; i < frames; i++)
        {
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += interleaved[i * channels + c];
            resampler.Push(sum / channels, output);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Box-average resampler. Each input adds 1 to pos, and each time pos reaches ratio the mean of
    /// the inputs gathered so far is emitted and ratio is subtracted. The fractional remainder
    /// carries into the next call, so buffers of any size join seamlessly. From 44100 to 22050 the
    /// ratio is 2 and each pair becomes its mean. When the ratio is below 1, an input yields as many
    /// outputs as fit, the first its mean and the rest the input itself.
    /// </summary>
    internal sealed class Resampler
    {
        private readonly double ratio;   // source samples per output sample
        /// <summary>
        /// Source samples counted toward the next output, less what earlier outputs used up.
        /// </summary>
        private double pos;
        private float sum;
        private int count;

        internal Resampler(int fromRate, int toRate) => ratio = (double)fromRate / toRate;

        internal void Push(float sample, List<float> output)
        {
            sum += sample;
            count++;
            pos += 1.0;
            while (pos >= ratio)
            {
                pos -= ratio;
                output.Add(count > 0 ? sum / count : sample);
                sum = 0f;
                count = 0;
            }
        }
    }

    /// <summary>
    /// Unity calls OnAudioFilterRead on the audio thread with the listener's mixed output. The data
    /// is only read, never written, so what the player hears is unchanged.
    /// </summary>
    internal sealed class ListenerTap : MonoBehaviour
    {
        // Undoes the game's master volume, so the recording does not depend
        // on the player's volume setting; nothing while muted.
        internal float Gain => gain;

        /// <summary>
        /// Zero below 0.01, otherwise the inverse of the volume with the volume clamped to 0.05 to
        /// 1, so the gain stays between 1 and 20: a volume of 0.5 gives 2, and 0.02 gives 20.
        /// </summary>
        internal static float GainFor(float volume) =>
            volume < 0.01f ? 0f : 1f / Mathf.Clamp(volume, 0.05f, 1f);

        internal void Init(int outputRate)
        {
            gain = GainFor(AudioListener.volume);
            // Source rates below 8000 are raised to 8000 before the Resampler is built.
            lock (gate) resampler = new Resampler(Mathf.Max(8000, outputRate), Rate);
        }

        /// <summary>
        /// Refreshed each frame on the main thread. The field is volatile because the audio thread
        /// reads it.
        /// </summary>
        private void Update() => gain = GainFor(AudioListener.volume);

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (channels <= 0) return;
            lock (gate)
            {
                // A null resampler means Init has not run yet or Take has already ended the
                // capture.
                if (resampler == null || samples.Count > MaxSamples) return;
                int frames = data.Length / channels;
                float gn = gain / channels;      // a mean over the channels, times the gain
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += data[i * channels + c];
                    resampler.Push(sum * gn, samples);
                }
            }
        }

        /// <summary>
        /// Hands over the samples gathered so far and clears the resampler, so the tap records
        /// nothing more until Init runs again.
        /// </summary>
        internal float[] Take()
        {
            lock (gate)
            {
                float[] result = samples.ToArray();
                samples = new List<float>();
                resampler = null;
                return result;
            }
        }

        private Resampler resampler;
        private readonly object gate = new object();
        private List<float> samples = new List<float>(Rate * 30);
        private volatile float gain = 1f;
    }

    /// <summary>
    /// Dissonance calls ReceiveMicrophoneData with each captured buffer and its format. It averages
    /// and resamples like ListenerTap, but with no gain.
    /// </summary>
    internal sealed class MicTap : Dissonance.Audio.Capture.IMicrophoneSubscriber
    {
        public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
        {
            if (buffer.Array == null || format == null || format.Channels <= 0) return;
            lock (gate)
            {
                if (samples.Count > MaxSamples) return;
                // The resampler is rebuilt whenever the reported rate changes, which drops any
                // output sample that was only partly summed.
                if (resampler == null || rate != format.SampleRate)
                {
                    rate = format.SampleRate;
                    resampler = new Resampler(Mathf.Max(8000, rate), Rate);
                }
                int channels = format.Channels;
                int frames = buffer.Count / channels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += buffer.Array[buffer.Offset + i * channels + c];
                    resampler.Push(sum / channels, samples);
                }
            }
        }

        /// <summary>
        /// Does nothing, so the samples gathered so far survive a reset.
        /// </summary>
        public void Reset() { }

        /// <summary>
        /// Unlike ListenerTap.Take, this keeps the resampler, so buffers that arrive afterwards go
        /// into the new list.
        /// </summary>
        internal float[] Take()
        {
            lock (gate)
            {
                float[] result = samples.ToArray();
                samples = new List<float>();
                return result;
            }
        }

        private Resampler resampler;
        private int rate;
        private readonly object gate = new object();
        private List<float> samples = new List<float>(Rate * 30);
    }
}
