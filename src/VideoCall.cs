/*
 * Turns the local camera view into a stream of size-capped JPEG frames for the active call, and
 * rebuilds the frames coming back into one texture. Tick drives sending: it decides whether video
 * is on, paces frames to the preset's rate, renders a camera texture and reads it back,
 * asynchronously when the GPU allows and otherwise at once. SendFrame then encodes the frame,
 * adjusts quality and splits the JPEG into numbered chunk messages. OnFrameChunk collects chunks
 * per call and frame number, drops stale frames and decodes each finished one into Remote. Reset
 * and OnCallEnded clear this state, and the sendSession counter makes readbacks begun before a
 * Reset discard their frame.
 */
using System;
using UnityEngine;

namespace CompanyPhone
{
    // Video call: while you are on video in an active call, the phone encodes camera frames as JPEG and sends
    // them in chunks down the call; frames from the other end are reassembled and kept as the remote picture.
    //
    // Each preset (Low, Normal, High) has its own render height, JPEG quality range, frame rate and per-frame
    // size cap. The quality steps down a few points at a time when frames come out too big, and creeps back up
    // when they come out small.
    internal static class VideoCall
    {
        internal readonly struct Preset
        {
            /// <summary>
            /// Height is the render height during a call view and ViewHeight the height used when
            /// the phone is closed; Quality is both the starting and the highest JPEG quality,
            /// MinQuality the floor, MaxBytes the target size of one encoded frame.
            /// </summary>
            internal readonly int Height, ViewHeight, Quality, MinQuality, MaxBytes;
            internal readonly float Fps, Budget;
            internal Preset(int height, int viewHeight, int quality, int minQuality, int maxBytes, float fps, float budget)
            { Height = height; ViewHeight = viewHeight; Quality = quality; MinQuality = minQuality; MaxBytes = maxBytes; Fps = fps; Budget = budget; }
        }

        static readonly Preset LowPreset = new Preset(256, 150, 45, 30, 4000, 6f, 50f);
        static readonly Preset NormalPreset = new Preset(480, 270, 60, 35, 9000, 10f, 120f);
        static readonly Preset HighPreset = new Preset(640, 360, 68, 40, 16000, 12f, 250f);
        /// <summary>
        /// A missing config entry or any value other than Low or High gives the Normal preset.
        /// </summary>
        internal static Preset Current =>
            (PhoneConfig.VideoCallQuality?.Value ?? PhoneConfig.VideoQuality.Normal) switch
            { PhoneConfig.VideoQuality.Low => LowPreset, PhoneConfig.VideoQuality.High => HighPreset, _ => NormalPreset };

        internal static Texture LocalPreview => PhoneCamera.Instance != null ? PhoneCamera.Instance.CallTexture : null;
        // The decoded remote picture. A texture is in memory until it is destroyed, so this is the one we clear.
        internal static Texture2D Remote;
        internal static int RemoteCall;                   // which call the remote picture belongs to
        /// <summary>
        /// Unscaled time of the last successful decode; HasFreshRemote treats the picture as fresh
        /// for 2.5 seconds after it.
        /// </summary>
        internal static float RemoteAt;
        internal static bool Sending { get; private set; }
        internal static bool Front = true;

        static float nextSend;
        static int frameNo;
        /// <summary>
        /// The -1 values force SendFrame to start from the preset's top quality; qualityPreset
        /// stores the preset's Height, which differs between all three presets, to tell which
        /// preset the current quality belongs to.
        /// </summary>
        static int quality = -1, qualityPreset = -1;
        static bool readbackPending;
        /// <summary>
        /// Captured by each readback request; a request whose captured value no longer matches
        /// belongs to an earlier session and its frame is dropped.
        /// </summary>
        static int sendSession;

        internal static void Reset()
        {
            Sending = false;
            Front = true;
            frameNo = 0;
            quality = -1;
            qualityPreset = -1;
            sendSession++;
            // Cleared here so Tick can start a new readback without waiting for a stale callback,
            // which now returns early on the session check.
            readbackPending = false;
            ClearRemote();
        }

        static void ClearRemote()
        {
            if (Remote != null) UnityEngine.Object.Destroy(Remote);
            Remote = null;
            RemoteCall = 0;
            RemoteAt = 0;
            rx = null;
            rxFrame = -1;
            rxCall = 0;
            lastShownFrame = -1;
        }

        internal static void OnCallEnded(CallInfo c)
        {
            if (c == null) return;
            // Only clears when the ended call is the one shown or the one being assembled, so
            // ending some other call leaves the picture alone.
            if (RemoteCall == c.Id || rxCall == c.Id) ClearRemote();
            if (PhoneCalls.MyCall() == null) Sending = false;
        }

        internal static bool CurrentFront
        {
            get
            {
                var phone = PhoneUI.Instance;
                if (phone == null || !phone.IsOpen) return false;
                var cam = PhoneCamera.Instance;
                // While the phone's camera app is open and running, its own selfie setting decides
                // the facing instead of Front.
                if (phone.CameraMode && cam != null && cam.Active) return cam.Selfie;
                return Front;
            }
        }

        // True when a picture from this call arrived recently.
        internal static bool HasFreshRemote(CallInfo c)
        {
            return c != null && Remote != null && RemoteCall == c.Id && Time.unscaledTime - RemoteAt < 2.5f;
        }

