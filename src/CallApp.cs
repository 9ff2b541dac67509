/*
 * Builds and drives the phone's call screen for incoming, outgoing, active and just-ended calls.
 * Build lays out the widgets once: a clipped surface for the other player's video, the caller
 * avatar with a pulsing ring, labels, a self-preview thumbnail and four bottom button sets. Each
 * Tick reads the player's current call, or a pending dial, or a remembered ended call, and shows
 * exactly one button set along with status text and video. When there is nothing to show, Tick
 * leaves the screen. The buttons act through PhoneCalls and leave all repainting to the next Tick.
 * OnCallChanged records a call's end so Tick can keep showing it for three seconds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    // The call screen (also the screen for incoming, outgoing and ended calls).
    internal sealed class CallApp : PhoneApp
    {
        internal override string Key => "call";
        internal override string Icon => "icon_phone";
        /// <summary>
        /// Kept off the home screen; Back sends the player to Home explicitly.
        /// </summary>
        internal override bool ShowInHome => false;

        // The other party's video surface. Landscape: a rectangle of the full
        // width between the bar and the button area; portrait: full screen.
        // With a clipping mask, so the video does not spill past the surface.
        private RawImage remoteImage;
        /// <summary>
        /// Tick rewrites its ratio and mode whenever the remote texture's orientation changes.
        /// </summary>
        private AspectRatioFitter remoteFitter;
        private Image topShade;
        /// <summary>
        /// remoteHolder is the masked container whose rect VideoLayout moves; pip is the
        /// self-preview frame.
        /// </summary>
        private RectTransform pip, remoteHolder;
        /// <summary>
        /// Remembers which layout VideoLayout last applied, so Tick only lays out again when the
        /// feed's orientation flips.
        /// </summary>
        private bool wideLayout;
        private RawImage pipImage;

        private Image avatar;
        private Text avatarLetter;
        private Text nameText, numberText, statusText;
        private RectTransform incomingButtons, activeButtons, outgoingButtons, endedButtons;
        private Image muteBg, muteIcon, videoBg, videoIcon, flipBg, speakerBg, speakerIcon;
        private AvatarPic avatarPic;
        private Button flipButton;
        private Image pulse;

        /// <summary>
        /// A non-null endedText means an ended call is remembered; Close, Back, OnShow and any live
        /// call clear it.
        /// </summary>
        private string endedText;
        /// <summary>
        /// Taken from unscaled time so the three-second window in Tick does not stretch or freeze
        /// with the time scale.
        /// </summary>
        private float endedAt;
        private string endedName;
        private int endedNumber;

        protected override void Build()
        {
            UIK.Fill(UIK.Box(Root, "CallBg", PhoneAssets.Hex("0f1b26")).rectTransform);

            // Superficie del interlocutor: arranca a pantalla completa en vertical;
            // Tick places it between the bar and the buttons if the feed is landscape.
            remoteHolder = UIK.Node(Root, "Remote");
            UIK.Fill(remoteHolder);
            wideLayout = false;
            // RectMask2D clips the enveloped video to the holder's rect, whatever layout the
            // holder has.
            remoteHolder.gameObject.AddComponent<RectMask2D>();
            remoteImage = UIK.Raw(remoteHolder, "Video");
            UIK.Fill(remoteImage.rectTransform);
            remoteFitter = remoteImage.gameObject.AddComponent<AspectRatioFitter>();
            // EnvelopeParent at the default 9:16 fills a portrait holder and lets the overflow be
            // clipped; the image stays hidden until Tick has a surface for it.
            remoteFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            remoteFitter.aspectRatio = 9f / 16f;
            remoteImage.gameObject.SetActive(false);

            // Dark band behind name and status; Layout turns it on only while remote video is
            // shown.
            topShade = UIK.Box(Root, "Shade", new Color(0f, 0f, 0f, 0.45f), 0);
            UIK.Row(topShade.rectTransform, 0f, 96f);

            // Shares the avatar's centre 150 below the top but is 30 larger, so a 15-unit ring
            // shows around the avatar; Tick animates its size and alpha.
            pulse = UIK.Circle(Root, "Pulse", new Color(0.18f, 0.75f, 0.45f, 0.25f));
            pulse.rectTransform.anchorMin = pulse.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            pulse.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            pulse.rectTransform.anchoredPosition = new Vector2(0f, -150f);
            pulse.rectTransform.sizeDelta = new Vector2(150, 150);

            avatar = UIK.Circle(Root, "Avatar", UIK.Blue);
            avatar.rectTransform.anchorMin = avatar.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            avatar.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            avatar.rectTransform.anchoredPosition = new Vector2(0f, -150f);
            avatar.rectTransform.sizeDelta = new Vector2(120, 120);
            avatarLetter = UIK.Label(avatar.transform, "?", 54, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(avatarLetter.rectTransform);
            avatarPic = AvatarPic.Attach(avatar, -1);

            nameText = UIK.Label(Root, "", 30, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            numberText = UIK.Label(Root, "", 20, UIK.Sub, TextAnchor.MiddleCenter);
            statusText = UIK.Label(Root, "", 22, UIK.Text, TextAnchor.MiddleCenter);
            // The shadow keeps the labels readable when they are drawn over the video feed.
            foreach (Text t in new[] { nameText, numberText, statusText })
            {
                Shadow shadow = t.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
                shadow.effectDistance = new Vector2(1, -1);
            }

            // Own thumbnail, in the top right corner below the bar.
            Image pipFrame = UIK.Box(Root, "Pip", Color.black, 14);
            pip = pipFrame.rectTransform;
            pip.anchorMin = pip.anchorMax = new Vector2(1f, 1f);
            pip.pivot = new Vector2(1f, 1f);
            pip.anchoredPosition = new Vector2(-12f, -106f);
            pip.sizeDelta = new Vector2(108, 192);
            // The Mask clips the preview to the frame's graphic, and showMaskGraphic keeps the
            // black frame itself visible.
            pipFrame.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            pipImage = UIK.Raw(pip, "Img");
            UIK.Fill(pipImage.rectTransform);
            // Hidden until Tick has both an active camera and a local preview texture.
            pip.gameObject.SetActive(false);

            // Bottom button row, in the style of the phone's icons.
            incomingButtons = UIK.Node(Root, "Incoming");
            UIK.BottomRow(incomingButtons, 50, 130);
            // Decline sits on the left at -95 and answer on the right at +95.
            RoundButton(incomingButtons, "g_hangup", UIK.Danger, -95f, 86f, Loc.Get("call.decline"), Decline);
            RoundButton(incomingButtons, "g_call", UIK.Accent, 95f, 86f, Loc.Get("call.answer"), Answer);

            activeButtons = UIK.Node(Root, "Active");
            UIK.BottomRow(activeButtons, 40, 250);
            // The four toggles sit 92 apart at x -138, -46, 46 and 138, raised to y 62; hang-up is
            // centred below them at y -66.
            Button bMic = RoundButton(activeButtons, "g_mic", UIK.Card2, -138f, 66f, Loc.Get("call.mute"), ToggleMute, 62f);
            muteBg = bMic.GetComponent<Image>();
            // The icon image is taken as the button's first child; Tick recolours both the icon
            // and the background to show each toggle's state.
            muteIcon = bMic.transform.GetChild(0).GetComponent<Image>();
            Button bSpk = RoundButton(activeButtons, "g_speaker", UIK.Card2, -46f, 66f, Loc.Get("call.speaker"), ToggleSpeaker, 62f);
            speakerBg = bSpk.GetComponent<Image>();
            speakerIcon = bSpk.transform.GetChild(0).GetComponent<Image>();
            Button bVid = RoundButton(activeButtons, "g_video", UIK.Card2, 46f, 66f, Loc.Get("call.video"), ToggleVideo, 62f);
            videoBg = bVid.GetComponent<Image>();
            videoIcon = bVid.transform.GetChild(0).GetComponent<Image>();
            // Flips the shared camera flag with no call check; Tick makes the button
            // non-interactable while the camera is off.
            flipButton = RoundButton(activeButtons, "g_switch", UIK.Card2, 138f, 66f, Loc.Get("call.flip"),
                delegate { VideoCall.Front = !VideoCall.Front; PhoneSession.Play2D(PhoneSynth.Click, 0.5f); }, 62f);
            flipBg = flipButton.GetComponent<Image>();
            RoundButton(activeButtons, "g_hangup", UIK.Danger, 0f, 76f, Loc.Get("call.hangup"), HangUp, -66f);

            outgoingButtons = UIK.Node(Root, "Outgoing");
            UIK.BottomRow(outgoingButtons, 50, 130);
            RoundButton(outgoingButtons, "g_hangup", UIK.Danger, 0f, 86f, Loc.Get("call.hangup"), HangUp);

            endedButtons = UIK.Node(Root, "Ended");
            UIK.BottomRow(endedButtons, 60, 70);
            Button bClose = UIK.TextBtn(endedButtons, Loc.Get("call.close"), 20, UIK.Card2, UIK.Text, 18, delegate
            {
                // Cleared before leaving so the ended message is not shown again the next time the
                // screen opens.
                endedText = null;
                UI.LeaveCallScreen();
            });
            UIK.Center((RectTransform)bClose.transform, 0f, 0f, 200f, 56f);
        }

        private static Button RoundButton(RectTransform parent, string glyph, Color bg, float x, float size,
            string label, Action onClick, float y = 18f)
        {
            // The glyph is drawn at 46% of the button's diameter.
            Button b = UIK.IconBtn(parent, glyph, bg, Color.white, size * 0.46f, onClick, true);
            UIK.Center((RectTransform)b.transform, x, y, size, size);
            Text l = UIK.Label(parent, label, 16, UIK.Sub, TextAnchor.MiddleCenter);
            // The label is centred 16 below the circle's bottom edge; for a size-86 button at y 18
            // this gives 18 - 43 - 16 = -41.
            UIK.Center(l.rectTransform, x, y - size / 2f - 16f, 110, 24);
            l.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            return b;
        }

        /// <summary>
        /// The local player's id, compared with TargetPlayer and used to query per-player mute,
        /// speaker and video flags.
        /// </summary>
        private static int Me => MyPhone.Me;

        private void Answer()
        {
            CallInfo call = PhoneCalls.MyCall();
            // Only the ringing side that was called can answer; the caller's own ringing call is
            // ignored.
            if (call != null && call.State == CallState.Ringing && call.TargetPlayer == Me)
            {
                PhoneCalls.Answer(call);
            }
        }

        private void Decline()
        {
            CallInfo call = PhoneCalls.MyCall();
            if (call != null)
            {
                // Declining a ringing call uses the same hang-up path as ending an active call.
                PhoneCalls.HangUp(call);
            }
        }

        private void HangUp()
        {
            CallInfo call = PhoneCalls.MyCall();
            if (call != null)
            {
                PhoneCalls.HangUp(call);
            }
            else if (PhoneCalls.Pending)
            {
                PhoneCalls.CancelPending();
            }
        }

        private void ToggleMute()
        {
            CallInfo call = PhoneCalls.MyCall();
            // Mute, speaker and video toggles do nothing unless the call is Active; each one flips
            // the current per-player flag.
            if (call == null || call.State != CallState.Active)
            {
                return;
            }
            PhoneCalls.SetMute(call, !call.IsMuted(Me));
        }

        private void ToggleSpeaker()
        {
            CallInfo call = PhoneCalls.MyCall();
            if (call == null || call.State != CallState.Active)
            {
                return;
            }
            PhoneCalls.SetSpeaker(call, !call.HasSpeaker(Me));
            PhoneSession.Play2D(PhoneSynth.Click, 0.5f);
        }

        private void ToggleVideo()
        {
            CallInfo call = PhoneCalls.MyCall();
            if (call == null || call.State != CallState.Active)
            {
                return;
            }
            // The new video state is the inverse of the current one for the local player.
            bool turnOn = !call.HasVideo(Me);
            if (turnOn)
            {
                // Always starts with the front camera (the one in normal use).
                VideoCall.Front = true;
            }
            PhoneCalls.SetVideo(call, turnOn);
        }

        internal void OnCallChanged(CallInfo now, CallInfo old)
        {
            // Only the transition into Ended matters here; old is not used.
            if (now.State != CallState.Ended)
            {
                return;
            }
            // Tick shows this record only once MyCall returns no call, so the other party's name
            // and number are copied here while the ended call is still at hand.
            endedText = PhoneCalls.EndText(now.Reason);
            endedAt = Time.unscaledTime;
            endedName = PhoneCalls.OtherName(now);
            endedNumber = PhoneCalls.OtherNumber(now);
        }

        internal override void OnShow()
        {
            // Arriving at the screen with a call in progress, the end message no longer applies.
            if (PhoneCalls.MyCall() != null || PhoneCalls.Pending)
            {
                endedText = null;
            }
        }

        internal override bool Back()
        {
            // Clears the ended message, switches to Home and reports true.
            endedText = null;
            UI.Show(UI.Home);
            return true;
        }

        // Layout of the other party's surface according to the feed's orientation.
        // Landscape: the surface sits between the bar and where the
        // buttons begin, with the own thumbnail above them; portrait: full screen.
        private void VideoLayout(bool wide)
        {
            // Wide: the holder spans the full width from 96 below the top to 290 above the bottom.
            // The preview shrinks to 81x144, three quarters of its size, and is anchored
            // bottom-right at 298, 8 units above the holder's lower edge. Portrait restores the
            // full-screen holder and the top-right preview under the bar at -106.
            wideLayout = wide;
            if (wide)
            {
                remoteHolder.anchorMin = Vector2.zero;
                remoteHolder.anchorMax = Vector2.one;
                remoteHolder.offsetMin = new Vector2(0f, 290f);
                remoteHolder.offsetMax = new Vector2(0f, -96f);
                pip.anchorMin = pip.anchorMax = new Vector2(1f, 0f);
                pip.pivot = new Vector2(1f, 0f);
                pip.anchoredPosition = new Vector2(-12f, 298f);
                pip.sizeDelta = new Vector2(81, 144);
            }
            else
            {
                UIK.Fill(remoteHolder);
                pip.anchorMin = pip.anchorMax = new Vector2(1f, 1f);
                pip.pivot = new Vector2(1f, 1f);
                pip.anchoredPosition = new Vector2(-12f, -106f);
                pip.sizeDelta = new Vector2(108, 192);
            }
        }

        // Video call: name and status over the feed, no circle and no number.
        private void Layout(bool video)
        {
            // With video, name and status move into the shaded top band and are left-aligned.
            // Without video, they stack centred below the avatar at 240, 284 and 322 from the top.
            // Number, avatar and pulse show only without video.
            if (video)
            {
                UIK.Row(nameText.rectTransform, 12f, 40f, 16f, 130f);
                UIK.Row(statusText.rectTransform, 52f, 30f, 16f, 130f);
                nameText.alignment = TextAnchor.MiddleLeft;
                statusText.alignment = TextAnchor.MiddleLeft;
            }
            else
            {
                UIK.Row(nameText.rectTransform, 240f, 44f, 16f, 16f);
                UIK.Row(numberText.rectTransform, 284f, 28f, 16f, 16f);
                UIK.Row(statusText.rectTransform, 322f, 34f, 16f, 16f);
                nameText.alignment = TextAnchor.MiddleCenter;
                statusText.alignment = TextAnchor.MiddleCenter;
            }
            numberText.gameObject.SetActive(!video);
            avatar.gameObject.SetActive(!video);
            pulse.gameObject.SetActive(!video);
            topShade.gameObject.SetActive(video);
        }

        internal override void Tick()
        {
            int me = Me;
            CallInfo c = PhoneCalls.MyCall();

            string name;
            int number;
            string status;
            bool incoming = false, active = false, outgoing = false, ended = false;

            // A live call wins over any remembered ended call, so the record is dropped.
            if (c != null)
            {
                endedText = null;
                name = PhoneCalls.OtherName(c);
                number = PhoneCalls.OtherNumber(c);
                if (c.State == CallState.Ringing)
                {
                    // Ringing counts as incoming when the local player is the target and as
                    // outgoing otherwise.
                    incoming = c.TargetPlayer == me;
                    outgoing = !incoming;
                    status = incoming ? Loc.Get("call.incoming") : Loc.Get("call.ringing");
                }
                else
                {
                    // Any non-ringing state here is treated as active. The timer shows the elapsed
                    // Time.time since ActiveSince, with the other side's mute appended.
                    active = true;
                    status = UIK.Duration(Time.time - c.ActiveSince);
                    int otherPlayer = c.Other(me);
                    if (c.IsMuted(otherPlayer))
                    {
                        status += "  ·  " + Loc.Get("call.muted", name);
                    }
                }
            }
            else if (PhoneCalls.Pending)
            {
                // A pending dial has no call yet, so the name is resolved from the dialled number.
                outgoing = true;
                number = PhoneCalls.PendingNumber;
                name = PhoneCalls.NameForNumber(number);
                status = Loc.Get("call.calling");
            }
            else if (endedText != null && Time.unscaledTime - endedAt < 3f)
            {
                ended = true;
                name = endedName;
                number = endedNumber;
                status = endedText;
            }
            else
            {
                // Nothing left to show: clear the record, leave, and return before any widget is
                // touched.
                endedText = null;
                UI.LeaveCallScreen();
                return;
            }

            // Call video: the surface only counts if it belongs to THIS
            // call; if no recent frames arrive, it is marked as paused.
            bool camera = active && c.HasVideo(me);
            bool remoteVideo = active && c.HasVideo(c.Other(me));
            bool surface = remoteVideo && VideoCall.Remote != null && VideoCall.RemoteCall == c.Id;
            bool moving = surface && Time.unscaledTime - VideoCall.RemoteAt < 2.5f;
            if (remoteVideo && !moving)
            {
                status += "  ·  " + (surface ? Loc.Get("call.videopaused", name) : Loc.Get("call.videowaiting"));
            }

            if (surface)
            {
                if (remoteImage.texture != VideoCall.Remote)
                {
                    remoteImage.texture = VideoCall.Remote;
                }
                // If it switches from landscape to portrait (or back) mid-call,
                // in portrait it covers the surface and in landscape it fits inside.
                float ratio = VideoCall.Remote.height > 0 ? (float)VideoCall.Remote.width / VideoCall.Remote.height : 9f / 16f;
                // The 0.001 tolerance avoids rewriting the fitter, and so laying it out again, on
                // every frame.
                if (Mathf.Abs(remoteFitter.aspectRatio - ratio) > 0.001f)
                {
                    remoteFitter.aspectRatio = ratio;
                }
                AspectRatioFitter.AspectMode wantMode = ratio > 1f ? AspectRatioFitter.AspectMode.FitInParent : AspectRatioFitter.AspectMode.EnvelopeParent;
                if (remoteFitter.aspectMode != wantMode)
                {
                    remoteFitter.aspectMode = wantMode;
                }
                if ((ratio > 1f) != wideLayout)
                {
                    VideoLayout(ratio > 1f);
                }
                remoteImage.color = moving ? Color.white : new Color(0.45f, 0.45f, 0.45f);
            }
            // SetActive is only called when the state differs from the wanted one.
            if (remoteImage.gameObject.activeSelf != surface)
            {
                remoteImage.gameObject.SetActive(surface);
            }
            // Layout runs every tick, so the labels follow the surface appearing or vanishing
            // mid-call.
            Layout(surface);

            // The preview needs both the local camera on and a preview texture.
            bool showPip = camera && VideoCall.LocalPreview != null;
            if (pip.gameObject.activeSelf != showPip)
            {
                pip.gameObject.SetActive(showPip);
            }
            if (showPip)
            {
                pipImage.texture = VideoCall.LocalPreview;
                // With the front camera it is mirrored.
                pipImage.uvRect = VideoCall.Front ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f);
            }

            nameText.text = name;
            numberText.text = PhoneNumbers.Format(number);
            statusText.text = status;
            // Uses the first character upper-cased, or "?" for a null or empty name.
            avatarLetter.text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            avatar.color = PhoneApp.ColorFor(number);
            // With a call the other player comes from it; for a pending or ended call the player
            // is looked up from the number.
            avatarPic.Player = c != null ? c.Other(me) : PhoneClient.PlayerOfNumber(number);

            incomingButtons.gameObject.SetActive(incoming);
            activeButtons.gameObject.SetActive(active);
            outgoingButtons.gameObject.SetActive(outgoing);
            endedButtons.gameObject.SetActive(ended);

            // Toggle visuals are only refreshed while the active buttons are visible.
            if (active)
            {
                bool muted = c.IsMuted(me);
                muteBg.color = muted ? Color.white : UIK.Card2;
                muteIcon.sprite = PhoneAssets.GetSprite(muted ? "g_mic_off" : "g_mic");
                muteIcon.color = muted ? Color.black : Color.white;
                bool speaker = c.HasSpeaker(me);
                speakerBg.color = speaker ? Color.white : UIK.Card2;
                speakerIcon.color = speaker ? Color.black : Color.white;
                videoBg.color = camera ? Color.white : UIK.Card2;
                videoIcon.color = camera ? Color.black : Color.white;
                flipButton.interactable = camera;
                // Without the camera, flip is disabled and its background drops to 40% alpha.
                flipBg.color = camera ? UIK.Card2 : new Color(UIK.Card2.r, UIK.Card2.g, UIK.Card2.b, 0.4f);
            }

            bool ringing = c != null && c.State == CallState.Ringing;
            // While ringing, the scale sawtooths from 1 to 1.35 about every 1.11 s (period 1/0.9).
            float pulseScale = ringing ? 1f + 0.35f * Mathf.Repeat(Time.unscaledTime * 0.9f, 1f) : 1f;
            pulse.rectTransform.sizeDelta = new Vector2(150 * pulseScale, 150 * pulseScale);
            // Ringing alpha works out to 1.35 - scale, so the ring fades as it grows; at scale
            // 1.175 alpha is 0.175. When not ringing, alpha is 0.2 for an active call and 0
            // otherwise.
            pulse.color = new Color(0.18f, 0.75f, 0.45f, ringing ? 0.35f * (1.35f - pulseScale) / 0.35f : (active ? 0.2f : 0f));
        }
    }
}
