/*
 * Runs the Store edition's trial and purchase path when -neonTestStoreTrial names a folder,
 * recording PASS and FAIL lines and screenshots there before quitting. StartIfRequested is called
 * by Unity after the first scene loads; it creates one persistent object and starts Run. Run waits
 * for the title screen and checks that the game starts as a locked trial offered through the
 * Store. It then buys through the title screen and follows one of three branches chosen by extra
 * flags: refused, late license, or a plain purchase. Shot and Settings capture frames, the latter
 * on the settings menu's last tab, and every check feeds Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>Proves what the Store build is in a running frame: the trial, the full game
    /// locked while the trial lasts, and its purchase, with the settings' last tab captured along
    /// the way. Interface:
    ///   -neonTestStoreTrial &lt;folder&gt;</summary>
    public class StoreTrialTest : MonoBehaviour
    {
        static StoreTrialTest instance;
        string folder;
        int failures;
        readonly List<string> results = new List<string>();

        /// <summary>
        /// Unity calls this after the first scene has loaded. The instance guard makes any later
        /// call do nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartIfRequested()
        {
            if (instance != null) return;
            // Returns without starting anything when Value gives null.
            string folder = DevArgs.Value("-neonTestStoreTrial");
            if (folder == null) return;
            GameObject go = new GameObject("StoreTrialTest");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<StoreTrialTest>();
            instance.folder = folder;
            Directory.CreateDirectory(folder);
            instance.StartCoroutine(instance.Run());
        }

        void Result(bool pass, string what)
        {
            string line = (pass ? "PASS" : "FAIL") + ": " + what;
            Debug.Log("[ZalveZo] TEST " + line);
            results.Add(line);
            if (!pass) failures++;
        }

        /// <summary>
        /// Waits 0.8 s of real time and then twenty frames so the screen can settle, captures at
        /// the end of a frame, then waits 0.4 s before the next step changes the screen.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForSecondsRealtime(0.8f);
            for (int i = 0; i < 20; i++) yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return new WaitForSecondsRealtime(0.4f);
        }

        IEnumerator Settings(string name)
        {
            // TabCount - 1 opens the last tab. The menu is closed again after the shot so the
            // title screen is back in front.
            SettingsMenu.Open(SettingsMenu.TabCount - 1);
            yield return Shot(name);
            SettingsMenu.TestClose();
            yield return null;
        }

        IEnumerator Run()
        {
            while (!TitleScreen.Ready) yield return null;
            yield return new WaitForSecondsRealtime(2f);
            // Locked records keep the test's race times out of the player's records.
            RaceManager.RecordsLocked = true;
            // -neonStoreRefuse asks the Store to refuse the purchase outright;
            // -neonStoreLate asks it to answer yes and take a while to unlock for real.
            bool refuse = DevArgs.Has("-neonStoreRefuse");
            bool late = DevArgs.Has("-neonStoreLate");

            TitleScreen title = FindFirstObjectByType<TitleScreen>();
            // The first two tracks of the first set: the first is expected to be open in the
            // trial, and the second locked behind the full game.
            TrackDef first = Tracks.InSet(Tracks.Sets[0])[0];
            TrackDef second = Tracks.InSet(Tracks.Sets[0])[1];
            Result(Edition.Store && Edition.IsDemo && !Edition.FullGame,
                "the Store edition starts as the trial");
            Result(StoreLicence.Offered && !DirectLicence.Offered,
                "the full game is offered by the Store, not by product key");
            Result(Progression.IsUnlocked(first) && Progression.NeedsFullGame(second),
                first.Name + " can be raced, " + second.Name + " needs the full game");
            Result(!UpdateCheck.Applies, "it doesn't look for updates");
            title.TestMode(0);
            // Browses forward one step a frame until the first track is shown, then one step past
            // it, and gives two frames before focusing its start.
            while (title.TestBrowsed != first) { title.TestBrowse(1); yield return null; }
            title.TestBrowse(1);
            yield return null; yield return null;
            title.TestFocusStart();
            yield return Shot("1_trial_track.png");
            yield return Settings("2_trial_about.png");

            title.TestStart();
            // Starting from that track is expected to have opened the Store purchase, so Buying is
            // checked at once.
            Result(StoreLicence.Buying, "its button opens the Store");
            yield return Shot("3_buying.png");
            // After Buy, the run waits a frame at a time, with no timeout, until Buying is false,
            // and only then reads the outcome.
            StoreLicence.Buy();
            while (StoreLicence.Buying) yield return null;
            if (refuse)
            {
                Result(Edition.IsDemo && StoreLicence.Offered && StoreLicence.Message != null,
                    "a purchase that fails stays the trial: " + StoreLicence.Message);
                yield return Shot("4_refused_track.png");
                yield return Settings("5_refused_about.png");
                // A few seconds later the failure is gone, and the way back to buying is open again.
                yield return new WaitForSecondsRealtime(8f);
                Result(StoreLicence.Message == null && StoreLicence.Offered,
                    "the failure is gone a few seconds later, and buying is offered again");
                yield return Shot("6_refused_later_track.png");
            }
            else
            {
                if (late)
                {
                    // Bought with the License still to come: it says so rather than that it
                    // failed, and it can't be bought a second time meanwhile.
                    Result(Edition.IsDemo && StoreLicence.Unlocking && StoreLicence.Message != null
                        && !StoreLicence.Message.Contains("COULDN'T"),
                        "bought with its license still to come, it doesn't say it failed: "
                        + StoreLicence.Message);
                    // A second Buy while the license is still coming must not start another
                    // purchase, so Buying has to stay false.
                    StoreLicence.Buy();
                    Result(!StoreLicence.Buying, "it can't be bought again meanwhile");
                    yield return Shot("3b_waiting_track.png");
                    yield return Settings("3c_waiting_about.png");
                    // And it comes on its own, within ten seconds.
                    for (float t = 0f; t < 10f && Edition.IsDemo; t += Time.unscaledDeltaTime)
                        yield return null;
                    Result(!StoreLicence.Unlocking, "its license came");
                }
                // These checks are shared by the late and the plain purchase: the full game must
                // be on and no longer offered.
                Result(Edition.FullGame && !Edition.IsDemo && !StoreLicence.Offered,
                    "bought, the full game is on at once: " + StoreLicence.Message);
                Result(!Progression.NeedsFullGame(second),
                    second.Name + " no longer needs the full game");
                yield return Shot("4_bought_track.png");
                yield return Settings("5_bought_about.png");
            }

            // Same layout as the other test files: the check lines, then a total line, then quit.
            results.Add(failures == 0 ? "NO FAILURES" : failures + " FAILED");
            File.WriteAllLines(Path.Combine(folder, "store_trial_test.txt"), results);
            Debug.Log("[ZalveZo] TEST store trial done: " +
                (failures == 0 ? "no failures" : failures + " failed"));
            Application.Quit();
        }
    }
}
