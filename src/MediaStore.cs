/*
 * Keeps the on-disk gallery and the lobby's chat media in step. Gallery items come from one scan
 * of the media folder and its Received subfolder, sorted newest first; thumbnails are built lazily
 * by Thumb and cached on each item, and new own or received media are inserted at the front
 * instead of rescanning. Sending goes Send → PrepareShare (photos re-encoded at once, videos
 * transcoded in a guarded coroutine with thread-pool JPEG work) → SendChunks, and a broadcast
 * video first sends its poster. Receiving reassembles chunks per media id; a poster creates an
 * on-demand bubble that Request asks the server to fill, and OnGone marks it unavailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace CompanyPhone
{
    // Everything photo / video related: scanning the media folder, thumbnails,
    // saving to MyPictures\Lethal Company\CompanyPhone, and sending across the
    // lobby as reliable chunks — short videos are downscaled to 180x320 and
    // downsampled to 10 fps so they fit.
    internal static class MediaStore
    {
        /// <summary>
        /// One gallery entry. Its Thumb texture belongs to the item and is destroyed by
        /// ScanIfNeeded and Delete; ThumbFailed stops Thumb from retrying a file that could not be
        /// read.
        /// </summary>
        internal sealed class Item
        {
            internal string Path;
            internal MediaKind Kind;
            internal DateTime Time;
            internal bool Received;                 // saved from a crewmate's message
            internal Texture2D Thumb;
            internal bool ThumbFailed;
            internal float Duration;
        }
        /// <summary>
        /// Kept newest first: the scan sorts by Time descending, and every later addition is
        /// inserted at index 0.
        /// </summary>
        internal static readonly List<Item> Gallery = new List<Item>();
        /// <summary>
        /// Set before the scan runs, so the folder is read once until Rescan clears it, even if
        /// that read threw.
        /// </summary>
        private static bool scanned;

        /// <summary>
        /// One chat bubble's media, stored in Chat under its media id, both for media we sent and
        /// media we received.
        /// </summary>
        internal sealed class ChatMedia
        {
            internal MediaKind Kind;
            internal Texture2D Image;     // photo, or a video's first frame
            internal byte[] Video;        // the processed AVI once received
            internal int From;
            // Only the poster has arrived; the video itself is fetched with a tap.
            internal bool OnDemand;
            /// <summary>
            /// Requested and RequestedAt throttle repeat requests to one per 90 s; Gone is set when
            /// the server reports the video unavailable or the received data does not parse, and is
            /// cleared by a new request or by good data.
            /// </summary>
            internal bool Requested;
            internal float RequestedAt;
            internal bool Gone;
        }
        /// <summary>
        /// Image textures here are destroyed by ResetSession; Video bytes are only referenced.
        /// </summary>
        internal static readonly Dictionary<int, ChatMedia> Chat = new Dictionary<int, ChatMedia>();

        /// <summary>
        /// Reassembly state for a transfer in flight. Its presence in incoming makes IsLoading true
        /// and supplies Progress.
        /// </summary>
        private sealed class Incoming
        {
            internal MediaKind Kind;
            internal int From;
            internal readonly ChunkAssembler Parts = new ChunkAssembler();
        }
        /// <summary>
        /// New transfers are refused once more than 16 are open, so at most 17 assemble at a time;
        /// the same cap applies to posterParts.
        /// </summary>
        private static readonly Dictionary<int, Incoming> incoming = new Dictionary<int, Incoming>();
        private static readonly Dictionary<int, ChunkAssembler> posterParts = new Dictionary<int, ChunkAssembler>();

        /// <summary>
        /// A shared video is at most 20 s at 10 fps, so at most 200 frames, each fitted inside
        /// 180x320.
        /// </summary>
        internal const int ShareFps = 10;
        internal const int ShareW = 180;
        internal const int ShareH = 320;
        internal const float ShareMaxSeconds = 20f;
        /// <summary>
        /// JPEG quality for each transcoded video frame; the audio track is resampled to 11025 Hz.
        /// </summary>
        private const int ShareQuality = 50;
        private const int ShareRate = 11025;

        // ids of our own videos still being prepared for sending
        private static readonly Dictionary<int, float> preparing = new Dictionary<int, float>();
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Chat textures are destroyed before clearing so they are freed rather than leaked. The
        /// gallery is left as it is.
        /// </summary>
        internal static void ResetSession()
        {
            foreach (var m in Chat.Values)
                if (m.Image != null) UnityEngine.Object.Destroy(m.Image);
            Chat.Clear();
            incoming.Clear();
            posterParts.Clear();
            preparing.Clear();
        }

        /// <summary>
        /// Ids fall in 1 to int.MaxValue - 1, so 0 is free to mean no media, as Send uses it.
        /// </summary>
        internal static int NewId() => rng.Next(1, int.MaxValue);

        // ---------------- gallery ----------------

        internal static string Folder
        {
            // A non-blank configured folder wins (trimmed); otherwise the user's Pictures folder,
            // falling back to UserProfile\Pictures when the system reports none.
            get
            {
                string custom = PhoneConfig.PhotoFolder.Value;
                if (!string.IsNullOrWhiteSpace(custom)) return custom.Trim();
                string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(pictures))
                    pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
                return Path.Combine(pictures, "Lethal Company", "CompanyPhone");
            }
        }

        // Photos from friends are saved in their own subfolder and listed in
        // the gallery with a marker.
        internal static string ReceivedFolder => Path.Combine(Folder, "Received");

        /// <summary>
        /// Old thumbnails are destroyed before the list is cleared. Sorting happens inside the try,
        /// so a read that throws partway leaves a partial, unsorted list until the next Rescan.
        /// </summary>
        internal static void ScanIfNeeded()
        {
            if (scanned) return;
            scanned = true;
            foreach (var old in Gallery)
                if (old.Thumb != null) UnityEngine.Object.Destroy(old.Thumb);
            Gallery.Clear();
            try
            {
                AddFiles(Folder, false);
                AddFiles(ReceivedFolder, true);
                Gallery.Sort((a, b) => b.Time.CompareTo(a.Time));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read the media folder: " + ex.Message); }
        }

        internal static void Rescan() { scanned = false; ScanIfNeeded(); }

        /// <summary>
        /// Only the top level of dir is listed (GetFiles without a search option), so scanning
        /// Folder does not also pick up files in Received. Extensions are matched
        /// case-insensitively; anything else is skipped.
        /// </summary>
        private static void AddFiles(string dir, bool received)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                MediaKind kind = ext == ".jpg" || ext == ".jpeg" || ext == ".png" ? MediaKind.Photo
                               : ext == ".avi" ? MediaKind.Video
                               : MediaKind.None;
                if (kind == MediaKind.None) continue;
                Gallery.Add(new Item
                {
                    Path = file,
                    Kind = kind,
                    Time = File.GetLastWriteTime(file),
                    Received = received,
                });
            }
        }

        /// <summary>
        /// Never overwrites: if "photo.jpg" exists it tries "photo_2.jpg", then "photo_3.jpg", and
        /// so on. The directory is created first, so a missing folder is not an error.
        /// </summary>
        internal static string UniquePath(string dir, string baseName, string ext)
        {
            Directory.CreateDirectory(dir);
            string full = Path.Combine(dir, baseName + ext);
            int n = 2;
            while (File.Exists(full)) full = Path.Combine(dir, baseName + "_" + n++ + ext);
            return full;
        }

        /// <summary>
        /// Scans first so the new item lands in an already-built list instead of being wiped by a
        /// later first scan's Clear. Two photos in the same second get the _2 suffix from
        /// UniquePath. Returns null on any failure; the caller keeps ownership of source.
        /// </summary>
        internal static Item SaveOwnPhoto(byte[] jpg, Texture2D source)
        {
            ScanIfNeeded();
            try
            {
                string path = UniquePath(Folder, "LC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".jpg");
                File.WriteAllBytes(path, jpg);
                var item = new Item { Path = path, Kind = MediaKind.Photo, Time = DateTime.Now };
                item.Thumb = PhoneAssets.Downscale(source, ShareW, ShareH);
                Gallery.Insert(0, item);
                return item;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not save photo: " + ex.Message); return null; }
        }

        /// <summary>
        /// A path already in the gallery (compared case-insensitively) returns the existing item,
        /// so the same recording is not listed twice.
        /// </summary>
        internal static Item AddOwnVideo(string path, byte[] firstFrame, float duration)
        {
            ScanIfNeeded();
            foreach (var g in Gallery)
                if (string.Equals(g.Path, path, StringComparison.OrdinalIgnoreCase)) return g;
            var item = new Item { Path = path, Kind = MediaKind.Video, Time = DateTime.Now, Duration = duration };
            item.Thumb = ThumbFromJpg(firstFrame);
            Gallery.Insert(0, item);
            return item;
        }

        /// <summary>
        /// Returns null for null input or undecodable bytes. The full-size decoded texture is
        /// destroyed in finally on every path; only the downscaled result is handed back.
        /// </summary>
        private static Texture2D ThumbFromJpg(byte[] jpg)
        {
            if (jpg == null) return null;
            var decoded = new Texture2D(2, 2, TextureFormat.RGB24, false);
            try
            {
                if (!ImageConversion.LoadImage(decoded, jpg)) return null;
                return PhoneAssets.Downscale(decoded, ShareW, ShareH);
            }
            finally { UnityEngine.Object.Destroy(decoded); }
        }

        // First frame for the grid; cached. Videos also read their length.
        internal static Texture2D Thumb(Item item)
        {
            if (item == null) return null;
            // ThumbFailed short-circuits, so a broken file is not reread each time the grid asks.
            if (item.Thumb != null || item.ThumbFailed) return item.Thumb;
            try
            {
                if (item.Kind == MediaKind.Video)
                {
                    if (AviFile.ReadInfo(item.Path, out byte[] first, out float dur))
                    {
                        item.Duration = dur;
                        item.Thumb = ThumbFromJpg(first);
                    }
                }
                else
                {
                    Texture2D tex = LoadPhoto(item);
                    if (tex != null)
                    {
                        item.Thumb = PhoneAssets.Downscale(tex, ShareW, ShareH);
                        // The full-size photo is only needed to make the thumbnail and is freed at
                        // once.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not load a thumbnail: " + ex.Message); }
            // Any path that ends without a thumbnail, including an exception, marks the item
            // failed.
            if (item.Thumb == null) item.ThumbFailed = true;
            return item.Thumb;
        }

        /// <summary>
        /// The caller owns the returned texture and must destroy it. The 2x2 size is a placeholder
        /// that LoadImage replaces with the image's own size.
        /// </summary>
        internal static Texture2D LoadPhoto(Item item)
        {
            try
            {
                if (item == null || !File.Exists(item.Path)) return null;
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(item.Path)))
                { UnityEngine.Object.Destroy(tex); return null; }
                // Clamp (not the Repeat default) so edge pixels don't wrap.
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not load photo: " + ex.Message); return null; }
        }

        // Full file bytes, for opening a (possibly long) video.
        internal static byte[] LoadBytes(Item item)
        {
            try { return item != null && File.Exists(item.Path) ? File.ReadAllBytes(item.Path) : null; }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read file: " + ex.Message); return null; }
        }

        /// <summary>
        /// The item leaves the gallery even if its file was already gone; if File.Delete throws,
        /// the gallery is untouched and false is returned.
        /// </summary>
        internal static bool Delete(Item item)
        {
            try
            {
                if (File.Exists(item.Path)) File.Delete(item.Path);
                Gallery.Remove(item);
                if (item.Thumb != null) UnityEngine.Object.Destroy(item.Thumb);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not delete file: " + ex.Message); return false; }
        }

        // Photos are downscaled and encoded at once; videos are transcoded in a
        // coroutine. done is called exactly once, with nulls on failure.
        internal static void PrepareShare(Item item, Action<byte[], Texture2D> done)
        {
            // Photos are bounded at 360x640 with quality 72, larger than the video bounds; the
            // downscaled texture is handed to done, which takes ownership.
            if (item == null) { done(null, null); return; }
            if (item.Kind == MediaKind.Photo)
            {
                Texture2D src = LoadPhoto(item);
                if (src == null) { done(null, null); return; }
                Texture2D small = PhoneAssets.Downscale(src, 360, 640);
                UnityEngine.Object.Destroy(src);
                if (small == null) { done(null, null); return; }
                done(ImageConversion.EncodeToJPG(small, 72), small);
            }
            else
            {
                var session = PhoneSession.Instance;
                if (session == null) { done(null, null); return; }
                // Wraps done so that, if TranscodeVideo reports a result and then throws,
                // Guarded's failure call does not report a second time.
                bool called = false;
                Action<byte[], Texture2D> once = (data, image) =>
                {
                    if (called) return;
                    called = true;
                    done(data, image);
                };
                session.StartCoroutine(Guarded(TranscodeVideo(item.Path, once), () => once(null, null)));
            }
        }

        // Runs a coroutine, reporting an exception as a failure instead of
        // losing it.
        internal static IEnumerator Guarded(IEnumerator inner, Action failed)
        {
            // Each MoveNext sits in its own try because C# forbids yield return inside a try that
            // has a catch; a thrown step logs, calls failed and ends the coroutine.
            while (true)
            {
                bool more;
                Exception error = null;
                try { more = inner.MoveNext(); }
                catch (Exception ex) { more = false; error = ex; }
                if (error != null)
                {
                    Plugin.Log.LogWarning("Could not prepare the video for sending: " + error.GetType().Name + ": " + error.Message);
                    failed();
                }
                if (!more) yield break;
                yield return inner.Current;
            }
        }

        // Decodes the recording, reduces it to ShareFps at ShareW x ShareH with
        // an 8-bit mono audio track and re-encodes it. The JPEG encodes run on
        // the thread pool; the main thread yields every ~8 ms.
        private static IEnumerator TranscodeVideo(string path, Action<byte[], Texture2D> done)
        {
            // A read failure leaves bytes null, and a null from AviFile.Read ends the coroutine
            // with done(null, null).
            byte[] bytes = null;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read video: " + ex.Message); }
            AviData avi = AviFile.Read(bytes);
            if (avi == null) { done(null, null); yield break; }

            // Example: a 7.5 s clip gives 75 frames, a 45 s clip is capped at 20 s for 200, and a
            // 0.05 s clip floors to 0 and is raised to 1.
            float duration = Mathf.Min(avi.Duration, ShareMaxSeconds);
            int count = Mathf.Max(1, Mathf.FloorToInt(duration * ShareFps));
            var outFrames = new byte[count][];
            int pending = 0;
            var gate = new object();
            Texture2D poster = null;

            var src = new Texture2D(2, 2, TextureFormat.RGB24, false);
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < count; i++)
            {
                // Maps each output frame to the nearest source frame: with a 30 fps source, output
                // frame 3 reads frame 3 * 30 / 10 = 9. Clamping keeps the last frames in range.
                int n = Mathf.Clamp(Mathf.RoundToInt(i * avi.Fps / ShareFps), 0, avi.Frames.Count - 1);
                // A frame that fails to decode leaves a null slot, filled later from the previous
                // frame.
                if (!ImageConversion.LoadImage(src, avi.Frame(n))) continue;
                // The poster comes from the first frame that decodes.
                if (poster == null)
                    poster = PhoneAssets.Downscale(src, ShareW, ShareH);
                int w = src.width, h = src.height;
                FitInto(w, h, ShareW, ShareH, out int ow, out int oh);
                // The pixels are read here on the main thread, where texture calls belong; the
                // worker touches only this array and the captured sizes while src is reloaded for
                // the next frame.
                byte[] raw = src.GetRawTextureData();
                // Bytes per pixel are inferred because LoadImage may change the texture's format;
                // fewer than 3 is skipped since ScaleToRgb24 reads three channels.
                int bpp = raw.Length / Mathf.Max(1, w * h);
                if (bpp < 3) continue;

                // A for-loop variable is shared across iterations, so each closure gets its own
                // copy to write its slot.
                int index = i;
                // Counted before queueing, so the wait below cannot see zero before this worker
                // has started.
                lock (gate) pending++;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    byte[] jpg = null;
                    try
                    {
                        byte[] rgb = ScaleToRgb24(raw, bpp, w, h, ow, oh);
                        jpg = ImageConversion.EncodeArrayToJPG(rgb, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8_UNorm,
                            (uint)ow, (uint)oh, 0, ShareQuality);
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("Could not convert a video frame: " + ex.Message); }
                    lock (gate) { outFrames[index] = jpg; pending--; }
                });
                // Yields whenever more than 8 ms have passed since the last yield, keeping the
                // game's frame time bounded.
                if (sw.ElapsedMilliseconds > 8)
                {
                    yield return null;
                    sw.Restart();
                }
            }
            UnityEngine.Object.Destroy(src);

            // Waits at most 15 s of unscaled time for the workers; slots still empty after that
            // are treated like failed frames.
            float until = Time.unscaledTime + 15f;
            while (Time.unscaledTime < until)
            {
                bool finished;
                lock (gate) finished = pending <= 0;
                if (finished) break;
                yield return null;
            }

            var frames = new List<byte[]>(count);
            byte[] last = null;
            // Example: slots [null, A, null, B] become [A, A, B]; leading empty slots are dropped,
            // so the clip starts at the first good frame.
            foreach (var frame in outFrames)
            {
                if (frame != null) last = frame;
                if (last != null) frames.Add(last);   // keep timing honest
            }
            if (frames.Count == 0)
            {
                if (poster != null) UnityEngine.Object.Destroy(poster);
                done(null, null);
                yield break;
            }

            byte[] pcm = null;
            float[] floats = avi.AudioFloats();
            if (floats != null && avi.SampleRate > 0)
            {
                float[] audio = AudioCapture.Resample(floats, avi.Channels, avi.SampleRate, ShareRate);
                if (audio != null)
                {
                    // The track is cut or zero-padded to exactly the video's length: 150 frames at
                    // 10 fps is 15 s, so 15 * 11025 = 165375 samples.
                    int outSamples = Mathf.RoundToInt(frames.Count / (float)ShareFps * ShareRate);
                    float[] fit = new float[outSamples];
                    Array.Copy(audio, 0, fit, 0, Math.Min(outSamples, audio.Length));
                    pcm = AudioCapture.ToPcm8(fit);
                }
            }
            // Output size comes from the header, or from the share bounds when the header gives 0;
            // a 1080x1920 source fits to 180x320.
            FitInto(avi.Width > 0 ? avi.Width : ShareW, avi.Height > 0 ? avi.Height : ShareH, ShareW, ShareH, out int outW, out int outH);
            byte[] result = null;
            try { result = AviFile.Write(frames, outW, outH, ShareFps, pcm, ShareRate, 8, 1); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not build the shared video: " + ex.Message); }
            // The poster is passed even when Write failed, so the caller can destroy it.
            done(result, poster);
        }

        // Even dimensions that fit inside maxW x maxH, never enlarging.
        private static void FitInto(int w, int h, int maxW, int maxH, out int ow, out int oh)
        {
            // Example: 640x480 gives scale min(1, 180/640, 320/480) = 0.28125, so 180 by 135;
            // halving 135 gives 67.5, which RoundToInt takes to 68, so 180x136. A 100x50 source
            // stays 100x50.
            float scale = Mathf.Min(1f, Mathf.Min(maxW / (float)Mathf.Max(1, w), maxH / (float)Mathf.Max(1, h)));
            ow = Mathf.Max(2, Mathf.RoundToInt(w * scale / 2f) * 2);
            oh = Mathf.Max(2, Mathf.RoundToInt(h * scale / 2f) * 2);
        }

        // Box-filter (area average) downscale into a tight RGB buffer; bpp is
        // 3 or 4 in the source.
        private static byte[] ScaleToRgb24(byte[] src, int bpp, int w, int h, int ow, int oh)
        {
            // Each output pixel averages the source block [x0,x1) by [y0,y1). With w=640 and
            // ow=180, pixel 0 covers x 0–2 and pixel 1 covers x 3–6. The Math.Max keeps each block
            // at least one pixel wide, and n is forced to 1 so an empty block writes black instead
            // of dividing by zero.
            var rgb = new byte[ow * oh * 3];
            for (int y = 0; y < oh; y++)
            {
                int y0 = y * h / oh, y1 = Math.Max(y0 + 1, (y + 1) * h / oh);
                for (int x = 0; x < ow; x++)
                {
                    int x0 = x * w / ow, x1 = Math.Max(x0 + 1, (x + 1) * w / ow);
                    int r = 0, g = 0, b = 0, n = 0;
                    for (int yy = y0; yy < y1 && yy < h; yy++)
                    {
                        int row = yy * w * bpp;
                        for (int xx = x0; xx < x1 && xx < w; xx++)
                        {
                            int s = row + xx * bpp;
                            r += src[s]; g += src[s + 1]; b += src[s + 2];
                            n++;
                        }
                    }
                    int d = (y * ow + x) * 3;
                    if (n == 0) n = 1;
                    rgb[d] = (byte)(r / n); rgb[d + 1] = (byte)(g / n); rgb[d + 2] = (byte)(b / n);
                }
            }
            return rgb;
        }

        // ---------------- sending ----------------

        internal static int Send(Item item, int to)
        {
            // Returns 0, which NewId never produces, when nothing can be sent. The bubble enters
            // Chat at once, so the sender sees it while the media is prepared.
            if (item == null || !File.Exists(item.Path)) return 0;
            int mediaId = NewId();
            var cm = new ChatMedia { Kind = item.Kind, From = MyPhone.Me };
            Chat[mediaId] = cm;

            if (item.Kind == MediaKind.Video)
            {
                // An entry here makes IsLoading true and Progress 0 until the PrepareShare
                // callback runs.
                preparing[mediaId] = 0f;                       // ours stays loading until sent
                // The first frame shows while the video is prepared.
                Texture2D poster = Thumb(item);
                // A separate copy, so the bubble keeps its image when the gallery thumbnail is
                // destroyed by Delete or a rescan.
                if (poster != null) cm.Image = PhoneAssets.Downscale(poster, ShareW, ShareH);
                // Other crew see the poster right away, before the video
                // itself arrives (broadcast only).
                if (to == -1 && cm.Image != null) SendPoster(mediaId, cm.Image);
            }
            PrepareShare(item, (data, image) =>
            {
                // Cleared on both success and failure, so the bubble stops showing as loading
                // either way.
                preparing.Remove(mediaId);
                if (data == null)
                { if (image != null) UnityEngine.Object.Destroy(image); PhoneUI.Instance?.Toast(Loc.Get("msg.failed")); return; }
                if (item.Kind == MediaKind.Video)
                {
                    cm.Video = data;
                    // The transcoded poster replaces the preview copy, which is destroyed first.
                    if (image != null) { if (cm.Image != null) UnityEngine.Object.Destroy(cm.Image); cm.Image = image; }
                }
                else
                {
                    cm.Image = image;
                }
                SendChunks(mediaId, item.Kind, to, data);
                PhoneUI.Instance?.MarkDirty();
            });
            return mediaId;
        }

        // Small preview shown at the other end until the video itself arrives.
        private static void SendPoster(int mediaId, Texture2D image)
        {
            // Quality 60. Each part carries id, index, count, length and bytes, in the order the
            // receiving side must read them.
            byte[] jpg;
            try { jpg = ImageConversion.EncodeToJPG(image, 60); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not encode video preview: " + ex.Message); return; }
            var parts = PhoneNet.Split(jpg);
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort index = (ushort)i, count = (ushort)parts.Count;
                PhoneNet.ToServerBulk(Op.ChatPoster, w =>
                {
                    w.Write(mediaId); w.Write(index); w.Write(count);
                    w.Write(part.Length); w.Write(part);
                });
            }
        }

        private static void SendChunks(int mediaId, MediaKind kind, int to, byte[] data)
        {
            var parts = PhoneNet.Split(data);
            // Sends nothing above 8000 parts, keeping index and count well inside ushort; the
            // sender only gets a toast and the bubble stays.
            if (parts.Count > 8000) { PhoneUI.Instance?.Toast(Loc.Get("feed.toolarge")); return; }
            byte kindByte = (byte)kind;
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort index = (ushort)i, count = (ushort)parts.Count;
                // Field order (id, kind, target, index, count, length, bytes) must match what the
                // server and OnChunk read.
                PhoneNet.ToServerBulk(Op.MediaChunk, w =>
                {
                    w.Write(mediaId); w.Write(kindByte); w.Write(to);
                    w.Write(index); w.Write(count);
                    w.Write(part.Length); w.Write(part);
                });
            }
            Plugin.Debug($"Media {mediaId} ({kind}) sent: {data.Length} bytes in {parts.Count} chunks.");
        }

        internal static bool IsLoading(int mediaId) =>
            incoming.ContainsKey(mediaId) || preparing.ContainsKey(mediaId);

        /// <summary>
        /// An assembly in flight reports its own progress; otherwise a known bubble that is not
        /// being prepared counts as complete (1) and anything else as 0.
        /// </summary>
        internal static float Progress(int mediaId)
        {
            if (incoming.TryGetValue(mediaId, out Incoming inc)) return inc.Parts.Progress;
            return Chat.ContainsKey(mediaId) && !preparing.ContainsKey(mediaId) ? 1f : 0f;
        }

        internal static void OnChunk(int mediaId, MediaKind kind, int from, ushort index, ushort count, byte[] data)
        {
            // A chunk for an existing bubble either carries the on-demand
            // video's parts, or is ignorable for one that already has it.
            Chat.TryGetValue(mediaId, out var existing);
            if (existing != null && (!existing.OnDemand || existing.Video != null)) return;
            if (!incoming.TryGetValue(mediaId, out Incoming inc))
            {
                // Refused chunks are dropped without record; the sender is not told.
                if (incoming.Count > 16) return;                 // too many at once
                inc = new Incoming { Kind = kind, From = from };
                inc.Parts.StartedAt = Time.realtimeSinceStartup;
                incoming[mediaId] = inc;
            }
            // A false from Add leaves the transfer open and only refreshes the UI so the progress
            // shows.
            if (!inc.Parts.Add(index, count, data)) { PhoneUI.Instance?.MarkDirty(); return; }
            incoming.Remove(mediaId);
            byte[] all = inc.Parts.Combine();
            // The entry is already removed, so after a failed Combine any later chunks for this id
            // start a fresh assembly.
            if (all == null) return;

            if (existing != null)
            {
                // Filling an on-demand bubble: the data must be a video that parses, otherwise the
                // bubble is marked gone and Requested is cleared so a tap can ask again at once.
                if (kind != MediaKind.Video || AviFile.Read(all) == null)
                {
                    existing.Gone = true;
                    existing.Requested = false;
                    Plugin.Log.LogWarning("Received video is corrupted.");
                    return;
                }
                existing.Video = all;
                existing.Gone = false;
                // Saving needs the poster image as the thumbnail source, so a bubble without one
                // is not saved.
                if (PhoneConfig.SaveReceivedMedia.Value && existing.Image != null)
                    SaveReceived(all, kind, from, existing.Image);
                PhoneUI.Instance?.MarkDirty();
                return;
            }
            // A new bubble: a photo's bytes are decoded directly, while a video shows its first
            // frame.
            var chatMedia = new ChatMedia { Kind = kind, From = from };
            byte[] first = all;
            if (kind == MediaKind.Video)
            {
                AviData avi = AviFile.Read(all);
                if (avi == null) { Plugin.Log.LogWarning("Received video is corrupted."); return; }
                chatMedia.Video = all;
                first = avi.Frame(0);
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (!ImageConversion.LoadImage(tex, first)) { UnityEngine.Object.Destroy(tex); Plugin.Log.LogWarning("Received media is corrupted."); return; }
            tex.wrapMode = TextureWrapMode.Clamp;
            chatMedia.Image = tex;
            Chat[mediaId] = chatMedia;

            if (PhoneConfig.SaveReceivedMedia.Value)
                SaveReceived(all, kind, from, tex);
            PhoneUI.Instance?.MarkDirty();
        }

        // A video's poster arriving ahead of the video: the bubble shows it
        // and waits for a tap.
        internal static void OnPosterChunk(int mediaId, int from, ushort index, ushort count, byte[] data)
        {
            // Ignored when any bubble already exists under this id, including one whose full video
            // arrived first.
            if (Chat.ContainsKey(mediaId)) return;
            if (!posterParts.TryGetValue(mediaId, out ChunkAssembler parts))
            {
                if (posterParts.Count > 16) return;
                parts = new ChunkAssembler();
                posterParts[mediaId] = parts;
            }
            if (!parts.Add(index, count, data)) return;
            posterParts.Remove(mediaId);
            byte[] jpg = parts.Combine();
            if (jpg == null) return;
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (!ImageConversion.LoadImage(tex, jpg)) { UnityEngine.Object.Destroy(tex); return; }
            tex.wrapMode = TextureWrapMode.Clamp;
            // OnDemand makes OnChunk accept the later video parts for this id and lets Request act
            // on it.
            Chat[mediaId] = new ChatMedia { Kind = MediaKind.Video, From = from, Image = tex, OnDemand = true };
            PhoneUI.Instance?.MarkDirty();
        }

        // Asks for an on-demand video; a request is repeated only after 90 s.
        internal static void Request(int mediaId)
        {
            if (!Chat.TryGetValue(mediaId, out ChatMedia cm) || !cm.OnDemand || cm.Video != null) return;
            // A transfer already assembling counts as requested.
            if (incoming.ContainsKey(mediaId)) return;
            // Example: a tap at 100 s sends, a tap at 150 s is ignored, and a tap at 191 s sends
            // again.
            if (cm.Requested && Time.realtimeSinceStartup - cm.RequestedAt < 90f) return;
            cm.Requested = true;
            cm.Gone = false;
            cm.RequestedAt = Time.realtimeSinceStartup;
            PhoneNet.ToServer(Op.MediaRequest, w => w.Write(mediaId));
            PhoneUI.Instance?.MarkDirty();
        }

        /// <summary>
        /// The partial transfer is dropped in every case; a bubble that already holds its video
        /// keeps its state.
        /// </summary>
        internal static void OnGone(int mediaId)
        {
            incoming.Remove(mediaId);
            if (!Chat.TryGetValue(mediaId, out ChatMedia cm) || cm.Video != null) return;
            cm.Gone = true;
            cm.Requested = false;
            PhoneUI.Instance?.MarkDirty();
        }

        /// <summary>
        /// Returns an empty string for bubbles that are not on-demand or already hold their video,
        /// otherwise a localized state for the bubble.
        /// </summary>
        internal static string OnDemandStatus(int mediaId)
        {
            if (!Chat.TryGetValue(mediaId, out ChatMedia cm) || !cm.OnDemand || cm.Video != null) return "";
            if (cm.Gone) return Loc.Get("msg.gone");
            if (cm.Requested)
            {
                if (incoming.TryGetValue(mediaId, out Incoming inc))
                    return Loc.Get("msg.loading", Mathf.RoundToInt(inc.Parts.Progress * 100f));
                if (Time.realtimeSinceStartup - cm.RequestedAt < 90f)
                    return Loc.Get("msg.loading", 0);
                // With no data 90 s after the request, the flag is reset here, so the label falls
                // back to the tap prompt and Request will send again.
                cm.Requested = false;
            }
            return Loc.Get("msg.tapload");
        }

        /// <summary>
        /// The file is written before the gallery entry is built, so an exception after the write
        /// leaves the file on disk, listed only after the next rescan. Duration is read back from
        /// the written video.
        /// </summary>
        private static void SaveReceived(byte[] data, MediaKind kind, int from, Texture2D image)
        {
            try
            {
                ScanIfNeeded();
                string name = Sanitize(PhoneCalls.PlayerName(from));
                string path = UniquePath(ReceivedFolder, "LC_" + name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                    kind == MediaKind.Video ? ".avi" : ".jpg");
                File.WriteAllBytes(path, data);
                var item = new Item
                {
                    Path = path,
                    Kind = kind,
                    Time = DateTime.Now,
                    Received = true,
                    Thumb = PhoneAssets.Downscale(image, ShareW, ShareH),
                };
                if (kind == MediaKind.Video && AviFile.ReadInfo(path, out byte[] _, out float dur))
                    item.Duration = dur;
                Gallery.Insert(0, item);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not save received media: " + ex.Message); }
        }

        // A player name made safe for a file name, at most 24 characters.
        private static string Sanitize(string s)
        {
            // Invalid file-name characters (which depend on the platform) and spaces become
            // underscores; "A/B C" becomes "A_B_C", and names longer than 24 characters are cut.
            if (string.IsNullOrEmpty(s)) return "Crew";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            s = s.Replace(' ', '_');
            return s.Length <= 24 ? s : s.Substring(0, 24);
        }
    }
}
