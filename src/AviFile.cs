/*
 * Builds and parses in-memory AVI files holding MJPEG video and optional uncompressed PCM audio.
 * Write first lays out the header lists with their size fields as zero placeholders, and PatchSize
 * fills each one in once that list's end is known. It then interleaves audio and JPEG chunks in
 * movi and appends an idx1 index. Read walks the chunks recursively through ReadList into an
 * AviData. That object keeps the whole array, records each frame as an offset and size into it,
 * and joins the audio chunks into one buffer. ReadInfo scans a file on disk only as far as its
 * first frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CompanyPhone;

/*
 * A minimal AVI container: an MJPEG video stream and, optionally, an LPCM
 * audio stream, interleaved in one movi list and indexed by idx1.
 */
internal sealed class AviData
{
    internal int Width, Height;
    /// <summary>
    /// Stays at 15 until a header gives a rate. The video strh rate replaces the avih one because
    /// it is read later.
    /// </summary>
    internal float Fps = 15f;
    internal byte[] Data;                                              // the whole file, frames in place
    /// <summary>
    /// Offset and size of each JPEG payload within Data, in file order, excluding chunk headers.
    /// </summary>
    internal readonly List<(int offset, int size)> Frames = new List<(int, int)>();
    /// <summary>
    /// These defaults hold when no audio strf is found. SampleRate then stays 0, which AudioFloats
    /// treats as no audio.
    /// </summary>
    internal int Channels = 1, SampleRate, Bits = 16;                  // of the audio, if any
    internal byte[] Audio;

    /// <summary>
    /// Frame count over rate: 45 frames at 15 fps give 3 seconds.
    /// </summary>
    internal float Duration => Fps > 0 ? Frames.Count / Fps : 0f;

    /// <summary>
    /// Copies frame i out of Data. An i outside Frames throws from the list indexer.
    /// </summary>
    internal byte[] Frame(int i)
    {
        (int offset, int size) = Frames[i];
        var jpg = new byte[size];
        Buffer.BlockCopy(Data, offset, jpg, 0, size);
        return jpg;
    }

    /// <summary>
    /// Interleaved samples scaled to about -1 to 1. 8-bit audio is unsigned around 128; any other
    /// bit depth is read as little-endian signed 16-bit, where 16384 gives 0.5.
    /// </summary>
    internal float[] AudioFloats()
    {
        if (Audio == null || Audio.Length == 0 || SampleRate <= 0) return null;
        if (Bits == 8)
        {
            var f = new float[Audio.Length];
            for (int i = 0; i < f.Length; i++) f[i] = (Audio[i] - 128) / 128f;
            return f;
        }
        int n = Audio.Length / 2;
        var r = new float[n];
        // An odd trailing byte is ignored.
        for (int i = 0; i < n; i++) r[i] = (short)(Audio[i * 2] | (Audio[i * 2 + 1] << 8)) / 32768f;
        return r;
    }
}

internal static class AviFile
{
    // ----- writing -----

    private static void FourCC(BinaryWriter w, string s) => w.Write(Encoding.ASCII.GetBytes(s));

    private static string ReadFourCC(BinaryReader r) =>
        Encoding.ASCII.GetString(r.ReadBytes(4));

    /// <summary>
    /// Writes the frames as MJPEG and the PCM, if any, in one-second chunks
    /// ahead of each second of frames; audio left over follows the last
    /// frame. No audio means no audio stream.
    /// </summary>
    internal static byte[] Write(IList<byte[]> frames, int width, int height, int fps,
        byte[] pcm, int sampleRate, int bits, int channels)
    {
        bool hasAudio = pcm != null && pcm.Length > 0 && sampleRate > 0;
        // Bytes per sample frame: 16-bit mono gives 2, so 22050 Hz makes bytesPerSec 44100.
        int blockAlign = channels * (bits / 8);
        int bytesPerSec = sampleRate * blockAlign;

        // The largest JPEG sets the data-rate and buffer-size hints in the headers.
        int maxFrame = 0;
        foreach (byte[] f in frames) maxFrame = Math.Max(maxFrame, f.Length);

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        // RIFF AVI
        FourCC(w, "RIFF"); long riffSize = ms.Position; w.Write(0);
        // The RIFF size placeholder just written is patched last, after idx1.
        FourCC(w, "AVI ");

        // LIST hdrl
        FourCC(w, "LIST"); long hdrlSize = ms.Position; w.Write(0);
        // hdrl holds avih and one strl per stream. Its size is patched after the last strl.
        FourCC(w, "hdrl");
        // The avih payload is fourteen 32-bit fields, 56 bytes.
        FourCC(w, "avih"); w.Write(56);
        // At 15 fps this is 66666. Reading it back gives about 15.0002 until strh supplies the
        // exact rate.
        w.Write(1000000 / Math.Max(1, fps));       // microseconds per frame
        // Maximum bytes per second: a largest frame of 20000 bytes at 15 fps plus 44100 bytes of
        // audio gives 344100.
        w.Write(maxFrame * fps + (hasAudio ? bytesPerSec : 0));
        w.Write(0);                                // paddingGranularity
        w.Write(0x110);                            // HASINDEX | ISINTERLEAVED
        w.Write(frames.Count);                     // totalFrames
        w.Write(0);                                // initialFrames
        w.Write(hasAudio ? 2 : 1);                 // streams
        // Eight bytes above the largest frame leaves room for its chunk header.
        w.Write(maxFrame + 8);                     // suggestedBufferSize
        w.Write(width); w.Write(height);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);  // reserved

