/*
 * Runs unattended dev sessions chosen by command-line flags. Each static ...Requested method scans
 * DevArgs.All for its flag and the argument after it, and the matching coroutine drives the menus
 * through their Test hooks, waits in real time, saves screenshots and quits. Begin starts the race
 * capture: it locks records, gives the player's craft an AI or wall-hugging driver, attaches a
 * ListenerTap to the main camera and starts Run. Run shoots at the ShotTimes offsets, tracks air
 * time and frame timing, and then has WriteAudio save the sound before quitting. The static flags
 * pauseShotStarted and modeShotStarted let a later call of PauseShots or ModeShots skip the steps
 * already done.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace ZalveZo
{
    // Dev aid. Run with -neonCapture <dir> and the game saves a screenshot every few seconds while
    // racing, then quits, so the visual result is seen without a human at the keyboard.
    // A looped track uses the lap shot times, a point to point course the longer run shot times.
    // Records are locked for such a run.
    public class AutoCapture : MonoBehaviour
    {
        /// <summary>
        /// Offsets in seconds from the start of Run. Run takes a shot once its clock reaches the
        /// current entry, and only then moves to the next, so the entries must rise and give at
        /// most twelve shots.
        /// </summary>
        private static readonly float[] LapShotTimes = { 1.5f, 6f, 10f, 14f, 18f, 23f, 28f, 33f, 38f, 44f, 52f, 60f };
        /// <summary>
        /// Eighteen offsets running to 102 s, so a point to point course is watched for longer than
        /// a lap.
        /// </summary>
        private static readonly float[] RunShotTimes = { 1.5f, 6f, 12f, 18f, 24f, 30f, 36f, 42f, 48f, 54f, 60f, 66f, 72f, 78f, 84f, 90f, 96f, 102f };
        /// <summary>
        /// Read on every access, so race must be set by Begin before Run reads it.
        /// </summary>
        private float[] ShotTimes => race.Track.Loop ? LapShotTimes : RunShotTimes;
        private string folder;
        private RaceManager race;

        // The folder after -neonCapture, or a Captures folder in the game's data when none is given.
        public static bool Requested(out string dir)
        {
            // Unlike the other flag scans, this loop runs to the last argument, so -neonCapture
            // can come last and still be found.
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-neonCapture")
                {
                    // When the next argument starts with a dash it is taken as another flag. For
                    // example, "-neonCapture -neonTrace" uses the default Captures folder and
                    // keeps -neonTrace as a flag.
                    dir = i + 1 < args.Length && !args[i + 1].StartsWith("-")
                        ? args[i + 1]
                        : System.IO.Path.Combine(Application.persistentDataPath, "Captures");
                    return true;
                }
            return false;
        }

        // Sets the selected track's record from the command line.
        public static void ApplyDevArgs()
        {
            var args = DevArgs.All;
            // The loop stops one short of the end, so args[i + 1] always exists. A value that does
            // not parse is skipped, and when the flag appears more than once the last valid value
            // is saved.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonSetRecord"
                    && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                {
                    // The record is clamped, so a negative value is saved as zero.
                    Progress.For(Tracks.Selected).Record = Mathf.Max(0f, seconds);
                    Progress.Save();
                    Debug.Log($"[ZalveZo] Track record set to {seconds:F3}");
                }
        }

        /// <summary>
        /// Takes whatever follows the flag, even another flag. A flag in the last position is not
        /// matched because the loop stops one short.
        /// </summary>
        public static bool TitleShotRequested(out string file)
        {
            file = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTitleShot") { file = args[i + 1]; return true; }
            return false;
        }

        // Visits every settings tab and saves a screenshot of each, for checking what now fits.
        public static bool SettingsShotRequested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonSettingsShot") { dir = args[i + 1]; return true; }
            return false;
        }

        // A tab with more than ten rows is captured a second time with its last row selected.
        public IEnumerator SettingsShots(string dir)
        {
            // The folder is created first, so every later capture path inside it exists.
            System.IO.Directory.CreateDirectory(dir);
            // Realtime waits ignore Time.timeScale, so these steps keep going even while the game
            // is frozen.
            yield return new WaitForSecondsRealtime(3f);
            for (int tab = 0; tab < SettingsMenu.TabCount; tab++)
            {
                SettingsMenu.Open(tab);
                yield return new WaitForSecondsRealtime(0.6f);
                // Capturing at the end of the frame makes the shot show the newly opened tab fully
                // drawn.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, $"settings_tab{tab}.png"));
                // Gives the capture time to be written before the next tab replaces what is on
                // screen.
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log($"[SettingsShot] tab {tab}: {SettingsMenu.RowCount} rows");
                if (SettingsMenu.RowCount > 10)
                {
                    // Row indices start at zero, so a tab of 14 rows selects row 13 and saves a
                    // second file named settings_tab{tab}_end.png.
                    SettingsMenu.SelectRow(SettingsMenu.RowCount - 1);
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, $"settings_tab{tab}_end.png"));
                    yield return new WaitForSecondsRealtime(0.4f);
                }
            }
            Application.Quit();
        }

        public static bool DriversShotRequested(out string file)
        {
            file = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonDriversShot") { file = args[i + 1]; return true; }
            return false;
        }

        // Opens the roster and captures it with each rival selected in turn.
        public IEnumerator DriversShot(string file)
        {
            yield return new WaitForSecondsRealtime(3f);
            // Needs a DriverRoster in the scene, and opens it before any rival is selected.
            var roster = FindFirstObjectByType<DriverRoster>();
            roster.Open();
            for (int i = 0; i < Drivers.Rivals.Length; i++)
            {
                roster.TestSelect(i);
                yield return new WaitForSecondsRealtime(1f);
                yield return new WaitForEndOfFrame();
                // The first rival uses the given name. Each later one drops the extension and adds
                // a number, so "out/drivers.png" becomes out/drivers_2.png, then
                // out/drivers_3.png.
                ScreenCapture.CaptureScreenshot(i == 0 ? file
                    : System.IO.Path.ChangeExtension(file, null) + $"_{i + 1}.png");
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        public static bool GarageShotRequested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonGarageShot") { dir = args[i + 1]; return true; }
            return false;
        }

        // Walks the garage and captures each screen, so the paint, glow and stripe livery can be
        // seen without a person clicking them open.
        public IEnumerator GarageShots(string dir)
        {
            // Set before anything else, so nothing the garage changes during this run can update a
            // record.
            RaceManager.RecordsLocked = true;
            System.IO.Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(3f);
            var garage = FindFirstObjectByType<GarageScreen>();
            // Needs both a GarageScreen and a RaceManager. The garage opens on the player's own
            // craft.
            garage.Open(FindFirstObjectByType<RaceManager>().Player.Craft);
            // Each step is (row, delta, file name). The steps are applied in order with no reset
            // between them, so each shot shows the garage after all earlier changes. For example,
            // "6_twotone" follows three row-3 changes.
            var steps = new[]
            {
                (0, 0, "0_open"),         // the selected craft's own livery
                (0, 1, "1_interceptor"),
                (0, 1, "1b_carver"),
                (1, 2, "2_paint_pearl"),
                (2, 1, "3_glow_pink"),
                (3, 1, "4_stripe"),
                (3, 1, "5_twin"),
                (3, 1, "6_twotone"),
                (3, 1, "7_checkered"),
            };
            foreach (var (row, delta, name) in steps)
            {
                // A delta of zero changes nothing, so the first shot shows the garage as it
                // opened.
                if (delta != 0) garage.TestChange(row, delta);
                yield return new WaitForSecondsRealtime(1.2f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, name + ".png"));
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        public static bool PauseShotRequested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonPauseShot") { dir = args[i + 1]; return true; }
            return false;
        }

        // Pauses a live race and captures the interactive menu: open, with the row highlighted, and
        // over a coasting car. It checks that the race is genuinely frozen rather than assuming it.
        static bool pauseShotStarted;
        static void SavePauseShot(string name, string dir) => ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, name + ".png"));
        static void ReportPauseCheck(bool ok, string what) => Debug.Log($"[ZalveZo] Pause shot: {(ok ? "PASS" : "FAIL")} {what}");
        public IEnumerator PauseShots(string dir)
        {
            RaceManager.RecordsLocked = true;
            System.IO.Directory.CreateDirectory(dir);
            // Only the first call waits and starts a race from the title screen. The static flag
            // sends any later call straight to the wait below.
            if (!pauseShotStarted)
            {
                yield return new WaitForSecondsRealtime(3f);
                pauseShotStarted = true;
                FindFirstObjectByType<TitleScreen>().TestStart();
            }
            var race = FindFirstObjectByType<RaceManager>();
            float waited = 0f;
            // Polls for up to 60 s using unscaled time, so the timeout still advances if time is
            // frozen.
            while (race != null && race.Phase != RacePhase.Racing && waited < 60f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // Covers both a missing RaceManager and a timeout. Either one logs a failure and quits
            // before any menu step.
            if (race == null || race.Phase != RacePhase.Racing)
            {
                Debug.Log("[ZalveZo] Pause shot: FAIL the race never started");
                Application.Quit();
                yield break;
            }
            yield return new WaitForSecondsRealtime(2f);
            var pause = FindFirstObjectByType<PauseMenu>();
            pause.TestOpen();
            // The first shot is taken only 0.08 s after opening, well before the 0.6 s settle that
            // comes before the second.
            yield return new WaitForSecondsRealtime(0.08f);
            yield return new WaitForEndOfFrame();
            SavePauseShot("1_opening", dir);
            yield return new WaitForSecondsRealtime(0.6f);
            // The race clock is read once the menu has settled. It is the reference for both
            // checks.
            float clock = race.RaceTime;
            yield return new WaitForEndOfFrame();
            SavePauseShot("2_open", dir);
            yield return new WaitForSecondsRealtime(0.5f);
            // While paused, the clock must not move over the 0.5 s wait. Mathf.Approximately
            // allows only a tiny float tolerance.
            ReportPauseCheck(PauseMenu.Paused && Mathf.Approximately(race.RaceTime, clock),
                $"the race is frozen under the menu (clock {clock:F3} -> {race.RaceTime:F3})");
            // Selects row 3, then takes one shot 0.05 s later and another after a further 0.6 s.
            pause.TestSelect(3);
            yield return new WaitForSecondsRealtime(0.05f);
            yield return new WaitForEndOfFrame();
            SavePauseShot("3_gliding", dir);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return new WaitForEndOfFrame();
            SavePauseShot("4_moved", dir);
            // Moves the selection back to row 0 and lets it settle before closing.
            pause.TestSelect(0);
            yield return new WaitForSecondsRealtime(0.6f);
            pause.TestClose();
            yield return new WaitForSecondsRealtime(0.06f);
            yield return new WaitForEndOfFrame();
            SavePauseShot("5_closing", dir);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return new WaitForEndOfFrame();
            SavePauseShot("6_resumed", dir);
            // After closing there is 0.86 s of real-time waiting, so a running clock passes
            // easily. For example, a frozen reading of 12.000 must be above 12.300.
            ReportPauseCheck(!PauseMenu.Paused && race.RaceTime > clock + 0.3f,
                $"the race runs on after resuming (clock {clock:F3} -> {race.RaceTime:F3})");
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        public static bool OnlineShotRequested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonOnlineShot") { dir = args[i + 1]; return true; }
            return false;
        }

        // The online screen and its lobby. Whether it asks over Steam or falls back to IP depends on
        // what is running on this machine, so the log says which and the capture shows it.
        public IEnumerator OnlineShots(string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(3f);
            // Records which path the machine offers before the screen is opened.
            Debug.Log("[ZalveZo] Online shot: Steam racing " + (NetSession.SteamAvailable ? "on" : "off")
                + ", Steam " + (SteamPlatform.Running ? "running" : "not running"));
            var online = FindFirstObjectByType<OnlineScreen>();
            online.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "online_page.png"));
            yield return new WaitForSecondsRealtime(0.5f);

            // Hosting is given 2 s before the session is inspected.
            online.TestHost(false);
            yield return new WaitForSecondsRealtime(2f);
            var session = NetSession.Current;
            // With no session the log says "failed", and the phase prints empty because of the
            // null-conditional.
            Debug.Log($"[ZalveZo] Online shot: hosting {(session == null ? "failed" : session.OverSteam ? "on Steam" : "by IP")}, phase {session?.Phase}");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "online_lobby.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // Leaves only when hosting produced a session, so quitting does not leave a session
            // open.
            session?.Leave();
            Application.Quit();
        }

        public static bool ModeShotRequested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonModeShot") { dir = args[i + 1]; return true; }
            return false;
        }

        // The main menu's front page, its race-type page, and the mode pages, then a time trial
        // started from the menu. The log tells whether the race world stays the same throughout.
        static bool modeShotStarted;
        public IEnumerator ModeShots(string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(3f);
            // Kept so that each page below can be compared by reference with the RaceManager found
            // afterwards.
            var race = FindFirstObjectByType<RaceManager>();
            if (modeShotStarted)
            {
                // By now the title screen's last click has begun the race.
                yield return new WaitForSecondsRealtime(2f);
                // Logs whether the menu start produced a time trial, how many racers there are and
                // the race phase.
                Debug.Log($"[ZalveZo] Mode shot: after START RACE, time trial {RaceManager.TimeTrial}, {race.Racers.Count} racer(s), phase {race.Phase}");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "5_time_trial_started.png"));
                yield return new WaitForSecondsRealtime(0.5f);
                Application.Quit();
                yield break;
            }
            var title = FindFirstObjectByType<TitleScreen>();
            // Each pair is an action to run and the file name for the shot after it. The pairs run
            // in the order listed.
            foreach (var (go, name) in new (System.Action, string)[]
            {
                (() => title.TestPage(0), "1_main_menu"),
                (() => title.TestPage(1), "2_choose_a_mode"),
                (() => title.TestMode(0), "3_single_player_track"),
                (() => title.TestMode(2), "4_two_players_track"),
            })
            {
                go();
                yield return new WaitForSecondsRealtime(0.8f);
                for (int f = 0; f < 30; f++) yield return null;   // let the racers spawn
                // Reports whether opening a page replaced the RaceManager found at the start.
                Debug.Log($"[ZalveZo] Mode shot: {name}, same world {FindFirstObjectByType<RaceManager>() == race}");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, name + ".png"));
                yield return null;
            }
            // Picks mode 1 before starting. The flag is set before TestStart, so any call that
            // follows the start takes the branch above.
            title.TestMode(1);
            modeShotStarted = true;
            title.TestStart();
        }

        public IEnumerator TitleShot(string file)
        {
            // A fixed 5 s wait before one shot of the title screen as it stands.
            yield return new WaitForSecondsRealtime(5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(file);
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        public void Begin(string dir, RaceManager race)
        {
            folder = dir;
            RaceManager.RecordsLocked = true;   // this dev run must not set the records above
            this.race = race;
            System.IO.Directory.CreateDirectory(folder);
            // The null-conditional skips this when no TitleScreen is on the same object.
            GetComponent<TitleScreen>()?.StartRace(true, false);

            // -neonLane <lateral offset> runs the AI driver off its line.
            int laneAt = System.Array.IndexOf(DevArgs.All, "-neonLane");
            // The lane is 0 when the flag is missing, comes last or does not parse. It is parsed
            // with the invariant culture, so "1.5" works and "1,5" does not.
            float lane = laneAt >= 0 && laneAt + 1 < DevArgs.All.Length
                && float.TryParse(DevArgs.All[laneAt + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float l) ? l : 0f;
            // An AIDriver is always installed first. If -neonHug is given, it is replaced below.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, lane);
            // -neonHug <left|right> drives along one wall.
            int hugAt = System.Array.IndexOf(DevArgs.All, "-neonHug");
            // Any value other than "left" hugs the right wall (1). IndexOf finds only the first
            // occurrence of each flag.
            if (hugAt >= 0 && hugAt + 1 < DevArgs.All.Length)
                race.Player.Craft.Input = new HugDriver(race.Track, DevArgs.All[hugAt + 1] == "left" ? -1 : 1);

            // Uncapped frame rate, and the audio recorded from the main camera.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // The tap has to exist before Run starts, because Run stops it and reads its samples
            // at the end.
            tap = Camera.main.gameObject.AddComponent<ListenerTap>();
            StartCoroutine(Run());
        }

        ListenerTap tap;
        /// <summary>
        /// A view of the tap's sample list, read by WriteAudio.
        /// </summary>
        System.Collections.Generic.List<float> audio => tap.Samples;

        // -neonCapturePair chromatic|hud|ghost|nametags|decals|contact: captures the same frame twice
        // with time stopped, first as it is, then with the named setting toggled, and restores both.
        IEnumerator PairShot(string setting, string path)
        {
            var s = GameSettings.Current;
            // The current scale is saved and set back once both frames are taken. A scale of zero
            // keeps the world still between the two shots.
            float scale = Time.timeScale;
            Time.timeScale = 0f;
            // Three frames go by before each capture so the frozen state, and then the toggled
            // one, is drawn.
            for (int f = 0; f < 3; f++) yield return null;
            yield return new WaitForEndOfFrame();
            // The suffixes come from the shot's path, so shot03_t14.png yields shot03_t14_a.png
            // and shot03_t14_b.png.
            ScreenCapture.CaptureScreenshot(System.IO.Path.ChangeExtension(path, null) + "_a.png");
            yield return null;
            ToggleSetting(setting, s);
            for (int f = 0; f < 3; f++) yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.ChangeExtension(path, null) + "_b.png");
            yield return null;
            // A second toggle returns a two-state setting to where it started, before time
            // resumes. Because Run's clock uses scaled Time.time, the frozen frames add nothing to
            // it.
            ToggleSetting(setting, s);
            Time.timeScale = scale;
        }

        // Toggles one optional visual between its two states, for a matched-pair capture (a frame
        // taken with the setting off, then the same frame taken with it on).
        static void ToggleSetting(string which, GameSettings s)
        {
            switch (which)
            {
                // Only this case applies the camera and post settings after the change.
                case "chromatic": s.ChromaticAberration = !s.ChromaticAberration; s.ApplyCameraAndPost(); break;
                // Any size above 1.15 becomes 1, and any other size becomes 1.3. A HUD at size 1
                // therefore goes to 1.3 and then back to 1.
                case "hud": s.HudSize = s.HudSize > 1.15f ? 1f : 1.3f; break;
                case "ghost": s.Ghost = !s.Ghost; break;
                case "nametags": s.NameTags = !s.NameTags; break;
                case "decals":
                    // Flips every decal projector in the scene, whether or not it started enabled.
                    foreach (var dec in FindObjectsByType<UnityEngine.Rendering.HighDefinition.DecalProjector>(FindObjectsSortMode.None))
                        dec.enabled = !dec.enabled;
                    break;
                case "contact":
                    // Only volumes whose profile holds a ContactShadows override are changed.
                    foreach (var vol in FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None))
                        if (vol.profile.TryGet(out UnityEngine.Rendering.HighDefinition.ContactShadows cs))
                            cs.enable.value = !cs.enable.value;
                    break;
                // An unknown name only logs a warning. PairShot still takes both frames, and they
                // will match.
                default: Debug.LogWarning("[ZalveZo] -neonCapturePair: no setting " + which); break;
            }
        }

        IEnumerator Run()
        {
            // Measured in scaled game time, so the shot offsets follow the race and not the wall
            // clock.
            float start = Time.time;
            int shot = 0;
            int frames = 0;
            float worst = 0f;
            // A negative value means frame sampling has not started yet.
            float sampleStart = -1f;
            int hops = 0;
            float longest = 0f;
            float lastAir = 0f;
            // Starting at -1 makes the first trace line fire on the first frame.
            float lastTrace = -1f;
            // -neonTrace logs the run's state every 0.25 s for the first 16 s.
            bool trace = DevArgs.Has("-neonTrace");
            // -neonZoneShots <zone> captures every 0.25 s while in the named TrackZone.
            int zoneAt = System.Array.IndexOf(DevArgs.All, "-neonZoneShots");
            // The zone name is matched without regard to case. It is null when the flag is
            // missing, comes last or names no TrackZone.
            TrackZone? zoneShots = zoneAt >= 0 && zoneAt + 1 < DevArgs.All.Length
                && System.Enum.TryParse(DevArgs.All[zoneAt + 1], true, out TrackZone zone) ? zone : (TrackZone?)null;
            float lastZoneShot = -1f;
            int zoneShot = 0;

            int pairAt = System.Array.IndexOf(DevArgs.All, "-neonCapturePair");
            // Lowercased so "HUD" matches the "hud" case in ToggleSetting.
            string pair = pairAt >= 0 && pairAt + 1 < DevArgs.All.Length
                ? DevArgs.All[pairAt + 1].ToLowerInvariant() : null;

            float finishedAt = -1f;
            // Ends when every shot time has been used, or two seconds after the player finishes.
            while (shot < ShotTimes.Length)
            {
                // Waiting for the end of the frame makes each pass of the loop one rendered frame.
                yield return new WaitForEndOfFrame();
                float t = Time.time - start;
                if (race.Player.Finished && finishedAt < 0f) finishedAt = t;
                if (finishedAt >= 0f && t - finishedAt > 2f) break;   // two seconds of the aftermath
                float air = race.Player.Craft.AirTime;
                // Logs once per jump, on the frame when air time first goes above 0.2 s.
                if (air > 0.2f && lastAir <= 0.2f)
                    Debug.Log($"[ZalveZo] Airborne at {race.Player.Progress:F0} m, {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
                // Counts only landings that follow more than 0.25 s in the air.
                if (air < lastAir && lastAir > 0.25f) hops++;   // a landing: the air died down
                longest = Mathf.Max(longest, air);
                // Focused tracing needs both -neonTrace and a zone, and applies only while the
                // player is in that zone.
                bool focused = trace && zoneShots.HasValue && race.Track[race.Player.Index].Zone == zoneShots.Value;
                // Traces every 0.25 s during the first 16 s, and every 0.05 s while focused at any
                // time.
                if (trace && (t < 16f || focused) && t - lastTrace >= (focused ? 0.05f : 0.25f))
                {
                    lastTrace = t;
                    var c = race.Player.Craft;
                    var f = race.Track[race.Player.Index];
                    // Speed is multiplied by 3.6 to log km/h. h is the height above the track
                    // frame measured along its Up.
                    Debug.Log($"[ZalveZo] Trace {t:F2}s: {race.Player.Progress:F1} m, {c.ForwardSpeed * 3.6f:F0} km/h,"
                        + $" lat {race.Player.Lateral:F1}, h {Vector3.Dot(c.transform.position - f.Position, f.Up):F1},"
                        + $" grounded {c.Grounded}, tilt {Vector3.Angle(c.transform.up, f.Up):F0} deg (surface {Vector3.Angle(c.SurfaceUp, f.Up):F0}),"
                        + $" roll {f.Bank:F0}, steer {c.LastControls.Steer:F2}, thr {c.LastControls.Throttle:F1} brk {c.LastControls.Brake:F1}");
                }
                // Updated after the landing check, so that check always compares with the previous
                // frame.
                lastAir = air;
                // Captures every 0.25 s while in the chosen zone, with at most 24 zone images per
                // run.
                if (zoneShots.HasValue && race.Track[race.Player.Index].Zone == zoneShots.Value && t - lastZoneShot >= 0.25f
                    && zoneShot < 24)
                {
                    lastZoneShot = t;
                    // Below 6 (logged as under 22 km/h), it lists every collider within 8 units,
                    // leaving out the player's own body.
                    if (race.Player.Craft.ForwardSpeed < 6f)
                    {
                        var near = new System.Collections.Generic.List<string>();
                        foreach (var c in Physics.OverlapSphere(race.Player.Craft.transform.position, 8f))
                            if (c.attachedRigidbody != race.Player.Craft.Body)
                                near.Add($"{c.name} ({c.GetType().Name}, bounds {c.bounds.min} to {c.bounds.max})");
                        Debug.Log("[ZalveZo] Stopped near: " + string.Join("; ", near));
                    }
                    Debug.Log($"[ZalveZo] Zone shot {zoneShot}: {race.Player.Progress:F0} m, {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h,"
                        + $" at {race.Player.Craft.transform.position}, up {race.Track[race.Player.Index].Up}");
                    // zoneShot is increased inside the name, so files count up from zone00.
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder,
                        $"zone{zoneShot++:00}_{race.Player.Progress:F0}m.png"));
                }
                if (t > 3f)   // past the start, so the first burst of effects does not count as a hitch
                {
                    // Set on the first counted frame, in real time, so the average rate covers
                    // only the frames counted after 3 s.
                    if (sampleStart < 0f) sampleStart = Time.realtimeSinceStartup;
                    frames++;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                }
                // At most one shot per frame. If the clock passes two offsets at once, the next
                // shot follows on the next frame.
                if (t >= ShotTimes[shot])
                {
                    var r = race.Player;
                    // For example, shot 3 at offset 14 gives shot03_t14.png.
                    string path = System.IO.Path.Combine(folder, $"shot{shot:00}_t{ShotTimes[shot]:00}.png");
                    // Yielding the nested coroutine makes Run wait until both pair frames are
                    // taken and the setting is restored.
                    if (pair != null) yield return PairShot(pair, path);
                    else ScreenCapture.CaptureScreenshot(path);
                    Debug.Log($"[ZalveZo] Capture {path}: speed {r.Craft.ForwardSpeed * 3.6f:F0} km/h, pos {r.Position},"
                        + $" progress {r.Progress:F0} m, zone {race.Track[r.Index].Zone}, grounded {r.Craft.Grounded},"
                        + $" air {r.Craft.AirTime:F2}, lateral {r.Lateral:F1}");
                    shot++;
                }
            }

            // Recording stops before the samples are written. The list's lock is held during the
            // write.
            tap.Recording = false;
            int ch = tap.Channels;
            lock (tap.Samples) WriteAudio(ch);
            // Report the run's headline numbers to the log.
            float elapsed = Time.realtimeSinceStartup - sampleStart;
            Debug.Log($"[ZalveZo] Air: {hops} hops over 0.25 s, longest {longest:F2} s");
            // Dividing the counted frames by elapsed real time gives the average. For example,
            // 3000 frames over 50 s is 60.0 fps. The floor of 0.01 s avoids dividing by zero.
            Debug.Log($"[ZalveZo] Perf: {frames / Mathf.Max(elapsed, 0.01f):F1} fps avg, worst frame {worst * 1000f:F0} ms, "
                + $"{Screen.width}x{Screen.height}, "
                + $"DLSS detected: {UnityEngine.Rendering.HighDefinition.HDDynamicResolutionPlatformCapabilities.DLSSDetected}, "
                + $"render scale {UnityEngine.Rendering.DynamicResolutionHandler.instance.GetCurrentScale():F2}");
            yield return new WaitForSecondsRealtime(1f);   // let the last shots reach the disk
            Application.Quit();
        }

        // Saves the recorded audio as a WAV file and logs its levels.
        private void WriteAudio(int channels)
        {
            int rate = AudioSettings.outputSampleRate;
            // Saves every sample the tap recorded.
            ListenerTap.WriteWav(System.IO.Path.Combine(folder, "lap_audio.wav"), audio, channels);
            // Windows of five seconds, loudest and total clipped samples, in the order they played.
            int window = rate * channels * 5;
            var levels = new System.Text.StringBuilder();
            for (int start = 0; start < audio.Count; start += window)
            {
                double sum = 0; float peak = 0f; int clipped = 0;
                // The last window may be shorter, and this keeps it within the list.
                int end = Mathf.Min(start + window, audio.Count);
                for (int s = start; s < end; s++)
                {
                    float v = audio[s];
                    sum += v * v;
                    peak = Mathf.Max(peak, Mathf.Abs(v));
                    // A sample counts as clipped when its magnitude is 0.999 or more.
                    if (Mathf.Abs(v) >= 0.999f) clipped++;
                }
                // RMS over the window's samples, with a divisor of at least 1. The dB floor of
                // 1e-6 logs silence as -120.0 dB and not as negative infinity.
                float rms = Mathf.Sqrt((float)(sum / Mathf.Max(1, end - start)));
                levels.Append($" [{start / (rate * channels)}s rms {20f * Mathf.Log10(Mathf.Max(rms, 1e-6f)):F1}dB peak {peak:F2} clip {clipped}]");
            }
            // Length in seconds is the sample count divided by the channels and then by the rate.
            Debug.Log($"[ZalveZo] Audio {audio.Count / channels / (float)rate:F1}s {channels}ch {rate}Hz ->{levels}");
        }
    }
}
