/*
 * A small UI kit the phone's apps are built from. It creates plain UnityEngine.UI objects
 * (nodes, boxes, labels, icons, buttons and vertical scroll lists) and places them with a few
 * layout helpers whose y values grow downwards from the parent's top edge (Place, Row) or upwards
 * from its bottom edge (BottomRow). Scroll lists stack their children top to bottom; each child's
 * height is its LayoutElement.preferredHeight, so a row may set that after it was created. The
 * colour fields hold the phone's dark theme.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    internal static class UIK
    {
        // ---- Theme colours --------------------------------------------
        internal static readonly Color Bg = new Color(0.067f, 0.078f, 0.098f, 1f);
        internal static readonly Color Card = new Color(0.118f, 0.133f, 0.165f, 1f);
        internal static readonly Color Card2 = new Color(0.176f, 0.196f, 0.239f, 1f);
        internal static readonly Color Text = new Color(0.945f, 0.953f, 0.965f, 1f);
        internal static readonly Color Sub = new Color(0.588f, 0.620f, 0.671f, 1f);
        internal static readonly Color Blue = new Color(0.239f, 0.545f, 0.992f, 1f);
        internal static readonly Color Accent = new Color(0.184f, 0.749f, 0.443f, 1f);
        internal static readonly Color Danger = new Color(0.898f, 0.247f, 0.278f, 1f);
        internal static readonly Color Warn = new Color(1f, 0.757f, 0.196f, 1f);
        internal static readonly Color Clear = new Color(0f, 0f, 0f, 0f);

        private static Font font;
        private static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();

        private static Font DefaultFont
        {
            get
            {
                if (font == null) font = Font.CreateDynamicFontFromOSFont("Arial", 16);
                return font;
            }
        }

        // ---- Nodes and graphics ---------------------------------------

        /// <summary>An empty UI object with a RectTransform, parented to parent and filling it.</summary>
        internal static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.localScale = Vector3.one;
            Fill(rt);
            return rt;
        }

        /// <summary>A coloured rectangle, rounded when radius is above zero. Fills the parent.</summary>
        internal static Image Box(Transform parent, string name, Color color, float radius = 0f)
        {
            RectTransform rt = Node(parent, name);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            if (radius > 0f)
            {
                img.sprite = Rounded(radius);
                img.type = Image.Type.Sliced;
            }
            return img;
        }

        /// <summary>A coloured disc. Fills the parent until placed.</summary>
        internal static Image Circle(Transform parent, string name, Color color)
        {
            RectTransform rt = Node(parent, name);
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = PhoneAssets.Circle;
            img.color = color;
            img.preserveAspect = true;
            return img;
        }

        /// <summary>A non-clickable sprite named "Icon", white unless a colour is given.</summary>
        internal static Image Icon(Transform parent, Sprite sprite, Color? color = null)
        {
            RectTransform rt = Node(parent, "Icon");
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color ?? Color.white;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A RawImage showing tex (which may be null and set later). Fills the parent.</summary>
        internal static RawImage Raw(Transform parent, string name, Texture tex = null)
        {
            RectTransform rt = Node(parent, name);
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.color = Color.white;
            return img;
        }

        /// <summary>A text label that fills the parent.</summary>
        internal static Text Label(Transform parent, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleLeft, FontStyle style = FontStyle.Normal)
        {
            RectTransform rt = Node(parent, "Label");
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = DefaultFont;
            t.text = text ?? "";
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.fontStyle = style;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = false;
            t.raycastTarget = false;
            return t;
        }

        // ---- Buttons ---------------------------------------------------

        /// <summary>
        /// A clickable coloured rectangle filling the parent. With tint off the button gives no
        /// colour feedback when pressed (for full-screen images and similar).
        /// </summary>
        internal static Button Btn(Transform parent, string name, Color color, float radius,
            Action onClick = null, bool tint = true)
        {
            Image img = Box(parent, name, color, radius);
            img.raycastTarget = true;
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            b.transition = tint ? Selectable.Transition.ColorTint : Selectable.Transition.None;
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        /// <summary>A button with a centred text label (its only Text child).</summary>
        internal static Button TextBtn(Transform parent, string text, int size, Color bg, Color fg,
            float radius, Action onClick = null)
        {
            Button b = Btn(parent, text, bg, radius, onClick);
            Text t = Label(b.transform, text, size, fg, TextAnchor.MiddleCenter, FontStyle.Bold);
            Fill(t.rectTransform, 4f, 0f, 4f, 0f);
            return b;
        }

        /// <summary>
        /// A button showing the glyph sprite at size x size in its middle. Round buttons use the
        /// circle sprite as background. The button is size*2 square and centred until placed.
        /// </summary>
        internal static Button IconBtn(Transform parent, string glyph, Color bg, Color fg, float size,
            Action onClick = null, bool round = false)
        {
            Button b = Btn(parent, glyph, bg, round ? 0f : 12f, onClick);
            if (round)
            {
                var img = b.GetComponent<Image>();
                img.sprite = PhoneAssets.Circle;
                img.type = Image.Type.Simple;
            }
            Center(b.transform, 0f, 0f, size * 2f, size * 2f);
            Image icon = Icon(b.transform, PhoneAssets.GetSprite(glyph), fg);
            Center(icon.rectTransform, 0f, 0f, size, size);
            return b;
        }

        // ---- Layout ----------------------------------------------------

        /// <summary>Stretches rt over its parent, inset by the given margins.</summary>
        internal static void Fill(Transform t, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            if (!(t is RectTransform rt)) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(-(left + right), -(top + bottom));
            rt.anchoredPosition = new Vector2((left - right) / 2f, (bottom - top) / 2f);
        }

        /// <summary>Puts t at x, y (its top-left corner, y downwards from the parent's top) with size w x h.</summary>
        internal static void Place(Transform t, float x, float y, float w, float h)
        {
            if (!(t is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>Centres t on the parent's middle, offset by x, y (y upwards), with size w x h.</summary>
        internal static void Center(Transform t, float x, float y, float w, float h)
        {
            if (!(t is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>A full-width band of the given height, top units below the parent's top edge.</summary>
        internal static void Row(Transform t, float top, float height, float left = 0f, float right = 0f)
        {
            if (!(t is RectTransform rt)) return;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(-(left + right), height);
            rt.anchoredPosition = new Vector2((left - right) / 2f, -top);
        }

        /// <summary>A full-width band of the given height, bottom units above the parent's bottom edge.</summary>
        internal static void BottomRow(Transform t, float bottom, float height, float left = 0f, float right = 0f)
        {
            if (!(t is RectTransform rt)) return;
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(-(left + right), height);
            rt.anchoredPosition = new Vector2((left - right) / 2f, bottom);
        }

        // ---- Pages and lists -------------------------------------------

        /// <summary>
        /// Adds a title bar of the given height to page and returns the body node that fills the
        /// rest of the page below it.
        /// </summary>
        internal static RectTransform Header(Transform page, string title, out Text titleText, float height = 60f)
        {
            RectTransform bar = Node(page, "Header");
            Row(bar, 0f, height);
            titleText = Label(bar, title, 24, Text, TextAnchor.MiddleLeft, FontStyle.Bold);
            Fill(titleText.rectTransform, 20f, 0f, 64f, 0f);
            titleText.horizontalOverflow = HorizontalWrapMode.Overflow;

            RectTransform body = Node(page, "Body");
            Fill(body, 0f, height, 0f, 0f);
            return body;
        }

        /// <summary>
        /// A vertical scroll view filling parent. Rows added to content (Item, ItemBtn, or any node
        /// with a LayoutElement) are stacked top to bottom with spacing between them, padX at the
        /// sides and padY above the first and below the last.
        /// </summary>
        internal static ScrollRect Scroll(Transform parent, out RectTransform content,
            float spacing = 0f, float padX = 0f, float padY = 0f)
        {
            RectTransform view = Node(parent, "Scroll");
            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;

            RectTransform viewport = Node(view, "Viewport");
            viewport.gameObject.AddComponent<RectMask2D>();
            // An invisible graphic so drags and the wheel hit the view between rows.
            Image hit = viewport.gameObject.AddComponent<Image>();
            hit.color = Clear;

            content = Node(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 0f);

            Stack st = content.gameObject.AddComponent<Stack>();
            st.Spacing = spacing;
            st.PadX = padX;
            st.PadY = padY;

            sr.viewport = viewport;
            sr.content = content;
            PhoneUI.RegisterScroll(sr);
            return sr;
        }

        /// <summary>A list row of height h, appended to a scroll content.</summary>
        internal static RectTransform Item(Transform content, string name, float h)
        {
            RectTransform rt = Node(content, name);
            LayoutElement le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            Relayout(content);
            return rt;
        }

        /// <summary>A clickable list row of height h (the row itself is the button).</summary>
        internal static Button ItemBtn(Transform content, string name, float h, Color color, float radius, Action onClick)
        {
            RectTransform rt = Item(content, name, h);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            if (radius > 0f)
            {
                img.sprite = Rounded(radius);
                img.type = Image.Type.Sliced;
            }
            Button b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        /// <summary>Removes every child of parent at once (they are detached, then destroyed).</summary>
        internal static void ClearChildren(Transform parent)
        {
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform c = parent.GetChild(i);
                c.gameObject.SetActive(false);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            Relayout(parent);
        }

        /// <summary>Jumps a scroll view to its first row.</summary>
        internal static void ScrollToTop(ScrollRect sr)
        {
            if (sr == null) return;
            if (sr.content != null) Relayout(sr.content);
            sr.StopMovement();
            sr.verticalNormalizedPosition = 1f;
        }

        /// <summary>Jumps a scroll view to its last row.</summary>
        internal static void ScrollToBottom(ScrollRect sr)
        {
            if (sr == null) return;
            if (sr.content != null) Relayout(sr.content);
            sr.StopMovement();
            sr.verticalNormalizedPosition = 0f;
        }

        // ---- Text helpers ----------------------------------------------

        /// <summary>
        /// Estimates the size text needs in label's font, size and spacing when wrapped at width.
        /// x is the widest line (at most width), y the total height.
        /// </summary>
        internal static Vector2 Measure(Text label, string text, float width)
        {
            int size = label != null ? label.fontSize : 14;
            float spacing = label != null ? label.lineSpacing : 1f;
            bool bold = label != null && (label.fontStyle == FontStyle.Bold || label.fontStyle == FontStyle.BoldAndItalic);
            float charW = size * (bold ? 0.58f : 0.55f);
            float lineH = size * 1.15f * spacing;
            if (string.IsNullOrEmpty(text)) return new Vector2(0f, lineH);

            int perLine = width > charW ? Mathf.Max(1, (int)(width / charW)) : int.MaxValue;
            int lines = 0;
            float widest = 0f;
            foreach (string line in text.Split('\n'))
            {
                int n = line.Length;
                lines += Mathf.Max(1, (int)Math.Ceiling(n / (double)perLine));
                widest = Mathf.Max(widest, Mathf.Min(n, perLine) * charW);
            }
            return new Vector2(width > 0f ? Mathf.Min(widest, width) : widest, lines * lineH);
        }

        /// <summary>Shortens s to at most max characters, ending with "…" when cut.</summary>
        internal static string Clip(string s, int max = 20)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (max <= 0) return "";
            if (s.Length <= max) return s;
            if (max == 1) return "…";
            return s.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>Seconds as "m:ss" ("h:mm:ss" from one hour on); negative values count as zero.</summary>
        internal static string Duration(float seconds)
        {
            if (float.IsNaN(seconds) || seconds < 0f) seconds = 0f;
            int total = (int)seconds;
            int h = total / 3600, m = total / 60 % 60, s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{total / 60}:{s:00}";
        }

        // ---- Internals -------------------------------------------------

        // Stacks the children of a scroll content and sizes the content to hold them.
        private static void Relayout(Transform content)
        {
            Stack st = content != null ? content.GetComponent<Stack>() : null;
            if (st != null) st.Relayout();
        }

        // A white rounded rectangle sprite with 9-slice borders, one per radius.
        private static Sprite Rounded(float radius)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(radius), 1, 64);
            if (rounded.TryGetValue(r, out Sprite cached) && cached != null) return cached;
            int size = r * 2 + 2;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "Rounded" + r;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float cx = Mathf.Clamp(x + 0.5f, r, size - r);
                    float cy = Mathf.Clamp(y + 0.5f, r, size - r);
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(r - d + 0.5f));
                }
            }
            tex.SetPixels(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            s.hideFlags = HideFlags.HideAndDontSave;
            rounded[r] = s;
            return s;
        }

        /// <summary>
        /// Vertical stacking for scroll contents. Relayout runs when rows are added or cleared and
        /// again every LateUpdate, so heights set on a row's LayoutElement after creation apply too.
        /// </summary>
        private sealed class Stack : MonoBehaviour
        {
            internal float Spacing, PadX, PadY;

            private void LateUpdate()
            {
                Relayout();
            }

            internal void Relayout()
            {
                var content = transform as RectTransform;
                if (content == null) return;
                float y = PadY;
                bool any = false;
                for (int i = 0; i < content.childCount; i++)
                {
                    var child = content.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeSelf) continue;
                    LayoutElement le = child.GetComponent<LayoutElement>();
                    if (le != null && le.ignoreLayout) continue;
                    float h = le != null && le.preferredHeight >= 0f ? le.preferredHeight
                        : le != null && le.minHeight >= 0f ? le.minHeight
                        : child.sizeDelta.y;
                    if (any) y += Spacing;
                    Row(child, y, h, PadX, PadX);
                    y += h;
                    any = true;
                }
                y += PadY;
                Vector2 sd = content.sizeDelta;
                if (!Mathf.Approximately(sd.y, y)) content.sizeDelta = new Vector2(sd.x, y);
            }
        }
    }
}