        // LIST strl (video)
        FourCC(w, "LIST"); long vstrlSize = ms.Position; w.Write(0);
        // The video stream header gives rate fps over scale 1, which ReadList turns back into Fps.
        FourCC(w, "strl");

        FourCC(w, "strh"); w.Write(56);
        FourCC(w, "vids");
        FourCC(w, "MJPG");
        w.Write(0);                                // flags
        w.Write((short)0); w.Write((short)0);      // priority, language
        w.Write(0);                                // initialFrames
        w.Write(1); w.Write(fps);                  // scale, rate
        w.Write(0);                                // start
        w.Write(frames.Count);                     // length
        w.Write(maxFrame + 8);                     // suggestedBufferSize
        w.Write(-1);                               // quality
        w.Write(0);                                // sampleSize
        w.Write((short)0); w.Write((short)0);      // rcFrame
        // rcFrame fields are 16-bit, so the dimensions must fit in a short.
        w.Write((short)width); w.Write((short)height);

        // A 40-byte BITMAPINFOHEADER with MJPG compression. The image size is given as for 24-bit
        // RGB.
        FourCC(w, "strf"); w.Write(40);
        w.Write(40);                               // biSize
        w.Write(width); w.Write(height);
        w.Write((short)1); w.Write((short)24);     // planes, bit count
        FourCC(w, "MJPG");
        w.Write(width * height * 3);               // image size
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        PatchSize(w, vstrlSize);

        // LIST strl (audio)
        if (hasAudio)
        {
            FourCC(w, "LIST"); long astrlSize = ms.Position; w.Write(0);
            FourCC(w, "strl");

            // Scale blockAlign over rate bytesPerSec makes the stream rate the sample rate in
            // sample frames, which matches the length below.
            FourCC(w, "strh"); w.Write(56);
            FourCC(w, "auds");
            w.Write(0);                            // codec: raw
            w.Write(0);                            // flags
            w.Write((short)0); w.Write((short)0);
            w.Write(0);                            // initialFrames
            w.Write(blockAlign); w.Write(bytesPerSec);      // scale, rate
            w.Write(0);                            // start
            // 88200 bytes of 16-bit mono give 44100 sample frames.
            w.Write(pcm.Length / blockAlign);      // length, in sample frames
            w.Write(bytesPerSec);                  // suggestedBufferSize
            w.Write(-1);                           // quality
            w.Write(blockAlign);                   // sampleSize
            w.Write((short)0); w.Write((short)0); w.Write((short)0); w.Write((short)0);

            // An 18-byte WAVEFORMATEX ending in a zero cbSize.
            FourCC(w, "strf"); w.Write(18);
            w.Write((short)1);                     // PCM
            w.Write((short)channels);
            w.Write(sampleRate);
            w.Write(bytesPerSec);
            w.Write((short)blockAlign);
            w.Write((short)bits);
            w.Write((short)0);
            PatchSize(w, astrlSize);
        }

        // hdrl is patched only after both strl lists, since it contains them.
        PatchSize(w, hdrlSize);

        // LIST movi
        FourCC(w, "LIST"); long moviSize = ms.Position; w.Write(0);
        // idx1 offsets count from the movi fourCC, just past the list's size field.
        long moviStart = ms.Position;
        FourCC(w, "movi");

        var index = new List<(string tag, int flags, int offset, int size)>();