        internal static void Tick()
        {
            int me = MyPhone.Me;
            var c = PhoneCalls.MyCall();
            bool want = c != null && c.State == CallState.Active && c.HasVideo(me) && MyPhone.Usable;
            // State is pushed only when sending switches on or off.
            if (want != Sending) { Sending = want; MyPhone.PushState(true); }
            if (!want || readbackPending) return;

            var preset = Current;
            float interval = 1f / preset.Fps;
            float now = Time.unscaledTime;
            if (now < nextSend) return;
            // Keeps a steady cadence without bursts: at 10 fps with nextSend 5.0 and now 5.03 the
            // next send is 5.1, but if now is 5.4 the backlog is dropped and the next send is 5.5.
            nextSend = now - nextSend < interval ? nextSend + interval : now + interval;

            var cam = PhoneCamera.Instance;
            if (cam == null) return;
            var phone = PhoneUI.Instance;
            // With the phone closed the plain view is rendered at ViewHeight; if the phone is open
            // or that render fails, the call render at Height with the current facing is used.
            var tex = phone == null || !phone.IsOpen ? cam.RenderView(preset.ViewHeight) : null;
            if (tex == null) tex = cam.RenderCall(CurrentFront, preset.Height);
            if (tex == null) return;
            int callId = c.Id;
            int session = sendSession;

            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // Blocks Tick from queuing another readback until this one's callback has run.
                readbackPending = true;
                UnityEngine.Rendering.AsyncGPUReadback.Request(tex, 0, req =>
                {
                    if (session != sendSession) return;
                    readbackPending = false;
                    if (req.hasError) return;
                    SendFrame(callId, req.GetData<byte>(0).ToArray(), req.width, req.height);
                });
            }
            else
            {
                // Synchronous fallback: the pixels are read on the spot and the previously active
                // render target is restored even if the send throws.
                var prev = RenderTexture.active;
                var tmp = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                try
                {
                    RenderTexture.active = tex;
                    tmp.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                    tmp.Apply();
                    SendFrame(callId, tmp.GetRawTextureData(), tex.width, tex.height);
                }
                finally { RenderTexture.active = prev; UnityEngine.Object.Destroy(tmp); }
            }
        }

        static void SendFrame(int callId, byte[] raw, int w, int h)
        {
            // Sending is checked again because a readback callback can arrive after video stopped;
            // the data must hold at least four bytes per pixel for the RGBA encode.
            if (!Sending || raw == null || raw.Length < w * h * 4) return;
            var preset = Current;
            // Switching from High to Low, for example, finds qualityPreset 640 not equal to 256
            // and restarts at 45.
            if (qualityPreset != preset.Height || quality < preset.MinQuality || quality > preset.Quality) { quality = preset.Quality; qualityPreset = preset.Height; }
            int q = quality;
            byte[] jpg;
            try { jpg = ImageConversion.EncodeArrayToJPG(raw, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h, 0, q); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not encode call video: " + e.Message); return; }
            // An empty encode is dropped without changing quality. With Normal, a 10000-byte frame
            // at quality 60 drops the next to 54, a 6000-byte frame (under 6750) raises it by 2 up
            // to 60, and sizes from 6750 to 9000 leave it as is.
            if (jpg == null || jpg.Length == 0) return;
            // Step the quality toward the cap as needed.
            if (jpg.Length > preset.MaxBytes) quality = Math.Max(preset.MinQuality, q - 6);
            else if (jpg.Length < preset.MaxBytes * 0.75f) quality = Math.Min(preset.Quality, q + 2);

            // Spread the frame over several messages, each carrying one chunk.
            int frame = ++frameNo;
            // Every chunk carries the same frame number so the receiver can group them.
            var parts = PhoneNet.Split(jpg);
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort index = (ushort)i, total = (ushort)parts.Count;
                // Each chunk is written as call id, frame number, chunk index, chunk count, byte
                // length, then the bytes.
                PhoneNet.ToServerLive(Op.VideoFrame, wr =>
                {
                    wr.Write(callId);
                    wr.Write(frame);
                    wr.Write(index);
                    wr.Write(total);
                    wr.Write(part.Length);
                    wr.Write(part);
                }, 1, frame);
            }
        }

        /// <summary>
        /// rxFrame and rxCall name the frame being assembled; lastShownFrame is the last frame
        /// decoded into Remote for rxCall.
        /// </summary>
        static int rxFrame = -1, rxCall, lastShownFrame = -1;
        static ChunkAssembler rx;

        internal static void OnFrameChunk(int callId, int from, int frame, ushort index, ushort count, byte[] data)
        {
            var c = PhoneCalls.MyCall();
            // Chunks for any call other than the current active one are ignored.
            if (c == null || c.Id != callId || c.State != CallState.Active) return;
            if (frame <= lastShownFrame && rxCall == callId) return; // not as new as what we already show
            // A chunk for a different frame starts a new assembler and abandons any partial frame,
            // so if frame 7 is half in and a chunk of frame 8 arrives, frame 7 is lost.
            if (rx == null || rxFrame != frame || rxCall != callId)
            {
                if (rxCall == callId && frame < rxFrame) return;     // old, arrived late
                rx = new ChunkAssembler();
                rxFrame = frame;
                rxCall = callId;
            }
            // Nothing more happens until Add reports the frame complete.
            if (!rx.Add(index, count, data)) return;
            var jpg = rx.Combine();
            // Dropped so the next chunk always starts a fresh assembler.
            rx = null;
            if (jpg == null) return;

            if (Remote == null)
            {
                // Created once at a placeholder size; LoadImage resizes it to the decoded picture.
                Remote = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "CompanyPhone_Remote" };
                Remote.wrapMode = TextureWrapMode.Clamp;
            }
            // On a failed decode lastShownFrame stays put, so the same frame number may still be
            // shown if it arrives again.
            if (!ImageConversion.LoadImage(Remote, jpg)) return;
            lastShownFrame = frame;
            RemoteCall = callId;
            RemoteAt = Time.unscaledTime;
        }
    }
}
