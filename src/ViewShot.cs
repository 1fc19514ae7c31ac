using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    // Dev aid. Run with -neonViewShot <file> -neonViewAt x,y,z [-neonViewAngles pitch,yaw,roll] and the
    // camera is parked at that spot in the scene, looking that way (Euler angles in degrees), with the
    // menu and the HUD out of the picture; once the scene has settled the view is saved to the file
    // (a folder gets view.png) and the game quits. Records are locked for such a run.
    public class ViewShot : MonoBehaviour
    {
        private const float Settle = 1.5f;   // seconds of real time for the scene to settle

        private Transform cam;
        private Vector3 position;
        private Quaternion rotation;

        public static bool Requested(out Vector3 position, out Vector3 angles, out string file)
        {
            position = angles = Vector3.zero;
            file = DevArgs.Value("-neonViewShot");
            if (file == null || !Triple(Arg("-neonViewAt"), out position)) return false;
            string a = Arg("-neonViewAngles");
            if (a != null && !Triple(a, out angles))
                Debug.LogWarning("[ZalveZo] -neonViewAngles wants pitch,yaw,roll; looking straight ahead");
            return true;
        }

        // The word after the flag, which may start with a minus (DevArgs.Value takes that for a flag)
        private static string Arg(string name)
        {
            int i = System.Array.IndexOf(DevArgs.All, name);
            return i >= 0 && i + 1 < DevArgs.All.Length ? DevArgs.All[i + 1] : null;
        }

        // "x,y,z" in invariant numbers
        private static bool Triple(string text, out Vector3 v)
        {
            v = Vector3.zero;
            if (text == null) return false;
            string[] p = text.Split(',');
            if (p.Length != 3) return false;
            var n = NumberStyles.Float;
            var c = CultureInfo.InvariantCulture;
            if (!float.TryParse(p[0], n, c, out float x) || !float.TryParse(p[1], n, c, out float y)
                || !float.TryParse(p[2], n, c, out float z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        public void Begin(Transform cam, Vector3 position, Vector3 angles, string file)
        {
            this.cam = cam;
            this.position = position;
            rotation = Quaternion.Euler(angles);
            RaceManager.RecordsLocked = true;   // this dev run must not set any records
            if (!Path.HasExtension(file)) file = Path.Combine(file, "view.png");
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);

            // Nothing else moves the camera or draws over the view
            TitleScreen.MenuHidden = true;
            foreach (TitleScreen t in GetComponents<TitleScreen>()) t.enabled = false;
            foreach (RaceHud h in GetComponents<RaceHud>()) h.enabled = false;
            if (cam.TryGetComponent(out ChaseCamera chase)) chase.enabled = false;
            if (cam.TryGetComponent(out DroneCamera drone)) drone.enabled = false;
            Park();
            StartCoroutine(Run(file));
        }

        private void Park() => cam.SetPositionAndRotation(position, rotation);

        private void LateUpdate()
        {
            if (cam != null) Park();
        }

        private IEnumerator Run(string file)
        {
            yield return new WaitForSecondsRealtime(Settle);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(file);
            Debug.Log($"[ZalveZo] View shot {position} {rotation.eulerAngles} saved to {file}");
            yield return null;
            yield return null;
            Application.Quit();
        }
    }
}
