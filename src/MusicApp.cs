/*
 * Runs the music app: Build lays out a now-playing panel and a scrolling library list once, and
 * Tick repaints both each frame while the app is visible. Taps, the transport buttons and the
 * repeat button go through Play, Pause, Step and ToggleRepeat, which drive MyPhone and the shared
 * repeat setting. Pause records a resume key and offset from the local avatar's music source, and
 * TogglePlay uses them to restart that track from the same point; Play clears them. lastKey keeps
 * the last selection while nothing plays. Row highlights and the repeat button are cached and
 * repainted only when their state changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    /// <summary>
    /// The music app: plays the tracks of the library, with previous, play/pause, next and repeat.
    /// </summary>
    internal sealed class MusicApp : PhoneApp
    {
        /// <summary>
        /// Header label; BuildList appends the track count to it.
        /// </summary>
        Text headerTitle;

        // Now playing
        Text titleText, sourceText, timeText;
        Image playIcon, repeatBg, repeatIcon;
        /// <summary>
        /// The repeat state ShowRepeat last painted; Tick compares it with the config value so a
        /// change made elsewhere still repaints the button.
        /// </summary>
        bool shownRepeat;
        Image progressFill, coverBg;
        /// <summary>
        /// The cover box, which Tick scales to make it pulse.
        /// </summary>
        RectTransform cover;

        // Library
        RectTransform listContent;
        ScrollRect listScroll;
        Text emptyText;
        /// <summary>
        /// One entry per library track, in library order; BuildList throws away and recreates the
        /// whole list.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// -1 marks no list built yet; Tick rebuilds whenever this differs from
        /// MusicLibrary.Version.
        /// </summary>
        int builtVersion = -1;
        /// <summary>
        /// A non-null sentinel, so Tick's comparison with MyPhone.MusicKey fails even when that key
        /// is null, and a Highlight follows.
        /// </summary>
        string shownKey = "\0";
        bool shownPlaying;

        /// <summary>The last track picked, so play continues from it later.</summary>
        string lastKey;
        /// <summary>A pause remembers where, so the same track resumes instead of restarting.</summary>
        string resumeKey;
        /// <summary>
        /// Seconds into the clip; only read while resumeKey matches the track being shown or
        /// played.
        /// </summary>
        float resumeTime;

        internal override string Key => "music";

        /// <summary>
        /// Called once from EnsureBuilt, after Root exists; ShowRepeat needs repeatBg and
        /// repeatIcon assigned first.
        /// </summary>
        protected override void Build()
        {
            var body = Header(Title, out headerTitle);

            // --- Now playing ---
            var panel = UIK.Box(body, "NowPlaying", UIK.Card, 18);
            UIK.Row(panel.rectTransform, 10, 214, 12, 12);

            coverBg = UIK.Box(panel.transform, "Cover", PhoneAssets.Hex("2a3550"), 16);
            cover = coverBg.rectTransform;
            UIK.Place(cover, 14, 14, 92, 92);
            // With the pivot in the middle and the position at 60,-60 (14 plus half of 92), the
            // box sits in its placed spot and Tick's pulse scales it about its centre.
            cover.pivot = new Vector2(0.5f, 0.5f);
            cover.anchoredPosition = new Vector2(60, -60);
            var note = UIK.Icon(coverBg.transform, PhoneAssets.GetSprite("icon_music"), Color.white);
            UIK.Fill(note.rectTransform, 12, 12, 12, 12);

            titleText = UIK.Label(panel.transform, "", 20, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Place(titleText.rectTransform, 120, 16, 238, 52);
            titleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            titleText.verticalOverflow = VerticalWrapMode.Truncate;

            sourceText = UIK.Label(panel.transform, "", 15, UIK.Sub);
            UIK.Place(sourceText.rectTransform, 120, 72, 238, 22);

            // Progress bar
            var track = UIK.Box(panel.transform, "Progress", UIK.Card2, 3);
            UIK.Row(track.rectTransform, 120, 6, 14, 14);
            var fill = UIK.Box(track.transform, "Fill", UIK.Blue, 3);
            var frt = fill.rectTransform;
            // The fill starts at the left edge with zero width; Tick sets anchorMax.x to the
            // played ratio, so 0.25 fills a quarter of the bar.
            frt.anchorMin = Vector2.zero; frt.anchorMax = new Vector2(0, 1);
            frt.offsetMin = frt.offsetMax = Vector2.zero;
            progressFill = fill;
            timeText = UIK.Label(panel.transform, "", 14, UIK.Sub, TextAnchor.UpperRight);
            UIK.Row(timeText.rectTransform, 130, 20, 14, 14);

            // Transport: previous, play/pause, next
            var prev = UIK.IconBtn(panel.transform, "g_prev", UIK.Card2, UIK.Text, 22, () => Step(-1));
            UIK.Center(prev.transform, -78, -70, 48, 48);

            var play = UIK.Btn(panel.transform, "Play", UIK.Blue, 0, TogglePlay);
            UIK.Center(play.transform, 0, -70, 60, 60);
            playIcon = UIK.Icon(play.transform, PhoneAssets.GetSprite("g_play"), Color.white);
            UIK.Center(playIcon.rectTransform, 0, 0, 28, 28);

            var next = UIK.IconBtn(panel.transform, "g_next", UIK.Card2, UIK.Text, 22, () => Step(1));
            UIK.Center(next.transform, 78, -70, 48, 48);

            // Repeat: the same tune over again until told otherwise
            var repeat = UIK.Btn(panel.transform, "Repeat", UIK.Card2, 0, ToggleRepeat);
            UIK.Center(repeat.transform, 146, -70, 44, 44);
            repeatBg = repeat.GetComponent<Image>();
            repeatIcon = UIK.Icon(repeat.transform, PhoneAssets.GetSprite("g_repeat"), UIK.Sub);
            UIK.Center(repeatIcon.rectTransform, 0, 0, 24, 24);
            // Paints the button from the current config value.
            ShowRepeat();

            // --- Library ---
            var hint = UIK.Label(body, Loc.Get("music.hint"), 14, UIK.Warn, TextAnchor.MiddleCenter);
            UIK.Row(hint.rectTransform, 230, 30, 16, 16);

            // The library is its own clipping window, so the list can scroll through a folder
            // of any size without running out of room above the bottom of the screen.
            var viewport = UIK.Node(body, "List");
            UIK.Fill(viewport, 0, 264, 0, 0);
            listScroll = UIK.Scroll(viewport, out listContent, 6, 12, 10);

            emptyText = UIK.Label(viewport, Loc.Get("music.none"), 18, UIK.Sub, TextAnchor.MiddleCenter);
            UIK.Row(emptyText.rectTransform, 30, 40, 16, 16);
            // Hidden until BuildList finds no tracks.
            emptyText.gameObject.SetActive(false);
        }

        internal override void OnShow()
        {
            // Refreshes with true on each show, while Tick refreshes every frame without it;
            // BuildList then rebuilds even if the version has not changed.
            MusicLibrary.Refresh(true);
            BuildList();
        }

        void BuildList()
        {
            // Recorded first so the next Tick does not rebuild again.
            builtVersion = MusicLibrary.Version;
            UIK.ClearChildren(listContent);
            rows.Clear();
            // Forces the next Tick to highlight the new rows.
            shownKey = "\0";

            var tracks = MusicLibrary.Tracks;
            // With 12 tracks the header reads the title, a dot and 12; with none, only the title.
            headerTitle.text = tracks.Count > 0 ? $"{Title}  ·  {tracks.Count}" : Title;
            emptyText.gameObject.SetActive(tracks.Count == 0);

            for (int i = 0; i < tracks.Count; i++)
            {
                var t = tracks[i];
                // Each button's closure captures its own key.
                string key = t.Key;
                var btn = UIK.ItemBtn(listContent, key, 56, UIK.Card, 14, () => Tap(key));
                var row = new Row { Key = key, Bg = btn.GetComponent<Image>() };

                // The number goes while a tune plays, leaving just its note.
                row.Num = UIK.Label(btn.transform, (i + 1).ToString(), 15, UIK.Sub, TextAnchor.MiddleCenter);
                // The number and the playing icon share this left slot; Highlight shows one or the
                // other.
                UIK.Place(row.Num.rectTransform, 6, 0, 40, 56);

                row.Playing = UIK.Icon(btn.transform, PhoneAssets.GetSprite("g_play"), UIK.Blue);
                UIK.Place(row.Playing.rectTransform, 15, 17, 22, 22);
                row.Playing.enabled = false;

                // Long titles go through UIK.Clip with a limit of 32.
                row.Title = UIK.Label(btn.transform, UIK.Clip(t.Title, 32), 17, UIK.Text, TextAnchor.LowerLeft, FontStyle.Bold);
                UIK.Fill(row.Title.rectTransform, 50, 4, 12, 26);

                var source = UIK.Label(btn.transform, MusicLibrary.SourceText(t), 13, UIK.Sub, TextAnchor.UpperLeft);
                UIK.Fill(source.rectTransform, 50, 32, 12, 4);

                rows.Add(row);
            }
        }

        /// <summary>Marks the playing track, and puts the others' numbers back.</summary>
        void Highlight(string current, bool playing)
        {
            // Cached so Tick calls this only when the playing key or state changes.
            shownKey = current;
            shownPlaying = playing;

            foreach (var r in rows)
            {
                // A null key marks no row, and every row gets its number back.
                bool on = current != null && r.Key == current;
                r.Bg.color = on ? UIK.Card2 : UIK.Card;
                r.Num.enabled = !on;
                r.Playing.enabled = on;
                r.Playing.sprite = PhoneAssets.GetSprite(playing ? "g_play" : "g_pause");
                r.Title.color = on ? UIK.Blue : UIK.Text;
            }
        }

        void Tap(string key)
        {
            // Tapping the track already playing pauses it; any other track starts from zero.
            if (MyPhone.MusicKey == key) { Pause(); return; }
            Play(key, 0);
        }

        void Play(string key, float time)
        {
            // Null or empty keys are ignored, leaving lastKey and any resume point as they were.
            if (string.IsNullOrEmpty(key)) return;

            lastKey = key;
            // A new play replaces any earlier pause position.
            resumeKey = null;
            MyPhone.PlayMusic(key, time);
        }

        void Pause()
        {
            // Remember where we stopped, but only when there's a track to come back to.
            var src = MySource;
            // Without a playing key or a loaded clip, the previous resume point is kept.
            if (MyPhone.MusicKey != null && src != null && src.clip != null)
            {
                resumeKey = MyPhone.MusicKey;
                resumeTime = src.time;
            }

            // Stops playback even when no position was recorded.
            MyPhone.StopMusic();
        }

        void TogglePlay()
        {
            if (MyPhone.MusicKey != null) { Pause(); return; }

            // Nothing is playing: the last track, else the first; null only for an empty library.
            string key = lastKey ?? FirstKey;
            if (key == null) return;

            // If track A was paused at 42.5 s, it restarts at 42.5 s; any other key starts at
            // zero.
            Play(key, key == resumeKey ? resumeTime : 0);
        }

        void Step(int dir)
        {
            // Steps from the playing track, else the last one picked; with neither it starts at
            // the first track.
            string current = MyPhone.MusicKey ?? lastKey;
            string next = current == null ? FirstKey : MusicLibrary.Step(current, dir);
            // A null neighbour from MusicLibrary.Step leaves playback alone.
            if (next != null) Play(next, 0);
        }

        void ToggleRepeat()
        {
            // Flips the shared setting that Tick also watches.
            bool on = !PhoneConfig.MusicRepeat.Value;
            PhoneConfig.MusicRepeat.Value = on;
            PhoneSession.Play2D(PhoneSynth.Click, 0.5f);
            UI.Toast(Loc.Get(on ? "music.repeat.on" : "music.repeat.off"));
            ShowRepeat();
        }

        void ShowRepeat()
        {
            shownRepeat = PhoneConfig.MusicRepeat.Value;

            if (repeatBg != null) repeatBg.color = shownRepeat ? UIK.Blue : UIK.Card2;
            if (repeatIcon != null) repeatIcon.color = shownRepeat ? Color.white : UIK.Sub;
        }

        /// <summary>
        /// Null when the library is empty.
        /// </summary>
        static string FirstKey => MusicLibrary.Tracks.Count > 0 ? MusicLibrary.Tracks[0].Key : null;

        static AudioSource MySource
        {
            get
            {
                // The local player's avatar; without one there is no source, and callers then show
                // no live position.
                var avatar = PhoneAvatar.For(MyPhone.Me);
                return avatar != null ? avatar.MusicSource : null;
            }
        }

        internal override void Tick()
        {
            // Unforced refresh every frame; the list is rebuilt only when the library version
            // moves.
            MusicLibrary.Refresh();
            if (builtVersion != MusicLibrary.Version) BuildList();

            string current = MyPhone.MusicKey;
            // lastKey follows whatever plays, including tracks started outside this app.
            if (current != null) lastKey = current;

            string showing = lastKey ?? FirstKey;
            var track = showing != null ? MusicLibrary.Find(showing) : null;
            bool playing = MyPhone.MusicPlaying;

            if (showing == null)
            {
                titleText.text = MusicLibrary.Tracks.Count == 0 ? Loc.Get("music.none") : Loc.Get("music.pick");
                sourceText.text = "";
            }
            else
            {
                // A key missing from the library still gets a name from MusicLibrary.Pretty.
                titleText.text = track != null ? track.Title : MusicLibrary.Pretty(showing);
                string src = track != null ? MusicLibrary.SourceText(track) : "";
                string state = current != null ? Loc.Get("music.playing") : Loc.Get("music.stopped");
                // The state word stands alone when there is no source text, and otherwise follows
                // it after a dot.
                sourceText.text = string.IsNullOrEmpty(src) ? state : src + "  ·  " + state;
            }

            // Where each one comes from, so you can tell at a glance which is which.
            coverBg.color = track == null ? PhoneAssets.Hex("2a3550")
                : track.Kind == MusicLibrary.Kind.Cruiser ? PhoneAssets.Hex("4a3522")
                : track.Kind == MusicLibrary.Kind.Mod ? PhoneAssets.Hex("3c2a55")
                : PhoneAssets.Hex("2a3550");

            // The button shows pause whenever a key is set, whatever MusicPlaying says.
            playIcon.sprite = PhoneAssets.GetSprite(current != null ? "g_pause" : "g_play");
            var liveSource = MySource;
            // The library clip's length comes first, so a stopped track still shows its duration.
            float length = track != null && track.Clip != null ? track.Clip.length : 0f;
            float time = 0;
            // A live source overrides it with its own clip length and position.
            if (current != null && liveSource != null && liveSource.clip != null)
            {
                length = liveSource.clip.length;
                time = liveSource.time;
            }
            else if (showing != null && showing == resumeKey)
            {
                time = resumeTime; // paused: keep the bar where it stopped
            }

            // 30 s of a 120 s clip gives 0.25; Clamp01 keeps the fill inside the bar, and zero
            // length empties the bar and blanks the time.
            float ratio = length > 0 ? Mathf.Clamp01(time / length) : 0;
            progressFill.rectTransform.anchorMax = new Vector2(ratio, 1f);
            timeText.text = length > 0 ? $"{UIK.Duration(time)} / {UIK.Duration(length)}" : "";

            // The cover pulses while the tune plays, so you can see it's on from across the room.
            float pulse = playing ? 1f + 0.03f * Mathf.Sin(Time.unscaledTime * 8f) : 1f;
            // Scale swings between 0.97 and 1.03, about once every 0.79 s (2π / 8); unscaledTime
            // keeps it moving whatever the game's time scale is.
            cover.localScale = new Vector3(pulse, pulse, 1);

            // Repaints rows only when the key or the playing flag differs from the cached one.
            if (shownKey != current || shownPlaying != playing) Highlight(current, playing);
            if (shownRepeat != PhoneConfig.MusicRepeat.Value) ShowRepeat();
        }

        /// <summary>
        /// The parts of one list row that Highlight recolours or swaps.
        /// </summary>
        sealed class Row
        {
            internal string Key;
            internal Image Bg;
            internal Text Num;
            internal Image Playing;
            internal Text Title;
        }
    }
}