        int audioPos = 0;
        // One second of audio rounded down to whole sample frames: 44100 bytes at 22050 Hz 16-bit
        // mono.
        int audioChunk = hasAudio ? bytesPerSec - bytesPerSec % blockAlign : 0;
        for (int i = 0; i < frames.Count; i++)
        {
            // A second of audio ahead of every second of frames.
            if (hasAudio && i % Math.Max(1, fps) == 0 && audioPos < pcm.Length)
            {
                // The last chunk may be shorter. At 15 fps an audio chunk comes before frames 0,
                // 15, 30 and so on.
                int take = Math.Min(audioChunk, pcm.Length - audioPos);
                index.Add(("01wb", 0, (int)(ms.Position - moviStart), take));
                Chunk(w, "01wb", pcm, audioPos, take);
                audioPos += take;
            }

            byte[] jpg = frames[i];
            // Each JPEG decodes on its own, so every frame is a keyframe.
            index.Add(("00dc", 16, (int)(ms.Position - moviStart), jpg.Length));   // 16 == AVIIF_KEYFRAME
            Chunk(w, "00dc", jpg, 0, jpg.Length);
        }

        // Audio longer than the video is written here, after the last frame, so no PCM is dropped.
        while (hasAudio && audioPos < pcm.Length)
        {
            int take = Math.Min(audioChunk, pcm.Length - audioPos);
            index.Add(("01wb", 0, (int)(ms.Position - moviStart), take));
            Chunk(w, "01wb", pcm, audioPos, take);
            audioPos += take;
        }

        // movi is closed before idx1, which sits next to it inside RIFF rather than inside it.
        PatchSize(w, moviSize);

        // Each index entry is 16 bytes: tag, flags, offset and size.
        FourCC(w, "idx1"); w.Write(index.Count * 16);
        foreach ((string tag, int flags, int offset, int size) e in index)
        {
            FourCC(w, e.tag); w.Write(e.flags); w.Write(e.offset); w.Write(e.size);
        }

        PatchSize(w, riffSize);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// After the data, odd lengths get one zero pad byte so the next chunk starts on an even
    /// offset. The size field excludes the pad, and both readers skip it with size &amp; 1.
    /// </summary>
    private static void Chunk(BinaryWriter w, string id, byte[] data, int offset, int length)
    {
        FourCC(w, id);
        w.Write(length);
        w.Write(data, offset, length);
        if ((length & 1) == 1) w.Write((byte)0);
    }

    /// <summary>
    /// sizePos is where a 4-byte placeholder was written. The count stored runs from just after
    /// that field to the current position: a placeholder at 12 with the end at 300 gets 284. The
    /// stream then returns to where it was.
    /// </summary>
    private static void PatchSize(BinaryWriter w, long sizePos)
    {
        Stream s = w.BaseStream;
        long here = s.Position;
        s.Position = sizePos;
        w.Write((int)(here - sizePos - 4));
        s.Position = here;
    }

    // ----- reading -----

