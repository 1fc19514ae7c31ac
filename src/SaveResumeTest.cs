using System.Collections;
using System.IO;

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Test rig for -neonTestSave &lt;folder&gt;:
    /// a race driven by autopilot, pause → Save and quit mid-race (screenshots
    /// of the menu and of the Continue menu); then Continue from the title,
    /// checking that the restored race matches the save (screenshots of the
    /// countdown and of the race under way again).
    /// </summary>
    public class SaveResumeTest : MonoBehaviour
    {
        private static SaveResumeTest instance;
        private string folder;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            // A second call while a rig is already running does nothing.
            if (instance != null) return;
            string[] args = DevArgs.All;
            // The loop stops one short of the end so args[i + 1] always exists.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestSave") continue;
                GameObject go = new GameObject("SaveResumeTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SaveResumeTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                // The test's times are never written into the scoreboard.
                RaceManager.RecordsLocked = true;
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private static RaceManager Race => FindFirstObjectByType<RaceManager>();

        /// <summary>
        /// This is applied again after Continue, because the restored race's player needs autopilot
        /// set anew.
        /// </summary>
        private static void Autopilot(RaceManager race) =>
            race.Player.Craft.Input = new AIDriver(race.Track, 1.0f, 0f, 99);

        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private static string Describe(RaceManager r) =>
            $"phase {r.Phase}, raceTime {r.RaceTime:F2}, lap {r.Player.Lap}, progress {r.Player.Progress:F1} m, pos {r.Player.Position}, " +
            $"craft at {r.Player.Craft.Body.position:F1}, boost {r.Player.Craft.BoostEnergy:F2}";

        private IEnumerator Run()
        {
            // --- a race, well under way ---
            yield return new WaitForSecondsRealtime(1.0f);
            FindFirstObjectByType<TitleScreen>().StartRace();
            yield return new WaitForSecondsRealtime(0.5f);
            Autopilot(Race);
            yield return new WaitForSecondsRealtime(20.0f);

            // --- Save and quit from the pause menu ---
            var pause = FindFirstObjectByType<PauseMenu>();
            pause.TestOpen();
            // The state is read right after the pause opens, before Save and quit can change
            // anything.
            string before = Describe(Race);
            Debug.Log($"[ZalveZo] TEST paused: {before}");
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("1_pause_menu.png");
            // These values are kept for comparison with the race that Continue restores.
            float savedTime = Race.RaceTime; float savedProgress = Race.Player.Progress; int savedLap = Race.Player.Lap;
            pause.TestChoose(PauseMenu.Item.SaveAndQuit);
            yield return new WaitForSecondsRealtime(4.0f);     // several frames of capture and deferred I/O

            // The save is checked per selected track. Time scale and audio pause are logged to
            // show what Save and quit left behind.
            Debug.Log($"[ZalveZo] TEST save file exists: {SaveGame.Exists(Tracks.Selected)}, timeScale {Time.timeScale}, audio paused {AudioListener.pause}");
            yield return Shot("2_title_continue.png");

            // --- continue it ---
            bool continued = FindFirstObjectByType<TitleScreen>().ContinueSavedRace();
            yield return new WaitForSecondsRealtime(1.2f);     // scene load, framing, countdown begins
            // The race is fetched again, since the restored race is the one to check from here on.
            var race = Race;
            Autopilot(race);
            Debug.Log($"[ZalveZo] TEST continued: {continued}; restored: {Describe(race)}");
            // Time must match within 0.01 s and progress within 3 m; the lap must match exactly.
            bool same = Mathf.Abs(race.RaceTime - savedTime) < 0.01f &&
                        Mathf.Abs(race.Player.Progress - savedProgress) < 3f && race.Player.Lap == savedLap;
            // After Continue the save should no longer exist, and "consumed" reports that.
            Debug.Log($"[ZalveZo] TEST restore matches save: {same}; save consumed: {!SaveGame.Exists(Tracks.Selected)}");
            // the cars must be standing still during the countdown, but keeping their speed
            float maxSpeed = 0f;
            // A captured speed above 1 m/s (3.6 km/h) means the saved velocities survive while the
            // cars are held still.
            foreach (var r in race.Capture().Racers) maxSpeed = Mathf.Max(maxSpeed, r.Velocity.magnitude);
            Debug.Log($"[ZalveZo] TEST countdown capture keeps speed: {maxSpeed > 1f} (max {maxSpeed * 3.6f:F0} km/h); " +
                      $"time format check: {NeonGui.FormatTime(59.9996f)}");
            yield return Shot("3_resume_countdown.png");
            yield return new WaitForSecondsRealtime(6.0f);     // racing again
            Debug.Log($"[ZalveZo] TEST after resume: {Describe(Race)}");
            yield return Shot("4_resumed_racing.png");
            yield return new WaitForSecondsRealtime(1.0f);

            Application.Quit();
        }
    }
}
