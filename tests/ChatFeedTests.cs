/*
 * Tests messaging and the feed. Text, mentions, unread counts and HUD cards are covered for
 * conversations. Photo and media chunks are checked as they pass through MediaStore, and feed
 * posts as they are created, liked, commented on, replayed and deleted. Incoming network traffic
 * is simulated by calling PhoneChat.OnReceived, MediaStore.OnChunk and MediaStore.OnPosterChunk
 * directly. The UI is driven through the host's key, click and type commands. PhoneChat.Reset at
 * the start of each chat test keeps counts from earlier tests out of the asserts.
 */
using System.IO;
using System.Linq;
using CompanyPhone;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ChatFeedTests
    {
        /// <summary>Puts one JPEG into the phone's media folder and rescans, as a photo taken earlier.</summary>
        private static byte[] PlacePhoto()
        {
            byte[] jpg = new Texture2D(64, 48).EncodeToJPG(90);
            Directory.CreateDirectory(MediaStore.Folder);
            // Empties the folder first, so after the rescan this shot is the only gallery cell
            // that the later Cell click can pick.
            foreach (string f in Directory.GetFiles(MediaStore.Folder)) File.Delete(f);
            File.WriteAllBytes(Path.Combine(MediaStore.Folder, "shot.jpg"), jpg);
            MediaStore.Rescan();
            return jpg;
        }

        private static void OpenCrewChat(Host h)
        {
            h.Run("key P"); h.Run("click g_home"); h.Run("click messages");
            PhoneUI.Instance.App<MessagesApp>().OpenConversation(PhoneChat.Crew);
        }

        private static void Close(Host h)
        {
            h.Run("click g_home");
            // Up to three Escapes close the phone, and 30 frames let the screen settle before the
            // next step.
            for (int i = 0; i < 3 && PhoneUI.Instance.IsOpen; i++) h.Run("key Escape");
            h.Frame(30);
        }

        [Fact]
        public void CrewChatSendsTypedTextAndAHudCardOpensTheDirectChat()
        {
            var h = World.Bought();
            PhoneChat.Reset();
            OpenCrewChat(h); h.Run("click TextField");
            // Enter on an empty field sends nothing, and 320 typed characters are stored as a
            // message of 300.
            h.Run("key Enter");
            Assert.Empty(PhoneChat.Get(PhoneChat.Crew));
            h.Run("type " + new string('a', 320)); h.Run("key Enter");
            Assert.Equal(300, PhoneChat.Get(PhoneChat.Crew).Single().Text.Length);

            // The mention of the local player's name sets MentionsMe. Because the crew chat is
            // open, the message counts as read at once, so unread stays at 0.
            PhoneChat.OnReceived(7, 1, PhoneChat.Crew, "hey @Player 1", 0, MediaKind.None);
            h.Frame(2);
            Assert.True(PhoneChat.Get(PhoneChat.Crew).Last().MentionsMe);
            Assert.Equal(0, PhoneChat.UnreadOf(PhoneChat.Crew));
            Assert.Contains("hey @Player 1", h.Run("screen"));
            Close(h);

            // This message, for conversation 0 from sender 1, arrives with the phone closed. It
            // counts as unread and shows as a HUD card. P then opens conversation 1 and clears the
            // count.
            PhoneChat.OnReceived(8, 1, 0, "direct note", 0, MediaKind.None);
            Assert.Equal(1, PhoneChat.TotalUnread);
            h.Frame(10);
            Assert.Contains("direct note", h.Run("screen"));
            h.Run("key P");
            Assert.Equal(1, PhoneUI.Instance.App<MessagesApp>().OpenKey);
            Assert.Equal(0, PhoneChat.TotalUnread);
            Close(h);
        }

        [Fact]
        public void AnOpenConversationAtTheCapShowsTheNextMessage()
        {
            var h = World.Bought();
            PhoneChat.Reset();
            OpenCrewChat(h);
            // 200 messages fill the open conversation to its cap before message 201 arrives, and
            // that message must still appear on screen.
            for (int i = 1; i <= 200; i++) PhoneChat.OnReceived(1000 + i, 1, PhoneChat.Crew, "n" + i, 0, MediaKind.None);
            h.Frame(2);
            PhoneChat.OnReceived(1201, 1, PhoneChat.Crew, "n201", 0, MediaKind.None);
            h.Frame(2);
            Assert.Contains("n201", h.Run("screen"));
            Close(h);
        }

        [Fact]
        public void GalleryPhotoGoesIntoTheChatAndReceivedMediaIsSavedOrMarkedGone()
        {
            var h = World.Bought();
            PhoneChat.Reset();
            byte[] jpg = PlacePhoto();
            OpenCrewChat(h); h.Run("click g_photo"); h.Run("click Cell");
            ChatMessage sent = PhoneChat.Get(PhoneChat.Crew).Single();
            Assert.True(sent.Mine && sent.Kind == MediaKind.Photo);
            Assert.NotNull(MediaStore.Chat[sent.MediaId].Image);

            var parts = PhoneNet.Split(jpg);
            // Every chunk of media 555 arrives before the message that names it. The message then
            // sets the image and saves a file whose name contains Player_2.
            for (int i = 0; i < parts.Count; i++) MediaStore.OnChunk(555, MediaKind.Photo, 1, (ushort)i, (ushort)parts.Count, parts[i]);
            PhoneChat.OnReceived(9, 1, PhoneChat.Crew, "", 555, MediaKind.Photo);
            Assert.NotNull(MediaStore.Chat[555].Image);
            Assert.Contains(Directory.GetFiles(MediaStore.ReceivedFolder), f => f.Contains("Player_2"));

            // Only poster chunks arrive for 556, so its status is the tap-to-load text. After
            // Request and five frames with no media arriving, the status reads as gone.
            for (int i = 0; i < parts.Count; i++) MediaStore.OnPosterChunk(556, 1, (ushort)i, (ushort)parts.Count, parts[i]);
            Assert.Equal(Loc.Get("msg.tapload"), MediaStore.OnDemandStatus(556));
            MediaStore.Request(556);
            h.Frame(5);
            Assert.Equal(Loc.Get("msg.gone"), MediaStore.OnDemandStatus(556));
            Close(h);
        }

        [Fact]
        public void FeedPostIsLikedCommentedReplayedToAJoinerAndDeleted()
        {
            var h = World.Bought();
            PlacePhoto();
            h.Run("key P"); h.Run("click g_home"); h.Run("click feed"); h.Run("click g_plus"); h.Run("click Pick"); h.Run("click Cell");
            h.Run("click TextField"); h.Run("type hello feed"); h.Run("click Post (Post)");
            h.Frame(120);
            FeedPost post = Feed.Posts.Single(p => p.Caption == "hello feed");
            Assert.NotNull(post.Thumb);
            h.Run("click g_heart"); h.Frame(5);
            h.Run("click g_comment"); h.Run("click TextField"); h.Run("type nice"); h.Run("key Enter"); h.Frame(5);
            Assert.Equal(new[] { MyPhone.Me }, post.Likes);
            Assert.Equal("nice", post.Comments.Single().Text);

            Feed.Reset();
            // Reset empties the local feed. SendHello and 120 frames bring the post back with its
            // thumbnail, one like and one comment, without raising Feed.Unseen.
            PhoneClient.SendHello();
            h.Frame(120);
            post = Feed.Posts.Single(p => p.Caption == "hello feed");
            Assert.True(post.Thumb != null && post.Likes.Count == 1 && post.Comments.Count == 1);
            Assert.Equal(0, Feed.Unseen);

            PhoneUI.Instance.App<FeedApp>().OpenPost(post.Id);
            h.Run("click g_trash"); h.Run("click Delete (Delete)"); h.Frame(5);
            Assert.Null(Feed.Find(post.Id));
            Close(h);
        }
    }
}
