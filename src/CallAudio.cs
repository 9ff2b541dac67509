/*
 * Works out, every frame, what the local player hears from active phone calls. Tick first turns
 * each active call into feeds: who is heard, at what gain and stereo side, and whether people and
 * sounds near them come through too. It then keeps the strongest gain and pan per player index.
 * Next it either asks the round to refresh voice effects or just rewrites levels on the voice
 * sources already carried. ApplyVoice routes each entry onto a 2D, phone-filtered voice source and
 * records which indices took it, which is how Tick notices when the set has changed. Feeds marked
 * for ambience get a per-caller channel that repeats nearby looping sounds and one-shots through a
 * band-limited source, and Reset tears all of it down.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace CompanyPhone;

// Everything you hear out of other people's phones.
internal static class CallAudio
{
    // Every player's voice chat, with the gain meant for them, for this frame.
    private static readonly Dictionary<int, (float gain, float pan)> voices = new Dictionary<int, (float, float)>();
    // Who was written to last time, to put back when that stops.
    private static readonly HashSet<int> routed = new HashSet<int>();

    // Speaker ambience.
    internal const float Range = 6f;
    /// <summary>
    /// It is larger than the 7 to 8 unit reach, so a speaker feed is dropped whenever the far end
    /// stands within 10 units of our ear.
    /// </summary>
    private const float NearSkip = 10f;    // our own voice chat already says so
    /// <summary>
    /// Peak level for repeated surrounding sounds at distance zero; it fades linearly to nothing at
    /// 9 units.
    /// </summary>
    private const float AmbientMax = 0.6f;

    /// <summary>
    /// Layer mask for the overlap query in ScanLoops; only colliders on these layers can have their
    /// looping sounds repeated.
    /// </summary>
    private const int ReplayMask = 11010632;

    /// <summary>
    /// Pooled copy sources made per channel; once they are all in use, no further loops are picked
    /// up for that caller.
    /// </summary>
    private const int MaxLoops = 12;

    /// <summary>
    /// Unscaled time before which Tick will not re-route again, so re-routes come at least 0.25 s
    /// apart.
    /// </summary>
    private static float nextReroute;
    /// <summary>
    /// Starts true so that the first Tick re-routes.
    /// </summary>
    private static bool dirty = true;

    /// <summary>
    /// One per caller whose surroundings are repeated, created on demand and destroyed in the frame
    /// no feed asks for it.
    /// </summary>
    private sealed class Channel
    {
        internal int From;
        internal GameObject Go;
        internal AudioSource OneShot;
        /// <summary>
        /// Original source near the caller mapped to the pooled copy that replays it on this
        /// channel.
        /// </summary>
        internal readonly Dictionary<AudioSource, AudioSource> Loops = new Dictionary<AudioSource, AudioSource>();
        internal readonly List<AudioSource> Spare = new List<AudioSource>();
        internal float Gain;
        internal float Pan;
        /// <summary>
        /// Mark-and-sweep flag: cleared each frame, set by any ambience feed for this caller, and
        /// unmarked channels are destroyed.
        /// </summary>
        internal bool Seen;
        internal float NextScan;
    }

    /// <summary>
    /// One reason to hear a caller this frame; several feeds may name the same caller and are
    /// merged later.
    /// </summary>
    private struct Feed
    {
        internal int From;
        internal float Gain;
        internal float Pan;
        /// <summary>
        /// The far end's phone is on speaker, so players standing near them are picked up as well.
        /// </summary>
        internal bool Nearby;
        internal bool Ambience;
    }

    private static readonly List<Feed> feeds = new List<Feed>();
    private static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
    /// <summary>
    /// OverlapSphereNonAlloc stores at most 64 colliders; any beyond that are not seen in that
    /// scan.
    /// </summary>
    private static readonly Collider[] hits = new Collider[64];
    private static readonly List<AudioSource> found = new List<AudioSource>();
    /// <summary>
    /// Keys are collected here and removed after enumeration, because a dictionary cannot change
    /// while it is being iterated.
    /// </summary>
    private static readonly List<int> dropKeys = new List<int>();
    private static readonly List<AudioSource> dropLoops = new List<AudioSource>();

    /// <summary>
    /// Also sets dirty, so the next Tick re-routes from scratch.
    /// </summary>
    internal static void Reset()
    {
        feeds.Clear();
        voices.Clear();
        routed.Clear();
        foreach (Channel ch in channels.Values) { DestroyChannel(ch); }
        channels.Clear();
        dirty = true;
    }

    // A call began, changed, or ended. Re-route, but let it apply a beat later.
    internal static void MarkDirty() { dirty = true; }

    /// <summary>
    /// The order matters: BuildVoices reads the feeds BuildFeeds just built, and TickAmbience reads
    /// the same list.
    /// </summary>
    internal static void Tick()
    {
        BuildFeeds();
        BuildVoices();

        // Re-route only when it could have changed: a call starting or ending, or whoever was
        // carried being different from whoever is now. Otherwise just keep the levels.
        if ((dirty || !SameAsRouted()) && Time.unscaledTime >= nextReroute)
        {
            dirty = false;
            // Even when dirty, a second re-route waits; a change at 10.1 s after one at 10.0 s
            // applies at 10.25 s, and levels are not rewritten in that frame.
            nextReroute = Time.unscaledTime + 0.25f;

            // Players carried last time but absent now go back to centre pan; their volume is left
            // as it was.
            foreach (int i in routed) { if (!voices.ContainsKey(i)) { ResetPan(i); } }
            StartOfRound round = StartOfRound.Instance;
            // routed only changes when ApplyVoice runs, so until then SameAsRouted may keep
            // failing and re-routes repeat every 0.25 s.
            if (round != null) { round.UpdatePlayerVoiceEffects(); }
        }
        else
        {
            // Between re-routes, pan and volume are still rewritten every frame, because distances
            // and facing keep shifting.
            foreach (KeyValuePair<int, (float gain, float pan)> kv in voices)
            { Levels(kv.Key, kv.Value.gain, kv.Value.pan); }
        }

        TickAmbience();
    }

    /// <summary>
    /// Equal counts plus every voice being in routed means the two sets match; voices {1,3} against
    /// routed {1,2} fails on 3.
    /// </summary>
    private static bool SameAsRouted()
    {
        if (voices.Count != routed.Count) { return false; }
        foreach (int i in voices.Keys) { if (!routed.Contains(i)) { return false; } }
        return true;
    }

    /// <summary>
    /// If the local player is not alive, the list stays empty, which clears every voice and,
    /// through TickAmbience, every channel.
    /// </summary>
    private static void BuildFeeds()
    {
        feeds.Clear();

        PlayerControllerB local = MyPhone.Local;
        if (!Alive(local)) { return; }

        int me = MyPhone.Me;
        Vector3 ear = Ear(local);

        foreach (CallInfo c in PhoneClient.Calls.Values)
        {
            if (c.State != CallState.Active) { continue; }

            if (c.Involves(me))
            {
                if (!MyPhone.Usable) { continue; }      // an item we don't hold is off — every caller at once
                int other = c.Other(me);

                PlayerControllerB op = PlayerAt(other);
                // A muted or dead far end gives no feed at all, so there is no voice and no
                // ambience either.
                if (!Alive(op) || c.IsMuted(other)) { continue; }

                // Right next to them we already hear them directly.
                bool face = Vector3.Distance(ear, Head(op)) < NearSkip;
                // The voice is added even face to face, at full gain and centred; only the pickup
                // of people near them and the ambience are suppressed.
                feeds.Add(new Feed { From = other, Gain = 1f, Pan = 0f, Nearby = c.HasSpeaker(other) && !face, Ambience = !face });
                // A call that involves us never also takes the speaker path below.
                continue;
            }

            // A conversation that isn't ours, carried for us too — the "speaker" path.
            // Each end is only a caller while they have put the phone on.
            for (int s = 0; s < 2; s++)
            {
                // s = 0 treats the caller as the phone on speaker and s = 1 the target, so both
                // ends on speaker give two feeds.
                int speaker = s == 0 ? c.CallerPlayer : c.TargetPlayer;
                if (!c.HasSpeaker(speaker)) { continue; }

                int other = c.Other(speaker);
                PlayerControllerB sp = PlayerAt(speaker);
                PlayerControllerB op = PlayerAt(other);
                if (!Alive(sp) || !Alive(op)) { continue; }
                if (c.IsMuted(other)) { continue; }

                Vector3 head = Head(sp);
                float d = Vector3.Distance(ear, head);

                // A voice already carried keeps up to 8 units while a new one must come within 7,
                // so standing near the edge does not toggle it every frame.
                float reach = routed.Contains(other) ? 8f : 7f;
                if (d > reach) { continue; }

                // Right next to the other end we already hear them directly.
                if (Vector3.Distance(ear, Head(op)) < NearSkip) { continue; }

                // Gain falls with our distance to the speaker's phone, and the pan points at that
                // phone, not at the far end.
                feeds.Add(new Feed
                {
                    From = other,
                    Gain = SpeakerGain(d),
                    Pan = PanTo(local, head),
                    Nearby = c.HasSpeaker(other),
                    Ambience = true
                });
            }
        }
    }

    // The voice line, per caller, for this frame. Later feeds can only raise what is already
    // there, never lower it.
    private static void BuildVoices()
    {
        voices.Clear();
        if (feeds.Count == 0) { return; }

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = MyPhone.Local;
        if (round == null || round.allPlayerScripts == null || local == null) { return; }

        int me = MyPhone.Me;
        Vector3 ear = Ear(local);
        // CallVolume is clamped into 0 to 1 before it scales every gain.
        float master = Mathf.Clamp01(PhoneConfig.CallVolume.Value);

        foreach (Feed f in feeds)
        {
            PlayerControllerB speaker = PlayerAt(f.From);
            if (speaker == null) { continue; }

            AddVoice(f.From, f.Gain * master, f.Pan);
            // Without the far end on speaker, only their own voice is added.
            if (!f.Nearby) { continue; }

            // On speaker, the other party's phone also picks up whoever stands near them.
            Vector3 head = Head(speaker);
            for (int j = 0; j < round.allPlayerScripts.Length; j++)
            {
                // Skips ourselves and the far end, whose voice was added just above.
                if (j == me || j == f.From) { continue; }
                PlayerControllerB heard = round.allPlayerScripts[j];
                if (!Alive(heard)) { continue; }

                Vector3 there = Head(heard);
                float d = Vector3.Distance(there, head);

                // The same 7 or 8 unit hysteresis as the speaker reach, keyed on whether this
                // bystander is already carried.
                float limit = routed.Contains(j) ? 8f : 7f;
                if (d > limit) { continue; }

                // Close to us they are already heard directly.
                if (Vector3.Distance(there, ear) < NearSkip) { continue; }

                // A bystander 3 units from the far end gets MicGain 0.8; through a feed at 0.5
                // with master 1, that is 0.4, leaning the same way as the phone.
                AddVoice(j, MicGain(d) * f.Gain * master, f.Pan);
            }
        }
    }

    // The strongest path to each voice wins; nobody's gain ever adds up past what one sound source
    // would give them.
    private static void AddVoice(int index, float gain, float pan)
    {
        (float gain, float pan) cur;
        // On a tie the earlier entry stays, and a weaker path's pan is discarded along with its
        // gain.
        if (voices.TryGetValue(index, out cur) && cur.gain >= gain) { return; }
        voices[index] = (gain, pan);
    }

    // Full strength right at the phone, then a curve down to nothing.
    private static float SpeakerGain(float d)
    {
        // At d = 4.1, f = 2.9 / 5.8 = 0.5, giving 0.5 × 0.75 = 0.375; from 7 onward the result is
        // 0, so a carried speaker between 7 and 8 still yields a feed at zero gain.
        if (d <= 1.2f) { return 1f; }
        float f = Mathf.Clamp01((d - 1.2f) / 5.8f);
        return (1f - f) * (1f - f * 0.5f);
    }

    private static float MicGain(float d)
    {
        // Full level to 1.5, then linear down to 0.4 at 6, then down to 0 at 7; d = 6.5 gives 0.2.
        if (d <= 1.5f) { return 1f; }
        if (d <= 6f)   { return Mathf.Lerp(1f, 0.4f, (d - 1.5f) / (6f - 1.5f)); }
        return Mathf.Lerp(0.4f, 0f, Mathf.Clamp01(d - 6f));
    }

    // Which way to lean a voice, from where we are facing.
    private static float PanTo(PlayerControllerB local, Vector3 target)
    {
        // Falls back to the player body when there is no gameplay camera.
        Transform t = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
        Vector3 to = target - t.position;
        to.y = 0f;
        // 0.04 is 0.2 squared, so a target within 0.2 units horizontally is centred.
        if (to.sqrMagnitude < 0.04f) { return 0f; }     // on top of us: straight ahead

        Vector3 right = t.right;
        right.y = 0f;
        // A right vector with almost no horizontal part would make the direction meaningless, so
        // the voice is centred.
        if (right.sqrMagnitude < 0.0001f) { return 0f; }

        // Never hard against a wall — 0.7 still says left or right.
        return Mathf.Clamp(Vector3.Dot(to.normalized, right.normalized), -1f, 1f) * 0.7f;
    }

    // ===== the voice line =====

    internal static void ApplyVoice()
    {
        // Rebuilt from scratch; an index whose source or voice state is missing stays out, so
        // SameAsRouted fails and a later re-route retries it.
        routed.Clear();
        foreach (KeyValuePair<int, (float gain, float pan)> kv in voices)
        {
            PlayerControllerB p = PlayerAt(kv.Key);
            if (p == null) { continue; }
            if (Route(p, kv.Value.gain, kv.Value.pan)) { routed.Add(kv.Key); }
        }
    }

    private static bool Route(PlayerControllerB p, float gain, float pan)
    {
        AudioSource src = p.currentVoiceChatAudioSource;
        if (src == null || p.voicePlayerState == null) { return false; }

        // Fully 2D, so panStereo alone decides the side, whatever the speaker's position.
        src.spatialBlend = 0f;
        if (p.currentVoiceChatIngameSettings != null) { p.currentVoiceChatIngameSettings.set2D = true; }
        src.panStereo = pan;

        // Filtered like a phone line.
        src.bypassEffects = false;
        // Effects are re-enabled so the filter components below are heard on the voice.
        src.bypassListenerEffects = false;
        AudioLowPassFilter lp = src.GetComponent<AudioLowPassFilter>();
        if (lp != null) { lp.enabled = true; lp.lowpassResonanceQ = 2f; }
        OccludeAudio occl = src.GetComponent<OccludeAudio>();
        // Applied only when an OccludeAudio component exists on the source, as is each filter
        // here.
        if (occl != null) { occl.overridingLowPass = true; occl.lowPassOverride = 3600f; }
        AudioHighPassFilter thin = src.GetComponent<AudioHighPassFilter>();
        if (thin != null) { thin.enabled = true; }

        // Gain is applied as the voice playback volume, not the AudioSource volume.
        p.voicePlayerState.Volume = gain;
        return true;
    }

    // Keep level and pan between re-routes.
    private static void Levels(int index, float gain, float pan)
    {
        // Touches only pan and volume; the 2D setting and filters from Route are assumed still in
        // place.
        PlayerControllerB p = PlayerAt(index);
        if (p == null) { return; }
        if (p.currentVoiceChatAudioSource != null) { p.currentVoiceChatAudioSource.panStereo = pan; }
        if (p.voicePlayerState != null) { p.voicePlayerState.Volume = gain; }
    }

    private static void ResetPan(int index)
    {
        PlayerControllerB p = PlayerAt(index);
        if (p != null && p.currentVoiceChatAudioSource != null) { p.currentVoiceChatAudioSource.panStereo = 0f; }
    }

    // ===== the sound around a caller's phone =====

    private static void TickAmbience()
    {
        // Mark phase: a channel survives this frame only if an ambience feed names its caller.
        foreach (Channel ch in channels.Values) { ch.Seen = false; }

        foreach (Feed f in feeds)
        {
            if (!f.Ambience) { continue; }

            if (!channels.TryGetValue(f.From, out Channel ch))
            {
                ch = MakeChannel(f.From);
                // With no PhoneSession, no channel is made and the feed is skipped; the next frame
                // tries again.
                if (ch == null) { continue; }
                channels[f.From] = ch;
            }
            // The louder feed wins, and it carries its own side.
            if (!ch.Seen || ch.Gain < f.Gain)
            {
                ch.Seen = true;
                ch.Gain = f.Gain;
                ch.Pan = f.Pan;
            }
        }

        dropKeys.Clear();
        foreach (KeyValuePair<int, Channel> kv in channels) { if (!kv.Value.Seen) { dropKeys.Add(kv.Key); } }
        foreach (int k in dropKeys) { DestroyChannel(channels[k]); channels.Remove(k); }

        foreach (Channel ch in channels.Values) { UpdateChannel(ch); }
    }

    /// <summary>
    /// Returns null without a PhoneSession; otherwise the object is parented under the session.
    /// </summary>
    private static Channel MakeChannel(int from)
    {
        PhoneSession session = PhoneSession.Instance;
        if (session == null) { return null; }

        GameObject go = new GameObject("CompanyPhoneCallAudio" + from);
        go.transform.SetParent(session.transform, false);

        AudioSource one = go.AddComponent<AudioSource>();
        Setup2D(one);

        Channel ch = new Channel { From = from, Go = go, OneShot = one };
        for (int i = 0; i < MaxLoops; i++)
        {
            AudioSource spare = go.AddComponent<AudioSource>();
            Setup2D(spare);
            ch.Spare.Add(spare);
        }

        // Telephone band: the high and the low end cut.
        AudioLowPassFilter lp = go.AddComponent<AudioLowPassFilter>();
        // The filters sit on the GameObject, so they shape every source on it, cutting below 300
        // Hz and above 3400 Hz.
        lp.cutoffFrequency = 3400f;
        lp.lowpassResonanceQ = 1.4f;

        AudioHighPassFilter hp = go.AddComponent<AudioHighPassFilter>();
        hp.cutoffFrequency = 300f;
        hp.highpassResonanceQ = 1f;

        return ch;
    }

    /// <summary>
    /// Pops from the end, skipping entries whose source has been destroyed, and returns null once
    /// the pool is empty.
    /// </summary>
    private static AudioSource TakeSpare(Channel ch)
    {
        while (ch.Spare.Count > 0)
        {
            AudioSource s = ch.Spare[ch.Spare.Count - 1];
            ch.Spare.RemoveAt(ch.Spare.Count - 1);
            if (s != null) { return s; }
        }
        return null;
    }

    private static void ReleaseSpare(Channel ch, AudioSource s)
    {
        // Stopped and cleared first, so a reused copy never carries an old clip.
        s.Stop();
        s.clip = null;
        ch.Spare.Add(s);
    }

    private static void Setup2D(AudioSource a)
    {
        a.playOnAwake = false;
        a.spatialBlend = 0f;
        a.dopplerLevel = 0f;
        a.loop = false;
        if (PhoneMaterials.MixerGroup != null) { a.outputAudioMixerGroup = PhoneMaterials.MixerGroup; }
    }

    private static void DestroyChannel(Channel ch)
    {
        // Destroying the GameObject removes the one-shot source, every copy and both filters
        // together.
        if (ch != null && ch.Go != null) { UnityEngine.Object.Destroy(ch.Go); }
    }

    private static void UpdateChannel(Channel ch)
    {
        PlayerControllerB caller = PlayerAt(ch.From);
        if (caller == null || ch.Go == null) { return; }

        Vector3 phone = Head(caller);
        // The one-shot source holds the channel level; OnOneShot's per-sound volume multiplies it.
        float master = Mathf.Clamp01(PhoneConfig.CallVolume.Value);
        ch.OneShot.volume = ch.Gain * master;
        ch.OneShot.panStereo = ch.Pan;

        // Scans for new loops at most every 0.5 s; syncing the copies below still runs every
        // frame.
        if (Time.unscaledTime >= ch.NextScan)
        {
            ch.NextScan = Time.unscaledTime + 0.5f;
            ScanLoops(ch, phone);
        }

        dropLoops.Clear();
        foreach (KeyValuePair<AudioSource, AudioSource> kv in ch.Loops)
        {
            AudioSource src = kv.Key;
            AudioSource copy = kv.Value;
            bool live = copy != null && src != null && src.isActiveAndEnabled && src.isPlaying && src.clip != null;
            // 999 just forces the release branch for sources that are no longer live.
            float d = live ? Vector3.Distance(src.transform.position, phone) : 999f;
            // Loops are picked up within 6 units but let go only past 9, so a sound drifting at
            // the edge is not dropped and re-added.
            if (!live || d > 9f)
            {
                if (copy != null) { ReleaseSpare(ch, copy); }
                dropLoops.Add(src);
                continue;
            }

            // A changed clip or a stopped copy restarts from the original's position, and smaller
            // drift is left alone unless it exceeds 0.3 s.
            if (copy.clip != src.clip || !copy.isPlaying)
            {
                copy.clip = src.clip;
                copy.time = SafeTime(src);
                copy.Play();
            }
            else if (Mathf.Abs(copy.time - src.time) > 0.3f)
            {
                copy.time = SafeTime(src);
            }

            copy.loop = src.loop;
            copy.pitch = src.pitch;
            copy.panStereo = ch.Pan;
            // At d = 4.5 with source volume 1, channel gain 1 and master 1: 0.6 × (1 − 0.5) = 0.3.
            copy.volume = Mathf.Lerp(AmbientMax, 0f, d / 9f) * src.volume * ch.Gain * master;
        }
        foreach (AudioSource src in dropLoops) { ch.Loops.Remove(src); }
    }

    private static void ScanLoops(Channel ch, Vector3 phone)
    {
        found.Clear();
        // Trigger colliders count too.
        int n = Physics.OverlapSphereNonAlloc(phone, Range, hits, ReplayMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            Collider c = hits[i];
            // Walkie-talkies are skipped.
            if (c == null || c.GetComponent<WalkieTalkie>() != null) { continue; }
            AudioSource src = c.GetComponent<AudioSource>();
            // A source whose time is still 0 is skipped until a later scan.
            if (src == null || !src.isPlaying || src.clip == null || src.time <= 0f) { continue; }
            if (!src.gameObject.activeInHierarchy) { continue; }
            found.Add(src);
        }

        // The music a phone avatar is playing, when it is near the caller's phone.
        foreach (PhoneAvatar av in PhoneAvatar.All)
        {
            if (av == null) { continue; }
            AudioSource src = av.MusicSource;
            if (src == null || !src.isPlaying || src.clip == null) { continue; }
            // Avatar music is found by distance, not by collider, using the same 6 unit range.
            if (Vector3.Distance(src.transform.position, phone) > Range) { continue; }
            found.Add(src);
        }

        foreach (AudioSource src in found)
        {
            if (ch.Loops.ContainsKey(src)) { continue; }

            AudioSource copy = TakeSpare(ch);
            // Once the pool is empty the scan stops; the remaining sources can be picked up after
            // a copy is released.
            if (copy == null) { return; }
            copy.clip = src.clip;
            copy.loop = src.loop;
            copy.pitch = src.pitch;
            // Starts silent, and UpdateChannel sets the real level right after this scan returns.
            copy.volume = 0f;
            copy.time = SafeTime(src);
            copy.Play();
            ch.Loops[src] = copy;
        }
    }

    private static float SafeTime(AudioSource a)
    {
        // Keeps the seek position between 0 and 0.05 s short of the end; a 2 s clip at 2.0 becomes
        // 1.95.
        return a.clip == null ? 0f : Mathf.Clamp(a.time, 0f, Mathf.Max(0f, a.clip.length - 0.05f));
    }

    // ===== one-shots =====

    // Called for each one-shot; repeats it on every caller's phone it is near.
    internal static void OnOneShot(AudioSource source, AudioClip clip, float vol)
    {
        // Does nothing while no caller's surroundings are being repeated.
        if (channels.Count == 0 || source == null || clip == null) { return; }
        Vector3 pos = source.transform.position;

        foreach (Channel ch in channels.Values)
        {
            if (ch.OneShot == null) { continue; }
            PlayerControllerB caller = PlayerAt(ch.From);
            if (caller == null) { continue; }
            float d = Vector3.Distance(pos, Head(caller));
            // Heard only within 6 units, yet faded over 9, so at d = 6 the level is still 0.6 × (1
            // − 6/9) = 0.2 times vol.
            if (d >= Range) { continue; }
            ch.OneShot.PlayOneShot(clip, Mathf.Lerp(AmbientMax, 0f, d / 9f) * vol);
        }
    }

    // ====================================================================== helpers

    private static PlayerControllerB PlayerAt(int i)
    {
        StartOfRound round = StartOfRound.Instance;
        // Negative, out-of-range or pre-round indices give null, and callers treat that as no
        // player.
        return round == null || round.allPlayerScripts == null || i < 0 || i >= round.allPlayerScripts.Length
            ? null : round.allPlayerScripts[i];
    }

    private static bool Alive(PlayerControllerB p) { return p != null && p.isPlayerControlled && !p.isPlayerDead; }

    private static Vector3 Head(PlayerControllerB p)
    {
        // Without a head transform, a point 1.6 units above the player's position is used.
        return p.playerGlobalHead != null ? p.playerGlobalHead.position : p.transform.position + Vector3.up * 1.6f;
    }

    private static Vector3 Ear(PlayerControllerB local)
    {
        // Distances to us are measured from the camera when there is one, otherwise from the head.
        return local.gameplayCamera != null ? local.gameplayCamera.transform.position : Head(local);
    }
}
