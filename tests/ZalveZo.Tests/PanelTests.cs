using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>
    /// The title menu's panels: each opened with the keys from the title menu of a started
    /// game, its text on the screen and its main action done, then closed with Escape back to the title items.
    /// </summary>
    public class PanelTests
    {
        // The title menu reads PLAY, GARAGE, DRIVERS, TRACKS (compare), REPLAYS, SETTINGS, QUIT.
        static string[] Open(int downs, params string[] then)
        {
            var c = new System.Collections.Generic.List<string> { "wait 8" };
            for (int i = 0; i < downs; i++) { c.Add("press DownArrow"); c.Add("wait 0.3"); }
            c.Add("press Enter");
            c.Add("wait 1");
            c.AddRange(then);
            c.Add("quit");
            return c.ToArray();
        }

        static void AssertTitle(string screen)
        {
            foreach (string item in new[] { "PLAY", "GARAGE", "DRIVERS", "TRACKS", "REPLAYS", "SETTINGS", "QUIT" })
                Assert.Contains(item, screen);
        }

        [Fact]
        public void CompareTracksShowsASetSideBySideAndPicksOne()
        {
            var game = new Game().Run("", Open(3, "screen", "press DownArrow", "wait 0.5", "screen",
                "press Escape", "wait 1", "screen", "press Enter", "wait 1", "press DownArrow", "wait 0.3",
                "press RightArrow", "wait 0.3", "press Enter", "wait 1", "screen"));
            string city = game.Screen(0);
            Assert.Contains("COMPARE TRACKS", city);
            Assert.Contains("LIBERTY LOOP", city);
            Assert.Contains("THE STRIP", city);
            string offRoad = game.Screen(1);
            Assert.Contains("CANYON RAPIDS", offRoad);
            Assert.Contains("BAYOU BOG", offRoad);
            Assert.DoesNotContain("LIBERTY LOOP", offRoad);
            string back = game.Screen(2);
            Assert.DoesNotContain("COMPARE TRACKS", back);
            AssertTitle(back);
            // Picking lands on the title's track page with that track chosen.
            string picked = game.Screen(3);
            Assert.DoesNotContain("COMPARE TRACKS", picked);
            Assert.Contains("OFF-ROAD   ·   TRACK 2 OF 5", picked);
            Assert.Contains("KNIFE EDGE", picked);
        }

        [Fact]
        public void DriversShowsEachRivalAndClosesWithEscape()
        {
            var game = new Game().Run("", Open(2, "screen", "press RightArrow", "wait 0.5", "screen",
                "press Escape", "wait 1", "screen"));
            string first = game.Screen(0);
            Assert.Contains("THE DRIVERS", first);
            Assert.Contains("DAWSONVILLE, GEORGIA", first);
            Assert.Contains("HEAD TO HEAD", first);
            Assert.Contains("NO RACES AGAINST THEM YET", first);
            string next = game.Screen(1);
            Assert.Contains("POMONA, CALIFORNIA", next);
            Assert.Contains("BEAT PATRIOT 5 TIMES", next);
            Assert.DoesNotContain("THE DRIVERS", game.Screen(2));
            AssertTitle(game.Screen(2));
        }

        [Fact]
        public void AGarageChangeIsKeptForTheNextRun()
        {
            var game = new Game().Run("", Open(1, "screen", "press RightArrow", "wait 0.3", "press DownArrow",
                "wait 0.3", "press RightArrow", "wait 0.3", "press DownArrow", "wait 0.3", "press RightArrow",
                "wait 0.3", "press DownArrow", "wait 0.3", "press RightArrow", "wait 0.3", "screen",
                "press Escape", "wait 1", "screen",
                // PLAY, SINGLE PLAYER, the first track, START RACE: the race runs the chassis just picked
                "press UpArrow", "wait 0.3", "press Enter", "wait 1", "press Enter", "wait 1", "press Enter", "wait 0.5",
                "press Enter", "wait 2"));
            string before = game.Screen(0), changed = game.Screen(1);
            Assert.StartsWith("Player chassis INTERCEPTOR", game.Output.Split("[ZalveZo] ").Last(l => l.StartsWith("Player chassis")));
            Assert.Contains("GARAGE", before);
            Assert.Contains("<  BALANCED  >", before);
            Assert.Contains("<  MIDNIGHT  >", before);
            Assert.Contains("<  CYAN  >", before);
            Assert.Contains("<  PLAIN  >", before);
            string[] picks = { "<  INTERCEPTOR  >", "<  GUNMETAL  >", "<  HOT PINK  >", "<  RACING STRIPE  >" };
            foreach (string pick in picks)
                Assert.Contains(pick, changed);
            Assert.DoesNotContain("CHASSIS", game.Screen(2));
            AssertTitle(game.Screen(2));

            string again = game.Run("", Open(1, "screen")).Screen(0);
            foreach (string pick in picks)
                Assert.Contains(pick, again);
        }

        [Fact]
        public void ASettingChangedIsKeptInTheNextRun()
        {
            var game = new Game().Run("", Open(5, "screen", "press RightArrow", "wait 0.3", "screen",
                "press Escape", "wait 1", "screen"));
            string before = game.Screen(0);
            Assert.Contains("SETTINGS", before);
            Assert.Contains("GAMEPLAY", before);
            Assert.Contains("OPPONENT DIFFICULTY\n<\nEASY\n>", before);
            Assert.Contains("OPPONENT DIFFICULTY\n<\nMEDIUM\n>", game.Screen(1));
            Assert.DoesNotContain("OPPONENT DIFFICULTY", game.Screen(2));
            AssertTitle(game.Screen(2));

            string again = game.Run("", Open(5, "screen")).Screen(0);
            Assert.Contains("OPPONENT DIFFICULTY\n<\nMEDIUM\n>", again);
        }

        [Fact]
        public void ReplaysOpensEmptyOnAFreshStartAndClosesWithEscape()
        {
            var game = new Game().Run("", Open(4, "screen", "press Escape", "wait 1", "screen"));
            string list = game.Screen(0);
            Assert.Contains("REPLAYS", list);
            Assert.Contains("NO REPLAYS YET", list);
            Assert.DoesNotContain("NO REPLAYS YET", game.Screen(1));
            AssertTitle(game.Screen(1));
        }
    }

    /// <summary>A race from the title menu: the HUD draws the track map with the racers on it, and the finish goes
    /// into the record against each rival that DRIVERS shows.</summary>
    [Collection("InProcess")]
    public class PanelRaceTests
    {
        static void Frames(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / Host.FrameSeconds); i++) Host.Frame();
        }

        static void Press(string key, float thenWait = 0.3f)
        {
            Keys.Press(key);
            Frames(thenWait);
        }

        [Fact]
        public void TheHudDrawsTheMapInARaceAndTheFinishGoesIntoTheDriversRecord()
        {
            string home = Directory.CreateTempSubdirectory("zalvezo-panels-").FullName;
            try
            {
                Host.PersistentDataPath = home;
                Host.SetLayerName(8, "Track");
                Host.Boot(Player.Scene.Build);
                Frames(8f);
                Press("Enter", 1f);        // PLAY
                Press("Enter", 1f);        // SINGLE PLAYER
                Press("Enter");            // from the track grid to the start
                Press("LeftArrow");        // 3 laps -> 1
                Press("Enter");            // start
                RaceManager race = null;
                for (int f = 0; f < 60 * 60 && race?.Phase != RacePhase.Racing; f++)
                {
                    Host.Frame();
                    race = UnityEngine.Object.FindFirstObjectByType<RaceManager>();
                }
                Assert.Equal(RacePhase.Racing, race?.Phase);
                Frames(1f);
                Assert.Contains("LAP 1/1", ScreenText.Render());

                // The map: its dark panel and the course's image over it, a square at the top right, and a dot
                // for each racer inside it.
                var items = ScreenText.Items;
                var squares = items.Where(i => i.text == "" && i.rect.width > 100f && Mathf.Abs(i.rect.width - i.rect.height) < 1f
                                               && i.rect.x > Screen.width / 2f && i.rect.y < Screen.height / 2f).ToList();
                var map = squares.GroupBy(i => i.rect).FirstOrDefault(g => g.Count() >= 2);
                Assert.True(map != null, "no map image over its panel in the race HUD: " + squares.Count + " square items");
                int dots = items.Count(i => i.text == "" && i.rect.width < 20f && map.Key.Contains(i.rect.center));
                Assert.True(dots >= race.Racers.Count, $"{dots} dots on the map for {race.Racers.Count} racers");

                // To the finish as the game's own test rigs drive it, then the results, then the menu.
                race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
                for (int f = 0; f < 200 * 60 && race.Phase != RacePhase.Finished; f++) Host.Frame();
                Assert.Equal(RacePhase.Finished, race.Phase);
                Frames(8f);
                Press("Escape", 10f);
                AssertTitle();

                Press("DownArrow");
                Press("DownArrow");
                Press("Enter", 1f);
                string roster = ScreenText.Render();
                Assert.Contains("THE DRIVERS", roster);
                Assert.DoesNotContain("NO RACES AGAINST THEM YET", roster);
                Assert.Matches(@"YOU \d+  –  \d+ REBEL", roster);
                Press("Escape", 1f);
                AssertTitle();
            }
            finally
            {
                Host.Reset();
                Host.PersistentDataPath = null;
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }

        static void AssertTitle()
        {
            string screen = ScreenText.Render();
            foreach (string item in new[] { "PLAY", "GARAGE", "DRIVERS", "REPLAYS", "SETTINGS", "QUIT" })
                Assert.Contains(item, screen);
        }
    }
}
