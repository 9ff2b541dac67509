/*
 * Base class for phone apps. EnsureBuilt creates the app's full-size root node once, adds a
 * background unless TransparentStatus is set, and then calls the subclass's Build. The lifecycle,
 * back and escape hooks default to doing nothing or returning false, so a subclass overrides only
 * what it needs. Static helpers build letter avatars, pick a colour from a seed, list other
 * players and pin round buttons to a panel's right edge.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    /// <summary>
    /// An app drawn between the status bar and the navigation bar.
    /// Apps own their GameObjects and are ticked by the phone while visible.
    /// </summary>
    internal abstract class PhoneApp
    {
        internal PhoneUI UI;            // set once, after the screen is built
        internal RectTransform Root;

        /// <summary>
        /// Set on the first EnsureBuilt, so later calls return at once.
        /// </summary>
        bool built;

        internal abstract string Key { get; }
        /// <summary>
        /// For the music app this gives the sprite name icon_music and the title key app.music.
        /// </summary>
        internal virtual string Icon => "icon_" + Key;
        internal virtual string Title => Loc.Get("app." + Key);
        internal virtual bool ShowInHome => true;
        /// <summary>
        /// When true, no background box is added, so whatever lies behind the app shows through.
        /// </summary>
        internal virtual bool TransparentStatus => false;

        /// <summary>Shown as a red badge on the tile at home and on the tab at the top. Zero hides it.</summary>
        internal virtual int Badge => 0;

        internal void EnsureBuilt(RectTransform parent)
        {
            if (built) return;
            // Set before Build runs, so a nested call cannot build twice.
            built = true;

            Root = UIK.Node(parent, Key);
            UIK.Fill(Root, 0, 0, 0, 0);
            if (!TransparentStatus) UIK.Fill(UIK.Box(Root, "Background", UIK.Bg).rectTransform, 0, 0, 0, 0);

            Build();
        }

        protected abstract void Build();
        internal virtual void OnShow() { }
        internal virtual void OnHide() { }
        internal virtual void Tick() { }
        internal virtual void Refresh() { }

        /// <summary>Returns true if the back gesture was handled inside the app.</summary>
        internal virtual bool Back() => false;

        /// <summary>
        /// The app gets first say over ESC, before the phone uses it for anything of its own
        /// and before the game does. Returns true once the app has dealt with it.
        /// </summary>
        internal virtual bool HandleEscape() => false;

        /// <summary>
        /// Attaches to Root, so it works only from Build or later, once EnsureBuilt has made Root.
        /// </summary>
        protected RectTransform Header(string title, out Text titleText) => UIK.Header(Root, title, out titleText);

        /// <summary>
        /// Round avatar showing the name's initial on a colour, with the player's picture
        /// attached when a player is given.
        /// </summary>
        protected static Image Avatar(Transform parent, string name, float size, Color c, int player = -1)
        {
            var img = UIK.Circle(parent, "Avatar", c);
            img.rectTransform.sizeDelta = new Vector2(size, size);

            // The first character, upper-cased, or "?" for a null or empty name; the font is 45%
            // of the size, so 40 gives 18.
            var init = UIK.Label(img.transform, string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant(),
                Mathf.RoundToInt(size * 0.45f), Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Fill(init.rectTransform);

            // Player indices 0 and up, and AvatarPic.Me, get a picture; the default -1 keeps only
            // the letter.
            if (player >= 0 || player == AvatarPic.Me)
            {
                AvatarPic.Attach(img, player);
            }
            return img;
        }

        internal static Color ColorFor(int seed)
        {
            Color[] colors =
            {
                PhoneAssets.Hex("e8793a"), PhoneAssets.Hex("3d8bfd"), PhoneAssets.Hex("2fbf71"),
                PhoneAssets.Hex("b45cf0"), PhoneAssets.Hex("e14b7d"), PhoneAssets.Hex("1fb5c9"),
                PhoneAssets.Hex("d6a21e"), PhoneAssets.Hex("7c8aa5"),
            };
            // Abs and modulo map any seed to one of the eight colours: -11 gives 11 % 8 = 3, the
            // fourth.
            return colors[Mathf.Abs(seed) % colors.Length];
        }

        protected static List<PlayerControllerB> OtherPlayers()
        {
            var list = new List<PlayerControllerB>();
            var round = StartOfRound.Instance;
            var me = MyPhone.Local;
            // With no round running, the list is empty.
            if (round == null) return list;

            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || p == me) continue;
                // Keeps players under control or dead, and skips empty slots and the local player.
                if (!p.isPlayerControlled && !p.isPlayerDead) continue;
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// A circular header button pinned to the right side of the panel.
        /// <paramref name="x"/> is the distance from the panel's right edge to the button's centre.
        /// Panel-relative positions stay correct even if the phone is resized.
        /// </summary>
        protected static Button RightIconBtn(Transform parent, string glyph, Color bg, Color fg, float x, float size, System.Action onClick)
        {
            // The glyph is half the button's size.
            var btn = UIK.IconBtn(parent, glyph, bg, fg, size * 0.5f, onClick, true);
            var rt = (RectTransform)btn.transform;

            Vector2 right = new Vector2(1, 0.5f);
            // Anchor and pivot both sit at the middle of the right edge, so x shifts the button
            // sideways from the panel's right side, and negative values move it inward.
            rt.anchorMin = right; rt.anchorMax = right; rt.pivot = new Vector2(1, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(size, size);
            return btn;
        }
    }
}
