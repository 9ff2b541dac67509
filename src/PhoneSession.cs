/*
 * Hosts one phone session as a scene object. Create builds it, and Awake resets the static phone
 * modules, registers networking, adds two 2D audio sources and the camera, recorder and UI
 * components, then sends the hello. Each frame, Update runs the network queue, server, avatar,
 * call, audio, video, picture and feed ticks in a fixed order, then reads hotkeys. Other code
 * plays sounds through the static Play2D, PlayTone and SetRingback helpers, which return early
 * while no session exists. OnDestroy unregisters networking and resets modules again, unless a
 * newer session already exists, so Shutdown followed by Create starts a fresh session.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>Manages the phone session lifecycle and asks for the phone state over the network.</summary>
    internal sealed class PhoneSession : MonoBehaviour
    {

        /// <summary>
        /// Awake assigns this too, and Awake runs inside AddComponent, so Instance is already set
        /// before Create's own assignment.
        /// </summary>
        internal static PhoneSession Instance { get; private set; }
        internal static void Create()
        {
            // A second Create while a session exists is ignored, so only one session object is
            // kept.
            if (Instance != null) return;
            Instance = new GameObject("CompanyPhoneSession").AddComponent<PhoneSession>();
        }

        internal static void Shutdown()
        {
            if (Instance != null) Destroy(Instance.gameObject);
            // Destroy takes effect later in the frame, so Instance is cleared here at once;
            // OnDestroy clears it only if it still points to its own object.
            Instance = null;
        }

        private AudioSource sfx2D;
        private AudioSource tone2D;
        /// <summary>
        /// True only while the tone source was last started by SetRingback; PlayTone clears it.
        /// </summary>
        private bool ringbackOn;

        private void Awake()
        {
            Instance = this;
            // Module state is reset before the network is registered and the hello is sent, so
            // replies land in fresh state.
            PhoneClient.Reset();
            PhoneServer.Reset();
            PhoneCalls.Reset();
            PhoneChat.Reset();
            MediaStore.ResetSession();
            Feed.Reset();
            GameScores.Reset();
            MyPhone.Reset();
            VideoCall.Reset();
            CallAudio.Reset();
            ProfilePics.ResetSession();
            PhoneNet.Register();
            sfx2D = MakeSource("Sfx");
            tone2D = MakeSource("Tone");
            gameObject.AddComponent<PhoneCamera>();
            gameObject.AddComponent<VideoRecorder>();
            gameObject.AddComponent<PhoneUI>();
            PhoneClient.SendHello();
            Plugin.Debug("Session started.");
        }

        /// <summary>
        /// Sources are children of the session object, so they are destroyed with it; spatial blend
        /// 0 plays them fully 2D, at the same level wherever the listener is.
        /// </summary>
        private AudioSource MakeSource(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.volume = 1f;
            src.ignoreListenerPause = false;
            return src;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // A session created since Shutdown owns the network and the modules now.
            else if (Instance != null) return;
            PhoneNet.Unregister();
            PhoneAvatar.ClearAll();
            VideoCall.Reset();
            CallAudio.Reset();
            ProfilePics.ResetSession();
            PhoneServer.Reset();
            PhoneClient.Reset();
            MediaStore.ResetSession();
            Feed.Reset();
            MyPhone.Reset();
            Plugin.Debug("Session ended.");
        }

        private float avatarTimer;

        private void Update()
        {
            try
            {
                // The mixer group may become available only after the session starts, so it is
                // checked every frame and given to each source only while that source has none.
                if (PhoneMaterials.MixerGroup != null)
                {
                    if (sfx2D.outputAudioMixerGroup == null) sfx2D.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
                    if (tone2D.outputAudioMixerGroup == null) tone2D.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
                }
                PhoneNet.Process();
                PhoneServer.Tick();
                // Unscaled time keeps the avatar refresh at about once per second even when game
                // time is slowed or paused.
                avatarTimer -= Time.unscaledDeltaTime;
                if (avatarTimer <= 0f) { avatarTimer = 1f; PhoneAvatar.EnsureAll(); }
                MyPhone.Tick();
                PhoneCalls.Tick();
                CallAudio.Tick();
                VideoCall.Tick();
                ProfilePics.Tick();
                Feed.Tick();
                HandleHotkeys();
            }
            catch (Exception e)
            {
                // Errors are logged at most once per 5 s of real time; starting lastErrorAt at
                // -100 lets the first error log at once.
                if (Time.realtimeSinceStartup - lastErrorAt > 5f)
                {
                    lastErrorAt = Time.realtimeSinceStartup;
                    Plugin.Log.LogError("Error in phone session: " + e);
                }
            }
        }

        private float lastErrorAt = -100f;

        private void HandleHotkeys()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            PlayerControllerB me = MyPhone.Local;
            // Hotkeys are ignored while chat, the terminal or the quick menu takes input, so typed
            // letters do not trigger phone actions.
            if (kb == null || me == null || me.isTypingChat || me.inTerminalMenu) return;
            if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return;
            PhoneUI ui = PhoneUI.Instance;
            // The open key is read before the death check, so a dead player can still toggle the
            // phone.
            if (Pressed(kb, PhoneConfig.OpenPhoneKey.Value)) { ui?.TogglePhone(); return; }
            if (me.isPlayerDead) return;
            // If ToggleMouse returns false, the press falls through to the call keys below.
            if (Pressed(kb, PhoneConfig.MouseKey.Value) && ui != null && ui.ToggleMouse()) return;
            if (Pressed(kb, PhoneConfig.AcceptCallKey.Value))
            {
                CallInfo incoming = PhoneCalls.IncomingForMe();
                // An incoming call is answered only while MyPhone.Usable holds; otherwise the
                // press does nothing.
                if (incoming != null && MyPhone.Usable) { PhoneCalls.Answer(incoming); return; }
            }
            if (Pressed(kb, PhoneConfig.DeclineCallKey.Value))
            {
                CallInfo active = PhoneCalls.MyCall();
                // The decline key ends a connected call first and only when there is none cancels
                // a pending one.
                if (active != null) { PhoneCalls.HangUp(active); return; }
                if (PhoneCalls.Pending) { PhoneCalls.CancelPending(); return; }
            }
        }

        internal static bool Pressed(UnityEngine.InputSystem.Keyboard kb, UnityEngine.InputSystem.Key key)
        {
            // Key.None means unbound; any exception from the keyboard indexer is swallowed and
            // counts as not pressed.
            if (key == UnityEngine.InputSystem.Key.None || kb == null) return false;
            try { return kb[key].wasPressedThisFrame; } catch { return false; }
        }

        internal static void OnUnlockChanged(bool unlocked, bool first)
        {
            PhoneUI ui = PhoneUI.Instance;
            if (!unlocked)
            {
                ui?.Close();
                MyPhone.SetFlashlight(false);
                MyPhone.StopMusic();
                // With first set, the phone is still closed and its flashlight and music stopped,
                // but no revoked notice is shown.
                if (!first) ui?.ShowHud(PhoneUI.NotifyKind.Info, Loc.Get("hud.revoked"), Loc.Get("hud.revoked2"), null, null, -1);
            }
            else
            {
                // Unlocking refills the battery and shows a notice naming the open key, with the
                // home app as its target.
                MyPhone.Battery = 1f;
                Play2D(PhoneSynth.Notification, 0.7f);
                ui?.ShowHud(PhoneUI.NotifyKind.Info, Loc.Get("hud.unlocked"), Loc.Get("hud.unlocked2", PhoneUI.KeyName(PhoneConfig.OpenPhoneKey.Value)), PhoneUI.Target.App("home"), null, -1);
            }
        }

        internal static void Play2D(AudioClip clip, float volume = 1f)
        {
            if (Instance == null || clip == null) return;
            Instance.sfx2D.PlayOneShot(clip, volume);
        }

        internal static void PlayNotification(bool mention)
        {
            // Silent mode swaps the chime for the vibrate clip; a mention plays at 0.95 volume,
            // anything else at 0.6.
            Play2D(PhoneConfig.Silent.Value ? PhoneSynth.Vibrate : PhoneSynth.Notification, mention ? 0.95f : 0.6f);
        }

        internal static void PlayTone(AudioClip clip, bool loop = false)
        {
            if (Instance == null || clip == null) return;
            AudioSource src = Instance.tone2D;
            // Clearing the flag means a later SetRingback(false) leaves this tone playing, while
            // SetRingback(true) would restart ringback over it.
            Instance.ringbackOn = false;
            src.Stop();
            src.loop = loop;
            src.clip = clip;
            src.volume = 0.55f;
            src.Play();
        }

        internal static void SetRingback(bool on)
        {
            if (Instance == null) return;
            AudioSource src = Instance.tone2D;
            // The flag makes repeated calls with the same value do nothing, so ringback is not
            // restarted on each call.
            if (on && !Instance.ringbackOn)
            {
                Instance.ringbackOn = true;
                src.Stop();
                src.loop = true;
                src.clip = PhoneSynth.RingBack;
                src.volume = 0.45f;
                src.Play();
            }
            else if (!on && Instance.ringbackOn)
            {
                Instance.ringbackOn = false;
                // Stops only if the source still holds the ringback clip.
                if (src.clip == PhoneSynth.RingBack) src.Stop();
            }
        }

        internal static bool InRound
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                // A round counts only once the ship phase is over and the day clock has started.
                return sor != null && !sor.inShipPhase && TimeOfDay.Instance != null && TimeOfDay.Instance.currentDayTimeStarted;
            }
        }

        internal static string ClockText()
        {
            try
            {
                if (InRound && HUDManager.Instance != null)
                {
                    TimeOfDay tod = TimeOfDay.Instance;
                    return HUDManager.Instance.GetClockTimeFormatted(tod.normalizedTimeOfDay, tod.numberOfHours, false);
                }
            }
            catch { }
            // Outside a round, or if the game clock throws, the local system time is shown in
            // 24-hour HH:mm form.
            return DateTime.Now.ToString("HH:mm");
        }
    }
}
