// Music, games, radar, company, flashlight and the phone in other players' hands, driven through the example host.
using System.IO;
using System.Linq;
using CompanyPhone;
using Example;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives each phone app through the shared host's text commands and checks what the screen,
    /// sounds and avatars report. Tests run one at a time on the same host, so each one ends with
    /// Close to leave nothing open or playing for the next.
    /// </summary>
    public class PlayTests
    {
        /// <summary>
        /// Opens the phone with P, goes to the home screen, then clicks the app's tile;
        /// World.Bought makes sure the phone is owned first.
        /// </summary>
        private static Host Open(string app)
        {
            Host h = World.Bought();
            h.Run("key P");
            h.Run("click g_home");
            h.Run("click " + app);
            return h;
        }

        /// <summary>Hands the client a message as the host sends it.</summary>
        private static void Send(Op op, System.Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            // Rewinds to the start so the reader sees the bytes just written rather than the
            // stream's end.
            ms.Position = 0;
            PhoneClient.Handle(op, new BinaryReader(ms));
        }

        private static void Close(Host h)
        {
            MyPhone.StopMusic();
            // Clicks home and presses Escape until the phone closes, giving up after five tries so
            // a page that ignores both cannot hang the test.
            for (int i = 0; i < 5 && PhoneUI.Instance.IsOpen; i++) { h.Run("click g_home"); h.Run("key Escape"); }
            h.Frame(5);
        }

        [Fact]
        public void MusicListsEverySourcePlaysPausesStepsAndMovesOnAtTheEnd()
        {
            Host h = Open("Music");
            string screen = h.Run("screen");
            foreach (string t in new[] { "Boombox Music 3", "Cruiser radio", "Ship shanty Example Music", "Moon waltz" }) Assert.Contains(t, screen);
            h.Run("click Ship shanty");
            h.Run("wait 1");
            // After one second the track is reported at 1.0s, so playback starts at zero on a
            // click.
            Assert.Contains("playing Ship shanty on Music at 1.0s", h.Run("sounds"));
            h.Run("click Play");
            h.Run("wait 1");
            Assert.DoesNotContain("playing Ship shanty", h.Run("sounds"));
            h.Run("click Play");
            // Resuming still reads 1.x seconds, so the second wait spent paused did not move the
            // position.
            Assert.Contains("playing Ship shanty on Music at 1.", h.Run("sounds"));
            h.Run("click g_next");
            // Next moves from Ship shanty to Moon waltz, the entry listed after it.
            Assert.Equal("Moon waltz", MyPhone.MusicKey);
            AudioSource src = PhoneAvatar.For(MyPhone.Me).MusicSource;
            // Puts playback 0.05 s before the clip's end; ten frames are enough to pass it, and
            // the list wraps to its first entry.
            src.time = src.clip.length - 0.05f;
            h.Frame(10);
            Assert.Equal("BoomboxMusic3", MyPhone.MusicKey);
            h.Run("click Repeat");
            src.time = src.clip.length - 0.05f;
            h.Frame(10);
            h.Run("click Repeat");
            // With Repeat on, the end restarted the same track: it stays BoomboxMusic3, playing
            // under one second in.
            Assert.Equal(("BoomboxMusic3", true), (MyPhone.MusicKey, src.time < 1f && src.isPlaying));

            // Another player's music message plays the same clip, caught up, on that player's phone.
            Send(Op.MusicBc, w => { w.Write(1); w.Write("Moon waltz"); w.Write(2f); });
            // Player 1's message named Moon waltz at 2 s, so that avatar plays the clip from 2 s
            // rather than from zero.
            AudioSource other = PhoneAvatar.For(1).MusicSource;
            Assert.True(other.isPlaying);
            Assert.Equal(("Moon waltz", 2f), (other.clip.name, other.time));
            // Stops player 1's music so it does not carry into later tests.
            PhoneAvatar.SetMusicFor(1, null, 0f);
            Close(h);
        }

        [Fact]
        public void GamesEndInGameOverAndTheHostBoardShowsTheBest()
        {
            Host h = Open("Games");
            h.Run("click Play");
            h.Run("key Space");
            h.Run("click g_down");
            // Game sound goes through its own GameMusic channel, not the Music channel.
            Assert.Contains("playing BoomboxMusic3 on GameMusic", h.Run("sounds"));
            // With no further input the first game ends within four seconds.
            h.Run("wait 4");
            Assert.Contains("GAME OVER", h.Run("screen"));
            h.Run("key Escape");
            h.Run("click Play #2");
            h.Run("key Space");
            // The second game may run longer, so this polls once a second for up to 30 seconds.
            for (int i = 0; i < 30 && !h.Run("screen").Contains("GAME OVER"); i++) h.Run("wait 1");
            Assert.True(GameScores.Best(GameScores.Runner) > 0);
            h.Run("key Escape");
            // The board lists Player 1 first with the best Runner score in metres; carriage
            // returns are stripped so the newline match works either way.
            Assert.Contains($"1.  Player 1\n{GameScores.Best(GameScores.Runner)} m", h.Run("screen").Replace("\r", ""));
            Close(h);
        }

        [Fact]
        public void PutAwayOnAGamePageTheOpenKeyTakesThePhoneOutOnThatPage()
        {
            Host h = Open("Games");
            h.Run("click Play");
            // Putting the phone away on a game page closes it; the next P must reopen on that same
            // game, not on home.
            h.Run("key P");
            Assert.False(PhoneUI.Instance.IsOpen);
            h.Run("key P");
            Assert.True(PhoneUI.Instance.IsOpen);
            Assert.Contains("Scrap Worm", h.Run("screen"));
            Assert.True(h.Local.isTypingChat);
            Close(h);
        }

        [Fact]
        public void RadarShowsTheMapCameraSwitchesTargetsAndObeysTheHost()
        {
            Host h = Open("Radar");
            ManualCameraRenderer map = h.Round.mapScreen;
            map.targetTransformIndex = 0;
            h.Frame(2);
            Assert.Contains("Target: Player 1", h.Run("screen"));
            // The radar image must show the map camera's own render texture.
            Assert.Contains(Object.FindObjectsOfType<RawImage>(), r => r.name == "Radar" && r.texture == map.cam.targetTexture);
            h.Run("click Next target");
            Assert.Contains("Target: Player 2", h.Run("screen"));
            PhoneConfig.RadarApp.Value = false;
            h.Run("wait 1");
            // Turning the host option off replaces the page with a notice within a second; it is
            // turned back on for later tests.
            Assert.Contains("disabled by the host", h.Run("screen"));
            PhoneConfig.RadarApp.Value = true;
            h.Run("wait 1");
            Close(h);
        }

        [Fact]
        public void CompanyShowsQuotaDaysCreditsMoonWeatherAndShipScrap()
        {
            Host h = World.Bought();
            // 65 of a 130 quota and 321 credits are set here so their exact text can be found on
            // the page.
            TimeOfDay.Instance.quotaFulfilled = 65;
            h.Terminal.groupCredits = 321;
            h.Run("key P");
            h.Run("click g_home");
            h.Run("click Company");
            string s = h.Run("screen");
            foreach (string t in new[] { "$65 / $130", "Days until deadline\n3", "$321", "41 Experimentation", "Clear", "Scrap value in ship\n$168" })
                Assert.Contains(t, s.Replace("\r", ""));
            // Resets the quota so later tests start from zero.
            TimeOfDay.Instance.quotaFulfilled = 0;
            Close(h);
        }

        [Fact]
        public void FlashlightLightsThePhoneOthersSee()
        {
            Host h = Open("Flashlight");
            h.Run("click Toggle");
            Assert.Contains("Player 1: light on", h.Run("avatars"));
            h.Run("click Toggle");
            Assert.Contains("Player 1: light off", h.Run("avatars"));
            Close(h);
        }

        [Fact]
        public void AnotherPlayersPhoneShowsInHandFollowsTheHeadAndPosesTheHand()
        {
            Host h = Open("Games");
            PlayerControllerB me = h.Local;
            // Seen from another player's seat: the same synced state drives a remote avatar.
            GameNetworkManager.Instance.localPlayerController = h.Round.allPlayerScripts[1];
            h.Frame(30);
            string seen = h.Run("avatars");
            GameNetworkManager.Instance.localPlayerController = me;
            Assert.Contains("Player 1: light off, playing nothing, in hand showing ScreenHome", seen);
            Assert.Contains("pose 1", seen.Split('\n')[0]);
            // The remote phone sits exactly at the holder's head position.
            Assert.Equal(me.playerGlobalHead.position, PhoneAvatar.For(0).transform.position);
            Close(h);
        }

        [Fact]
        public void RingingAndMusicMakeNoiseAtTheHolderOnlyWhenTheHostAllows()
        {
            Host h = Open("Music");
            var noises = RoundManager.Instance.Noises;
            // Moves the holder to a known spot so the noise position can be matched.
            h.Local.transform.position = new Vector3(1f, 0f, 2f);
            h.Run("click Ship shanty");
            h.Run("wait 1");
            Assert.StartsWith("noise 5 at (1.00, 0.00, 2.00)", noises.Last());
            PhoneConfig.MusicAttractsMonsters.Value = false;
            h.Run("wait 1");
            int n = noises.Count;
            h.Run("wait 2");
            // Once the option is off and a second has passed, two more seconds of music add no
            // noise.
            Assert.Equal(n, noises.Count);
            PhoneConfig.MusicAttractsMonsters.Value = true;
            Close(h);

            PhoneConfig.Silent.Value = false;
            // A ringing call from player 1 to player 0, delivered as the host would send it.
            var call = new CallInfo { Id = 900, CallerPlayer = 1, TargetPlayer = 0, State = CallState.Ringing };
            Send(Op.CallUpdate, call.Write);
            h.Run("wait 1");
            string sounds = h.Run("sounds");
            call.State = CallState.Ended;
            // The call is ended before the checks so the ring does not continue afterwards.
            Send(Op.CallUpdate, call.Write);
            Assert.Contains("on Ring (loop)", sounds);
            Assert.Contains(noises, x => x.StartsWith("noise 7341 at (1.00, 0.00, 2.00)"));
            h.Local.transform.position = Vector3.zero;
            Close(h);
        }

        [Fact]
        public void SkinCompatHidesArmsAndBodyWhileThePhoneCameraRenders()
        {
            Host h = Open("Camera");
            PlayerControllerB p = h.Local;
            bool hidden = false;
            // Records, during any camera render, whether the arms were hidden and the body cast
            // shadows only; |= keeps a true once seen.
            System.Action<Camera> look = c => hidden |= !p.thisPlayerModelArms.enabled && p.thisPlayerModel.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            Camera.onPreRender += look;
            h.Frame(5);
            Camera.onPreRender -= look;
            Assert.True(hidden);
            // Between renders the arms and body shadow mode are back to normal.
            Assert.True(p.thisPlayerModelArms.enabled);
            Assert.NotEqual(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, p.thisPlayerModel.shadowCastingMode);
            Close(h);
        }
    }
}
