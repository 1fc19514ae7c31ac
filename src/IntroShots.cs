/*
 * Two command-line-driven capture runs, each started by its own StartIfRequested, which puts one
 * component on a hidden object kept across scene loads and runs a coroutine that quits the
 * application when it ends. IntroShots grabs a fixed series of numbered screenshots into a folder.
 * LicenceTest redirects DirectLicence to a test folder and checks the licence state after each
 * step: a forged licence, activation, tampering, and a move to another device through the licence
 * service. It logs PASS or FAIL per check, captures the About tab at key points, and writes a
 * summary file before quitting.
 */
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Walks the studio beats for a marketing video: captures a frame,
    /// waits, advances.
    /// </summary>
    public class IntroShots : MonoBehaviour
    {
        /// <summary>
        /// True whenever the flag is present, even if it came last with no folder after it, in
        /// which case StartIfRequested starts nothing.
        /// </summary>
        public static bool Running { get => DevArgs.Has("-neonIntroShots"); }

        public static void StartIfRequested()
        {
            if (instance != null)
                return;

            var args = DevArgs.All;
            // Stops one short of the end so args[i + 1] always exists; a trailing flag with no
            // folder is ignored.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonIntroShots")
                    continue;

                var g = new GameObject("IntroShots");
                DontDestroyOnLoad(g);
                instance = g.AddComponent<IntroShots>();
                instance.folder = args[i + 1];
                Directory.CreateDirectory(instance.folder);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private System.Collections.IEnumerator Run()
        {
            var n = 0;
            // Takes 23 shots, named intro_00 to intro_22 by the two-digit format, about 0.4 s of
            // real time apart, so roughly 9 s in all.
            while (n < 23)
            {
                // Waiting for end of frame means each capture holds a fully rendered frame.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"intro_{n:00}.png"));

                // Real-time waits keep the pacing even if the game changes Time.timeScale.
                yield return new WaitForSecondsRealtime(0.4f);
                n++;
            }
            Application.Quit();
        }

        private static IntroShots instance;
        private string folder;
    }

    /// <summary>
    /// Walks the direct-sale licence through a wrong key, activation,
    /// tampering and a move to another PC through the licence service,
    /// capturing the About tab at each stop, with the licence folder
    /// redirected for the run.
    /// </summary>
    public class LicenceTest : MonoBehaviour
    {
        public static void StartIfRequested()
        {
            if (instance != null)
                return;

            // Value yields null when the flag is absent, and then nothing starts.
            var folder = DevArgs.Value("-neonTestLicence");
            if (folder == null)
                return;

            var g = new GameObject("LicenceTest");
            DontDestroyOnLoad(g);
            instance = g.AddComponent<LicenceTest>();
            instance.folder = folder;
            // Without a key, the run still checks the demo state and a wrong key, then stops at
            // the empty-key check in Run.
            instance.key = DevArgs.Value("-neonLicenceKey") ?? "";
            Directory.CreateDirectory(folder);

            // A licence left from an earlier run would skew the checks, so
            // the run starts without one.
            File.Delete(Path.Combine(folder, "licence.json"));
            // Forget comes after the override, the same way Run calls it before re-reading Owned
            // later.
            DirectLicence.FolderOverride = folder;
            DirectLicence.Forget();
            instance.StartCoroutine(instance.Run());
        }

        /// <summary>
        /// Collects every check line in order; Finish writes them to licence_test.txt with a tally
        /// line.
        /// </summary>
        private readonly System.Collections.Generic.List<string> results = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Logs each check and counts failures, so Finish can report, for example, "2 FAILED".
        /// </summary>
        private void Result(bool pass, string what)
        {
            var r = (pass ? "PASS" : "FAIL") + ": " + what;
            Debug.Log("[ZalveZo] TEST " + r);
            results.Add(r);
            if (!pass) failures++;
        }

        /// <summary>
        /// The 0.6 s real-time pause lets the opened menu settle before the end-of-frame capture;
        /// the last yield gives the capture one more frame.
        /// </summary>
        private System.Collections.IEnumerator Shot(string name)
        {
            yield return new WaitForSecondsRealtime(0.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private System.Collections.IEnumerator Run()
        {
            // Gives the game two seconds to start up before any licence check.
            yield return new WaitForSecondsRealtime(2f);

            var device = DirectLicence.DeviceId;
            // Reading DeviceId twice checks it is stable within the run; the pattern accepts only
            // 32 lowercase hex digits.
            Result(device.Length == 32 && device == DirectLicence.DeviceId
                   && System.Text.RegularExpressions.Regex.IsMatch(device, "^[0-9a-f]{32}$"),
                $"this PC's id is a stable 32-hex hash ({device})");
            Result(DirectLicence.Offered, "the key box is offered (not under Steam, not the Store or QA player)");
            Result(!DirectLicence.Owned && Edition.IsDemo, "with no licence.json it runs as the demo");

            TrackDef second = Tracks.PacificBlue;
            Result(Progression.NeedsFullGame(second), $"{second.Name} needs the full game");

            // A licence the shop never signed is refused.
            var forged = new DirectLicence.Licence
            {
                Device = device,
                Purchase = "NR-FORGED",
                Issued = "2026-11-03T00:00:00Z",
                Signature = System.Convert.ToBase64String(new byte[384]),
            };
            // The forged licence names this device, so only its signature can make Valid refuse
            // it.
            Result(!DirectLicence.Valid(forged, device), "a licence not signed by the shop is refused");

            // The picture matters as much as the flag: the About tab's demo
            // text and the unlocked text once the key is in.
            SettingsMenu.Open(SettingsMenu.TabCount - 1);
            yield return Shot("about_demo.png");

            bool? ok = null;
            string message = null;
            // ok stays null until the callback runs, so the loop yields one frame at a time until
            // Activate answers.
            DirectLicence.Activate("AAAAA-AAAAA-AAAAA-AAAAA", (o, m) => { ok = o; message = m; });
            while (ok == null)
                yield return null;
            Result(ok == false && !DirectLicence.Owned, $"a wrong key is refused: {message}");

            // With no key, one FAIL is recorded and the report is written before quitting.
            if (key.Length == 0)
            {
                Result(false, "no -neonLicenceKey given: nothing to activate");
                Finish();
                yield break;
            }

            // ok must be reset, or the loop below would see the previous answer and not wait.
            ok = null;
            DirectLicence.Activate(key, (o, m) => { ok = o; message = m; });
            while (ok == null)
                yield return null;
            Result(ok == true, $"the key activates: {message}");
            Result(DirectLicence.Owned && Edition.FullGame && !Edition.IsDemo, "the full game is on at once");
            Result(!Progression.NeedsFullGame(second), $"{second.Name} no longer needs the full game");
            yield return Shot("about_unlocked.png");

            // And it survives a start: the file is read back under the same rule.
            var file = Path.Combine(folder, "licence.json");
            Result(File.Exists(file), "licence.json is written");
            DirectLicence.Forget();
            // Forget drops the in-memory state, so Owned here reflects what is read back from
            // licence.json.
            Result(DirectLicence.Owned, $"it reads back as good from cold ({DirectLicence.PurchaseId})");

            var copy = JsonUtility.FromJson<DirectLicence.Licence>(File.ReadAllText(file));
            Result(DirectLicence.Valid(copy, device) && !DirectLicence.Valid(copy, new string('0', 32)),
                   "the licence is good on this PC only");

            // A licence edited to name another PC fails the signature.
            var stolen = File.ReadAllText(file);
            copy.Device = new string('0', 32);
            File.WriteAllText(file, JsonUtility.ToJson(copy));
            DirectLicence.Forget();
            Result(!DirectLicence.Owned, "a licence.json edited to name another PC unlocks nothing");
            File.WriteAllText(file, stolen);
            // Forget after the restore makes the next check-in start from the genuine file again.
            DirectLicence.Forget();

            bool? active = false;
            var answered = false;
            // Waits on answered rather than active, because active already holds a value before
            // the callback runs.
            DirectLicence.CheckIn(a => { active = a; answered = true; });
            while (!answered)
                yield return null;
            Result(active == true, "the check-in says the key is on this PC");

            // To another PC, through the same service: the key is entered
            // there, and the next check-in in this copy says it moved.
            var service = DevArgs.Value("-neonLicenceService") ?? "";
            // Acts as a second device: the JSON names a device id of 32 'f' characters, and the
            // URL comes from -neonLicenceService, or is empty when the flag is absent.
            var body = "{\"Key\":\"" + key + "\",\"Device\":\"" + new string('f', 32) + "\",\"DeviceName\":\"Another PC\"}";
            using (var other = new UnityEngine.Networking.UnityWebRequest(service, "POST"))
            {
                other.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                other.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                other.SetRequestHeader("Content-Type", "application/json");
                yield return other.SendWebRequest();
                // Success is judged only by the response text containing "Ok":true.
                Result(other.downloadHandler.text.Contains("\"Ok\":true"), "the key is entered on another PC");
            }

            // answered is reset so the loop waits for this second check-in's callback.
            answered = false;
            DirectLicence.CheckIn(a => { active = a; answered = true; });
            while (!answered)
                yield return null;
            Result(active == false && !File.Exists(file), "the next check-in says it moved, and licence.json is removed");

            // Mid-session nothing changes; the move takes effect at the next start.
            Result(DirectLicence.Owned && Edition.FullGame && DirectLicence.EndsAtNextStart,
                   "this run stays the full game (never pulled mid-session)");
            Result(DirectLicence.Notice != null && DirectLicence.Notice.Contains("ANOTHER PC"),
                   $"the notice says why: {DirectLicence.Notice}");

            SettingsMenu.Open(SettingsMenu.TabCount - 1);
            yield return Shot("about_moved.png");

            // Forget stands in for the next start, after which the moved licence must leave the
            // demo.
            DirectLicence.Forget();
            Result(!DirectLicence.Owned && Edition.IsDemo, "from the next start it is the demo");

            // A second show of the key here moves it back and sweeps the notice.
            ok = null;
            // ok is reset first for the same reason as before the second activation.
            DirectLicence.Activate(key, (o, m) => { ok = o; message = m; });
            while (ok == null)
                yield return null;
            Result(ok == true && DirectLicence.Owned && DirectLicence.Notice == null,
                   "entering the key here again moves it back and clears the notice");

            Finish();
        }

        private void Finish()
        {
            // The run's own notices would greet the user's next start.
            PlayerPrefs.DeleteKey("ZalveZo.LicenceNotice");
            // The tally line goes last, after every check line.
            results.Add(failures == 0 ? "NO FAILURES" : $"{failures} FAILED");
            File.WriteAllLines(Path.Combine(folder, "licence_test.txt"), results);
            Debug.Log($"[ZalveZo] TEST licence done: {(failures == 0 ? "no failures" : $"{failures} failed")}");
            // Quits whether or not checks failed; the outcome is in the log and licence_test.txt.
            Application.Quit();
        }

        private static LicenceTest instance;
        private string folder;
        private string key;
        private int failures;
    }
}
