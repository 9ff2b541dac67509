/*
 * Records phone-camera clips: Update samples the camera preview on a 15 fps slot grid into a 360
 * by 640 texture, reads each sample back and JPEG-encodes it on the thread pool, moving to
 * main-thread encoding once a worker encode throws. Encoded frames sit in a dictionary keyed by
 * slot and guarded by one lock object, together with the pending counters and the main-thread
 * queue. Stop ends audio capture and starts Finish, which waits for outstanding work, fills
 * skipped slots with the previous frame, trims the audio to the video length, writes an AVI on a
 * worker thread and adds it to the media store. A session counter, raised by Begin and Cancel,
 * makes late readbacks and encodes from an older recording discard their output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace CompanyPhone
{
    internal sealed class VideoRecorder : MonoBehaviour
    {
        /// <summary>
        /// Sets both the capture slot grid and the frame rate written into the AVI.
        /// </summary>
        internal const int Fps = 15;
        internal const int Width = 360;
        internal const int Height = 640;
        const int Quality = 70;

        internal static VideoRecorder Instance { get; private set; }

        internal bool Recording { get; private set; }
        internal bool Saving { get; private set; }
        internal float Elapsed { get; private set; }

        /// <summary>
        /// Config values outside 3 to 120 seconds are clamped, so 200 records at most 120 seconds.
        /// </summary>
        internal float MaxSeconds => Mathf.Clamp(PhoneConfig.MaxVideoSeconds.Value, 3, 120);

        RenderTexture small;
        int nextSlot;
        /// <summary>
        /// pendingEncodes is changed by worker threads, so it is only touched under gate; both
        /// counters let Finish wait until all frames are in.
        /// </summary>
        int pendingReadbacks, pendingEncodes;
        readonly object gate = new object();
        readonly Dictionary<int, byte[]> encoded = new Dictionary<int, byte[]>();
        /// <summary>
        /// Frames waiting for a main-thread encode, either because worker encoding broke or because
        /// a worker encode failed.
        /// </summary>
        readonly Queue<(int slot, byte[] raw)> mainThreadEncode = new Queue<(int, byte[])>();
        readonly AudioCapture audioCapture = new AudioCapture();
        int session;
        /// <summary>
        /// Static, so after one worker encode throws, every later frame of every recording is
        /// encoded on the main thread.
        /// </summary>
        static bool workerEncodeBroken;

        void Awake() { Instance = this; }
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Cancel();
            if (small != null) { small.Release(); Destroy(small); }
        }

        internal void Begin()
        {
            if (Recording || Saving) return;
            var cam = PhoneCamera.Instance;
            if (cam == null || !cam.Active || cam.PreviewTexture == null) return;
            if (!MyPhone.Usable) return;
            if (small == null)
            {
                // Created once and kept for later recordings; every captured frame is scaled into
                // it.
                small = new RenderTexture(Width, Height, 0, GraphicsFormat.R8G8B8A8_SRGB) { name = "CompanyPhoneVideo" };
                small.useMipMap = false;
                small.Create();
            }
            // Raised before clearing the queues so work still running from an earlier recording is
            // ignored.
            session++;
            ClearQueues();
            nextSlot = 0;
            Elapsed = 0f;
            Recording = true;
            audioCapture.Begin(PhoneConfig.RecordMicrophone.Value);
            PhoneSession.Play2D(PhoneSynth.Click, 0.7f);
            if (AudioCapture.GameMuted)
                PhoneUI.Instance?.Toast(Loc.Get(PhoneConfig.RecordMicrophone.Value ? "cam.muted" : "cam.muted2"));
            MyPhone.PushState(true);
            Plugin.Debug("Video recording started.");
        }

        internal void Stop()
        {
            if (!Recording) return;
            Recording = false;
            Saving = true;
            // Audio is taken before Finish starts; session is not raised, so Finish keeps its
            // frames unless Begin or Cancel runs first.
            float[] audio = audioCapture.End();
            PhoneSession.Play2D(PhoneSynth.Click, 0.7f);
            MyPhone.PushState(true);
            StartCoroutine(Finish(session, audio));
        }

        internal void Cancel()
        {
            if (!Recording) return;
            Recording = false;
            session++;
            // The captured audio is discarded.
            audioCapture.End();
            ClearQueues();
            MyPhone.PushState(true);
        }

        void ClearQueues()
        {
            // Dropped queued jobs are taken off pendingEncodes; worker encodes still running lower
            // the counter themselves.
            lock (gate) { encoded.Clear(); pendingEncodes -= mainThreadEncode.Count; mainThreadEncode.Clear(); }
        }

        void Update()
        {
            // At most two main-thread encodes per frame, to limit how long one frame stalls.
            for (int i = 0; i < 2; i++)
            {
                (int slot, byte[] raw) job;
                lock (gate)
                {
                    if (mainThreadEncode.Count == 0) break;
                    job = mainThreadEncode.Dequeue();
                }
                var jpg = Encode(job.raw);
                // The counter drops even when the encode failed, so Finish does not wait for a
                // frame that will never come.
                lock (gate) { if (jpg != null) encoded[job.slot] = jpg; pendingEncodes--; }
            }

            if (!Recording) return;
            var cam = PhoneCamera.Instance;
            // Losing the camera or the phone stops and saves the clip rather than discarding it.
            if (cam == null || !cam.Active || !MyPhone.Usable) { Stop(); return; }
            Elapsed += Time.unscaledDeltaTime;
            if (Elapsed >= MaxSeconds) { Stop(); return; }

            // At 1.07 seconds the slot is 16; if slot 14 was the last taken, slot 15 is skipped
            // here and filled in Finish with the frame before it.
            int slot = Mathf.FloorToInt(Elapsed * Fps);
            // Skip frames the device cannot keep up with rather than backing up.
            if (slot < nextSlot || pendingReadbacks > 8) return;
            nextSlot = slot + 1;
            Capture(cam.PreviewTexture, slot);
        }

        void Capture(RenderTexture source, int slot)
        {
            if (source == null || small == null) return;
            // Scales the full preview into the fixed recording size.
            Graphics.Blit(source, small);
            int mySession = session;
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                pendingReadbacks++;
                AsyncGPUReadback.Request(small, 0, req =>
                {
                    // Lowered before the session check so the count stays right for stale
                    // callbacks too.
                    pendingReadbacks--;
                    if (mySession != session || req.hasError) return;
                    var raw = req.GetData<byte>(0).ToArray();
                    Queue(slot, raw);
                });
            }
            else
            {
                var prev = RenderTexture.active;
                var tmp = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                try
                {
                    RenderTexture.active = small;
                    tmp.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                    tmp.Apply();
                    Queue(slot, tmp.GetRawTextureData());
                }
                finally { RenderTexture.active = prev; Destroy(tmp); }
            }
        }

        void Queue(int slot, byte[] raw)
        {
            // A full RGBA frame is 360 × 640 × 4 = 921600 bytes; anything shorter is dropped
            // without counting.
            if (raw == null || raw.Length < Width * Height * 4) return;
            lock (gate) pendingEncodes++;
            if (workerEncodeBroken)
            {
                lock (gate) mainThreadEncode.Enqueue((slot, raw));
                return;
            }
            int mySession = session;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                byte[] jpg;
                try { jpg = ImageConversion.EncodeArrayToJPG(raw, GraphicsFormat.R8G8B8A8_UNorm, Width, Height, 0, Quality); }
                catch (Exception) { workerEncodeBroken = true; lock (gate) { if (mySession == session) mainThreadEncode.Enqueue((slot, raw)); else pendingEncodes--; } return; }
                lock (gate)
                {
                    // A result from an older session is discarded, but the counter still drops.
                    if (mySession == session && jpg != null) encoded[slot] = jpg;
                    pendingEncodes--;
                }
            });
        }

        static byte[] Encode(byte[] raw)
        {
            try { return ImageConversion.EncodeArrayToJPG(raw, GraphicsFormat.R8G8B8A8_UNorm, Width, Height, 0, Quality); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not encode video frame: " + e.Message); return null; }
        }

        IEnumerator Finish(int mySession, float[] audio)
        {
            // Waits at most 10 seconds for outstanding readbacks and encodes before saving what
            // exists.
            float waitUntil = Time.unscaledTime + 10f;
            while (Time.unscaledTime < waitUntil)
            {
                lock (gate)
                    if (pendingReadbacks <= 0 && pendingEncodes <= 0 && mainThreadEncode.Count == 0) break;
                yield return null;
            }

            List<byte[]> frames = new List<byte[]>();
            lock (gate)
            {
                int lastSlot = -1;
                foreach (int s in encoded.Keys) lastSlot = Mathf.Max(lastSlot, s);
                byte[] held = null;
                for (int s = 0; s <= lastSlot; s++)
                {
                    // Gaps repeat the last frame: slots 0, 1 and 3 give f0, f1, f1, f3; slots
                    // before the first encoded one are left out.
                    if (encoded.TryGetValue(s, out var f)) held = f;
                    if (held != null) frames.Add(held);
                }
                encoded.Clear();
            }

            // A newer session or fewer than two frames ends with a failure message and nothing
            // saved.
            if (mySession != session || frames.Count < 2)
            {
                Saving = false;
                PhoneUI.Instance?.Toast(Loc.Get("msg.failed"));
                yield break;
            }

            // Duration follows the frames actually kept, so 45 frames give 3.0 seconds.
            float duration = frames.Count / (float)Fps;
            byte[] pcm = null;
            if (audio != null && audio.Length > 0)
            {
                // Audio is taken as 22050 Hz mono: 3.0 seconds needs 66150 samples; longer audio
                // is cut and shorter audio is padded with the zeros of the new array.
                int wantSamples = Mathf.RoundToInt(duration * AudioCapture.Rate);
                var trimmed = new float[wantSamples];
                Array.Copy(audio, 0, trimmed, 0, Math.Min(wantSamples, audio.Length));
                pcm = AudioCapture.ToPcm16(trimmed);
            }

            string folder = MediaStore.Folder;
            string baseName = "LC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = null;
            Exception error = null;
            bool written = false;
            // Building and writing the file runs on a worker; the coroutine polls written once per
            // frame, which is set after both success and failure.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // pcm may be null when there was no audio; the sound format is 22050 Hz,
                    // 16-bit, one channel.
                    var avi = AviFile.Write(frames, Width, Height, Fps, pcm, AudioCapture.Rate, 16, 1);
                    path = MediaStore.UniquePath(folder, baseName, ".avi");
                    System.IO.File.WriteAllBytes(path, avi);
                }
                catch (Exception e) { error = e; }
                written = true;
            });
            while (!written) yield return null;
            Saving = false;

            if (error != null)
            {
                Plugin.Log.LogWarning("Could not save video: " + error.Message);
                PhoneUI.Instance?.Toast(Loc.Get("msg.failed"));
                yield break;
            }
            // AddOwnVideo gets the first frame and the duration; a null result skips the saved
            // notice.
            var item = MediaStore.AddOwnVideo(path, frames[0], duration);
            Plugin.Debug($"Video saved: {path} ({frames.Count} frames, {duration:0.0} s).");
            if (item != null) PhoneUI.Instance?.OnVideoSaved(item);
        }
    }
}