    internal static AviData Read(byte[] data)
    {
        if (data == null || data.Length < 64) return null;
        try
        {
            var avi = new AviData { Data = data };
            using var ms = new MemoryStream(data, false);
            using var r = new BinaryReader(ms);

            if (ReadFourCC(r) != "RIFF") return null;
            // The RIFF size is ignored; the array length bounds the walk.
            r.ReadInt32();
            if (ReadFourCC(r) != "AVI ") return null;

            // No stream type at the top level; each strh sets one.
            ReadList(r, data.Length, avi, null);

            return avi.Frames.Count > 0 ? avi : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not read video: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads only the duration and the first frame of a recording from disk.
    /// </summary>
    internal static bool ReadInfo(string path, out byte[] firstFrame, out float duration)
    {
        // True only once a first frame is found. Duration stays 0 without a usable avih or video
        // strh, and errors are logged rather than thrown.
        firstFrame = null;
        duration = 0f;
        try
        {
            using var fs = File.OpenRead(path);
            using var r = new BinaryReader(fs);
            if (fs.Length < 64 || ReadFourCC(r) != "RIFF") return false;
            r.ReadInt32();
            if (ReadFourCC(r) != "AVI ") return false;

            long end = fs.Length;
            while (fs.Position + 8 <= end)
            {
                string tag = ReadFourCC(r);
                int size = r.ReadInt32();
                long next = fs.Position;
                // A negative size, or a chunk running past the file, ends the scan.
                if (size < 0 || next + size > end) return firstFrame != null;

                // For hdrl, strl and movi, continue skips the seek at the bottom, so the scan goes
                // on inside the list. Any other LIST falls through and is skipped whole.
                if (tag == "LIST")
                {
                    string type = ReadFourCC(r);
                    if (type == "hdrl" || type == "strl") continue;   // descend
                    if (type == "movi") continue;
                }
                else if (tag == "avih" && size >= 20)
                {
                    int micros = r.ReadInt32();
                    r.ReadBytes(12);                                  // rate, padding, flags
                    int frames = r.ReadInt32();
                    // Frames times microseconds per frame: 45 frames at 66666 give about 3.0
                    // seconds.
                    if (micros > 0 && frames > 0) duration = ((long)frames * micros) / 1000000f;
                }
                else if (tag == "strh" && size >= 40 && ReadFourCC(r) == "vids")
                {
                    r.ReadBytes(16);                                  // fccHandler, flags, priority, language, initialFrames
                    int scale = r.ReadInt32(), rate = r.ReadInt32();
                    r.ReadInt32();                                    // start
                    int length = r.ReadInt32();
                    // The video stream's exact rate replaces the avih estimate, as in ReadList: 75
                    // frames at rate 15 over scale 1 give exactly 5 seconds.
                    if (scale > 0 && rate > 0 && length > 0) duration = length * (float)scale / rate;
                }
                else if ((tag == "00dc" || tag == "00db") && size > 0)
                {
                    firstFrame = r.ReadBytes(size);
                    return true;
                }

                // Skips the chunk and its pad byte.
                fs.Position = next + size + (size & 1);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not read video info: " + e.Message);
        }
        return firstFrame != null;
    }

    /// <summary>
    /// Walks the chunks up to end and recurses into every LIST, bounded by that list's end. A strl
    /// starts with no stream type, other lists inherit the caller's, and a strh sets the type for
    /// the chunks after it in the same list, such as its strf.
    /// </summary>
    private static void ReadList(BinaryReader r, long end, AviData avi, string streamType)
    {
        Stream s = r.BaseStream;
        string kind = streamType;
        while (s.Position + 8 <= end)
        {
            string tag = ReadFourCC(r);
            int size = r.ReadInt32();
            long next = s.Position;
            // Start of the next sibling, past the pad byte of an odd-sized chunk.
            long listEnd = next + size + (size & 1);
            // A bad size stops this level, and the caller resumes at its own listEnd.
            if (size < 0 || next + size > s.Length) break;

            if (tag == "LIST")
            {
                string type = ReadFourCC(r);
                // The recursion starts after the list type. On return, the seek at the bottom
                // moves past the list.
                ReadList(r, next + size, avi, type == "strl" ? null : kind);
            }
            else if (tag == "avih" && size >= 40)
            {
                int micros = r.ReadInt32();
                if (micros > 0) avi.Fps = 1000000f / micros;
                r.ReadBytes(28);
                avi.Width = r.ReadInt32();
                avi.Height = r.ReadInt32();
            }
            else if (tag == "strh" && size >= 4)
            {
                // kind makes the strf in this strl count as audio only for an auds stream.
                kind = ReadFourCC(r);
                if (kind == "vids" && size >= 32)
                {
                    r.ReadBytes(16);             // fccHandler, flags, priority, language, initialFrames
                    int scale = r.ReadInt32();
                    int rate = r.ReadInt32();
                    // Write stores scale 1 and rate fps, so 15 fps reads back as exactly 15.
                    if (scale > 0 && rate > 0) avi.Fps = (float)rate / scale;
                }
            }
            else if (tag == "strf" && kind == "auds" && size >= 16)
            {
                r.ReadInt16();                   // format
                // At least 1, since callers divide by Channels.
                avi.Channels = Math.Max(1, (int)r.ReadInt16());
                avi.SampleRate = r.ReadInt32();
                r.ReadInt32();                   // byte rate
                r.ReadInt16();                   // block align
                avi.Bits = r.ReadInt16();
            }
            else if (tag == "00dc" || tag == "00db")
            {
                // Only the offset and size are kept; the bytes stay in Data until Frame copies
                // them.
                if (size > 0) avi.Frames.Add(((int)next, size));
            }
            else if (tag == "01wb" && size > 0)
            {
                // Audio chunks are joined in file order into a single buffer.
                int have = avi.Audio?.Length ?? 0;
                var all = new byte[have + size];
                if (have > 0) Buffer.BlockCopy(avi.Audio, 0, all, 0, have);
                // next is a payload offset in Data itself, since the stream reads that same array.
                Buffer.BlockCopy(avi.Data, (int)next, all, have, size);
                avi.Audio = all;
            }

            s.Position = listEnd;
        }
    }
}
