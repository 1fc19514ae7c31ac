/*
 * Captures numbered screenshots of the countdown and the first seconds of a race when
 * -neonTitleShots names a folder, then quits. StartIfRequested creates one persistent object and
 * starts Run. Run logs the track title card's placement and starts a race from the title screen,
 * shooting every 0.4 s while the countdown lasts. It then gives the player's craft to an AI driver
 * and shoots every 0.5 s for twelve seconds, logging whether the title card is gone, on or off.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>-neonTitleShots dir: captures the countdown and the first seconds of the race,
    /// with the track's title card up and down.</summary>
    public class TitleShots : MonoBehaviour
    {
        static TitleShots instance;
        string folder;

        public static bool Running { get { return instance != null; } }

        public static void StartIfRequested()
        {
            if (instance != null) return;
            int index = Array.IndexOf(DevArgs.All, "-neonTitleShots");
            // The flag needs a folder after it, so a trailing flag is ignored.
            if (index < 0 || index + 1 >= DevArgs.All.Length) return;
            GameObject go = new GameObject("TitleShots");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<TitleShots>();
            instance.folder = DevArgs.All[index + 1];
            Directory.CreateDirectory(instance.folder);
            // Every race here is a test: its time settles into nothing a player sees later.
            RaceManager.RecordsLocked = true;
            instance.StartCoroutine(instance.Run());
        }

        IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(2f);
            TitleScreen title = FindFirstObjectByType<TitleScreen>();
            RaceManager race = FindFirstObjectByType<RaceManager>();
            TrackTitle card = TrackTitle.Current;
            Debug.Log(card != null
                ? "[ZalveZo] TEST title round " + card.Centre + ", pass from " + card.PassFrom
                    + " to " + card.PassTo
                : "[ZalveZo] TEST no title on this track");
            title.StartRace(false, false);
            float start = Time.realtimeSinceStartup;
            int shot = 0;
            // Each pass takes a frame plus 0.4 s, so a three-second countdown gives about seven
            // shots, run_00 to run_06. The fifteen-second cap ends the loop even if the countdown
            // never does.
            while (race.Phase == RacePhase.Countdown && Time.realtimeSinceStartup - start < 15f)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, string.Format("run_{0:00}.png", shot++)));
                yield return new WaitForSecondsRealtime(0.4f);
            }
            // Taken half a second after the countdown ends, so it shows the race just under way.
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "countdown.png"));
            // An AI driver moves the craft during the shots without anyone at the controls.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
            start = Time.realtimeSinceStartup;
            shot = 0;
            // About twenty-four shots, race_00 onward. Each pass also logs the race phase and the
            // title card's state.
            while (Time.realtimeSinceStartup - start < 12f)
            {
                TrackTitle card2 = TrackTitle.Current;
                Debug.Log("[ZalveZo] TEST " + race.Phase + " t "
                    + (Time.realtimeSinceStartup - start).ToString("F1")
                    + ": title " + (card2 == null ? "gone" : (card2.isActiveAndEnabled ? "on" : "off")));
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, string.Format("race_{0:00}.png", shot++)));
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Application.Quit();
        }
    }
}
