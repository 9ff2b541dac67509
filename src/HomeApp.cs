/*
 * Builds the home screen once from UI.HomeApps, laying each app out as a tappable icon cell with a
 * hidden badge. It then keeps the screen current along two paths. OnShow and Refresh recount every
 * badge from each app's Badge value, while Tick redraws the clock and location line at most twice
 * a second. The badges dictionary links each app to its dot and count label, so RefreshBadges can
 * update them without searching the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone;

/// <summary>
/// The wallpaper and the launcher: a large clock, a location line and a grid of
/// app icons, each with a notification badge.
/// </summary>
internal sealed class HomeApp : PhoneApp
{
    internal override string Key => "home";
    internal override bool ShowInHome => false;
    internal override bool TransparentStatus => true;

    /// <summary>
    /// Filled in Build with one entry per home app; if an app appears twice in UI.HomeApps, only
    /// its last cell's badge is kept.
    /// </summary>
    private readonly Dictionary<PhoneApp, (Image dot, Text count)> badges = new();
    private Text bigClock;
    private Text locationLine;
    /// <summary>
    /// Seconds until the next clock redraw; at zero or below, the next Tick redraws at once.
    /// </summary>
    private float timer;

    protected override void Build()
    {
        UIK.Fill(UIK.Box(Root, "Shade", new Color(0, 0, 0, 0.18f)).rectTransform);

        bigClock = UIK.Label(Root, "--:--", 64, Color.white, style: FontStyle.Bold);
        UIK.Row(bigClock.rectTransform, 26, 80);
        locationLine = UIK.Label(Root, "", 19, new Color(1, 1, 1, 0.85f));
        UIK.Row(locationLine.rectTransform, 104, 30, 20, 20);

        int i = 0;
        foreach (PhoneApp app in UI.HomeApps)
        {
            // Four columns per row: index 5 gives column 1, row 1, so its cell starts at x = 103,
            // y = 286.
            int col = i % 4;
            int row = i / 4;
            // Icon-led cell: ~70px icon on top, small label beneath.
            var b = UIK.Btn(Root, app.Key, UIK.Clear, 18, () => UI.Show(app));
            UIK.Place((RectTransform)b.transform, col * 99f + 4f, 168f + row * 118f, 91f, 112f);
            var icon = UIK.Icon(b.transform, PhoneAssets.GetSprite(app.Icon));
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 1);
            icon.rectTransform.pivot = new Vector2(0.5f, 1);
            icon.rectTransform.anchoredPosition = new Vector2(0, -6);
            icon.rectTransform.sizeDelta = new Vector2(70, 70);
            var title = UIK.Label(b.transform, app.Title, 15, Color.white, anchor: TextAnchor.UpperCenter);
            title.horizontalOverflow = HorizontalWrapMode.Overflow; // never clipped, may spill a cell's width
            UIK.Row(title.rectTransform, 80, 26, -6, -6);
            var sh = title.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.7f);
            sh.effectDistance = new Vector2(1, -1);

            var dot = UIK.Circle(b.transform, "Badge", UIK.Danger);
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 1);
            dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // Anchored at the cell's top centre, the 26 px badge sits 30 px right of the icon's
            // centre line and 10 px down, overlapping the 70 px icon's upper right corner.
            dot.rectTransform.anchoredPosition = new Vector2(30, -10);
            dot.rectTransform.sizeDelta = new Vector2(26, 26);
            var count = UIK.Label(dot.transform, "", 15, Color.white, anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            UIK.Fill(count.rectTransform);
            // Hidden until RefreshBadges finds a count above zero.
            dot.gameObject.SetActive(false);
            badges[app] = (dot, count);
            i++;
        }
    }

    /// <summary>
    /// Zeroing the timer makes the first Tick after showing redraw the clock rather than wait up to
    /// half a second.
    /// </summary>
    internal override void OnShow() { timer = 0f; RefreshBadges(); }

    /// <summary>Refreshing the home screen updates the badges.</summary>
    internal override void Refresh() => RefreshBadges();

    internal void RefreshBadges()
    {
        foreach (var kv in badges)
        {
            int n = kv.Key.Badge;
            kv.Value.dot.gameObject.SetActive(n > 0);
            // Counts above nine show as "9+", so 12 reads "9+"; for zero or negative counts the
            // dot is hidden, but the text is still written.
            kv.Value.count.text = n > 9 ? "9+" : n.ToString();
        }
    }

    internal override void Tick()
    {
        // Unscaled time keeps the clock updating even when the game's time scale is slowed or
        // stopped.
        timer -= Time.unscaledDeltaTime;
        if (timer > 0) return;
        timer = 0.5f;
        bigClock.text = PhoneSession.ClockText();
        locationLine.text = LocationLine();
    }

    /// <summary>Planet and weather during a round, otherwise the orbit note and the planet.</summary>
    internal static string LocationLine()
    {
        var s = StartOfRound.Instance;
        // Returns an empty line until both the round manager and a current level exist.
        if (s == null || s.currentLevel == null) return "";
        return PhoneSession.InRound
            ? s.currentLevel.PlanetName + " · " + CompanyApp.WeatherName(s.currentLevel.currentWeather)
            : Loc.Get("inorbit") + " · " + s.currentLevel.PlanetName;
    }
}
