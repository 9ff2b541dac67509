/*
 * Builds a phone overlay on its own screen-space canvas and runs it every frame: Build creates the
 * video window, call pill and phone frame, then the app list. Update slides the frame, refreshes
 * the status bar and fades the toast, banner and flash. It then lays out the video window before
 * the HUD cards and call pill, because those read the videoShift it computes. Open, Close, camera
 * mode and ToggleMouse pass the player's menu flag and cursor between game and phone. Show
 * switches apps, and Navigate maps a Target onto one. Notify uses the in-phone banner while the
 * phone is open, and stacked HUD cards otherwise.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace CompanyPhone
{
    /// <summary>
    /// One component owns the whole overlay. Every widget lives under the canvas that Build
    /// creates, so destroying that canvas, as Rebuild does, removes the phone, pill, video window
    /// and all HUD cards at once.
    /// </summary>
    internal sealed class PhoneUI : MonoBehaviour
    {
        /// <summary>
        /// Every Awake overwrites Instance. OnDestroy clears it only if it still points at this
        /// object, so destroying an older PhoneUI does not unset a newer one that has already
        /// woken.
        /// </summary>
        internal static PhoneUI Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // scrolls is static and shared between instances, so it is emptied before Build
            // registers the new instance's scroll views.
            scrolls.Clear();
            Build();
        }

        /// <summary>
        /// IsOpen is cleared directly rather than through Close. Teardown therefore restores the
        /// player's menu flag and cursor without playing the lock sound, calling OnHide or pushing
        /// phone state.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            PhoneTextField.BlurAll();
            if (IsOpen) { IsOpen = false; LeaveTouchMode(); }
            SetTyping(false);
        }

        /// <summary>
        /// The frame is 420 x 860 with a 12-unit bezel, so the screen is 396 wide. Content gets 860
        /// - 24 - 38 - 58 = 740 units of height once the status and nav bars are taken out.
        /// </summary>
        internal const float FrameW = 420f;
        internal const float FrameH = 860f;
        internal const float Inset = 12f;
        internal const float StatusH = 38f;
        internal const float NavH = 58f;
        internal const float ScreenW = FrameW - 2f * Inset;
        internal const float ContentH = FrameH - 2f * Inset - StatusH - NavH;
        /// <summary>
        /// The frame is anchored to the right-middle with its pivot on the right, so this offset
        /// keeps its right edge 90 units in from the screen edge. The frame then spans 90 to 510
        /// units from the right.
        /// </summary>
        private const float FrameX = -90f;

        // ---- widgets --------------------------------------------------
        private bool weSetMenu;
        private Canvas canvas;
        private RectTransform root;
        private RectTransform frame;
        private RectTransform content;
        private RectTransform overlay;
        private RawImage wallpaper;
        private Image statusBg;
        private Text clockText;
        private Text batteryText;
        private Image batteryFill;
        private Image chargeIcon;
        /// <summary>
        /// Slide-in progress runs from 0 (hidden) to 1 (fully in). Several checks treat slide &gt;
        /// 0.5 as "the phone is actually on screen", so a phone that is only just opening or
        /// closing does not count as viewing.
        /// </summary>
        private float slide;
        /// <summary>
        /// Counts down in unscaled seconds; UpdateStatus runs each time it reaches zero.
        /// </summary>
        private float statusTimer;
        /// <summary>
        /// Set by MarkDirty and cleared at the end of every Update, whether or not the frame was
        /// visible.
        /// </summary>
        private bool dirty;
        private PhoneApp current;
        /// <summary>
        /// Code only ever stores a non-call app here (Close and Show both skip CallApp). A camera
        /// app can be stored, but Open and LeaveCallScreen refuse to resume it.
        /// </summary>
        private PhoneApp lastApp;
        private CanvasGroup toastGroup;
        private CanvasGroup navHintGroup;
        private Text navHintText;
        private Text toastText;
        /// <summary>
        /// An unscaled-time deadline; Update fades the toast in while the clock is before it and
        /// out afterwards.
        /// </summary>
        private float toastUntil;
        private CanvasGroup pbGroup;
        private Text pbTitle;
        private Text pbBody;
        private Image pbIcon;
        private Image pbAccent;
        private float pbUntil;
        /// <summary>
        /// The place the in-phone banner opens when clicked; OnBannerClicked consumes it.
        /// </summary>
        private Target pbTarget;
        private Image flashOverlay;
        private CanvasGroup pillGroup;
        private RectTransform pillRt;
        private Text pillTitle;
        private Text pillSub;
        private Image pillDot;
        private RectTransform videoWin;
        private CanvasGroup videoGroup;
        private RawImage videoImg;
        private AspectRatioFitter videoFitter;
        private Text videoName;

        /// <summary>
        /// Order matters: App&lt;T&gt; returns the first match, and HomeApps yields in this order.
        /// </summary>
        private readonly List<PhoneApp> apps = new List<PhoneApp>();
        private readonly List<HudCard> hudCards = new List<HudCard>();
        /// <summary>
        /// Shared across instances. HandleScroll walks it from the end, so views registered later
        /// win when rects overlap, and it drops entries whose objects were destroyed.
        /// </summary>
        private static readonly List<ScrollRect> scrolls = new List<ScrollRect>();

        /// <summary>
        /// One stacked notification outside the phone. UpdateHudCards positions it, fades it and
        /// destroys it.
        /// </summary>
        private sealed class HudCard
        {
            internal RectTransform Rt;
            internal CanvasGroup Group;
            internal Image Accent;
            internal Image Icon;
            internal RawImage Pic;
            internal Text Title;
            internal Text Body;
            internal Text Hint;
            internal float Until;
            internal Target Target;
            /// <summary>
            /// Smoothed vertical position that eases toward the card's slot each frame.
            /// </summary>
            internal float Y;
            /// <summary>
            /// False tells the next UpdateHudCards to snap Y straight to the slot instead of
            /// gliding from wherever the card was before.
            /// </summary>
            internal bool Placed;
        }

        // ---- state ----------------------------------------------------
        internal bool IsOpen { get; private set; }
        /// <summary>
        /// Last resumes the previous app, but not camera or call. Call shows the call screen only
        /// when a call exists or is pending. Home always starts at the home screen.
        /// </summary>
        internal enum StartPage { Last, Home, Call }
        internal bool CameraMode { get; private set; }
        internal bool MouseOnPlayer { get; private set; }
        /// <summary>
        /// True only while the map app is shown on a mostly slid-in phone outside camera mode.
        /// </summary>
        internal bool RadarVisible => IsOpen && !CameraMode && current is MapApp && slide > 0.5f;
        internal PhoneApp Current => current;
        /// <summary>
        /// Checks are ordered, so camera mode outranks the call screen and the call screen outranks
        /// every other app, which all report Home.
        /// </summary>
        internal ScreenMode CurrentScreenMode
        {
            get
            {
                if (!IsOpen) return ScreenMode.Off;
                if (CameraMode) return ScreenMode.Camera;
                if (current is CallApp) return ScreenMode.Call;
                return ScreenMode.Home;
            }
        }
        internal HomeApp Home { get; private set; }
        internal CallApp CallScreen { get; private set; }
        internal static PlayerControllerB Local { get { return MyPhone.Local; } }

        /// <summary>
        /// Views register themselves when built. The list keeps them until they are destroyed, and
        /// only HandleScroll prunes the nulls.
        /// </summary>
        internal static void RegisterScroll(ScrollRect sr) { scrolls.Add(sr); }

        /// <summary>
        /// Creation order sets draw order under the canvas: the video window first, then the pill,
        /// then the frame. The frame therefore draws over both of them, while HUD cards created
        /// later call SetAsLastSibling to draw above the frame.
        /// </summary>
        private void Build()
        {
            GameObject cGo = new GameObject("CompanyPhoneCanvas");
            cGo.transform.SetParent(transform, false);
            cGo.layer = 5; // UI
            canvas = cGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws this overlay canvas above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 600;
            CanvasScaler scaler = cGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height means 1080 reference units always span the screen height.
            // Positions measured from the vertical middle therefore run from -540 to 540, which
            // UpdateVideoWindow relies on.
            scaler.matchWidthOrHeight = 1f;
            cGo.AddComponent<GraphicRaycaster>();
            root = cGo.transform as RectTransform;

            BuildVideoWindow();
            BuildPill();
            BuildFrame();

            // apps
            Home = new HomeApp();
            CallScreen = new CallApp();
            apps.Add(Home);
            apps.Add(new DialerApp());
            apps.Add(new MessagesApp());
            apps.Add(new FeedApp());
            apps.Add(new CameraApp());
            apps.Add(new GalleryApp());
            apps.Add(new GamesApp());
            apps.Add(new FlashlightApp());
            apps.Add(new MusicApp());
            apps.Add(new MapApp());
            apps.Add(new CompanyApp());
            apps.Add(new SettingsApp());
            apps.Add(CallScreen);
            // Apps are given their owner only after they all exist; Show later builds their roots
            // lazily into content.
            foreach (PhoneApp a in apps) a.UI = this;

            slide = 0f;
            // The frame is parked at y = -(860 + 200) = -1060 from the vertical middle, so its top
            // edge sits at -630, below the -540 bottom of the reference screen.
            frame.anchoredPosition = new Vector2(FrameX, -(FrameH + 200f));
            frame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Close runs first so the shown app gets OnHide and the cursor and menu flag are restored
        /// before the canvas is destroyed. The HUD cards and dialog die with the canvas, so only
        /// the lists and references are reset. If the phone was open, it reopens on the settings
        /// app.
        /// </summary>
        internal void Rebuild()
        {
            bool wasOpen = IsOpen;
            Close();
            PhoneTextField.BlurAll();
            if (canvas != null) Destroy(canvas.gameObject);
            apps.Clear();
            hudCards.Clear();
            current = null;
            lastApp = null;
            dialog = null;
            scrolls.Clear();
            Build();
            if (wasOpen) { Open(StartPage.Home); Show(App<SettingsApp>()); }
        }

        // ---- frame ----------------------------------------------------
        private void BuildFrame()
        {
            frame = UIK.Node(root, "Phone");
            frame.anchorMin = new Vector2(1f, 0.5f); frame.anchorMax = new Vector2(1f, 0.5f);
            frame.pivot = new Vector2(1f, 0.5f);
            frame.sizeDelta = new Vector2(FrameW, FrameH);

            // Shadow
            UIK.Fill(UIK.Box(frame, "Shadow", new Color(0, 0, 0, 0.45f), 64).rectTransform, -10f, -6f, -10f, -14f);
            // Metallic rim
            UIK.Fill(UIK.Box(frame, "Rim", PhoneAssets.Hex("3a404b"), 58).rectTransform, 0f, 0f, 0f, 0f);
            // Titanium body
            Image body = UIK.Box(frame, "Body", PhoneAssets.Hex("101318"), 56);
            UIK.Fill(body.rectTransform, 3f, 3f, 3f, 3f);
            // Marking the body as a raycast target lets clicks on the bezel land on the phone.
            body.raycastTarget = true;   // recessed edge
            // Screen
            Image screen = UIK.Box(frame, "Screen", Color.black, 44);
            UIK.Fill(screen.rectTransform, Inset, Inset, Inset, Inset);
            // The mask clips everything under the screen to the screen image's shape while still
            // drawing its black fill.
            screen.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            RectTransform scr = screen.rectTransform;

            wallpaper = UIK.Raw(scr, "Wallpaper", null);
            UIK.Fill(wallpaper.rectTransform, 0, 0, 0, 0);

            content = UIK.Node(scr, "Content");
            // Apps are built into this node, which is inset by the status bar height at the top
            // and the nav bar height at the bottom.
            UIK.Fill(content, 0, StatusH, 0, NavH);

            // Status bar
            statusBg = UIK.Box(scr, "Status", new Color(0, 0, 0, 0.35f));
            UIK.Row(statusBg.rectTransform, 0f, StatusH);
            clockText = UIK.Label(statusBg.transform, "--:--", 19, UIK.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIK.Fill(clockText.rectTransform, 30, 2, 160, 0);
            UIK.Fill(UIK.Label(statusBg.transform, "Company", 15, UIK.Sub, TextAnchor.MiddleLeft).rectTransform, 110, 2, 150, 0);

            // Battery indicator (right, clear of the punch hole)
            batteryText = UIK.Label(statusBg.transform, "100%", 17, UIK.Text, TextAnchor.MiddleRight, FontStyle.Bold);
            UIK.Fill(batteryText.rectTransform, 200, 2, 72, 0);
            chargeIcon = UIK.Icon(statusBg.transform, PhoneAssets.GetSprite("g_flash"), PhoneAssets.Hex("ffd84a"));
            chargeIcon.rectTransform.anchorMin = new Vector2(1f, 0.5f); chargeIcon.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            chargeIcon.rectTransform.pivot = new Vector2(1f, 0.5f);
            chargeIcon.rectTransform.anchoredPosition = new Vector2(-122, 1);
            chargeIcon.rectTransform.sizeDelta = new Vector2(16, 16);
            Image batBody = UIK.Box(statusBg.transform, "Bat", UIK.Text, 4);
            batBody.rectTransform.anchorMin = new Vector2(1f, 0.5f); batBody.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            batBody.rectTransform.pivot = new Vector2(1f, 0.5f);
            batBody.rectTransform.anchoredPosition = new Vector2(-30, 1);
            batBody.rectTransform.sizeDelta = new Vector2(34, 17);
            Image batIn = UIK.Box(batBody.transform, "Inner", Color.black, 3);
            UIK.Fill(batIn.rectTransform, 2, 2, 2, 2);
            // The fill is stretched over the inner box. UpdateStatus shrinks only anchorMax.x to
            // the battery fraction, so at 0.4 charge it covers 40% of the inner width, less the
            // 1-unit offsets.
            batteryFill = UIK.Box(batIn.transform, "Fill", UIK.Accent, 2);
            RectTransform brt = batteryFill.rectTransform;
            brt.anchorMin = new Vector2(0, 0); brt.anchorMax = new Vector2(1, 1);
            brt.offsetMin = new Vector2(1, 1); brt.offsetMax = new Vector2(-1, -1);
            Image tip = UIK.Box(statusBg.transform, "Tip", UIK.Text, 2);
            tip.rectTransform.anchorMin = new Vector2(1f, 0.5f); tip.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            tip.rectTransform.pivot = new Vector2(1f, 0.5f);
            tip.rectTransform.anchoredPosition = new Vector2(-26, 1);
            tip.rectTransform.sizeDelta = new Vector2(4, 8);

            // Punch hole
            Image hole = UIK.Circle(scr, "PunchHole", PhoneAssets.Hex("050608"));
            hole.rectTransform.anchorMin = new Vector2(0.5f, 1f); hole.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            hole.rectTransform.pivot = new Vector2(0.5f, 1f);
            hole.rectTransform.anchoredPosition = new Vector2(0, -11);
            hole.rectTransform.sizeDelta = new Vector2(16, 16);

            // Navigation bar (Back / Home / Close)
            Image nav = UIK.Box(scr, "Nav", new Color(0, 0, 0, 0.45f));
            UIK.BottomRow(nav.rectTransform, 0f, NavH);
            // The Back, Home and Close buttons sit at -120, 0 and +120 from the nav bar centre.
            UIK.Center(UIK.IconBtn(nav.transform, "g_back", UIK.Clear, UIK.Text, 30, Back, true).transform as RectTransform, -120, 0, 64, 48);
            UIK.Center(UIK.IconBtn(nav.transform, "g_home", UIK.Clear, UIK.Text, 30, delegate { Show(Home); }, true).transform as RectTransform, 0, 0, 64, 48);
            UIK.Center(UIK.IconBtn(nav.transform, "g_close", UIK.Clear, UIK.Text, 26, Close, true).transform as RectTransform, 120, 0, 64, 48);

            // "Mouse on" hint strip over the nav bar (only visible while the
            // mouse is handed back to the player; raycasts pass through).
            Image mouseHint = UIK.Box(nav.transform, "MouseHint", new Color(0.05f, 0.06f, 0.08f, 0.97f));
            UIK.Fill(mouseHint.rectTransform, 0f, 0f, 0f, 0f);
            // The strip starts invisible; Update fades it in only while the mouse is handed back
            // to the player.
            navHintGroup = mouseHint.gameObject.AddComponent<CanvasGroup>();
            navHintGroup.blocksRaycasts = false;
            navHintGroup.alpha = 0f;
            navHintText = UIK.Label(mouseHint.transform, "", 17, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(navHintText.rectTransform, 10f, 0f, 10f, 0f);

            // Overlay layer for dialogs
            overlay = UIK.Node(scr, "Overlay");
            UIK.Fill(overlay, 0, 0, 0, 0);

            // The in-phone notification banner stays inactive until Notify fills it. Update fades
            // it out and deactivates it when its time runs out.
            Button banner = UIK.Btn(scr, "Banner", PhoneAssets.Hex("202734", 0.97f), 18, OnBannerClicked);
            UIK.Row(banner.transform as RectTransform, 44f, 76f, 10f, 10f);
            pbGroup = banner.gameObject.AddComponent<CanvasGroup>();
            pbAccent = UIK.Box(banner.transform, "Accent", UIK.Blue, 3);
            UIK.Place(pbAccent.rectTransform, 6, 12, 4, 52);
            pbIcon = UIK.Icon(banner.transform, PhoneAssets.GetSprite("icon_messages"), Color.white);
            UIK.Place(pbIcon.rectTransform, 16, 12, 52, 52);
            pbTitle = UIK.Label(banner.transform, "", 19, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(pbTitle.rectTransform, 80, 10, 12, 38);
            pbBody = UIK.Label(banner.transform, "", 17, UIK.Sub, TextAnchor.UpperLeft);
            UIK.Fill(pbBody.rectTransform, 80, 36, 12, 6);
            pbGroup.alpha = 0f;
            banner.gameObject.SetActive(false);

            Image toast = UIK.Box(scr, "Toast", new Color(0, 0, 0, 0.78f), 18);
            toast.rectTransform.anchorMin = new Vector2(0.5f, 0f); toast.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            toast.rectTransform.pivot = new Vector2(0.5f, 0f);
            // 82 units up from the screen bottom clears the nav bar; Update lifts the toast to 222
            // while the camera app is shown.
            toast.rectTransform.anchoredPosition = new Vector2(0, 82);
            toast.rectTransform.sizeDelta = new Vector2(330, 48);
            toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
            toastGroup.blocksRaycasts = false;
            toastText = UIK.Label(toast.transform, "", 18, UIK.Text, TextAnchor.MiddleCenter);
            UIK.Fill(toastText.rectTransform, 10, 0, 10, 0);
            toastGroup.alpha = 0f;

            // Camera flash overlay
            flashOverlay = UIK.Box(scr, "Flash", new Color(1, 1, 1, 0));
            UIK.Fill(flashOverlay.rectTransform, 0, 0, 0, 0);
        }

        // ---- outside-the-phone call pill ------------------------------
        private void BuildPill()
        {
            Image pill = UIK.Box(root, "CallPill", PhoneAssets.Hex("11151c", 0.94f), 22);
            pillRt = pill.rectTransform;
            pillRt.anchorMin = new Vector2(1f, 0.5f); pillRt.anchorMax = new Vector2(1f, 0.5f);
            pillRt.pivot = new Vector2(1f, 0.5f);
            // This position is only a starting value; UpdateCallPill rewrites it every frame from
            // the phone state and videoShift.
            pillRt.anchoredPosition = new Vector2(-36, 400);
            pillRt.sizeDelta = new Vector2(430, 72);
            pillGroup = pill.gameObject.AddComponent<CanvasGroup>();
            // The pill is display-only, so clicks pass through it to whatever lies beneath.
            pillGroup.blocksRaycasts = false;

            pillDot = UIK.Circle(pill.transform, "Dot", UIK.Accent);
            UIK.Place(pillDot.rectTransform, 18, 26, 20, 20);
            pillTitle = UIK.Label(pill.transform, "", 20, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(pillTitle.rectTransform, 52, 10, 14, 34);
            pillSub = UIK.Label(pill.transform, "", 17, UIK.Accent, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(pillSub.rectTransform, 52, 38, 14, 6);
            pillGroup.alpha = 0f;
        }

        // ---- active-call video window ---------------------------------
        // The call isn't shut down when you close the phone, so the other
        // person's camera stays on screen as a small overlay.
        private void BuildVideoWindow()
        {
            // Built before the frame so the phone draws over it when both overlap.
            Image outer = UIK.Box(root, "VideoWindow", PhoneAssets.Hex("3a404b", 1f), 18);
            videoWin = outer.rectTransform;
            videoGroup = outer.gameObject.AddComponent<CanvasGroup>();
            videoGroup.blocksRaycasts = false;
            videoGroup.interactable = false;
            videoGroup.alpha = 0f;

            Image inner = UIK.Box(videoWin, "Inner", PhoneAssets.Hex("0b0e13", 1f), 15);
            UIK.Fill(inner.rectTransform, 3, 3, 3, 3);
            inner.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            videoImg = UIK.Raw(inner.transform, "Video", null);
            UIK.Fill(videoImg.rectTransform, 0f, 0f, 0f, 0f);
            // EnvelopeParent grows the video to cover the whole inner box, and the mask crops the
            // overflow. The 9:16 ratio is only initial, because UpdateVideoWindow sets the real
            // texture ratio each frame.
            videoFitter = videoImg.gameObject.AddComponent<AspectRatioFitter>();
            videoFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            videoFitter.aspectRatio = 9f / 16f;

            // Name tag along the bottom edge.
            Image shade = UIK.Box(inner.transform, "Shade", new Color(0f, 0f, 0f, 0.5f));
            UIK.BottomRow(shade.rectTransform, 0f, 30f);
            videoName = UIK.Label(shade.transform, "", 15, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIK.Fill(videoName.rectTransform, 10f, 0f, 8f, 0f);

            // Starts inactive; UpdateVideoWindow activates it only while its alpha is above zero.
            videoWin.gameObject.SetActive(false);
        }

        // ---- notifications outside the phone --------------------------
        private HudCard MakeHudCard()
        {
            // Cards are created without a position, because UpdateHudCards places them by their
            // index. The picture and icon share one rect, and ShowHud shrinks the icon into a
            // badge when a profile picture is present.
            Image outer = UIK.Box(root, "HudCard", PhoneAssets.Hex("11151c", 0.94f), 18);
            RectTransform rt = outer.rectTransform;
            rt.anchorMin = new Vector2(1f, 0.5f); rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(HudCardW, HudCardH);

            HudCard c = new HudCard();
            c.Rt = rt;
            c.Group = outer.gameObject.AddComponent<CanvasGroup>();
            c.Group.blocksRaycasts = false;
            c.Group.alpha = 0f;
            c.Accent = UIK.Box(outer.transform, "Accent", UIK.Blue, 3);
            UIK.Place(c.Accent.rectTransform, 8, Inset, 5, 64);
            c.Pic = UIK.Raw(outer.transform, "Pic", null);
            UIK.Place(c.Pic.rectTransform, 22, 17, 54, 54);
            c.Pic.enabled = false;
            c.Icon = UIK.Icon(outer.transform, null, Color.white);
            UIK.Place(c.Icon.rectTransform, 22, 17, 54, 54);
            c.Title = UIK.Label(outer.transform, "", 20, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(c.Title.rectTransform, 88, 10, 14, 50);
            c.Body = UIK.Label(outer.transform, "", 17, UIK.Sub, TextAnchor.UpperLeft);
            UIK.Fill(c.Body.rectTransform, 88, 37, 14, 24);
            c.Hint = UIK.Label(outer.transform, "", 14, UIK.Accent, TextAnchor.LowerRight, FontStyle.Bold);
            UIK.Fill(c.Hint.rectTransform, 88, 0, 16, 7);
            return c;
        }

        // =================================================================
        // public helpers / input
        // =================================================================
        internal IEnumerable<PhoneApp> HomeApps
        {
            // Lazily filters the live list, so each enumeration reflects the apps present at that
            // moment.
            get { foreach (PhoneApp a in apps) if (a.ShowInHome) yield return a; }
        }

        /// <summary>
        /// A linear search that also matches subclasses of T. It returns null when no app of that
        /// type is registered.
        /// </summary>
        internal T App<T>() where T : PhoneApp
        {
            foreach (PhoneApp a in apps) { T t = a as T; if (t != null) return t; }
            return null;
        }

        /// <summary>
        /// The checks run in order: no live player or a dead one does nothing silently, while a
        /// locked phone or empty battery shows a HUD card. The newest live card with a target wins,
        /// because ShowHud inserts at index 0. Its Until is zeroed so the card fades out, and
        /// Navigate runs after Open because it does nothing while the phone is closed.
        /// </summary>
        internal void TogglePhone()
        {
            // One press toggles once, whether the session or an open game reads it first.
            if (toggledFrame == Time.frameCount) return;
            toggledFrame = Time.frameCount;
            if (IsOpen) { Close(); return; }
            PlayerControllerB p = Local;
            if (p == null) return;
            if (p.isPlayerDead) return;
            if (!PhoneClient.Unlocked)
            {
                ShowHud(NotifyKind.Info, Loc.Get("hud.notbought"), Loc.Get("hud.notbought2", Loc.BuyCommand), null);
                return;
            }
            if (MyPhone.BatteryEmpty)
            {
                ShowHud(NotifyKind.Info, Loc.Get("hud.battery"), Loc.Get("hud.battery2"), null);
                return;
            }

            // Tapping a pending notification card opens the thing it's about.
            Target pendingTarget = null;
            foreach (HudCard c in hudCards)
            {
                if (c.Target != null && Time.unscaledTime < c.Until) { pendingTarget = c.Target; c.Until = 0f; break; }
            }
            Open(StartPage.Last);
            if (pendingTarget != null) Navigate(pendingTarget);
        }

        private int toggledFrame = -1;

        /// <summary>
        /// A second Open on an already open phone does nothing, except that asking for the call
        /// page during a call switches to the call screen.
        /// </summary>
        internal void Open(StartPage page)
        {
            PlayerControllerB p = Local;
            if (p == null || p.isPlayerDead || !MyPhone.Usable) return;
            if (IsOpen) { if (page == StartPage.Call && InCall) Show(CallScreen); return; }
            IsOpen = true; CameraMode = false; MouseOnPlayer = false;
            EnterTouchMode();
            ApplyWallpaper();
            frame.gameObject.SetActive(true);
            PhoneSession.Play2D(PhoneSynth.Unlock, 0.35f);

            PhoneApp start = Home;
            // Example: with a call pending, Last and Call both start on the call screen. With no
            // call, Last resumes a stored messages app but falls back to Home if the stored app
            // was the camera.
            if ((page == StartPage.Call || page == StartPage.Last) && InCall) start = CallScreen;
            else if (page == StartPage.Last && lastApp != null && !(lastApp is CameraApp) && !(lastApp is CallApp)) start = lastApp;
            // Clearing current stops Show from treating the start app as already shown, a case
            // that only refreshes. It also skips a second OnHide, because Close already called
            // one.
            current = null;
            Show(start);
            UpdateStatus();
            MyPhone.PushState(true);
        }

        /// <summary>
        /// True for an established call and for an outgoing call that is still pending.
        /// </summary>
        private static bool InCall { get { return PhoneCalls.MyCall() != null || PhoneCalls.Pending; } }

        /// <summary>
        /// Camera recording and the camera view stop before anything else. The frame is not hidden
        /// here: Update slides it out and deactivates it once slide falls to about zero.
        /// </summary>
        internal void Close()
        {
            if (!IsOpen) return;
            if (CameraMode) { CameraMode = false; VideoRecorder.Instance?.Stop(); PhoneCamera.Instance?.Exit(); }
            PhoneTextField.BlurAll();
            CloseDialog();
            if (current != null) { current.OnHide(); if (!(current is CallApp)) lastApp = current; }
            IsOpen = false; MouseOnPlayer = false;
            LeaveTouchMode();
            PhoneSession.Play2D(PhoneSynth.LockSound, 0.3f);
            MyPhone.PushState(true);
        }

        // Put the player into the game's menu state ("inSpecialMenu") and free the cursor.
        private void EnterTouchMode()
        {
            PlayerControllerB p = Local;
            if (p == null) return;
            p.inSpecialMenu = true;
            weSetMenu = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            // Hide the in-game interaction prompt.
            if (p.cursorIcon != null) p.cursorIcon.enabled = false;
            if (p.cursorTip != null) p.cursorTip.text = "";
        }

        /// <summary>
        /// The cursor is re-locked only when neither the terminal nor the quick menu is open, so
        /// leaving phone mode does not take the cursor away from those menus. Clearing the selected
        /// UI object stops a phone button from keeping keyboard focus.
        /// </summary>
        private void LeaveTouchMode()
        {
            PlayerControllerB p = Local;
            if (p != null && weSetMenu) p.inSpecialMenu = false;
            weSetMenu = false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            if (p != null && !p.inTerminalMenu && (p.quickMenuManager == null || !p.quickMenuManager.isMenuOpen))
            {
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
                UnityEngine.Cursor.visible = false;
            }
        }

        /// <summary>
        /// The phone stays open, but LeaveTouchMode clears the menu flag and locks the cursor
        /// before the camera view starts.
        /// </summary>
        internal void EnterCameraMode()
        {
            if (!IsOpen || CameraMode || !MyPhone.Usable) return;
            PhoneTextField.BlurAll();
            LeaveTouchMode();
            MouseOnPlayer = false;
            CameraMode = true;
            PhoneCamera.Instance?.Enter();
            MyPhone.PushState(true);
        }

        /// <summary>
        /// If the phone can still be used, this returns to touch mode on Home; otherwise it closes.
        /// CameraMode is already false by then, so Close does not stop the recorder a second time.
        /// </summary>
        internal void ExitCameraMode()
        {
            if (!CameraMode) return;
            CameraMode = false;
            VideoRecorder.Instance?.Stop();
            PhoneCamera.Instance?.Exit();
            if (IsOpen && MyPhone.Usable && Local != null && !Local.isPlayerDead)
            {
                MouseOnPlayer = false;
                EnterTouchMode();
                Show(Home);
                MyPhone.PushState(true);
            }
            else Close();
        }

        // Hands the mouse back to the player while the phone stays open, or
        // takes it back for the phone.
        internal bool ToggleMouse()
        {
            PlayerControllerB p = Local;
            if (!IsOpen || CameraMode || p == null || p.isPlayerDead) return false;
            PhoneTextField.BlurAll();
            if (MouseOnPlayer)
            {
                MouseOnPlayer = false;
                EnterTouchMode();
            }
            else
            {
                MouseOnPlayer = true;
                LeaveTouchMode();
                if (navHintText != null) navHintText.text = Loc.Get("ui.mousehint", KeyName(PhoneConfig.MouseKey.Value));
            }
            PhoneSession.Play2D(PhoneSynth.Click, 0.3f);
            return true;
        }

        /// <summary>
        /// Static like SetTyping, so ownership of isTypingChat is tracked once across instances.
        /// </summary>
        private static bool weSetTyping;

        /// <summary>
        /// Turning typing on always sets the flag. Turning it off clears the flag only if this
        /// class set it, so a typing state owned elsewhere is left alone.
        /// </summary>
        internal static void SetTyping(bool on)
        {
            PlayerControllerB p = Local;
            if (p == null) return;
            if (on) { p.isTypingChat = true; weSetTyping = true; }
            else if (weSetTyping) { p.isTypingChat = false; weSetTyping = false; }
        }

        /// <summary>
        /// Each press undoes one layer: text focus (even with the phone closed), then
        /// mouse-on-player (which closes), the dialog, camera mode, the app's own escape handling,
        /// and finally the phone. A false return means the phone was closed with no field focused.
        /// </summary>
        internal bool HandleEscape()
        {
            if (PhoneTextField.Focused != null) { PhoneTextField.BlurAll(); return true; }
            if (!IsOpen) return false;
            if (MouseOnPlayer) { Close(); return true; }
            if (dialog != null) { CloseDialog(); return true; }
            if (CameraMode) { ExitCameraMode(); return true; }
            if (current != null && current.HandleEscape()) return true;
            Close();
            return true;
        }

        /// <summary>
        /// In camera mode the wheel only zooms, by the sign of the value. Otherwise the first
        /// active registered view under the mouse scrolls by a fixed 110 units per event, whatever
        /// the wheel magnitude. The call returns true whenever the phone is open, even if nothing
        /// scrolled.
        /// </summary>
        internal bool HandleScroll(float value)
        {
            if (!IsOpen) return false;
            if (CameraMode) { PhoneCamera.Instance?.AddZoom(Mathf.Sign(value)); return true; }
            Mouse mouse = Mouse.current;
            if (mouse == null) return true;
            Vector2 pos = mouse.position.ReadValue();
            for (int i = scrolls.Count - 1; i >= 0; i--)
            {
                ScrollRect sr = scrolls[i];
                if (sr == null) { scrolls.RemoveAt(i); continue; }
                if (!sr.isActiveAndEnabled) continue;
                // A null camera is the correct argument for a screen-space overlay canvas.
                if (RectTransformUtility.RectangleContainsScreenPoint(sr.transform as RectTransform, pos, null))
                {
                    ScrollBy(sr, Mathf.Sign(value) * 110f);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Content y of 0 shows the top, and overflow is the furthest scroll. Example: content 1000
        /// tall in a 740 viewport gives overflow 260, so y = 200 moves to 90 on wheel-up and clamps
        /// to 260 on wheel-down. Zeroing velocity stops inertia from carrying on.
        /// </summary>
        private static void ScrollBy(ScrollRect sr, float delta)
        {
            if (sr.content == null || sr.viewport == null) return;
            float overflow = sr.content.rect.height - sr.viewport.rect.height;
            if (overflow <= 0) return;
            Vector2 p = sr.content.anchoredPosition;
            p.y = Mathf.Clamp(p.y - delta, 0f, overflow);
            sr.content.anchoredPosition = p;
            sr.velocity = Vector2.zero;
        }

        // ---- navigation ----------------------------------------------
        internal void Show(PhoneApp app)
        {
            if (app == null) return;
            CloseDialog();
            if (app == current && app.Root != null && app.Root.gameObject.activeSelf) { app.Refresh(); return; }

            PhoneTextField.BlurAll();
            // Switching to any non-camera app ends camera mode. Touch mode is restored only when
            // the phone is open.
            if (CameraMode && !(app is CameraApp))
            {
                CameraMode = false;
                VideoRecorder.Instance?.Stop();
                PhoneCamera.Instance?.Exit();
                if (IsOpen) EnterTouchMode();
            }
            if (current != null && current != app)
            {
                current.OnHide();
                if (!(current is CallApp)) lastApp = current;
            }
            foreach (PhoneApp a in apps)
                if (a != app && a.Root != null && a.Root.gameObject.activeSelf) a.Root.gameObject.SetActive(false);

            app.EnsureBuilt(content);
            app.Root.gameObject.SetActive(true);
            app.Root.SetAsLastSibling();
            current = app;
            statusBg.color = app.TransparentStatus ? new Color(0, 0, 0, 0.25f) : UIK.Card;
            app.OnShow();
            app.Refresh();
            MyPhone.PushState(false);
        }

        /// <summary>
        /// Each press pops one level: the dialog, then the app's own back handling, then Home, and
        /// from Home it closes the phone.
        /// </summary>
        internal void Back()
        {
            if (dialog != null) { CloseDialog(); return; }
            if (current != null && current.Back()) return;
            if (current != Home) Show(Home); else Close();
        }

        /// <summary>
        /// Goes to the call screen while a call is live or pending, otherwise back to the last
        /// ordinary app or Home.
        /// </summary>
        internal void LeaveCallScreen()
        {
            if (InCall) { Show(CallScreen); return; }
            Show(lastApp != null && !(lastApp is CallApp) && !(lastApp is CameraApp) ? lastApp : Home);
        }

        /// <summary>
        /// Key holds a conversation key for Chat and a post id for Post, and AppKey is used only by
        /// App. Recents and Call are shared instances because they carry no data.
        /// </summary>
        internal sealed class Target
        {
            internal enum Kind { App, Chat, Recents, Post, Call }
            internal Kind K;
            internal int Key;
            internal string AppKey;
            internal static readonly Target Recents = new Target { K = Kind.Recents };
            internal static readonly Target Call = new Target { K = Kind.Call };
            internal static Target Chat(int key) { return new Target { K = Kind.Chat, Key = key }; }
            internal static Target Post(int id) { return new Target { K = Kind.Post, Key = id }; }
            internal static Target App(string key) { return new Target { K = Kind.App, AppKey = key }; }
        }

        /// <summary>
        /// Nothing happens while the phone is closed. Each kind shows its app first and then opens
        /// the item inside it.
        /// </summary>
        internal void Navigate(Target t)
        {
            if (t == null || !IsOpen) return;
            switch (t.K)
            {
                case Target.Kind.Chat:
                    MessagesApp m = App<MessagesApp>(); Show(m); m.OpenConversation(t.Key); break;
                case Target.Kind.Recents:
                    DialerApp d = App<DialerApp>(); Show(d); d.ShowRecents(); break;
                case Target.Kind.Post:
                    FeedApp f = App<FeedApp>(); Show(f); f.OpenPost(t.Key); break;
                case Target.Kind.Call:
                    if (InCall) Show(CallScreen); break;
                case Target.Kind.App:
                    // The inner break only ends the search loop; the outer break leaves the
                    // switch. The first app with a matching key wins, and an unknown key does
                    // nothing.
                    foreach (PhoneApp a in apps) if (a.Key == t.AppKey) { Show(a); break; }
                    break;
            }
        }

        /// <summary>
        /// True only while that exact conversation is open in a mostly slid-in phone outside camera
        /// mode.
        /// </summary>
        internal bool IsViewingChat(int key)
        {
            return IsOpen && !CameraMode && slide > 0.5f && current is MessagesApp m && m.OpenKey == key;
        }
        internal bool IsViewingFeed { get { return IsOpen && !CameraMode && current is FeedApp && slide > 0.5f; } }

        internal void MarkDirty() { dirty = true; }

        internal void ApplyWallpaper()
        {
            Texture2D[] tex = PhoneAssets.Wallpapers;
            if (tex.Length == 0) return;
            // Negative settings are folded with Abs before the modulo. With three wallpapers, a
            // value of 7 or -7 both pick index 1.
            int i = Mathf.Abs(PhoneConfig.Wallpaper.Value) % tex.Length;
            wallpaper.texture = tex[i];
        }

        // ---- call-driven transitions ---------------------------------
        internal void OnIncomingCall(CallInfo c)
        {
            if (IsOpen) { if (CameraMode) ExitCameraMode(); Show(CallScreen); }
            MarkDirty();
        }

        /// <summary>
        /// Changes to calls that do not involve this player are not forwarded to the call screen.
        /// The phone jumps to the call screen only for a non-ended call, and never out of camera
        /// mode.
        /// </summary>
        internal void OnCallChanged(CallInfo now, CallInfo old)
        {
            int me = MyPhone.Me;
            if (now.Involves(me))
            {
                CallScreen.OnCallChanged(now, old);
                if (IsOpen && now.State != CallState.Ended && !(current is CallApp) && !CameraMode) Show(CallScreen);
            }
            MarkDirty();
        }

        internal void OnPhotoTaken(MediaStore.Item item)
        {
            // Update fades this at 3 alpha per second, so the 0.85 flash clears in about 0.28 s.
            if (flashOverlay != null) flashOverlay.color = new Color(1f, 1f, 1f, 0.85f);
            App<CameraApp>()?.SetLast(item);
            Toast(Loc.Get("cam.saved"));
        }

        internal void OnVideoSaved(MediaStore.Item item)
        {
            App<CameraApp>()?.SetLast(item);
            Toast(Loc.Get("cam.videosaved"));
            MarkDirty();
        }

        /// <summary>
        /// A newer toast replaces the text and restarts the two-second window. Update fades it in
        /// and out at 6 alpha per second.
        /// </summary>
        internal void Toast(string text)
        {
            if (toastText == null) return;
            toastText.text = text;
            toastUntil = Time.unscaledTime + 2f;
        }

        // =================================================================
        // notifications outside the phone
        // =================================================================
        internal enum NotifyKind { Info, Message, Mention, Missed, Call, Feed }

        private static string IconFor(NotifyKind kind)
        {
            switch (kind)
            {
                case NotifyKind.Message:
                case NotifyKind.Mention: return "icon_messages";
                case NotifyKind.Missed:
                case NotifyKind.Call: return "icon_phone";
                case NotifyKind.Feed: return "icon_feed";
                default: return "icon_settings";
            }
        }

        /// <summary>
        /// The colour strip beside a card or banner follows the kind; Info and any other value use
        /// the secondary text colour.
        /// </summary>
        private static Color AccentFor(NotifyKind kind)
        {
            switch (kind)
            {
                case NotifyKind.Message: return UIK.Blue;
                case NotifyKind.Mention: return UIK.Warn;
                case NotifyKind.Missed: return UIK.Danger;
                case NotifyKind.Call: return UIK.Accent;
                case NotifyKind.Feed: return PhoneAssets.Hex("e14b7d");
                default: return UIK.Sub;
            }
        }

        /// <summary>
        /// Does nothing while the phone cannot be used. When the phone is open outside camera mode,
        /// the single banner is overwritten, shown for 3.5 s, and from is ignored. Otherwise the
        /// notification becomes a HUD card.
        /// </summary>
        internal void Notify(NotifyKind kind, string title, string body, Target target, string icon = null, int from = -1)
        {
            if (!MyPhone.Usable) return;
            if (IsOpen && !CameraMode)
            {
                pbIcon.sprite = PhoneAssets.GetSprite(icon ?? IconFor(kind));
                pbAccent.color = AccentFor(kind);
                pbTitle.text = UIK.Clip(title, 32);
                pbBody.text = UIK.Clip(body, 58);
                pbTarget = target;
                pbUntil = Time.unscaledTime + 3.5f;
                pbGroup.gameObject.SetActive(true);
            }
            else ShowHud(kind, title, body, target, icon, from);
        }

        /// <summary>
        /// At most three cards are kept. Each is 88 tall in a 98-unit slot, leaving a 10-unit gap.
        /// </summary>
        private const int MaxHudCards = 3;
        private const float HudCardW = 430f;
        private const float HudCardH = 88f;

        // Newest card goes first; past MaxHudCards the oldest one is reused.
        internal void ShowHud(NotifyKind kind, string title, string body, Target target = null, string icon = null, int from = -1)
        {
            HudCard card;
            if (hudCards.Count >= MaxHudCards)
            {
                card = hudCards[hudCards.Count - 1];
                hudCards.RemoveAt(hudCards.Count - 1);
            }
            else card = MakeHudCard();

            hudCards.Insert(0, card);
            card.Icon.sprite = PhoneAssets.GetSprite(icon ?? IconFor(kind));
            Texture picture = from >= 0 ? ProfilePics.Get(from) : null;
            card.Pic.texture = picture;
            card.Pic.enabled = picture != null;
            // With a profile picture, the icon shrinks to a 26-unit badge overlapping the
            // lower-right of the 54-unit picture.
            if (picture != null) UIK.Place(card.Icon.rectTransform, 52, 47, 26, 26);
            else UIK.Place(card.Icon.rectTransform, 22, 17, 54, 54);
            card.Accent.color = AccentFor(kind);
            card.Title.text = UIK.Clip(title, 34);
            card.Body.text = UIK.Clip(body, 50);
            card.Target = target;
            // The hint appears only when the card has somewhere to go and the phone is unlocked,
            // since TogglePhone would otherwise stop before opening it.
            card.Hint.text = target != null && PhoneClient.Unlocked ? Loc.Get("hud.open", KeyName(PhoneConfig.OpenPhoneKey.Value)) : "";
            // Info cards stay for 6 s and other kinds for 5 s, measured in unscaled time.
            card.Until = Time.unscaledTime + (kind == NotifyKind.Info ? 6f : 5f);
            card.Placed = false;
            card.Group.alpha = 0f;
            card.Rt.SetAsLastSibling();
        }

        /// <summary>
        /// The target is cleared before navigating, so a second click during the fade-out does
        /// nothing.
        /// </summary>
        private void OnBannerClicked()
        {
            pbUntil = 0f;
            Target target = pbTarget;
            pbTarget = null;
            if (target != null) Navigate(target);
        }

        // =================================================================
        // dialogs
        // =================================================================
        internal void Confirm(string question, string yes, Action onYes)
        {
            CloseDialog();
            Button dim = UIK.Btn(overlay, "Dialog", new Color(0, 0, 0, 0.6f), 0, CloseDialog);
            dialog = dim.transform as RectTransform;
            UIK.Fill(dialog, 0, 0, 0, 0);
            Image box = UIK.Box(dialog, "Box", UIK.Card, 22);
            // Making the box a raycast target keeps clicks on it from reaching the backdrop button
            // and closing the dialog.
            box.raycastTarget = true;
            UIK.Center(box.rectTransform, 0, 0, 336, 190);
            UIK.Fill(UIK.Label(box.transform, question, 21, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 20, 20, 20, 80);

            UIK.Place(UIK.TextBtn(box.transform, Loc.Get("no"), 19, UIK.Card2, UIK.Text, 14, CloseDialog).transform as RectTransform, 20, 120, 140, 50);
            Component yesBtn = UIK.TextBtn(box.transform, yes, 19, UIK.Danger, Color.white, 14, () => { CloseDialog(); onYes?.Invoke(); });
            yesBtn.transform.SetAsLastSibling();   // draw over the backdrop
            RectTransform yr = yesBtn.transform as RectTransform;
            yr.anchorMin = new Vector2(1, 1); yr.anchorMax = new Vector2(1, 1); yr.pivot = new Vector2(1, 1);
            yr.anchoredPosition = new Vector2(-20, -120); yr.sizeDelta = new Vector2(140, 50);
        }

        /// <summary>
        /// Root of the open dialog, or null; Rebuild, Back, Show and HandleEscape all check it.
        /// </summary>
        private RectTransform dialog;

        internal void CloseDialog()
        {
            if (dialog == null) return;
            Destroy(dialog.gameObject);
            dialog = null;
        }

        // =================================================================
        // per-frame
        // =================================================================
        private void Update()
        {
            PlayerControllerB p = Local;
            if (IsOpen)
            {
                if (p == null || p.isPlayerDead || p.inTerminalMenu || !MyPhone.Usable)
                {
                    Close();
                }
                else if (!CameraMode && !MouseOnPlayer)
                {
                    // Something else cleared the menu state; step back.
                    if (!p.inSpecialMenu) Close();
                    else
                    {
                        if (UnityEngine.Cursor.lockState != CursorLockMode.None) UnityEngine.Cursor.lockState = CursorLockMode.None;
                        if (!UnityEngine.Cursor.visible) UnityEngine.Cursor.visible = true;
                    }
                }
            }

            // slide in/out
            float target = IsOpen ? 1f : 0f;
            if (!Mathf.Approximately(slide, target))
            {
                // At 5.5 per second a full slide takes about 0.18 s. The cubic ease-out moves fast
                // first: at slide 0.5, e = 1 - 0.125 = 0.875 of the travel.
                slide = Mathf.MoveTowards(slide, target, Time.unscaledDeltaTime * 5.5f);
                float e = 1f - Mathf.Pow(1f - slide, 3f);
                frame.anchoredPosition = new Vector2(FrameX, Mathf.Lerp(-(FrameH + 200f), 0f, e));
                // The frame deactivates only once slide is almost zero, so it is still visible
                // while sliding out.
                frame.gameObject.SetActive(slide > 0.001f);
            }

            // status bar (throttled)
            if (frame.gameObject.activeSelf)
            {
                statusTimer -= Time.unscaledDeltaTime;
                // The clock and battery text refresh every half second rather than every frame.
                if (statusTimer <= 0f) { statusTimer = 0.5f; UpdateStatus(); }
                if (current != null && IsOpen)
                {
                    // The open app refreshes on a mark and ticks every frame, and Home badges
                    // refresh even when Home is not shown. A mark made while the frame is hidden
                    // is dropped by the reset below, but Open's Show refreshes the app anyway.
                    if (dirty) current.Refresh();
                    current.Tick();
                }
                if (dirty) Home.RefreshBadges();
            }
            dirty = false;

            if (navHintGroup != null)
                navHintGroup.alpha = Mathf.MoveTowards(navHintGroup.alpha, IsOpen && MouseOnPlayer ? 1f : 0f, Time.unscaledDeltaTime * 8f);

            if (toastGroup != null)
            {
                toastGroup.alpha = Mathf.MoveTowards(toastGroup.alpha, Time.unscaledTime < toastUntil ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                // Lift the toast above the camera app's bottom row.
                RectTransform tr = toastGroup.transform as RectTransform;
                // 222 lifts the toast over the camera app's bottom controls, and 82 is its normal
                // spot.
                float want = current is CameraApp ? 222f : 82f;
                if (Mathf.Abs(tr.anchoredPosition.y - want) > 0.5f) tr.anchoredPosition = new Vector2(0, want);
            }

            if (pbGroup != null)
            {
                // The banner fades out as soon as the phone closes, and it is deactivated once
                // invisible so it stops catching clicks.
                pbGroup.alpha = Mathf.MoveTowards(pbGroup.alpha, Time.unscaledTime < pbUntil && IsOpen ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                if (pbGroup.alpha <= 0f && pbGroup.gameObject.activeSelf) pbGroup.gameObject.SetActive(false);
            }

            if (flashOverlay != null && flashOverlay.color.a > 0f)
                flashOverlay.color = new Color(1f, 1f, 1f, Mathf.MoveTowards(flashOverlay.color.a, 0f, Time.unscaledDeltaTime * 3f));

            // HUD cards and the call pill count as in-world only for a live player with the phone
            // closed or in camera mode.
            bool inWorld = p != null && !p.isPlayerDead && (!IsOpen || CameraMode);

            UpdateVideoWindow(p);     // vertical offset it gets has to be known before stacking the cards
            UpdateHudCards(inWorld);
            UpdateCallPill(p, inWorld && MyPhone.Usable);
        }

        // How far down the notification stack and the pill move so they
        // clear the video window in the top-right corner.
        private float videoShift;

        /// <summary>
        /// The window shows only for an active call whose other side has video with a fresh remote
        /// frame, and not while the call screen is visible. dt is a frame-rate independent easing
        /// factor: at 60 fps it is about 1 - e^(-0.167), roughly 0.15.
        /// </summary>
        private void UpdateVideoWindow(PlayerControllerB local)
        {
            PhoneConfig.VideoWindowPos pos = PhoneConfig.VideoWindowPosition.Value;
            CallInfo c = PhoneCalls.MyCall();
            int me = MyPhone.Me;
            bool onCallScreen = IsOpen && !CameraMode && current is CallApp && slide > 0.5f;
            bool show = pos != PhoneConfig.VideoWindowPos.Off && local != null && !local.isPlayerDead && MyPhone.Usable
                        && c != null && c.State == CallState.Active && c.HasVideo(c.Other(me))
                        && VideoCall.HasFreshRemote(c)
                        && !onCallScreen;       // the call screen has its own video view

            float dt = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
            videoGroup.alpha = Mathf.MoveTowards(videoGroup.alpha, show ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            bool active = videoGroup.alpha > 0.001f;
            if (videoWin.gameObject.activeSelf != active) videoWin.gameObject.SetActive(active);

            float lift = 0f;    // how much this window takes out of the right-hand corner
            if (show)
            {
                Texture2D tex = VideoCall.Remote;
                if (videoImg.texture != tex) videoImg.texture = tex;
                // A zero-height texture falls back to 9:16 portrait, avoiding a division by zero.
                float aspect = tex.height > 0 ? (float)tex.width / tex.height : 0.5625f;
                if (Mathf.Abs(videoFitter.aspectRatio - aspect) > 0.001f) videoFitter.aspectRatio = aspect;
                videoName.text = UIK.Clip(PhoneCalls.OtherName(c), 22);

                // Landscape windows are 220 tall and portrait ones 300, times the size setting
                // clamped to 0.5 to 2. Example: 640 x 480 gives an aspect of 1.33, so at size 1
                // the window is 220 tall and about 293 wide.
                float h = (aspect > 1f ? 220f : 300f) * Mathf.Clamp(PhoneConfig.VideoWindowSize.Value, 0.5f, 2f);
                float w = h * Mathf.Clamp(aspect, 0.4f, 2.4f);
                // TopRight keeps both. BottomRight keeps only right, TopLeft keeps only
                // top, and any other position falls to bottom left.
                bool right = pos == PhoneConfig.VideoWindowPos.TopRight || pos == PhoneConfig.VideoWindowPos.BottomRight;
                bool top = pos == PhoneConfig.VideoWindowPos.TopRight || pos == PhoneConfig.VideoWindowPos.TopLeft;
                Vector2 anchor = new Vector2(right ? 1f : 0f, top ? 1f : 0f);
                videoWin.anchorMin = videoWin.anchorMax = anchor;
                videoWin.pivot = anchor;
                // On the right it moves aside while the phone is open.
                float gapX = right ? (IsOpen ? 534f : 36f) : 36f;
                videoWin.anchoredPosition = new Vector2(right ? -gapX : 36f, top ? -40f : 40f);
                videoWin.sizeDelta = new Vector2(w, h);

                if (right && top)
                {
                    // The top edge is 540 above the middle. Example with h = 300: 540 - 352 - 36 =
                    // 152, so lift = 400 - 152 = 248 and the pill centre moves from 400 down to
                    // 152, keeping its 36-unit upper half clear of the window.
                    float clearY = 540f - (40f + h + Inset) - 36f;   // highest spot below the window the pill may sit at
                    lift = Mathf.Max(0f, 400f - clearY);
                }
            }

            videoShift = Mathf.Lerp(videoShift, lift, dt);
            // The shift snaps once within half a unit, so the cards and pill stop creeping.
            if (Mathf.Abs(videoShift - lift) < 0.5f) videoShift = lift;
        }

        // ---- stacked notification cards --------------------------------
        private void UpdateHudCards(bool allowed)
        {
            // The cards use the same column as the pill: beside the open frame, or 36 units from
            // the edge when it is closed.
            float x = IsOpen ? -534f : -36f;
            float dt = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
            for (int i = hudCards.Count - 1; i >= 0; i--)
            {
                HudCard card = hudCards[i];
                bool wantShown = Time.unscaledTime < card.Until;
                float top = 300f - videoShift - i * 98f;
                if (!card.Placed) { card.Placed = true; card.Y = top; }
                card.Y = Mathf.Lerp(card.Y, top, dt);

                float alpha = Mathf.MoveTowards(card.Group.alpha, allowed && wantShown ? 1f : 0f, Time.unscaledDeltaTime * 5f);
                card.Group.alpha = alpha;
                card.Rt.anchoredPosition = new Vector2(x + (1f - alpha) * 70f, card.Y);

                if (!wantShown && alpha <= 0f)
                {
                    Destroy(card.Rt.gameObject);
                    hudCards.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The percentage is rounded, so 0.996 shows 100%. The fill is red below 15%, amber below
        /// 35% and the accent colour otherwise, so 0.2 shows amber.
        /// </summary>
        private void UpdateStatus()
        {
            clockText.text = PhoneSession.ClockText();
            float battery = MyPhone.Battery;
            batteryText.text = Mathf.RoundToInt(battery * 100f).ToString() + "%";
            batteryFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(battery), 1f);
            batteryFill.color = battery < 0.15f ? UIK.Danger : battery < 0.35f ? UIK.Warn : UIK.Accent;
            chargeIcon.enabled = MyPhone.ChargingNow;
        }

        /// <summary>
        /// An incoming ring pulses the dot and lists the accept and decline keys. An outgoing ring
        /// or a pending dial shows the amber dot, and an active call shows its duration and a mute
        /// marker. With no title the pill fades out, keeping the last text because the labels are
        /// written only while shown.
        /// </summary>
        private void UpdateCallPill(PlayerControllerB local, bool allowed)
        {
            string title = null, sub = null;
            Color dotColor = UIK.Accent;
            if (allowed && local != null)
            {
                int me = MyPhone.Me;
                CallInfo c = PhoneCalls.MyCall();
                if (c != null)
                {
                    string other = PhoneCalls.OtherName(c);
                    if (c.State == CallState.Ringing && c.TargetPlayer == me)
                    {
                        title = Loc.Get("call.from", other);
                        sub = Loc.Get("call.keys", KeyName(PhoneConfig.AcceptCallKey.Value), KeyName(PhoneConfig.DeclineCallKey.Value));
                        // PingPong over the range 1 at double speed takes the dot from accent to
                        // white and back once per second.
                        dotColor = Color.Lerp(UIK.Accent, Color.white, Mathf.PingPong(Time.unscaledTime * 2f, 1f));
                    }
                    else if (c.State == CallState.Ringing)
                    {
                        title = Loc.Get("call.ringingto", other);
                        sub = Loc.Get("call.hangupkey", KeyName(PhoneConfig.DeclineCallKey.Value));
                        dotColor = UIK.Warn;
                    }
                    else
                    {
                        title = Loc.Get("call.with", other) + "  " + UIK.Duration(Time.time - c.ActiveSince);
                        sub = Loc.Get("call.hangupkey", KeyName(PhoneConfig.DeclineCallKey.Value));
                        if (c.IsMuted(me)) sub = Loc.Get("call.mute") + " · " + sub;
                    }
                }
                else if (PhoneCalls.Pending)
                {
                    title = Loc.Get("call.ringingto", PhoneCalls.NameForNumber(PhoneCalls.PendingNumber));
                    sub = Loc.Get("call.hangupkey", KeyName(PhoneConfig.DeclineCallKey.Value));
                    dotColor = UIK.Warn;
                }
            }

            bool show = title != null;
            if (show) { pillTitle.text = UIK.Clip(title, 38); pillSub.text = sub; pillDot.color = dotColor; }
            // The pill is repositioned every frame, even while hidden, so it is already beside the
            // frame or clear of the video window when it fades in.
            pillRt.anchoredPosition = new Vector2(IsOpen ? -534f : -36f, 400f - videoShift);
            pillGroup.alpha = Mathf.MoveTowards(pillGroup.alpha, show ? 1f : 0f, Time.unscaledDeltaTime * 6f);
        }

        /// <summary>
        /// Key.None shows as "-". The keyboard's display name is tried first and uppercased. The
        /// enum name is the fallback when there is no keyboard, the name is empty or the lookup
        /// throws.
        /// </summary>
        internal static string KeyName(Key k)
        {
            if (k == Key.None) return "-";
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    string n = kb[k].displayName;        // layout-aware: "F", "Ł", …
                    if (!string.IsNullOrEmpty(n)) return n.ToUpperInvariant();
                }
            }
            catch { }
            return k.ToString();
        }
    }
}
