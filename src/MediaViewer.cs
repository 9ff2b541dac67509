/*
 * Two phone UI widgets. MediaViewer is an overlay that Create builds hidden; ShowImage or
 * ShowVideo fills it, fits the aspect ratio to the texture and brings it to the front, and a video
 * starts playing through a ClipPlayer while Update keeps the progress bar and time label in step.
 * PhoneTextField is a typed text box, and at most one of them is Focused at a time. Focusing
 * subscribes to the keyboard's text input and tells PhoneUI that typing is on, and blurring,
 * disabling or destroying the field undoes both. Typed and pasted text goes through Insert,
 * deletions through Backspace, and both cap the length and report the change.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    /// <summary>Shows one photo or video maximised inside the phone screen.</summary>
    internal sealed class MediaViewer : MonoBehaviour
    {
        private RawImage image;
        private AspectRatioFitter fitter;
        private ClipPlayer player;
        private Image playIcon;
        private RectTransform progressBar;
        private Image progressFill;
        private Text timeText;
        private bool isVideo;

        internal bool Visible => gameObject.activeSelf;

        /// <summary>
        /// The viewer root is a dark button filling the parent, so clicks on its background reach
        /// OnClick.
        /// </summary>
        internal static MediaViewer Create(RectTransform parent)
        {
            var btn = UIK.Btn(parent, "Viewer", new Color(0f, 0f, 0f, .95f), 0, null, false);
            var root = (RectTransform)btn.transform;
            UIK.Fill(root, 0f, 0f, 0f, 0f);
            var v = btn.gameObject.AddComponent<MediaViewer>();
            btn.onClick.AddListener(v.OnClick);

            var holder = UIK.Node(root, "Holder");
            UIK.Fill(holder, 6f, 50f, 6f, 70f);
            // RectMask2D clips the image to the holder's rectangle.
            holder.gameObject.AddComponent<RectMask2D>();

            v.image = UIK.Raw(holder, "Image");
            UIK.Fill(v.image.rectTransform, 0f, 0f, 0f, 0f);
            v.fitter = v.image.gameObject.AddComponent<AspectRatioFitter>();
            v.fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // 9:16 is the starting aspect ratio until media with a known size is shown.
            v.fitter.aspectRatio = 9f / 16f;

            v.player = v.image.gameObject.AddComponent<ClipPlayer>();
            v.player.Target = v.image;

            v.playIcon = UIK.Icon(root, PhoneAssets.GetSprite("g_play"), new Color(1f, 1f, 1f, .85f));
            UIK.Center(v.playIcon.rectTransform, 0f, 0f, 84f, 84f);

            var close = UIK.IconBtn(root, "g_close", new Color(1f, 1f, 1f, .15f), Color.white, 22f, v.Hide);
            var cr = (RectTransform)close.transform;
            cr.anchorMin = cr.anchorMax = cr.pivot = new Vector2(1f, 1f);
            cr.anchoredPosition = new Vector2(-10f, -6f);
            cr.sizeDelta = new Vector2(40f, 40f);

            var bar = UIK.Box(root, "Progress", new Color(1f, 1f, 1f, .2f), 3);
            v.progressBar = bar.rectTransform;
            UIK.BottomRow(v.progressBar, 76f, 6f, 20f, 90f);
            // The fill starts zero wide; UpdateBar sets its right anchor to the playback fraction.
            v.progressFill = UIK.Box(bar.transform, "Fill", UIK.Blue, 3);
            var fr = v.progressFill.rectTransform;
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = new Vector2(0f, 1f);
            fr.offsetMax = fr.offsetMin = Vector2.zero;
            v.timeText = UIK.Label(root, "", 14, UIK.Sub, TextAnchor.MiddleRight);
            UIK.BottomRow(v.timeText.rectTransform, 68f, 22f, 20f, 16f);

            // An empty node along the bottom, exposed through the Toolbar property.
            v.Toolbar = UIK.Node(root, "Toolbar");
            UIK.BottomRow(v.Toolbar, 0f, 64f, 0f, 0f);

            // The viewer starts hidden until media is shown.
            btn.gameObject.SetActive(false);
            return v;
        }

        internal RectTransform Toolbar { get; private set; }

        internal void ShowImage(Texture tex)
        {
            // Unloads any previous clip, so a still image never sits under an old video.
            player.Unload();
            isVideo = false;
            image.texture = tex;
            // A null texture shows as plain black.
            image.color = tex != null ? Color.white : Color.black;
            // Example: a 1920×1080 texture sets the ratio to about 1.78; a zero height keeps the
            // previous ratio.
            if (tex != null && tex.height > 0) fitter.aspectRatio = (float)tex.width / tex.height;
            Open();
        }

        internal bool ShowVideo(byte[] avi, Texture poster)
        {
            isVideo = true;
            image.color = Color.white;
            // If the clip fails to load, the poster is shown as a still, isVideo is cleared so
            // clicks do nothing and the bar stays hidden, and false is returned.
            if (!player.Load(avi))
            {
                image.texture = poster;
                if (poster != null && poster.height > 0) fitter.aspectRatio = (float)poster.width / poster.height;
                isVideo = false;
                Open();
                return false;
            }
            var tex = player.Texture;
            if (tex != null && tex.height > 0) fitter.aspectRatio = (float)tex.width / tex.height;
            Open();
            // autoplay
            player.Play();
            return true;
        }

        private void Open()
        {
            gameObject.SetActive(true);
            // Being the last sibling makes it draw over the rest of the screen.
            transform.SetAsLastSibling();
            // Runs at once, so the bar and play icon are right on the first frame.
            UpdateBar();
        }

        internal void Hide()
        {
            // Unloads the clip and drops the texture reference before hiding.
            if (player != null) player.Unload();
            if (image != null) image.texture = null;
            gameObject.SetActive(false);
        }

        private void OnClick()
        {
            // Clicks only toggle playback while a loaded video is shown.
            if (isVideo) player.Toggle();
        }

        private void Update() => UpdateBar();

        private void UpdateBar()
        {
            bool show = isVideo && player.Loaded;
            progressBar.gameObject.SetActive(show);
            timeText.gameObject.SetActive(show);
            playIcon.enabled = show && !player.Playing;
            if (!show) return;
            // The 0.01 floor prevents division by zero. Example: position 30 of 120 seconds puts
            // the fill's right anchor at 0.25.
            float dur = Mathf.Max(.01f, player.Duration);
            progressFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(player.Position / dur), 1f);
            timeText.text = UIK.Duration(player.Position) + " / " + UIK.Duration(dur);
        }
    }

    /// <summary>
    /// A text box typed into from the keyboard, used only through the phone UI's own focus.
    /// </summary>
    internal sealed class PhoneTextField : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        internal string Value = "";
        internal Text Display;
        internal Text Placeholder;
        internal Image Background;
        internal bool MultiLine;
        /// <summary>
        /// Cap enforced by both SetValue and Insert.
        /// </summary>
        internal int MaxLength = 300;
        internal System.Action<string> OnSubmit;
        internal System.Action<string> OnChanged;
        internal Color IdleColor;
        internal Color FocusColor;

        /// <summary>
        /// The single field that gets keyboard text; focusing another blurs this one first.
        /// </summary>
        internal static PhoneTextField Focused { get; private set; }

        internal static PhoneTextField Create(Transform parent, string placeholder, int fontSize, bool multiLine)
        {
            var bg = UIK.Box(parent, "TextField", UIK.Card2, 14);
            // A raycast target so the box receives OnPointerClick.
            bg.raycastTarget = true;
            var f = bg.gameObject.AddComponent<PhoneTextField>();
            f.Background = bg;
            f.IdleColor = UIK.Card2;
            f.FocusColor = PhoneAssets.Hex("2f3747");
            f.MultiLine = multiLine;

            var a = multiLine ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
            f.Display = UIK.Label(bg.transform, "", fontSize, UIK.Text, a);
            UIK.Fill(f.Display.rectTransform, 14f, multiLine ? 10 : 0, 14f, multiLine ? 10 : 0);
            // A single line does not wrap and overflows sideways; Refresh shows only its tail.
            f.Display.verticalOverflow = multiLine ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;
            f.Display.horizontalOverflow = multiLine ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            f.Placeholder = UIK.Label(bg.transform, placeholder, fontSize, UIK.Sub, a, FontStyle.Italic);
            UIK.Fill(f.Placeholder.rectTransform, 14f, multiLine ? 10 : 0, 14f, multiLine ? 10 : 0);
            f.Refresh();
            return f;
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) => Focus();

        internal void Focus()
        {
            if (Focused == this) return;
            if (Focused != null) Focused.Blur();
            Focused = this;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Focus adds the text handler that Blur removes, so a field is never subscribed twice.
            if (kb != null) kb.onTextInput += OnText;
            PhoneUI.SetTyping(true);
            blink = 0f;
            Refresh();
        }

        internal void Blur()
        {
            if (Focused != this) return;
            Focused = null;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null) kb.onTextInput -= OnText;
            PhoneUI.SetTyping(false);
            Refresh();
        }

        internal static void BlurAll()
        {
            if (Focused != null) Focused.Blur();
        }

        internal void SetValue(string v)
        {
            // Null becomes empty, and a 350-character value keeps its first 300; OnChanged is not
            // raised.
            Value = v ?? "";
            if (Value.Length > MaxLength) Value = Value.Substring(0, MaxLength);
            Refresh();
        }

        internal void Enter()
        {
            // Enter adds a new line in multi-line fields and submits in single-line ones.
            if (MultiLine) Insert("\n");
            else OnSubmit?.Invoke(Value);
        }

        private void Insert(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Example: with a limit of 300 and 298 characters, pasting "hello" adds only "he".
            int room = MaxLength - Value.Length;
            if (room <= 0) return;
            if (s.Length > room) s = s.Substring(0, room);
            Value += s;
            blink = 0f;
            Refresh();
            OnChanged?.Invoke(Value);
        }

        private void Backspace(bool word)
        {
            if (Value.Length == 0) return;
            if (!word) Value = Value.Substring(0, Value.Length - 1);
            else
            {
                var trimmed = Value.TrimEnd();
                int i = trimmed.LastIndexOf(' ');
                // Word delete example: "hello big world  " trims to "hello big world", whose last
                // space is at index 9, leaving "hello big "; with no space left the value becomes
                // empty.
                Value = i < 0 ? "" : Value.Substring(0, i + 1);
            }
            blink = 0f;
            Refresh();
            OnChanged?.Invoke(Value);
        }

        /// <summary>
        /// Static: once any field gets a backspace character, Update stops polling the key for all
        /// fields, so one press is not handled twice.
        /// </summary>
        private static bool osSendsBackspace;

        private void OnText(char c)
        {
            if (Focused != this) return;
            switch (c)
            {
                // Backspace arrives as a character where the OS sends it,
                // Update polls the key as the fallback.
                case '\b': osSendsBackspace = true; Backspace(false); break;
                // 0x7F deletes a whole word, like Ctrl with Backspace in Update.
                case (char)0x7F: Backspace(true); break;
                // 0x16 pastes the system clipboard after Sanitize.
                case (char)0x16: Insert(Sanitize(GUIUtility.systemCopyBuffer)); break;
                default:
                    // Other control characters are dropped.
                    if (!char.IsControl(c)) Insert(c.ToString());
                    break;
            }
        }

        // Pasted text without control characters, newlines kept only in
        // multi-line fields.
        private string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Carriage returns are removed so Windows line ends become a single newline.
            s = s.Replace("\r", "");
            if (!MultiLine) s = s.Replace('\n', ' ');
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsControl(c) || (MultiLine && c == '\n')) sb.Append(c);
            return sb.ToString();
        }

        private float blink;

        private void Update()
        {
            if (Focused != this) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Holding Ctrl turns a backspace into a word delete.
            if (kb != null && !osSendsBackspace && kb.backspaceKey.wasPressedThisFrame)
                Backspace(kb.ctrlKey.isPressed);
            if (kb != null && kb[UnityEngine.InputSystem.Key.Enter].wasPressedThisFrame) Enter();
            // blink wraps each second; Refresh shows the bar for the first 0.55 s and a space
            // after, so the text width stays the same.
            blink += Time.unscaledDeltaTime;
            if (blink > 1f) blink -= 1f;
            Refresh();
        }

        private void OnDisable() => Blur();

        private void OnDestroy()
        {
            // Does the same as Blur without Refresh, since the field is being destroyed.
            if (Focused == this)
            {
                Focused = null;
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null) kb.onTextInput -= OnText;
                PhoneUI.SetTyping(false);
            }
        }

        private void Refresh()
        {
            if (Display == null) return;
            bool f = Focused == this;
            string cursor = f && blink < .55f ? "|" : f ? " " : "";
            string text = Value;
            // Example: 30 characters show as "…" plus the last 25, which keeps the end being typed
            // visible.
            if (!MultiLine && text.Length > 26) text = "…" + text.Substring(text.Length - 25);
            Display.text = text + cursor;
            // The placeholder shows only when the value is empty and the field is not focused.
            if (Placeholder != null) Placeholder.enabled = Value.Length == 0 && !f;
            if (Background != null) Background.color = f ? FocusColor : IdleColor;
        }
    }
}
