/*
 * Keeps this client's copy of the shared feed and sends the local player's actions to the host.
 * Posting turns a media item into a JPG thumbnail plus the full bytes, queues thumbnail chunks,
 * then media chunks, then the post metadata on the bulk channel, and reads upload progress from
 * the bulk queue depth. Incoming packets reach the On handlers, which create or update posts,
 * rebuild chunked thumbnails and media per post id, and raise notices. Reset must run at the start
 * of a session: it clears all state and opens a six-second window in which replayed posts, likes
 * and comments update the feed without counting as news.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CompanyPhone
{
    // A shared photo/video feed: anyone posts, everyone sees, likes and comments. Posts and likes
    // live on the host. Thumbnails are small; the full photo or video travels on demand
    // when somebody actually opens a post.
    internal static class Feed
    {
        /// <summary>
        /// Longer captions and comments are cut to these lengths, not rejected.
        /// </summary>
        internal const int MaxCaption = 200;
        internal const int MaxComment = 150;

        /// <summary>
        /// Post checks both limits before anything is queued; a thumbnail or media file over its
        /// limit ends in a toast and a failed callback.
        /// </summary>
        private const int MaxThumbBytes = 78000;
        private const int MaxMediaBytes = 3150000;

        /// <summary>
        /// Raised in OnPost for new posts from others that arrive while the feed is not in view;
        /// Reset sets it back to zero.
        /// </summary>
        internal static int Unseen;
        internal static bool Uploading { get; private set; }

        /// <summary>
        /// Bulk queue depth taken right after a post is queued; UploadProgress divides by it.
        /// </summary>
        private static int uploadTotal;
        // After the feed opens, replays are history, not news.
        private static float syncUntil;

        /// <summary>
        /// Newest first: OnPost inserts at index 0 and trims the oldest beyond 55.
        /// </summary>
        internal static readonly List<FeedPost> Posts = new List<FeedPost>();
        /// <summary>
        /// Partial transfers keyed by post id, with thumbnails and full media kept apart so chunks
        /// of the two parts of one post never mix.
        /// </summary>
        private static readonly Dictionary<int, ChunkAssembler> thumbParts = new Dictionary<int, ChunkAssembler>();
        private static readonly Dictionary<int, ChunkAssembler> mediaParts = new Dictionary<int, ChunkAssembler>();

        internal static void Reset()
        {
            // Thumbnails are Unity textures, which clearing the list would not free, so they are
            // destroyed first.
            foreach (FeedPost p in Posts)
            {
                if (p.Thumb != null) Object.Destroy(p.Thumb);
            }
            Posts.Clear();
            thumbParts.Clear();
            mediaParts.Clear();
            Unseen = 0;
            Uploading = false;
            uploadTotal = 0;
            // For example, a Reset at 100 s keeps Syncing true until 106 s.
            syncUntil = Time.realtimeSinceStartup + 6f;
        }

        private static bool Syncing => Time.realtimeSinceStartup < syncUntil;

        internal static FeedPost Find(int id)
        {
            foreach (FeedPost p in Posts) if (p.Id == id) return p;
            return null;
        }

        // Upload progress for the post screen's little bar, remembers queue depth at post time.
        internal static float UploadProgress
        {
            get
            {
                // Reports done when nothing is uploading or the snapshot was zero, so the division
                // below never runs with a zero divisor.
                if (!Uploading || uploadTotal <= 0) return 1f;
                // With 40 items queued at post time and 10 left, the bar shows 1 - 10/40 = 0.75;
                // the clamp keeps it at 0 if other bulk sends push the queue above the snapshot.
                return Mathf.Clamp01(1f - PhoneNet.BulkQueued / (float)uploadTotal);
            }
        }

        internal static void Tick()
        {
            // Once the bulk queue drains, the upload counts as finished and the UI redraws to drop
            // the bar.
            if (Uploading && PhoneNet.BulkQueued == 0)
            {
                Uploading = false;
                PhoneUI.Instance?.MarkDirty();
            }
        }

        internal static void Post(MediaStore.Item item, string caption, System.Action<bool> done)
        {
            // Every early exit still calls done, so the caller is never left waiting.
            if (item == null || !MyPhone.Usable) { done?.Invoke(false); return; }
            caption = (caption ?? "").Trim();
            if (caption.Length > MaxCaption) caption = caption.Substring(0, MaxCaption);
            MediaKind kind = item.Kind;
            MediaStore.PrepareShare(item, (data, image) =>
            {
                byte[] thumb = null;
                if (image != null)
                {
                    // The thumbnail is scaled by Downscale with 180 and 320, then encoded at JPG
                    // quality 60; both the scaled copy and the source image are destroyed here.
                    Texture2D small = PhoneAssets.Downscale(image, MediaStore.ShareW, MediaStore.ShareH);
                    if (small != null)
                    {
                        thumb = small.EncodeToJPG(60);
                        Object.Destroy(small);
                    }
                    Object.Destroy(image);
                }
                if (data == null || thumb == null)
                {
                    PhoneUI.Instance?.Toast(Loc.Get("msg.failed"));
                    done?.Invoke(false);
                    return;
                }
                if (data.Length > MaxMediaBytes || thumb.Length > MaxThumbBytes)
                {
                    PhoneUI.Instance?.Toast(Loc.Get("feed.toolarge"));
                    done?.Invoke(false);
                    return;
                }
                // The id is chosen on this client and tags every chunk and the metadata.
                int id = MediaStore.NewId();
                // The thumbnail goes first; the full media is the bigger transfer.
                int parts = SendParts(id, 0, thumb) + SendParts(id, 1, data);
                // Metadata goes onto the same bulk channel after the bytes; the parts count is
                // used only in the debug line.
                PhoneNet.ToServerBulk(Op.FeedPost, w =>
                {
                    w.Write(id);
                    w.Write((byte)kind);
                    w.Write(caption);
                });
                Uploading = true;
                // The snapshot includes anything else already waiting on the bulk queue.
                uploadTotal = PhoneNet.BulkQueued;
                Plugin.Debug($"Feed upload {id}: {kind}, {data.Length} bytes in {parts} chunks.");
                done?.Invoke(true);
            });
        }

        // part: 0 thumbnail, 1 media.
        private static int SendParts(int id, byte part, byte[] data)
        {
            List<byte[]> list = PhoneNet.Split(data);
            for (int i = 0; i < list.Count; i++)
            {
                byte[] chunk = list[i];
                // The loop values are copied into locals declared inside the loop, because every
                // writer lambda would otherwise capture the one shared loop variable i.
                ushort index = (ushort)i, count = (ushort)list.Count;
                PhoneNet.ToServerBulk(Op.FeedChunk, w =>
                {
                    w.Write(id); w.Write(part); w.Write(index); w.Write(count);
                    // The chunk length is written before the bytes.
                    w.Write(chunk.Length); w.Write(chunk);
                });
            }
            return list.Count;
        }

        internal static void RequestMedia(FeedPost p)
        {
            // MediaRequested blocks repeat requests until the media arrives or a failed combine in
            // OnMediaChunk clears it.
            if (p == null || p.Media != null || p.MediaRequested) return;
            p.MediaRequested = true;
            int id = p.Id;
            PhoneNet.ToServer(Op.FeedRequest, w => w.Write(id));
        }

        internal static float MediaProgress(FeedPost p)
        {
            if (p == null) return 0f;
            if (p.Media != null) return 1f;
            // Shows progress from an in-flight assembler, or 0 before the first chunk arrives.
            return mediaParts.TryGetValue(p.Id, out ChunkAssembler asm) ? asm.Progress : 0f;
        }

        internal static void Like(FeedPost p, bool on)
        {
            if (p == null || !MyPhone.Usable) return;
            int me = MyPhone.Me;
            // Changes the local list at once; the Contains check stops a repeated like from adding
            // the id twice, and OnLikes later replaces the list with the host's.
            if (on && !p.Likes.Contains(me)) p.Likes.Add(me);
            else if (!on) p.Likes.Remove(me);
            int id = p.Id;
            PhoneNet.ToServer(Op.FeedLike, w => { w.Write(id); w.Write(on); });
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void Comment(FeedPost p, string text)
        {
            if (p == null || !MyPhone.Usable) return;
            // Nothing is added locally; the comment appears when the host sends it back through
            // OnComment.
            text = (text ?? "").Trim();
            // Text that is empty after trimming is dropped without a sound.
            if (text.Length == 0) return;
            if (text.Length > MaxComment) text = text.Substring(0, MaxComment);
            int id = p.Id;
            PhoneNet.ToServer(Op.FeedComment, w => { w.Write(id); w.Write(text); });
            PhoneSession.Play2D(PhoneSynth.Sent, 0.4f);
        }

        internal static void Delete(FeedPost p)
        {
            if (p == null) return;
            int id = p.Id;
            // The post stays in the list until OnDelete runs for this id.
            PhoneNet.ToServer(Op.FeedDelete, w => w.Write(id));
        }

        internal static bool CanDelete(FeedPost p)
        {
            // Allowed to the author or to the host.
            return p != null && (p.Mine || PhoneNet.IsServer);
        }

        // ---- Client side, driven by packets ----

        internal static void OnPost(int id, int author, MediaKind kind, string caption, string time)
        {
            // Handles both new posts and repeats of a known id; a repeat only refreshes the fields
            // below.
            bool added = Find(id) == null;
            FeedPost p = added ? new FeedPost { Id = id } : Find(id);
            if (added)
            {
                Posts.Insert(0, p);
                // Posts past 55 are dropped from the end, and their thumbnail textures are
                // destroyed.
                while (Posts.Count > 55)
                {
                    FeedPost dropped = Posts[Posts.Count - 1];
                    if (dropped.Thumb != null) Object.Destroy(dropped.Thumb);
                    Posts.RemoveAt(Posts.Count - 1);
                }
            }
            p.Author = author;
            p.AuthorName = PhoneCalls.PlayerName(author);
            p.Kind = kind;
            p.Caption = caption ?? "";
            p.Time = time;
            p.Mine = author == MyPhone.Me;

            PhoneUI ui = PhoneUI.Instance;
            // Only new posts by others outside the sync window count as news; Unseen rises even
            // when the phone is not usable, while the pop-up also needs a usable phone and an
            // existing UI.
            if (added && !p.Mine && !Syncing)
            {
                if (ui == null || !ui.IsViewingFeed) Unseen++;
                if (MyPhone.Usable && ui != null && !ui.IsViewingFeed)
                {
                    // A mention in the caption turns the notice into a Mention with its own title;
                    // an empty caption is shown as the localized photo or video label.
                    bool tagged = PhoneChat.MentionsMe(p.Caption);
                    ui.Notify(tagged ? PhoneUI.NotifyKind.Mention : PhoneUI.NotifyKind.Feed,
                        tagged ? Loc.Get("feed.mentioned", p.AuthorName) : Loc.Get("feed.newpost", p.AuthorName),
                        string.IsNullOrEmpty(p.Caption) ? (kind == MediaKind.Video ? Loc.Get("msg.video") : Loc.Get("msg.photo")) : p.Caption,
                        PhoneUI.Target.Post(id), null, author);
                    PhoneSession.PlayNotification(tagged);
                }
            }
            // Seeing your own new post come back from the host confirms it with a toast.
            if (p.Mine && added) PhoneUI.Instance?.Toast(Loc.Get("feed.posted"));
            ui?.MarkDirty();
        }

        internal static void OnThumbChunk(int id, ushort index, ushort count, byte[] data)
        {
            FeedPost p = Find(id);
            // Chunks for unknown posts or for posts that already have a thumbnail are ignored.
            if (p == null || p.Thumb != null) return;
            if (!thumbParts.TryGetValue(id, out ChunkAssembler asm))
            {
                asm = new ChunkAssembler();
                thumbParts[id] = asm;
            }
            // A true result from Add is treated as a complete set; until then chunks keep
            // collecting.
            if (!asm.Add(index, count, data)) return;

            // The assembler is removed before decoding, so a failed combine or decode leaves no
            // stale entry, and later chunks would start a fresh one.
            thumbParts.Remove(id);
            byte[] all = asm.Combine();
            if (all == null) return;
            // The 2x2 size is only a placeholder: LoadImage resizes the texture to the decoded
            // image, and a failed decode destroys it and leaves Thumb null.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (!tex.LoadImage(all)) { Object.Destroy(tex); return; }
            tex.wrapMode = TextureWrapMode.Clamp;
            p.Thumb = tex;
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void OnMediaChunk(int id, ushort index, ushort count, byte[] data)
        {
            FeedPost p = Find(id);
            if (p == null || p.Media != null) return;
            if (!mediaParts.TryGetValue(id, out ChunkAssembler asm))
            {
                asm = new ChunkAssembler();
                mediaParts[id] = asm;
            }
            // The UI redraws on each partial chunk so the MediaProgress bar moves.
            if (!asm.Add(index, count, data)) { PhoneUI.Instance?.MarkDirty(); return; }

            mediaParts.Remove(id);
            p.Media = asm.Combine();
            if (p.Media == null) p.MediaRequested = false;   // let the player retry
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void OnLikes(int id, int who, bool on, List<int> likes)
        {
            FeedPost p = Find(id);
            if (p == null) return;
            // The host's list replaces the local one, including any change made earlier by Like.
            p.Likes.Clear();
            p.Likes.AddRange(likes);
            // A notice goes out only when someone else, with a non-negative who, likes your post
            // outside the sync window; the caption is clipped to 40 characters for the body.
            if (on && p.Mine && who >= 0 && who != MyPhone.Me && !Syncing && MyPhone.Usable)
                PhoneUI.Instance?.Notify(PhoneUI.NotifyKind.Feed, Loc.Get("feed.liked", PhoneCalls.PlayerName(who)),
                    UIK.Clip(p.Caption, 40), PhoneUI.Target.Post(id), null, who);
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void OnComment(int id, int commentId, int author, string text, string time, bool isNew)
        {
            FeedPost p = Find(id);
            if (p == null) return;
            // Comments are deduplicated by id, so replayed comments are not added twice.
            foreach (FeedComment c in p.Comments) if (c.Id == commentId) return;
            p.Comments.Add(new FeedComment { Id = commentId, Author = author, Text = text, Time = time });
            // Only the newest 60 comments are kept, and the oldest is dropped first.
            if (p.Comments.Count > 60) p.Comments.RemoveAt(0);

            // Needs the packet's isNew flag and the end of the sync window, and then notifies only
            // for a mention of you or a comment on your post.
            if (isNew && author != MyPhone.Me && !Syncing && MyPhone.Usable)
            {
                PhoneUI ui = PhoneUI.Instance;
                string who = PhoneCalls.PlayerName(author);
                bool tagged = PhoneChat.MentionsMe(text);
                if (tagged || p.Mine)
                {
                    ui?.Notify(tagged ? PhoneUI.NotifyKind.Mention : PhoneUI.NotifyKind.Feed,
                        tagged ? Loc.Get("feed.mentioned", who) : Loc.Get("feed.commented", who),
                        text, PhoneUI.Target.Post(id), null, author);
                    PhoneSession.PlayNotification(tagged);
                }
            }
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void OnDelete(int id)
        {
            FeedPost p = Find(id);
            if (p == null) return;
            // The post's texture and any partial transfers for its id are dropped with it.
            if (p.Thumb != null) Object.Destroy(p.Thumb);
            Posts.Remove(p);
            thumbParts.Remove(id);
            mediaParts.Remove(id);
            PhoneUI.Instance?.MarkDirty();
        }
    }
}
