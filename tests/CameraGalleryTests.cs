/*
 * Tests the phone's camera, the video recorder, AVI reading and writing, the gallery and the
 * profile picture by driving the host with key, click and wheel commands. Results are checked on
 * the screen text and in the files under MediaStore's folders. Each test opens the phone from a
 * bought world and closes it at the end, so the next test starts at home. Files present before an
 * action are subtracted from those after it, which picks out exactly the new file.
 */
using System.IO;
using System.Linq;
using CompanyPhone;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CameraGalleryTests
    {
        /// <summary>
        /// Taps home first, then presses Escape at most five times while the phone stays open, so a
        /// layer that refuses to close cannot loop forever.
        /// </summary>
        private static void Close(Host h) { h.Run("click g_home"); for (int i = 0; i < 5 && PhoneUI.Instance.IsOpen; i++) h.Run("key Escape"); }

        /// <summary>
        /// Returns an empty array while the media folder does not exist yet, so the
        /// before-and-after Except still works on a first run.
        /// </summary>
        private static string[] Files(string ext) => Directory.Exists(MediaStore.Folder) ? Directory.GetFiles(MediaStore.Folder, "*" + ext) : new string[0];

        private static Host OpenCamera()
        {
            Host h = World.Bought();
            Close(h);
            h.Run("key P");
            h.Run("click camera");
            h.Frame(5);
            return h;
        }

        [Fact]
        public void CameraFlipsZoomsLightsAndSavesAJpeg()
        {
            Host h = OpenCamera();
            string[] before = Files(".jpg");
            // Q, Z and one wheel step turn on selfie and flash and set zoom to 1.15. Q and Z are
            // pressed again after the shot to switch selfie and flash back for later tests.
            h.Run("key Q"); h.Run("key Z"); h.Run("wheel 1");
            string s = h.Run("screen");
            Assert.Contains("Selfie", s);
            Assert.Equal(1.15f, PhoneCamera.Instance.Zoom, 3);
            Assert.True(PhoneCamera.Instance.Flash);
            h.Run("mouse");
            s = h.Run("screen");
            Assert.Contains("Photo saved", s);
            Assert.Contains("<Img 180x320>", s);
            h.Run("key Q"); h.Run("key Z");
            // Reads only the JPEG this shot added; its first two bytes must be the JPEG start
            // marker FF D8.
            byte[] head = File.ReadAllBytes(Files(".jpg").Except(before).Single()).Take(2).ToArray();
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, head);
            Close(h);
        }

        [Fact]
        public void VideoModeRecordsAnAviWithFramesAndSound()
        {
            Host h = OpenCamera();
            string[] before = Files(".avi");
            h.Run("key R");
            h.Run("mouse");
            h.Run("wait 1.5");
            string s = h.Run("screen");
            Assert.Contains("REC  0:01", s);
            h.Run("mouse");
            // Waits up to 600 frames, 2 ms apart, while the recorder is still saving, before R
            // leaves video mode.
            for (int i = 0; i < 600 && VideoRecorder.Instance.Saving; i++) { h.Frame(); System.Threading.Thread.Sleep(2); }
            h.Run("key R");
            AviData avi = AviFile.Read(File.ReadAllBytes(Files(".avi").Except(before).Single()));
            Assert.InRange(avi.Frames.Count, 20, 24);
            Assert.Equal(22050, avi.SampleRate);
            Assert.Contains(avi.AudioFloats(), f => f > 0.1f);
            // A 16 kHz microphone second still fills a second of the track.
            Assert.InRange(AudioCapture.Resample(new float[16000], 1, 16000, 22050).Length, 22049, 22050);
            Close(h);
        }

        [Fact]
        public void AClipReadBackFromItsFileHasTheLengthItWasRecordedWith()
        {
            byte[] jpg = new Texture2D(8, 8).EncodeToJPG(90);
            string path = Path.Combine(Path.GetTempPath(), "clip-" + System.Guid.NewGuid().ToString("N") + ".avi");
            // 75 JPEG frames at 15 per second give 75 / 15 = 5 seconds, which ReadInfo returns and
            // UIK.Duration formats as 0:05.
            File.WriteAllBytes(path, AviFile.Write(Enumerable.Repeat(jpg, 75).ToList(), 8, 8, 15, null, 0, 16, 1));
            Assert.True(AviFile.ReadInfo(path, out _, out float seconds));
            Assert.Equal("0:05", UIK.Duration(seconds));
            File.Delete(path);
        }

        [Fact]
        public void GalleryListsNewestFirstPlaysAVideoAndDeletesAfterConfirm()
        {
            Host h = World.Bought();
            Close(h);
            Directory.CreateDirectory(MediaStore.ReceivedFolder);
            string photo = Path.Combine(MediaStore.ReceivedFolder, "LC_Player_2_20200101_120000.jpg");
            File.WriteAllBytes(photo, new Texture2D(90, 160, TextureFormat.RGB24, false).EncodeToJPG(80));
            // The photo gets an older last-write time than the AVI below, so the newest-first
            // gallery puts the AVI at index 0 and the photo at index 1.
            File.SetLastWriteTime(photo, new System.DateTime(2029, 1, 1));
            File.WriteAllBytes(Path.Combine(MediaStore.Folder, "LC_20300101_000000.avi"),
                AviFile.Write(new[] { File.ReadAllBytes(photo), File.ReadAllBytes(photo) }, 90, 160, 1, null, 22050, 16, 1));
            File.SetLastWriteTime(Path.Combine(MediaStore.Folder, "LC_20300101_000000.avi"), new System.DateTime(2030, 1, 1));
            MediaStore.Rescan();
            Assert.EndsWith("LC_20300101_000000.avi", MediaStore.Gallery[0].Path);
            Assert.Equal(photo, MediaStore.Gallery[1].Path);
            Assert.True(MediaStore.Gallery[1].Received);

            h.Run("key P");
            h.Run("click gallery");
            h.Frame(30);
            Assert.Contains("[0:02 (Cell)]", h.Run("screen"));
            h.Run("click 0:02");
            h.Run("wait 1.2");
            Assert.Contains("[0:01 / 0:02 01.01. 00:00 (Viewer)]", h.Run("screen"));
            h.Run("click g_back");
            h.Run("click Cell");
            string s = h.Run("screen");
            Assert.Contains("From Player 2", s);
            Assert.Contains("<Image 90x160>", s);
            h.Run("click g_send");
            Assert.Contains("Crew chat", h.Run("screen"));
            h.Run("click g_back");
            h.Run("click g_trash");
            Assert.Contains("Delete this?", h.Run("screen"));
            // Deleting happens only after the confirm dialog's Delete button, which removes both
            // the file and its gallery entry.
            h.Run("click Delete (Delete)");
            Assert.False(File.Exists(photo));
            Assert.DoesNotContain(MediaStore.Gallery, i => i.Path == photo);
            Close(h);
        }

        [Fact]
        public void SettingsSetsTheOwnPhotoAndPartsOfAPeersPictureShowIt()
        {
            Host h = OpenCamera();
            // The click takes a shot, and the settings Photo row then picks it as the profile
            // picture, saved as a 160 by 160 JPEG.
            h.Run("mouse");
            h.Run("key Escape");
            h.Run("click settings");
            h.Run("click Photo");
            h.Run("click Cell");
            Assert.Contains("Profile picture set", h.Run("screen"));
            string own = Path.Combine(Application.persistentDataPath, "CompanyPhone", "profile.jpg");
            var tex = new Texture2D(2, 2);
            Assert.True(tex.LoadImage(File.ReadAllBytes(own)));
            Assert.Equal((160, 160), (tex.width, tex.height));
            Assert.Equal(ProfilePics.Mode.Photo, ProfilePics.OwnMode);
            h.Run("click Steam");
            Assert.Equal(ProfilePics.Mode.Steam, ProfilePics.OwnMode);
            Close(h);

            // The parts are fed last first, so Get(3) returning a 160-pixel-wide image shows that
            // parts are joined by their index rather than by arrival order.
            var parts = PhoneNet.Split(File.ReadAllBytes(own));
            for (int i = parts.Count - 1; i >= 0; i--)
                ProfilePics.OnReceived(3, ProfilePics.Mode.Photo, 9, (ushort)i, (ushort)parts.Count, parts[i]);
            Assert.Equal(160, ProfilePics.Get(3).width);
            // A newer message in the other mode, carrying no parts, clears player 3's picture to
            // null.
            ProfilePics.OnReceived(3, ProfilePics.Mode.Steam, 10, 0, 0, new byte[0]);
            Assert.Null(ProfilePics.Get(3));
        }
    }
}
