/*
 * Drives a scripted split-screen race and records what each stage looks like, both as screenshots
 * and as log lines. StartIfRequested sets the static race flags and starts Run before any race
 * begins, and the DontDestroyOnLoad object keeps that coroutine alive across scene loads. Run
 * works on real-time waits and polls RaceManager state, with a time cap on each wait. LogCameras
 * is called at four stages so the logs can be lined up with the pictures. Stalled is swapped in as
 * one seat's input once the other seat has finished.
 */
using System.Collections;
using System.IO;

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Test rig for -neonTestSplit &lt;folder&gt;: a one-lap split-screen race
    /// with both seats on autopilot at different paces.
    /// Screenshots:
    ///   - countdown and racing: both viewports;
    ///   - paused: both panes under the pause menu;
    ///   - first home: in cockpit view, then paused;
    ///   - after the race: the banner and the results.
    /// Cameras, rain layers, the split state and the sky are logged at each
    /// stage, with the field, the first home and the final positions.
    /// </summary>
    public class SplitTest : MonoBehaviour
    {
        /// <summary>
        /// Set once a flag is found, so a second call does nothing and Running stays true for the
        /// rest of the run.
        /// </summary>
        private static SplitTest instance;
        private string folder;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            // The loop stops one short of the end so args[i + 1] always exists; a trailing
            // -neonTestSplit with no folder after it starts nothing.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestSplit") continue;
                GameObject go = new GameObject("SplitTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SplitTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                // These statics are set before Run calls StartRace, so that race is built as one
                // split-screen lap with records locked.
                RaceManager.SplitScreen = true;
                RaceManager.TimeTrial = false;
                RaceManager.RecordsLocked = true;
                TitleScreen.SetLaps(1);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private IEnumerator Shot(string name)
        {
            // Waiting for end of frame means the capture holds the fully rendered frame; the extra
            // yield gives that frame time to finish before the next step.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private static void LogCameras(string when)
        {
            foreach (var cam in Camera.allCameras)
            {
                // Each mask is tested bit by bit, for example bit 30 set means the camera draws
                // player two's layer; 1 << 31 is the sign bit, but the & test still works.
                Debug.Log($"[ZalveZo] TEST {when}: camera {cam.name} rect {cam.rect} at {cam.transform.position} fov {cam.fieldOfView:F1} aspect {cam.aspect:F2} near {cam.nearClipPlane:F2}" +
                          $" draws player one's layer {(cam.cullingMask & (1 << 29)) != 0}, player two's {(cam.cullingMask & (1 << 30)) != 0}, the DRIVERS stage's {(cam.cullingMask & (1 << 31)) != 0}");
            }
            foreach (var rain in FindObjectsByType<RainSystem>(FindObjectsSortMode.None))
            {
                Debug.Log($"[ZalveZo] TEST {when}: {rain.name}'s rain on layers " +
                          string.Join(", ", System.Array.ConvertAll(rain.GetComponentsInChildren<ParticleSystem>(true),
                              p => $"{p.name} {p.gameObject.layer}")));
            }
            Debug.Log($"[ZalveZo] TEST {when}: split {SplitScreen.Active}");
            foreach (var sky in FindObjectsByType<SpaceSky>(FindObjectsSortMode.None))
                Debug.Log($"[ZalveZo] TEST {when}: {sky.name} at {sky.transform.position} (layer {sky.gameObject.layer})");
        }

        private IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1.0f);

            var race = FindFirstObjectByType<RaceManager>();
            // Logged before StartRace, so this shows the field as it stands on the title screen.
            Debug.Log($"[ZalveZo] TEST field: {string.Join(", ", race.Racers.ConvertAll(r => $"{r.Craft.DisplayName} (seat {r.Seat}, {r.Progress:F0} m, lateral {r.Lateral:F1})"))}");
            LogCameras("title");

            FindFirstObjectByType<TitleScreen>().StartRace();
            yield return new WaitForSecondsRealtime(0.5f);
            // both seats on autopilot, at different paces and starting lanes
            race.Player.Craft.Input = new AIDriver(race.Track, 1.0f, -0.8f, 98);
            race.Player2.Craft.Input = new AIDriver(race.Track, 0.7f, 0.8f, 99);
            yield return new WaitForSecondsRealtime(2.0f);
            LogCameras("countdown");
            yield return Shot("1_countdown.png");

            // Waits for 12 s of race time, but gives up after 40 real seconds so a stuck race
            // cannot hang the rig.
            float limit = Time.realtimeSinceStartup + 40f;
            while (race.RaceTime < 12f && Time.realtimeSinceStartup < limit) yield return null;
            LogCameras("racing");
            yield return Shot("2_racing.png");                // both viewports

            var pause = FindFirstObjectByType<PauseMenu>();
            pause.TestOpen();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("3_paused.png");
            // Resumes the race before the finish wait below.
            pause.TestChoose(PauseMenu.Item.Resume);

            // first home: the other seat is stalled so it cannot finish
            limit = Time.realtimeSinceStartup + 240f;
            while (!race.Player.Finished && !race.Player2.Finished && Time.realtimeSinceStartup < limit) yield return null;
            // If both seats finished in the same frame, player one counts as first home.
            var home = race.Player.Finished ? race.Player : race.Player2;
            Debug.Log($"[ZalveZo] TEST first home: {home.Craft.DisplayName} P{home.Position} at {race.RaceTime:F1} s, deadline {race.SecondPlayerDeadline:F1}, phase {race.Phase}");
            // 1 - Seat swaps the seats: 0 gives 1, 1 gives 0.
            var survivor = race.Seat(1 - home.Seat);
            if (!survivor.Finished) survivor.Craft.Input = new Stalled();

            // the first home's view switches to the cockpit
            var savedView = GameSettings.Current.RaceCamera;
            if (home.Seat == 0) { GameSettings.Current.RaceCamera = RaceView.Cockpit; }
            else { ChaseCamera.SecondView = RaceView.Cockpit; }
            yield return new WaitForSecondsRealtime(1.5f);
            Camera homeCamera = home.Seat == 0 ? Camera.main : SplitScreen.Second;
            float homeDistance = Vector3.Distance(homeCamera.transform.position, home.Craft.transform.position);
            // Under 4 m between camera and craft is taken as the cockpit view; a chase camera is
            // expected to sit further back.
            Debug.Log($"[ZalveZo] TEST first home's camera is {homeDistance:F1} m from their craft ({(homeDistance < 4f ? "PASS: cockpit" : "FAIL: not the cockpit")})");
            yield return Shot("4_first_home.png");
            pause.TestOpen();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("4b_first_home_paused.png");
            pause.TestChoose(PauseMenu.Item.Resume);

            GameSettings.Current.RaceCamera = savedView;
            // SecondView is reset to Chase rather than to a saved value.
            ChaseCamera.SecondView = RaceView.Chase;
            // A 60 s cap on waiting for the Finished phase.
            limit = Time.realtimeSinceStartup + 60f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < limit) yield return null;
            var one = race.Player;
            var two = race.Player2;
            Debug.Log($"[ZalveZo] TEST race over at {race.RaceTime:F1} s: P1 {one.Position} {(one.FinishEstimated ? "est " : "")}{one.FinishTime:F2}, " +
                      $"P2 {two.Position} {(two.FinishEstimated ? "est " : "")}{two.FinishTime:F2}");
            yield return new WaitForSecondsRealtime(1.0f);
            LogCameras("results");
            yield return Shot("5_banner.png");
            yield return new WaitForSecondsRealtime(3.0f);
            yield return Shot("6_results.png");
            yield return new WaitForSecondsRealtime(0.5f);

            Application.Quit();
        }

        private class Stalled : ICraftInput
        {
            /// <summary>
            /// Full brake with every other control left at its default, so the craft stops and
            /// cannot finish.
            /// </summary>
            public CraftControls Read(HoverCraft craft) => new CraftControls { Brake = 1f };
        }
    }
}
