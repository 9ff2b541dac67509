/*
 * Tests the phone's call flow by building CallInfo records, serializing them and passing them to
 * PhoneClient.Handle as call updates. It then checks the call log, the host's screen and the
 * host's voice output. The first test covers refused dials and a ring that ends as missed. The
 * second covers a speaker call heard from nearby.
 */
using System.IO;
using System.Linq;
using CompanyPhone;
using Example;
using Xunit;

namespace Tests
{
    public class CallTests
    {
        /// <summary>
        /// Writes the call with its own Write method, then rewinds the stream to position 0 so
        /// Handle reads the whole record from the start under Op.CallUpdate.
        /// </summary>
        private static void Update(CallInfo c)
        {
            var ms = new MemoryStream();
            c.Write(new BinaryWriter(ms));
            ms.Position = 0;
            PhoneClient.Handle(Op.CallUpdate, new BinaryReader(ms));
        }

        [Fact]
        public void UnknownAndOwnNumbersAreRefusedAndARingOutIsLoggedAsMissed()
        {
            Host h = World.Bought();
            PhoneCalls.Reset();
            Assert.False(PhoneCalls.Dial(1234));
            Assert.False(PhoneCalls.Dial(MyPhone.Number));
            Assert.Empty(PhoneCalls.Log);

            // The same Id is sent first as ringing and then as ended with Missed, so the single
            // log entry and the unseen count of 1 both come from this one call.
            var call = new CallInfo { Id = 901, CallerPlayer = 1, TargetPlayer = 0, CallerNumber = 4321, State = CallState.Ringing };
            Update(call);
            h.Frame(5);
            Assert.Contains("[Y] Answer", h.Run("screen"));
            call.State = CallState.Ended; call.Reason = EndReason.Missed;
            Update(call);
            h.Frame(5);
            Assert.Equal(CallLogKind.Missed, PhoneCalls.Log.First().Kind);
            Assert.Equal(1, PhoneCalls.MissedUnseen);
            h.Frame(300);
        }

        [Fact]
        public void ASpeakerPhoneNearbyCarriesItsFarEndsVoice()
        {
            Host h = World.Bought();
            h.Run("move 3 40");
            h.Frame(20);
            // Both ends of the call, players 1 and 2, are marked as player controlled before the
            // call goes active.
            h.Round.allPlayerScripts[1].isPlayerControlled = h.Round.allPlayerScripts[2].isPlayerControlled = true;
            var call = new CallInfo { Id = 902, CallerPlayer = 1, TargetPlayer = 2, State = CallState.Active, CallerSpeaker = true };
            Update(call);
            CallAudio.Tick();
            Assert.Contains("Player 3: 3D 0, volume 0.58, pan 0.7, phone filter on", h.Run("voice"));
            call.State = CallState.Ended;
            Update(call);
            h.Run("move 3 6");
            h.Frame(20);
        }
    }
}
