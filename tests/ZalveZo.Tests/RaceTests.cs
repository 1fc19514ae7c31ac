using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace ZalveZo.Tests
{
    [Collection("InProcess")]
    public class RaceTests
    {
        readonly ITestOutputHelper output;

        public RaceTests(ITestOutputHelper output) => this.output = output;

        static void Frames(float seconds)
        {
            for (int i = 0, n = Mathf.CeilToInt(seconds * 60f); i < n; i++) Host.Frame();
        }

        static void Press(string key)
        {
            Keys.Press(key);
            Frames(0.25f);
        }

        [Fact]
        public void ARaceFromTheTitleMenuRunsToTheResultsAndIsRecorded()
        {
            string data = Path.Combine(Path.GetTempPath(), "zalvezo-race-" + Guid.NewGuid().ToString("N"));
            Host.PersistentDataPath = data;
            Host.SetLayerName(8, "Track");   // as the Player's tag manager does
            var clock = Stopwatch.StartNew();
            try
            {
                Host.Boot(Player.Scene.Build);
                Frames(6f);                          // the title's intro plays out
                Press("Enter");                      // PLAY
                Press("Enter");                      // SINGLE PLAYER
                Assert.Contains("LIBERTY LOOP", ScreenText.Render());
                Press("Enter");                      // the first track, down onto START RACE
                for (int i = 0; i < 3 && !ScreenText.Render().Contains("<   1 LAP   >"); i++)
                    Press("LeftArrow");              // the lap picker on START RACE: 1, 3 or 5
                Assert.Contains("<   1 LAP   >", ScreenText.Render());
                Press("Enter");                      // START RACE

                RaceManager race = null;
                for (int i = 0; i < 1200 && race?.Phase != RacePhase.Countdown; i++)
                {
                    Host.Frame();
                    race = UnityEngine.Object.FindFirstObjectByType<RaceManager>();
                }
                Assert.Equal(RacePhase.Countdown, race?.Phase);
                Assert.Equal("LibertyLoop", race.Def.Id);
                Assert.Equal(1, race.Laps);
                // The player's craft drives itself, as the game's own race drivers set it up.
                race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99) { Self = race.Player, Pads = race.Pads };

                for (int i = 0; i < 60 * 180 && race.Phase != RacePhase.Finished; i++) Host.Frame();
                Assert.Equal(RacePhase.Finished, race.Phase);
                for (int i = 0; i < 60 * 90 && race.Racers.Exists(r => !r.Finished); i++) Host.Frame();
                Frames(4f);                          // the banner gives way to the table
                string[] screen = ScreenText.Render().Split('\n');
                output.WriteLine(string.Join("\n", screen));

                // Every craft crossed the line, and the standings run in the order they did.
                var standings = race.Standings.ToList();
                Assert.Equal(6, standings.Count);
                Assert.All(standings, r => Assert.True(r.Finished && !r.FinishEstimated, r.Craft.DisplayName + " did not finish"));
                for (int i = 1; i < standings.Count; i++) Assert.True(standings[i - 1].FinishTime <= standings[i].FinishTime);

                // The results table lists them in that order: place, name, race time.
                Assert.Contains("RACE RESULTS", screen);
                var rows = Enumerable.Range(0, screen.Length - 2)
                    .Where(i => System.Text.RegularExpressions.Regex.IsMatch(screen[i], @"^\d+(ST|ND|RD|TH)$"))
                    .Select(i => $"{screen[i]} {screen[i + 1]} {screen[i + 2]}").ToArray();
                var expected = standings.Select(r => $"{NeonGui.Ordinal(r.Position)} {r.Craft.DisplayName.ToUpperInvariant()} " +
                                                     NeonGui.FormatTime(r.FinishTime)).ToArray();
                Assert.Equal(expected, rows);

                // Progress keeps it: the track finished, the lap record no slower than this race's
                // best lap, and the qualifiers in finishing order as the next track's field.
                var saved = JsonUtility.FromJson<ProgressData>(File.ReadAllText(Path.Combine(data, "progress.json")));
                var here = saved.Tracks.Single(t => t.Track == race.Def.Id);
                Assert.True(here.Finished);
                Assert.InRange(here.Record, 1f, race.Player.BestLap + 0.001f);
                TrackDef next = Progression.NextTrack(race.Def);
                var field = saved.Tracks.Single(t => t.Track == next.Id);
                Assert.True(field.Unlocked);
                Assert.Equal(standings.Take(next.QualifyingPlaces).Select(r => r.Craft.DisplayName), field.Field);
                output.WriteLine($"{clock.Elapsed.TotalSeconds:F0} s");
            }
            finally
            {
                TitleScreen.SetLaps(3);   // the game's statics outlive Host.Reset: the picker as a fresh start has it
                Host.Reset();
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }

    public class RaceRunTests
    {
        [Fact]
        public void ThePaceRunRacesTheBenchmarkAgainstTheFieldAndWritesItsReport()
        {
            var game = new Game();
            string folder = Path.Combine(game.Home, "pace");
            game.Run("-neonTestPace " + folder + " -neonLaps 1");

            string[] rows = File.ReadAllLines(Path.Combine(folder, "pace.txt"));
            Assert.Equal(6, rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                string[] cells = rows[i].Split('\t');
                Assert.Equal("LibertyLoop", cells[0]);
                Assert.Equal((i + 1).ToString(), cells[2]);
                Assert.Matches(@"^\d+\.\d\d$", cells[4]);   // a real finish, not running nor estimated
                Assert.Contains("[ZalveZo] PACE " + rows[i], game.Output);
            }
            Assert.Single(rows, r => r.Split('\t')[3] == "BENCHMARK");
            // One lap: the best lap is most of the race time.
            string[] first = rows[0].Split('\t');
            float time = float.Parse(first[4], System.Globalization.CultureInfo.InvariantCulture);
            float best = float.Parse(first[6].Substring(5), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(best, time * 0.9f, time);
        }

        [Fact]
        public void TheResultsRunListsEveryFinisherInOrderAndRacesAgain()
        {
            var game = new Game();
            game.Run("-neonTestResults " + Path.Combine(game.Home, "shots"));

            var line = System.Text.RegularExpressions.Regex.Match(game.Output, @"TEST results:((?: \[\d\. [^\]]+\])+);");
            Assert.True(line.Success, game.ToString());
            var rows = System.Text.RegularExpressions.Regex.Matches(line.Groups[1].Value, @"\[(\d)\. (\w+) (\d+\.\d+)\]");
            Assert.Equal(6, rows.Count);   // all six in on their own: no one still running, no estimate
            Assert.Equal("You", rows[0].Groups[2].Value);
            for (int i = 0; i < rows.Count; i++)
            {
                Assert.Equal((i + 1).ToString(), rows[i].Groups[1].Value);
                if (i > 0) Assert.True(double.Parse(rows[i].Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)
                                       >= double.Parse(rows[i - 1].Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            Assert.Contains("TEST after race again: phase Title, laps", game.Output);
            Assert.Contains("flyover playing", game.Output);
        }

        [Fact]
        public void ARaceSavedFromThePauseMenuContinuesWhereItStopped()
        {
            var game = new Game();
            game.Run("-neonTestSave " + Path.Combine(game.Home, "shots"));

            Assert.Contains("TEST save file exists: True", game.Output);
            Assert.Contains("TEST continued: True; restored: phase Countdown", game.Output);
            Assert.Contains("TEST restore matches save: True; save consumed: True", game.Output);
            Assert.Contains("TEST countdown capture keeps speed: True", game.Output);
            Assert.Contains("TEST after resume: phase Racing", game.Output);
        }

        [Fact]
        public void ARaceRunAgainShowsTheLastRunAsAGhost()
        {
            var game = new Game();
            game.Run("-neonTestGhost " + Path.Combine(game.Home, "shots"));

            Assert.Matches(@"TEST first run finished in [1-9]\d+\.\d+", game.Output);
            Assert.Contains("Ghost saved for LIBERTY LOOP", game.Output);
            foreach (string at in new[] { "3s", "5s", "8s", "16s", "26s" })
                Assert.Matches(@"TEST ghost at " + at + @": shown, \d+ m from the player", game.Output);
        }

        [Fact]
        public void ATwoPlayerRaceGivesEachItsViewAndFinishesBoth()
        {
            var game = new Game();
            game.Run("-neonTestSplit " + Path.Combine(game.Home, "shots"));

            Assert.Contains("TEST countdown: split True", game.Output);
            Assert.Contains("TEST countdown: camera Player2Camera rect (x:0.00, y:0.00, width:1.00, height:0.50)", game.Output);
            Assert.Contains("(PASS: cockpit)", game.Output);
            Assert.DoesNotContain("(FAIL:", game.Output);
            // The first home wins; the stalled second is given a place on the estimate when the clock runs out.
            Assert.Matches(@"TEST race over at [\d.]+ s: P1 1 [\d.]+, P2 \d est [\d.]+", game.Output);
            Assert.Contains("TEST results: split False", game.Output);
        }
    }
}
