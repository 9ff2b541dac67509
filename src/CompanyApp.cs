/*
 * Shows a scrolling dashboard of quota progress and run stats, refreshed at most once per second
 * of unscaled time from the game's TimeOfDay, StartOfRound and Terminal objects. Build creates a
 * quota card with a progress bar plus six value cards through Card, keeping the value labels in
 * fields for Tick to write. OnShow zeroes both timers so the first Tick after showing refreshes
 * immediately and recounts scrap. Each refresh reads quota and days, credits, moon and weather,
 * and every third refresh rescans all grabbable objects to total the ship's scrap.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    internal sealed class CompanyApp : PhoneApp
    {
        private Text quotaValue;
        private Image quotaFill;
        private Text days, credits, moon, weather, shipScrap, quotasMet;
        private float timer;
        private float scrapTimer;
        private int scrapValue;
        private Terminal terminal;

        internal override string Key { get { return "company"; } }

        protected override void Build()
        {
            UIK.Scroll(Header(Title, out _), out var listContent, 8, 12, 10);

            var quota = UIK.Item(listContent, "Quota", 112);
            UIK.Fill(UIK.Box(quota, "Bg", UIK.Card, 18).rectTransform, 0, 0, 0, 0);
            UIK.Fill(UIK.Label(quota, Loc.Get("co.quota"), 16, UIK.Sub, TextAnchor.UpperLeft).rectTransform, 18, 12, 18, 70);
            quotaValue = UIK.Label(quota, "", 30, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(quotaValue.rectTransform, 18, 36, 18, 30);
            var bar = UIK.Box(quota, "Bar", UIK.Card2, 5);
            UIK.BottomRow(bar.rectTransform, 16, 10, 18, 18);
            quotaFill = UIK.Box(bar.transform, "Fill", UIK.Accent, 5);
            var qr = quotaFill.rectTransform;
            // The fill is anchored to the left edge with zero offsets, so its width is exactly the
            // anchorMax.x fraction that Tick sets.
            qr.anchorMin = Vector2.zero;
            qr.anchorMax = new Vector2(0, 1);
            qr.offsetMin = qr.offsetMax = Vector2.zero;

            days = Card(listContent, Loc.Get("co.days"));
            credits = Card(listContent, Loc.Get("co.credits"));
            moon = Card(listContent, Loc.Get("co.moon"));
            weather = Card(listContent, Loc.Get("co.weather"));
            shipScrap = Card(listContent, Loc.Get("co.shipscrap"));
            quotasMet = Card(listContent, Loc.Get("co.quotas"));
        }

        /// <summary>
        /// Adds one titled card to the list and returns its empty value label; the title also names
        /// the item.
        /// </summary>
        private static Text Card(RectTransform list, string title)
        {
            var item = UIK.Item(list, title, 74);
            UIK.Fill(UIK.Box(item, "Bg", UIK.Card, 18).rectTransform, 0, 0, 0, 0);
            UIK.Fill(UIK.Label(item, title, 16, UIK.Sub, TextAnchor.UpperLeft).rectTransform, 18, 10, 18, 40);
            var v = UIK.Label(item, "", 24, UIK.Text, TextAnchor.UpperLeft, FontStyle.Bold);
            UIK.Fill(v.rectTransform, 18, 32, 18, 6);
            return v;
        }

        internal override void OnShow()
        {
            timer = 0;
            scrapTimer = 0;
        }

        internal override void Tick()
        {
            // Counting down unscaled time keeps the one-second refresh independent of time scale.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0) return;
            timer = 1f;

            var tod = TimeOfDay.Instance;
            var round = StartOfRound.Instance;
            if (tod != null)
            {
                quotaValue.text = "$" + tod.quotaFulfilled + " / $" + tod.profitQuota;
                // Progress fraction, e.g. 300 / 400 = 0.75 fills three quarters in the warning
                // colour; 1 or more uses the accent colour and is clamped to a full bar, and a
                // zero quota gives an empty bar.
                float f = tod.profitQuota > 0 ? (float)tod.quotaFulfilled / tod.profitQuota : 0;
                quotaFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(f), 1);
                quotaFill.color = f >= 1 ? UIK.Accent : UIK.Warn;
                // Zero or negative days show the last-day text in the danger colour.
                days.text = tod.daysUntilDeadline <= 0 ? Loc.Get("co.lastday") : tod.daysUntilDeadline.ToString();
                days.color = tod.daysUntilDeadline <= 0 ? UIK.Danger : UIK.Text;
                quotasMet.text = tod.timesFulfilledQuota.ToString();
            }
            // The Terminal is found once and cached; while none exists the lookup repeats each
            // refresh and credits show "-".
            if (terminal == null) terminal = Object.FindObjectOfType<Terminal>();
            credits.text = terminal != null ? "$" + terminal.groupCredits : "-";

            // Without a current level, moon and weather keep their previous text.
            if (round != null && round.currentLevel != null)
            {
                moon.text = round.currentLevel.PlanetName;
                weather.text = WeatherName(round.currentLevel.currentWeather);
            }

            // Decremented by one per refresh rather than by elapsed time, so the scrap total is
            // rebuilt every third refresh and shown unchanged in between.
            scrapTimer -= 1f;
            if (scrapTimer <= 0)
            {
                scrapTimer = 3f;
                scrapValue = 0;
                var items = Object.FindObjectsOfType<GrabbableObject>();
                for (int i = 0; i < items.Length; i++)
                {
                    var g = items[i];
                    if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                    // Only scrap in the ship room that is not being held counts toward the total.
                    if (!g.isInShipRoom || g.isHeld) continue;
                    scrapValue += g.scrapValue;
                }
            }
            shipScrap.text = "$" + scrapValue;
        }

        /// <summary>
        /// Maps each listed weather to its localised name; any other value, including no weather,
        /// gives the "none" text.
        /// </summary>
        internal static string WeatherName(LevelWeatherType w)
        {
            switch (w)
            {
                case LevelWeatherType.DustClouds: return Loc.Get("w.dust");
                case LevelWeatherType.Rainy: return Loc.Get("w.rain");
                case LevelWeatherType.Stormy: return Loc.Get("w.storm");
                case LevelWeatherType.Foggy: return Loc.Get("w.fog");
                case LevelWeatherType.Flooded: return Loc.Get("w.flood");
                case LevelWeatherType.Eclipsed: return Loc.Get("w.eclipse");
                default: return Loc.Get("w.none");
            }
        }
    }
}
