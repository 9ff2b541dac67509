/*
 * Runs the host's side of the phone add-on: every packet a client sends comes into Handle, which
 * turns the sender into a player slot, checks the request and then updates the shared static
 * tables or relays data through PhoneNet. Tick runs on the server every frame. It drives the timed
 * work: pushing config, trimming the feed and chat videos, polling whether phones are unlocked,
 * assigning or freeing numbers as players come and go, and timing out calls. A Hello leads to
 * SendFullState, which replays all current state to that one client. Large payloads arrive as
 * indexed chunks that ChunkAssembler puts together, and go back out in pieces cut by
 * PhoneNet.Split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>
    /// Authoritative half, living on the host only. Assigns numbers, relays calls and
    /// polices them, keeps the shared images, runs the directory.
    /// </summary>
    internal static class PhoneServer
    {
        // --- Numbers -------------------------------------------------------------

        private static readonly Dictionary<ulong, int> numberByKey = new();
        /// <summary>
        /// numberByPlayer and playerByNumber are the two directions of the current assignment and
        /// are kept in step by RefreshDirectory. numberByKey above remembers every past assignment
        /// and is not cleared by Reset, so a returning key gets its old number back while that
        /// number is free.
        /// </summary>
        private static readonly Dictionary<int, int> numberByPlayer = new();
        private static readonly Dictionary<int, int> playerByNumber = new();

        // --- Phone state and calls -------------------------------------------------

        private static readonly Dictionary<int, PhoneStateData> states = new();
        /// <summary>
        /// Holds only ringing or active calls, keyed by call id; End removes a call as soon as it
        /// finishes.
        /// </summary>
        private static readonly Dictionary<int, CallInfo> calls = new();
        /// <summary>
        /// Ids only increase, and a call rejected in StartCall still uses one up, because StartCall
        /// builds the call before checking it.
        /// </summary>
        private static int nextCallId = 1;

        // --- Speakers: whatever your phone is playing ------------------------------

        private static readonly Dictionary<int, (string Key, float Time, float At)> music = new();

        // --- Profile pictures ------------------------------------------------------

        private sealed class SrvProfile
        {
            /// <summary>
            /// The settled picture shown to others: Data is set only when Mode is Photo and every
            /// chunk has arrived; Version is passed through exactly as the client sent it.
            /// </summary>
            public ProfilePics.Mode Mode;
            public int Version;
            public byte[] Data;

            /// <summary>
            /// Rx collects the chunks for RxVersion only; a chunk carrying any other version throws
            /// it away and starts again.
            /// </summary>
            public ChunkAssembler Rx;
            public int RxVersion;
        }

        /// <summary>
        /// Keyed by player slot; RefreshDirectory removes the entry when that slot empties.
        /// </summary>
        private static readonly Dictionary<int, SrvProfile> profiles = new();

        // --- Photos and videos ---------------------------------------------------

        private sealed class SrvPost
        {
            public int Id;
            public int Author;
            public string Caption;
            public MediaKind Kind;
            public string Time;
            public byte[] Thumb;
            /// <summary>
            /// Thumb goes to every client as soon as the post is published; Media is sent only to a
            /// client that asks with FeedRequest.
            /// </summary>
            public byte[] Media;
            /// <summary>
            /// Player slots; the FeedLike handler ignores a request that would not change
            /// membership, so each player appears at most once.
            /// </summary>
            public readonly List<int> Likes = new();
            public readonly List<FeedComment> Comments = new();
            /// <summary>
            /// Keeps counting after old comments are dropped, so comment ids never repeat within a
            /// post.
            /// </summary>
            public int NextCommentId = 1;
        }

        /// <summary>
        /// Also the upper clamp for how many chat videos are kept, not only feed posts.
        /// </summary>
        internal const int MaxPosts = 50;

        /// <summary>
        /// Oldest first: posts are appended when published, and TrimPosts removes from index 0.
        /// </summary>
        private static readonly List<SrvPost> posts = new();

        // A post still arriving, from whoever publishes it, until it is published.
        private sealed class Upload
        {
            /// <summary>
            /// Taken from the first chunk of the upload; chunks from any other player for the same
            /// post id are ignored.
            /// </summary>
            public int Author;
            public byte[] ThumbData;
            public byte[] MediaData;
            /// <summary>
            /// Read by CleanupUploads, which discards an upload 180 s after it started, whether or
            /// not it finished.
            /// </summary>
            public float Started;
            public readonly ChunkAssembler Thumb = new();
            public readonly ChunkAssembler Media = new();
        }

        /// <summary>
        /// Keyed by the post id the client chose; the entry is removed when the post is published
        /// or abandoned.
        /// </summary>
        private static readonly Dictionary<int, Upload> uploads = new();

        // Anyone whose hello carried no version, or one from before the chunked file
        // transfer: they are sent no posters, only the completed file.
        private static readonly HashSet<ulong> oldClients = new();

        /// <summary>
        /// Data stays null until Parts has every chunk; after that Parts is set to null. Waiting
        /// lists clients who asked before the file was complete. SentAt records when each client
        /// was last sent the file, so repeat requests within 90 s can be refused.
        /// </summary>
        private sealed class SrvChatVideo
        {
            public int Id;
            public int Author;
            public ulong AuthorClient;
            public byte[] Data;
            public bool PosterSent;
            public float Started;
            public ChunkAssembler Parts = new();
            public readonly List<ulong> Waiting = new();
            public readonly Dictionary<ulong, float> SentAt = new();
        }

        // Crew-to-crew video: the whole file is kept here once it has arrived, and is
        // what a fresh joiner or an old client is sent on request.
        private const int MaxMediaChunks = 3200;
        /// <summary>
        /// Handle refuses chunks over 1000 bytes, so these caps bound the assembled sizes: 3200
        /// chunks allow up to 3,200,000 bytes of media, 80 allow 80,000 bytes of thumbnail or
        /// poster, and 48 allow 48,000 bytes of profile picture.
        /// </summary>
        private const int MaxThumbChunks = 80;
        private const int MaxProfileChunks = 48;

        /// <summary>
        /// chatVideoOrder keeps the ids in arrival order so that TrimChatVideos drops the oldest
        /// first; chatVideos holds the data.
        /// </summary>
        private static readonly Dictionary<int, SrvChatVideo> chatVideos = new();
        private static readonly List<int> chatVideoOrder = new();

        // --- Scores ----------------------------------------------------------------

        private static readonly Dictionary<int, Dictionary<int, int>> scores = new();

        // --- Lifecycle ---------------------------------------------------------------

        internal static void HostConfigChanged() => configDirty = true;

        /// <summary>
        /// Setting dirTimer and unlockTimer to zero, and unlockKnown to false, makes the next Tick
        /// refresh the directory, re-read the unlock state and push config straight away.
        /// numberByKey is left alone on purpose.
        /// </summary>
        internal static void Reset()
        {
            numberByPlayer.Clear();
            playerByNumber.Clear();
            states.Clear();
            calls.Clear();
            music.Clear();
            profiles.Clear();
            posts.Clear();
            uploads.Clear();
            chatVideos.Clear();
            chatVideoOrder.Clear();
            oldClients.Clear();
            scores.Clear();
            nextCallId = 1;
            unlockKnown = false;
            dirTimer = 0f;
            unlockTimer = 0f;
        }

        // --- Incoming packets ----------------------------------------------------------

        internal static void Handle(ulong sender, Op op, BinaryReader r)
        {
            // -1 when the sender has no player slot. Most cases drop the packet then; the
            // call-answer and hang-up cases instead compare the slot with the call's parties.
            var player = PlayerOf(sender);

            switch (op)
            {
                // A version of 1.1.0 or later marks the client as able to join chunks. "1.0.9", an
                // empty string or anything unparseable marks it old. Either way the joiner is then
                // sent all current state.
                case Op.Hello:
                {
                    string version = "";
                    // A Hello with no version string leaves version empty, which fails to parse
                    // and so counts as old.
                    try { version = r.ReadString(); } catch { }
                    if (Version.TryParse(version, out Version v) && v >= new Version(1, 1, 0)) oldClients.Remove(sender);
                    else oldClients.Add(sender);
                    SendFullState(sender);
                    break;
                }
                case Op.State:
                {
                    var st = PhoneStateData.Read(r);
                    if (player < 0) break;
                    states[player] = st;
                    // The new state is echoed, tagged with the sender's slot, to every client
                    // except the sender.
                    PhoneNet.ToClients(Op.StateBc, w => { w.Write(player); st.Write(w); }, Others(sender));
                    break;
                }
                case Op.CallRequest:
                {
                    // This is a phone number, not a player slot; StartCall looks it up in
                    // playerByNumber.
                    int number = r.ReadInt32();
                    if (player < 0) break;
                    StartCall(player, number);
                    break;
                }
                case Op.CallAnswer:
                {
                    int id = r.ReadInt32();
                    // Only the called player can answer, and only while the call is ringing; an
                    // answer from the caller or for an ended call is ignored.
                    if (!calls.TryGetValue(id, out var c) || c.State != CallState.Ringing || c.TargetPlayer != player) break;
                    c.State = CallState.Active;
                    Broadcast(c);
                    break;
                }
                case Op.CallHangup:
                {
                    int id = r.ReadInt32();
                    if (!calls.TryGetValue(id, out var c) || !c.Involves(player)) break;
                    var reason = EndReason.HungUp;
                    // The reason depends on who hangs up and when. While ringing, the target
                    // hanging up gives Declined and the caller gives Canceled; once active, either
                    // side gives HungUp.
                    if (c.State == CallState.Ringing) reason = player == c.TargetPlayer ? EndReason.Declined : EndReason.Canceled;
                    End(c, reason);
                    break;
                }
                case Op.CallMute:
                {
                    int id = r.ReadInt32();
                    bool muted = r.ReadBoolean();
                    if (!calls.TryGetValue(id, out var c)) break;
                    // Mute, video and speaker flags belong to one side each. A player who is not
                    // in the call changes nothing, and no update is broadcast.
                    if (player == c.CallerPlayer) c.CallerMuted = muted;
                    else if (player == c.TargetPlayer) c.TargetMuted = muted;
                    else break;
                    Broadcast(c);
                    break;
                }
                case Op.CallVideo:
                {
                    int id = r.ReadInt32();
                    bool on = r.ReadBoolean();
                    if (!calls.TryGetValue(id, out var c)) break;
                    if (player == c.CallerPlayer) c.CallerVideo = on;
                    else if (player == c.TargetPlayer) c.TargetVideo = on;
                    else break;
                    Broadcast(c);
                    break;
                }
                case Op.CallSpeaker:
                {
                    int id = r.ReadInt32();
                    bool on = r.ReadBoolean();
                    if (!calls.TryGetValue(id, out var c)) break;
                    if (player == c.CallerPlayer) c.CallerSpeaker = on;
                    else if (player == c.TargetPlayer) c.TargetSpeaker = on;
                    else break;
                    Broadcast(c);
                    break;
                }
                case Op.VideoFrame:
                {
                    int id = r.ReadInt32();
                    int frame = r.ReadInt32();
                    ushort index = r.ReadUInt16(), count = r.ReadUInt16();
                    int n = r.ReadInt32();
                    // The length is checked before ReadBytes, so a negative or oversized count
                    // drops the packet without reading it.
                    if (n < 0 || n > PhoneNet.MaxChunk) break;
                    var data = r.ReadBytes(n);

                    // Only to the other party and only from a caller who is actually
                    // connected: a lying caller cannot stream pictures at anyone.
                    if (!calls.TryGetValue(id, out var c) || c.State != CallState.Active ||
                        !c.Involves(player)) break;
                    // The frame goes only to the other party's client; if that slot has no
                    // connected player, it is dropped.
                    var to = ClientOf(c.Other(player));
                    if (to == null) break;

                    int video = 1000 + player;
                    PhoneNet.ToClientsLive(Op.VideoFrameBc, w =>
                    {
                        w.Write(id);
                        w.Write(player);
                        w.Write(frame);
                        w.Write(index);
                        w.Write(count);
                        w.Write(data.Length);
                        w.Write(data);
                    }, new[] { to.Value }, video, frame);
                    break;
                }
                case Op.Chat:
                {
                    int msgId = r.ReadInt32();
                    int to = r.ReadInt32();
                    string text = r.ReadString();
                    int media = r.ReadInt32();
                    byte kind = r.ReadByte();
                    if (player < 0) break;
                    // Text is cut to 300 characters. The media id and kind are relayed unchanged.
                    if (text.Length > PhoneChat.MaxLength) text = text[..PhoneChat.MaxLength];

                    PhoneNet.ToClients(Op.ChatBc, w =>
                    {
                        w.Write(msgId); w.Write(player); w.Write(to);
                        w.Write(text); w.Write(media); w.Write(kind);
                    }, Recipients(sender, to));
                    break;
                }
                case Op.MediaChunk:
                {
                    int mediaId = r.ReadInt32();
                    byte kind = r.ReadByte(); // photo or video, so a crew video can be told apart
                    int to = r.ReadInt32();
                    ushort index = r.ReadUInt16(), count = r.ReadUInt16();
                    int n = r.ReadInt32();
                    if (n < 0 || n > PhoneNet.MaxChunk) break;
                    var data = r.ReadBytes(n);
                    if (player < 0) break;

                    // Crew-to-crew video takes a different road: it is kept here whole
                    // and handed out to whoever asks for it.
                    if (to < 0 && kind == (byte)MediaKind.Video)
                    {
                        OnCrewVideoChunk(player, sender, mediaId, index, count, data);
                        break;
                    }

                    PhoneNet.ToClientsBulk(Op.MediaChunkBc, w =>
                    {
                        w.Write(mediaId); w.Write(kind); w.Write(player);
                        w.Write(index); w.Write(count); w.Write(data.Length); w.Write(data);
                    }, Recipients(sender, to));
                    break;
                }
                case Op.ChatPoster:
                {
                    // A sender announcing the start of a video that is too big to send
                    // fast enough: the picture that stands in for it goes out straight
                    // away, and the file can follow.
                    int mediaId = r.ReadInt32();
                    ushort index = r.ReadUInt16(), count = r.ReadUInt16();
                    int n = r.ReadInt32();
                    if (n < 0 || n > PhoneNet.MaxChunk) break;
                    var data = r.ReadBytes(n);
                    // The chunk count is capped so a poster cannot exceed MaxThumbChunks.
                    // ChatVideoFor gives null if another player already owns this media id or
                    // eight videos are still arriving.
                    if (player < 0 || count > MaxThumbChunks) break;
                    var v = ChatVideoFor(mediaId, player, sender, true);
                    if (v == null) break;
                    v.PosterSent = true;
                    // Old clients are removed from the targets, since they cannot join poster
                    // chunks; they are sent the whole file once it lands.
                    SendPosterChunk(mediaId, player, index, count, data, NewClients(Others(sender)));
                    break;
                }
                case Op.MediaRequest:
                {
                    int mediaId = r.ReadInt32();
                    if (player < 0) break;
                    // An unknown or already dropped id is answered with MediaGoneBc, so the
                    // requester stops waiting.
                    if (!chatVideos.TryGetValue(mediaId, out var v))
                    {
                        PhoneNet.ToClient(Op.MediaGoneBc, w => w.Write(mediaId), sender);
                        break;
                    }
                    if (v.Data == null)
                    {
                        // Still arriving from the author; the file goes out when it lands.
                        if (!v.Waiting.Contains(sender)) v.Waiting.Add(sender);
                        break;
                    }
                    // Repeat requests are limited per client: if the file was sent at 100 s, a
                    // request at 150 s is ignored and one at 191 s is served.
                    if (v.SentAt.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 90f) break;
                    SendChatVideo(v, sender);
                    break;
                }
                case Op.PhotoTaken:
                {
                    bool flash = r.ReadBoolean();
                    if (player < 0) break;
                    PhoneNet.ToClients(Op.PhotoTakenBc, w =>
                    {
                        w.Write(player);
                        w.Write(flash);
                    }, Others(sender));
                    break;
                }
                case Op.Music:
                {
                    var key = r.ReadString();
                    float time = r.ReadSingle();
                    if (player < 0) break;
                    // The key is capped at 200 characters. An empty key means the phone stopped
                    // playing, so the entry is removed, while the empty key is still relayed to
                    // the others.
                    if (key.Length > 200) key = key[..200];

                    if (key.Length == 0) music.Remove(player);
                    else music[player] = (key, time, Time.realtimeSinceStartup);

                    PhoneNet.ToClients(Op.MusicBc, w =>
                    {
                        w.Write(player);
                        w.Write(key);
                        w.Write(time);
                    }, Others(sender));
                    break;
                }
                case Op.ProfilePic:
                {
                    var mode = (ProfilePics.Mode)r.ReadByte();
                    int version = r.ReadInt32();
                    ushort index = r.ReadUInt16(), count = r.ReadUInt16();
                    int n = r.ReadInt32();
                    if (n < 0 || n > PhoneNet.MaxChunk) break;
                    var data = r.ReadBytes(n);
                    // Rejects pictures announced with more than MaxProfileChunks pieces before any
                    // assembly starts.
                    if (player < 0 || count > MaxProfileChunks) break;
                    OnProfilePic(player, sender, mode, version, index, count, data);
                    break;
                }
                case Op.FeedChunk:
                {
                    int postId = r.ReadInt32();
                    byte part = r.ReadByte();
                    ushort index = r.ReadUInt16(), count = r.ReadUInt16();
                    int n = r.ReadInt32();
                    if (n < 0 || n > PhoneNet.MaxChunk) break;
                    var data = r.ReadBytes(n);
                    if (player < 0) break;
                    OnFeedChunk(player, postId, part, index, count, data);
                    break;
                }
                case Op.FeedPost:
                {
                    int postId = r.ReadInt32();
                    var kind = (MediaKind)r.ReadByte();
                    string caption = r.ReadString();
                    if (player < 0) break;
                    OnFeedPost(player, postId, kind, caption);
                    break;
                }
                case Op.FeedLike:
                {
                    int postId = r.ReadInt32();
                    bool on = r.ReadBoolean();
                    var post = FindPost(postId);
                    if (post == null || player < 0) break;
                    // A like that already holds, or an unlike that already holds, changes nothing
                    // and sends nothing.
                    if (on == post.Likes.Contains(player)) break;
                    if (on) post.Likes.Add(player);
                    else post.Likes.Remove(player);
                    // The full like list goes to everyone, with who and on naming the change that
                    // caused it.
                    SendLikes(post, player, on, null);
                    break;
                }
                case Op.FeedComment:
                {
                    int postId = r.ReadInt32();
                    string text = r.ReadString();
                    var post = FindPost(postId);
                    if (post == null || player < 0) break;
                    // Null becomes empty and is trimmed; a blank comment is dropped and a long one
                    // cut to 150 characters. At 60 comments the oldest is removed first, so a post
                    // never holds more than 60.
                    text = (text ?? "").Trim();
                    if (text.Length == 0) break;
                    if (text.Length > Feed.MaxComment) text = text[..Feed.MaxComment];
                    if (post.Comments.Count >= 60) post.Comments.RemoveAt(0);

                    var cm = new FeedComment
                    {
                        Id = post.NextCommentId++,
                        Author = player,
                        Text = text,
                        Time = PhoneSession.ClockText()
                    };
                    post.Comments.Add(cm);
                    // isNew is true only here; comments replayed to a joiner are sent with false.
                    SendComment(post, cm, true, null);
                    break;
                }
                case Op.FeedRequest:
                {
                    int postId = r.ReadInt32();
                    var post = FindPost(postId);
                    // Full media goes only to the client that asked. An unknown post id is
                    // ignored.
                    if (post == null || post.Media == null) break;
                    SendParts(Op.FeedMediaBc, post.Id, post.Media, new[] { sender });
                    break;
                }
                case Op.FeedDelete:
                {
                    int postId = r.ReadInt32();
                    var post = FindPost(postId);
                    if (post == null) break;
                    // Only the post's author, or the host's own client, may delete a post.
                    bool fromHost = sender == NetworkManager.ServerClientId;
                    if (post.Author != player && !fromHost) break;
                    posts.Remove(post);
                    // Sent with a null target list, the form this file uses for messages to every
                    // client.
                    PhoneNet.ToClients(Op.FeedDeleteBc, w => w.Write(postId), null);
                    break;
                }
                case Op.Score:
                {
                    int game = r.ReadInt32();
                    int score = r.ReadInt32();
                    // Game ids 0 to 8 are accepted, and only positive scores.
                    if (player < 0 || game < 0 || game > 8 || score <= 0) break;
                    if (!scores.TryGetValue(game, out var board)) scores[game] = board = new Dictionary<int, int>();
                    // Only a personal best is kept and announced: with a best of 120, a score of
                    // 90 is ignored and 150 replaces it and resends the board.
                    if (!board.TryGetValue(player, out int best) || best < score)
                    {
                        board[player] = score;
                        SendScores(game, null);
                    }
                    break;
                }
                // Accepted and ignored; its payload is not read.
                case Op.MusicOld:
                    break;

                // Server-to-client ops should never arrive here.
            }
        }

        // --- Sending the whole picture to someone joining ---------------------------

        private static void SendFullState(ulong client)
        {
            var one = new[] { client };

            // If Tick has not yet sampled the unlock state, it is read now so the joiner's config
            // matches the server.
            if (!unlockKnown)
            {
                unlockKnown = true;
                unlocked = PhoneUpgrade.ServerUnlocked;
            }
            // Runs first so that a player who has just joined already has a number in the
            // directory they are sent.
            RefreshDirectory();

            SendConfig(one);
            SendDirectory(one);

            foreach (var kv in states)
            {
                int player = kv.Key;
                var s = kv.Value;
                PhoneNet.ToClient(Op.StateBc, w => { w.Write(player); s.Write(w); }, client);
            }
            foreach (var c in calls.Values)
            {
                PhoneNet.ToClient(Op.CallUpdate, w => c.Write(w), client);
            }
            foreach (var kv in music)
            {
                int player = kv.Key;
                var (key, time, at) = kv.Value;
                // Moves the stored position forward by the time since it was reported: a track at
                // 30 s reported at 100 s is sent to a joiner at 112 s as 42 s.
                float position = time + (Time.realtimeSinceStartup - at);
                PhoneNet.ToClient(Op.MusicBc, w => { w.Write(player); w.Write(key); w.Write(position); }, client);
            }
            foreach (var kv in profiles)
                if (kv.Value.Version != 0) SendProfile(kv.Key, kv.Value, one);

            foreach (var post in posts)
            {
                SendPostMeta(post, one);
                // Each post is replayed as metadata, thumbnail chunks, the like list with who set
                // to -1, and every comment marked not new; the media itself is sent only on
                // request.
                SendParts(Op.FeedThumbBc, post.Id, post.Thumb, one);
                SendLikes(post, -1, false, one);
                foreach (var cm in post.Comments) SendComment(post, cm, false, one);
            }
            // Iterates over a copy of the keys.
            foreach (int game in scores.Keys.ToList()) SendScores(game, one);
        }

        private static void SendConfig(IList<ulong> targets)
        {
            bool u = unlocked;
            bool radar = PhoneConfig.RadarApp.Value;
            float timeout = PhoneConfig.RingTimeout.Value;
            bool ringNoise = PhoneConfig.RingAttractsMonsters.Value;
            bool musicNoise = PhoneConfig.MusicAttractsMonsters.Value;
            float battery = PhoneConfig.BatteryMinutes.Value;
            float chargeMinutes = PhoneConfig.ChargeMinutes.Value;
            PhoneNet.ToClients(Op.Config, w =>
            {
                // The version string leads the packet, followed by the unlock flag and the host's
                // settings in a fixed order that the reader must match.
                w.Write(Plugin.Version);
                w.Write(u); w.Write(radar); w.Write(timeout); w.Write(ringNoise); w.Write(musicNoise);
                w.Write(battery); w.Write(chargeMinutes);
            }, targets);
        }

        private static void SendDirectory(IList<ulong> targets)
        {
            // The copy is written as a count followed by pairs of player slot and number.
            var snapshot = numberByPlayer.ToList();
            PhoneNet.ToClients(Op.Directory, w =>
            {
                w.Write(snapshot.Count);
                foreach (var kv in snapshot) { w.Write(kv.Key); w.Write(kv.Value); }
            }, targets);
        }

        // --- The host's slow duties ----------------------------------------------------

        private static float trimTimer;
        private static bool configDirty;
        private static float callTimer, dirTimer, unlockTimer;
        private static bool unlocked, unlockKnown;

        internal static void Tick()
        {
            // Runs only on an active server. Unscaled delta time keeps the timers running whatever
            // the game's time scale is.
            if (!PhoneNet.IsServer || !PhoneNet.IsActive) return;
            float dt = Time.unscaledDeltaTime;

            // HostConfigChanged sets the flag; the config then goes to every client once.
            if (configDirty) { configDirty = false; SendConfig(null); }

            trimTimer -= dt;
            // Once a second: trim the feed and the stored chat videos.
            if (trimTimer <= 0f) { trimTimer = 1f; TrimPosts(); TrimChatVideos(); }

            unlockTimer -= dt;
            // Polled every half second. On the first sample, or on any change, config is pushed to
            // everyone. When phones become locked, every call ends with NoPhone and stored music
            // is cleared.
            if (unlockTimer <= 0f)
            {
                unlockTimer = 0.5f;
                bool now = PhoneUpgrade.ServerUnlocked;
                if (!unlockKnown || now != unlocked)
                {
                    unlockKnown = true;
                    unlocked = now;
                    Plugin.Debug("Phones unlocked: " + now);
                    if (!now)
                    {
                        foreach (var c in calls.Values.ToList()) End(c, EndReason.NoPhone);
                        music.Clear();
                    }
                    SendConfig(null);
                }
            }

            dirTimer -= dt;
            // Directory changes and stale uploads are checked every second; calls every quarter
            // second.
            if (dirTimer <= 0f) { dirTimer = 1f; RefreshDirectory(); CleanupUploads(); }

            callTimer -= dt;
            if (callTimer <= 0f) { callTimer = 0.25f; TickCalls(); }
        }

        private static void RefreshDirectory()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;

            bool changed = false;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var p = round.allPlayerScripts[i];
                // Dead players still count as connected and keep their number; only an empty or
                // uncontrolled slot frees it.
                bool connected = p != null && (p.isPlayerControlled || p.isPlayerDead);

                if (connected)
                {
                    // A slot gets a number once and keeps it until it empties.
                    if (!numberByPlayer.TryGetValue(i, out _))
                    {
                        int n = NumberFor(KeyOf(p, i), i);
                        numberByPlayer[i] = n;
                        playerByNumber[n] = i;
                        changed = true;
                    }
                }
                else if (numberByPlayer.TryGetValue(i, out int n))
                {
                    numberByPlayer.Remove(i);
                    // The reverse entry is removed only if it still points at this slot.
                    if (playerByNumber.TryGetValue(n, out int owner) && owner == i) playerByNumber.Remove(n);
                    states.Remove(i);
                    if (music.Remove(i))
                    {
                        int idx = i;
                        PhoneNet.ToClients(Op.MusicBc, w => { w.Write(idx); w.Write(""); w.Write(0f); }, null);
                    }
                    // A Steam-mode profile with version 0 is sent to everyone so clients stop
                    // showing the departed player's photo.
                    if (profiles.Remove(i))
                        SendProfile(i, new SrvProfile { Mode = ProfilePics.Mode.Steam }, null);
                    foreach (var c in calls.Values.ToList())
                        if (c.Involves(i)) End(c, EndReason.Dropped);
                    changed = true;
                }
            }
            if (changed) SendDirectory(null);
        }

        /// <summary>
        /// A Steam ID where there is one, otherwise a stable hash of the name and index.
        /// </summary>
        private static ulong KeyOf(PlayerControllerB p, int index)
        {
            // Each character of the name is xored in and the value multiplied. The slot index
            // times 7919 is xored in at the end, so the same name in two slots gives two different
            // keys.
            if (p.playerSteamId != 0) return p.playerSteamId;
            string name = string.IsNullOrEmpty(p.playerUsername) ? "Player" + index : p.playerUsername;
            ulong h = 1469598103934665603UL;
            foreach (char ch in name) { h ^= ch; h *= 1099511628211UL; }
            return h ^ (ulong)(index * 7919);
        }

        private static int NumberFor(ulong key, int player)
        {
            if (numberByKey.TryGetValue(key, out int given))
            {
                // A remembered number is reused if no one holds it now, or if this player already
                // holds it.
                if (!playerByNumber.TryGetValue(given, out int owner) || owner == player) return given;
            }
            // The starting guess is in 1000 to 9999: key 12345 gives 12345 % 9000 = 3345, so 4345.
            // The search then steps upward to the first free number, wrapping from 9999 to 1000,
            // for at most 9000 steps, one per possible number.
            int n = 1000 + (int)(key % 9000UL);
            for (int tries = 0; tries < 9000; tries++)
            {
                if (!playerByNumber.TryGetValue(n, out int owner) || owner == player) break;
                n = n >= 9999 ? 1000 : n + 1;
            }
            // Remembered for the key, so the player gets the same number after leaving and coming
            // back.
            numberByKey[key] = n;
            return n;
        }

        // --- Player index <-> network client for the current round --------------------
        //
        // Everything that crosses the wire names a player by index into StartOfRound.

        internal static int PlayerOf(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round == null) return -1;
            // The game's client-to-slot map is tried first. Failing that, slots are scanned for a
            // controlled or dead player with this client id, and -1 is returned if none matches.
            if (round.ClientPlayerList != null && round.ClientPlayerList.TryGetValue(clientId, out int i)) return i;
            for (int j = 0; j < round.allPlayerScripts.Length; j++)
            {
                var p = round.allPlayerScripts[j];
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId) return j;
            }
            return -1;
        }

        internal static ulong? ClientOf(int playerIndex)
        {
            var round = StartOfRound.Instance;
            // Null for an out-of-range slot, no round, or a slot with no controlled or dead
            // player.
            if (round == null || playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length) return null;
            var p = round.allPlayerScripts[playerIndex];
            if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) return null;
            return p.actualClientId;
        }

        private static List<ulong> Others(ulong sender)
        {
            var list = new List<ulong>();
            var nm = PhoneNet.NM;
            // Empty when there is no NetworkManager; otherwise every connected client id except
            // the sender.
            if (nm == null) return list;
            foreach (ulong c in nm.ConnectedClientsIds)
                if (c != sender) list.Add(c);
            return list;
        }

        /// <summary>Everyone but the sender for a broadcast, or the one player asked for.</summary>
        private static List<ulong> Recipients(ulong sender, int to)
        {
            if (to < 0) return Others(sender);
            var list = new List<ulong>();
            var c = ClientOf(to);
            // A direct message to oneself is sent to no one.
            if (c != null && c.Value != sender) list.Add(c.Value);
            return list;
        }

        // --- Calls ------------------------------------------------------------------------

        private static CallInfo CallFor(int player)
        {
            // A linear scan. StartCall's busy checks keep each player in at most one stored call.
            foreach (var c in calls.Values) if (c.Involves(player)) return c;
            return null;
        }

        private static bool Reachable(int player)
        {
            var round = StartOfRound.Instance;
            if (round == null || player < 0 || player >= round.allPlayerScripts.Length) return false;
            var p = round.allPlayerScripts[player];
            // Only a living, controlled player is reachable. A player with no reported phone state
            // counts as reachable; one whose state has BatteryEmpty does not.
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) return false;
            return !states.TryGetValue(player, out var s) || !s.Has(PhoneFlags.BatteryEmpty);
        }

        private static void StartCall(int caller, int number)
        {
            // Returns without any update, so the caller is told nothing.
            if (CallFor(caller) != null) return; // already on one - the client ought to know

            // Built before the checks so that a rejection can still broadcast an Ended update with
            // its reason. Rejections pass false to End because the call was never stored.
            var c = new CallInfo
            {
                Id = nextCallId++,
                CallerPlayer = caller,
                CallerNumber = numberByPlayer.TryGetValue(caller, out int n) ? n : 0,
                TargetNumber = number,
                StartedAt = Time.realtimeSinceStartup,
                State = CallState.Ringing
            };

            // Checks run in this order: locked, unknown number, self, unreachable, busy. Dialling
            // your own number therefore gives Self even if you are busy.
            if (!unlocked) { End(c, EndReason.NoPhone, false); return; }

            if (!playerByNumber.TryGetValue(number, out int target)) { End(c, EndReason.UnknownNumber, false); return; }
            c.TargetPlayer = target;

            if (target == caller) { End(c, EndReason.Self, false); return; }
            if (!Reachable(target)) { End(c, EndReason.Unreachable, false); return; }
            if (CallFor(target) != null) { End(c, EndReason.Busy, false); return; }

            calls[c.Id] = c;
            Broadcast(c);
            Plugin.Debug($"Call {c.Id}: {PhoneNumbers.Format(c.CallerNumber)} -> {PhoneNumbers.Format(number)}");
        }

        private static void End(CallInfo c, EndReason reason, bool wasStored = true)
        {
            c.State = CallState.Ended;
            c.Reason = reason;
            // Removed before the broadcast, so the ended call is gone from calls when clients hear
            // of it.
            if (wasStored) calls.Remove(c.Id);
            Broadcast(c);
            Plugin.Debug($"Call {c.Id} ended: {reason}");
        }

        private static void Broadcast(CallInfo c)
            => PhoneNet.ToClients(Op.CallUpdate, w => c.Write(w), null);

        private static void TickCalls()
        {
            if (calls.Count == 0) return;
            float timeout = PhoneConfig.RingTimeout.Value;

            // A copy, because End removes entries from calls during the loop.
            foreach (var c in calls.Values.ToList())
            {
                bool callerReachable = Reachable(c.CallerPlayer);
                bool targetReachable = Reachable(c.TargetPlayer);

                if (c.State == CallState.Ringing)
                {
                    // While ringing, the caller becoming unreachable counts as Canceled and the
                    // target as Unreachable. Otherwise, ringing past the timeout gives Missed:
                    // with a 30 s timeout and a start at 10 s, the check at 40.25 s ends it.
                    if (!callerReachable) End(c, EndReason.Canceled);
                    else if (!targetReachable) End(c, EndReason.Unreachable);
                    else if (Time.realtimeSinceStartup - c.StartedAt > timeout) End(c, EndReason.Missed);
                }
                else if (c.State == CallState.Active)
                {
                    // An active call drops as soon as either side becomes unreachable.
                    if (!callerReachable || !targetReachable) End(c, EndReason.Dropped);
                }
            }
        }

        // --- Profile pictures ----------------------------------------------------------
        //
        // Kept here and forgotten when the player leaves.

        private static void OnProfilePic(int player, ulong sender, ProfilePics.Mode mode, int version, ushort index, ushort count, byte[] data)
        {
            if (!profiles.TryGetValue(player, out var p)) profiles[player] = p = new SrvProfile();

            // Non-photo modes, and a photo with no chunks, settle at once. A chunkless Photo is
            // stored as Steam, and any assembly in progress is discarded.
            if (mode != ProfilePics.Mode.Photo || count == 0)
            {
                // Default, or Steam - which is every client's own job to fetch.
                p.Mode = mode == ProfilePics.Mode.Photo ? ProfilePics.Mode.Steam : mode;
                p.Version = version;
                p.Data = null;
                p.Rx = null;
                SendProfile(player, p, Others(sender));
                return;
            }

            // A new version throws away chunks from the old one, so only pieces of one version are
            // ever joined.
            if (p.Rx == null || p.RxVersion != version) { p.Rx = new ChunkAssembler(); p.RxVersion = version; }
            // Add reports when the set is complete. Rx is cleared after Combine whether or not it
            // produced bytes; a null result leaves the previous picture in place.
            if (!p.Rx.Add(index, count, data)) return;
            byte[] bytes = p.Rx.Combine();
            p.Rx = null;
            if (bytes == null) return;

            p.Mode = ProfilePics.Mode.Photo;
            p.Version = version;
            p.Data = bytes;
            SendProfile(player, p, Others(sender));
        }

        private static void SendProfile(int player, SrvProfile p, IList<ulong> targets)
        {
            // An empty target list sends nothing; null addresses everyone.
            if (targets != null && targets.Count == 0) return;

            var mode = p.Mode;
            int version = p.Version;
            if (mode != ProfilePics.Mode.Photo || p.Data == null)
            {
                // A Photo whose bytes have not arrived is announced as Steam. A count of zero and
                // a length of zero mark a message that carries no picture.
                if (mode == ProfilePics.Mode.Photo) mode = ProfilePics.Mode.Steam; // photo not yet received
                PhoneNet.ToClientsBulk(Op.ProfilePicBc, w =>
                {
                    w.Write(player); w.Write((byte)mode); w.Write(version);
                    w.Write((ushort)0); w.Write((ushort)0); w.Write(0);
                }, targets);
                return;
            }

            // The picture goes out as indexed pieces under the same mode and version, so the
            // receiver can put them back together.
            var parts = PhoneNet.Split(p.Data);
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort idx = (ushort)i, cnt = (ushort)parts.Count;
                PhoneNet.ToClientsBulk(Op.ProfilePicBc, w =>
                {
                    w.Write(player); w.Write((byte)mode); w.Write(version);
                    w.Write(idx); w.Write(cnt); w.Write(part.Length); w.Write(part);
                }, targets);
            }
        }

        // --- The shared camera roll ------------------------------------------------------
        //
        // A post only exists once its thumbnail and media have both arrived. Everyone
        // gets the thumbnail, the full media goes to whoever asks, and joiners get
        // whatever is still around.

        private static void TrimPosts()
        {
            // The configured count is clamped to 1 to 50, so 0 keeps 1 and 80 keeps 50. The oldest
            // posts are removed first and each removal is broadcast.
            int keep = Mathf.Clamp(PhoneConfig.FeedPostsKept.Value, 1, MaxPosts);
            while (posts.Count > keep)
            {
                int id = posts[0].Id;
                posts.RemoveAt(0);
                PhoneNet.ToClients(Op.FeedDeleteBc, w => w.Write(id), null);
                Plugin.Debug($"Feed post {id} removed (keeping {keep}).");
            }
        }

        // --- Chat videos between crew ----------------------------------------------------
        //
        // Once set, the whole file is seeded here so anyone joining later still sees
        // it - and so does anyone on a version from before the chunked transfer. Others
        // are sent a poster first.

        private static SrvChatVideo ChatVideoFor(int mediaId, int player, ulong client, bool create)
        {
            // An id owned by another player gives null, so no one can add chunks or a poster to
            // someone else's video.
            if (chatVideos.TryGetValue(mediaId, out var v))
                return v.Author == player ? v : null;
            if (!create) return null;

            // Only a handful in the air at once.
            int inUse = 0;
            foreach (var x in chatVideos.Values) if (x.Data == null) inUse++;
            // Refuses to start a ninth video while eight are still incomplete.
            if (inUse >= 8) return null;

            v = new SrvChatVideo { Id = mediaId, Author = player, AuthorClient = client, Started = Time.realtimeSinceStartup };
            chatVideos[mediaId] = v;
            chatVideoOrder.Add(mediaId);
            return v;
        }

        private static void OnCrewVideoChunk(int player, ulong sender, int mediaId,
                                             ushort index, ushort count, byte[] data)
        {
            if (count > MaxMediaChunks) return;
            var v = ChatVideoFor(mediaId, player, sender, true);
            // Chunks that arrive after the file is complete are ignored.
            if (v == null || v.Data != null || v.Parts == null) return;
            if (!v.Parts.Add(index, count, data)) return;

            v.Data = v.Parts.Combine();
            v.Parts = null;
            // If the chunks will not combine, the video is dropped and anyone waiting is told it
            // is gone.
            if (v.Data == null) { DropChatVideo(mediaId); return; }
            Plugin.Debug($"Crew chat video {mediaId} by player {player} kept: {v.Data.Length} bytes.");

            // If the sender sent no poster, one is made from the file's first frame.
            if (!v.PosterSent) SendPosterFromVideo(v);
            // Clients that asked while the file was still arriving are served now.
            foreach (var c in v.Waiting) SendChatVideo(v, c);
            v.Waiting.Clear();

            // Old clients get the file whole, rather than a poster they cannot use.
            foreach (var c in Others(sender))
                if (oldClients.Contains(c) && !v.SentAt.ContainsKey(c))
                    SendChatVideo(v, c);

            // Trimming runs straight away, because the newly completed file may push the stored
            // count over the limit.
            TrimChatVideos();
        }

        /// <summary>
        /// Sends the first frame as the poster for a clip whose sender sent none.
        /// The whole file follows for whoever asks.
        /// </summary>
        private static void SendPosterFromVideo(SrvChatVideo v)
        {
            byte[] poster = null;
            // A file that fails to parse is logged and gets no poster; clients can still request
            // the file.
            try { poster = AviFile.Read(v.Data)?.Frame(0); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read crew chat video: " + e.Message); }
            if (poster == null || poster.Length == 0) return;

            v.PosterSent = true;
            var parts = PhoneNet.Split(poster);
            // Goes to every new client except the author's.
            var targets = NewClients(Others(v.AuthorClient));
            for (int i = 0; i < parts.Count; i++)
                SendPosterChunk(v.Id, v.Author, (ushort)i, (ushort)parts.Count, parts[i], targets);
        }

        // A client that cannot join chunks must not be asked to start them.
        private static List<ulong> NewClients(List<ulong> list)
        {
            // Changes the list it is given and returns that same list.
            list.RemoveAll(oldClients.Contains);
            return list;
        }

        private static void SendPosterChunk(int mediaId, int author, ushort index, ushort count, byte[] data, IList<ulong> targets)
        {
            if (targets == null || targets.Count == 0) return;
            PhoneNet.ToClientsBulk(Op.ChatPosterBc, w =>
            {
                w.Write(mediaId); w.Write(author);
                w.Write(index); w.Write(count); w.Write(data.Length); w.Write(data);
            }, targets);
        }

        private static void SendChatVideo(SrvChatVideo v, ulong target)
        {
            // The time is stamped before sending, for the 90 s repeat check in MediaRequest.
            v.SentAt[target] = Time.realtimeSinceStartup;
            var parts = PhoneNet.Split(v.Data);
            int id = v.Id;
            int author = v.Author;
            var one = new[] { target };
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort index = (ushort)i, count = (ushort)parts.Count;
                PhoneNet.ToClientsBulk(Op.MediaChunkBc, w =>
                {
                    // Sent as an ordinary video media chunk, the same form the live relay uses, so
                    // receivers need no separate path for it.
                    w.Write(id); w.Write((byte)MediaKind.Video); w.Write(author);
                    w.Write(index); w.Write(count); w.Write(part.Length); w.Write(part);
                }, one);
            }
        }

        private static void DropChatVideo(int mediaId)
        {
            if (!chatVideos.TryGetValue(mediaId, out var v)) return;
            chatVideos.Remove(mediaId);
            chatVideoOrder.Remove(mediaId);
            // Anyone still waiting is told it is gone, rather than waiting forever.
            foreach (var c in v.Waiting)
                PhoneNet.ToClient(Op.MediaGoneBc, w => w.Write(mediaId), c);
        }

        private static void TrimChatVideos()
        {
            // Only complete files count against the limit, which is clamped to 1 to 50. An
            // incomplete upload is dropped once it is older than 120 s.
            int keep = Mathf.Clamp(PhoneConfig.ChatVideosKept.Value, 1, MaxPosts);
            int stored = 0;
            foreach (var v in chatVideos.Values) if (v.Data != null) stored++;

            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < chatVideoOrder.Count;)
            {
                int id = chatVideoOrder[i];
                // An id whose video is already gone is pruned from the order list.
                if (!chatVideos.TryGetValue(id, out var v)) { chatVideoOrder.RemoveAt(i); continue; }

                bool tooMany = v.Data != null && stored > keep;
                bool abandoned = v.Data == null && now - v.Started > 120f;
                if (tooMany || abandoned)
                {
                    if (tooMany) stored--;
                    // DropChatVideo also removes the id from chatVideoOrder, so i stays put. With
                    // a limit of 3 and 5 stored, the two oldest complete videos go and the count
                    // falls 5, 4, 3.
                    DropChatVideo(id);
                }
                else i++;
            }
        }

        private static SrvPost FindPost(int id)
        {
            foreach (var p in posts) if (p.Id == id) return p;
            return null;
        }

        private static void OnFeedChunk(int player, int postId, byte part,
                                        ushort index, ushort count, byte[] data)
        {
            // A chunk for a post that is already published is late and is ignored.
            if (FindPost(postId) != null) return; // already published - a late packet
            // Part 0 is the thumbnail and part 1 the media, each with its own cap; any other part
            // number is rejected.
            if (part == 0 && count > MaxThumbChunks ||
                part == 1 && count > MaxMediaChunks || part > 1) return;

            if (!uploads.TryGetValue(postId, out var up))
            {
                // Once more than 12 uploads are pending, new ones are refused; chunks for uploads
                // already open still go through.
                if (uploads.Count > 12) return; // several posts uploading at once, no more
                up = new Upload { Author = player, Started = Time.realtimeSinceStartup };
                uploads[postId] = up;
            }
            if (up.Author != player) return;

            // Each part is combined as soon as its last chunk arrives; the post itself waits for
            // FeedPost.
            if (part == 0) { if (up.Thumb.Add(index, count, data)) up.ThumbData = up.Thumb.Combine(); }
            else { if (up.Media.Add(index, count, data)) up.MediaData = up.Media.Combine(); }
        }

        private static void OnFeedPost(int player, int postId, MediaKind kind, string caption)
        {
            if (!uploads.TryGetValue(postId, out var up) || up.Author != player) return;
            // The upload is removed even when incomplete, so a FeedPost sent before every chunk
            // has arrived discards the upload.
            uploads.Remove(postId);
            if (up.ThumbData == null || up.MediaData == null || FindPost(postId) != null) return;

            caption = (caption ?? "").Trim();
            if (caption.Length > Feed.MaxCaption) caption = caption[..Feed.MaxCaption];

            var post = new SrvPost
            {
                Id = postId,
                Author = player,
                Caption = caption,
                Kind = kind == MediaKind.Video ? MediaKind.Video : MediaKind.Photo,
                Time = PhoneSession.ClockText(),
                Thumb = up.ThumbData,
                Media = up.MediaData
            };
            posts.Add(post);

            // Metadata goes out first, then trimming (which may remove the oldest post), then the
            // thumbnail chunks.
            SendPostMeta(post, null);
            TrimPosts();
            SendParts(Op.FeedThumbBc, post.Id, post.Thumb, null);

            Plugin.Debug($"Feed post {post.Id} by player {player}: {post.Kind}, {post.Media.Length} bytes.");
        }

        private static void SendPostMeta(SrvPost p, IList<ulong> targets)
        {
            PhoneNet.ToClients(Op.FeedPostBc, w =>
            {
                w.Write(p.Id);
                w.Write(p.Author);
                w.Write((byte)p.Kind);
                w.Write(p.Caption);
                w.Write(p.Time);
            }, targets);
        }

        private static void SendLikes(SrvPost p, int who, bool on, IList<ulong> targets)
        {
            // who is -1 when replaying to a joiner, with no change to report.
            var likes = p.Likes.ToArray();
            int id = p.Id;
            PhoneNet.ToClients(Op.FeedLikesBc, w =>
            {
                w.Write(id); w.Write(who); w.Write(on);
                w.Write(likes.Length);
                foreach (int like in likes) w.Write(like);
            }, targets);
        }

        private static void SendComment(SrvPost p, FeedComment cm, bool isNew, IList<ulong> targets)
        {
            int id = p.Id;
            PhoneNet.ToClients(Op.FeedCommentBc, w =>
            {
                w.Write(id);
                w.Write(cm.Id);
                w.Write(cm.Author);
                w.Write(cm.Text);
                // A missing time is written as an empty string.
                w.Write(cm.Time ?? "");
                w.Write(isNew);
            }, targets);
        }

        private static void SendParts(Op op, int postId, byte[] data, IList<ulong> targets)
        {
            // Null data sends nothing. Each piece carries the post id, its index, the total count,
            // its length and its bytes.
            if (data == null) return;
            var parts = PhoneNet.Split(data);
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                ushort index = (ushort)i, count = (ushort)parts.Count;
                PhoneNet.ToClientsBulk(op, w =>
                {
                    w.Write(postId); w.Write(index); w.Write(count);
                    w.Write(part.Length); w.Write(part);
                }, targets);
            }
        }

        private static void CleanupUploads()
        {
            if (uploads.Count == 0) return;
            // Uploads older than 180 s are dropped, finished or not.
            foreach (var kv in uploads.ToList())
                if (Time.realtimeSinceStartup - kv.Value.Started > 180f) uploads.Remove(kv.Key);
        }

        // --- Scores ------------------------------------------------------------------

        private static void SendScores(int game, IList<ulong> targets)
        {
            if (!scores.TryGetValue(game, out var board)) return;
            // Only the ten highest scores are sent, each as a player slot and score.
            var top = board.OrderByDescending(kv => kv.Value).Take(10).ToList();
            PhoneNet.ToClients(Op.ScoresBc, w =>
            {
                w.Write(game);
                w.Write(top.Count);
                foreach (var kv in top) { w.Write(kv.Key); w.Write(kv.Value); }
            }, targets);
        }
    }
}
