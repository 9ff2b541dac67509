/*
 * Runs the phone's messaging app as two pages under one root: a thread list and a conversation
 * view. OpenKey tells them apart, and int.MinValue means the list is showing. Build creates the
 * widgets once, and later calls only refill content. BuildConversation skips work when the open
 * thread, its message count and its newest message match the last drawing, so callers set
 * builtCount to -1 to force a redraw. Media bubbles still loading are recorded in pendingMedia and
 * demandLabels, which Tick polls to fill in textures, progress text and on-demand status.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    internal sealed class MessagesApp : PhoneApp
    {
        /// <summary>
        /// Thread key for the crew group chat; other threads are keyed by a player's client id cast
        /// to int.
        /// </summary>
        const int Crew = -1;

        internal override string Key { get { return "messages"; } }
        /// <summary>
        /// int.MinValue means no conversation is open; Back and both send paths test for it.
        /// </summary>
        internal int OpenKey { get; private set; } = int.MinValue;

        internal override int Badge { get { return PhoneChat.TotalUnread; } }

        RectTransform listPage, listContent, convPage;
        Text convTitle;
        ScrollRect convScroll;
        RectTransform convContent;
        PhoneTextField input;
        RectTransform suggestions;
        MediaViewer viewer;
        /// <summary>
        /// Media id of an on-demand video the user asked to open. 0 means none; Tick opens the
        /// viewer once the video arrives.
        /// </summary>
        int openWhenReady;
        /// <summary>
        /// Unscaled time at which Tick next refreshes the on-demand status labels, so they update
        /// at most every 0.2 s.
        /// </summary>
        float nextStatus;
        /// <summary>
        /// Thread key, message count and newest message last drawn. A builtCount of -1 can never
        /// match a real count, so it forces the next rebuild.
        /// </summary>
        int builtKey = int.MinValue;
        int builtCount = -1;
        ChatMessage builtLast;
        /// <summary>
        /// Bubbles still waiting for their image: media id, image target, progress label and play
        /// icon.
        /// </summary>
        readonly List<(int, RawImage, Text, Image)> pendingMedia = new List<(int, RawImage, Text, Image)>();
        /// <summary>
        /// On-demand status label of each video bubble in the open thread.
        /// </summary>
        readonly List<(int, Text)> demandLabels = new List<(int, Text)>();

        /// <summary>
        /// The conversation page stacks three parts: a message scroll area ending 66 units above
        /// the bottom, a 44-unit suggestion strip directly above the input bar, and the 66-unit
        /// input bar itself.
        /// </summary>
        protected override void Build()
        {
            listPage = UIK.Node(Root, "List");
            UIK.Fill(listPage, 0, 0, 0, 0);
            RectTransform t = UIK.Header(listPage, Title, out Text _, 54);
            UIK.Scroll(t, out listContent, 6, 12, 10);

            convPage = UIK.Node(Root, "Conversation");
            UIK.Fill(convPage, 0, 0, 0, 0);
            UIK.Fill(UIK.Box(convPage, "Bg", UIK.Bg).rectTransform, 0, 0, 0, 0);
            RectTransform header = UIK.Header(convPage, "", out convTitle, 54);
            RectTransform body = UIK.Node(header, "Messages");
            UIK.Fill(body, 0, 0, 0, 66);
            convScroll = UIK.Scroll(body, out convContent, 4, 10, 10);
            suggestions = UIK.Node(header, "Suggestions");
            UIK.BottomRow(suggestions, 66, 44);
            suggestions.gameObject.AddComponent<Image>().color = PhoneAssets.Hex("141922", 0.96f);
            suggestions.gameObject.SetActive(false);
            Image bar = UIK.Box(header, "InputBar", UIK.Card);
            UIK.BottomRow(bar.rectTransform, 0, 66);
            UIK.Place(UIK.IconBtn(bar.transform, "g_photo", UIK.Card2, UIK.Text, 24, PickMedia).transform, 10, 10, 46, 46);
            input = PhoneTextField.Create(bar.transform, Loc.Get("msg.placeholder"), 17, false);
            input.MaxLength = PhoneChat.MaxLength;
            UIK.Fill(input.transform, 64, 10, 64, 10);
            // Both submitting and the send button go through SendTyped, and every edit re-checks
            // mention suggestions.
            input.OnSubmit = _ => SendTyped();
            input.OnChanged = UpdateSuggestions;
            RectTransform send = UIK.IconBtn(bar.transform, "g_send", UIK.Blue, Color.white, 24, SendTyped).transform as RectTransform;
            // Pins the send button to the bar's top-right corner, mirroring the photo button's
            // 10-unit inset on the left.
            send.anchorMin = send.anchorMax = send.pivot = new Vector2(1, 1);
            send.anchoredPosition = new Vector2(-10, -10);
            send.sizeDelta = new Vector2(46, 46);

            viewer = MediaViewer.Create(Root);
            ShowList();
        }

        /// <summary>
        /// Does nothing before Build has run. The thread is marked read before drawing so the home
        /// badges refreshed at the end reflect it. Resetting builtCount forces a full redraw even
        /// when the same thread was drawn last.
        /// </summary>
        internal void OpenConversation(int key)
        {
            if (Root == null) return;
            OpenKey = key;
            PhoneChat.MarkRead(key);
            listPage.gameObject.SetActive(false);
            convPage.gameObject.SetActive(true);
            viewer.Hide();
            convTitle.text = PhoneChat.Title(key);
            suggestions.gameObject.SetActive(false);
            builtCount = -1;
            BuildConversation();
            UI.Home.RefreshBadges();
        }

        void ShowList()
        {
            OpenKey = int.MinValue;
            input?.Blur();
            listPage.gameObject.SetActive(true);
            convPage.gameObject.SetActive(false);
            viewer.Hide();
            BuildList();
        }

        /// <summary>
        /// Returns true when it handled back: it first closes the media viewer, then leaves an open
        /// conversation. Returning false lets the caller handle back itself.
        /// </summary>
        internal override bool Back()
        {
            if (viewer != null && viewer.Visible) { viewer.Hide(); return true; }
            if (OpenKey != int.MinValue) { ShowList(); return true; }
            return false;
        }

        internal override void OnShow()
        {
            // Reopening the app forces a full rebuild of the open thread and marks it read again.
            if (OpenKey != int.MinValue) { PhoneChat.MarkRead(OpenKey); builtCount = -1; BuildConversation(); }
            else BuildList();
        }

        internal override void OnHide()
        {
            input?.Blur();
            viewer?.Hide();
        }

        /// <summary>
        /// Unlike OnShow, this keeps builtCount, so the open thread is redrawn only if its message
        /// count or newest message changed.
        /// </summary>
        internal override void Refresh()
        {
            if (Root == null) return;
            if (OpenKey != int.MinValue) { PhoneChat.MarkRead(OpenKey); BuildConversation(); }
            else BuildList();
        }

        internal override void Tick()
        {
            if (Time.unscaledTime >= nextStatus)
            {
                nextStatus = Time.unscaledTime + 0.2f;
                foreach ((int id, Text label) in demandLabels)
                    if (label != null) label.text = MediaStore.OnDemandStatus(id);
            }
            // Once the requested entry has a Video, the viewer opens, but only if a conversation
            // is still open. A Gone entry drops the request. An id not yet in MediaStore.Chat
            // keeps waiting.
            if (openWhenReady != 0 && MediaStore.Chat.TryGetValue(openWhenReady, out MediaStore.ChatMedia ready))
            {
                if (ready.Video != null) { int id = openWhenReady; openWhenReady = 0; if (OpenKey != int.MinValue) OpenViewer(id); }
                else if (ready.Gone) openWhenReady = 0;
            }
            // Walks backwards so RemoveAt does not skip entries. A bubble whose RawImage has been
            // destroyed is dropped, because Unity's null check is true for destroyed objects.
            for (int i = pendingMedia.Count - 1; i >= 0; i--)
            {
                (int id, RawImage raw, Text loading, Image play) = pendingMedia[i];
                if (raw == null) { pendingMedia.RemoveAt(i); continue; }
                if (MediaStore.Chat.TryGetValue(id, out MediaStore.ChatMedia item) && item.Image != null)
                {
                    raw.texture = item.Image;
                    raw.color = Color.white;
                    if (loading != null) loading.text = "";
                    if (play != null) play.enabled = item.Kind == MediaKind.Video;
                    pendingMedia.RemoveAt(i);
                }
                else if (loading != null)
                {
                    // Progress is scaled to a whole percent; for example 0.456 becomes 46.
                    int percent = Mathf.RoundToInt(MediaStore.Progress(id) * 100f);
                    loading.text = Loc.Get("msg.loading", percent);
                }
            }
        }

        /// <summary>
        /// The crew chat comes first, then threads in PhoneChat.Order, then other players who have
        /// no thread yet. Contains keeps each key to one row.
        /// </summary>
        void BuildList()
        {
            UIK.ClearChildren(listContent);
            List<int> keys = new List<int> { Crew };
            foreach (int k in PhoneChat.Order) if (!keys.Contains(k)) keys.Add(k);
            foreach (PlayerControllerB p in OtherPlayers())
                if (!keys.Contains((int)p.playerClientId)) keys.Add((int)p.playerClientId);
            keys.Remove(Crew);
            keys.Insert(0, Crew);
            foreach (int key in keys)
            {
                List<ChatMessage> thread = PhoneChat.Get(key);
                ChatMessage last = thread.Count > 0 ? thread[thread.Count - 1] : null;
                string title = PhoneChat.Title(key);
                Button row = UIK.ItemBtn(listContent, title, 74, UIK.Card, 16, () => OpenConversation(key));
                // The crew row gets a "C" avatar in the accent colour and passes -1. Player rows
                // use their title and a per-player colour.
                UIK.Place(Avatar(row.transform, key == Crew ? "C" : title, 50,
                    key == Crew ? UIK.Accent : ColorFor(key), key == Crew ? -1 : key).rectTransform,
                    12, 12, 50, 50);
                UIK.Fill(UIK.Label(row.transform, title, 20, UIK.Text, TextAnchor.LowerLeft, FontStyle.Bold).rectTransform, 74, 6, 70, 38);
                // With no messages, the preview shows the crew subtitle or the empty text.
                // Otherwise it adds a prefix: "You: " for the reader's own messages, the sender's
                // name in the crew chat, and nothing in direct threads. Media with no text shows
                // the photo or video label.
                string preview = last == null
                    ? (key == Crew ? Loc.Get("msg.crewsub") : Loc.Get("msg.empty"))
                    : (last.Mine ? Loc.Get("you") + ": " : (key == Crew ? last.FromName + ": " : ""))
                        + (last.MediaId != 0 && string.IsNullOrEmpty(last.Text) ? MediaName(last.Kind) : last.Text);
                UIK.Fill(UIK.Label(row.transform, UIK.Clip(preview, 34), 16, UIK.Sub, TextAnchor.UpperLeft).rectTransform, 74, 40, 70, 4);
                if (last != null)
                    UIK.Fill(UIK.Label(row.transform, last.Time, 14, UIK.Sub, TextAnchor.UpperRight).rectTransform, 200, 10, 14, 40);
                int unread = PhoneChat.UnreadOf(key);
                if (unread > 0)
                {
                    Image badge = UIK.Circle(row.transform, "Unread", UIK.Blue);
                    RectTransform br = badge.rectTransform;
                    br.anchorMin = br.anchorMax = new Vector2(1, 0);
                    br.pivot = new Vector2(1, 0);
                    br.anchoredPosition = new Vector2(-14, 10);
                    br.sizeDelta = new Vector2(26, 26);
                    // Counts above 9 are shown as "9+" to fit the 26-unit badge.
                    UIK.Fill(UIK.Label(badge.transform, unread > 9 ? "9+" : unread.ToString(), 14, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);
                }
            }
        }

        static string MediaName(MediaKind kind)
        {
            return kind == MediaKind.Video ? Loc.Get("msg.video") : Loc.Get("msg.photo");
        }

        /// <summary>
        /// Returns early when the same thread with the same count and the same newest message is
        /// already drawn (at the 200-message cap a new message leaves the count). Otherwise it
        /// clears both tracking lists along with the bubbles, because their labels and images
        /// belong to the bubbles being removed.
        /// </summary>
        void BuildConversation()
        {
            List<ChatMessage> messages = PhoneChat.Get(OpenKey);
            ChatMessage last = messages.Count > 0 ? messages[messages.Count - 1] : null;
            if (builtKey == OpenKey && builtCount == messages.Count && builtLast == last) return;
            builtKey = OpenKey;
            builtCount = messages.Count;
            builtLast = last;
            pendingMedia.Clear();
            demandLabels.Clear();
            UIK.ClearChildren(convContent);
            if (messages.Count == 0)
            {
                UIK.Fill(UIK.Label(UIK.Item(convContent, "Empty", 80), Loc.Get("msg.empty"), 18, UIK.Sub, TextAnchor.MiddleCenter).rectTransform, 0, 0, 0, 0);
                return;
            }
            // Only the last 60 messages are drawn; with 75 messages, drawing starts at index 15.
            int start = Mathf.Max(0, messages.Count - 60);
            for (int i = start; i < messages.Count; i++) AddBubble(messages[i]);
            UIK.ScrollToBottom(convScroll);
        }

        /// <summary>
        /// Lays each bubble out by hand inside a holder. Own messages anchor top-right and others
        /// top-left. The holder's LayoutElement receives the total height so the scroll content can
        /// stack it.
        /// </summary>
        void AddBubble(ChatMessage m)
        {
            bool group = !m.Mine && OpenKey == Crew;
            RectTransform holder = UIK.Node(convContent, "Msg");
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            // Messages that mention the reader get an amber background and a warning outline. The
            // Mine check comes first, so the reader's own messages stay blue.
            Color bg = m.Mine ? UIK.Blue : m.MentionsMe ? PhoneAssets.Hex("4a3a12") : UIK.Card2;
            Image bubble = UIK.Box(holder, "Bubble", bg, 16);
            RectTransform b = bubble.rectTransform;
            if (m.MentionsMe)
            {
                Outline o = bubble.gameObject.AddComponent<Outline>();
                o.effectColor = UIK.Warn;
                o.effectDistance = new Vector2(2, -2);
            }
            float top = 0f;
            if (group)
            {
                Text name = UIK.Label(holder, m.FromName, 14, ColorFor(m.From), m.Mine ? TextAnchor.LowerRight : TextAnchor.LowerLeft, FontStyle.Bold);
                UIK.Row(name.rectTransform, 0, 18, 6, 6);
                top = 20f;
            }
            float width = 0f, height = 0f;
            // A media block is a fixed 190 units wide: a 174×284 image inset by 8, giving a height
            // of 300.
            if (m.MediaId != 0)
            {
                width = 190f;
                RawImage raw = UIK.Raw(bubble.transform, "Media");
                UIK.Place(raw.rectTransform, 8, 8, width - 16, 284);
                Button open = raw.gameObject.AddComponent<Button>();
                raw.raycastTarget = true;
                int mediaId = m.MediaId;
                open.onClick.AddListener(() => OpenViewer(mediaId));
                Image play = UIK.Icon(raw.transform, PhoneAssets.GetSprite("g_play"), new Color(1, 1, 1, 0.9f));
                UIK.Center(play.rectTransform, 0, 0, 56, 56);
                play.enabled = false;
                if (m.Kind == MediaKind.Video)
                {
                    Text demand = UIK.Label(raw.transform, MediaStore.OnDemandStatus(mediaId), 15, Color.white, TextAnchor.LowerCenter, FontStyle.Bold);
                    UIK.Fill(demand.rectTransform, 6, 6, 6, 12);
                    Shadow sh = demand.gameObject.AddComponent<Shadow>();
                    sh.effectColor = new Color(0, 0, 0, 0.9f);
                    sh.effectDistance = new Vector2(1, -1);
                    demandLabels.Add((mediaId, demand));
                }
                // A cached image is shown at once, with the play icon only for video. Otherwise a
                // dimmed placeholder at 0% is registered for Tick to fill in.
                if (MediaStore.Chat.TryGetValue(m.MediaId, out MediaStore.ChatMedia item) && item.Image != null)
                {
                    raw.texture = item.Image;
                    play.enabled = item.Kind == MediaKind.Video;
                }
                else
                {
                    raw.color = new Color(0, 0, 0, 0.35f);
                    Text loading = UIK.Label(raw.transform, Loc.Get("msg.loading", 0), 15, UIK.Text, TextAnchor.MiddleCenter);
                    UIK.Fill(loading.rectTransform, 8, 8, 8, 8);
                    pendingMedia.Add((m.MediaId, raw, loading, play));
                }
                height = 300f;
            }
            // Text is measured at most 246 wide and starts at 298 below media, or at 9 when there
            // is no media. For example, text measuring 100×24 alone gives width 126 and height
            // 9+24+10 = 43. The same text under media gives width 190 and height 298+24+10 = 332.
            if (!string.IsNullOrEmpty(m.Text))
            {
                Text text = UIK.Label(bubble.transform, m.Text, 19, m.Mine ? Color.white : UIK.Text, TextAnchor.UpperLeft);
                text.verticalOverflow = VerticalWrapMode.Overflow;
                Vector2 size = UIK.Measure(text, m.Text, 246);
                float textTop = height > 0 ? height - 2 : 9f;
                width = Mathf.Clamp(Mathf.Max(width, size.x + 26), 64, 270);
                UIK.Place(text.rectTransform, 12, textTop, width - 24, size.y + 4);
                height = textTop + size.y + 10;
            }
            width = Mathf.Min(width, 270);
            b.anchorMin = b.anchorMax = new Vector2(m.Mine ? 1 : 0, 1);
            b.pivot = new Vector2(m.Mine ? 1 : 0, 1);
            b.anchoredPosition = new Vector2(m.Mine ? -4 : 4, -top);
            b.sizeDelta = new Vector2(width, height);
            Text time = UIK.Label(holder, m.Time, 13, UIK.Sub, m.Mine ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
            UIK.Row(time.rectTransform, top + height + 2, 16, m.Mine ? 8f : 8f, 8f);
            // Adds the name line and 20 units for the timestamp; a group text-only bubble of
            // height 43 gives 20+43+20 = 83.
            float preferred = top + height + 20f;
            layout.preferredHeight = preferred;
            layout.minHeight = preferred;
        }

        /// <summary>
        /// Needs the preview image in the store. A loaded video or an image opens at once. An
        /// on-demand video is requested and remembered for Tick to open later. Otherwise nothing
        /// happens.
        /// </summary>
        void OpenViewer(int mediaId)
        {
            if (!MediaStore.Chat.TryGetValue(mediaId, out MediaStore.ChatMedia item) || item.Image == null) return;
            if (item.Kind == MediaKind.Video)
            {
                if (item.Video != null) viewer.ShowVideo(item.Video, item.Image);
                else if (item.OnDemand) { MediaStore.Request(mediaId); openWhenReady = mediaId; }
            }
            else viewer.ShowImage(item.Image);
        }

        /// <summary>
        /// Whitespace-only input is ignored. BuildConversation redraws only if the thread's message
        /// count has changed after sending.
        /// </summary>
        void SendTyped()
        {
            if (OpenKey == int.MinValue || input == null) return;
            string text = input.Value.Trim();
            if (text.Length == 0) return;
            PhoneChat.Send(OpenKey, text);
            input.SetValue("");
            suggestions.gameObject.SetActive(false);
            BuildConversation();
        }

        /// <summary>
        /// The thread is captured now because OpenKey can change while the gallery is showing. Both
        /// callbacks return to this app and reopen that thread. A media id of 0 from
        /// MediaStore.Send means the send failed, and a toast is shown instead of posting a
        /// message.
        /// </summary>
        void PickMedia()
        {
            if (OpenKey == int.MinValue) return;
            int thread = OpenKey;
            GalleryApp gallery = UI.App<GalleryApp>();
            gallery.StartPick(Loc.Get("msg.pick"), item =>
            {
                UI.Show(this);
                OpenConversation(thread);
                int mediaId = MediaStore.Send(item, thread);
                if (mediaId != 0) { PhoneChat.Send(thread, "", mediaId, item.Kind); builtCount = -1; BuildConversation(); }
                else UI.Toast(Loc.Get("msg.failed"));
            }, () => { UI.Show(this); OpenConversation(thread); });
            UI.Show(gallery);
        }

        /// <summary>
        /// Chips appear only while the last word starts with "@". A bare "@" lists every name, and
        /// otherwise names are matched by case-insensitive prefix. Chip width is name length × 11 +
        /// 30, clamped to 70–170; for a 5-letter name the chip is 85 wide, so the next chip starts
        /// at x 99. Adding stops before a chip would pass 388.
        /// </summary>
        void UpdateSuggestions(string value)
        {
            UIK.ClearChildren(suggestions);
            string last = LastWord(value);
            if (last == null || !last.StartsWith("@"))
            {
                suggestions.gameObject.SetActive(false);
                return;
            }
            string partial = last.Substring(1);
            List<string> names = PhoneChat.MentionNames();
            float x = 8;
            int shown = 0;
            foreach (string name in names)
            {
                if (partial.Length > 0 && !name.StartsWith(partial, StringComparison.OrdinalIgnoreCase)) continue;
                float w = Mathf.Clamp(name.Length * 11f + 30f, 70f, 170f);
                if (x + w > 388f) break;
                Button b = UIK.TextBtn(suggestions, "@" + UIK.Clip(name, 14), 16, UIK.Card2, UIK.Warn, 14, () => InsertMention(name));
                UIK.Place(b.transform, x, 6, w, 32);
                x += w + 6;
                shown++;
            }
            suggestions.gameObject.SetActive(shown > 0);
        }

        static string LastWord(string s)
        {
            if (string.IsNullOrEmpty(s) || s.EndsWith(" ")) return null;
            int i = s.LastIndexOf(' ');
            return i < 0 ? s : s.Substring(i + 1);
        }

        void InsertMention(string name)
        {
            string value = input.Value;
            int i = value.LastIndexOf(' ');
            string head = i < 0 ? "" : value.Substring(0, i + 1);
            input.SetValue(head + "@" + name + " ");
            input.Focus();
            suggestions.gameObject.SetActive(false);
        }
    }
}
