using System.Collections;
using System.IO;

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Test rig for -neonTestResults &lt;folder&gt;: after a normal autopilot race
    /// it photographs the results banner (as it appears, while the cars coast
    /// and once every car is in), prints the classification, then Race again,
    /// then quits.  Screenshots tell us how the UI renders, which code
    /// re-reading cannot.
    /// </summary>
    public class ResultsTest : MonoBehaviour
    {
        private static ResultsTest instance;
        private string folder;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            // A second call while a rig is already running does nothing, so only one rig ever
            // runs.
            if (instance != null) return;
            string[] args = DevArgs.All;
            // The loop stops one short of the end so args[i + 1] always exists; a trailing
            // -neonTestResults with no folder is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestResults") continue;
                GameObject go = new GameObject("ResultsTest");
                // Kept across scene loads so the rig and its coroutine outlive the title and race
                // scenes.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ResultsTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                RaceManager.RecordsLocked = true;     // never write the test's times into the scoreboard
                TitleScreen.SetLaps(1);               // a quick race
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Looked up on every use rather than cached, so a RaceManager that has been replaced is
        /// still found; the Race again step relies on this.
        /// </summary>
        private static RaceManager Race => FindFirstObjectByType<RaceManager>();

        private IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame means the capture holds the fully rendered frame,
            // UI included.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            // One more frame before the caller moves on, so the capture is taken before anything
            // else changes.
            yield return null;
        }

        private IEnumerator Run()
        {
            // Load, let the scene warm up, then race with autopilot so the
            // banner appears at a real finish.
            yield return new WaitForSecondsRealtime(1.0f);
            FindFirstObjectByType<TitleScreen>().StartRace();
            yield return new WaitForSecondsRealtime(0.5f);
            var race = Race;
            // Autopilot replaces the player's input, so the race finishes without anyone at the
            // controls.
            race.Player.Craft.Input = new AIDriver(race.Track, 1.0f, 0f, 99);

            // The 120 s real-time cap stops a stuck race from hanging the rig; on timeout the log
            // below reports a phase other than Finished.
            float limit = Time.realtimeSinceStartup + 120f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < limit)
                yield return null;
            Debug.Log($"[ZalveZo] TEST finished: phase {race.Phase}, P{race.Player.Position}, time {race.Player.FinishTime:F3}");

            // 1) the banner shortly after it appears
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("1_finish_banner.png");

            // 2) 4 s after the finish: cars still coasting
            yield return new WaitForSecondsRealtime(3.0f);
            // Speed × 3.6 turns m/s into km/h, e.g. 50 m/s → 180 km/h.
            Debug.Log($"[ZalveZo] TEST player speed 4s after finish: {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
            yield return Shot("2_results_live.png");

            // 3) once every car has rolled in
            yield return new WaitForSecondsRealtime(18.0f);
            // By now 22 s have passed since the finish (1 + 3 + 18). Unfinished cars show as
            // "running", and estimated times are tagged "est".
            string standings = "";
            foreach (var r in race.Standings)
                standings += $" [{r.Position}. {r.Craft.DisplayName} " +
                             $"{(r.Finished ? r.FinishTime.ToString("F3") : "running")}{(r.FinishEstimated ? " est" : "")}]";
            Debug.Log($"[ZalveZo] TEST results:{standings}; " +
                      $"player speed {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
            yield return Shot("3_results_final.png");

            // 4) Race again, and whether the flyover plays
            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.RaceAgain);
            yield return new WaitForSecondsRealtime(2.5f);
            // Race is looked up again here, so these values come from whichever RaceManager exists
            // after Race again.
            Debug.Log($"[ZalveZo] TEST after race again: phase {Race.Phase}, laps {Race.Laps}, " +
                      $"raceTime {Race.RaceTime:F2}, flyover {(DroneCamera.Sweeping ? "playing" : "not playing")}");
            yield return Shot("4_race_again.png");
            yield return new WaitForSecondsRealtime(1.0f);

            Application.Quit();
        }
    }
}
