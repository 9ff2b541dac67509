/*
 * The small enums the phone shares between its parts and sends over the network as single bytes
 * (PhoneFlags as two bytes): message opcodes, synced state flags, screen modes, call states and end
 * reasons, call log kinds and media kinds.
 */
using System;

namespace CompanyPhone
{
    // Message opcodes; names ending in Bc go from the server to the clients
    internal enum Op : byte
    {
        Hello = 1, Config, Directory, State, StateBc,
        CallRequest, CallAnswer, CallHangup, CallMute, CallVideo, CallSpeaker, CallUpdate,
        Chat, ChatBc, ChatPoster, ChatPosterBc,
        PhotoTaken, PhotoTakenBc, MediaChunk, MediaChunkBc, MediaRequest, MediaGoneBc,
        FeedPost, FeedChunk, FeedPostBc, FeedThumbBc, FeedMediaBc, FeedRequest, FeedLike, FeedLikesBc,
        FeedComment, FeedCommentBc, FeedDelete, FeedDeleteBc,
        MusicOld, Music, MusicBc, Score, ScoresBc, ProfilePic, ProfilePicBc, VideoFrame, VideoFrameBc,
    }

    [Flags]
    internal enum PhoneFlags : ushort
    {
        None = 0,
        Open = 1 << 0,
        Camera = 1 << 1,
        Flashlight = 1 << 2,
        Recording = 1 << 3,
        VideoCall = 1 << 4,
        Silent = 1 << 5,
        BatteryEmpty = 1 << 6,
        GameWorm = 1 << 7,
        GameRunner = 1 << 8,
    }

    internal enum ScreenMode : byte { Off, Home, Call, Camera }

    internal enum CallState : byte { Ringing, Active, Ended }

    internal enum EndReason : byte { None, HungUp, Declined, Canceled, Missed, Busy, Unreachable, UnknownNumber, Self, NoPhone, Dropped }

    internal enum CallLogKind : byte { Outgoing, Incoming, Missed }

    internal enum MediaKind : byte { None, Photo, Video }
}
