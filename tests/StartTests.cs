/*
 * Checks phone start-up: buying the phone at the terminal and the home screen it then shows, a
 * session shut down and recreated in one frame, and a byte round trip of the synced phone state.
 * All tests share the one host from World, so the purchase only happens here if no earlier test
 * made it.
 */
using System.IO;
using CompanyPhone;
using Example;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void BuyingAtTheTerminalUnlocksAndOpensTheHomeScreen()
        {
            var h = World.Host;
            // Only the first test to buy sees the empty ship; after that this branch is skipped
            // and only the home screen is checked.
            if (!PhoneUpgrade.IsBought)
            {
                h.Run("key P");
                Assert.Contains("No phones on board yet", h.Run("screen"));
                h.Terminal.groupCredits = 150;
                // 150 credits minus the price leaves $50, so the phone costs $100 here.
                Assert.Contains("new balance is $50", h.Run("terminal buy phone"));
                h.Frame(90);
                Assert.Contains("Phones for the whole crew!", h.Run("screen"));
            }
            h.Run("key P");
            string screen = h.Run("screen");
            Assert.Contains("[Messages (messages)]", screen);
            Assert.Contains("[Settings (settings)]", screen);
            h.Run("key Escape");
        }

        [Fact]
        public void ASessionShutAndCreatedInOneFrameStaysJoinedToTheHost()
        {
            Host h = World.Bought();
            PhoneSession.Shutdown();
            PhoneSession.Create();
            h.Frame(30);
            h.Run("key P");
            Assert.Contains("[Messages (messages)]", h.Run("screen"));
            h.Run("key Escape");
        }

        [Fact]
        public void PhoneStateKeepsEveryFlagAndTheScreenMode()
        {
            // 0xFFFF sets the low sixteen flag bits, so dropping any of those bits on the round
            // trip makes SameAs fail.
            var s = new PhoneStateData { Flags = (PhoneFlags)0xFFFF, Screen = ScreenMode.Camera };
            var ms = new MemoryStream();
            s.Write(new BinaryWriter(ms));
            ms.Position = 0;
            PhoneStateData back = PhoneStateData.Read(new BinaryReader(ms));
            Assert.True(back.SameAs(s));
        }
    }
}
