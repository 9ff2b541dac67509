/*
 * Builds a scrollable phone settings page and keeps it in step with the stored phone
 * configuration. Build lays out every row once and keeps the labels and button images it must
 * repaint in fields. Button callbacks change a PhoneConfig value or the profile picture mode, and
 * most of them play a feedback sound and push the phone state with MyPhone.PushState(true); each
 * then calls Refresh, which repaints the stored widgets from the current values. Tick updates only
 * the battery label. A language change reloads the strings and rebuilds the UI, because Build sets
 * its localised titles only once.
 */
using UnityEngine;
using UnityEngine.UI;


namespace CompanyPhone
{
    /// <summary>Settings – profile picture, language, ringtone, silent mode, volume, wallpaper and phone info.</summary>
    internal sealed class SettingsApp : PhoneApp
    {
        private Text ringtoneText;
        private Text volumeText;
        private Image silentKnob;
        private Image silentTrack;
        private Text numberText;
        private Text batteryText;
        private Text keyText;
        private Text mouseKeyText;
        private Image langDe;
        private Image langEn;
        /// <summary>
        /// Holds up to eight wallpaper thumbnail frames; slots past the number of loaded wallpapers
        /// stay null, and Refresh skips them.
        /// </summary>
        private readonly Image[] wallpaperFrames = new Image[8];
        private Image avSteam;
        private Image avPhoto;
        private Image avNone;

        internal override string Key => "settings";

