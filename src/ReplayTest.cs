// ReplayTest - records a short race, plays the replay back, and takes screenshots of it from
// every viewpoint, so the Race Replay can be checked without watching it through.
//
// Launched by the game as
//   ZalveZo.exe -neonTestReplay <folder for the screenshots>
//
// Checks: the replay opening and the race not restarting behind it, the side view following
// the craft, the sky and ground being swapped, switching views mid-replay, closing without
// moving the player's car, saving and loading the replay, the video, and the replay library.
using System.Collections;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    public class ReplayTest : MonoBehaviour
    {
        private static ReplayTest instance;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            var args = DevArgs.All;
            // Same bounds as in the photo test, so the folder after the flag is always present.
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTestReplay")
                {
                    var go = new GameObject("ReplayTest");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<ReplayTest>();
                    instance.folder = args[i + 1];
                    Directory.CreateDirectory(instance.folder);
                    RaceManager.RecordsLocked = true;
                    // One lap keeps the race short enough to finish inside the 150 s wait below.
                    TitleScreen.SetLaps(1);
                    instance.StartCoroutine(instance.Run());
                    return;
                }
        }

        private string folder;

        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            FindFirstObjectByType<TitleScreen>().StartRace(true, false);
            yield return new WaitForSecondsRealtime(0.5f);

            // the title belt is not a racer; an AI driver stands in for the player
            var race = FindFirstObjectByType<RaceManager>();
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);

            // Capped at 150 s of real time; if the race has not finished by then, the test goes on
            // regardless.
            var limit = Time.realtimeSinceStartup + 150f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < limit) yield return null;
            yield return new WaitForSecondsRealtime(5f);

            // Every craft's position is taken before the replay opens, to compare against after it
            // closes.
            var before = new Vector3[race.Racers.Count];
            for (var i = 0; i < before.Length; i++) before[i] = race.Racers[i].Craft.transform.position;

            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.Replay);
            var viewer = FindFirstObjectByType<ReplayViewer>();
            Debug.Log($"[ZalveZo] TEST replay open {ReplayViewer.IsOpen}, {viewer.Length:F1} s recorded");

            yield return new WaitForSecondsRealtime(2.5f);
            yield return Shot("1_side_start.png");

            // Seeks to 45% of the recording, so 27 s into a 60 s replay.
            viewer.TestSeek(viewer.Length * 0.45f);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("2_side_mid.png");

            viewer.TestView(1);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("3_chase.png");

            viewer.TestView(2);
            yield return new WaitForSecondsRealtime(2f);
            yield return Shot("4_trackside.png");

            viewer.TestView(3);          // cockpit
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("4b_cockpit.png");
            // Back to view 0 so the late shot below is taken from the side view again.
            viewer.TestView(0);

            viewer.TestSeek(viewer.Length * 0.75f);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("5_side_late.png");

            // swapped round for a shot, then swapped back
            viewer.TestSwap();
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("5b_sky_swapped.png");
            // The second swap restores the sky and ground before closing.
            viewer.TestSwap();

            // closing must leave every craft where it was - a test viewing mode must not steal
            // the player's race
            viewer.TestClose();
            // The largest distance any one craft moved; 0 means none moved.
            var drift = 0f;
            for (var i = 0; i < before.Length; i++)
                drift = Mathf.Max(drift, Vector3.Distance(before[i], race.Racers[i].Craft.transform.position));
            Debug.Log($"[ZalveZo] TEST replay closed; craft at most {drift:F2} m from where they were");

            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"[ZalveZo] TEST replay still open: {ReplayViewer.IsOpen}, race frozen: {race.Frozen}");
            yield return Shot("6_results_again.png");

            // the replay is the race itself: what got recorded decodes back to the same poses,
            // and to a file that can be written to disk and loaded again
            var recorder = FindFirstObjectByType<ReplayRecorder>();
            var live = recorder.Finished();
            var path = Path.Combine(folder, "test.nrreplay");
            live.Save(path);
            var loaded = ReplayData.Load(path);
            // Both are sampled at the same time, half the live length, so any difference comes
            // from saving and loading.
            var whole = live.Sample(0, live.Length * 0.5f);
            var saved = loaded.Sample(0, live.Length * 0.5f);
            // Sizes use integer division, so a file under 1 KB shows as 0 KB.
            Debug.Log($"[ZalveZo] TEST file {new FileInfo(path).Length / 1024} KB, {loaded.Times.Count}/{live.Times.Count} samples, {loaded.Frames.Count} racers, " +
                      $"track {loaded.Info.Track}, place {loaded.Info.Place} of {loaded.Info.Field}, " +
                      $"mid-race pose off by {Vector3.Distance(whole.Position, saved.Position):F4} m");

            // the video: the same playback, recorded to a file instead of watched
            ReplayExporter.FolderOverride = folder;
            // The current audio settings are kept here and restored after the video, with mono
            // used while it records.
            var audioConfig = AudioSettings.GetConfiguration();
            var quiet = audioConfig;
            quiet.speakerMode = AudioSpeakerMode.Mono;
            AudioSettings.Reset(quiet);
            // The limit is lowered for the test video; the value set after the wait puts it back.
            AviWriter.Limit = 40_000_000;
            // The replay was closed above, so it is opened again from the results screen.
            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.Replay);
            yield return new WaitForSecondsRealtime(0.5f);
            viewer.TestVideo();
            yield return new WaitForSecondsRealtime(5f);
            // Waits at most the replay length plus 20 s, so 80 s for a 60 s replay, on top of the
            // 5 s above.
            var workUntil = Time.realtimeSinceStartup + viewer.Length + 20f;
            while (viewer.MakingVideo && Time.realtimeSinceStartup < workUntil) yield return null;
            var file = viewer.LastVideo;
            AviWriter.Limit = 1_900_000_000;
            AudioSettings.Reset(audioConfig);
            // Logs MISSING when no path was reported or the file is not on disk.
            Debug.Log($"[ZalveZo] TEST video {(file != null && File.Exists(file) ? $"{Path.GetFileName(file)}, {new FileInfo(file).Length / (1024 * 1024)} MB" : "MISSING")}");
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("8_after_video.png");
            viewer.TestClose();

            // watching a saved file, then back at the title
            yield return new WaitForSecondsRealtime(0.5f);
            ReplayLibrary.TestWatch(loaded);
            yield return new WaitForSecondsRealtime(6f);
            // The viewer is looked up again after TestWatch instead of reusing viewer.
            var saved2 = FindFirstObjectByType<ReplayViewer>();
            Debug.Log($"[ZalveZo] TEST saved replay open {ReplayViewer.IsOpen}, title menu {(FindFirstObjectByType<TitleScreen>().enabled ? "showing" : "hidden")}");
            yield return Shot("9_saved_replay.png");
            saved2.TestClose();
            yield return new WaitForSecondsRealtime(5f);
            Debug.Log($"[ZalveZo] TEST back at the title: menu {(FindFirstObjectByType<TitleScreen>().enabled ? "showing" : "hidden")}, pending {ReplayLibrary.Pending != null}");

            // the library page: the last race and two replays saved for good, on older dates
            ReplayLibrary.FolderOverride = Path.Combine(folder, "replays");
            loaded.Save(ReplayLibrary.LastPath);
            // loaded is changed in place: the first copy is dated 1 day back, the second 3 days
            // back with place 1, so the two copies differ.
            loaded.Info.WhenUtc -= System.TimeSpan.FromDays(1).Ticks;
            ReplayLibrary.SaveForGood(loaded);
            loaded.Info.WhenUtc -= System.TimeSpan.FromDays(2).Ticks;
            loaded.Info.Place = 1;
            ReplayLibrary.SaveForGood(loaded);
            Debug.Log($"[ZalveZo] TEST replays listed: {ReplayLibrary.List().Count}");
            FindFirstObjectByType<ReplayBrowser>().Open();
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("10_replays_page.png");

            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }
}
