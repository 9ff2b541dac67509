/*
 * Holds the local player's phone state in static fields and advances it once a frame through Tick.
 * Each tick shuts the phone's activities down on the frame it stops being usable, runs the
 * battery, moves the music on when a clip ends, takes a state snapshot and pushes state to the
 * server at most five times a second. PushState builds the same snapshot, records it in
 * PhoneClient.States for this player and sends it, skipping unchanged state unless forced. StateOf
 * answers for any player: the local snapshot for this player, shared state for everyone else.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>
    /// My phone: my battery, my flashlight, my music, and the rule for using them.
    /// </summary>
    internal static class MyPhone
    {
        /// <summary>
        /// A charge fraction kept between 0 and 1 by UpdateBattery.
        /// </summary>
        internal static float Battery = 1f;
        internal static bool Flashlight;
        /// <summary>What my phone is playing right now, or null when it is silent.</summary>
        internal static string MusicKey;
        /// <summary>
        /// Latches when the battery reaches zero and clears only once it is back above 3 percent,
        /// so the phone does not flicker on and off at the edge.
        /// </summary>
        private static bool batteryEmpty;

        private static PhoneStateData lastSent;
        /// <summary>
        /// Seconds until the next unforced push. Resetting it to 0.2 caps routine sends at five a
        /// second.
        /// </summary>
        private static float sendCooldown;
        /// <summary>
        /// Usable on the previous tick, so the shutdown in Tick runs only on the frame usability is
        /// lost.
        /// </summary>
        private static bool wasUsable;

        // Built once a frame in Tick.
        private static PhoneStateData localState;

        internal static PlayerControllerB Local =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>My own client id, or -1 if the game is between states.</summary>
        internal static int Me => Local != null ? (int)Local.playerClientId : -1;
        internal static int Number => PhoneClient.NumberOf(Me);

        internal static bool Owned => PhoneClient.Unlocked;
        internal static bool BatteryEmpty => batteryEmpty;
        internal static bool Alive => Local != null && !Local.isPlayerDead && Local.isPlayerControlled;
        internal static bool Usable => Owned && Alive && !batteryEmpty;

        internal static bool Charging
        {
            get
            {
                PlayerControllerB p = Local;
                StartOfRound round = StartOfRound.Instance;
                if (p == null || round == null) return false;
                // Charges anywhere in the ship room or elevator, and everywhere while the ship is
                // between moons.
                return p.isInHangarShipRoom || p.isInElevator || round.inShipPhase;
            }
        }

        /// <summary>
        /// The phone is taking power in right now: it is being charged and its own drain has been
        /// overtaken.
        /// </summary>
        internal static bool ChargingNow { get; private set; }

        internal static void Reset()
        {
            Battery = 1f;
            Flashlight = false;
            MusicKey = null;
            batteryEmpty = false;
            lastSent = null;
            wasUsable = false;
            ChargingNow = false;
        }

        internal static void ToggleFlashlight()
        {
            // An unusable phone can only switch its light off, never on.
            if (!Usable)
            {
                if (Flashlight) SetFlashlight(false);
                return;
            }
            SetFlashlight(!Flashlight);
        }

        internal static void SetFlashlight(bool on)
        {
            // An unchanged value makes no click and no send. A real change is forced out at once
            // rather than waiting up to 0.2 seconds for the next routine push.
            if (Flashlight == on) return;
            Flashlight = on;
            PhoneSession.Play2D(PhoneSynth.Click, 0.6f);
            PushState(true);
            PhoneUI.Instance?.MarkDirty();
        }

        /// <summary>
        /// Plays a track on my own phone and tells the server about it, so the avatars it copies
        /// follow. Sent whether or not GameMusic is on: the setting says what to do with incoming
        /// music, not what to send.
        /// </summary>
        internal static void PlayMusic(string key, float time)
        {
            if (!Usable || string.IsNullOrEmpty(key)) return;
            MusicKey = key;
            PhoneClient.SendMusic(key, time);
            // The own avatar is set directly as well, so local playback begins on this call.
            PhoneAvatar.For(Me)?.SetMusic(key, time);
        }

        internal static void StopMusic()
        {
            // Returning when already silent keeps repeated stops from sending repeated empty music
            // messages.
            if (MusicKey == null) return;
            MusicKey = null;
            PhoneClient.SendMusic(null, 0f);
            PhoneAvatar.For(Me)?.SetMusic(null, 0f);
        }

        internal static bool MusicPlaying
        {
            get
            {
                PhoneAvatar a = PhoneAvatar.For(Me);
                return MusicKey != null && a != null && a.MusicPlaying;
            }
        }

        /// <summary>
        /// Moves the phone's own music on when its clip finishes. Repeat on plays the same track
        /// again, repeat off moves to the next one.
        /// </summary>
        private static void AdvanceMusic()
        {
            if (MusicKey == null) return;
            PhoneAvatar a = PhoneAvatar.For(Me);
            if (a == null || !a.MusicEnded) return;
            // Step wraps from the last track to the first, so with repeat off the phone cycles the
            // whole library. It returns null only when the library is empty.
            string next = PhoneConfig.MusicRepeat.Value ? MusicKey : MusicLibrary.Step(MusicKey, 1);
            if (next != null) PlayMusic(next, 0f);
            else StopMusic();
            PhoneUI.Instance?.MarkDirty();
        }

        internal static void Tick()
        {
            if (Local == null) return;

            bool usable = Usable;
            if (!usable && wasUsable)
            {
                PhoneUI.Instance?.Close();
                // Cleared directly rather than through SetFlashlight, so no click plays. The
                // change goes out with the next routine push.
                if (Flashlight) Flashlight = false;
                StopMusic();
                if (VideoRecorder.Instance != null) VideoRecorder.Instance.Stop();
                // An unanswered call is let go rather than left ringing at somebody.
                CallInfo mine = PhoneCalls.MyCall();
                if (mine != null && mine.State == CallState.Ringing) PhoneCalls.HangUp(mine);
            }
            wasUsable = usable;

            // The battery runs before the snapshot so this frame's empty flag is in it.
            UpdateBattery();
            AdvanceMusic();

            // Built once a frame so StateOf does not rebuild it each time it is asked.
            localState = BuildState();

            sendCooldown -= Time.deltaTime;
            if (sendCooldown <= 0f)
            {
                sendCooldown = 0.2f;
                PushState(false);
            }
        }

        private static void UpdateBattery()
        {
            if (!Owned || !Alive)
            {
                ChargingNow = false;
                return;
            }

            float dt = Time.deltaTime;
            // Drain per second is units divided by the battery life in seconds, floored at 30
            // seconds. With 10 minutes set, an open screen plus flashlight costs 2.02/600, so a
            // full battery lasts about 297 seconds.
            float drain = batteryEmpty ? 0f : DrainUnitsNow() / Mathf.Max(30f, PhoneClient.BatteryMinutes * 60f);
            // Charging adds the whole charge over the charge time. With 5 minutes set that is
            // 1/300 a second, more than the 1.02/600 an open screen drains, so the battery still
            // fills.
            float charge = Charging ? 1f / Mathf.Max(30f, PhoneClient.ChargeMinutes * 60f) : 0f;
            // A battery at 0.999 or more never reports charging, so a full phone does not show it.
            ChargingNow = charge > drain && Battery < 0.999f;
            Battery = Mathf.Clamp01(Battery + (charge - drain) * dt);

            // An empty phone drains nothing and can come back only by charging past 3 percent.
            if (batteryEmpty)
            {
                if (Battery > 0.03f)
                {
                    batteryEmpty = false;
                    PushState(true);
                    PhoneUI.Instance?.MarkDirty();
                }
                return;
            }

            if (Battery <= 0f)
            {
                // The clamp has already held the value at zero, and the light goes off directly so
                // the shutdown is silent apart from the lock sound.
                Battery = 0f;
                batteryEmpty = true;
                Flashlight = false;
                PushState(true);
                PhoneSession.Play2D(PhoneSynth.LockSound, 0.5f);
                PhoneUI.Instance?.ShowHud(PhoneUI.NotifyKind.Info, Loc.Get("hud.battery"), Loc.Get("hud.battery2"));
            }
        }

        /// <summary>What this phone is using right now, in units where an open screen costs one.</summary>
        internal static float DrainUnitsNow()
        {
            PhoneUI ui = PhoneUI.Instance;
            bool screen = ui != null && ui.IsOpen;
            // The camera counts only while the screen is open, even if the UI still reports camera
            // mode.
            return DrainUnits(screen, screen && ui.CameraMode, Flashlight, PhoneCalls.IsInActiveCall(Me),
                VideoCall.Sending, MusicKey != null, VideoRecorder.Instance != null && VideoRecorder.Instance.Recording);
        }

        internal static float DrainUnits(bool screen, bool camera, bool flashlight, bool call, bool video, bool music, bool recording)
        {
            // The base 0.02 is the cost of an idle phone. With every activity on, the total is
            // 5.52.
            float u = 0.02f;
            if (screen) u += 1f;
            if (camera) u += 0.5f;
            if (flashlight) u += 1f;
            if (call) u += 0.75f;
            if (video) u += 1f;
            if (music) u += 0.5f;
            if (recording) u += 0.75f;
            return u;
        }

        internal static PhoneStateData BuildState()
        {
            PhoneStateData d = new PhoneStateData();
            PhoneUI ui = PhoneUI.Instance;
            // The light and the open screen are reported only while the phone is usable.
            if (Flashlight && Usable) d.Flags |= PhoneFlags.Flashlight;
            if (PhoneConfig.Silent.Value) d.Flags |= PhoneFlags.Silent;
            if (batteryEmpty) d.Flags |= PhoneFlags.BatteryEmpty;
            if (ui != null && ui.IsOpen && Usable) d.Flags |= PhoneFlags.Open;
            if (ui != null && ui.CameraMode) d.Flags |= PhoneFlags.Camera;
            if (VideoRecorder.Instance != null && VideoRecorder.Instance.Recording) d.Flags |= PhoneFlags.Recording;
            if (VideoCall.Sending) d.Flags |= PhoneFlags.VideoCall;
            // A game flag is sent only when no phone music is playing and game music is on. An
            // active game other than Worm or Runner sets no flag.
            if (ui != null && ui.IsOpen && Usable && MusicKey == null && PhoneConfig.GameMusic.Value && ui.Current is GamesApp g)
            {
                if (g.ActiveGame == GameScores.Worm) d.Flags |= PhoneFlags.GameWorm;
                else if (g.ActiveGame == GameScores.Runner) d.Flags |= PhoneFlags.GameRunner;
            }
            d.Screen = ui != null && Usable ? ui.CurrentScreenMode : ScreenMode.Off;
            // Settings are clamped into a byte's range before the cast, so an out-of-range value
            // cannot wrap around.
            d.Ringtone = (byte)Mathf.Clamp(PhoneConfig.Ringtone.Value, 0, 255);
            d.Wallpaper = (byte)Mathf.Clamp(PhoneConfig.Wallpaper.Value, 0, 255);
            d.RingVolume = Mathf.Clamp(PhoneConfig.RingVolume.Value, 0.05f, 1f);
            return d;
        }

        // Only sends when something worth saying has changed.
        internal static void PushState(bool force)
        {
            int me = Me;
            if (me < 0) return;
            PhoneStateData st = BuildState();
            if (!force && st.SameAs(lastSent)) return;
            // lastSent and the shared entry each get their own copy, so neither shares an instance
            // with the other.
            lastSent = st.Clone();
            PhoneClient.States[me] = st.Clone();

            PhoneNet.ToServer(Op.State, w => st.Write(w));
        }

        internal static PhoneStateData StateOf(int player)
        {
            // Before the first Tick the snapshot is still null, so it is built here on first use.
            if (player == Me && Me >= 0) return localState ?? (localState = BuildState());
            return PhoneClient.States.TryGetValue(player, out PhoneStateData d) && d != null
                ? d
                : PhoneClient.DefaultState;
        }
    }
}
