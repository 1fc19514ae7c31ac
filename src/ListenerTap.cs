/*
 * Development test runners that are started by command-line flags, plus two helpers: an audio tap
 * that writes WAV files and a steering input that follows one road edge. Each runner's
 * StartIfRequested looks for its flag in DevArgs.All and creates a GameObject that survives scene
 * loads. That object runs a coroutine which drives the title screen and the race through their
 * test hooks. The coroutine writes "[ZalveZo] TEST" log lines, saves screenshots into the folder
 * given after the flag, and finally quits the application. Most runners keep a static instance so
 * that a second call starts nothing. Several runners also change process-wide settings before
 * their coroutine starts: record locking, the lap count and the race camera preference.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    // Records whatever the game sends to the speakers and writes it to a WAV.
    public class ListenerTap : MonoBehaviour
    {
        /// <summary>
        /// Interleaved samples in the order Unity hands them over. Writers lock on the list itself
        /// because OnAudioFilterRead runs on Unity's audio thread. Anything that reads the list
        /// while recording is on should take the same lock.
        /// </summary>
        public readonly List<float> Samples = new List<float>();
        /// <summary>
        /// Volatile, so a value set on the main thread is seen by the audio thread. Setting it
        /// false stops further appends and keeps the samples already gathered.
        /// </summary>
        public volatile bool Recording = true;
        /// <summary>
        /// Overwritten by every audio buffer. It stays 2 until the first buffer arrives.
        /// </summary>
        public int Channels = 2;

        /// <summary>
        /// The buffer is copied into Samples and left unmodified, so recording does not change what
        /// is heard.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!Recording) return;
            Channels = channels;
            lock (Samples) Samples.AddRange(data);
        }

        /// <summary>
        /// Writes a 44-byte PCM header and then one 16-bit little-endian value per float. The
        /// sample rate is read from the current output rate, so the file only plays at the right
        /// speed if that rate has not changed since recording.
        /// </summary>
        public static void WriteWav(string path, List<float> samples, int channels)
        {
            int rate = AudioSettings.outputSampleRate;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Two bytes per sample. One second of stereo at 48000 Hz is 96000 samples, which
                // gives 192000 bytes.
                int dataSize = samples.Count * 2;
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: the remaining 36 header bytes
                // plus the data.
                writer.Write(36 + dataSize);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                // A 16-byte fmt chunk with format code 1 is plain integer PCM.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                // Byte rate and block align for 16-bit frames. Stereo at 48000 Hz gives 192000
                // bytes per second and 4 bytes per frame.
                writer.Write(rate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);
                foreach (float s in samples)
                {
                    // Clamping first makes out-of-range floats saturate instead of wrapping in the
                    // short cast. 1 maps to 32767 and -1 to -32767, and the cast truncates toward
                    // zero, so 0.5 becomes 16383.
                    short value = (short)(Mathf.Clamp(s, -1f, 1f) * 32767f);
                    writer.Write(value);
                }
            }
        }
    }

    // -neonTestBrowse [folder]: walks the track list in the menu, captures it, then races the first
    // track, so everything an operator can switch to has been seen.
    public class BrowseTest : MonoBehaviour
    {
        /// <summary>
        /// Unity's null check on a destroyed component makes Running turn false once the runner's
        /// object is gone.
        /// </summary>
        static BrowseTest instance;
        public static bool Running => instance != null;
        string folder;

        /// <summary>
        /// The loop stops one argument short of the end, so the flag counts only when something
        /// follows it. That next argument is used as the folder as it stands, even if it begins
        /// with "-".
        /// </summary>
        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-neonTestBrowse") continue;
                var go = new GameObject("BrowseTest");
                // Keeps the runner and its coroutine alive when the title or race scene is
                // reloaded.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<BrowseTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Reports the first playing AudioSource on the music object, with its clip and playback
        /// time. The instance ID shows in the log whether the music object has been replaced
        /// between steps.
        /// </summary>
        static string MusicState()
        {
            var player = FindFirstObjectByType<GameMusic>();
            if (player == null) return "no music player";
            foreach (AudioSource s in player.GetComponents<AudioSource>())
                if (s.isPlaying) return $"music playing {s.clip.name} at {s.time:F1}s (player {player.GetInstanceID()})";
            return $"music silent (player {player.GetInstanceID()})";
        }

        System.Collections.IEnumerator Run()
        {
            // Every wait is in real time, so the steps still advance if the game changes
            // Time.timeScale.
            yield return new WaitForSecondsRealtime(3f);
            var title = FindFirstObjectByType<TitleScreen>();
            title.TestMode(0);
            yield return new WaitForSecondsRealtime(0.5f);
            // The world shown before browsing begins. Each step compares against it and logs
            // RELOADED when browsing has swapped the RaceManager's track.
            TrackDef world = FindFirstObjectByType<RaceManager>().Def;

            // One step per entry in Tracks.All, so a full pass shows each track once.
            for (int step = 0; step < Tracks.All.Length; step++)
            {
                title = FindFirstObjectByType<TitleScreen>();
                TrackDef shown = title.BrowsedTrack;
                var race = FindFirstObjectByType<RaceManager>();
                Debug.Log($"[ZalveZo] TEST browse {step}: {shown.Name}, locked {!Progression.IsUnlocked(shown)}, " +
                    $"world {race.Def.Name}{(race.Def == world ? "" : " (RELOADED)")}, {MusicState()}");
                // Waiting for the end of the frame means the capture holds the fully rendered
                // frame for this step.
                yield return new WaitForEndOfFrame();
                // A two-digit step number keeps the files sorted in browse order, for example
                // track07_<id>.png.
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"track{step:00}_{shown.Id}.png"));
                TrackDef[] set = Tracks.InSet(shown.Set);
                // At the last track of its set the runner moves on to the next series; anywhere
                // else it moves on to the next track in the set.
                if (shown == set[^1]) title.TestSeries(+1); else title.TestBrowse(+1);
                yield return new WaitForSecondsRealtime(0.7f);
            }

            // The Start screen focuses Start with the glow on, so it can be seen what Enter will do.
            FindFirstObjectByType<TitleScreen>().TestFocusStart();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "start_focused.png"));

            // Challenges: compare a track against your own times and a rival's, and pick it right there.
            yield return new WaitForSecondsRealtime(0.3f);
            FindFirstObjectByType<TitleScreen>().TestCompare();
            yield return new WaitForSecondsRealtime(1f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "compare.png"));

            // A Series shows five games along one route: the off-road one opens hanging from stone
            // arches, the space one above the city.
            yield return new WaitForSecondsRealtime(0.5f);
            FindFirstObjectByType<TrackGallery>().TestShowSet(TrackSet.OffRoad);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "compare_offroad.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            FindFirstObjectByType<TrackGallery>().TestShowSet(TrackSet.Space);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "compare_space.png"));

            // Pick a track: the card glows, and the background switches to that track's world.
            // -neonBrowsePick <trackId> picks a specific track (e.g. monument_valley).
            var gallery = FindFirstObjectByType<TrackGallery>();
            // Looks up the id given after -neonBrowsePick. If the flag is missing, is the last
            // argument, or names no track, Array.Find or the guard leaves pick null.
            int pickArg = System.Array.IndexOf(DevArgs.All, "-neonBrowsePick");
            TrackDef pick = pickArg >= 0 && pickArg + 1 < DevArgs.All.Length
                ? System.Array.Find(Tracks.All, t => t.Id == DevArgs.All[pickArg + 1]) : null;
            // Without a usable pick, the runner chooses the first unlocked track other than the
            // starting world, so the background really has to switch.
            gallery.TestPick(pick ?? System.Array.Find(Tracks.All, t => t != world && Progression.IsUnlocked(t)));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "picked.png"));

            // Pressing Start must open right away, with the flyover reaching the new track on screen.
            FindFirstObjectByType<TitleScreen>().TestStart();
            yield return new WaitForSecondsRealtime(0.05f); // let the tweens run, so the capture shows where the ink is going
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "switching.png"));

            // Wait for it to actually start, then press Enter the moment the flyover begins. It should
            // skip straight to the countdown instead of making you watch 12 seconds you wanted gone.
            float waitFrom = Time.realtimeSinceStartup;
            // Waits at most 10 s of real time for the flyover. The Enter press below is sent
            // whether or not it has started.
            while (!DroneCamera.Sweeping && Time.realtimeSinceStartup - waitFrom < 10f)
                yield return null;
            var keys = UnityEngine.InputSystem.Keyboard.current;
            if (keys != null)
            {
                // An Enter-down state, then one frame later an all-keys-up state, gives the input
                // system a press and a release on successive updates. Without a keyboard device
                // the skip check is left out entirely.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keys,
                    new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Enter));
                yield return null;
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keys,
                    new UnityEngine.InputSystem.LowLevel.KeyboardState());
                yield return new WaitForSecondsRealtime(1f);
                Debug.Log($"[ZalveZo] TEST a press as the flyover starts: flyover {(DroneCamera.Sweeping ? "still playing" : "SKIPPED")}");
            }

            // 16 captures about 0.5 s apart cover roughly 8 s. The logged offset is (frame+1)*0.5,
            // so frame 3 logs +2.0s. The null-conditional operators leave blanks if no RaceManager
            // is found during a reload.
            for (int frame = 0; frame < 16; frame++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                var race = FindFirstObjectByType<RaceManager>();
                Debug.Log($"[ZalveZo] TEST start +{(frame + 1) * 0.5f:F1}s: world {race?.Def.Name}, phase {race?.Phase}, flyover {(DroneCamera.Sweeping ? "playing" : "not playing")}");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"start_{frame:00}.png"));
            }
            Debug.Log($"[ZalveZo] TEST after start: world {FindFirstObjectByType<RaceManager>().Def.Name}, flyover {(DroneCamera.Sweeping ? "playing" : "not playing")}");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "flyover.png"));
            // Eight more seconds, then the final world and race phase are logged and captured.
            yield return new WaitForSecondsRealtime(8f);
            var raceNow = FindFirstObjectByType<RaceManager>();
            Debug.Log($"[ZalveZo] TEST started: world {raceNow.Def.Name}, phase {raceNow.Phase}");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, "started.png"));
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }

    // The development flags the test runners read.
    public static class DevArgs
    {
        /// <summary>
        /// Read once when the class is first used. Index 0 holds the program path, not a flag.
        /// </summary>
        public static readonly string[] All = System.Environment.GetCommandLineArgs();
        /// <summary>
        /// An exact, case-sensitive match against any argument.
        /// </summary>
        public static bool Has(string name) => System.Array.IndexOf(All, name) >= 0;

        // The value after a flag, or null when it is missing or is itself a flag.
        public static string Value(string name)
        {
            int i = System.Array.IndexOf(All, name);
            // With "-x out", Value("-x") returns "out". With "-x -y" it returns null, and a
            // negative number such as "-5" after a flag is also treated as a flag.
            if (i < 0 || i + 1 >= All.Length || All[i + 1].StartsWith("-")) return null;
            return All[i + 1];
        }
    }

    // -neonTestDrone [folder]: the drone view. Title flyover, the sweep walking the grid, the race
    // from standing still, then the same race from the chase view and the cockpit and back again.
    public class DroneTest : MonoBehaviour
    {
        static DroneTest instance;
        public static bool Running => instance != null;
        string folder;
        /// <summary>
        /// The player's camera preference before the test. It is restored at the end and in
        /// OnDestroy.
        /// </summary>
        RaceView savedView;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-neonTestDrone") continue;
                var go = new GameObject("DroneTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<DroneTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                // Set before the coroutine starts, so the first race built afterwards already sees
                // them.
                RaceManager.RecordsLocked = true;
                TitleScreen.SetLaps(1);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Captures at the end of the frame and then waits one more frame. Callers yield this
        /// coroutine, so each capture finishes before the caller's next step.
        /// </summary>
        System.Collections.IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, name));
            yield return null;
        }

        /// <summary>
        /// Height is the drone's offset along the track frame's up vector, and distance is the full
        /// offset. ForwardSpeed times 3.6 turns m/s into km/h, so 50 m/s logs as 180.
        /// </summary>
        void LogDrone(RaceManager race, string when)
        {
            Transform drone = Camera.main.transform;
            Transform craft = race.Player.Craft.transform;
            TrackFrame frame = race.Track[race.Player.Index];
            Vector3 off = drone.position - craft.position;
            Debug.Log($"[ZalveZo] TEST drone {when}: {frame.Zone} at {race.Player.Progress:F0} m, height {Vector3.Dot(off, frame.Up):F1} m, " +
                $"distance {off.magnitude:F1} m, speed {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
        }

        System.Collections.IEnumerator Run()
        {
            // Saved before any step changes the preference.
            savedView = GameSettings.Current.RaceCamera;
            yield return new WaitForSecondsRealtime(2f);

            var title = FindFirstObjectByType<TitleScreen>();
            var race = FindFirstObjectByType<RaceManager>();

            // 1. The flyover under the title: movement, and the menu still clear of it.
            title.TestDroneRun();
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("1_title_run.png");
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("2_title_run_later.png");

            // 2. The race runs on the drone view. Everything sits still while the grid is toured.
            GameSettings.Current.RaceCamera = RaceView.Drone;
            title.StartRace(instant: false, flyover: false);
            yield return new WaitForSecondsRealtime(0.85f);
            for (int i = 0; i < 3; i++)
            {
                yield return Shot($"3_sweep_{i}.png");
                yield return new WaitForSecondsRealtime(1f);
            }
            while (race.Phase == RacePhase.Title) yield return null;
            Debug.Log($"[ZalveZo] TEST sweep done: phase {race.Phase}");
            yield return Shot("4_countdown.png");

            // 3. It flies on with the rival from a standing start, and both views get photographed.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f);
            while (race.Phase == RacePhase.Countdown) yield return null;
            float start = Time.realtimeSinceStartup;
            // A 150 s cap ends the loop even if the race never leaves the Racing phase.
            float limit = start + 150f;
            int shots = 0;
            bool switched = false;
            bool back = false;
            int cockpitShots = 0;
            while (race.Phase == RacePhase.Racing && Time.realtimeSinceStartup < limit)
            {
                yield return new WaitForSecondsRealtime(1f);
                float t = Time.realtimeSinceStartup - start;
                LogDrone(race, $"{t:F0}s");
                // Drone shots are due at 3, 9, 15, 21, 27 and 33 s, six at most. The loop ticks
                // once a second plus capture time, so each shot lands on the first tick at or
                // after its due time.
                if (t >= 3 + shots * 6f && shots < 6)
                {
                    yield return Shot($"5_race_drone_{shots}.png");
                    shots++;
                }
                // Change the preference while the race runs. The race must not restart.
                if (!switched && t >= 12f)
                {
                    switched = true;
                    GameSettings.Current.RaceCamera = RaceView.Chase;
                }
                // Fires on every tick from 13 s until the chase shot, and each tick overwrites the
                // same file.
                if (switched && !back && t >= 13f) yield return Shot("6_switching_to_chase.png");
                // At 15 s the chase view is captured and the preference moves on to the cockpit.
                if (switched && !back && t >= 15f)
                {
                    yield return Shot("7_chase.png");
                    back = true;
                    GameSettings.Current.RaceCamera = RaceView.Cockpit;
                }
                // ...and again, into the cockpit, then back to the drone.
                if (back && t >= 17f && cockpitShots < 4 && t >= 17f + cockpitShots * 5f)
                {
                    yield return Shot($"7b_cockpit_{cockpitShots}.png");
                    cockpitShots++;
                }
                // The counter is pushed to 5 after the fourth shot, so the switch back to the
                // drone happens exactly once.
                if (cockpitShots == 4) { cockpitShots++; GameSettings.Current.RaceCamera = RaceView.Drone; }
            }
            Debug.Log($"[ZalveZo] TEST race over: phase {race.Phase}, P{race.Player.Position}");

            // 4. The last car over the line, and what happens back under the title.
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("8_finish_orbit_1s.png");
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("9_finish_orbit_4s.png");
            yield return new WaitForSecondsRealtime(5f);
            yield return Shot("10_finish_orbit_9s.png");
            // Restored before quitting so the test leaves the player's preference as it was.
            GameSettings.Current.RaceCamera = savedView;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        void OnDestroy()
        {
            // Covers the runner being destroyed before Run reaches its end. The instance check
            // stops a stray duplicate from restoring the preference.
            if (instance == this) GameSettings.Current.RaceCamera = savedView;
        }
    }

    // -neonFinishShots [folder]: races a track to the finish and captures the celebration over and
    // over, with the time scale and the fireworks in the log.
    public class FinishShots : MonoBehaviour
    {
        static FinishShots instance;
        string folder;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-neonFinishShots") continue;
                var go = new GameObject("FinishShots");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<FinishShots>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                RaceManager.RecordsLocked = true;
                TitleScreen.SetLaps(1);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        System.Collections.IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            // An instant start with no flyover takes the runner straight to the race.
            FindFirstObjectByType<TitleScreen>().StartRace(instant: true, flyover: false);
            yield return new WaitForSecondsRealtime(0.5f);
            var race = FindFirstObjectByType<RaceManager>();
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f);
            // Slow every rival down so the player crosses the line first.
            if (DevArgs.Has("-neonFinishWin"))
                foreach (RacerState racer in race.Racers)
                    if (racer != race.Player) racer.Craft.MaxSpeed *= 0.35f;

            // If the race has not finished after 150 s of real time, the runner logs and captures
            // anyway.
            float limit = Time.realtimeSinceStartup + 150f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < limit) yield return null;
            Debug.Log($"[ZalveZo] TEST finish: P{race.Player.Position} of {race.Racers.Count}, time {race.Player.FinishTime:F3}");

            float from = Time.realtimeSinceStartup;
            // Twenty captures spaced 0.3 s plus a frame apart cover about 6 s. Each line logs the
            // elapsed real time, the time scale and how many FireworkRocket objects exist.
            for (int i = 0; i < 20; i++)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"finish_{i:00}.png"));
                Debug.Log($"[ZalveZo] TEST finish shot {i:00}: {Time.realtimeSinceStartup - from:F1} s, " +
                    $"time scale {Time.timeScale:F2}, fireworks {FindObjectsByType<FireworkRocket>(FindObjectsSortMode.None).Length}");
                yield return new WaitForSecondsRealtime(0.3f);
            }
            Debug.Log($"[ZalveZo] TEST finish done, time scale {Time.timeScale:F2}");
            Application.Quit();
        }
    }

    // -neonTestGap: puts the player just short of the first gap in the road at low speed with nobody
    // steering, then logs whether it was put back on the road and how it goes on from there.
    public class GapTest : MonoBehaviour
    {
        public static void StartIfRequested()
        {
            if (!DevArgs.Has("-neonTestGap")) return;
            var go = new GameObject("GapTest");
            DontDestroyOnLoad(go);
            var test = go.AddComponent<GapTest>();
            test.StartCoroutine(test.Run());
        }

        System.Collections.IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            FindFirstObjectByType<TitleScreen>().StartRace(instant: true, flyover: false);
            // The race is looked up straight after StartRace and only waited on once it reports
            // Racing.
            var race = FindFirstObjectByType<RaceManager>();
            while (race.Phase != RacePhase.Racing) yield return null;

            TrackSpline track = race.Track;
            int first = -1;
            int last = -1;
            // Finds the first and last frames marked as gap on the whole track. With several gaps,
            // gapEnd is the end of the last one.
            for (int i = 0; i < track.Count; i++)
            {
                if (!track[i].Gap) continue;
                if (first < 0) first = i;
                last = i;
            }
            if (first < 0)
            {
                Debug.Log("[ZalveZo] TEST gap: this track has no gap");
                Application.Quit();
                yield break;
            }
            float gapStart = track[first].Distance;
            float gapEnd = track[last].Distance;

            RacerState player = race.Player;
            // A null input means nobody steers the craft.
            player.Craft.Input = null;
            int respawns = 0;
            // Counts only the player's respawns. The handler stays attached to the event until the
            // application quits.
            race.Respawned += r => { if (r == player) respawns++; };

            // The drop point is the frame 3 m before the first gap frame.
            TrackFrame drop = track.FrameAt(gapStart - 3f);
            // Searches for the drop frame's index within 50 frames of the player's current index.
            int index = track.ClosestIndex(drop.Position, player.Index, 50);
            // Progress moves by the frame difference that IndexDelta reports times the spacing, so
            // progress stays in step with the jump. For example, 200 frames at 2 m spacing adds
            // 400 m.
            player.Progress += track.IndexDelta(player.Index, index) * track.Spacing;
            player.Index = index;
            // Placed on the centre line at hover height, facing along the road, then given 12 m/s
            // forward.
            player.Craft.Teleport(drop.Lateral(0f, player.Craft.HoverHeight), Quaternion.LookRotation(drop.Forward, drop.Up));
            player.Craft.Body.linearVelocity = drop.Forward * 12f;
            Debug.Log($"[ZalveZo] TEST gap: {gapStart:F0} to {gapEnd:F0} m; player put on at {drop.Distance:F0} m, 12 m/s");

            // Waits up to 8 s of real time for the first respawn. With none, the state is logged
            // anyway.
            float limit = Time.realtimeSinceStartup + 8f;
            while (respawns == 0 && Time.realtimeSinceStartup < limit) yield return null;
            TrackFrame now = track[player.Index];
            // The AI takes over after the first check, so the second check shows how the craft
            // goes on from there.
            player.Craft.Input = new AIDriver(track, 1f, 0f);
            // Height is the plain difference in world y between the craft and the road frame, not
            // a distance along the road's up vector.
            Debug.Log($"[ZalveZo] TEST gap: respawned {respawns}x, now at {now.Distance:F0} m (gap {(now.Gap ? "YES" : "no")}), " +
                $"progress {player.Progress:F0} m, height over the road {player.Craft.transform.position.y - now.Position.y:F1} m");

            yield return new WaitForSecondsRealtime(3f);
            now = track[player.Index];
            Debug.Log($"[ZalveZo] TEST gap: 3 s later at {now.Distance:F0} m, {player.Craft.ForwardSpeed * 3.6f:F0} km/h, respawns {respawns}");
            Application.Quit();
        }
    }

    // -neonTestGhost [folder]: races a track flat out, then races it again and shows the previous
    // run being driven back.
    public class GhostTest : MonoBehaviour
    {
        static GhostTest instance;
        string folder;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-neonTestGhost") continue;
                var go = new GameObject("GhostTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GhostTest>();
                instance.folder = args[i + 1];
                System.IO.Directory.CreateDirectory(instance.folder);
                RaceManager.RecordsLocked = true;
                // Set before the first race so that run is recorded and can be raced against.
                Ghosts.RecordForTest = true;
                TitleScreen.SetLaps(1);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Looked up anew on every access.
        /// </summary>
        static RaceManager Race => FindFirstObjectByType<RaceManager>();

        System.Collections.IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, name));
            yield return null;
        }

        System.Collections.IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            FindFirstObjectByType<TitleScreen>().StartRace(instant: true, flyover: false);
            yield return new WaitForSecondsRealtime(0.5f);
            var race = Race;
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f);

            // A clean start, then the race ends on its own.
            float limit = Time.realtimeSinceStartup + 120f;
            while (race.Phase != RacePhase.Finished && Time.realtimeSinceStartup < limit) yield return null;
            Debug.Log($"[ZalveZo] TEST first run finished in {race.Player.FinishTime:F3}");
            yield return new WaitForSecondsRealtime(1f);

            // Race it again, this time at an easier pace, so the player lags the ghost from the start.
            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.RaceAgain);
            yield return new WaitForSecondsRealtime(1.5f);
            race = Race;
            // A slower AI, so the player falls behind the ghost from the start.
            race.Player.Craft.Input = new AIDriver(race.Track, 0.86f, 0.6f, 98);

            // The ghost is looked up as a child named "Ghost" under the race. A missing or
            // inactive child is logged as hidden.
            var ghost = race.transform.Find("Ghost");
            foreach (float at in new[] { 3f, 5f, 8f, 16f, 26f })
            {
                while (race.RaceTime < at) yield return null;
                Debug.Log($"[ZalveZo] TEST ghost at {at:F0}s: " +
                    (ghost != null && ghost.gameObject.activeSelf
                        ? $"shown, {Vector3.Distance(ghost.position, race.Player.Craft.transform.position):F0} m from the player"
                        : "hidden"));
                yield return Shot($"ghost_{at:F0}s.png");
            }
            Application.Quit();
        }
    }

    // Drives flat out along one edge of the road (side -1 or +1), aiming further ahead the faster
    // it goes.
    public class HugDriver : ICraftInput
    {
        readonly TrackSpline track;
        readonly int side;
        /// <summary>
        /// The nearest frame from the last call, used as the search hint. It starts at -1 before
        /// any lookup.
        /// </summary>
        int index = -1;

        public HugDriver(TrackSpline track, int side)
        {
            this.track = track;
            this.side = side;
        }

        public CraftControls Read(HoverCraft craft)
        {
            // Searches within 50 frames of the last index, so the craft is followed frame to frame
            // without scanning the whole track.
            index = track.ClosestIndex(craft.transform.position, index, 50);
            float v = Mathf.Max(craft.ForwardSpeed, 0f);
            // Looks ahead 12 m plus 0.4 s of travel. At 50 m/s that is 32 m, or 16 frames at 2 m
            // spacing. Negative speed counts as 0, so the look-ahead never drops below 12 m.
            TrackFrame ahead = track[index + Mathf.RoundToInt((12f + v * 0.4f) / track.Spacing)];
            // Aims 1.5 m inside the chosen edge, where side -1 and +1 pick the two edges.
            Vector3 line = ahead.Lateral(side * (ahead.HalfWidth - 1.5f));
            Vector3 local = craft.transform.InverseTransformPoint(line);
            // The target's bearing in radians times 2.6, clamped to ±1. A target 10° off gives
            // 0.175 × 2.6 ≈ 0.45, and about 22° or more gives full lock.
            float steer = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * 2.6f, -1f, 1f);
            return new CraftControls { Steer = steer, Throttle = 1f };
        }
    }

    // -neonTestGridHold <seconds>: leave the player waiting on the title menu for a while and see
    // whether every rival is still where they were put on the grid when the race starts.
    public class GridHoldTest : MonoBehaviour
    {
        static GridHoldTest instance;
        float wait;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "-neonTestGridHold") continue;
                // Invariant culture means "2.5" parses on every locale. An unparseable value
                // returns without starting the runner or checking later arguments.
                if (!float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float seconds)) return;
                var go = new GameObject("GridHoldTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GridHoldTest>();
                // Waits at least 1 s, so a value of 0.2 becomes 1.
                instance.wait = Mathf.Max(1f, seconds);
                RaceManager.RecordsLocked = true;
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        static RaceManager Race => FindFirstObjectByType<RaceManager>();

        /// <summary>
        /// Compares each racer with the grid position stored at the same index, so Racers must keep
        /// its order between recording and checking. The log shows the largest move and each
        /// racer's detail.
        /// </summary>
        static void Log(string when, RaceManager race, Vector3[] grid)
        {
            float most = 0f;
            string detail = "";
            for (int i = 0; i < race.Racers.Count; i++)
            {
                RacerState r = race.Racers[i];
                float moved = Vector3.Distance(r.Craft.transform.position, grid[i]);
                most = Mathf.Max(most, moved);
                detail += $" [{r.Craft.DisplayName} moved {moved:F1} m, progress {r.Progress:F0} m{(r.Finished ? ", FINISHED" : "")}]";
            }
            Debug.Log($"[ZalveZo] TEST grid hold {when}: phase {race.Phase}, raceTime {race.RaceTime:F2}, most moved {most:F1} m;{detail}");
        }

        System.Collections.IEnumerator Run()
        {
            // Let the race be built under the menu first.
            yield return new WaitForSecondsRealtime(0.5f);
            var race = Race;
            // Grid positions are recorded 0.5 s in, after the race under the menu exists.
            var grid = new Vector3[race.Racers.Count];
            for (int i = 0; i < grid.Length; i++) grid[i] = race.Racers[i].Craft.transform.position;
            Debug.Log($"[ZalveZo] TEST grid hold: {race.Def.Name}, waiting {wait:F0} s on the menu");

            yield return new WaitForSecondsRealtime(wait);
            Log("after the menu", race, grid);

            FindFirstObjectByType<TitleScreen>().StartRace(instant: true, flyover: false);

            float limit = Time.realtimeSinceStartup + 30f;
            // Waits until the race leaves both the title and countdown phases, for at most 30 s.
            while ((race.Phase == RacePhase.Title || race.Phase == RacePhase.Countdown) && Time.realtimeSinceStartup < limit)
                yield return null;
            Log("at GO", race, grid);

            yield return new WaitForSecondsRealtime(5f);
            Log("5 s in", race, grid);
            Application.Quit();
        }

    }
}
