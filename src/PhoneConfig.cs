/*
 * Declares every BepInEx setting of the phone, grouped into numbered sections, and binds each one
 * to the given config file in Bind. All entries are null until Bind has run, so it must be called
 * before any entry is read. After binding, six host settings get change handlers that call
 * PhoneServer.HostConfigChanged. Settings still left in BepInEx's orphan list are then removed
 * from the file. TryParseVector turns the "x,y,z" text used by the advanced hold settings into a
 * Vector3.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CompanyPhone
{
    // All BepInEx settings
    internal static class PhoneConfig
    {
        // Section: 1 - General
        internal static ConfigEntry<string> Language;
        /// <summary>
        /// Bound with an AcceptableValueRange of 0 to 5000 credits, so BepInEx clamps edited values
        /// into that span.
        /// </summary>
        internal static ConfigEntry<int> Price;
        internal static ConfigEntry<bool> RequirePurchase;
        // Section: 2 - Battery
        internal static ConfigEntry<float> BatteryMinutes;
        /// <summary>
        /// Bound to a 0.5 to 60 minute range; the value is the time for a full charge from empty.
        /// </summary>
        internal static ConfigEntry<float> ChargeMinutes;
        // Section: 3 - Gameplay
        internal static ConfigEntry<bool> RingAttractsMonsters;
        internal static ConfigEntry<bool> MusicAttractsMonsters;
        internal static ConfigEntry<bool> RadarApp;
        /// <summary>
        /// Kept between 0.1 and 1, so the other person's voice can be turned down but never fully
        /// muted or boosted.
        /// </summary>
        internal static ConfigEntry<float> CallVolume;
        /// <summary>
        /// Seconds before an unanswered call counts as missed, limited to 5 to 120.
        /// </summary>
        internal static ConfigEntry<float> RingTimeout;
        internal static ConfigEntry<bool> ShowPhoneInHand;
        internal static ConfigEntry<bool> GameMusic;
        // Section: 4 - Photos and videos
        internal static ConfigEntry<string> PhotoFolder;
        internal static ConfigEntry<bool> SaveReceivedMedia;
        /// <summary>
        /// Restricted to a fixed list of four heights rather than a range.
        /// </summary>
        internal static ConfigEntry<int> PhotoHeight;
        internal static ConfigEntry<int> MaxVideoSeconds;
        internal static ConfigEntry<bool> RecordMicrophone;
        /// <summary>
        /// Stored by enum name; the description gives the frame rates and upload caps for each
        /// level.
        /// </summary>
        internal static ConfigEntry<VideoQuality> VideoCallQuality;
        internal static ConfigEntry<int> FeedPostsKept;
        internal static ConfigEntry<int> ChatVideosKept;
        /// <summary>
        /// Off is one of the enum values, so turning the window off is just another choice of
        /// position.
        /// </summary>
        internal static ConfigEntry<VideoWindowPos> VideoWindowPosition;
        internal static ConfigEntry<float> VideoWindowSize;
        // Section: 5 - Keys
        internal static ConfigEntry<Key> OpenPhoneKey;
        internal static ConfigEntry<Key> AcceptCallKey;
        internal static ConfigEntry<Key> DeclineCallKey;
        internal static ConfigEntry<Key> CameraModeKey;
        internal static ConfigEntry<Key> MouseKey;
        // Section: 6 - My phone (chosen on the phone under Settings)
        internal static ConfigEntry<int> Ringtone;
        internal static ConfigEntry<int> Wallpaper;
        internal static ConfigEntry<bool> Silent;
        internal static ConfigEntry<float> RingVolume;
        internal static ConfigEntry<ProfilePics.Mode> ProfilePicture;
        internal static ConfigEntry<bool> MusicRepeat;
        // Section: 9 - Advanced
        internal static ConfigEntry<string> HoldPosition;
        internal static ConfigEntry<string> HoldRotation;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Each cfg.Bind call creates the entry, or loads the value already stored under the same
        /// section and key, and returns the entry assigned to the field.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // AcceptableValueList keeps the value to one of the listed strings; BepInEx replaces
            // an unlisted value with the first list entry, "Auto".
            Language = cfg.Bind("1 - General", "Language", "Auto",
                new ConfigDescription("Language of the phone. Auto = system language. " +
                    "Can also be changed on the phone under Settings.",
                    new AcceptableValueList<string>("Auto", "Deutsch", "English")));
            // An edited value of 9000 would be clamped to 5000 by the range.
            Price = cfg.Bind("1 - General", "Price", 100,
                new ConfigDescription("Price of the phone ship upgrade in the terminal store " +
                    "(credits). Bought once, every crew member has a phone until the crew gets " +
                    "fired. Must be the same for all players.",
                    new AcceptableValueRange<int>(0, 5000)));
            // This overload takes only a description string, so no acceptable values are attached.
            RequirePurchase = cfg.Bind("1 - General", "Require purchase", true,
                "If disabled, every player has a phone right away without buying the upgrade. Set by the host.");

            // The range keeps the battery life between 1 and 240 minutes, so a value of 0 cannot
            // reach later code as a battery life.
            BatteryMinutes = cfg.Bind("2 - Battery", "Battery life in minutes (screen on)", 10f,
                new ConfigDescription("How many minutes a full battery lasts while you look at the " +
                    "phone. The flashlight, calls, video calls, the camera and music drain extra on " +
                    "top (screen and flashlight together: about half as long). Using the phone in the " +
                    "ship costs battery too. Set by the host.",
                    new AcceptableValueRange<float>(1f, 240f)));
            // The lower limit of 0.5 minutes means the charge time is never zero.
            ChargeMinutes = cfg.Bind("2 - Battery", "Charge time in minutes", 5f,
                new ConfigDescription("How long an empty battery takes to charge to 100 % in the ship " +
                    "(also in orbit). The phone only charges in the ship, not when landing on a new day. " +
                    "Set by the host.",
                    new AcceptableValueRange<float>(0.5f, 60f)));

            RingAttractsMonsters = cfg.Bind("3 - Gameplay", "Ringing attracts monsters", true,
                "A ringing phone makes noise that monsters can hear (except in silent mode). Set by the host.");
            MusicAttractsMonsters = cfg.Bind("3 - Gameplay", "Music attracts monsters", true,
                "Music from the phone speaker (also the quieter game music) can be heard by monsters. Set by the host.");
            RadarApp = cfg.Bind("3 - Gameplay", "Radar app", true,
                "The radar app shows the feed of the ship monitor. Set by the host.");
            // A value of 0 in the file would be clamped up to 0.1.
            CallVolume = cfg.Bind("3 - Gameplay", "Call volume", 1f,
                new ConfigDescription("Volume of the other person's voice during a call.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // Limited to 5 to 120 seconds, for example 200 becomes 120.
            RingTimeout = cfg.Bind("3 - Gameplay", "Ring time in seconds", 30f,
                new ConfigDescription("After this time an unanswered call counts as missed. Set by the host.",
                    new AcceptableValueRange<float>(5f, 120f)));
            ShowPhoneInHand = cfg.Bind("3 - Gameplay", "Show phones in hand", true,
                "Show a phone in the hand of other players while they use theirs (only when their hands are empty).");
            GameMusic = cfg.Bind("3 - Gameplay", "Game music", true,
                "Quiet background music while you have a game open on your phone. Players nearby hear it too.");

            // No acceptable values are given, so any folder text, including an empty one, is kept
            // as written.
            PhotoFolder = cfg.Bind("4 - Photos and videos", "Folder", "",
                "Folder for your photos and videos. Empty = Pictures\\Lethal Company\\CompanyPhone.");
            SaveReceivedMedia = cfg.Bind("4 - Photos and videos", "Save received media", true,
                "Save photos and videos that other players send you in the subfolder 'Received'.");
            // Because this is a list and not a range, an edited height such as 1000 is not rounded
            // to the nearest entry; BepInEx replaces it with the first list entry, 640.
            PhotoHeight = cfg.Bind("4 - Photos and videos", "Photo resolution (height)", 960,
                new ConfigDescription("Photo height in pixels (portrait 9:16). Higher = sharper, " +
                    "but more GPU load in camera mode.",
                    new AcceptableValueList<int>(640, 800, 960, 1280)));
            // Recordings can be 5 to 120 seconds long. The 20 second cut mentioned for shared
            // videos is only text in the description.
            MaxVideoSeconds = cfg.Bind("4 - Photos and videos", "Max video length in seconds", 30,
                new ConfigDescription("Recording stops after this time. Shared videos are cut to the first 20 seconds.",
                    new AcceptableValueRange<int>(5, 120)));
            RecordMicrophone = cfg.Bind("4 - Photos and videos", "Record your microphone", true,
                "Videos also record your own voice (the game sound is always recorded).");
            // The enum setting has no acceptable-value list; the enum itself limits the choices to
            // Low, Normal and High.
            VideoCallQuality = cfg.Bind("4 - Photos and videos", "Video call quality", VideoQuality.Normal,
                "Picture of your camera in video calls. Low = small, 6 frames per second, least upload " +
                "(like version 1.0). Normal = sharp, 10 frames per second (about 80 KB/s while your " +
                "camera is on). High = sharpest, 12 frames per second (up to about 190 KB/s). As host " +
                "this also caps the video your PC sends in total, including what it forwards for other " +
                "players' calls: Low 50, Normal 120, High 250 KB/s. If more is needed, frames are " +
                "skipped instead. Choose Low if your upload is slow (for example 1 Mbit/s).");
            // Limited to 1 to 50 posts, so the host always keeps at least the newest post.
            FeedPostsKept = cfg.Bind("4 - Photos and videos", "Feed posts kept", 10,
                new ConfigDescription("Set by the host: how many of the newest feed posts the host keeps. " +
                    "Older posts disappear for everyone. A post with a video uses about 1 MB of memory on " +
                    "the host; videos are only sent to players who open them.",
                    new AcceptableValueRange<int>(1, 50)));
            // Same 1 to 50 range as the feed posts, counted separately for crew chat videos.
            ChatVideosKept = cfg.Bind("4 - Photos and videos", "Crew chat videos kept", 10,
                new ConfigDescription("Set by the host: videos in the crew chat first only show a preview " +
                    "picture and are sent to the players who tap them. The host keeps the newest this many " +
                    "(about 1 MB each); older ones show as no longer available.",
                    new AcceptableValueRange<int>(1, 50)));
            VideoWindowPosition = cfg.Bind("4 - Photos and videos", "Video call window", VideoWindowPos.TopRight,
                "Where the other person's camera is shown during a video call while the call screen is not " +
                "visible (also with the phone put away). Off = only on the call screen.");
            // A scale factor from 0.5 to 2 applied to the window size given in the description.
            VideoWindowSize = cfg.Bind("4 - Photos and videos", "Video call window size", 1f,
                new ConfigDescription("Size of that window (1 = 300 pixels high at 1080p, 220 for a landscape picture).",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            // Keys are UnityEngine.InputSystem.Key values and are stored by enum name.
            OpenPhoneKey = cfg.Bind("5 - Keys", "Open phone", Key.P,
                "Takes out or puts away your phone.");
            AcceptCallKey = cfg.Bind("5 - Keys", "Accept call", Key.Y,
                "Answers an incoming call, even while the phone is put away.");
            DeclineCallKey = cfg.Bind("5 - Keys", "Decline or hang up", Key.N,
                "Declines an incoming call or hangs up, even while the phone is put away.");
            CameraModeKey = cfg.Bind("5 - Keys", "Camera photo/video", Key.R,
                "Switches between photo and video while aiming with the camera.");
            // The default key is LeftAlt; the description says it has no effect while typing or
            // aiming the camera.
            MouseKey = cfg.Bind("5 - Keys", "Switch mouse", Key.LeftAlt,
                "While the phone is out: switches the mouse between the phone and your character. " +
                "With the mouse on your character you can look around, walk and use items while the phone " +
                "stays in view. Press it again to use the phone. Does nothing while typing on the phone or " +
                "in the camera (there the mouse already aims).");

            // These entries are labelled as chosen on the phone, but in the file they are ordinary
            // entries that can also be edited by hand.
            Ringtone = cfg.Bind("6 - My phone", "Ringtone", 0, "Chosen on the phone under Settings.");
            Wallpaper = cfg.Bind("6 - My phone", "Wallpaper", 0, "Chosen on the phone under Settings.");
            Silent = cfg.Bind("6 - My phone", "Silent mode", false, "Chosen on the phone under Settings.");
            // Bound with a range of 0.05 to 1, so the ring volume cannot be set to zero here.
            RingVolume = cfg.Bind("6 - My phone", "Ring volume", 0.8f,
                new ConfigDescription("Chosen on the phone under Settings.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // Uses the ProfilePics.Mode enum, with Steam as the default mode.
            ProfilePicture = cfg.Bind("6 - My phone", "Profile picture", ProfilePics.Mode.Steam,
                "Chosen on the phone under Settings. Steam = your Steam avatar, Photo = a photo from your " +
                "gallery, None = the first letter of your name.");
            MusicRepeat = cfg.Bind("6 - My phone", "Repeat song", false,
                "Chosen on the phone in the Music app: the song starts again when it ends instead of going " +
                "to the next one.");

            // Empty by default; TryParseVector returns false for empty or blank text.
            HoldPosition = cfg.Bind("9 - Advanced", "Hold position", "",
                "Optional offset of the phone in other players' hands: x,y,z (empty = default).");
            HoldRotation = cfg.Bind("9 - Advanced", "Hold rotation", "",
                "Optional extra rotation of the phone in other players' hands in degrees: x,y,z (empty = none). " +
                "By default the screen faces the player holding it.");
            // Off by default.
            DebugLogging = cfg.Bind("9 - Advanced", "Debug logging", false,
                "Extra log output for troubleshooting.");

            // Changes to host settings are passed on right away
            BatteryMinutes.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();
            // Each lambda ignores its sender and arguments, so any change to any of these six
            // entries leads to the same call, whatever the new value is.
            ChargeMinutes.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();
            RadarApp.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();
            RingTimeout.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();
            RingAttractsMonsters.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();
            MusicAttractsMonsters.SettingChanged += (_, __) => PhoneServer.HostConfigChanged();

            // Runs after every Bind, because binding a key takes it off the orphan list; only keys
            // that no Bind call asked for are left to be removed.
            RemoveOrphans(cfg);
        }

        // BepInEx keeps settings that no longer exist in its orphan list. Remove them from the file.
        private static void RemoveOrphans(ConfigFile cfg)
        {
            // Reads a member that may be non-public through reflection; any exception is
            // swallowed, so a failure leaves the file as it was and startup continues.
            try
            {
                // If the property is not found, GetProperty returns null and the ?. yields null,
                // which fails the dictionary check below, so nothing is changed.
                object list = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(cfg);
                // The file is only saved when there was at least one orphan, so it is not
                // rewritten on every start.
                if (list is System.Collections.IDictionary dict && dict.Count > 0)
                {
                    dict.Clear();
                    // With the orphan list empty, Save writes only the bound entries, so the old
                    // keys disappear from the file.
                    cfg.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses exactly three comma-separated floats, for example "0.1, -0.2,0" gives (0.1, -0.2,
        /// 0). "1,2" fails because it has two parts. On failure v may already hold components that
        /// parsed before the bad one, so use v only when true is returned.
        /// </summary>
        internal static bool TryParseVector(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var p = s.Split(',');
            if (p.Length != 3) return false;
            for (int i = 0; i < 3; i++)
            {
                // The invariant culture makes '.' the decimal point. A comma could not be a
                // decimal separator anyway, because commas already split the components.
                if (!float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    return false;
                // The Vector3 indexer maps 0, 1 and 2 to x, y and z.
                v[i] = f;
            }
            return true;
        }

        /// <summary>
        /// Both enums are stored in the config file by name, so renaming a member changes what the
        /// file must contain.
        /// </summary>
        internal enum VideoQuality { Low, Normal, High }
        internal enum VideoWindowPos { TopRight, TopLeft, BottomRight, BottomLeft, Off }
    }
}
