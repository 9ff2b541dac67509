/*
 * Shows a shared crew feed on three pages under Root (list, post detail and compose), of which
 * only one is active at a time; Build creates all three and then calls ShowList. List and detail
 * pages are rebuilt from Feed only when an integer signature of the posts changes, so Refresh can
 * be called often without rebuilding unchanged cards. Tick only rewrites progress labels and the
 * post button. Posting runs through the gallery's pick callbacks into compose and then Feed.Post,
 * with the posting flag held until its callback returns. The MediaViewer overlay is hidden
 * whenever the page changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    // A shared feed: everyone can post a photo or video, like it and comment on it.
    internal sealed class FeedApp : PhoneApp
    {
        internal override string Key { get { return "feed"; } }
        /// <summary>
        /// Feed.Unseen is zeroed whenever the list page is shown or refreshed, so the badge only
        /// counts posts that arrived while the list was not on screen.
        /// </summary>
        internal override int Badge { get { return Feed.Unseen; } }

        // Fixed media height on a feed card; the image keeps its own proportions.
        const float MediaH = 420f;

        /// <summary>
        /// Each page switch activates exactly one of these, and OnShow, Back and Refresh decide
        /// what to do by checking which one is active.
        /// </summary>
        RectTransform listPage;
        RectTransform detailPage;
        RectTransform composePage;

        // Feed
        ScrollRect listScroll;
        RectTransform listContent;
        /// <summary>
        /// int.MinValue acts as the "never built" value; ShowList resets to it so the next
        /// BuildList always rebuilds.
        /// </summary>
        int listSignature = int.MinValue;
        /// <summary>
        /// Non-null only while an upload row exists; BuildList nulls it before clearing the list,
        /// and Tick writes the upload percentage into it.
        /// </summary>
        Text uploadText;

        // Post detail
        int detailId;
        /// <summary>
        /// detailId is 0 when no post is open; OnShow uses a non-zero value to reopen that post.
        /// </summary>
        Text detailTitle;
        ScrollRect detailScroll;
        RectTransform detailContent;
        PhoneTextField commentInput;
        int detailSignature = int.MinValue;
        /// <summary>
        /// Recreated by every BuildDetail; Tick fills it with the download percentage while the
        /// open post's Media is still null.
        /// </summary>
        Text detailLoading;

        // Compose
        MediaStore.Item composeItem;
        RawImage composeImage;
        Text composePick;
        Image composePlay;
        PhoneTextField captionInput;
        Button postButton;
        Text postLabel;
        /// <summary>
        /// True from DoPost until Feed.Post's callback runs; while set, PickMedia and DoPost do
        /// nothing and the post button stays disabled.
        /// </summary>
        bool posting;

        // Fullscreen playback / photo view shared by the detail page.
        MediaViewer viewer;

        /// <summary>
        /// Added to the viewer's GameObject so that when that object is disabled it destroys Target
        /// and then removes itself, which makes it fire once per image shown.
        /// </summary>
        sealed class DestroyOnHide : MonoBehaviour
        {
            internal UnityEngine.Object Target;
            void OnDisable()
            {
                if (Target != null) Destroy(Target);
                Destroy(this);
            }
        }

        protected override void Build()
        {
            listPage = UIK.Node(Root, "List");
            UIK.Fill(listPage);

            RectTransform h = UIK.Header(listPage, Title, out _, 54);

            // A plus button in the header's right corner starts a new post.
            RectTransform plus = UIK.IconBtn(listPage, "g_plus",
                PhoneAssets.Hex("e14b7d"), Color.white, 22f, () => StartCompose(null)).transform as RectTransform;
            // Anchors the button to the header's top-right corner, 12 px in from the right and 7
            // px down.
            plus.anchorMin = plus.anchorMax = new Vector2(1, 1);
            plus.pivot = new Vector2(1, 1);
            plus.anchoredPosition = new Vector2(-12, -7);
            plus.sizeDelta = new Vector2(40, 40);

            listScroll = UIK.Scroll(h, out listContent, 10, 10, 10);

            // ---- Detail page -------------------------------------------
            detailPage = UIK.Node(Root, "Detail");
            UIK.Fill(detailPage);
            UIK.Fill(UIK.Box(detailPage, "Bg", UIK.Bg).rectTransform);

            RectTransform dh = UIK.Header(detailPage, "", out detailTitle, 54);
            RectTransform scrollArea = UIK.Node(dh, "ScrollArea");
            // The 66 px left free at the bottom matches the height of the input bar placed below
            // it.
            UIK.Fill(scrollArea, 0, 0, 0, 66);
            detailScroll = UIK.Scroll(scrollArea, out detailContent, 8, 10, 10);

            Image inputBar = UIK.Box(dh, "InputBar", UIK.Card);
            UIK.BottomRow(inputBar.rectTransform, 0, 66, 0, 0);
            commentInput = PhoneTextField.Create(inputBar.transform, Loc.Get("feed.commentph"), 17, false);
            commentInput.MaxLength = Feed.MaxComment;
            UIK.Fill(commentInput.transform as RectTransform, 10, 10, 64, 10);
            // Pressing Enter and tapping the send button both go through SendComment.
            commentInput.OnSubmit = _ => SendComment();
            RectTransform send = UIK.IconBtn(inputBar.transform, "g_send", UIK.Blue, Color.white, 24f, SendComment).transform as RectTransform;
            send.anchorMin = send.anchorMax = new Vector2(1, 1);
            send.pivot = new Vector2(1, 1);
            send.anchoredPosition = new Vector2(-10, -10);
            send.sizeDelta = new Vector2(46, 46);

            // ---- Compose ------------------------------------------------
            composePage = UIK.Node(Root, "Compose");
            UIK.Fill(composePage);
            UIK.Fill(UIK.Box(composePage, "Bg", UIK.Bg).rectTransform);

            RectTransform ch = UIK.Header(composePage, Loc.Get("feed.new"), out _, 54);
            Button pick = UIK.Btn(ch, "Pick", UIK.Card2, 18, () => PickMedia(), false);
            RectTransform pickRt = pick.transform as RectTransform;
            pickRt.anchorMin = pickRt.anchorMax = new Vector2(0.5f, 1);
            pickRt.pivot = new Vector2(0.5f, 1);
            pickRt.anchoredPosition = new Vector2(0, -14);
            pickRt.sizeDelta = new Vector2(220, 390);
            // The image uses EnvelopeParent at 9:16, so it can overflow the 220x390 frame;
            // RectMask2D clips that overflow to the frame.
            pick.gameObject.AddComponent<RectMask2D>();

            composeImage = UIK.Raw(pick.transform, "Img");
            UIK.Fill(composeImage.rectTransform);
            AspectRatioFitter arf = composeImage.gameObject.AddComponent<AspectRatioFitter>();
            arf.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            arf.aspectRatio = 0.5625f;

            composePlay = UIK.Icon(pick.transform, PhoneAssets.GetSprite("g_play"), new Color(1, 1, 1, 0.85f));
            UIK.Center(composePlay.rectTransform, 0, 0, 60, 60);

            composePick = UIK.Label(pick.transform, Loc.Get("feed.choose"), 19, UIK.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(composePick.rectTransform, 16, 0, 16, 0);

            UIK.Fill(UIK.Box(composePick.transform, "Shade", new Color(0, 0, 0, 0)).rectTransform);

            captionInput = PhoneTextField.Create(ch, Loc.Get("feed.caption"), 18, true);
            captionInput.MaxLength = Feed.MaxCaption;
            // The caption sits at y 418, just below the pick frame (14 + 390 = 404). The post
            // button follows at 542 (418 + 110 + 14).
            UIK.Row(captionInput.transform as RectTransform, 418, 110, 16, 16);

            postButton = UIK.TextBtn(ch, Loc.Get("feed.post"), 21,
                PhoneAssets.Hex("e14b7d"), Color.white, 18, DoPost);
            UIK.Row(postButton.transform as RectTransform, 542, 58, 16, 16);
            // Kept so UpdatePostButton can switch the label between post and uploading text.
            postLabel = postButton.GetComponentInChildren<Text>();

            viewer = MediaViewer.Create(Root);
            // Must come after MediaViewer.Create, because ShowList calls viewer.Hide().
            ShowList();
        }

        /// <summary>
        /// Returns to the feed list from any page: it forces a full rebuild, clears the unseen
        /// count and refreshes the home-screen badges.
        /// </summary>
        void ShowList()
        {
            // Hand the keyboard back to the phone when leaving a page — a
            // focused field would otherwise keep its key bindings suppressed.
            if (commentInput != null) commentInput.Blur();
            if (captionInput != null) captionInput.Blur();
            // Clearing detailId stops OnShow from reopening the last post.
            detailId = 0;
            listPage.gameObject.SetActive(true);
            detailPage.gameObject.SetActive(false);
            composePage.gameObject.SetActive(false);
            viewer.Hide();
            Feed.Unseen = 0;
            listSignature = int.MinValue;
            BuildList();
            UI.Home.RefreshBadges();
        }

        /// <summary>
        /// Can be called from outside the app, so the Root check skips it before Build has run. A
        /// post that no longer exists falls back to the list.
        /// </summary>
        internal void OpenPost(int id)
        {
            if (Root == null) return;
            FeedPost p = Feed.Find(id);
            if (p == null) { ShowList(); return; }

            detailId = id;
            listPage.gameObject.SetActive(false);
            composePage.gameObject.SetActive(false);
            detailPage.gameObject.SetActive(true);
            viewer.Hide();
            detailTitle.text = p.AuthorName;

            // Asks Feed for the full media bytes while the thumbnail is shown. Arrival of p.Media
            // changes the detail signature, so the next BuildDetail redraws the page.
            Feed.RequestMedia(p);
            detailSignature = int.MinValue;
            BuildDetail();
            UIK.ScrollToTop(detailScroll);
        }

        /// <summary>
        /// item is null from the header's plus button, the empty-feed button and a cancelled
        /// gallery pick; in those cases an item already chosen stays selected.
        /// </summary>
        internal void StartCompose(MediaStore.Item item)
        {
            if (Root == null) return;
            listPage.gameObject.SetActive(false);
            detailPage.gameObject.SetActive(false);
            composePage.gameObject.SetActive(true);
            viewer.Hide();
            // A cancelled pick (null) keeps the item already chosen.
            if (item != null || composeItem == null) SetComposeItem(item);
            if (!posting) captionInput.SetValue(captionInput.Value);
            UpdatePostButton();
        }

        /// <summary>
        /// Shows the item's thumbnail, or hides the RawImage with a clear color when there is none.
        /// The play icon appears only for videos, and the "choose" text only when nothing is
        /// selected.
        /// </summary>
        void SetComposeItem(MediaStore.Item item)
        {
            composeItem = item;
            Texture2D thumb = item != null ? MediaStore.Thumb(item) : null;
            composeImage.texture = thumb;
            composeImage.color = thumb != null ? Color.white : UIK.Clear;
            composePlay.enabled = item != null && item.Kind == MediaKind.Video;
            composePick.text = item == null ? Loc.Get("feed.choose") : "";
            UpdatePostButton();
        }

        /// <summary>
        /// Each gallery callback calls UI.Show(this) before StartCompose so the feed is the visible
        /// app again. Cancel passes null, which keeps the earlier selection. The gallery is shown
        /// only after StartPick has set up the callbacks.
        /// </summary>
        void PickMedia()
        {
            if (posting) return;
            GalleryApp gallery = UI.App<GalleryApp>();
            gallery.StartPick(Loc.Get("feed.choose"), item =>
            {
                // Return to compose with the chosen media.
                UI.Show(this);
                StartCompose(item);
            }, () => { UI.Show(this); StartCompose(null); });
            UI.Show(gallery);
        }

        /// <summary>
        /// The null check covers calls made before Build. The button is enabled only with a chosen
        /// item and with no upload running, whether that upload comes from this page or from Feed.
        /// </summary>
        void UpdatePostButton()
        {
            if (postButton == null) return;
            bool can = composeItem != null && !posting && !Feed.Uploading;
            postButton.interactable = can;
            postLabel.text = posting || Feed.Uploading ? Loc.Get("feed.uploading") : Loc.Get("feed.post");
        }

        /// <summary>
        /// posting is set before Feed.Post so a second tap is ignored. On failure the item and
        /// caption stay for a retry. On success everything is cleared, and the app switches to the
        /// list only if the compose page is still the one shown.
        /// </summary>
        void DoPost()
        {
            if (composeItem == null || posting || Feed.Uploading) return;
            posting = true;
            UpdatePostButton();
            Feed.Post(composeItem, captionInput.Value, ok =>
            {
                posting = false;
                if (!ok) { UpdatePostButton(); return; }
                composeItem = null;
                captionInput.SetValue("");
                SetComposeItem(null);
                if (composePage != null && composePage.gameObject.activeSelf) ShowList();
            });
        }

        /// <summary>
        /// Resumes the page that was active: compose is left as it is, an open post is reloaded (or
        /// falls back to the list if it was deleted), and otherwise the list is shown.
        /// </summary>
        internal override void OnShow()
        {
            if (composePage.gameObject.activeSelf) { UpdatePostButton(); return; }
            if (detailId != 0) { OpenPost(detailId); return; }
            ShowList();
        }

        internal override void OnHide()
        {
            // Blurring releases keyboard focus so the phone's key bindings are not left suppressed
            // while the app is hidden.
            if (commentInput != null) commentInput.Blur();
            if (captionInput != null) captionInput.Blur();
            if (viewer != null) viewer.Hide();
        }

        /// <summary>
        /// Closes the viewer first, then any sub-page to the list; false means the list was already
        /// showing, so the caller handles Back.
        /// </summary>
        internal override bool Back()
        {
            if (viewer.Visible) { viewer.Hide(); return true; }
            if (detailPage.gameObject.activeSelf || composePage.gameObject.activeSelf)
            {
                ShowList();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds only the active page; the signature checks in BuildList and BuildDetail make
        /// this a no-op when nothing relevant changed.
        /// </summary>
        internal override void Refresh()
        {
            if (Root == null) return;
            if (listPage.gameObject.activeSelf) { Feed.Unseen = 0; BuildList(); return; }
            if (detailPage.gameObject.activeSelf) { BuildDetail(); return; }
            if (composePage.gameObject.activeSelf) UpdatePostButton();
        }

        /// <summary>
        /// Runs every frame and only rewrites text, so progress is shown without rebuilding cards.
        /// For example, UploadProgress 0.37 shows as "37%".
        /// </summary>
        internal override void Tick()
        {
            if (uploadText != null)
                uploadText.text = Feed.Uploading
                    ? Loc.Get("feed.uploading") + "  " + Mathf.RoundToInt(Feed.UploadProgress * 100) + "%"
                    : Loc.Get("feed.posted");

            if (detailLoading != null)
            {
                FeedPost p = Feed.Find(detailId);
                detailLoading.text = p != null && p.Media == null
                    ? Loc.Get("msg.loading", Mathf.RoundToInt(Feed.MediaProgress(p) * 100)) : "";
            }

            // Keeps the button in step with Feed.Uploading, which can change without any call into
            // this app.
            if (composePage.gameObject.activeSelf) UpdatePostButton();
        }

        // ---- Feed list ---------------------------------------------------

        static int Signature(FeedPost p)
        {
            return ((((p.Id * 31 + p.Likes.Count) * 31 + p.Comments.Count) * 31
                     + (p.Thumb != null ? 1 : 0)) * 31 + (p.Likes.Contains(MyPhone.Me) ? 7 : 0));
        }

        void BuildList()
        {
            // Starts from the post count, plus 1000003 while uploading, then folds in each post's
            // signature with *17 in list order. A new post, a reorder, or an upload starting or
            // ending therefore changes the value. An unchanged value leaves the existing cards
            // untouched.
            int sig = Feed.Posts.Count + (Feed.Uploading ? 1000003 : 0);
            foreach (FeedPost p in Feed.Posts) sig = sig * 17 + Signature(p);
            if (sig == listSignature) return;
            listSignature = sig;

            // uploadText is nulled first because ClearChildren destroys its object along with the
            // rest of the list.
            uploadText = null;
            UIK.ClearChildren(listContent);

            if (Feed.Uploading)
            {
                RectTransform row = UIK.Item(listContent, "Upload", 44);
                UIK.Fill(UIK.Box(row, "Bg", UIK.Card2, 12).rectTransform);
                uploadText = UIK.Label(row, Loc.Get("feed.uploading"), 17, UIK.Text,
                    TextAnchor.MiddleCenter, FontStyle.Bold);
                UIK.Fill(uploadText.rectTransform);
            }

            // With no posts, the list shows an empty-state label and a button that opens compose.
            if (Feed.Posts.Count == 0)
            {
                UIK.Fill(UIK.Label(UIK.Item(listContent, "Empty", 140), Loc.Get("feed.empty"),
                    19, UIK.Sub, TextAnchor.MiddleCenter).rectTransform, 10, 0, 10, 0);

                Button first = UIK.ItemBtn(listContent, "New", 56,
                    PhoneAssets.Hex("e14b7d"), 16, () => StartCompose(null));
                UIK.Fill(UIK.Label(first.transform, Loc.Get("feed.new"), 20, Color.white,
                    TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform);
            }

            foreach (FeedPost p in Feed.Posts) AddCard(p);

            // The hint row is always added last, so it sits below every card.
            UIK.Fill(UIK.Label(UIK.Item(listContent, "Hint", 40), Loc.Get("feed.hint"),
                14, UIK.Sub, TextAnchor.MiddleCenter).rectTransform, 10, 0, 10, 0);
        }

        // One card per post: header + media + action row + caption,
        // all at a fixed width so the measured height holds.
        void AddCard(FeedPost p)
        {
            // The card height is summed in ay: 56 header + 420 media + 46 actions + 6, which is
            // 528 with no caption. A caption measuring 40 adds 44 + 6, giving 578.
            const float W = 376f;
            // The tap opens by id, so OpenPost looks the post up again and falls back to the list
            // if it was deleted.
            int id = p.Id;

            RectTransform card = UIK.Node(listContent, "Post");
            // The scroll's layout reads the card height from this LayoutElement, which is filled
            // from ay at the end.
            LayoutElement le = card.gameObject.AddComponent<LayoutElement>();
            UIK.Fill(UIK.Box(card, "Bg", UIK.Card, 16).rectTransform);

            // -- header ---------------------------------------------------
            const float headH = 56f;
            AuthorRow(card, p, 0);

            // -- media ----------------------------------------------------
            Button mediaBtn = UIK.Btn(card, "Media", Color.black, 0, () => OpenPost(id), false);
            UIK.Place(mediaBtn.transform as RectTransform, 0, headH, W, MediaH);
            mediaBtn.gameObject.AddComponent<RectMask2D>();

            RawImage img = UIK.Raw(mediaBtn.transform, "Img", p.Thumb);
            UIK.Fill(img.rectTransform);
            img.color = p.Thumb != null ? Color.white : UIK.Card2;
            AspectRatioFitter fit = img.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // Uses the thumbnail's width/height, or 9:16 when there is no thumbnail or its height
            // is 0 (which avoids dividing by zero). The mask crops the enveloped image to 376x420.
            fit.aspectRatio = p.Thumb != null && p.Thumb.height > 0 ? (float)p.Thumb.width / p.Thumb.height : 0.5625f;

            if (p.Kind == MediaKind.Video)
            {
                Image play = UIK.Icon(mediaBtn.transform, PhoneAssets.GetSprite("g_play"), new Color(1, 1, 1, 0.85f));
                UIK.Center(play.rectTransform, 0, 0, 70, 70);
            }

            // -- actions --------------------------------------------------
            float ay = headH + MediaH;
            ActionRow(card, p, ay);
            ay += 46;

            // -- caption --------------------------------------------------
            if (!string.IsNullOrEmpty(p.Caption))
            {
                Text cap = UIK.Label(card, p.Caption, 17, UIK.Text, TextAnchor.UpperLeft);
                cap.verticalOverflow = VerticalWrapMode.Overflow;
                float cw = W - 28;
                float ch = UIK.Measure(cap, p.Caption, cw).y + 4;
                UIK.Place(cap.rectTransform, 14, ay, cw, ch);
                ay += ch + 6;
            }
            ay += 6;

            // Setting both min and preferred height pins the card to the height summed above.
            le.preferredHeight = ay;
            le.minHeight = ay;
        }

        /// <summary>
        /// Places the avatar, name and time at fixed offsets below y inside parent; the list card
        /// and the detail header both use it.
        /// </summary>
        static void AuthorRow(RectTransform parent, FeedPost p, float y)
        {
            Image ava = PhoneApp.Avatar(parent, p.AuthorName, 38, PhoneApp.ColorFor(p.Author), p.Author);
            UIK.Place(ava.rectTransform, 12, y + 9, 38, 38);

            Text name = UIK.Label(parent, p.AuthorName, 18, UIK.Text, TextAnchor.LowerLeft, FontStyle.Bold);
            UIK.Place(name.rectTransform, 60, y + 6, 220, 24);

            Text time = UIK.Label(parent, p.Time, 14, UIK.Sub, TextAnchor.UpperLeft);
            UIK.Place(time.rectTransform, 60, y + 30, 220, 20);
        }

        void ActionRow(RectTransform parent, FeedPost p, float y)
        {
            bool liked = p.Likes.Contains(MyPhone.Me);

            Button heart = UIK.IconBtn(parent, liked ? "g_heart_full" : "g_heart",
                UIK.Clear, liked ? PhoneAssets.Hex("ec4664") : UIK.Text, 28f, () => Feed.Like(p, !p.Likes.Contains(MyPhone.Me)));
            UIK.Place(heart.transform as RectTransform, 8, y + 2, 42, 42);

            // A count of exactly 1 uses the singular text key; every other count, including 0,
            // uses the plural key with the number.
            string likeTxt = p.Likes.Count == 1 ? Loc.Get("feed.like1") : Loc.Get("feed.likes", p.Likes.Count);
            Text likes = UIK.Label(parent, likeTxt, 16, UIK.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIK.Place(likes.rectTransform, 52, y + 2, 130, 42);

            int id = p.Id;
            Button bubble = UIK.IconBtn(parent, "g_comment", UIK.Clear, UIK.Text, 26f, () => OpenPost(id));
            UIK.Place(bubble.transform as RectTransform, 190, y + 2, 42, 42);

            string ctxt = p.Comments.Count == 1 ? Loc.Get("feed.comment1") : Loc.Get("feed.comments", p.Comments.Count);
            Text comments = UIK.Label(parent, ctxt, 16, UIK.Sub, TextAnchor.MiddleLeft);
            UIK.Place(comments.rectTransform, 234, y + 2, 140, 42);
        }

        // ---- Post detail ---------------------------------------------------

        void BuildDetail()
        {
            // A post that has disappeared (for example, deleted elsewhere) sends the user back to
            // the list.
            FeedPost p = Feed.Find(detailId);
            if (p == null) { ShowList(); return; }

            // Adds the arrival of the media bytes to the post signature, so the page is rebuilt
            // once the download completes.
            int sig = Signature(p) * 31 + (p.Media != null ? 1 : 0);
            if (sig == detailSignature) return;
            detailSignature = sig;

            UIK.ClearChildren(detailContent);
            const float W = 376f;

            // Header row: author, plus delete when allowed.
            RectTransform head = UIK.Item(detailContent, "Head", 56);
            AuthorRow(head, p, 0);
            // Delete asks for confirmation first, then removes the post through Feed and returns
            // to the list.
            if (Feed.CanDelete(p))
            {
                Button del = UIK.IconBtn(head, "g_trash", UIK.Card2, UIK.Danger, 20f,
                    () => UI.Confirm(Loc.Get("feed.deleteq"), Loc.Get("gal.delete"), () => { Feed.Delete(p); ShowList(); }));
                RectTransform delRt = del.transform as RectTransform;
                delRt.anchorMin = delRt.anchorMax = new Vector2(1, 0.5f);
                delRt.pivot = new Vector2(1, 0.5f);
                delRt.anchoredPosition = new Vector2(-6, 0);
                delRt.sizeDelta = new Vector2(40, 40);
            }

            // Full-width media; tap plays it fullscreen with sound.
            Button mediaBtn = UIK.Btn(UIK.Item(detailContent, "Media", 480), "Btn", Color.black, 12,
                () => OpenMedia(p), false);
            UIK.Fill(mediaBtn.transform as RectTransform);
            mediaBtn.gameObject.AddComponent<RectMask2D>();

            RawImage img = UIK.Raw(mediaBtn.transform, "Img", p.Thumb);
            UIK.Fill(img.rectTransform);
            img.color = p.Thumb != null ? Color.white : UIK.Card2;
            AspectRatioFitter fit = img.gameObject.AddComponent<AspectRatioFitter>();
            // FitInParent shows the whole picture letterboxed on black, unlike the list card,
            // which crops to fill.
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fit.aspectRatio = p.Thumb != null && p.Thumb.height > 0 ? (float)p.Thumb.width / p.Thumb.height : 0.5625f;

            if (p.Kind == MediaKind.Video)
            {
                Image play = UIK.Icon(mediaBtn.transform, PhoneAssets.GetSprite("g_play"), new Color(1, 1, 1, 0.85f));
                UIK.Center(play.rectTransform, 0, 0, 76, 76);
            }

            // Download progress while the media bytes are still on their way.
            detailLoading = UIK.Label(mediaBtn.transform, "", 16, Color.white, TextAnchor.LowerCenter, FontStyle.Bold);
            UIK.Fill(detailLoading.rectTransform, 8, 8, 8, 10);
            // The dark shadow keeps the white progress text readable over bright media.
            detailLoading.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);

            // Action row + caption + comments.
            RectTransform actions = UIK.Item(detailContent, "Actions", 46);
            ActionRow(actions, p, 0);

            if (!string.IsNullOrEmpty(p.Caption))
                AddText(p.AuthorName, p.Caption, PhoneApp.ColorFor(p.Author), W);

            if (p.Comments.Count == 0)
                UIK.Fill(UIK.Label(UIK.Item(detailContent, "None", 40), Loc.Get("feed.nocomments"),
                    16, UIK.Sub, TextAnchor.MiddleCenter).rectTransform);

            // Comment names come from PhoneCalls.PlayerName, while the caption row uses the post's
            // stored AuthorName.
            foreach (FeedComment c in p.Comments)
                AddText(PhoneCalls.PlayerName(c.Author), c.Text, PhoneApp.ColorFor(c.Author), W, c.Time);
        }

        // A comment or the caption: name over text, own row each.
        void AddText(string name, string text, Color nameColor, float w, string time = null)
        {
            // The row height is the measured text height plus 4, plus 26 (21 px for the name line
            // and a 5 px gap). Text measuring 38 gives th 42 and a 68 px row.
            RectTransform row = UIK.Node(detailContent, "Text");
            LayoutElement le = row.gameObject.AddComponent<LayoutElement>();

            Text nm = UIK.Label(row, name, 15, nameColor, TextAnchor.UpperLeft, FontStyle.Bold);
            // The name takes w - 80 (296 at w 376), leaving the right 80 px for the time label.
            UIK.Place(nm.rectTransform, 6, 0, w - 80, 20);
            if (!string.IsNullOrEmpty(time))
            {
                Text t = UIK.Label(row, time, 13, UIK.Sub, TextAnchor.UpperRight);
                UIK.Place(t.rectTransform, w - 80, 0, 72, 20);
            }

            // Text that mentions the local player is drawn in the warning color.
            bool mentionsMe = PhoneChat.MentionsMe(text);
            Text body = UIK.Label(row, text, 17, mentionsMe ? UIK.Warn : UIK.Text, TextAnchor.UpperLeft);
            body.verticalOverflow = VerticalWrapMode.Overflow;
            float th = UIK.Measure(body, text, w - 12).y + 4;
            UIK.Place(body.rectTransform, 6, 21, w - 12, th);

            le.preferredHeight = th + 26;
            le.minHeight = th + 26;
        }

        void OpenMedia(FeedPost p)
        {
            // If the bytes have not arrived yet, the tap only asks for them again; a later tap
            // opens them.
            if (p.Media == null) { Feed.RequestMedia(p); return; }
            if (p.Kind == MediaKind.Video)
            {
                if (!viewer.ShowVideo(p.Media, p.Thumb)) UI.Toast(Loc.Get("msg.failed"));
            }
            else
            {
                // LoadImage resizes the texture to the decoded image, so the 2x2 size is only a
                // starting point.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (ImageConversion.LoadImage(tex, p.Media))
                {
                    viewer.ShowImage(tex);
                    // Release the decoded texture when the overlay closes.
                    viewer.gameObject.AddComponent<DestroyOnHide>().Target = tex;
                }
                else UnityEngine.Object.Destroy(tex);
            }
        }

        void SendComment()
        {
            FeedPost p = Feed.Find(detailId);
            // Trims the text and ignores blank input. The comment is not drawn here: the comment
            // count is part of the signature, so the next BuildDetail after Feed records it shows
            // the comment.
            if (p == null || commentInput == null) return;
            string t = commentInput.Value.Trim();
            if (t.Length == 0) return;
            Feed.Comment(p, t);
            commentInput.SetValue("");
        }
    }
}
