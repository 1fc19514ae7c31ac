using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace ZalveZo.Tests
{
    [Collection("InProcess")]
    public class HoverTests
    {
        readonly ITestOutputHelper output;

        public HoverTests(ITestOutputHelper output) => this.output = output;

        [Fact]
        public void TheCraftHoversAlongTheDeckWithTheThrottleHeld()
        {
            string data = Path.Combine(Path.GetTempPath(), "zalvezo-hover-" + Guid.NewGuid().ToString("N"));
            Host.PersistentDataPath = data;
            Host.SetLayerName(8, "Track");   // as the Player's tag manager does
            try
            {
                Host.Boot(Player.Scene.Build);
                for (int i = 0; i < 60; i++) Host.Frame();
                Assert.Equal("LibertyLoop", Tracks.Selected.Id);
                UnityEngine.Object.FindFirstObjectByType<TitleScreen>().StartRace(true, false);

                RaceManager race = null;
                for (int i = 0; i < 600 && race?.Phase != RacePhase.Countdown; i++)
                {
                    Host.Frame();
                    race = UnityEngine.Object.FindFirstObjectByType<RaceManager>();
                }
                Assert.Equal(RacePhase.Countdown, race?.Phase);
                HoverCraft craft = race.Player.Craft;
                // The throttle is held on the keyboard; the game's own race driver steers, and brakes for the corners
                craft.Input = new Steered(craft.Input, new AIDriver(race.Track, 1f, 0f, 99) { Self = race.Player });
                // The hover alone is measured: the rivals pass through the craft, as a finished racer's do (RaceManager.Park)
                foreach (var rival in race.Racers)
                    if (rival != race.Player)
                        foreach (var a in craft.GetComponents<Collider>())
                            foreach (var b in rival.Craft.GetComponents<Collider>()) Physics.IgnoreCollision(a, b, true);
                Keys.Hold("UpArrow", 60f);
                for (int i = 0; i < 600 && race.Phase == RacePhase.Countdown; i++) Host.Frame();
                Assert.Equal(RacePhase.Racing, race.Phase);

                // Down the opening avenue, then up over the skyway (about 1100 m to 2250 m) and back down,
                // measured every frame
                int track = LayerMask.GetMask("Track");
                float avenueLow = float.MaxValue, avenueHigh = float.MinValue, avenueDeckLow = float.MaxValue, avenueDeckHigh = float.MinValue;
                float skyLow = float.MaxValue, skyHigh = float.MinValue, deckLow = float.MaxValue, deckHigh = float.MinValue;
                float craftLow = float.MaxValue, craftHigh = float.MinValue, tilt = 0f, bank = 0f;
                var clock = Stopwatch.StartNew();
                int frames = 0;
                for (; frames < 60 * 60 && race.Player.Progress < 2300f; frames++)
                {
                    Host.Frame();
                    float along = race.Player.Progress;
                    Vector3 at = craft.transform.position;
                    Assert.True(craft.Grounded, $"not grounded {frames} frames into the race, {along:F0} m along, at {at}");
                    Assert.True(Physics.Raycast(at, -craft.transform.up, out RaycastHit deck, 10f, track), $"no deck under the craft {along:F0} m along, at {at}");
                    tilt = Mathf.Max(tilt, Vector3.Angle(craft.transform.up, deck.normal));
                    if (along < 374f)
                    {
                        avenueLow = Mathf.Min(avenueLow, deck.distance);
                        avenueHigh = Mathf.Max(avenueHigh, deck.distance);
                        avenueDeckLow = Mathf.Min(avenueDeckLow, deck.point.y);
                        avenueDeckHigh = Mathf.Max(avenueDeckHigh, deck.point.y);
                    }
                    else if (along > 1050f)
                    {
                        skyLow = Mathf.Min(skyLow, deck.distance);
                        skyHigh = Mathf.Max(skyHigh, deck.distance);
                        deckLow = Mathf.Min(deckLow, deck.point.y);
                        deckHigh = Mathf.Max(deckHigh, deck.point.y);
                        craftLow = Mathf.Min(craftLow, at.y);
                        craftHigh = Mathf.Max(craftHigh, at.y);
                        bank = Mathf.Max(bank, Mathf.Abs(Mathf.Asin(Vector3.Dot(deck.normal, Vector3.Cross(Vector3.up, craft.transform.forward).normalized)) * Mathf.Rad2Deg));
                    }
                }
                double fps = frames / clock.Elapsed.TotalSeconds;
                output.WriteLine($"avenue: height {avenueLow:F2}..{avenueHigh:F2} m (HoverHeight {craft.HoverHeight}), deck y {avenueDeckLow:F2}..{avenueDeckHigh:F2} m; " +
                                 $"skyway: height {skyLow:F2}..{skyHigh:F2} m, deck y {deckLow:F2}..{deckHigh:F2} m, craft y {craftLow:F2}..{craftHigh:F2} m, " +
                                 $"banked up to {bank:F1} deg; tilt off the deck up to {tilt:F1} deg; " +
                                 $"{race.Player.Progress:F0} m in {frames / 60f:F1} s, {race.Racers.Count} craft at {fps:F0} frames a second");

                // On the flat: the spring holds one height
                Assert.InRange(avenueLow, craft.HoverHeight - 0.5f, craft.HoverHeight + 0.5f);
                Assert.InRange(avenueHigh, craft.HoverHeight - 0.5f, craft.HoverHeight + 0.5f);
                Assert.True(avenueDeckHigh - avenueDeckLow > 0.25f, $"the avenue under the craft only varied {avenueDeckHigh - avenueDeckLow:F2} m");
                Assert.True(avenueHigh - avenueLow < 0.1f, $"the craft's height varied {avenueHigh - avenueLow:F2} m over the avenue");
                // Over the hills and banks: close to that height, rising and falling with the deck
                float held = (avenueLow + avenueHigh) / 2f;
                Assert.InRange(skyLow, held - 0.25f, held + 0.25f);
                Assert.InRange(skyHigh, held - 0.25f, held + 0.25f);
                Assert.True(skyHigh - skyLow < 0.2f, $"the craft's height varied {skyHigh - skyLow:F2} m over the skyway");
                Assert.True(deckHigh - deckLow > 30f, $"the deck under the craft only rose {deckHigh - deckLow:F1} m");
                Assert.InRange(craftHigh - craftLow, deckHigh - deckLow - 0.5f, deckHigh - deckLow + 0.5f);
                Assert.True(bank > 3f, $"the deck under the craft banked only {bank:F1} degrees");
                Assert.True(tilt < 5f, $"the craft tilted {tilt:F1} degrees off the deck");
                Assert.True(race.Player.Progress >= 2300f, $"the craft went only {race.Player.Progress:F0} m along the track in {frames / 60f:F0} s");
                Assert.True(fps > 30, $"a race of {race.Racers.Count} ran at {fps:F0} frames a second");
            }
            finally
            {
                Host.Reset();
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        /// <summary>With the throttle held and no steering the craft meets the wall at the first bend
        /// and runs on along it, not off the road.</summary>
        [Fact]
        public void AHeldThrottleMeetsTheWallAtTheFirstBendAndRunsOnAlongIt()
        {
            var game = new Game().Run("-neonLogHits", "wait 8", "press Enter", "wait 1", "press Enter", "wait 1", "press Enter",
                "wait 1", "press Enter", "wait 3", "hold W 12", "wait 12", "screen", "quit");

            Assert.Matches(@"Hit You: Wall(Left|Right) at", game.Output);
            Assert.DoesNotContain("Lost You", game.Output);
            Assert.DoesNotContain("Respawn You", game.Output);
            var speed = System.Text.RegularExpressions.Regex.Match(game.Screen(0), @"(\d+)\s+MPH");
            Assert.True(speed.Success && int.Parse(speed.Groups[1].Value) > 60, game.Screen(0));
        }

        // The keys held as they are; only the steering, the airbrakes and the brake are the driver's,
        // and the throttle is off while it brakes (a held throttle cancels most of the brake)
        sealed class Steered : ICraftInput
        {
            readonly ICraftInput keys, driver;

            public Steered(ICraftInput keys, ICraftInput driver) => (this.keys, this.driver) = (keys, driver);

            public CraftControls Read(HoverCraft craft)
            {
                CraftControls held = keys.Read(craft), ai = driver.Read(craft);
                held.Steer = ai.Steer;
                held.AirbrakeLeft = ai.AirbrakeLeft;
                held.AirbrakeRight = ai.AirbrakeRight;
                held.Brake = ai.Brake;
                if (ai.Brake > 0f) held.Throttle = 0f;
                return held;
            }
        }
    }
}
