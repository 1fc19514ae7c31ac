using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>The game's own test drivers for the jobs they cover, run as the build runs them.</summary>
    public class DriverTests
    {
        static string Folder() => Directory.CreateTempSubdirectory("zalvezo-driver-").FullName;

        static void Shots(string folder, params string[] names)
        {
            foreach (string name in names)
                Assert.True(File.Exists(Path.Combine(folder, name)), name + " was not written in " + folder);
        }

        /// <summary>A race is recorded, watched from each camera, saved, loaded, made a video of and listed.</summary>
        [Fact]
        public void ReplayDriverWatchesSavesExportsAndListsTheRace()
        {
            string folder = Folder();
            var game = new Game().Run("-neonTestReplay " + folder, 240);
            string o = game.Output;
            Assert.False(o.Contains("Exception"), "the replay driver logged an exception:\n" + game);
            Assert.Matches(@"TEST replay open True, [1-9]\d*\.\d s recorded", o);
            Assert.Contains("TEST replay closed; craft at most 0.00 m from where they were", o);
            Assert.Contains("TEST replay still open: False", o);
            Match file = Regex.Match(o, @"TEST file \d+ KB, (\d+)/(\d+) samples, 6 racers, track LibertyLoop, place \d of 6, mid-race pose off by 0\.0000 m");
            Assert.True(file.Success && file.Groups[1].Value == file.Groups[2].Value, "the saved replay differs from the race:\n" + game);
            Assert.Contains("TEST saved replay open True, title menu hidden", o);
            Assert.Contains("TEST back at the title: menu showing, pending False", o);
            Assert.Contains("TEST replays listed: 3", o);

            Match video = Regex.Match(o, @"TEST video (\S+\.avi), \d+ MB");
            Assert.True(video.Success, "no video was made:\n" + game);
            string avi = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(folder, video.Groups[1].Value)));
            Assert.StartsWith("RIFF", avi);
            Assert.Contains("00dc", avi);                    // at least one picture...
            Assert.Contains("\u00ff\u00d8\u00ff", avi);      // ...and it is a JPEG

            Shots(folder, "1_side_start.png", "3_chase.png", "4_trackside.png", "4b_cockpit.png", "5b_sky_swapped.png",
                "9_saved_replay.png", "10_replays_page.png", "test.nrreplay");
            Assert.Contains("REPLAYS", File.ReadAllText(Path.Combine(folder, "10_replays_page.png.txt")));
        }

        /// <summary>Photo mode from the pause menu saves PNGs, keeps the camera near the craft, and gives the view back.</summary>
        [Fact]
        public void PhotoDriverTakesPhotosAndGivesTheCameraBack()
        {
            string folder = Folder();
            var game = new Game().Run("-neonTestPhoto " + folder);
            string o = game.Output;
            Assert.False(o.Contains("Exception"), "the photo driver logged an exception:\n" + game);
            Assert.Contains("TEST photo mode active True, time scale 0", o);
            MatchCollection photos = Regex.Matches(o, @"TEST photo \([^)]+\): (.+\.png)");
            Assert.Equal(3, photos.Count);
            foreach (Match m in photos)
            {
                byte[] png = File.ReadAllBytes(m.Groups[1].Value.Trim());
                Assert.True(png.Length > 8 && png[1] == 'P' && png[2] == 'N' && png[3] == 'G', m.Value + " is no PNG");
            }
            Match held = Regex.Match(o, @"TEST asked for 400 m up: camera ([\d.]+) m from the craft");
            Assert.True(held.Success && float.Parse(held.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 100f,
                "the photo camera went far from the craft:\n" + game);
            Assert.Matches(@"TEST after photo mode: active False, paused True, camera moved 0\.000 m, turned 0\.00 deg, fov ([\d.]+) \(was \1\)", o);
            Assert.Contains("TEST resumed: paused False, time scale 1,", o);
            Shots(folder, "2_photo_mode_help.png", "4_resumed.png");
            Assert.Contains("TAKE PHOTO", File.ReadAllText(Path.Combine(folder, "2_photo_mode_help.png.txt")));
        }

        /// <summary>A pad dropping out pauses the race and asks for it back; pads take and keep their seats.</summary>
        [Fact]
        public void PadDropDriverPassesEveryCheck()
        {
            string folder = Folder();
            var game = new Game().Run("-neonTestPadDrop " + folder);
            string o = game.Output;
            Assert.False(o.Contains("Exception"), "the pad drop driver logged an exception:\n" + game);
            Assert.DoesNotContain("TEST FAIL", o);
            Assert.True(Regex.Matches(o, @"TEST PASS: ").Count >= 27, "the pad drop driver stopped short:\n" + game);
            Assert.Contains("TEST pad drop: all passed", o);
            Shots(folder, "1_p2_pad_lost.png", "2_p1_pad_lost.png");
            Assert.Contains("P2'S PAD IS UNPLUGGED", File.ReadAllText(Path.Combine(folder, "1_p2_pad_lost.png.txt")));
        }

        /// <summary>Two pads plugged in within the same quarter second each get the connect rumble, and both stop.</summary>
        [Fact]
        public void TwoPadsPluggedInTogetherBothStopRumbling()
        {
            var game = new Game().Run("", "wait 8", "pad add", "pad motors", "pad add", "wait 1", "pad motors", "quit");
            Assert.Contains("pad 0 motors 0.45 0.45", game.Output);
            Assert.Contains("pad 0 motors 0.00 0.00\npad 1 motors 0.00 0.00", game.Output.Replace("\r", ""));
        }
    }
}
