/*
 * Shows the saved media from MediaStore.Gallery as a grid of thumbnails, with a full-screen
 * MediaViewer and a list of people to send to, all built once under Root. The grid is rebuilt when
 * forced or when the gallery's item count changes. Thumbnails that are not cached yet are queued
 * and then decoded one per Tick. Tapping a cell either opens the viewer or, after StartPick, hands
 * the item to the pick callback. The viewer's toolbar actions all work on the viewing field and do
 * nothing while it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    /// Phone photo gallery with a full screen viewer.
    internal sealed class GalleryApp : PhoneApp
    {
        private RectTransform gridPage, sendPage;
        private Text gridTitle;
        private RectTransform gridContent, sendContent;
        private MediaViewer viewer;
        private Text viewerInfo;
        /// <summary>
        /// Full-size photo loaded for the viewer. It is owned here and destroyed by CloseViewer,
        /// and stays null for videos and after a failed load.
        /// </summary>
        private Texture2D viewerTex;
        /// <summary>
        /// Item open in the viewer, or null when the viewer is closed. The send, post, profile and
        /// delete actions read it.
        /// </summary>
        private MediaStore.Item viewing;
        /// <summary>
        /// Maximum number of cells the grid builds. The More button raises it by 24.
        /// </summary>
        private int limit = 24;
        /// <summary>
        /// Cells whose thumbnail was not cached at build time. Tick drains the list, and every
        /// rebuild clears it so the new cells are queued afresh.
        /// </summary>
        private readonly List<(MediaStore.Item item, RawImage img, Text dur)> pendingThumbs = new List<(MediaStore.Item, RawImage, Text)>();
        /// <summary>
        /// Item count the grid was last built for. The value -1 never matches a real count, so the
        /// next unforced BuildGrid always rebuilds.
        /// </summary>
        private int builtCount = -1;

        // Pick mode: a tapped item is handed to the callback instead of opening the viewer.
        private Action<MediaStore.Item> pickCallback;
        private Action pickCancel;
        /// <summary>
        /// Replaces the grid header while pick mode is active.
        /// </summary>
        private string pickTitle;

        internal override string Key { get { return "gallery"; } }

        protected override void Build()
        {
            gridPage = UIK.Node(Root, "Grid"); UIK.Fill(gridPage);
            Text t;
            RectTransform head = UIK.Header(gridPage, Title, out gridTitle);
            UIK.Scroll(head, out gridContent);

            // Unity draws later siblings on top, so the viewer is created after the grid to cover
            // it.
            viewer = MediaViewer.Create(Root);
            Image info = UIK.Box(viewer.transform, "Info", new Color(0f, 0f, 0f, 0.6f));
            UIK.Row(info.rectTransform, 0f, 44f, 0f, 56f);
            viewerInfo = UIK.Label(info.transform, "", 16, Color.white, TextAnchor.MiddleLeft);
            UIK.Fill(viewerInfo.rectTransform, 14f, 0f, 6f, 0f);
            RectTransform bar = viewer.Toolbar;
            // The four 50-pixel toolbar buttons sit 84 pixels apart, at -126, -42, 42 and 126,
            // centred on the bar.
            UIK.Center((RectTransform)UIK.IconBtn(bar, "g_send", UIK.Blue, Color.white, 24f, ShowSend).transform, -126f, 0f, 50f, 50f);
            UIK.Center((RectTransform)UIK.IconBtn(bar, "g_plus", PhoneAssets.Hex("e14b7d"), Color.white, 24f, PostToFeed).transform, -42f, 0f, 50f, 50f);
            // UseAsProfilePicture needs the item itself, and viewing may already be null when this
            // button is tapped.
            UIK.Center((RectTransform)UIK.IconBtn(bar, "g_contacts", UIK.Card2, Color.white, 24f, () =>
            {
                if (viewing != null)
                    UseAsProfilePicture(viewing);
            }).transform, 42f, 0f, 50f, 50f);
            UIK.Center((RectTransform)UIK.IconBtn(bar, "g_trash", UIK.Danger, Color.white, 24f, AskDelete).transform, 126f, 0f, 50f, 50f);

            // Created last so it draws above both the grid and the viewer.
            sendPage = UIK.Node(Root, "Send"); UIK.Fill(sendPage);
            UIK.Fill(UIK.Box(sendPage, "Bg", UIK.Bg).rectTransform);
            RectTransform sh = UIK.Header(sendPage, Loc.Get("gal.sendto"), out t);
            UIK.Scroll(sh, out sendContent);
            sendPage.gameObject.SetActive(false);

            // Called last because ShowGrid touches the viewer, the send page and the grid content.
            ShowGrid();
        }

        internal void StartPick(string title, Action<MediaStore.Item> onPick, Action onCancel)
        {
            pickCallback = onPick;
            pickCancel = onCancel;
            pickTitle = title;
            // Resetting the count makes the next build pick up pickTitle even when the number of
            // items has not changed.
            builtCount = -1;
        }

        internal override void OnShow()
        {
            MediaStore.ScanIfNeeded();
            // In pick mode, or with nothing open, a fresh grid is shown. Otherwise the open viewer
            // stays up and the grid is rebuilt behind it.
            if (pickCallback != null || viewing == null) ShowGrid();
            else BuildGrid(true);
        }

        internal override void OnHide()
        {
            // Pick state is dropped without calling pickCancel, so leaving the app ends a pick
            // silently.
            pickCallback = null;
            pickCancel = null;
            CloseViewer();
            if (sendPage != null) sendPage.gameObject.SetActive(false);
        }

        internal override bool Back()
        {
            // Each Back closes only the topmost layer: first the send page, then the viewer, then
            // pick mode. It returns false when there is nothing left to close.
            if (sendPage.gameObject.activeSelf) { sendPage.gameObject.SetActive(false); return true; }
            if (viewer.Visible) { ShowGrid(); return true; }
            // Both callbacks are cleared before the cancel runs, so the cancel can start a new
            // pick. Without a cancel callback the home screen is shown.
            if (pickCallback != null) { var c = pickCancel; pickCallback = null; pickCancel = null; if (c != null) c(); else UI.Show(UI.Home); return true; }
            return false;
        }

        internal override void Refresh()
        {
            // An unforced build, so it only rebuilds when the count changed. For example, 10 built
            // items plus one received photo gives 11, which is not 10, so the grid rebuilds.
            if (gridPage != null && !viewer.Visible) BuildGrid(false);
        }

        internal override void Tick()
        {
            // One decode per frame rather than 24 at once, so opening the page doesn't hitch.
            while (pendingThumbs.Count > 0)
            {
                var (item, img, dur) = pendingThumbs[0];
                pendingThumbs.RemoveAt(0);
                // Unity's == reports destroyed images as null. Entries for cells removed by a
                // rebuild are skipped here without using up the frame's single decode.
                if (img == null) continue;
                Texture2D tex = MediaStore.Thumb(item);
                if (tex != null) { img.texture = tex; img.color = Color.white; }
                // The duration is filled in here for videos whose length was not known when the
                // cell was built.
                if (dur != null && item.Duration > 0f) dur.text = UIK.Duration(item.Duration);
                return;
            }
        }

        private void ShowGrid()
        {
            CloseViewer();
            gridPage.gameObject.SetActive(true);
            sendPage.gameObject.SetActive(false);
            BuildGrid(true);
        }

        private void CloseViewer()
        {
            if (viewer != null && viewer.Visible) viewer.Hide();
            // A new texture is loaded each time the viewer opens, so the previous one is destroyed
            // here.
            if (viewerTex != null) { UnityEngine.Object.Destroy(viewerTex); viewerTex = null; }
            viewing = null;
        }

        private void BuildGrid(bool force)
        {
            List<MediaStore.Item> items = MediaStore.Gallery;
            if (!force && builtCount == items.Count) return;
            builtCount = items.Count;
            gridTitle.text = pickCallback != null ? pickTitle : Title + "  (" + items.Count + ")";
            // The queue is cleared before the old cells are destroyed, so Tick never decodes for
            // cells that no longer exist.
            pendingThumbs.Clear();
            UIK.ClearChildren(gridContent);

            if (items.Count == 0)
            {
                UIK.Fill(UIK.Label(UIK.Item(gridContent, "Empty", 160f), Loc.Get("gal.empty"), 19, UIK.Sub, TextAnchor.MiddleCenter).rectTransform, 10f, 0f, 10f, 0f);
                // The empty grid shows the storage folder path under the empty message.
                UIK.Fill(UIK.Label(UIK.Item(gridContent, "Folder", 40f), MediaStore.Folder, 13, UIK.Sub, TextAnchor.MiddleCenter).rectTransform, 10f, 0f, 10f, 0f);
                return;
            }

            const int cols = 3;
            const float gap = 6f;
            // Portrait cells: 120 wide and 120 × 16 / 9 ≈ 213.3 high.
            const float w = 120f, h = w * 16f / 9f;
            int count = Mathf.Min(limit, items.Count);
            // One row per three items. With 30 items and a limit of 24, count is 24, giving 8 full
            // rows at i = 0, 3, … 21, plus a More button.
            for (int i = 0; i < count; i += cols)
            {
                RectTransform row = UIK.Item(gridContent, "Row", h);
                // The last row may be partial. With a count of 7, the row at i = 6 gets only k =
                // 0.
                for (int k = 0; k < cols && i + k < count; k++)
                {
                    // A fresh local for each cell, so each click lambda captures its own item.
                    MediaStore.Item it = items[i + k];
                    Button cell = UIK.Btn(row, "Cell", UIK.Card2, 8, () => OnCell(it));
                    // Cells are laid out left to right at x = k × 126.
                    UIK.Place((RectTransform)cell.transform, k * (w + gap), 0f, w, h);
                    RawImage img = UIK.Raw(cell.transform, "Img", it.Thumb);
                    UIK.Fill(img.rectTransform, 2f, 2f, 2f, 2f);
                    Text durText = null;
                    if (it.Kind == MediaKind.Video)
                    {
                        UIK.Center(UIK.Icon(cell.transform, PhoneAssets.GetSprite("g_play"), new Color(1f, 1f, 1f, 0.85f)).rectTransform, 0f, 0f, 40f, 40f);
                        Image dur = UIK.Box(cell.transform, "Dur", new Color(0f, 0f, 0f, 0.6f), 6);
                        RectTransform dr = dur.rectTransform;
                        // The duration badge is anchored and pivoted to the bottom-right corner,
                        // then inset 6 pixels.
                        dr.anchorMax = dr.anchorMin = new Vector2(1f, 0f);
                        dr.pivot = new Vector2(1f, 0f);
                        dr.anchoredPosition = new Vector2(-6f, 6f);
                        dr.sizeDelta = new Vector2(52f, 22f);
                        durText = UIK.Label(dur.transform, it.Duration > 0f ? UIK.Duration(it.Duration) : "", 13, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
                        UIK.Fill(durText.rectTransform, 0f, 0f, 0f, 0f);
                    }
                    // A grey placeholder stays until Tick sets the decoded thumbnail and turns the
                    // tint white.
                    if (it.Thumb == null) { img.color = new Color(0.2f, 0.22f, 0.26f); pendingThumbs.Add((it, img, durText)); }
                    if (it.Received)
                    {
                        Image tag = UIK.Box(cell.transform, "Tag", new Color(0f, 0f, 0f, 0.6f), 6);
                        UIK.Place(tag.rectTransform, 6f, 6f, 24f, 20f);
                        UIK.Fill(UIK.Icon(tag.transform, PhoneAssets.GetSprite("g_send"), Color.white).rectTransform, 3f, 2f, 3f, 2f);
                    }
                }
            }

            if (items.Count > limit)
            {
                // Raising the limit forces a full rebuild, which recreates every cell, including
                // those already shown.
                Button more = UIK.ItemBtn(gridContent, "More", 50f, UIK.Card2, 14, () => { limit += 24; BuildGrid(true); });
                UIK.Fill(UIK.Label(more.transform, Loc.Get("gal.more"), 18, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);
            }
        }

        private void OnCell(MediaStore.Item item)
        {
            if (pickCallback != null)
            {
                Action<MediaStore.Item> cb = pickCallback;
                // Pick state is cleared before the callback runs, so a tap completes the pick only
                // once.
                pickCallback = null;
                pickCancel = null;
                cb(item);
                return;
            }
            OpenViewer(item);
        }

        private void OpenViewer(MediaStore.Item item)
        {
            if (item == null) return;
            // Releases the previous photo texture and clears the previous item before the new one
            // is set.
            CloseViewer();
            viewing = item;
            sendPage.gameObject.SetActive(false);

            if (item.Kind == MediaKind.Video)
            {
                byte[] data = MediaStore.LoadBytes(item);
                // If the video fails to load or play, a toast is shown, but viewing stays set to
                // the item.
                if (data == null || !viewer.ShowVideo(data, MediaStore.Thumb(item))) UI.Toast(Loc.Get("msg.failed"));
            }
            else
            {
                viewerTex = MediaStore.LoadPhoto(item);
                // Falls back to the cached thumbnail when the full photo fails to load.
                viewer.ShowImage(viewerTex != null ? viewerTex : item.Thumb);
            }
            // Shows the time as day.month and then hours:minutes.
            string when = item.Time.ToString("dd.MM. HH:mm");
            viewerInfo.text = item.Received ? Loc.Get("gal.from", SenderOf(item)) + " · " + when : when;
        }

        // File names carry the sender ("LC_<sender>_<date>_<time>.jpg").
        private static string SenderOf(MediaStore.Item item)
        {
            // Trace: for "LC_crew_mate_20…", removing "LC_" gives "crew_mate_20…". The first "_20"
            // cuts it to "crew_mate", and replacing underscores gives "crew mate". The j > 0 check
            // keeps a name that starts with "_20" whole.
            string n = Path.GetFileNameWithoutExtension(item.Path);
            if (n.StartsWith("LC_")) n = n.Substring(3);
            int j = n.IndexOf("_20", StringComparison.Ordinal);
            if (j > 0) n = n.Substring(0, j);
            return n.Replace('_', ' ');
        }

        internal static void UseAsProfilePicture(MediaStore.Item item)
        {
            if (item == null) return;
            // Videos use only their thumbnail. Photos load the full image, which is used once and
            // released in the finally block, even if SetPhoto throws.
            Texture2D loaded = item.Kind == MediaKind.Video ? null : MediaStore.LoadPhoto(item);
            try
            {
                Texture src = loaded != null ? loaded : MediaStore.Thumb(item);
                bool ok = src != null && ProfilePics.SetPhoto(src);
                // The ?. call skips the toast when there is no PhoneUI instance.
                PhoneUI.Instance?.Toast(Loc.Get(ok ? "set.avatar.set" : "msg.failed"));
                if (ok) PhoneSession.Play2D(PhoneSynth.Click, 0.5f);
            }
            finally
            {
                if (loaded != null) UnityEngine.Object.Destroy(loaded);
            }
        }

        private void AskDelete()
        {
            // The item is captured now, so the confirm deletes the item that was open when
            // deletion was asked.
            MediaStore.Item it = viewing;
            if (it == null) return;
            UI.Confirm(Loc.Get("gal.deleteq"), Loc.Get("gal.delete"), () => { CloseViewer(); MediaStore.Delete(it); ShowGrid(); });
        }

        private void PostToFeed()
        {
            MediaStore.Item it = viewing;
            if (it == null) return;
            // The item was captured first, because closing the viewer sets viewing to null before
            // the feed composer gets it.
            CloseViewer();
            FeedApp feed = UI.App<FeedApp>();
            UI.Show(feed);
            feed.StartCompose(it);
        }

        // ------------------------------------------------------------------ send to a contact

        private void ShowSend()
        {
            if (viewing == null) return;
            sendPage.gameObject.SetActive(true);
            // Moves the page above the viewer, which was opened after the page was created.
            sendPage.SetAsLastSibling();
            // The list is rebuilt on every open, so it reflects the players present at that
            // moment. Key -1 stands for the whole crew.
            UIK.ClearChildren(sendContent);
            AddTarget(-1, Loc.Get("msg.crew"), Loc.Get("msg.crewsub"), UIK.Accent);
            foreach (PlayerControllerB p in OtherPlayers())
                AddTarget((int)p.playerClientId, p.playerUsername, p.isPlayerDead ? Loc.Get("phone.dead") : "", ColorFor((int)p.playerClientId));
        }

        private void AddTarget(int key, string name, string sub, Color c)
        {
            var b = UIK.ItemBtn(sendContent, name, 66f, UIK.Card, 16, () => SendTo(key));
            UIK.Place(Avatar(b.transform, key == -1 ? "C" : name, 44f, c, key).rectTransform, 12f, 11f, 44f, 44f);
            // Without a subtitle the name is centred vertically. With one, the name sits in the
            // upper part and the subtitle goes below it.
            UIK.Fill(UIK.Label(b.transform, name, 20, UIK.Text, string.IsNullOrEmpty(sub) ? TextAnchor.MiddleLeft : TextAnchor.LowerLeft, FontStyle.Bold).rectTransform, 68f, 4f, 12f, string.IsNullOrEmpty(sub) ? 4f : 32f);
            if (!string.IsNullOrEmpty(sub))
                UIK.Fill(UIK.Label(b.transform, sub, 15, UIK.Sub, TextAnchor.UpperLeft).rectTransform, 68f, 36f, 12f, 4f);
        }

        private void SendTo(int key)
        {
            MediaStore.Item it = viewing;
            if (it == null) return;
            // A nonzero id means the send succeeded. The id is then posted to the chat as a
            // message with empty text and the item's kind.
            int id = MediaStore.Send(it, key);
            if (id != 0) { PhoneChat.Send(key, "", id, it.Kind); UI.Toast(Loc.Get("gal.sent")); }
            else UI.Toast(Loc.Get("msg.failed"));
            // The send page closes whether or not the send worked, and the viewer stays open
            // underneath.
            sendPage.gameObject.SetActive(false);
        }
    }
}
