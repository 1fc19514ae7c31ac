// PhotoTest - puts the game into pause and photo mode and takes screenshots of both.
// Launched by the game as
//   ZalveZo.exe -neonTestPhoto <folder for screenshots>
//
// Checks:
//   * the pause menu opening, and pausing the race
//   * photo mode hiding the HUD and freeing the camera from the craft
//   * moving, turning and the field of view changing
//   * PHOTO taking a screenshot
//   * closing photo mode, and the pause menu coming back where it was left
//   * resuming putting the race back the way it was
using System.Collections;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    public class PhotoTest : MonoBehaviour
    {
        private static PhotoTest instance;

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            // A second call while a test is running does nothing, so only one test object ever
            // exists.
            if (instance != null) return;
            var args = DevArgs.All;
            // The loop stops one short of the end so args[i + 1] always exists; a trailing flag
            // with no folder after it starts nothing.
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTestPhoto")
                {
                    var go = new GameObject("PhotoTest");
                    // Kept across scene loads so the coroutine outlives the race scene starting.
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<PhotoTest>();
                    instance.folder = args[i + 1];
                    Directory.CreateDirectory(instance.folder);
                    // Set before the race starts, ahead of any photo being taken.
                    PhotoMode.FolderOverride = instance.folder;
                    RaceManager.RecordsLocked = true;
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
            // All waits use real time because pausing and photo mode can change Time.timeScale,
            // and scaled waits would follow it.
            yield return new WaitForSecondsRealtime(1f);
            FindFirstObjectByType<TitleScreen>().StartRace(true, false);
            yield return new WaitForSecondsRealtime(0.5f);

            var race = FindFirstObjectByType<RaceManager>();

            // the title belt is no racer at all, so an AI driver stands in for the player
            // for the whole race
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
            // Waits for 8 s of race time but gives up after 30 s of real time, so the test carries
            // on even if the race stalls.
            var limit = Time.realtimeSinceStartup + 30f;
            while (race.RaceTime < 8f && Time.realtimeSinceStartup < limit) yield return null;

            var pause = FindFirstObjectByType<PauseMenu>();
            var photo = FindFirstObjectByType<PhotoMode>();
            var cam = Camera.main.transform;

            pause.TestOpen();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("1_pause_menu.png");

            // The camera pose and field of view from before photo mode, used afterwards to measure
            // how far closing it left the camera from here.
            var before = (cam.position, cam.rotation, Camera.main.fieldOfView);
            pause.TestChoose(PauseMenu.Item.Photo);
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log($"[ZalveZo] TEST photo mode active {PhotoMode.Active}, time scale {Time.timeScale}");
            yield return Shot("2_photo_mode_help.png");

            // set up some shots: beside, then low and rolled with a zoom, then asked to go
            // far above the craft
            var craft = race.Player.Craft.transform;
            var c = craft.position;
            photo.TestPose(c + craft.right * 7f + craft.forward * 4f + Vector3.up * 1.5f, c + Vector3.up * 0.5f, 50f, 0f);
            yield return Photo(photo, "beside");
            photo.TestPose(c - craft.forward * 6f + craft.right * -3f + Vector3.up * 0.4f, c + craft.forward * 10f, 35f, 14f);
            yield return Photo(photo, "low, rolled, zoomed");
            // A pose far above the craft; the logged distance shows where photo mode actually put
            // the camera.
            photo.TestPose(c + Vector3.up * 400f, c, 60f, 0f);
            Debug.Log($"[ZalveZo] TEST asked for 400 m up: camera {Vector3.Distance(cam.position, c):F1} m from the craft");
            yield return Photo(photo, "held back");

            photo.Close();
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log($"[ZalveZo] TEST after photo mode: active {PhotoMode.Active}, paused {PauseMenu.Paused}, " +
                      $"camera moved {Vector3.Distance(cam.position, before.position):F3} m, " +
                      $"turned {Quaternion.Angle(cam.rotation, before.rotation):F2} deg, fov {Camera.main.fieldOfView:F1} (was {before.Item3:F1})");
            yield return Shot("3_back_to_pause.png");

            pause.TestChoose(PauseMenu.Item.Resume);
            yield return new WaitForSecondsRealtime(2f);
            // ForwardSpeed times 3.6 turns metres per second into km/h, so 50 m/s logs as 180
            // km/h.
            Debug.Log($"[ZalveZo] TEST resumed: paused {PauseMenu.Paused}, time scale {Time.timeScale}, speed {race.Player.Craft.ForwardSpeed * 3.6f:F0} km/h");
            yield return Shot("4_resumed.png");
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Real-time pauses on both sides of the photo let the camera settle and the photo finish
        /// before LastPhoto is logged.
        /// </summary>
        private IEnumerator Photo(PhotoMode photo, string what)
        {
            // give the camera time to settle before the photo is taken
            yield return new WaitForSecondsRealtime(0.4f);
            photo.TakePhoto();
            yield return new WaitForSecondsRealtime(0.4f);
            Debug.Log($"[ZalveZo] TEST photo ({what}): {photo.LastPhoto}");
        }
    }
}
