using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace ZalveZo.Tests
{
    public class WorldTests
    {
        /// <summary>Each track started with -neonTrack builds its world under the title menu.</summary>
        [Fact]
        public void EveryTrackBuildsItsWorldAtTheStart()
        {
            var runs = new ConcurrentDictionary<string, Game>();
            Parallel.ForEach(Tracks.All, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) },
                def => runs[def.Id] = new Game().Run("-neonTrack " + def.Id, "wait 1", "screen", "quit"));

            foreach (TrackDef def in Tracks.All)
            {
                Game game = runs[def.Id];
                string name = Regex.Escape(def.Name);
                Assert.False(game.Output.Contains("Exception"), def.Id + " logged an exception:\n" + game);
                Assert.Matches(@"\[ZalveZo\] " + name + @" built in \d+ ms\. Track length [1-9]\d* m\.", game.Output);

                Match title = Regex.Match(game.Output, @"\[ZalveZo\] " + name + @": title round \(.+\), (\d+) letters");
                Assert.True(title.Success, def.Id + " has no title in its world:\n" + game);
                Assert.Equal(def.Name.Replace(" ", "").Length, int.Parse(title.Groups[1].Value));

                Match lights = Regex.Match(game.Output, @"\[ZalveZo\] \w+: \d+ light requests, .*?(\d+) lights placed");
                Assert.True(lights.Success && int.Parse(lights.Groups[1].Value) > 0, def.Id + " placed no scenery lights:\n" + game);

                string screen = game.Screen(0);
                Assert.Contains(def.Tagline, screen);
                Assert.Contains("PLAY", screen);
            }
        }
    }

    [Collection("InProcess")]
    public class WorldDeckTests
    {
        /// <summary>A craft set down on the centre line (as a respawn does) finds the deck on the Track layer at every frame.</summary>
        [Theory]
        [InlineData("LibertyLoop")]   // a road ribbon
        [InlineData("TahoeShores")]   // an off-road course
        public void TheDeckIsUnderEveryFrameOfTheTrack(string id)
        {
            string data = Path.Combine(Path.GetTempPath(), "zalvezo-deck-" + Guid.NewGuid().ToString("N"));
            Host.PersistentDataPath = data;
            Host.SetLayerName(8, "Track");   // as the Player's tag manager does
            Tracks.Selected = Tracks.Find(id);
            try
            {
                Host.Boot(Player.Scene.Build);
                Host.Frame();
                TrackSpline track = UnityEngine.Object.FindFirstObjectByType<RaceManager>().Track;
                int mask = LayerMask.GetMask("Track");
                int missed = 0;
                string where = "";
                for (int i = 0; i < track.Count; i++)
                {
                    TrackFrame f = track[i];
                    if (f.Gap || Physics.Raycast(f.Position + f.Up * 5f, -f.Up, out _, 10f, mask)) continue;
                    missed++;
                    if (missed <= 8) where += $" {f.Distance:F0} m";
                }
                Assert.True(missed == 0, $"no deck under {missed} of {track.Count} frames:{where}");
            }
            finally
            {
                Tracks.Selected = null;   // back to the first track, as a fresh start has it
                Host.Reset();
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
