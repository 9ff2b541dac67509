/*
 * Keeps the local player's view of phone calls: the live calls in PhoneClient.Calls, a
 * recent-calls log capped at 40 entries, a missed-call counter and an outgoing dial that is
 * waiting for the server. Dial, Answer, HangUp and the mute, video and speaker setters only send
 * requests to the server. The server's replies come back through OnCallUpdate, which stores or
 * removes the call, plays tones, writes the log and informs PhoneUI and CallAudio. Tick runs every
 * frame to drive the ringback tone and to drop a dial that got no reply. Reset clears the log and
 * the pending and last-ended state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyPhone
{
    // Call state. Holds together the temporary state that a scene change clears.
    internal static class PhoneCalls
    {
        /// <summary>
        /// The newest entry is at index 0, because AddLog inserts at the front and drops the tail
        /// once there are more than 40 entries.
        /// </summary>
        internal static readonly List<CallLogEntry> Log = new List<CallLogEntry>();

        // Number of missed calls not yet seen
        internal static int MissedUnseen;

        // Dialling and waiting for an answer
        internal static bool Pending => PendingSince >= 0f;
        /// <summary>
        /// A negative value means no dial is waiting. Dial stores Time.time here, and Tick,
        /// CancelPending and OnCallUpdate put it back to -1.
        /// </summary>
        internal static float PendingSince = -1f;

        internal static int PendingNumber;

        // The most recently ended call
        internal static CallInfo LastEnded;
        internal static float LastEndedAt = -100f;

        internal static void Reset()
        {
            Log.Clear();
            MissedUnseen = 0;
            PendingSince = -1f;
            LastEnded = null;
            LastEndedAt = -100f;
        }

        private static int Me => MyPhone.Me;

        // The line I can answer or am already on
        internal static CallInfo MyCall()
        {
            int me = Me;
            // A negative index means there is no local player, so there is no call to pick.
            if (me < 0) return null;
            CallInfo best = null;
            foreach (CallInfo c in PhoneClient.Calls.Values)
            {
                // Of the non-ended calls involving this player, an Active one wins over a Ringing
                // one. Otherwise the first call met in dictionary order is kept.
                if (c.State == CallState.Ended || !c.Involves(me)) continue;
                // Two pending calls are not expected, but an active one wins
                if (best == null || (c.State == CallState.Active && best.State != CallState.Active))
                    best = c;
            }
            return best;
        }

        // The incoming call that is ringing
        internal static CallInfo IncomingForMe()
        {
            int me = Me;
            // Returns the first Ringing call aimed at this player. With no local player index the
            // search returns null.
            foreach (CallInfo c in PhoneClient.Calls.Values)
                if (c.State == CallState.Ringing && c.TargetPlayer == me && me >= 0)
                    return c;
            return null;
        }

        // The incoming call ringing for the given player
        internal static CallInfo IncomingFor(int player)
        {
            foreach (CallInfo c in PhoneClient.Calls.Values)
                if (c.State == CallState.Ringing && c.TargetPlayer == player) return c;
            return null;
        }

        // The line that involves the given player
        internal static CallInfo CallOf(int player)
        {
            // Returns the first non-ended call involving the player in dictionary order. Unlike
            // MyCall, it gives no preference to Active calls.
            foreach (CallInfo c in PhoneClient.Calls.Values)
                if (c.State != CallState.Ended && c.Involves(player)) return c;
            return null;
        }

        // Whether the player is already in a call
        internal static bool IsInActiveCall(int player)
        {
            foreach (CallInfo c in PhoneClient.Calls.Values)
                if (c.State == CallState.Active && c.Involves(player)) return true;
            return false;
        }

        // ================================================================
        // Dialling ("pressing" a number)
        // ================================================================

        internal static bool Dial(int number)
        {
            // Dialing is refused while the phone is unusable, while this player already has a live
            // call, or while an earlier dial is still waiting for the server.
            if (!MyPhone.Usable || MyCall() != null || Pending) return false;

            int target = PhoneClient.PlayerOfNumber(number);
            string blocked = null;
            // A zero, negative or unmapped number gives the unknown-number toast, and one's own
            // number gives the self toast. Both play the error tone and send nothing.
            if (number <= 0 || target < 0) blocked = Loc.Get("call.unknown");
            else if (target == Me) blocked = Loc.Get("phone.self");

            if (blocked != null)
            {
                PhoneSession.PlayTone(PhoneSynth.Error);
                PhoneUI.Instance?.Toast(blocked);
                return false;
            }

            // Pending state is set before the request goes out. OnCallUpdate clears it on any
            // update naming this player as caller, and Tick drops it after 8 seconds.
            PendingNumber = number;
            PendingSince = Time.time;
            PhoneNet.ToServer(Op.CallRequest, w => w.Write(number));

            // The outgoing entry is logged at once with 0 seconds, whatever the server answers.
            // OnCallUpdate fills in Seconds if the call was Active when it ended.
            AddLog(CallLogKind.Outgoing, number, NameForNumber(number), 0);
            PhoneUI.Instance?.MarkDirty();
            return true;
        }

        // Stops dialling (when the server reports the end, or when we hang up ourselves)
        internal static void CancelPending()
        {
            // Only the local waiting state and the ringback are cleared; no message goes to the
            // server.
            if (!Pending) return;
            PendingSince = -1f;
            PhoneSession.SetRingback(false);
            PhoneUI.Instance?.MarkDirty();
        }

        // ================================================================
        // Actions (these only ask the server)
        // ================================================================

        internal static void Answer(CallInfo c)
        {
            // Only Answer checks MyPhone.Usable. HangUp and the mute, video and speaker requests
            // below are sent regardless.
            if (c == null || !MyPhone.Usable) return;
            int id = c.Id;
            PhoneNet.ToServer(Op.CallAnswer, w => w.Write(id));
        }

        internal static void HangUp(CallInfo c)
        {
            if (c == null) return;
            int id = c.Id;
            PhoneNet.ToServer(Op.CallHangup, w => w.Write(id));
        }

        internal static void SetMute(CallInfo c, bool muted)
        {
            if (c == null) return;
            int id = c.Id;
            PhoneNet.ToServer(Op.CallMute, w => { w.Write(id); w.Write(muted); });
        }

        internal static void SetVideo(CallInfo c, bool on)
        {
            if (c == null) return;
            int id = c.Id;
            PhoneNet.ToServer(Op.CallVideo, w => { w.Write(id); w.Write(on); });
        }

        // Speaker
        internal static void SetSpeaker(CallInfo c, bool on)
        {
            if (c == null) return;
            int id = c.Id;
            PhoneNet.ToServer(Op.CallSpeaker, w => { w.Write(id); w.Write(on); });
        }

        // A state report from the server. Stores it and, if we are involved, updates sounds and screens.
        internal static void OnCallUpdate(CallInfo c)
        {
            // old is the previous copy of this call, or null if this client had not seen it. Every
            // transition below compares against it.
            PhoneClient.Calls.TryGetValue(c.Id, out CallInfo old);

            // ActiveSince is carried over from an earlier Active copy, so repeated Active updates
            // keep the original start time. Only the first Active update stamps Time.time.
            if (c.State == CallState.Active)
                c.ActiveSince = old != null && old.State == CallState.Active ? old.ActiveSince : Time.time;

            // Ended calls leave the table at once; afterwards the ended copy is kept only in
            // LastEnded.
            if (c.State == CallState.Ended) PhoneClient.Calls.Remove(c.Id);
            else PhoneClient.Calls[c.Id] = c;

            int me = Me;
            bool mine = me >= 0 && c.CallerPlayer == me;
            bool toMe = me >= 0 && c.TargetPlayer == me;

            // Any update naming this player as caller ends the pending dial, whether the call is
            // ringing, connected or ended.
            if (mine) PendingSince = -1f;
            // Calls between other players only refresh audio and UI, with no tones or log entries.
            if (!mine && !toMe)
            {
                CallAudio.MarkDirty();
                PhoneUI.Instance?.OnCallChanged(c, old);
                return;
            }

            // The incoming-call UI opens only on the first Ringing update this client sees for the
            // call.
            if (c.State == CallState.Ringing && old == null && toMe)
            {
                PhoneUI.Instance?.OnIncomingCall(c);
            }
            else if (c.State == CallState.Active)
            {
                if (old == null || old.State != CallState.Active)
                {
                    PhoneSession.PlayTone(PhoneSynth.CallConnect);
                    // An incoming call is logged only when it connects. Calls that go unanswered
                    // are logged as missed further down.
                    if (toMe) AddLog(CallLogKind.Incoming, c.CallerNumber, PlayerName(c.CallerPlayer), 0);
                }
            }
            else if (c.State == CallState.Ended)
            {
                LastEnded = c;
                LastEndedAt = Time.time;

                // Busy plays the busy tone; Unreachable, UnknownNumber, Self and NoPhone play the
                // error tone; any other reason plays the normal end tone.
                switch (c.Reason)
                {
                    case EndReason.Busy: PhoneSession.PlayTone(PhoneSynth.Busy); break;
                    case EndReason.Unreachable:
                    case EndReason.UnknownNumber:
                    case EndReason.Self:
                    case EndReason.NoPhone: PhoneSession.PlayTone(PhoneSynth.Error); break;
                    default: PhoneSession.PlayTone(PhoneSynth.CallEnd); break;
                }

                // A missed notice needs the call to have been ringing at this player and to end as
                // Missed or Canceled. A declined call does not count.
                if (toMe && old != null && old.State == CallState.Ringing)
                {
                    if (c.Reason == EndReason.Missed || c.Reason == EndReason.Canceled)
                    {
                        string who = PlayerName(c.CallerPlayer);
                        AddLog(CallLogKind.Missed, c.CallerNumber, who, 0);
                        MissedUnseen++;
                        PhoneUI.Instance?.Notify(PhoneUI.NotifyKind.Missed, Loc.Get("phone.missed"),
                            Loc.Get("call.missedfrom", who), PhoneUI.Target.Recents, null, c.CallerPlayer);
                    }
                }

                // The duration goes to the newest log entry with the other party's number. For
                // example, ActiveSince 100.0 and an end at 163.4 gives RoundToInt(63.4) = 63
                // seconds.
                if (old != null && old.State == CallState.Active && Log.Count > 0)
                {
                    int otherNumber = mine ? c.TargetNumber : c.CallerNumber;
                    for (int i = 0; i < Log.Count; i++)
                    {
                        if (Log[i].Number == otherNumber)
                        {
                            Log[i].Seconds = Mathf.RoundToInt(Time.time - old.ActiveSince);
                            break;
                        }
                    }
                }

                VideoCall.OnCallEnded(c);
            }

            CallAudio.MarkDirty();
            PhoneUI.Instance?.OnCallChanged(c, old);
        }

        // ================================================================
        // Per-frame checks
        // ================================================================

        internal static void Tick()
        {
            // Plays the ringback while our call rings at the other end or while we wait for an answer
            bool ring = false;
            int me = Me;
            // The caller hears ringback while any call it placed is Ringing.
            foreach (CallInfo c in PhoneClient.Calls.Values)
                if (c.State == CallState.Ringing && c.CallerPlayer == me && me >= 0) ring = true;
            // Ringback also starts 0.4 s into a pending dial, so a quick server reply produces no
            // ring. For example, a dial at 10.0 rings from 10.4.
            if (Pending && Time.time - PendingSince > 0.4f) ring = true;
            PhoneSession.SetRingback(ring);

            // Gives up on a call that gets no answer
            if (Pending && Time.time - PendingSince > 8f)
            {
                // After 8 s with no update, the dial is dropped with the error tone. Its outgoing
                // log entry stays.
                PendingSince = -1f;
                PhoneSession.PlayTone(PhoneSynth.Error);
                PhoneUI.Instance?.MarkDirty();
            }
        }

        // ================================================================
        // Display helpers
        // ================================================================

        internal static string PlayerName(int playerIndex)
        {
            var round = StartOfRound.Instance;
            // An out-of-range index, a missing round, an empty slot or an empty username all give
            // the localized unknown name.
            if (round == null || playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length)
                return Loc.Get("unknown");

            PlayerControllerB p = round.allPlayerScripts[playerIndex];
            if (p == null || string.IsNullOrEmpty(p.playerUsername)) return Loc.Get("unknown");
            return p.playerUsername;
        }

        internal static string NameForNumber(int number)
        {
            int idx = PhoneClient.PlayerOfNumber(number);
            // A number that maps to no player is shown formatted instead of as a name.
            return idx >= 0 ? PlayerName(idx) : PhoneNumbers.Format(number);
        }

        // The other party's name, or the number if it is not known
        internal static string OtherName(CallInfo c)
        {
            int idx = c.Other(Me);
            // When Other gives a negative index, the formatted number from OtherNumber is shown
            // instead of a name.
            return idx >= 0 ? PlayerName(idx) : PhoneNumbers.Format(OtherNumber(c));
        }

        internal static int OtherNumber(CallInfo c)
        {
            // If this player is the target, the other side is the caller; in every other case the
            // target number is returned.
            return c.TargetPlayer == Me ? c.CallerNumber : c.TargetNumber;
        }

        private static void AddLog(CallLogKind kind, int number, string name, int seconds)
        {
            Log.Insert(0, new CallLogEntry { Kind = kind, Number = number, Name = name, Time = PhoneSession.ClockText(), Seconds = seconds });
            // Each insert adds one entry and this drops at most one, which keeps the log at 40
            // entries or fewer.
            if (Log.Count > 40) Log.RemoveAt(Log.Count - 1);
        }

        internal static string EndText(EndReason r)
        {
            // Missed reads as no answer and Dropped as lost. Any reason not listed gives the
            // generic ended text.
            switch (r)
            {
                case EndReason.Busy: return Loc.Get("call.busy");
                case EndReason.Unreachable: return Loc.Get("call.unreachable");
                case EndReason.UnknownNumber: return Loc.Get("call.unknown");
                case EndReason.Self: return Loc.Get("phone.self");
                case EndReason.Declined: return Loc.Get("call.declined");
                case EndReason.Missed: return Loc.Get("call.noanswer");
                case EndReason.Dropped: return Loc.Get("call.lost");
                case EndReason.Canceled: return Loc.Get("call.canceled");
                case EndReason.NoPhone: return Loc.Get("call.nophone");
                default: return Loc.Get("call.ended");
            }
        }
    }
}
