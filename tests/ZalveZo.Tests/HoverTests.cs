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
                Keys.Hold("UpArrow", 12f);
                for (int i = 0; i < 600 && race.Phase == RacePhase.Countdown; i++) Host.Frame();
                Assert.Equal(RacePhase.Racing, race.Phase);

                // Five and a half seconds of racing down the opening avenue, measured every frame
                int track = LayerMask.GetMask("Track");
                float startProgress = race.Player.Progress;
                float lowest = float.MaxValue, highest = float.MinValue, deckLow = float.MaxValue, deckHigh = float.MinValue, tilt = 0f;
                var clock = Stopwatch.StartNew();
                const int frames = 330;
                for (int i = 0; i < frames; i++)
                {
                    Host.Frame();
                    Assert.True(craft.Grounded, $"not grounded {i} frames into the race at {craft.transform.position}");
                    Vector3 at = craft.transform.position;
                    Assert.True(Physics.Raycast(at, -craft.transform.up, out RaycastHit deck, 10f, track), $"no deck under the craft at {at}");
                    lowest = Mathf.Min(lowest, deck.distance);
                    highest = Mathf.Max(highest, deck.distance);
                    deckLow = Mathf.Min(deckLow, deck.point.y);
                    deckHigh = Mathf.Max(deckHigh, deck.point.y);
                    tilt = Mathf.Max(tilt, Vector3.Angle(craft.transform.up, deck.normal));
                }
                double fps = frames / clock.Elapsed.TotalSeconds;
                float travelled = race.Player.Progress - startProgress;
                output.WriteLine($"height {lowest:F2}..{highest:F2} m (HoverHeight {craft.HoverHeight}), deck y {deckLow:F2}..{deckHigh:F2} m, " +
                                 $"tilt off the deck up to {tilt:F1} deg, {travelled:F0} m in 5.5 s, {craft.ForwardSpeed:F0} m/s, " +
                                 $"{race.Racers.Count} craft at {fps:F0} frames a second");

                Assert.InRange(lowest, craft.HoverHeight - 0.5f, craft.HoverHeight + 0.5f);
                Assert.InRange(highest, craft.HoverHeight - 0.5f, craft.HoverHeight + 0.5f);
                Assert.True(deckHigh - deckLow > 0.25f, $"the deck under the craft only varied {deckHigh - deckLow:F2} m");
                Assert.True(highest - lowest < 0.1f, $"the craft's height varied {highest - lowest:F2} m over the deck");
                Assert.True(tilt < 5f, $"the craft tilted {tilt:F1} degrees off the deck");
                Assert.True(travelled > 250f, $"the craft went only {travelled:F0} m along the track");
                Assert.True(fps > 30, $"a race of {race.Racers.Count} ran at {fps:F0} frames a second");
            }
            finally
            {
                Host.Reset();
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
