/*
 * Generated stand-in artwork for the phone. Load builds everything once: a circle sprite, a few
 * gradient wallpapers and the small textures shown on the hand-held phone model's screen. Icons
 * are blank white placeholder sprites, one cached per name, so tinting them with a colour still
 * shows something. Hex turns "rrggbb" strings into colours and Downscale makes an independent,
 * smaller copy of a texture that fits a given box.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    internal static class PhoneAssets
    {
        private const int IconSize = 8;
        private const int CircleSize = 64;
        private const int WallW = 90, WallH = 160;

        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private static bool loaded;
        private static Sprite circle;
        private static Texture2D[] wallpapers;
        private static Texture2D[] screenHome;
        private static Texture2D screenBlack, screenCall, screenCamera;

        /// <summary>A white anti-aliased disc, tinted by the Image that shows it.</summary>
        internal static Sprite Circle { get { Load(); return circle; } }

        /// <summary>The home-screen wallpapers the player can choose from in Settings.</summary>
        internal static Texture2D[] Wallpapers { get { Load(); return wallpapers; } }

        /// <summary>The phone model's screen while idle, one per wallpaper.</summary>
        internal static Texture2D[] ScreenHome { get { Load(); return screenHome; } }

        /// <summary>The phone model's screen while switched off.</summary>
        internal static Texture2D ScreenBlack { get { Load(); return screenBlack; } }

        /// <summary>The phone model's screen during a call.</summary>
        internal static Texture2D ScreenCall { get { Load(); return screenCall; } }

        /// <summary>The phone model's screen in camera mode when no live preview is available.</summary>
        internal static Texture2D ScreenCamera { get { Load(); return screenCamera; } }

        /// <summary>
        /// Builds the generated assets. Safe to call more than once; only the first call works.
        /// </summary>
        internal static void Load()
        {
            if (loaded) return;
            loaded = true;

            circle = MakeCircleSprite(CircleSize);

            Color[,] pairs =
            {
                { Hex("1d2b64"), Hex("f8cdda") },
                { Hex("0f2027"), Hex("2c5364") },
                { Hex("3a1c71"), Hex("ffaf7b") },
                { Hex("134e5e"), Hex("71b280") },
                { Hex("232526"), Hex("414345") },
                { Hex("42275a"), Hex("734b6d") },
            };
            int n = pairs.GetLength(0);
            wallpapers = new Texture2D[n];
            screenHome = new Texture2D[n];
            for (int i = 0; i < n; i++)
            {
                wallpapers[i] = Gradient("Wallpaper" + i, WallW, WallH, pairs[i, 0], pairs[i, 1]);
                screenHome[i] = Gradient("ScreenHome" + i, WallW / 2, WallH / 2, pairs[i, 0], pairs[i, 1]);
            }

            screenBlack = Solid("ScreenBlack", Color.black);
            screenCall = Gradient("ScreenCall", 16, 32, Hex("0f1b26"), Hex("1f4d3a"));
            screenCamera = Gradient("ScreenCamera", 16, 32, Hex("202020"), Hex("404040"));
        }

        /// <summary>
        /// Parses "rrggbb", "#rrggbb", "rrggbbaa" or "#rgb". The alpha argument is used unless the
        /// string has its own alpha. Anything unreadable gives magenta, which stands out.
        /// </summary>
        internal static Color Hex(string hex, float a = 1f)
        {
            if (string.IsNullOrEmpty(hex)) return new Color(1f, 0f, 1f, a);
            string s = hex.Trim().TrimStart('#');
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            if (s.Length != 6 && s.Length != 8) return new Color(1f, 0f, 1f, a);
            try
            {
                float r = System.Convert.ToInt32(s.Substring(0, 2), 16) / 255f;
                float g = System.Convert.ToInt32(s.Substring(2, 2), 16) / 255f;
                float b = System.Convert.ToInt32(s.Substring(4, 2), 16) / 255f;
                if (s.Length == 8) a = System.Convert.ToInt32(s.Substring(6, 2), 16) / 255f;
                return new Color(r, g, b, a);
            }
            catch (System.FormatException)
            {
                return new Color(1f, 0f, 1f, a);
            }
        }

        /// <summary>
        /// A blank white placeholder sprite for an icon name, created on first use and cached, so
        /// the same name always gives the same sprite.
        /// </summary>
        internal static Sprite GetSprite(string name)
        {
            string key = name ?? "";
            if (sprites.TryGetValue(key, out Sprite s) && s != null) return s;
            var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            tex.name = "icon_" + key;
            var px = new Color[IconSize * IconSize];
            for (int i = 0; i < px.Length; i++) px[i] = Color.white;
            tex.SetPixels(px);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            s = Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
            s.name = key;
            s.hideFlags = HideFlags.HideAndDontSave;
            sprites[key] = s;
            return s;
        }

        /// <summary>
        /// A new texture that fits into maxW x maxH with the source's aspect ratio kept. It is always
        /// a separate copy (never the source itself), so the caller may destroy the source. Sources
        /// already inside the box keep their size. Returns null for a null source.
        /// </summary>
        internal static Texture2D Downscale(Texture src, int maxW, int maxH)
        {
            if (src == null) return null;
            int w = Mathf.Max(1, src.width), h = Mathf.Max(1, src.height);
            float k = Mathf.Min(1f, Mathf.Min(maxW / (float)w, maxH / (float)h));
            int ow = Mathf.Max(1, Mathf.RoundToInt(w * k));
            int oh = Mathf.Max(1, Mathf.RoundToInt(h * k));

            RenderTexture rt = RenderTexture.GetTemporary(ow, oh);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var dst = new Texture2D(ow, oh, TextureFormat.RGB24, false);
            dst.ReadPixels(new Rect(0, 0, ow, oh), 0, 0);
            dst.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            dst.name = src.name + "_small";
            return dst;
        }

        // A vertical gradient from top (at the top of the texture) to bottom.
        private static Texture2D Gradient(string name, int w, int h, Color top, Color bottom)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Row 0 is the bottom in Unity textures.
                Color c = Color.Lerp(bottom, top, h > 1 ? y / (float)(h - 1) : 0f);
                for (int x = 0; x < w; x++) px[y * w + x] = c;
            }
            tex.SetPixels(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        private static Texture2D Solid(string name, Color c)
        {
            return Gradient(name, 4, 4, c, c);
        }

        private static Sprite MakeCircleSprite(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "Circle";
            var px = new Color[size * size];
            float r = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(r - d));
                }
            }
            tex.SetPixels(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.name = "Circle";
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}
