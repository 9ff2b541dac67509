// The phone's shell: buying, opening and closing, battery, language, settings, home screen and notices.
using System.Globalization;
using System.IO;
using CompanyPhone;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PhoneShellTests
    {
        private static PhoneUI UI => PhoneUI.Instance;

        /// <summary>
        /// P toggles the phone, so it is pressed only when the phone is closed; 30 frames then let
        /// the screen settle.
        /// </summary>
        private static Host Opened()
        {
            Host h = World.Bought();
            if (!UI.IsOpen) h.Run("key P");
            h.Frame(30);
            return h;
        }

        private static void Settings(Host h)
        {
            h.Run("click g_home"); h.Run("click settings");
            for (int i = 0; i < 5; i++) h.Run("wheel 1"); // back to the top
        }

        private static void Close(Host h)
        {
            if (UI.IsOpen) UI.Show(UI.Home); // the next opening starts at home
            UI.Close();
            // Also closes the game's quick menu, which Escape steps can leave open, then waits 30
            // frames.
            h.Local.quickMenuManager.CloseQuickMenu();
            h.Frame(30);
        }

        [Fact]
        public void BuyingNeedsCreditsAndRequirePurchaseOffUnlocksWithoutIt()
        {
            Host h = World.Bought();
            PhoneUpgrade.Unlockable.hasBeenUnlockedByPlayer = false; // a new crew
            h.Frame(60);
            // While the upgrade is locked, P shows the terminal hint instead of opening the phone.
            Assert.False(PhoneClient.Unlocked);
            h.Run("key P");
            Assert.Contains("Buy the upgrade in the terminal: \"buy phone\"", h.Run("screen"));
            Assert.Contains("PHONES FOR THE CREW", h.Run("terminal info handy"));
            // 40 credits fail the purchase, while 150 credits below leave a balance of $50, so the
            // purchase costs 150 − 50 = 100 credits.
            h.Run("credits 40");
            Assert.Contains("could not afford", h.Run("terminal buy handy"));
            // With Require purchase off, the phone counts as unlocked without buying; turning it
            // back on locks it again, each change checked after 60 frames.
            h.Run("config Require purchase = false");
            h.Frame(60);
            Assert.True(PhoneClient.Unlocked);
            h.Run("config Require purchase = true");
            h.Frame(60);
            Assert.False(PhoneClient.Unlocked);
            h.Run("credits 150");
            Assert.Contains("balance is $50", h.Run("terminal buy phone"));
            h.Frame(60);
            Assert.True(PhoneClient.Unlocked);
            Assert.Contains("Phones for the whole crew!", h.Run("screen"));
            // 400 frames let the purchase notice fade before the next test.
            h.Frame(400);
        }

        [Fact]
        public void OpenKeyNavBarMouseKeyEscapeLayersAndWheel()
        {
            Host h = Opened();
            h.Run("click settings");
            h.Frame(300); // toasts of earlier tests fade
            // Three wheel steps down scroll past the Profile picture row to the Version row.
            h.Run("wheel -1"); h.Run("wheel -1"); h.Run("wheel -1");
            string s = h.Run("screen");
            Assert.DoesNotContain("Profile picture", s);
            Assert.Contains("Version", s);
            // Back from settings returns to the home grid, where the Settings tile is listed.
            h.Run("click g_back");
            Assert.Contains("[Settings (settings)]", h.Run("screen"));
            h.Run("click messages"); h.Run("click g_home");
            Assert.IsType<HomeApp>(UI.Current);

            // LeftAlt gives the mouse to the player: the cursor locks and the special menu is
            // left. A second press gives the mouse back to the phone with a visible cursor.
            h.Run("key LeftAlt");
            Assert.True(UI.MouseOnPlayer && !h.Local.inSpecialMenu && Cursor.lockState == CursorLockMode.Locked);
            h.Run("key LeftAlt");
            Assert.True(!UI.MouseOnPlayer && h.Local.inSpecialMenu && Cursor.visible);

            // Escape works in layers. The first press dismisses only the confirm dialog, the
            // second closes the phone without opening the game's menu, and only a third opens that
            // menu.
            UI.Confirm("Sure?", "Yes", null);
            h.Run("key Escape");
            Assert.True(UI.IsOpen);
            Assert.DoesNotContain("Sure?", h.Run("screen"));
            h.Run("key Escape");
            Assert.False(UI.IsOpen);
            Assert.False(h.Local.quickMenuManager.isMenuOpen);
            h.Run("key Escape"); // the game's own menu once the phone is away
            Assert.True(h.Local.quickMenuManager.isMenuOpen);
            // While the game's menu is open, P does not open the phone; Escape closes the menu
            // first.
            h.Run("key P");
            Assert.False(UI.IsOpen);
            h.Run("key Escape");
            h.Run("key P");
            h.Frame(30);
            h.Run("click g_close");
            Assert.False(UI.IsOpen);
            Close(h);
        }

        [Fact]
        public void BatteryDrainsByItsUnitsShutsAtZeroAndChargesBackInTheShip()
        {
            Host h = World.Bought();
            // With Battery life set to 1 and the ship out, the open phone drains 1.02 units. The
            // battery is about half gone after 30 s and empty within 31 s more.
            h.Run("config Battery life = 1");
            h.Run("ship out"); h.Run("time 0.3");
            MyPhone.Battery = 1f;
            h.Run("key P");
            Assert.Equal(1.02f, MyPhone.DrainUnitsNow(), 3);
            h.Run("wait 30");
            Assert.InRange(MyPhone.Battery, 0.48f, 0.5f);
            Assert.Matches("(48|49|50)%", h.Run("screen"));
            h.Run("wait 31");
            // At zero the phone closes, and P then shows the empty notice instead of opening.
            Assert.True(MyPhone.BatteryEmpty && !UI.IsOpen);
            h.Run("key P");
            Assert.Contains("Battery empty", h.Run("screen"));
            // Ten seconds back in the ship clear the empty state, so P opens the phone again.
            h.Run("ship in"); h.Run("wait 10");
            Assert.False(MyPhone.BatteryEmpty);
            h.Run("key P");
            Assert.True(UI.IsOpen);
            // Puts battery life, time and charge back to the values the other tests run with.
            h.Run("config Battery life = 10"); h.Run("time orbit");
            MyPhone.Battery = 1f;
            Close(h);
            h.Frame(400);
        }

        [Fact]
        public void LanguageRowSwitchesEveryTextAndTheBuyWordAndAutoFollowsTheSystem()
        {
            Host h = Opened();
            Settings(h);
            h.Run("click Deutsch");
            h.Frame(30);
            string s = h.Run("screen");
            Assert.Contains("Einstellungen", s);
            Assert.Contains("Klingelton", s);
            // In German the terminal buy word becomes buy handy, and the language choice is
            // written to the cfg file.
            Assert.Equal("buy handy", Loc.BuyCommand);
            Assert.Contains("Language = Deutsch", File.ReadAllText(h.Plugin.Config.ConfigFilePath));
            h.Run("click English");
            h.Frame(30);
            Assert.Contains("Ringtone", h.Run("screen"));

            // Auto follows CurrentUICulture when Loc.Init runs, so de-DE gives German. The old
            // culture is restored and Init is run again so later tests are not left in German.
            PhoneConfig.Language.Value = "Auto";
            CultureInfo was = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Loc.Init();
            Assert.True(Loc.German);
            CultureInfo.CurrentUICulture = was;
            Loc.Init();
            Close(h);
        }

        [Fact]
        public void SettingsRowsSaveToTheCfgReadBackAndHostSettingsReachTheClient()
        {
            Host h = Opened();
            // Sets known starting values so that each click below has a fixed result: ringtone 0 →
            // 1, silent on, volume 0.8 → 0.9, wallpaper 2 and profile picture None.
            PhoneConfig.Ringtone.Value = 0; PhoneConfig.Silent.Value = false; PhoneConfig.RingVolume.Value = 0.8f;
            PhoneConfig.Wallpaper.Value = 0; PhoneConfig.ProfilePicture.Value = ProfilePics.Mode.Steam;
            Settings(h);
            foreach (string b in new[] { "g_next", "Toggle", "+", "Wp2", "None" }) h.Run("click " + b);
            string path = h.Plugin.Config.ConfigFilePath, cfg = File.ReadAllText(path);
            foreach (string line in new[] { "Ringtone = 1", "Silent mode = true", "Ring volume = 0.9", "Wallpaper = 2", "Profile picture = None" })
                Assert.Contains(line, cfg);
            // A volume of 0.5 written into the file and reloaded shows as 50% once settings opens
            // again.
            File.WriteAllText(path, cfg.Replace("Ring volume = 0.9", "Ring volume = 0.5"));
            h.Plugin.Config.Reload(); // as on the next start
            h.Run("click g_home"); h.Run("click settings");
            Assert.Contains("50%", h.Run("screen"));

            // Host-side config changes reach PhoneClient within three frames. The old values are
            // put back right after the check.
            h.Run("config Ring time = 60"); h.Run("config Battery life = 3"); h.Run("config Radar app = false");
            h.Frame(3);
            Assert.True(PhoneClient.RingTimeout == 60f && PhoneClient.BatteryMinutes == 3f && !PhoneClient.RadarEnabled);
            h.Run("config Ring time = 30"); h.Run("config Battery life = 10"); h.Run("config Radar app = true");
            Close(h);
        }

        [Fact]
        public void HomeShowsEveryTileWithBadgesTheClockAndTheDateLine()
        {
            Host h = Opened();
            h.Run("click g_home");
            // One crew message gives the Messages tile a badge equal to PhoneChat.TotalUnread.
            PhoneChat.OnReceived(9001, 1, PhoneChat.Crew, "hi crew", 0, MediaKind.None);
            h.Frame(40);
            string s = h.Run("screen");
            // Each app in HomeApps must appear as a tile labelled with its key.
            foreach (PhoneApp a in UI.HomeApps) Assert.Contains("(" + a.Key + ")]", s);
            Assert.Contains("[Messages " + PhoneChat.TotalUnread + " (messages)]", s);
            Assert.Contains("In orbit · 41 Experimentation", s);
            Assert.Contains(PhoneSession.ClockText(), s);
            // At time 0.5 the date line changes from the in-orbit text to the moon and weather,
            // and the clock reads 3:00 PM.
            h.Run("time 0.5");
            h.Frame(40);
            s = h.Run("screen");
            Assert.Contains("41 Experimentation · Clear", s);
            Assert.Contains("3:00 PM", s);
            h.Run("time orbit");
            // Marks the crew chat read so the unread count does not carry into later tests.
            PhoneChat.MarkRead(PhoneChat.Crew);
            Close(h);
        }

        [Fact]
        public void ToastBannerHudCardAndConfirm()
        {
            Host h = Opened();
            // Repeat is clicked twice, so the music setting ends as it began.
            h.Run("click music"); h.Run("click Repeat");
            Assert.Contains("Repeating this song", h.Run("screen"));
            h.Run("click Repeat");
            h.Run("click g_home");
            PhoneChat.OnReceived(9002, 1, PhoneChat.Crew, "banner hello", 0, MediaKind.None);
            h.Frame(10);
            // With the phone open at home, an incoming crew message shows as a banner.
            Assert.Contains("[Crew chat · Player 2 banner hello (Banner)]", h.Run("screen"));

            bool yes = false;
            UI.Confirm("Sure?", "Do it", () => yes = true);
            Assert.Contains("Sure?", h.Run("screen"));
            // No closes the dialog without running the callback; Do it runs the callback.
            h.Run("click No");
            Assert.False(yes);
            Assert.DoesNotContain("Sure?", h.Run("screen"));
            UI.Confirm("Sure?", "Do it", () => yes = true);
            h.Run("click Do it");
            Assert.True(yes);

            Close(h);
            // With the phone closed, the message shows as a HUD card with a P prompt. P then opens
            // Messages and clears the unread count.
            PhoneChat.OnReceived(9003, 1, PhoneChat.Crew, "card hello", 0, MediaKind.None);
            h.Frame(10);
            string s = h.Run("screen");
            Assert.Contains("card hello", s);
            Assert.Contains("[P] Open", s);
            h.Run("key P");
            Assert.IsType<MessagesApp>(UI.Current);
            Assert.Equal(0, PhoneChat.TotalUnread);
            Close(h);
            h.Frame(400);
        }
    }
}
