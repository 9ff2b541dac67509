/*
 * Keeps the face shown for each player number: the local choice of Steam avatar, own photo or
 * nothing, and what each other player last announced. Setting a photo crops it square on the GPU,
 * encodes it as JPG, writes it to disk and raises a version counter. Tick sees that the version or
 * mode differs from the last send and pushes the picture to the server in parts. Incoming parts
 * are collected per sender until complete, then decoded into a round texture. Get turns a number
 * into a texture, falling back to a Steam avatar fetched asynchronously and cached by Steam id,
 * and Changed rises with every visible change so views can poll it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone;

// What a face looks like: the Steam avatar, or the player's own photo, kept in the persistent
// data folder and sent to the others in parts whenever it changes.
internal static class ProfilePics
{
    /// <summary>
    /// Written as a single byte in Send, so the member order is part of the message shared with
    /// other players.
    /// </summary>
    internal enum Mode : byte { Steam, Photo, None }

    /// <summary>
    /// Side length in pixels of the square own photo.
    /// </summary>
    private const int PhotoSize = 160;
    /// <summary>
    /// JPG size cap, checked when saving, when loading from disk and after reassembling received
    /// parts; larger data is rejected whole.
    /// </summary>
    private const int MaxBytes = 40000;

    /// <summary>
    /// Per-sender state: the announced mode, the decoded round photo, and the assembler collecting
    /// parts for version RxVersion.
    /// </summary>
    private sealed class Remote
    {
        internal Mode Mode;
        internal Texture2D Photo;
        internal ChunkAssembler Rx;
        internal int RxVersion;
    }

    /// <summary>
    /// Keyed by player number, limited to 0–255 by OnReceived and emptied by ResetSession.
    /// </summary>
    private static readonly Dictionary<int, Remote> remotes = new();
    /// <summary>
    /// Loading blocks a second request while one is running; RetryAt holds off the next attempt
    /// after a failed one.
    /// </summary>
    private sealed class SteamPic
    {
        internal Texture2D Tex;
        internal bool Loading;
        internal float RetryAt;
    }
    private static readonly Dictionary<ulong, SteamPic> steamPics = new();

    // The own photo is held as texture and bytes side by side: the texture for our own
    // contact, the bytes so it never has to be decoded again.
    private static Texture2D ownPhoto;
    private static byte[] ownJpg;
    /// <summary>
    /// Set even when the read fails, so LoadOwn touches the file at most once instead of on each
    /// call from Get or OwnMode.
    /// </summary>
    private static bool ownLoaded;

    /// <summary>
    /// ownVersion starts at 1 and sentVersion at -1, so the first Tick that gets past its checks
    /// sends; each change raises ownVersion.
    /// </summary>
    private static int ownVersion = 1;
    private static int sentVersion = -1;
    private static Mode sentMode;

    /// <summary>
    /// Readers such as AvatarPic compare this against the value they last saw instead of
    /// subscribing to events.
    /// </summary>
    internal static int Changed { get; private set; }
    private static string OwnPath => Path.Combine(Application.persistentDataPath, "CompanyPhone", "profile.jpg");

    internal static Mode OwnMode
    {
        get
        {
            var m = PhoneConfig.ProfilePicture.Value;
            // A Photo choice with no readable file is reported as Steam, so neither the own
            // contact nor the peers end up in Photo mode without a picture.
            return m == Mode.Photo && LoadOwn() == null ? Mode.Steam : m;
        }
    }
    internal static bool HasOwnPhoto => LoadOwn() != null;

    /// <summary>
    /// Frees the received textures and forgets every sender; sentVersion -1 makes the next Tick
    /// resend. The Steam cache and the own photo are kept.
    /// </summary>
    internal static void ResetSession()
    {
        foreach (var r in remotes.Values) if (r.Photo != null) UnityEngine.Object.Destroy(r.Photo);
        remotes.Clear();
        sentVersion = -1;
        Changed++;
    }

    internal static void SetMode(Mode mode)
    {
        // Photo cannot be chosen without a loadable file, and choosing the current mode again
        // changes nothing.
        if (mode == Mode.Photo && LoadOwn() == null) return;
        if (PhoneConfig.ProfilePicture.Value == mode) return;
        PhoneConfig.ProfilePicture.Value = mode;
        ownVersion++;   // a new picture always reaches the others, even if it is the same one
        Changed++;
    }

    // Own file in the persistent data folder: per profile, and never shipped with the install.
    // The cropping happens on the GPU.
    internal static bool SetPhoto(Texture source)
    {
        var square = Square(source, PhotoSize);
        if (square == null) return false;
        try
        {
            var jpg = square.EncodeToJPG(85);
            // An encoding larger than MaxBytes is neither saved nor used, so the previous photo
            // stays in place.
            if (jpg == null || jpg.Length == 0 || jpg.Length > MaxBytes) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(OwnPath));
            File.WriteAllBytes(OwnPath, jpg);   // square and plain, so it can be read back the same way as a sent one
            ownJpg = jpg;
            ownLoaded = true;
            // The own contact gets a rounded copy; the square itself is destroyed in finally,
            // since Round builds a new texture.
            SetOwnTexture(Round(square));
            PhoneConfig.ProfilePicture.Value = Mode.Photo;
            ownVersion++;
            Changed++;
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not save the profile picture: {e.Message}"); return false; }
        finally { UnityEngine.Object.Destroy(square); }
    }

    /// <summary>
    /// Lazy load on first use; after that it returns the cached texture. A failed size check or
    /// decode returns null and leaves ownJpg unset.
    /// </summary>
    private static Texture2D LoadOwn()
    {
        if (ownLoaded) return ownPhoto;
        ownLoaded = true;
        try
        {
            if (!File.Exists(OwnPath)) return null;
            var jpg = File.ReadAllBytes(OwnPath);
            if (jpg.Length == 0 || jpg.Length > MaxBytes) return null;
            var tex = Decode(jpg);
            if (tex == null) return null;
            ownJpg = jpg;
            SetOwnTexture(tex);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not load the profile picture: {e.Message}"); }
        return ownPhoto;
    }

    private static void SetOwnTexture(Texture2D tex)
    {
        // The previous texture is destroyed unless it is the same object, so replacing the photo
        // leaves no orphaned texture behind.
        if (ownPhoto != null && ownPhoto != tex) UnityEngine.Object.Destroy(ownPhoto);
        ownPhoto = tex;
    }

    // Sends the own picture once the own number is known, and again whenever it or its mode
    // changed since the last send.
    internal static void Tick()
    {
        if (!PhoneNet.IsActive) return;
        var me = MyPhone.Me;
        // Nothing is sent until our own number is listed in PhoneClient.Numbers.
        if (me < 0 || !PhoneClient.Numbers.ContainsKey(me)) return;
        var mode = OwnMode;
        if (sentVersion == ownVersion && sentMode == mode) return;
        // A mode change without a version change gets a fresh version, so receivers start a new
        // assembler instead of adding parts to the old version's one.
        if (sentVersion == ownVersion) ownVersion++;   // the same photo again: everyone notices
        sentVersion = ownVersion;
        sentMode = mode;
        Send(mode, ownVersion);
        Changed++;
    }

    /// <summary>
    /// A photo goes out as one message per part carrying mode, version, index, count, length and
    /// bytes; any other mode sends a single message with count 0 and no data.
    /// </summary>
    private static void Send(Mode mode, int version)
    {
        if (mode == Mode.Photo && ownJpg != null)
        {
            var parts = PhoneNet.Split(ownJpg);
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // Copied into locals because the lambdas would otherwise all capture the one
                // shared loop variable i.
                var idx = (ushort)i;
                var cnt = (ushort)parts.Count;
                PhoneNet.ToServerBulk(Op.ProfilePic, w =>
                {
                    w.Write((byte)Mode.Photo); w.Write(version); w.Write(idx); w.Write(cnt);
                    w.Write(part.Length); w.Write(part);
                });
            }
            return;
        }
        // A picture chosen before there was one to send is treated as Steam.
        var m = mode == Mode.Photo ? Mode.Steam : mode;
        PhoneNet.ToServerBulk(Op.ProfilePic, w =>
        {
            // Zero index, count and length keep the same layout as a photo part, and OnReceived
            // treats count 0 as having no photo.
            w.Write((byte)m); w.Write(version); w.Write((ushort)0); w.Write((ushort)0); w.Write(0);
        });
    }

    internal static void OnReceived(int player, Mode mode, int version, ushort index, ushort count, byte[] data)
    {
        // Numbers outside 0–255 are ignored, which bounds the size of remotes.
        if (player < 0 || player > 255) return;
        if (!remotes.TryGetValue(player, out var r)) remotes[player] = r = new Remote();
        if (mode != Mode.Photo || count == 0)
        {
            r.Rx = null;
            // Photo with count 0 means the sender had no bytes, so it is shown as Steam, as in
            // Send; any partly assembled picture is dropped.
            SetRemote(r, mode == Mode.Photo ? Mode.Steam : mode, null);
            return;
        }
        // Announcements of more than 64 parts are ignored.
        if (count > 64) return;
        // A new version discards parts of the older one, e.g. parts 0 and 1 of version 3 followed
        // by part 0 of version 4 start over.
        if (r.Rx == null || r.RxVersion != version) { r.Rx = new ChunkAssembler(); r.RxVersion = version; }
        // Combine is reached only when Add returns true; the assembler is released right after.
        if (!r.Rx.Add(index, count, data)) return;
        var complete = r.Rx.Combine();
        r.Rx = null;
        var tex = complete != null && complete.Length <= MaxBytes ? Decode(complete) : null;
        if (tex == null) return;   // keep the previous picture rather than Steam
        SetRemote(r, Mode.Photo, tex);
    }

    /// <summary>
    /// Replaces the stored texture, destroying the old one unless it is the same object, and
    /// signals views through Changed.
    /// </summary>
    private static void SetRemote(Remote r, Mode mode, Texture2D photo)
    {
        if (r.Photo != null && r.Photo != photo) UnityEngine.Object.Destroy(r.Photo);
        r.Photo = photo;
        r.Mode = mode;
        Changed++;
    }

    // What to draw for a phone-book number; null when there is no face to show.
    internal static Texture Get(int player)
    {
        if (player < 0) return null;
        Mode mode;
        Texture2D photo;
        if (player == MyPhone.Me)
        {
            mode = OwnMode;
            photo = ownPhoto;
        }
        else if (remotes.TryGetValue(player, out var r)) { mode = r.Mode; photo = r.Photo; }
        else { mode = Mode.Steam; photo = null; }
        if (mode == Mode.None) return null;
        if (mode == Mode.Photo && photo != null) return photo;
        return SteamFor(player);
    }

    /// <summary>
    /// Uses the number as an index into allPlayerScripts. It returns null while loading: the first
    /// call starts the fetch, and later calls get the cached texture.
    /// </summary>
    private static Texture SteamFor(int player)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || player >= round.allPlayerScripts.Length) return null;
        var pl = round.allPlayerScripts[player];
        if (pl == null) return null;
        var id = pl.playerSteamId;
        if (id == 0 || !SteamOk()) return null;
        if (!steamPics.TryGetValue(id, out var s)) steamPics[id] = s = new SteamPic();
        if (s.Tex != null) return s.Tex;
        // LoadSteam raises Changed once the texture is ready, which makes views ask again.
        if (!s.Loading && Time.unscaledTime >= s.RetryAt) LoadSteam(id, s);
        return null;
    }

    private static bool steamWarned;

    // Without Steam there are no Steam pictures.
    private static bool SteamOk()
    {
        try { return Steamworks.SteamClient.IsValid; } catch { return false; }
    }

    /// <summary>
    /// async void, so any exception is caught here; Loading is set before the await and cleared in
    /// finally.
    /// </summary>
    private static async void LoadSteam(ulong id, SteamPic s)
    {
        s.Loading = true;
        try
        {
            var img = await Steamworks.SteamFriends.GetLargeAvatarAsync(id);
            var tex = img.HasValue ? FromSteam(img.Value) : null;
            if (tex == null) { s.RetryAt = Time.unscaledTime + 30f; return; }   // no picture yet / unsupported size
            if (s.Tex != null) UnityEngine.Object.Destroy(s.Tex);
            s.Tex = tex;
            Changed++;
        }
        catch (Exception e)
        {
            s.RetryAt = Time.unscaledTime + 60f;   // offline, Friends overlay gone, API hiccup
            // Only the first failure of the run is logged.
            if (!steamWarned) { steamWarned = true; Plugin.Log.LogWarning($"Could not load a Steam avatar: {e.Message}"); }
        }
        finally { s.Loading = false; }
    }

    /// <summary>
    /// Accepts sizes from 1 to 512 per side with at least w*h*4 RGBA bytes. Row y is copied to row
    /// h-1-y, e.g. with h=64 the first row lands at row 63.
    /// </summary>
    private static Texture2D FromSteam(Steamworks.Data.Image img)
    {
        var w = (int)img.Width;
        var h = (int)img.Height;
        if (w <= 0 || h <= 0 || w > 512 || h > 512 || img.Data == null || img.Data.Length < w * h * 4) return null;
        var row = w * 4;   // straight copy, just with the rows flipped upright
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++) Buffer.BlockCopy(img.Data, y * row, px, (h - 1 - y) * row, row);
        CutCircle(px, w, h);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.LoadRawTextureData(px);
        tex.Apply(false, true);
        return tex;
    }

    // Reads a JPG into a round texture; the texture used for decoding is thrown away.
    private static Texture2D Decode(byte[] jpg)
    {
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the JPG's own
        // dimensions.
        var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
        try
        {
            // Pictures from 8 to 1024 pixels per side are accepted.
            if (!tex.LoadImage(jpg) || tex.width < 8 || tex.height < 8 || tex.width > 1024 || tex.height > 1024) return null;
            return Round(tex);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not read a profile picture: {e.Message}"); return null; }
        finally { UnityEngine.Object.Destroy(tex); }
    }

    // Crops the corners to a circle, so every picture is one.
    private static Texture2D Round(Texture2D src)
    {
        // Copies RGB in the same pixel order, forces alpha to 255, then cuts the circle into the
        // alpha.
        var w = src.width;
        var h = src.height;
        var pixels = src.GetPixels32();
        var px = new byte[w * h * 4];
        for (var i = 0; i < pixels.Length; i++)
        {
            px[i * 4] = pixels[i].r;
            px[i * 4 + 1] = pixels[i].g;
            px[i * 4 + 2] = pixels[i].b;
            px[i * 4 + 3] = 255;
        }
        CutCircle(px, w, h);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.LoadRawTextureData(px);
        tex.Apply(false, true);
        return tex;
    }

    // Makes everything outside the circle transparent (anti-aliased at the rim).
    private static void CutCircle(byte[] px, int w, int h)
    {
        // Radius is half the shorter side around the center, measured from pixel centers. With
        // 160×160 and r=80, a pixel at distance 79.5 keeps full alpha, one at 80 gets 0.5, and one
        // at 80.5 or beyond gets 0.
        var cx = w * 0.5f;
        var cy = h * 0.5f;
        var r = Mathf.Min(w, h) * 0.5f;
        for (var y = 0; y < h; y++)
        {
            var dy = y + 0.5f - cy;
            for (var x = 0; x < w; x++)
            {
                var dx = x + 0.5f - cx;
                var a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                if (a >= 1f) continue;
                var p = (y * w + x) * 4 + 3;
                // The alpha is multiplied rather than replaced, so pixels that were already
                // transparent stay transparent.
                px[p] = (byte)(px[p] * a);
            }
        }
    }

    // The largest square of the source, reduced to size on the GPU.
    private static Texture2D Square(Texture src, int size)
    {
        // Sources smaller than 8 pixels on a side are rejected.
        if (src == null || src.width < 8 || src.height < 8) return null;
        var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            var w = (float)src.width;
            var h = (float)src.height;
            // E.g. 640×480 gives scale (0.75, 1) and offset (0.125, 0), so the central 480×480
            // area is stretched to size×size.
            var scale = w > h ? new Vector2(h / w, 1f) : new Vector2(1f, w / h);
            var offset = new Vector2((1f - scale.x) * 0.5f, (1f - scale.y) * 0.5f);
            Graphics.Blit(src, rt, scale, offset);
            // ReadPixels reads from the active render texture; the previous one is restored in
            // finally.
            RenderTexture.active = rt;
            var tex = new Texture2D(size, size, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex.Apply();
            return tex;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not crop the profile picture: {e.Message}"); return null; }
        finally
        {
            RenderTexture.active = prev;
            // The temporary texture is released even when reading fails.
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
