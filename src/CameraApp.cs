/*
 * Builds a full-screen camera view once, then on every Tick copies the state of the PhoneCamera
 * and VideoRecorder singletons into it. Build lays out a black backdrop, a centred portrait
 * preview, a translucent top bar for camera side, zoom and light, a hidden recording pill, and a
 * bottom bar with photo/video labels, shutter, thumbnail, switch button and hint. OnShow enters
 * camera mode and puts the first gallery item whose Received flag is false into the thumbnail.
 * Tick stops early while no camera instance exists; otherwise it handles the mode key and
 * refreshes textures, texts and colours.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CompanyPhone
{
    internal sealed class CameraApp : PhoneApp
    {
        /// <summary>
        /// Height of the bottom bar; Build also passes it as an inset when placing the side label
        /// in the top bar.
        /// </summary>
        internal const float BarH = 150f;

        private RawImage preview;
        private Text sideText, zoomText;
        private Image lightIcon;
        private RawImage lastThumb;
        private Text hint;
        private Image shutterInner, shutterStop;
        private Text photoLabel, videoLabel;
        private Image recBox;
        private Text recText;
        private Image recDot;

        internal override string Key { get { return "camera"; } }

        protected override void Build()
        {
            UIK.Fill(UIK.Box(Root, "Black", Color.black, 0).rectTransform, 0, 0, 0, 0);

            // preview (portrait)
            preview = UIK.Raw(Root, "Preview");
            var pr = preview.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, 0.5f);
            // Portrait 9:16 size: 396 wide gives 396 * 16 / 9 = 704 high, which is under the 740
            // cap, so the cap and width recomputation apply only if the base width grows.
            float pw = 396, ph = pw * 16 / 9;
            if (ph > 740) { ph = 740; pw = ph * 9 / 16; }
            pr.sizeDelta = new Vector2(pw, ph);
            pr.anchoredPosition = Vector2.zero;

            // top bar
            var top = UIK.Box(Root, "Top", new Color(0, 0, 0, 0.45f), 0);
            UIK.Row(top.rectTransform, 0, 44, 0, 0);
            sideText = UIK.Label(top.transform, "", 17, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIK.Fill(sideText.rectTransform, 16, 0, BarH, 0);
            zoomText = UIK.Label(top.transform, "1.0x", 18, Color.white, TextAnchor.MiddleRight, FontStyle.Bold);
            UIK.Fill(zoomText.rectTransform, 200, 0, 58, 0);
            lightIcon = UIK.Icon(top.transform, PhoneAssets.GetSprite("g_flash"), Color.white);
            var lr = lightIcon.rectTransform;
            lr.anchorMax = lr.anchorMin = new Vector2(1, 0.5f);
            lr.pivot = new Vector2(1, 0.5f);
            lr.anchoredPosition = new Vector2(-16, 0);
            lr.sizeDelta = new Vector2(28, 28);

            // REC pill
            recBox = UIK.Box(Root, "Rec", new Color(0, 0, 0, 0.55f), 14);
            var rr = recBox.rectTransform;
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            rr.anchoredPosition = new Vector2(0, -52);
            rr.sizeDelta = new Vector2(170, 34);
            recDot = UIK.Circle(recBox.transform, "Dot", UIK.Danger);
            UIK.Place(recDot.rectTransform, 12, 10, 14, 14);
            recText = UIK.Label(recBox.transform, "", 17, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(recText.rectTransform, 26, 0, 8, 0);
            // Stays hidden until Tick sees a recording or a save in progress.
            recBox.gameObject.SetActive(false);

            // bottom bar
            var bot = UIK.Box(Root, "Bottom", new Color(0, 0, 0, 0.5f), 0);
            UIK.BottomRow(bot.rectTransform, 0, BarH, 0, 0);

            photoLabel = UIK.Label(bot.transform, Loc.Get("cam.photo"), 16, Color.white, TextAnchor.MiddleRight, FontStyle.Bold);
            UIK.Row(photoLabel.rectTransform, 6, 24, 0, 210);
            videoLabel = UIK.Label(bot.transform, Loc.Get("cam.video"), 16, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIK.Row(videoLabel.rectTransform, 6, 24, 210, 0);

            // shutter
            var ring = UIK.Circle(bot.transform, "Ring", Color.white);
            UIK.Center(ring.rectTransform, 0, 8, 78, 78);
            shutterInner = UIK.Circle(ring.transform, "Inner", new Color(0.9f, 0.9f, 0.9f));
            UIK.Center(shutterInner.rectTransform, 0, 0, 64, 64);
            shutterStop = UIK.Box(ring.transform, "Stop", UIK.Danger, 6);
            UIK.Center(shutterStop.rectTransform, 0, 0, 30, 30);
            var lmb = UIK.Label(ring.transform, "LMB", 14, Color.black, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(lmb.rectTransform, 0, 0, 0, 0);

            // thumbnail
            var thumbBox = UIK.Box(bot.transform, "Thumb", Color.white, 10);
            UIK.Center(thumbBox.rectTransform, -130, 8, 52, 70);
            lastThumb = UIK.Raw(thumbBox.transform, "Img");
            UIK.Fill(lastThumb.rectTransform, 2, 2, 2, 2);
            // Dark placeholder tint until SetLast assigns a texture and switches the tint to white
            // so the image shows unaltered.
            lastThumb.color = new Color(0.10f, 0.10f, 0.10f);

            // switch button
            var swl = UIK.Circle(bot.transform, "Switch", new Color(1, 1, 1, 0.18f));
            UIK.Center(swl.rectTransform, 130, 8, 56, 56);
            var swIcon = UIK.Icon(swl.transform, PhoneAssets.GetSprite("g_switch"), Color.white);
            UIK.Center(swIcon.rectTransform, 0, 2, 30, 30);
            var q = UIK.Label(swl.transform, "Q", 13, Color.white, TextAnchor.LowerCenter, FontStyle.Bold);
            UIK.Fill(q.rectTransform, 0, 0, 0, -20);

            // hint
            hint = UIK.Label(bot.transform, "", 13, new Color(1, 1, 1, 0.85f), TextAnchor.LowerCenter, FontStyle.Normal);
            UIK.Fill(hint.rectTransform, 6, 0, 6, 4);
        }

        internal override void OnShow()
        {
            UI.EnterCameraMode();
            MediaStore.ScanIfNeeded();
            // Walks the gallery in its own order and stops at the first item not marked Received;
            // if there is none, the placeholder stays.
            foreach (var it in MediaStore.Gallery)
                if (!it.Received)
                {
                    SetLast(it);
                    break;
                }
        }

        internal void SetLast(MediaStore.Item item)
        {
            // Does nothing before Build has run or for a null item, and a null thumbnail from
            // MediaStore leaves the previous image in place.
            if (lastThumb == null || item == null) return;
            var tex = MediaStore.Thumb(item);
            if (tex == null) return;
            lastThumb.texture = tex;
            lastThumb.color = Color.white;
        }

        internal override void Tick()
        {
            var cam = PhoneCamera.Instance;
            if (cam == null) return;

            var kb = Keyboard.current;
            // The mode key is only read while the UI is in camera mode and a keyboard is present.
            if (UI.CameraMode && kb != null && PhoneSession.Pressed(kb, PhoneConfig.CameraModeKey.Value))
                cam.ToggleMode();
            // Shutter, flip and light: the keys the hints name (LMB, Q, Z).
            if (UI.CameraMode && kb != null && PhoneSession.Pressed(kb, UnityEngine.InputSystem.Key.Q)) cam.SwitchSide();
            if (UI.CameraMode && kb != null && PhoneSession.Pressed(kb, UnityEngine.InputSystem.Key.Z)) cam.ToggleLight();
            if (UI.CameraMode && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) cam.Trigger();

            // preview
            var tex = cam.PreviewTexture;
            // Reassigned only when the camera hands out a different texture; with no texture the
            // preview turns black.
            if (preview.texture != tex) preview.texture = tex;
            preview.color = tex != null ? Color.white : Color.black;
            // A UV rect starting at x = 1 with width -1 mirrors the image horizontally for the
            // selfie camera.
            preview.uvRect = cam.Selfie ? new Rect(1, 0, -1, 1) : new Rect(0, 0, 1, 1);

            sideText.text = cam.Selfie ? Loc.Get("cam.selfie") : Loc.Get("cam.rear");
            // Below 1x two decimals are shown, so 0.5 reads "0.50x" while 2 reads "2.0x".
            zoomText.text = (cam.Zoom < 1f ? cam.Zoom.ToString("0.00") : cam.Zoom.ToString("0.0")) + "x";
            lightIcon.color = cam.LightOn ? PhoneAssets.Hex("ffd84a") : new Color(1, 1, 1, 0.35f);

            var rec = VideoRecorder.Instance;
            bool recording = rec != null && rec.Recording;
            bool saving = rec != null && rec.Saving;
            bool video = cam.VideoMode;

            photoLabel.color = video ? new Color(1, 1, 1, 0.5f) : PhoneAssets.Hex("ffd84a");
            videoLabel.color = video ? PhoneAssets.Hex("ffd84a") : new Color(1, 1, 1, 0.5f);
            shutterInner.color = video ? UIK.Danger : new Color(0.92f, 0.92f, 0.92f);
            // While recording, the inner disc is hidden and the red stop square takes its place.
            shutterInner.enabled = !recording;
            shutterStop.enabled = recording;

            // When neither recording nor saving, the pill is hidden and its text is left as it
            // was.
            recBox.gameObject.SetActive(recording || saving);
            if (recording)
            {
                recText.text = Loc.Get("cam.rec") + "  " + UIK.Duration(rec.Elapsed) + " / " + UIK.Duration(rec.MaxSeconds);
                // Blinks with unscaled time: the dot is on for the first 0.6 s of each second.
                recDot.enabled = (Time.unscaledTime % 1f) < 0.6f;
            }
            else if (saving)
            {
                recText.text = Loc.Get("cam.saving");
                recDot.enabled = false;
            }
            if (recording || saving)
            {
                // Pill width follows the text, e.g. preferred width 100 gives 142, clamped to
                // 120..372; the size is only reassigned when it differs by more than half a unit.
                float w = Mathf.Clamp(recText.preferredWidth + 42, 120, 372);
                var rr = recBox.rectTransform;
                if (Mathf.Abs(rr.sizeDelta.x - w) > 0.5f) rr.sizeDelta = new Vector2(w, rr.sizeDelta.y);
            }

            // The photo and video hints include the configured mode key's name; the recording hint
            // does not.
            string k = PhoneUI.KeyName(PhoneConfig.CameraModeKey.Value);
            hint.text = recording
                ? Loc.Get("cam.hint.rec")
                : video ? Loc.Get("cam.hint.video", k) : Loc.Get("cam.hint.photo", k);
        }
    }
}
