/*
 * Synthesizes the phone's sounds at load time as mono 44.1 kHz sample buffers and wraps them in
 * Unity AudioClips. Build fills the static clip fields; each generator allocates N(seconds)
 * samples, mixes oscillator output into them, mostly through AddTone, and passes the buffer to
 * Make, which fades both ends and creates the clip. Tones and Sweep are small builders for beep
 * sequences and pitch glides. If a generator throws, Build logs it and the fields after it keep
 * their earlier values, null for the single clips.
 */
using System;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>Creates the phone's sounds (ringtones and alerts) in code, so the mod needs no audio files.</summary>
    internal static class PhoneSynth
    {
        private const int SR = 44100;

        /// <summary>
        /// Starts as an empty array, so its Length is 0 until Build runs.
        /// </summary>
        internal static AudioClip[] Ringtones = new AudioClip[0];
        internal static AudioClip Vibrate, Notification, Shutter, Tap, RingBack, Busy, CallEnd;
        internal static AudioClip CallConnect, Unlock, LockSound, Click, Error, Sent;

        internal static void Build()
        {
            try
            {
                // This order fixes the ringtone indices: 0 classic, 1 marimba, 2 digital, 3 synth.
                Ringtones = new[] { RingClassic(), RingMarimba(), RingDigital(), RingSynth() };
                Vibrate = MakeVibrate();
                Notification = MakeNotification();
                Shutter = MakeShutter();
                Tap = MakeTap();
                RingBack = MakeRingBack();
                Busy = MakeBusy();
                CallEnd = Tones("CallEnd", new[] { 880f, 660f, 440f }, 0.110f, 0.030f, 0.35f, Wave.Sine);
                CallConnect = Tones("CallConnect", new[] { 660f, 990f }, 0.090f, 0.020f, 0.35f, Wave.Sine);
                Unlock = Sweep("Unlock", 420f, 980f, 0.09f, 0.28f);
                LockSound = Sweep("Lock", 900f, 380f, 0.08f, 0.25f);
                Click = MakeClick();
                Error = Tones("Error", new[] { 220f, 196f }, 0.12f, 0.02f, 0.30f, Wave.Square);
                Sent = Sweep("Sent", 700f, 1500f, 0.12f, 0.22f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not generate sounds: " + e);
            }
        }

        private enum Wave { Sine, Square, Saw, Triangle }

        private static float Osc(Wave w, float phase)
        {
            // Phase is counted in cycles and only its fractional part is used, so 2.25 gives the
            // same sample as 0.25; for a square wave both return 1.
            float p = phase - Mathf.Floor(phase);
            switch (w)
            {
                case Wave.Square: return p < 0.5f ? 1f : -1f;
                case Wave.Saw: return p * 2f - 1f;
                case Wave.Triangle: return 4f * Mathf.Abs(p - 0.5f) - 1f;
                default: return Mathf.Sin(p * Mathf.PI * 2f);
            }
        }

        private static AudioClip Make(string name, float[] data)
        {
            // Each end is scaled linearly from 0 toward 1 over the fade length to avoid clicks;
            // 200 samples is about 4.5 ms, and short buffers use a quarter of their length, e.g.
            // 400 samples fade over 100 at each end.
            int fade = Mathf.Min(200, data.Length / 4);
            for (int i = 0; i < fade; i++)
            {
                float f = i / (float)fade;
                data[i] *= f;
                data[data.Length - 1 - i] *= f;
            }
            AudioClip clip = AudioClip.Create("CompanyPhone_" + name, data.Length, 1, SR, false);
            clip.SetData(data, 0);
            // Keeps the clip from being freed when Unity unloads unused assets.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Seconds to samples, at least 1; 0.5 s gives 22050.
        /// </summary>
        private static int N(float seconds) { return Mathf.Max(1, (int)(seconds * SR)); }

        private static void AddTone(float[] buf, float start, float dur, float freq, float amp, Wave w,
            float attack = 0.005f, float decay = 0f, float harmonic2 = 0f, float harmonic4 = 0f)
        {
            // Samples past the buffer end are dropped, and += mixes into what is already there, so
            // tones may overlap.
            int startI = N(start);
            int dcount = N(dur);
            for (int i = 0; i < dcount && startI + i < buf.Length; i++)
            {
                float t = i / (float)SR;
                // The envelope rises linearly over attack, floored at 0.5 ms so it never divides
                // by zero, decays exponentially with time constant decay when that is positive,
                // and fades linearly to zero over the last 10 ms of dur.
                float env = Mathf.Min(1f, t / Mathf.Max(0.0005f, attack));
                if (decay > 0f) env *= Mathf.Exp(-t / decay);
                float tail = Mathf.Clamp01((dur - t) / 0.010f);
                env *= tail;
                float s = Osc(w, freq * t);
                if (harmonic2 > 0f) s += harmonic2 * Mathf.Sin(2f * Mathf.PI * freq * 2f * t);
                // The fourth harmonic dies away with a 50 ms time constant, so it colours only the
                // start of the note; the second harmonic lasts the whole note.
                if (harmonic4 > 0f) s += harmonic4 * Mathf.Sin(2f * Mathf.PI * freq * 4f * t) * Mathf.Exp(-t / 0.05f);
                buf[startI + i] += s * amp * env;
            }
        }

        /// <summary>
        /// Equal temperament from MIDI note numbers: 69 gives 440 Hz, 81 gives 880 Hz, 60 about
        /// 261.6 Hz.
        /// </summary>
        private static float Note(int midi) { return 440f * Mathf.Pow(2f, (midi - 69) / 12f); }

        private static AudioClip RingClassic()
        {
            float[] buf = new float[N(3.2f)];
            for (int burst = 0; burst < 2; burst++)
            {
                int start = N(burst * 0.55f);
                int count = N(0.42f);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)SR;
                    // A 24 Hz gate switches the two-tone signal between full and 0.35 level; two
                    // 0.42 s bursts start 0.55 s apart.
                    float square = Mathf.Sin(2f * Mathf.PI * 24f * t) > 0f ? 1f : 0.35f;
                    float tone = 0.5f * Mathf.Sin(2f * Mathf.PI * 1180f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 1420f * t);
                    float env = Mathf.Min(1f, t / 0.01f) * Mathf.Clamp01((0.42f - t) / 0.020f);
                    buf[start + i] += tone * square * env * 0.55f;
                }
            }
            return Make("RingClassic", buf);
        }

        private static AudioClip RingMarimba()
        {
            int[] notes = { 76, 79, 84, 79, 76, 74, 76, -1, 72, 76, 79, 76 };
            float[] buf = new float[N(3.4f)];
            float t = 0f;
            foreach (int n in notes)
            {
                // Notes of -1 are rests; onsets are 0.16 s apart but each rings 0.34 s, so
                // neighbours overlap. The last onset is at 1.76 s, ending near 2.1 s of the 3.4 s
                // buffer.
                if (n > 0) AddTone(buf, t, 0.34f, Note(n), 0.45f, Wave.Sine, 0.003f, 0.11f, 0f, 0.35f);
                t += 0.16f;
            }
            return Make("RingMarimba", buf);
        }

        private static AudioClip RingDigital()
        {
            float[] buf = new float[N(2.6f)];
            float t = 0f;
            for (int burst = 0; burst < 2; burst++)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Each burst is four 70 ms beeps every 0.12 s plus a 0.22 s pause, so the
                    // second burst starts at 0.70 s and the last beep ends near 1.13 s.
                    AddTone(buf, t, 0.07f, 1760f, 0.28f, Wave.Square, 0.002f);
                    t += 0.12f;
                }
                t += 0.22f;
            }
            return Make("RingDigital", buf);
        }

        private static AudioClip RingSynth()
        {
            int[] melody = { 60, 64, 67, 72, 76, 72, 67, 64, 62, 65, 69, 74, 77, 74, 69, 65 };
            float[] buf = new float[N(3.0f)];
            float t = 0f;
            foreach (int n in melody)
            {
                AddTone(buf, t, 0.13f, Note(n), 0.22f, Wave.Saw, 0.004f, 0.08f);
                // A second, quieter triangle voice 0.5% sharp is layered on each note.
                AddTone(buf, t, 0.13f, Note(n) * 1.005f, 0.12f, Wave.Triangle, 0.004f, 0.08f);
                t += 0.12f;
            }
            float prev = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                // One-pole low-pass filter: each output moves a quarter of the way toward the
                // input, then a 1.6 gain restores level.
                prev += 0.25f * (buf[i] - prev);
                buf[i] = prev * 1.6f;
            }
            return Make("RingSynth", buf);
        }

        private static AudioClip MakeVibrate()
        {
            float[] buf = new float[N(1.4f)];
            // The fixed seed makes the noise, and so the clip, identical on every build; plain
            // assignment works because the bursts at 0 and 0.5 s do not overlap.
            System.Random rng = new System.Random(3);
            for (int burst = 0; burst < 2; burst++)
            {
                int start = N(burst * 0.5f);
                int count = N(0.35f);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)SR;
                    float env = Mathf.Min(1f, t / 0.02f) * Mathf.Clamp01((0.35f - t) / 0.030f);
                    float s = Osc(Wave.Square, 150f * t) * 0.5f + ((float)(rng.NextDouble() * 2 - 1) * 0.15f);
                    buf[start + i] = s * env * 0.5f;
                }
            }
            return Make("Vibrate", buf);
        }

        private static AudioClip MakeNotification()
        {
            float[] buf = new float[N(0.70f)];
            AddTone(buf, 0f, 0.50f, Note(83), 0.40f, Wave.Sine, 0.003f, 0.12f, 0.2f, 0.3f);
            AddTone(buf, 0.13f, 0.55f, Note(88), 0.40f, Wave.Sine, 0.003f, 0.16f, 0.2f, 0.3f);
            return Make("Notification", buf);
        }

        private static AudioClip MakeShutter()
        {
            float[] buf = new float[N(0.22f)];
            // Fixed seed here too, so the shutter noise is identical on every build.
            System.Random rnd = new System.Random(42);
            void Burst(float start, float dur, float amp, float smooth)
            {
                int s = N(start), c = N(dur);
                float lp = 0f;
                for (int i = 0; i < c && s + i < buf.Length; i++)
                {
                    float t = i / (float)SR;
                    float noise = (float)(rnd.NextDouble() * 2 - 1);
                    // Raw noise minus its smoothed copy leaves the high part; a larger smooth
                    // removes more low content. Each burst decays with a time constant of 30% of
                    // its length.
                    lp += smooth * (noise - lp);
                    buf[s + i] += (noise - lp) * amp * Mathf.Exp(-t / (dur * 0.3f));
                }
            }
            Burst(0.000f, 0.04f, 0.8f, 0.15f);
            Burst(0.075f, 0.05f, 0.6f, 0.30f);
            return Make("Shutter", buf);
        }

        private static AudioClip MakeTap()
        {
            float[] buf = new float[N(0.03f)];
            AddTone(buf, 0f, 0.025f, 2200f, 0.25f, Wave.Sine, 0.001f, 0.006f);
            return Make("Tap", buf);
        }

        private static AudioClip MakeClick()
        {
            float[] buf = new float[N(0.05f)];
            AddTone(buf, 0f, 0.020f, 3200f, 0.30f, Wave.Square, 0.0005f, 0.004f);
            AddTone(buf, 0.018f, 0.025f, 1600f, 0.25f, Wave.Square, 0.0005f, 0.005f);
            return Make("Click", buf);
        }

        /// <summary>Ringback tone: 425 Hz for 1 s followed by silence, heard on the caller's side while waiting.</summary>
        private static AudioClip MakeRingBack()
        {
            float[] buf = new float[N(4.0f)];
            // Only the first second holds tone, so when looped the clip repeats 1 s on, 3 s off.
            AddTone(buf, 0f, 1.0f, 425f, 0.30f, Wave.Sine, 0.010f);
            return Make("RingBack", buf);
        }

        /// <summary>Busy tone: 425 Hz pulses of 0.24 s, each followed by 0.24 s of silence.</summary>
        private static AudioClip MakeBusy()
        {
            float[] buf = new float[N(1.92f)];
            // Four pulses start 0.48 s apart, filling the 1.92 s buffer.
            for (int k = 0; k < 4; k++) AddTone(buf, k * 0.48f, 0.24f, 425f, 0.30f, Wave.Sine, 0.005f);
            return Make("Busy", buf);
        }

        private static AudioClip Tones(string name, float[] freqs, float dur, float gap, float amp, Wave w)
        {
            // The buffer holds every tone and gap plus 50 ms; CallEnd gets 3 × (0.110 + 0.030) +
            // 0.05 = 0.47 s.
            float[] buf = new float[N(freqs.Length * (dur + gap) + 0.05f)];
            for (int i = 0; i < freqs.Length; i++) AddTone(buf, i * (dur + gap), dur, freqs[i], amp, w, 0.004f);
            return Make(name, buf);
        }

        private static AudioClip Sweep(string name, float f0, float f1, float dur, float amp)
        {
            float[] buf = new float[N(dur + 0.02f)];
            float phase = 0f;
            for (int i = 0; i < N(dur); i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(f0, f1, t / dur);
                // Frequency glides linearly from f0 to f1 and phase is accumulated per sample, so
                // pitch changes without jumps; the extra 20 ms of buffer stays silent.
                phase += f / SR;
                float env = Mathf.Min(1f, t / 0.005f) * Mathf.Clamp01((dur - t) / 0.030f);
                buf[i] = Mathf.Sin(phase * Mathf.PI * 2f) * amp * env;
            }
            return Make(name, buf);
        }
    }
}
