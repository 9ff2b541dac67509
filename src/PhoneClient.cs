/*
 * Holds the client's view of the host's phone network and decodes every broadcast the host sends.
 * Reset takes the settings from the local config and empties the directory, states and calls; a
 * Config message then overrides those settings and sets the unlock state. Handle reads each
 * message's fields in a fixed order, then either updates the static maps here or passes the
 * decoded values to the chat, call, media, feed, avatar and score handlers. Chunked payloads pass
 * through ValidChunk before any bytes are read. List counts are capped, so a large count cannot
 * drive an unbounded read loop.
 */
using System.Collections.Generic;

namespace CompanyPhone;

// Client side of the phone network.
internal static class PhoneClient
{
    /// <summary>
    /// Whether the phone is unlocked, as last reported by the host's Config.
    /// </summary>
    internal static bool Unlocked;
    internal static string HostVersion;

    /// <summary>
    /// Set by the first Config after Reset, so the unlock handler can tell the first report apart
    /// from a later change.
    /// </summary>
    private static bool configReceived;

    // From the host's config, sent along with the version check.
    internal static bool RadarEnabled = true;
    internal static float RingTimeout = 30f;
    internal static bool RingNoise = true;
    internal static bool MusicNoise = true;

    // The power settings, also from the host's config (only when the host sends them).
    internal static float BatteryMinutes = 10f;
    internal static float ChargeMinutes = 5f;

    // playerId -> phone number.
    internal static readonly Dictionary<int, int> Numbers = new();
    // playerId -> live state.
    internal static readonly Dictionary<int, PhoneStateData> States = new();
    // callId -> call.
    internal static readonly Dictionary<int, CallInfo> Calls = new();

    internal static readonly PhoneStateData DefaultState = new();

    /// <summary>
    /// Settings fall back to the local config until the host's Config arrives and replaces them.
    /// </summary>
    internal static void Reset()
    {
        Unlocked = false;
        configReceived = false;

        RadarEnabled = PhoneConfig.RadarApp.Value;
        RingTimeout = PhoneConfig.RingTimeout.Value;
        RingNoise = PhoneConfig.RingAttractsMonsters.Value;
        MusicNoise = PhoneConfig.MusicAttractsMonsters.Value;
        BatteryMinutes = PhoneConfig.BatteryMinutes.Value;
        ChargeMinutes = PhoneConfig.ChargeMinutes.Value;

        HostVersion = null;
        Numbers.Clear();
        States.Clear();
        Calls.Clear();
    }

    /// <summary>
    /// Negative ids and players without a directory entry give 0.
    /// </summary>
    internal static int NumberOf(int player) => player >= 0 && Numbers.TryGetValue(player, out var n) ? n : 0;

    /// <summary>
    /// Reverse lookup by linear scan of the directory. Numbers of 0 or below and unknown numbers
    /// give -1, and if two players share a number, whichever entry the enumeration reaches first
    /// wins.
    /// </summary>
    internal static int PlayerOfNumber(int number)
    {
        if (number <= 0) return -1;
        foreach (var kv in Numbers)
            if (kv.Value == number) return kv.Key;
        return -1;
    }

    internal static void SendHello()
    {
        // The version string sent here is the same one the Config case compares the host's version
        // against.
        PhoneNet.ToServer(Op.Hello, w => w.Write(Plugin.Version));
    }

    // A chunk is only taken when its length fits the rest of the message and its index lies within its total.
    private static bool ValidChunk(System.IO.BinaryReader r, int idx, int total, int len) =>
        idx < total && len >= 0 && len <= r.BaseStream.Length - r.BaseStream.Position;

