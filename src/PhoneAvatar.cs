/*
 * Keeps one audio, light and hand-model component per player slot, parented under that player, and
 * drives it every frame from the player's synced phone state. EnsureAll creates components for the
 * slots of the current round and ClearAll destroys them, while SetMusicFor routes music to a
 * component or parks it until one exists. LateUpdate follows the head, works out whether the phone
 * is usable, then runs ringing, music, game tunes, flashlight, pose and model in that order.
 * Remote players are posed either by crossfading the right hand layer or by setting item holding
 * parameters, and AfterPlayerUpdate eases the layer weight after the player's own update.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyPhone;

/// <summary>
/// One phone per player, sitting on their avatar. Always present, so ringing, flashlight and
/// music follow the synced phone state of that player. The model only appears while the phone
/// is in use and the hand holds nothing else, and a remote player gets the vanilla
/// walkie-talkie pose while using it.
/// </summary>
internal sealed class PhoneAvatar : MonoBehaviour
{
    /// <summary>
    /// Registry keyed by slot index in allPlayerScripts; entries can point at destroyed components,
    /// so readers test them against null with Unity's overloaded check.
    /// </summary>
    private static readonly Dictionary<int, PhoneAvatar> byIndex = new();
    /// <summary>
    /// Music for a slot with no component yet: the key, the playback position, and the realtime it
    /// was stored, so Init can advance the position by the time that passed.
    /// </summary>
    private static readonly Dictionary<int, (string key, float time, float stamp)> pendingMusic = new();

    /// <summary>
    /// Full-path state hashes on the right hand layer, compared with fullPathHash from the animator
    /// and checked with HasState in Prepare.
    /// </summary>
    private static readonly int StateHold = Animator.StringToHash("HoldingItemsRightHand.SpeakIntoWalkieTalkie");
    private static readonly int StateEar = Animator.StringToHash("HoldingItemsRightHand.SpeakIntoWalkieTalkie");
    private static readonly int StateEmpty = Animator.StringToHash("HoldingItemsRightHand.New State 0");

    private AudioSource ring;
    private AudioSource music;
    private AudioSource gameMusic;
    private AudioSource sfx;
    private Light flashLight;
    private PhoneModel.Parts model;
    private Vector3 holdPos;
    private Quaternion holdRot = Quaternion.identity;
    private Quaternion holdTweak = Quaternion.identity;
    private Texture shownTex;
    /// <summary>
    /// Starts below the 0 to 1 range that glow takes, so the first screen update always writes the
    /// material.
    /// </summary>
    private float shownGlow = -1f;
    private bool modelShown;
    private bool selfieVisible;
    private bool posed;
    private bool poseEar;
    /// <summary>
    /// Eased right hand layer weight from 0 to 1, moved by ApplyPoseWeight.
    /// </summary>
    private float poseWeight;
    /// <summary>
    /// Controller that the cached layer indices and pose flags were read from; Prepare reads them
    /// again when the animator's controller changes.
    /// </summary>
    private RuntimeAnimatorController poseController;
    private int layerRight = -1;
    private int layerBoth = -1;
    /// <summary>
    /// True when the animator has no GrabValidated parameter, so the pose is made by crossfading
    /// states rather than by setting parameters.
    /// </summary>
    private bool poseByStates;
    private bool poseStatesOk;
    /// <summary>
    /// Earliest Time.time at which UpdatePose re-checks the pose state; Overblend sets it 0.4 s
    /// ahead.
    /// </summary>
    private float nextKeepAt;
    /// <summary>
    /// Time.time until which the shutter flash keeps the light on, whatever the flags say.
    /// </summary>
    private float flashUntil;
    private float ringNoiseTimer;
    private float musicNoiseTimer;
    private string musicKey;
    private float musicStartTime;
    /// <summary>
    /// Realtime at which musicStartTime held; a late start after a failed lookup adds the elapsed
    /// time to it.
    /// </summary>
    private float musicSetAt;
    private float musicRetryAt;
    /// <summary>
    /// Set once the clip is seen playing, so MusicEnded is raised only after a clip played and then
    /// stopped, not on the frame before it starts.
    /// </summary>
    private bool musicWasPlaying;
    private string gameSong;
    /// <summary>
    /// Position saved when the game tune stops, so a later start resumes from it.
    /// </summary>
    private float gameSongPos;
    private float gameSongRetryAt;
    private float gameNoiseTimer;
    /// <summary>
    /// The mixer group is assigned once, on the first LateUpdate where PhoneMaterials.MixerGroup is
    /// non-null.
    /// </summary>
    private bool mixerSet;

    internal PlayerControllerB Player { get; private set; }

    internal int Index { get; private set; }

    internal bool IsLocal => Player != null && Player == MyPhone.Local;

    internal bool MusicPlaying => musicKey != null && music != null && music.isPlaying;

    internal string MusicKey => musicKey;

    internal AudioSource MusicSource => music;

    internal bool MusicEnded { get; private set; }

    /// <summary>
    /// Negative indices, missing slots and destroyed entries all give null.
    /// </summary>
    internal static PhoneAvatar? For(int index) =>
        index >= 0 && byIndex.TryGetValue(index, out var avatar) && avatar != null ? avatar : null;

    /// <summary>
    /// Creates a component for every slot whose entry is missing, destroyed or bound to a different
    /// player object; matching entries are kept, so calling it repeatedly adds nothing. An entry
    /// replaced here is overwritten in the registry, not destroyed.
    /// </summary>
    internal static void EnsureAll()
    {
        StartOfRound rs = StartOfRound.Instance;
        if (rs == null || rs.allPlayerScripts == null)
            return;
        for (int i = 0; i < rs.allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = rs.allPlayerScripts[i];
            if (p == null)
                continue;
            if (byIndex.TryGetValue(i, out PhoneAvatar? avatar) && avatar != null && avatar.Player == p)
                continue;
            // Parented with worldPositionStays false, so it starts at the player's origin;
            // LateUpdate moves it to the head every frame.
            GameObject go = new("CompanyPhoneAvatar");
            go.transform.SetParent(p.transform, false);
            avatar = go.AddComponent<PhoneAvatar>();
            avatar.Init(p, i);
            byIndex[i] = avatar;
        }
    }

    /// <summary>
    /// Also clears parked music, so nothing stored for a slot is applied to components created
    /// afterwards.
    /// </summary>
    internal static void ClearAll()
    {
        foreach (PhoneAvatar a in byIndex.Values)
        {
            if (a != null)
                Destroy(a.gameObject);
        }
        byIndex.Clear();
        pendingMusic.Clear();
    }

    internal static IEnumerable<PhoneAvatar> All => byIndex.Values;

    /// <summary>Sets the music state of a player, avatar or not; the transmitter calls this too.</summary>
    internal static void SetMusicFor(int index, string? key, float time)
    {
        // With a component present the call applies at once; otherwise a null or empty key drops
        // any parked entry, and any other key is parked with the current realtime.
        PhoneAvatar? a = For(index);
        if (a != null)
        {
            a.SetMusic(key, time);
            return;
        }
        if (string.IsNullOrEmpty(key))
            pendingMusic.Remove(index);
        else
            pendingMusic[index] = (key!, time, Time.realtimeSinceStartup);
    }

    private void Init(PlayerControllerB p, int index)
    {
        Player = p;
        Index = index;
        // The range of 30 given here is overwritten each ringing frame by UpdateRinging, which
        // uses 5 when silent.
        ring = MakeSource("Ring", 0.8f, 30f);
        music = MakeSource("Music", 0.55f, 20f);
        gameMusic = MakeSource("GameMusic", GameMusicVolume, GameMusicRange);
        gameMusic.loop = true;
        sfx = MakeSource("Sfx", 0.9f, GameMusicRange);

        Transform? helmetParent = null;
        Light? helmet = p.helmetLight;
        if (helmet == null && p.allHelmetLights != null && p.allHelmetLights.Length > 0)
            helmet = p.allHelmetLights[0];
        // The light gets its own anchor named CompanyPhoneLight, placed at the helmet light's
        // pose, else slightly ahead of the gameplay camera, else on this object. In the first two
        // cases the anchor is not under this object, which is why OnDestroy removes it explicitly.
        Transform anchor = new GameObject("CompanyPhoneLight").transform;
        if (helmet != null)
        {
            helmetParent = helmet.transform.parent;
            anchor.SetParent(helmetParent, false);
            anchor.localPosition = helmet.transform.localPosition;
            anchor.localRotation = helmet.transform.localRotation;
        }
        else if (p.gameplayCamera != null)
        {
            anchor.SetParent(p.gameplayCamera.transform, false);
            anchor.localPosition = new Vector3(0f, 0.05f, 0.1f);
        }
        else
        {
            anchor.SetParent(transform, false);
        }
        flashLight = PhoneMaterials.CreateFlashlight(anchor);

        // Parked music resumes where it would be now: stored at position 10 with stamp 100, and
        // Init at realtime 104 starts it at 14.
        if (pendingMusic.TryGetValue(index, out var pending))
        {
            pendingMusic.Remove(index);
            SetMusic(pending.key, pending.time + (Time.realtimeSinceStartup - pending.stamp));
        }
    }

    private AudioSource MakeSource(string name, float volume, float maxDistance)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        AudioSource src = go.AddComponent<AudioSource>();
        PhoneModel.ConfigureAudio(src, volume, maxDistance);
        return src;
    }

    private void OnDestroy()
    {
        // Removes only its own entry, so a replacement already registered under the same index
        // stays.
        if (byIndex.TryGetValue(Index, out var stored) && stored == this)
            byIndex.Remove(Index);
        // Releases the pose so the remote player's animator is not left in the walkie-talkie
        // state.
        if (posed)
            SetPose(false, false);
        if (flashLight != null)
        {
            Destroy(flashLight.transform.parent != null && flashLight.transform.parent.name == "CompanyPhoneLight"
                ? flashLight.transform.parent.gameObject
                : flashLight.gameObject);
        }
        // The model is built under the player's item holder, not under this object, so it is
        // destroyed here as well.
        if (model != null && model.Root != null)
            Destroy(model.Root);
    }

    internal void SetMusic(string? key, float time)
    {
        // A null or empty key stops playback; negative positions are clamped to 0.
        if (string.IsNullOrEmpty(key))
        {
            StopMusic();
            return;
        }
        musicKey = key;
        musicStartTime = Mathf.Max(0f, time);
        musicSetAt = Time.realtimeSinceStartup;
        StartClip(musicStartTime);
    }

    private void StartClip(float time)
    {
        MusicEnded = false;
        musicWasPlaying = false;
        // When no track is found the clip is cleared and a retry is scheduled 3 s later, which
        // UpdateMusic carries out with the position advanced by the elapsed realtime.
        var track = MusicLibrary.FindOrScan(musicKey!);
        if (track == null)
        {
            if (music.isPlaying)
                music.Stop();
            music.clip = null;
            musicRetryAt = Time.realtimeSinceStartup + 3f;
            return;
        }
        music.clip = track.Clip;
        music.loop = false;
        // Positions in the last 0.1 s or past the end restart from 0: for a 200 s clip, 250 gives
        // 0 and 120 gives 120.
        float limit = Mathf.Max(0.1f, track.Clip.length - 0.1f);
        music.time = time < limit ? time : 0f;
        music.Play();
    }

    private void StopMusic()
    {
        musicKey = null;
        MusicEnded = false;
        musicWasPlaying = false;
        if (music != null && music.isPlaying)
            music.Stop();
    }

    internal void PlayShutter(bool flash)
    {
        if (sfx != null && PhoneSynth.Shutter != null)
            sfx.PlayOneShot(PhoneSynth.Shutter, 0.8f);
        if (flash)
            flashUntil = Time.time + 0.12f;
    }

    internal void SetSelfieVisible(bool on)
    {
        // Stored even before the model exists; UpdateModel applies the hidden state every frame
        // while shown.
        selfieVisible = on;
        if (model == null)
            return;
        bool show = on && modelShown;
        foreach (Renderer r in model.Renderers)
        {
            if (r != null)
                r.forceRenderingOff = !show;
        }
    }

    private void LateUpdate()
    {
        PlayerControllerB p = Player;
        if (p == null) return;
        if (!mixerSet && PhoneMaterials.MixerGroup != null)
        {
            mixerSet = true;
            ring.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
            music.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
            gameMusic.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
            sfx.outputAudioMixerGroup = PhoneMaterials.MixerGroup;
        }

        Vector3 head = p.playerGlobalHead != null
            ? p.playerGlobalHead.position
            : transform.position + Vector3.up * 1.6f;
        transform.position = head;

        PhoneStateData st = MyPhone.StateOf(Index);
        // Usable only while the player is controlled, alive, the phone unlocked and the battery
        // not empty; every sound, the flashlight, the pose and the model depend on it, the shutter
        // flash excepted.
        bool has = p.isPlayerControlled && !p.isPlayerDead && PhoneClient.Unlocked && !st.Has(PhoneFlags.BatteryEmpty);

        UpdateRinging(st, has);
        // UpdateMusic runs before UpdateGameMusic because the game tune plays only while musicKey
        // is null, and UpdateMusic may clear it this frame.
        UpdateMusic(has);
        UpdateGameMusic(st, has);
        if (flashLight != null)
        {
            bool on = (has && st.Has(PhoneFlags.Flashlight)) || Time.time < flashUntil;
            if (flashLight.enabled != on)
                flashLight.enabled = on;
        }
        // The pose runs before the model, since UpdateModel reads posed to decide whether to turn
        // the model toward the eye.
        UpdatePose(st, has);
        UpdateModel(st, has);
    }

    private void UpdateRinging(PhoneStateData st, bool has)
    {
        // Plays only while the phone is usable and an incoming call exists; otherwise the source
        // stops and the noise timer resets, so the next ring makes a noise on its first frame.
        bool ringing = has && PhoneCalls.IncomingFor(Index) != null;
        if (!ringing)
        {
            if (ring.isPlaying)
                ring.Stop();
            ringNoiseTimer = 0f;
            return;
        }
        bool silent = st.Has(PhoneFlags.Silent);
        // Silent mode picks the vibrate clip; otherwise the ringtone index wraps, so Ringtone 5
        // with 3 tones picks tone 2, and with no tones the clip is null and nothing plays.
        AudioClip? wanted = silent
            ? PhoneSynth.Vibrate
            : PhoneSynth.Ringtones.Length > 0
                ? PhoneSynth.Ringtones[st.Ringtone % PhoneSynth.Ringtones.Length]
                : null;
        ring.maxDistance = silent ? 5f : 30f;
        // The clip restarts only when it changes or has stopped, so a ringing phone is not
        // restarted each frame.
        if (ring.clip != wanted || !ring.isPlaying)
        {
            ring.clip = wanted;
            ring.loop = true;
            if (wanted != null)
                ring.Play();
        }
        ring.volume = silent ? 0.5f : st.RingVolume;
        // Noise goes out every 1.5 s while ringing out loud, and its strength argument scales with
        // ring volume: 0.5 gives 11. The closed-ship flag holds only inside the ship room with the
        // hangar doors closed.
        if (!silent && PhoneClient.RingNoise && RoundManager.Instance != null)
        {
            ringNoiseTimer -= Time.deltaTime;
            if (ringNoiseTimer <= 0f)
            {
                ringNoiseTimer = 1.5f;
                bool inShip = Player.isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;
                RoundManager.Instance.PlayAudibleNoise(Player.transform.position, 22f * st.RingVolume, 0.65f, 0, inShip, 7341);
            }
        }
    }

    private void UpdateMusic(bool has)
    {
        // Acts only while a key is set.
        if (musicKey == null)
            return;
        // Losing the usable state stops playback here, and for the local player also tells MyPhone
        // to stop.
        if (!has)
        {
            StopMusic();
            if (IsLocal)
                MyPhone.StopMusic();
            return;
        }
        // A failed lookup waits for musicRetryAt, then starts at the caught-up position: set at
        // position 10, a retry 3 s later starts at 13.
        if (music.clip == null)
        {
            if (Time.realtimeSinceStartup >= musicRetryAt)
                StartClip(musicStartTime + (Time.realtimeSinceStartup - musicSetAt));
            return;
        }
        // Clips do not loop, so a finished track stops; MusicEnded then stays true until StartClip
        // or StopMusic resets it.
        if (music.isPlaying)
            musicWasPlaying = true;
        else if (musicWasPlaying)
            MusicEnded = true;
        // Noise goes out once a second while the clip plays.
        if (PhoneClient.MusicNoise && RoundManager.Instance != null && music.isPlaying)
        {
            musicNoiseTimer -= Time.deltaTime;
            if (musicNoiseTimer <= 0f)
            {
                musicNoiseTimer = 1.0f;
                bool inShip = Player.isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;
                RoundManager.Instance.PlayAudibleNoise(Player.transform.position, GameMusicRange, 0.75f, 0, inShip, 5);
            }
        }
    }

    /// <summary>
    /// The local player hears game tunes at 0.22 volume over 14 units, other players' phones at
    /// 0.12 over 10.
    /// </summary>
    private const float GameMusicVolume = 0.22f;
    private const float GameMusicRange = 14f;
    private const float GameMusicVolumeNearby = 0.12f;
    private const float GameMusicRangeNearby = 10f;

    private void UpdateGameMusic(PhoneStateData st, bool has)
    {
        // A game tune is wanted only while the phone is usable and no music key is set; the runner
        // flag is checked before the worm flag.
        string? wanted = has && musicKey == null
            ? st.Has(PhoneFlags.GameRunner) ? GamesApp.RunnerSong
            : st.Has(PhoneFlags.GameWorm) ? GamesApp.WormSong
            : null
            : null;
        if (wanted == null)
        {
            // Stopping saves the position so the same song resumes from there.
            if (gameMusic.isPlaying)
            {
                gameSongPos = gameMusic.time;
                gameMusic.Stop();
            }
            return;
        }
        // A different song resets the position and clip and clears any pending retry.
        if (wanted != gameSong)
        {
            gameSong = wanted;
            gameSongPos = 0f;
            gameSongRetryAt = 0f;
            if (gameMusic.isPlaying)
                gameMusic.Stop();
            gameMusic.clip = null;
        }
        if (!gameMusic.isPlaying)
        {
            if (gameMusic.clip == null)
            {
                if (Time.realtimeSinceStartup < gameSongRetryAt)
                    return;
                // A failed lookup waits 5 s before trying again.
                gameMusic.clip = MusicLibrary.ClipByName(wanted);
                if (gameMusic.clip == null)
                {
                    gameSongRetryAt = Time.realtimeSinceStartup + 5f;
                    return;
                }
            }
            // Positions in the last 0.5 s restart from 0; volume and range are chosen only when
            // playback starts.
            gameMusic.time = gameSongPos < gameMusic.clip.length - 0.5f ? gameSongPos : 0f;
            bool mine = IsLocal;
            gameMusic.volume = mine ? GameMusicVolume : GameMusicVolumeNearby;
            gameMusic.maxDistance = mine ? GameMusicRange : GameMusicRangeNearby;
            gameMusic.Play();
        }
        // Reached only while a clip is set, so a song that failed to load makes no noise; strength
        // 6 every 1.5 s.
        if (PhoneClient.MusicNoise && RoundManager.Instance != null)
        {
            gameNoiseTimer -= Time.deltaTime;
            if (gameNoiseTimer <= 0f)
            {
                gameNoiseTimer = 1.5f;
                bool inShip = Player.isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;
                RoundManager.Instance.PlayAudibleNoise(Player.transform.position, 6f, 0.5f, 0, inShip, 5);
            }
        }
    }

    /// <summary>Phone open or on a call.</summary>
    private bool InUse(PhoneStateData st, bool has)
    {
        if (!has) return false;
        if (st.Has(PhoneFlags.Open)) return true;
        CallInfo? call = PhoneCalls.CallOf(Index);
        // Besides an open phone, an active call counts, and so does a call this player placed that
        // is not yet active.
        return call != null && (call.State == CallState.Active || call.CallerPlayer == Index);
    }

    /// <summary>No visible screen, so he is talking into it.</summary>
    private bool AtEar(PhoneStateData st)
    {
        if (st.Has(PhoneFlags.Open)) return false;
        CallInfo? call = PhoneCalls.CallOf(Index);
        // Talking at the ear means no open screen, a counted call, and no speaker for this player.
        return call != null
            && (call.State == CallState.Active || call.CallerPlayer == Index)
            && !call.HasSpeaker(Index);
    }

    private void UpdateModel(PhoneStateData st, bool has)
    {
        PlayerControllerB p = Player;
        // The model shows only with an empty hand or a pocketed item, the config on, the phone in
        // use and an item holder present.
        bool handFree = p.currentlyHeldObjectServer == null || p.currentlyHeldObjectServer.isPocketed;
        bool show = PhoneConfig.ShowPhoneInHand.Value && InUse(st, has) && handFree && p.serverItemHolder != null;

        // Built lazily the first time it should show, then shown and hidden with SetActive rather
        // than rebuilt.
        if (show && model == null)
        {
            model = PhoneModel.Build(p.serverItemHolder!);
            ApplyHoldOffsets();
        }
        if (model == null)
            return;
        if (show != modelShown)
        {
            modelShown = show;
            model.Root!.SetActive(show);
        }
        if (!show)
            return;

        // Local hold offsets are reapplied every frame, then the skin's hand offset is added in
        // world space.
        Transform root = model.Root!.transform;
        root.localPosition = holdPos;
        root.localRotation = holdRot;
        Vector3 sleeve = SkinCompat.HandOffset(p);
        if (sleeve != Vector3.zero)
            root.position += sleeve;
        // Posed players are remote only, so only other players' phones get turned toward the
        // holder's eye.
        if (posed)
            FaceHolder(p, root);
        // The local player's own model stays hidden unless the selfie view asks for it; renderers
        // are written only when their state differs.
        bool hidden = IsLocal && !selfieVisible;
        foreach (Renderer r in model.Renderers)
        {
            if (r != null && r.forceRenderingOff != hidden)
                r.forceRenderingOff = hidden;
        }

        Texture? tex;
        float glow = 1f;
        // An incoming call overrides the screen and pulses glow between 0.6 and 1.0, with a period
        // of π/3, about 1.05 s.
        if (PhoneCalls.IncomingFor(Index) != null)
        {
            tex = PhoneAssets.ScreenCall;
            glow = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 3f));
        }
        else
        {
            switch (st.Screen)
            {
                case ScreenMode.Home:
                    Texture2D[] homes = PhoneAssets.ScreenHome;
                    // The wallpaper index wraps over the home images; with none the screen is
                    // black.
                    tex = homes.Length > 0 ? homes[st.Wallpaper % homes.Length] : PhoneAssets.ScreenBlack;
                    break;
                case ScreenMode.Call:
                    tex = PhoneAssets.ScreenCall;
                    break;
                case ScreenMode.Camera:
                    PhoneCamera cam = PhoneCamera.Instance;
                    // Only the local player sees the live camera preview; others see the static
                    // camera image.
                    tex = IsLocal && cam != null && cam.PreviewTexture != null ? cam.PreviewTexture : PhoneAssets.ScreenCamera;
                    break;
                default:
                    // Other modes show the call image at 0.8 glow during a call, else black with
                    // glow 0.
                    tex = PhoneCalls.CallOf(Index) != null
                        ? PhoneAssets.ScreenCall
                        : PhoneAssets.ScreenBlack;
                    glow = tex == PhoneAssets.ScreenBlack ? 0f : 0.8f;
                    break;
            }
        }
        // The material is rewritten only when the texture changes or glow moves more than 0.02, so
        // the pulse updates in small steps rather than every frame.
        if (tex != null && (tex != shownTex || Mathf.Abs(glow - shownGlow) > 0.02f))
        {
            shownTex = tex;
            shownGlow = glow;
            PhoneMaterials.SetScreen(model.Screen!.sharedMaterial, tex, glow);
        }
    }

    /// <summary>Default hold offsets, replaced by the configured position and rotation when they parse.</summary>
    internal void ApplyHoldOffsets()
    {
        // Does nothing before the model exists; UpdateModel calls it right after building.
        if (model == null)
            return;
        Vector3 pos = new(-0.01f, 0.07f, 0.02f);
        holdTweak = Quaternion.identity;
        if (PhoneConfig.TryParseVector(PhoneConfig.HoldPosition!.Value, out Vector3 customPos))
            pos = customPos;
        if (PhoneConfig.TryParseVector(PhoneConfig.HoldRotation!.Value, out Vector3 customRot))
            holdTweak = Quaternion.Euler(customRot);
        holdPos = pos;
        // The configured rotation is applied on top of the base tilt, and FaceHolder reuses it as
        // holdTweak.
        holdRot = Quaternion.Euler(30f, 6f, 12.5f) * holdTweak;
        model.Root!.transform.localPosition = pos;
        model.Root.transform.localRotation = holdRot;
    }

    /// <summary>
    /// Points the model at the holder's eye, keeping world up as the up reference, with the
    /// configured rotation on top.
    /// </summary>
    private void FaceHolder(PlayerControllerB p, Transform root)
    {
        // Uses the eye, falling back to the gameplay camera.
        Vector3 toFace = (p.playerEye != null ? p.playerEye.position : p.gameplayCamera.transform.position)
            - root.position;
        // Leaves the rotation alone when the eye is within 1 cm, since the direction would be
        // undefined.
        if (toFace.sqrMagnitude < 0.0001f)
            return;
        Vector3 noseDir = toFace.normalized;
        Vector3 upRef = Vector3.ProjectOnPlane(Vector3.up, noseDir);
        // When the direction is nearly vertical, world up projects to almost nothing, so the
        // player's forward becomes the up reference.
        if (upRef.sqrMagnitude < 0.0001f)
            upRef = Vector3.ProjectOnPlane(p.transform.forward, noseDir);
        root.rotation = Quaternion.LookRotation(noseDir, upRef.normalized) * holdTweak;
    }

    /// <summary>
    /// Vanilla walkie-talkie pose on remote players while the phone is in use. Animators without
    /// the GrabValidated parameter are posed by crossfading the right hand layer, and the target
    /// state is put back while posed whenever the layer is not heading to it.
    /// </summary>
    private void UpdatePose(PhoneStateData st, bool has)
    {
        PlayerControllerB p = Player;
        // Only remote players are posed, and only while nothing blocks it and the phone is in use.
        bool pose = !IsLocal && PoseAllowed(p) && InUse(st, has);
        bool ear = pose && AtEar(st);
        // On and off changes go through SetPose; a switch between hold and ear while posed only
        // crossfades when the layer is not already heading there.
        if (pose != posed)
        {
            posed = pose;
            poseEar = ear;
            SetPose(pose, ear);
        }
        else if (pose && ear != poseEar)
        {
            poseEar = ear;
            var anim = p.playerBodyAnimator;
            int state = ear ? EarTarget : HoldTarget;
            if (anim != null && poseStatesOk)
            {
                if (!Heading(anim, state))
                {
                    Overblend(anim, state);
                }
            }
        }
        // In state mode the target is reasserted after each 0.4 s wait; when the layer is already
        // heading there nextKeepAt does not move, so the check repeats every frame until a
        // crossfade is needed.
        if (posed && poseByStates && Time.time >= nextKeepAt)
        {
            var anim = p.playerBodyAnimator;
            int state = ear ? EarTarget : HoldTarget;
            if (anim != null && poseStatesOk)
            {
                if (!Heading(anim, state))
                {
                    Overblend(anim, state);
                }
            }
        }
    }

    private static int HoldTarget => StateHold;
    private static int EarTarget => StateEar;

    /// <summary>Keeps a record of the controller the current layer indices belong to.</summary>
    private void Prepare(Animator anim)
    {
        RuntimeAnimatorController? ctrl = anim.runtimeAnimatorController;
        // Returns early when the cached controller is still current.
        if (ctrl == poseController && poseController != null)
            return;
        // An uninitialised animator clears the cache, so the next call reads it again.
        if (!anim.isInitialized)
        {
            poseController = null;
            poseStatesOk = false;
            layerRight = layerBoth = -1;
            return;
        }
        poseController = ctrl;
        layerRight = anim.GetLayerIndex("HoldingItemsRightHand");
        layerBoth = anim.GetLayerIndex("HoldingItemsBothHands");
        bool grabValidated = false;
        foreach (AnimatorControllerParameter prm in anim.parameters)
        {
            if (prm.name == "GrabValidated")
                grabValidated = true;
        }
        // The warning is logged each time a controller lacking the states is read.
        poseByStates = !grabValidated;
        poseStatesOk = layerRight >= 0
            && anim.HasState(layerRight, StateHold)
            && anim.HasState(layerRight, StateEar)
            && anim.HasState(layerRight, StateEmpty);
        if (poseByStates && !poseStatesOk)
            Plugin.Log.LogWarning("Player animator without the item holding states, phone pose for " + Player.playerUsername + " is off.");
    }

    private bool Heading(Animator anim, int hash)
    {
        // During a transition the destination counts, otherwise the current state. Callers check
        // poseStatesOk first, which holds only with a valid layerRight.
        return anim.IsInTransition(layerRight)
            ? anim.GetNextAnimatorStateInfo(layerRight).fullPathHash == hash
            : anim.GetCurrentAnimatorStateInfo(layerRight).fullPathHash == hash;
    }

    /// <summary>Blends the right hand layer into a state, no-op when the holding states are missing.</summary>
    private void Overblend(Animator anim, int hash)
    {
        if (anim == null || !poseStatesOk)
            return;
        // A 0.25 s fixed-time crossfade, after which the keep-alive waits 0.4 s.
        anim.CrossFadeInFixedTime(hash, 0.25f, layerRight);
        nextKeepAt = Time.time + 0.4f;
    }

    private static bool PoseAllowed(PlayerControllerB p)
    {
        GrabbableObject? held = p.currentlyHeldObjectServer;
        // Any grab animation or unpocketed held item blocks the pose, as does an active emote,
        // ladder, vehicle, special interaction or enemy animation.
        if (p.isHoldingObject || p.isGrabbingObjectAnimation || (held != null && !held.isPocketed))
            return false;
        return !p.isPlayerDead
            && !p.isClimbingLadder
            && !p.inSpecialInteractAnimation
            && !p.inVehicleAnimation
            && !p.performingEmote
            && p.inAnimationWithEnemy == null
            && p.playerBodyAnimator != null;
    }

    /// <summary>
    /// Turns the pose on or off. Without GrabValidated the right hand layer is crossfaded into
    /// the target state, or back to the empty state. Otherwise the item holding parameters are
    /// set, and on release only cleared as far as the player is not holding something.
    /// </summary>
    private void SetPose(bool on, bool ear)
    {
        PlayerControllerB p = Player;
        if (p == null || p.playerBodyAnimator == null)
            return;
        Animator anim = p.playerBodyAnimator;
        Prepare(anim);
        // State mode without the holding states does nothing.
        if (poseByStates)
        {
            if (!poseStatesOk)
                return;
            if (on)
            {
                Overblend(anim, ear ? EarTarget : HoldTarget);
                return;
            }
            // Off returns to the empty state only when the layer is in or heading to a pose state,
            // leaving unrelated states alone.
            if (Heading(anim, HoldTarget) || Heading(anim, EarTarget))
                Overblend(anim, StateEmpty);
            return;
        }
        if (on)
        {
            SetBool(p, "GrabInvalidated", false);
            SetBool(p, "cancelHolding", false);
            SetBool(p, "Grab", true);
            SetBool(p, "GrabValidated", true);
            SetBool(p, "walkieTalkie", true);
            if (poseStatesOk)
                Overblend(anim, ear ? EarTarget : HoldTarget);
            return;
        }
        // When releasing, GrabValidated is cleared and cancelHolding set only if the player is not
        // holding an object, so a real item's holding pose is kept.
        SetBool(p, "walkieTalkie", false);
        SetBool(p, "Grab", false);
        if (!p.isHoldingObject)
        {
            SetBool(p, "GrabValidated", false);
            SetBool(p, "cancelHolding", true);
        }
    }

    private static void SetBool(PlayerControllerB p, string name, bool value)
    {
        // Any exception from the animator is ignored, so a missing parameter does not stop the
        // calls that follow.
        try { p.playerBodyAnimator.SetBool(name, value); } catch { }
    }

    /// <summary>Runs after the player's update and eases the pose layer weight of that player's phone.</summary>
    internal static void AfterPlayerUpdate(PlayerControllerB p)
    {
        if (p == null || byIndex.Count == 0)
            return;
        // Looks up the registry by playerClientId and acts only when the entry is bound to this
        // same player object.
        if (!byIndex.TryGetValue((int)p.playerClientId, out PhoneAvatar? a) || a == null || a.Player != p)
            return;
        a.ApplyPoseWeight();
    }

    /// <summary>Eases the right hand layer weight so the blend in and out does not snap.</summary>
    private void ApplyPoseWeight()
    {
        float target = posed ? 1f : 0f;
        // Nothing to do while both the weight and the target are 0.
        if (poseWeight <= 0f && target <= 0f)
            return;
        // Moves 5 per second, so a full blend in or out takes 0.2 s.
        poseWeight = Mathf.MoveTowards(poseWeight, target, Time.deltaTime * 5f);
        Animator anim = Player.playerBodyAnimator;
        if (anim == null)
            return;
        Prepare(anim);
        if (layerRight < 0)
            return;
        // Only raises the weight, a higher weight set elsewhere is left alone.
        if (anim.GetLayerWeight(layerRight) < poseWeight)
            anim.SetLayerWeight(layerRight, poseWeight);
        // While posed the both-hands layer is zeroed so it does not override the right hand pose.
        if (posed && layerBoth >= 0)
            anim.SetLayerWeight(layerBoth, 0f);
    }
}
