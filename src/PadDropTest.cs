// PadDropTest - checks what happens when a player's controller is unplugged mid-race.
// Launched by the game as
//   ZalveZo.exe -neonTestPadDrop <folder for screenshots>
//
// Adds its own pads to the input system, one per player. Checks:
//   * a player's pad going pauses the game
//   * RESUME is refused while that pad is gone - the race can't be let run blind
//   * a different pad plugged in takes the empty seat
//   * player one's pad going pauses; that player resumes on the keyboard, and the game
//     stays resumed
//   * a player who has already finished doesn't pause the game if their pad goes
//   * a restart with only one pad stays on the menu; with both, the race goes on
//   * a spare pad is brought in by pressing a button on it
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace ZalveZo
{
    public class PadDropTest : MonoBehaviour
    {
        private static PadDropTest instance;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            var args = DevArgs.All;
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTestPadDrop")
                {
                    var go = new GameObject("PadDropTest");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<PadDropTest>();
                    instance.folder = args[i + 1];
                    Directory.CreateDirectory(instance.folder);
                    RaceManager.SplitScreen = true;
                    RaceManager.TimeTrial = false;
                    RaceManager.RecordsLocked = true;
                    TitleScreen.SetLaps(1);
                    instance.StartCoroutine(instance.Run());
                    return;
                }
        }

        private string folder;
        private int failures;

        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private void Check(string what, bool ok)
        {
            if (!ok) failures++;
            Debug.Log("[ZalveZo] TEST " + (ok ? "PASS" : "FAIL") + ": " + what);
        }

        private static IEnumerator Frames(int n)
        {
            for (var i = 0; i < n; i++) yield return null;
        }

        private IEnumerator Run()
        {
            // take out any pads already present and put in our own two by name instead
            foreach (var stray in Gamepad.all.ToArray()) InputSystem.RemoveDevice(stray);
            var padOne = InputSystem.AddDevice<Gamepad>("PadA");
            var padTwo = InputSystem.AddDevice<Gamepad>("PadB");
            yield return new WaitForSecondsRealtime(1f);

            var race = FindFirstObjectByType<RaceManager>();
            FindFirstObjectByType<TitleScreen>().StartRace(true, false);
            yield return new WaitForSecondsRealtime(0.5f);
            // an AI driver stands in for each player - a pause needs a race
            // actually being driven, not the title belt
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, -0.8f, 98);
            race.Player2.Craft.Input = new AIDriver(race.Track, 0.7f, 0.8f, 99);
            Check("player one has pad A, player two pad B",
                PlayerCraftInput.PadFor(0) == padOne && PlayerCraftInput.PadFor(1) == padTwo);

            var limit = Time.realtimeSinceStartup + 40f;
            while (race.RaceTime < 4f && Time.realtimeSinceStartup < limit) yield return null;
            var pause = FindFirstObjectByType<PauseMenu>();

            InputSystem.RemoveDevice(padTwo);
            yield return Frames(3);
            Check("player two's pad dropping pauses", PauseMenu.Paused);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("1_p2_pad_lost.png");

            // nothing to drive with - resuming now would leave player two's car without input
            pause.TestChoose(PauseMenu.Item.Resume);
            yield return Frames(3);
            Check("RESUME is refused while player two has no pad", PauseMenu.Paused);

            // a different pad coming in takes player two's seat, and the race can go on
            var padThree = InputSystem.AddDevice<Gamepad>("PadC");
            yield return Frames(3);
            Check("pad C takes player two's seat",
                PlayerCraftInput.PadFor(1) == padThree && PlayerCraftInput.PadFor(0) == padOne);

            pause.TestChoose(PauseMenu.Item.Resume);
            yield return new WaitForSecondsRealtime(0.5f);
            Check("resumed once player two has a pad", !PauseMenu.Paused);

            InputSystem.RemoveDevice(padOne);
            yield return Frames(3);
            Check("player one's pad dropping pauses", PauseMenu.Paused);
            Check("player two keeps pad C", PlayerCraftInput.PadFor(1) == padThree);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("2_p1_pad_lost.png");

            pause.TestChoose(PauseMenu.Item.Resume);
            yield return new WaitForSecondsRealtime(0.5f);
            Check("player one resumes on the keyboard and it stays resumed", !PauseMenu.Paused);

            // a pad that shows up mid-race takes player one's seat from the keyboard
            var padFour = InputSystem.AddDevice<Gamepad>("PadD");
            yield return Frames(3);
            Check("pad D takes player one's seat",
                PlayerCraftInput.PadFor(0) == padFour && PlayerCraftInput.PadFor(1) == padThree);

            // a player who has already finished losing their pad doesn't pause the game
            race.Player.Finished = true;
            InputSystem.RemoveDevice(padFour);
            yield return Frames(3);
            Check("a finished player's pad dropping doesn't pause", !PauseMenu.Paused);
            race.Player.Finished = false;

            // ...and a resume queued before the pad notices it's gone is cancelled, so it
            // doesn't sit in the buffer waiting to be replayed over a later pause
            yield return Frames(3);
            pause.TestOpen();
            pause.TestChoose(PauseMenu.Item.Resume);
            yield return Frames(3);
            padFour = InputSystem.AddDevice<Gamepad>("PadD2");
            yield return Frames(3);
            Check("pad D2 takes player one's seat", PlayerCraftInput.PadFor(0) == padFour);
            InputSystem.RemoveDevice(padFour);
            InputSystem.RemoveDevice(padThree);
            yield return Frames(3);
            Check("both pads dropping pauses", PauseMenu.Paused);

            // with both seats empty, a different pad put in fills them again, player two's first
            var padFive = InputSystem.AddDevice<Gamepad>("PadE");
            yield return Frames(3);
            Check("with both pads gone, pad E takes player two's seat",
                PlayerCraftInput.PadFor(1) == padFive && PlayerCraftInput.PadFor(0) == null);
            pause.TestChoose(PauseMenu.Item.Resume);
            yield return new WaitForSecondsRealtime(0.5f);
            Check("resumed with player one on the keyboard", !PauseMenu.Paused);
            var padSix = InputSystem.AddDevice<Gamepad>("PadF");
            yield return Frames(3);
            Check("pad F takes player one's seat",
                PlayerCraftInput.PadFor(0) == padSix && PlayerCraftInput.PadFor(1) == padFive);
            InputSystem.RemoveDevice(padFive);
            yield return Frames(3);

            // restarting with only player one's pad leaves the game on the menu, where that
            // pad goes to player two
            pause.TestChoose(PauseMenu.Item.Restart);
            yield return new WaitForSecondsRealtime(2f);
            race = FindFirstObjectByType<RaceManager>();
            Check($"restart with only player one's pad stays on the menu (phase {race.Phase})",
                race.Phase == RacePhase.Title);
            Check("at the menu, the one pad can go to player two again", PlayerCraftInput.SecondPadReady);
            FindFirstObjectByType<TitleScreen>().StartRace(true, false);
            yield return new WaitForSecondsRealtime(0.5f);
            Check("one pad: player two has pad F, player one the keyboard",
                PlayerCraftInput.PadFor(1) == padSix && PlayerCraftInput.PadFor(0) == null);

            var padSeven = InputSystem.AddDevice<Gamepad>("PadG");
            yield return Frames(3);
            Check("pad G plugged in mid-race goes to player one",
                PlayerCraftInput.PadFor(0) == padSeven && PlayerCraftInput.PadFor(1) == padSix);
            FindFirstObjectByType<PauseMenu>().TestOpen();
            yield return Frames(3);
            FindFirstObjectByType<PauseMenu>().TestChoose(PauseMenu.Item.Restart);
            yield return new WaitForSecondsRealtime(2f);
            race = FindFirstObjectByType<RaceManager>();
            Check($"the restart races (phase {race.Phase}) with player one on pad G, player two on F",
                race.Phase != RacePhase.Title && PlayerCraftInput.PadFor(0) == padSeven && PlayerCraftInput.PadFor(1) == padSix);
            yield return new WaitForSecondsRealtime(1f);
            pause = FindFirstObjectByType<PauseMenu>();

            // a pad that appears while both are already driven stays spare. Nothing notices an
            // idle spare (there's no pause and no craft behind it), so it's brought in by
            // pressing a button - which lands on the menu or the pause rather than in your car.
            var padSpare = InputSystem.AddDevice<Gamepad>("PadH");
            yield return Frames(3);
            Check("a pad plugged in with both seats filled stays spare",
                PlayerCraftInput.PadFor(0) == padSeven && PlayerCraftInput.PadFor(1) == padSix);
            InputSystem.RemoveDevice(padSix);
            yield return Frames(3);

            Check("an idle spare pad doesn't take player two's seat",
                PauseMenu.Paused && PlayerCraftInput.PadFor(1) == null);
            // the pause opens on its own when a pad drops, and the highlight is waiting on
            // RESUME - so a button pressed before looking at the screen does what's written there
            Check("the pause that opened by itself has RESUME selected", pause.Selected == PauseMenu.Item.Resume);

            var padNine = padSpare;
            InputSystem.QueueStateEvent(padNine, new GamepadState().WithButton(GamepadButton.South));
            yield return Frames(2);
            InputSystem.QueueStateEvent(padNine, new GamepadState());
            yield return Frames(3);
            Check("the spare pad, pressed, takes player two's seat",
                PlayerCraftInput.PadFor(1) == padNine && PlayerCraftInput.PadFor(0) == padSeven);
            pause.TestChoose(PauseMenu.Item.Resume);
            yield return Frames(3);
            InputSystem.RemoveDevice(padSeven);
            InputSystem.RemoveDevice(padNine);
            yield return Frames(3);

            // with both seats empty, whatever pad comes back goes to player two. Taken out and
            // put back, so it is the same device coming back.
            InputSystem.AddDevice(padSeven);
            yield return Frames(3);
            Check("player one's pad coming back with both seats empty goes to player two",
                PlayerCraftInput.PadFor(1) == padSeven && PlayerCraftInput.PadFor(0) == null);
            pause.TestChoose(PauseMenu.Item.Resume);
            yield return new WaitForSecondsRealtime(0.5f);
            Check("resumed with player one on the keyboard", !PauseMenu.Paused);

            // and the restart afterwards has to go ahead: the missing pad noticed and paused the
            // game a frame too late, after someone had already pressed the button
            pause.TestOpen();
            yield return Frames(3);
            pause.TestChoose(PauseMenu.Item.Restart);
            yield return new WaitForSecondsRealtime(2.5f);
            race = FindFirstObjectByType<RaceManager>();
            Check($"the restart after player one's pad went races (phase {race.Phase}) without pausing",
                race.Phase != RacePhase.Title && !PauseMenu.Paused);

            Debug.Log("[ZalveZo] TEST pad drop: " + (failures == 0 ? "all passed" : $"{failures} failed"));
            foreach (var left in Gamepad.all.ToArray()) InputSystem.RemoveDevice(left);
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }
}