    /// <summary>
    /// Each case reads fields in the exact order the sender writes them. Reading one field too many
    /// or too few shifts every value after it, so a layout change has to be made on both sides
    /// together.
    /// </summary>
    internal static void Handle(Op op, System.IO.BinaryReader r)
    {
        switch (op)
        {
            case Op.Config:
            {
                HostVersion = r.ReadString();
                var unlocked = r.ReadBoolean();

                RadarEnabled = r.ReadBoolean();
                RingTimeout = r.ReadSingle();
                RingNoise = r.ReadBoolean();
                MusicNoise = r.ReadBoolean();

                // Battery and charge are optional trailing fields, read only if bytes remain, and
                // are clamped: a host battery of 500 minutes becomes 240, and a charge of 0.1
                // becomes 0.5.
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    BatteryMinutes = UnityEngine.Mathf.Clamp(r.ReadSingle(), 1f, 240f);
                    ChargeMinutes = UnityEngine.Mathf.Clamp(r.ReadSingle(), 0.5f, 60f);
                }

                // A version mismatch only logs a warning; the config is still applied.
                if (HostVersion != Plugin.Version)
                    Plugin.Log.LogWarning($"Host runs CompanyPhone {HostVersion}, you run 1.1.1. Please use the same version.");

                var changed = unlocked != Unlocked;
                var first = !configReceived;
                configReceived = true;

                Unlocked = unlocked;

                // OnUnlockChanged fires only on an actual change, and first tells whether this is
                // the first Config since Reset. A first Config that reports locked calls nothing,
                // because Reset already left Unlocked false.
                if (changed) PhoneSession.OnUnlockChanged(unlocked, first);
                PhoneUI.Instance?.MarkDirty();
                break;
            }
            case Op.Directory:
            {
                var n = r.ReadInt32();
                // The directory is replaced as a whole, so players missing from the list lose
                // their numbers.
                Numbers.Clear();
                // At most 256 pairs are read; if n is larger, the remaining pairs stay unread.
                for (var i = 0; i < n && i < 256; i++)
                {
                    var pid = r.ReadInt32();
                    var number = r.ReadInt32();
                    Numbers[pid] = number;
                }
                PhoneUI.Instance?.MarkDirty();
                break;
            }
            case Op.StateBc:
            {
                var pid = r.ReadInt32();
                var st = PhoneStateData.Read(r);
                if (pid != MyPhone.Me) States[pid] = st;
                // our own state stays local so the UI isn't overridden
                break;
            }
            case Op.CallUpdate:
            {
                var call = CallInfo.Read(r);
                PhoneCalls.OnCallUpdate(call);
                break;
            }
            case Op.VideoFrameBc:
            {
                var callId = r.ReadInt32();
                var fromPlayer = r.ReadInt32();
                var seq = r.ReadInt32();
                var idx = r.ReadUInt16();
                var total = r.ReadUInt16();
                var len = r.ReadInt32();
                // Checked before ReadBytes, the chunk is dropped on an index not below total, a
                // negative length, or a length above the bytes left. Examples: len 5000 with 3000
                // bytes remaining, or any chunk when total is 0.
                if (!ValidChunk(r, idx, total, len)) break;
                var jpeg = r.ReadBytes(len);
                VideoCall.OnFrameChunk(callId, fromPlayer, seq, idx, total, jpeg);
                break;
            }
            case Op.ChatBc:
            {
                var msgId = r.ReadInt32();
                var from = r.ReadInt32();
                var to = r.ReadInt32();
                var text = r.ReadString();
                var mediaId = r.ReadInt32();
                var kind = (MediaKind)r.ReadByte();
                PhoneChat.OnReceived(msgId, from, to, text, mediaId, kind);
                break;
            }
            case Op.MediaChunkBc:
            {
                var mediaId = r.ReadInt32();
                var kind = (MediaKind)r.ReadByte();
                var owner = r.ReadInt32();
                var idx = r.ReadUInt16();
                var total = r.ReadUInt16();
                var len = r.ReadInt32();
                if (!ValidChunk(r, idx, total, len)) break;
                var bytes = r.ReadBytes(len);
                MediaStore.OnChunk(mediaId, kind, owner, idx, total, bytes);
                break;
            }
            case Op.ChatPosterBc:
            {
                var mediaId = r.ReadInt32();
                var owner = r.ReadInt32();
                var idx = r.ReadUInt16();
                var total = r.ReadUInt16();
                var len = r.ReadInt32();
                if (!ValidChunk(r, idx, total, len)) break;
                var bytes = r.ReadBytes(len);
                MediaStore.OnPosterChunk(mediaId, owner, idx, total, bytes);
                break;
            }
            case Op.MediaGoneBc:
            {
                MediaStore.OnGone(r.ReadInt32());
                break;
            }
            case Op.PhotoTakenBc:
            {
                var pid = r.ReadInt32();
                var flash = r.ReadBoolean();
                PhoneAvatar.For(pid)?.PlayShutter(flash);
                break;
            }
            case Op.MusicBc:
            {
                var pid = r.ReadInt32();
                var key = r.ReadString();
                var time = r.ReadSingle();
                // An empty key is passed on as null.
                PhoneAvatar.SetMusicFor(pid, string.IsNullOrEmpty(key) ? null : key, time);
                PhoneUI.Instance?.MarkDirty();
                break;
            }
            case Op.ProfilePicBc:
            {
                var pid = r.ReadInt32();
                var mode = (ProfilePics.Mode)r.ReadByte();
                var version = r.ReadInt32();
                var index = r.ReadUInt16();
                var count = r.ReadUInt16();
                var len = r.ReadInt32();
                // Each profile picture chunk is limited to 0 to MaxChunk bytes.
                if (len < 0 || len > PhoneNet.MaxChunk) break;
                var bytes = r.ReadBytes(len);
                ProfilePics.OnReceived(pid, mode, version, index, count, bytes);
                break;
            }

            // --- feed ---------------------------------------------------------

            case Op.FeedPostBc:
            {
                var id = r.ReadInt32();
                var author = r.ReadInt32();
                var kind = (MediaKind)r.ReadByte();
                var caption = r.ReadString();
                var time = r.ReadString();
                Feed.OnPost(id, author, kind, caption, time);
                break;
            }
            case Op.FeedThumbBc:
            case Op.FeedMediaBc:
            {
                var postId = r.ReadInt32();
                var idx = r.ReadUInt16();
                var total = r.ReadUInt16();
                var len = r.ReadInt32();
                if (!ValidChunk(r, idx, total, len)) break;
                var bytes = r.ReadBytes(len);

                // Thumbnail and full-media chunks share one layout and differ only in which feed
                // handler receives them.
                if (op == Op.FeedThumbBc) Feed.OnThumbChunk(postId, idx, total, bytes);
                else Feed.OnMediaChunk(postId, idx, total, bytes);
                break;
            }
            case Op.FeedLikesBc:
            {
                var postId = r.ReadInt32();
                var who = r.ReadInt32();
                var on = r.ReadBoolean();
                var count = r.ReadInt32();
                var likers = new List<int>();
                // At most 256 liker ids are read; any beyond that stay unread.
                for (var i = 0; i < count && i < 256; i++) likers.Add(r.ReadInt32());
                Feed.OnLikes(postId, who, on, likers);
                break;
            }
            case Op.FeedCommentBc:
            {
                var postId = r.ReadInt32();
                var id = r.ReadInt32();
                var author = r.ReadInt32();
                var text = r.ReadString();
                var time = r.ReadString();
                var isNew = r.ReadBoolean();
                Feed.OnComment(postId, id, author, text, time, isNew);
                break;
            }
            case Op.FeedDeleteBc:
            {
                Feed.OnDelete(r.ReadInt32());
                break;
            }
            case Op.ScoresBc:
            {
                var game = r.ReadInt32();
                var count = r.ReadInt32();
                var scores = new List<(int Who, int Score)>();
                // At most 64 pairs are read, each as a player slot followed by its score.
                for (var i = 0; i < count && i < 64; i++)
                    scores.Add((r.ReadInt32(), r.ReadInt32()));
                GameScores.OnScores(game, scores);
                break;
            }
        }
    }

    internal static void SendMusic(string key, float time)
    {
        // A null key is sent as empty, the same form the MusicBc case turns back into null.
        PhoneNet.ToServer(Op.Music, w => { w.Write(key ?? ""); w.Write(time); });
    }

    internal static void SendPhotoTaken(bool flash)
    {
        PhoneNet.ToServer(Op.PhotoTaken, w => w.Write(flash));
    }
}
