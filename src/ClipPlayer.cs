/*
 * Plays an AVI recording on Target. Load reads it through AviFile.Read, decodes the first frame
 * into a texture and, if there is audio, builds an AudioClip on an AudioSource routed to
 * PhoneMaterials.MixerGroup. While Playing, Update takes the position from the audio source's
 * time, or from unscaled frame time without audio, and shows the frame for that position, so the
 * picture follows the sound. Load calls Unload first, so only one recording is held at a time.
 */
using UnityEngine;

namespace CompanyPhone;

/* Plays a recording: its frames onto a texture, its audio through an
 * AudioSource routed to the phone's mixer group.
 *
 * What the screen shows comes from the file's own video stream. */
internal sealed class ClipPlayer : MonoBehaviour
{
    internal UnityEngine.UI.RawImage Target;

    internal bool Loaded => avi != null && avi.Frames.Count > 0;
    internal float Duration => avi != null ? avi.Duration : 0f;
    internal float Position => position;
    internal bool Playing { get; private set; }

    internal Texture Texture => frameTex;

    private AviData avi;
    private Texture2D frameTex;
    private AudioSource audioSrc;
    private AudioClip clip;
    /// <summary>
    /// Frame now on frameTex, or -1 for none, so a JPEG is decoded only when the index changes.
    /// </summary>
    private int shown = -1;
    private float position;

    // ----- playback -----

    internal bool Load(byte[] data)
    {
        Unload();
        avi = AviFile.Read(data);
        if (avi == null) return false;

        // LoadImage replaces the 2x2 size with the JPEG's own.
        frameTex = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "CompanyPhone_Clip" };
        frameTex.wrapMode = TextureWrapMode.Clamp;
        ShowFrame(0);

        float[] samples = avi.AudioFloats();
        // Clip length is in sample frames: 44100 mono samples at 22050 Hz make 2 seconds.
        if (samples != null && samples.Length > avi.Channels)
        {
            if (audioSrc == null)
            {
                audioSrc = gameObject.AddComponent<AudioSource>();
                audioSrc.playOnAwake = false;
                audioSrc.spatialBlend = 0f;
                audioSrc.volume = 0.9f;
            }
            if (PhoneMaterials.MixerGroup != null) audioSrc.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
            clip = AudioClip.Create("CompanyPhone_ClipAudio", samples.Length / avi.Channels, avi.Channels, avi.SampleRate, false);
            clip.SetData(samples, 0);
            audioSrc.clip = clip;
        }
        return true;
    }

    internal void Play()
    {
        if (!Loaded) return;
        // Playing at or within 50 ms of the end restarts from 0.
        if (position >= Duration - 0.05f) position = 0f;
        Playing = true;
        if (clip != null && audioSrc != null)
        {
            // Kept just under the clip length so the seek stays inside the clip.
            audioSrc.time = Mathf.Clamp(position, 0f, Mathf.Max(0f, clip.length - 0.02f));
            audioSrc.Play();
        }
    }

    internal void Pause()
    {
        Playing = false;
        if (audioSrc != null) audioSrc.Pause();
    }

    internal void Toggle() { if (Playing) Pause(); else Play(); }

    internal void Unload()
    {
        Playing = false;
        if (audioSrc != null)
        {
            audioSrc.Stop();
            audioSrc.clip = null;
        }
        if (clip != null) Destroy(clip);
        if (frameTex != null) Destroy(frameTex);
        // Checked before frameTex is nulled, so Target is cleared only if it still shows this
        // texture.
        if (Target != null && Target.texture == frameTex) Target.texture = null;
        clip = null;
        frameTex = null;
        avi = null;
        shown = -1;
        position = 0f;
    }

    // ----- playback clock -----

    private void Update()
    {
        if (!Playing || avi == null) return;

        // Once the clip stops before the frames end, time carries on from unscaled delta.
        if (clip != null && audioSrc != null && audioSrc.isPlaying) position = audioSrc.time;
        else position += Time.unscaledDeltaTime;

        if (position >= Duration)
        {
            Playing = false;
            position = Duration;
            if (audioSrc != null) audioSrc.Stop();
            ShowFrame(avi.Frames.Count - 1);
            return;
        }

        // At 2.5 seconds and 15 fps this is frame 37.
        int f = Mathf.Clamp((int)(position * avi.Fps), 0, avi.Frames.Count - 1);
        if (f != shown) ShowFrame(f);
    }

    private void ShowFrame(int f)
    {
        if (avi == null || frameTex == null || f < 0 || f >= avi.Frames.Count) return;
        frameTex.LoadImage(avi.Frame(f));
        shown = f;
        if (Target != null) Target.texture = frameTex;
    }

    private void OnDisable() => Pause();
    private void OnDestroy() => Unload();
}