        protected override void Build()
        {
            UIK.Scroll(Header(Title, out Text title), out RectTransform list, 8, 12, 10);

            // ---- avatar editor -------------------------------------------------
            RectTransform avRow = UIK.Item(list, "Avatar", 138);
            UIK.Fill(UIK.Box(avRow, "Bg", UIK.Card).rectTransform);
            var localPlayer = MyPhone.Local;
            string own = localPlayer != null ? localPlayer.playerUsername : "?";
            UIK.Place(Avatar(avRow, own, 70, UIK.Blue, AvatarPic.Me).rectTransform, 14, 14, 70, 70);
            UIK.Place(UIK.Label(avRow, Loc.Get("set.avatar"), 19, UIK.Text, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform,
                98, 16, 260, 30);
            UIK.Place(UIK.Label(avRow, Loc.Get("set.avatar.hint"), 14, UIK.Sub, TextAnchor.UpperLeft).rectTransform,
                98, 46, 262, 40);
            const float aw = 104, ag = 8;
            // Centres three 104-wide buttons with 8-unit gaps in a 372-unit row: (372 - 328) / 2 =
            // 22, so the buttons start at 22, 134 and 246.
            float ax0 = (372 - (3 * aw + 2 * ag)) / 2f;
            avSteam = UIK.TextBtn(avRow, Loc.Get("set.avatar.steam"), 16, UIK.Card2, UIK.Text, 12, () => SetAvatar(ProfilePics.Mode.Steam)).GetComponent<Image>();
            UIK.Place((RectTransform)avSteam.transform, ax0, 92, aw, 36);
            avPhoto = UIK.TextBtn(avRow, Loc.Get("set.avatar.photo"), 16, UIK.Card2, UIK.Text, 12, PickAvatarPhoto).GetComponent<Image>();
            UIK.Place((RectTransform)avPhoto.transform, ax0 + aw + ag, 92, aw, 36);
            avNone = UIK.TextBtn(avRow, Loc.Get("set.avatar.none"), 16, UIK.Card2, UIK.Text, 12, () => SetAvatar(ProfilePics.Mode.None)).GetComponent<Image>();
            UIK.Place((RectTransform)avNone.transform, ax0 + 2 * (aw + ag), 92, aw, 36);

            // ---- language ------------------------------------------------------
            RectTransform lr = Row(list, Loc.Get("set.language"), 70);
            langDe = UIK.TextBtn(lr, "Deutsch", 16, UIK.Card2, UIK.Text, 12, () => SetLanguage(true)).GetComponent<Image>();
            Right((RectTransform)langDe.transform, -104, 86, 40);
            langEn = UIK.TextBtn(lr, "English", 16, UIK.Card2, UIK.Text, 12, () => SetLanguage(false)).GetComponent<Image>();
            Right((RectTransform)langEn.transform, -12, 86, 40);

            // ---- ringtone ------------------------------------------------------
            RectTransform rr = Row(list, Loc.Get("set.ringtone"), 70);
            Right((RectTransform)UIK.IconBtn(rr, "g_prev", UIK.Card2, UIK.Text, 18, () => ChangeRingtone(-1)).transform, -150, 40);
            ringtoneText = UIK.Label(rr, "", 18, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            Right(ringtoneText.rectTransform, -58, 90);
            Right((RectTransform)UIK.IconBtn(rr, "g_next", UIK.Card2, UIK.Text, 18, () => ChangeRingtone(+1)).transform, -12, 40);

            // ---- silent --------------------------------------------------------
            RectTransform sr = Row(list, Loc.Get("set.silent"), 70);
            Button toggle = UIK.Btn(sr, "Toggle", UIK.Card2, 16, ToggleSilent);
            silentTrack = toggle.GetComponent<Image>();
            Right((RectTransform)toggle.transform, -14, 62, 32);
            silentKnob = UIK.Circle(toggle.transform, "Knob", Color.white);
            // Anchoring and pivoting the knob at the track's left middle makes the x offset that
            // Refresh sets (3 or 33) measure from the track's left edge. A 26-wide knob at 33 ends
            // at 59, which leaves 3 units inside the 62-wide track.
            silentKnob.rectTransform.anchorMin = silentKnob.rectTransform.anchorMax = new Vector2(0, 0.5f);
            silentKnob.rectTransform.pivot = new Vector2(0, 0.5f);
            silentKnob.rectTransform.sizeDelta = new Vector2(26, 26);

            // ---- volume --------------------------------------------------------
            RectTransform vr = Row(list, Loc.Get("set.volume"), 70);
            Right((RectTransform)UIK.TextBtn(vr, "−", 24, UIK.Card2, UIK.Text, 12, () => ChangeVolume(-0.1f)).transform, -130, 40);
            volumeText = UIK.Label(vr, "", 18, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            Right(volumeText.rectTransform, -58, 70);
            Right((RectTransform)UIK.TextBtn(vr, "+", 24, UIK.Card2, UIK.Text, 12, () => ChangeVolume(+0.1f)).transform, -12, 40);

            // ---- wallpaper -----------------------------------------------------
            RectTransform wp = UIK.Item(list, "Wallpaper", 230);
            UIK.Fill(UIK.Box(wp, "Bg", UIK.Card).rectTransform);
            UIK.Row(UIK.Label(wp, Loc.Get("set.wallpaper"), 19, UIK.Text, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform,
                8, 34, 16, 16);
            Texture2D[] walls = PhoneAssets.Wallpapers;
            int n = Mathf.Min(walls.Length, wallpaperFrames.Length);
            const float tw = 76, th = 160, tg = 10;
            // Centres the thumbnails in the same 372-unit width; for four wallpapers, 4 * 76 + 3 *
            // 10 = 334, so the first one starts at (372 - 334) / 2 = 19.
            float wx0 = (372 - (n * tw + (n - 1) * tg)) / 2f;
            for (int i = 0; i < n; i++)
            {
                // A C# for loop shares one variable across iterations, so each callback needs its
                // own copy; capturing i directly would pass n to every SetWallpaper call.
                int idx = i;
                Button b = UIK.Btn(wp, "Wp" + i, Color.white, 10, () => SetWallpaper(idx));
                wallpaperFrames[i] = b.GetComponent<Image>();
                UIK.Place((RectTransform)b.transform, wx0 + i * (tw + tg), 52, tw, th);
                UIK.Fill(UIK.Raw(b.transform, "Img", walls[i]).rectTransform, 3, 3, 3, 3);
            }

            // ---- informational rows --------------------------------------------
            numberText = Info(list, Loc.Get("set.number"));
            batteryText = Info(list, Loc.Get("set.battery"));
            keyText = Info(list, Loc.Get("set.key"));
            mouseKeyText = Info(list, Loc.Get("set.mousekey"));
            Info(list, Loc.Get("set.version")).text = "CompanyPhone 1.1.1";
        }

        /// <summary>
        /// Makes a card row with a bold title over its left 180 units; the controls on the right
        /// are placed with Right.
        /// </summary>
        private static RectTransform Row(RectTransform list, string title, float h)
        {
            RectTransform r = UIK.Item(list, title, h);
            UIK.Fill(UIK.Box(r, "Bg", UIK.Card).rectTransform);
            UIK.Fill(UIK.Label(r, title, 19, UIK.Text, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, 16, 0, 180, 0);
            return r;
        }

        private static Text Info(RectTransform list, string title)
        {
            // The value label fills the row from 170 units in on the left to 16 from the right and
            // is right-aligned, so it sits beside the title and never overlaps it.
            Text value = UIK.Label(Row(list, title, 58), "", 18, UIK.Sub, TextAnchor.MiddleRight);
            UIK.Fill(value.rectTransform, 170, 0, 16, 0);
            return value;
        }

        /// <summary>
        /// Sets a right-middle anchor and pivot, so a negative x moves the element left from the
        /// row's right edge. English at -12 with width 86 spans 12 to 98 from the right; Deutsch at
        /// -104 spans 104 to 190, leaving a 6-unit gap.
        /// </summary>
        private static void Right(RectTransform rt, float x, float w, float h = 40)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(1, 0.5f);
            rt.pivot = new Vector2(1, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(w, h);
        }

        private void SetLanguage(bool german)
        {
            // Choosing the language already in use returns here and does not trigger a full
            // rebuild.
            if (Loc.German == german) return;
            PhoneConfig.Language.Value = german ? "Deutsch" : "English";
            // Build reads its titles from Loc.Get only once, so the strings are reloaded and the
            // whole UI is rebuilt to show the new language.
            Loc.Init();
            UI.Rebuild();
        }

        /// <summary>
        /// Pick your own profile picture straight out of the gallery. The screen is taken over by
        /// a photo picker (the gallery app in its picking mode) and handed back here on selection.
        /// </summary>
        private void PickAvatarPhoto()
        {
            GalleryApp gallery = UI.App<GalleryApp>();
            // On selection, this screen is shown again before the picture is applied, and Refresh
            // then highlights the Photo button. Cancelling only returns here.
            gallery.StartPick(Loc.Get("set.avatar.pick"),
                item =>
                {
                    UI.Show(this);
                    GalleryApp.UseAsProfilePicture(item);
                    Refresh();
                },
                () => UI.Show(this));
            // The gallery is shown only after its pick and cancel callbacks are registered.
            UI.Show(gallery);
        }

        private void SetAvatar(ProfilePics.Mode mode)
        {
            ProfilePics.SetMode(mode);
            PhoneSession.Play2D(PhoneSynth.Click, 0.5f);
            Refresh();
        }

        private void ChangeRingtone(int dir)
        {
            // n is at least 1 so the modulo never divides by zero, and adding n keeps the result
            // non-negative: value 0, dir -1 and n 4 give (0 - 1 + 4) % 4 = 3.
            int n = Mathf.Max(1, PhoneSynth.Ringtones.Length);
            PhoneConfig.Ringtone.Value = (PhoneConfig.Ringtone.Value + dir + n) % n;
            // An empty ringtone list passes null instead of indexing the array.
            PhoneSession.PlayTone(PhoneSynth.Ringtones.Length != 0 ? PhoneSynth.Ringtones[PhoneConfig.Ringtone.Value] : null, false);
            MyPhone.PushState(true);
            Refresh();
        }

        private void ToggleSilent()
        {
            PhoneConfig.Silent.Value = !PhoneConfig.Silent.Value;
            // The vibration preview plays only when silent mode is switched on, not when it is
            // switched off.
            if (PhoneConfig.Silent.Value) PhoneSession.Play2D(PhoneSynth.Vibrate, 0.5f);
            MyPhone.PushState(true);
            Refresh();
        }

        private void ChangeVolume(float d)
        {
            // Rounding to tenths stops float drift from repeated steps, so 0.3 + 0.1 gives
            // 0.4000001, which rounds back to 0.4. The clamp keeps the volume between 0.1 and 1,
            // so it never reaches zero, and 1.0 + 0.1 stays at 1.
            PhoneConfig.RingVolume.Value = Mathf.Clamp(Mathf.Round((PhoneConfig.RingVolume.Value + d) * 10) / 10f, 0.1f, 1f);
            // Plays a preview at the new volume so the player hears the change.
            PhoneSession.Play2D(PhoneSynth.Notification, PhoneConfig.RingVolume.Value);
            MyPhone.PushState(true);
            Refresh();
        }

        private void SetWallpaper(int i)
        {
            PhoneConfig.Wallpaper.Value = i;
            // Apply it live, without having to leave and re-enter the settings app.
            UI.ApplyWallpaper();
            MyPhone.PushState(true);
            Refresh();
        }

        internal override void OnShow() => Refresh();

        internal override void Tick()
        {
            // Tick can run before Build has created the label, so it does nothing until then.
            if (batteryText == null) return;
            // The battery level is scaled by 100 and rounded to a whole percent, so 0.456 shows as
            // 46%.
            string p = Mathf.RoundToInt(MyPhone.Battery * 100) + "%";
            batteryText.text = MyPhone.ChargingNow ? Loc.Get("set.charging", p) : p;
        }

        internal override void Refresh()
        {
            // Every widget is assigned in Build, so a missing ringtone label means the page is not
            // built yet and nothing can be painted.
            if (ringtoneText == null) return;
            int id = PhoneConfig.Ringtone.Value;
            // The id is clamped for the localisation key only, so an id of 5 shows the "rt.3" name
            // while the stored value stays unchanged.
            ringtoneText.text = Loc.Get("rt." + Mathf.Clamp(id, 0, 3));
            volumeText.text = Mathf.RoundToInt(PhoneConfig.RingVolume.Value * 100) + "%";

            bool silent = PhoneConfig.Silent.Value;
            silentTrack.color = silent ? UIK.Accent : UIK.Card2;
            silentKnob.rectTransform.anchoredPosition = new Vector2(silent ? 33 : 3, 0);

            for (int i = 0; i < wallpaperFrames.Length; i++)
                if (wallpaperFrames[i] != null) wallpaperFrames[i].color = (i == PhoneConfig.Wallpaper.Value) ? UIK.Blue : UIK.Card2;

            numberText.text = PhoneNumbers.Format(MyPhone.Number);
            keyText.text = PhoneUI.KeyName(PhoneConfig.OpenPhoneKey.Value);
            mouseKeyText.text = PhoneUI.KeyName(PhoneConfig.MouseKey.Value);

            langDe.color = Loc.German ? UIK.Blue : UIK.Card2;
            langEn.color = Loc.German ? UIK.Card2 : UIK.Blue;

            // Exactly one of the three avatar buttons is drawn blue, the one matching the current
            // profile picture mode.
            ProfilePics.Mode mode = ProfilePics.OwnMode;
            avSteam.color = mode == ProfilePics.Mode.Steam ? UIK.Blue : UIK.Card2;
            avPhoto.color = mode == ProfilePics.Mode.Photo ? UIK.Blue : UIK.Card2;
            avNone.color = mode == ProfilePics.Mode.None ? UIK.Blue : UIK.Card2;
        }
    }
}
