using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Renders key-art stills from a race: at set moments the race is paused
    /// and the scene is captured from several named angles as PNGs. The file
    /// is named for the angle, so "-neonKeyArtAngles hero,wide" keeps only
    /// the captures that are selected.
    /// </summary>
    public class KeyArt : MonoBehaviour
    {
        public static void StartIfRequested()
        {
            if (instance != null)
                return;

            var args = DevArgs.All;
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonKeyArt")
                    continue;

                var g = new GameObject("KeyArt");
                DontDestroyOnLoad(g);
                instance = g.AddComponent<KeyArt>();
                instance.folder = args[i + 1];

                // The size is "WxH" with each side from 256 to 16384. Anything else keeps 3840 x
                // 2160.
                var size = Value(args, "-neonKeyArtSize")?.Split('x');
                if (size != null && size.Length == 2 && int.TryParse(size[0], out var w)
                    && int.TryParse(size[1], out var h) && w >= 256 && w <= 16384 && h >= 256 && h <= 16384)
                    (W, H) = (w, h);

                // Names match exactly and by case. "hero, wide" would miss "wide" because of the
                // space.
                instance.only = Value(args, "-neonKeyArtAngles")?.Split(',');

                Directory.CreateDirectory(instance.folder);
                RaceManager.RecordsLocked = true;
                // Three laps.
                TitleScreen.SetLaps(3);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private static string Value(string[] args, string name)
        {
            // Uses the first occurrence. A flag with nothing after it gives null.
            var i = System.Array.IndexOf(args, name);
            return i >= 0 && i < args.Length - 1 ? args[i + 1] : null;
        }

        private System.Collections.IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);
            Object.FindFirstObjectByType<TitleScreen>().StartRace(true, false);
            yield return new WaitForSecondsRealtime(0.5f);
            var race = Object.FindFirstObjectByType<RaceManager>();

            // an AI drives the player's craft
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);

            var cam = Camera.main;
            var chase = cam.GetComponent<ChaseCamera>();
            var hud = Object.FindFirstObjectByType<RaceHud>();
            if (hud != null)
                hud.enabled = false;
            if (cam.TryGetComponent(out RainSystem rain))
                rain.Intensity = 0.3f;

            // Moments count from the start of racing, so the countdown is not included.
            while (race.Phase != RacePhase.Racing)
                yield return null;
            var start = Time.time;

            // With -neonKeyArtAir each moment is instead the next time the
            // craft is airborne over a loose span.
            var air = DevArgs.Has("-neonKeyArtAir");

            // Nine moments, 7 s apart, from 5 s to 61 s. The loop stops early if the race ends.
            for (var m = 0; m < Moments.Length && race.Phase == RacePhase.Racing; m++)
            {
                if (air)
                {
                    // In air mode, waits until the craft has been up more than 0.3 s over a loose
                    // span.
                    while (race.Phase == RacePhase.Racing && !(race.Player.Craft.AirTime > 0.3f && race.Track[race.Player.Index].Loose))
                        yield return null;
                    if (race.Phase != RacePhase.Racing)
                        break;
                }
                else
                    while (Time.time - start < Moments[m])
                        yield return null;

                // The race freezes. The chase camera is off so it cannot move the camera between
                // shots. Render waits in real time, so it still advances.
                Time.timeScale = 0f;
                chase.enabled = false;

                var craft = race.Player.Craft.transform;
                var up = race.Player.Craft.SurfaceUp;
                // Forward is flattened onto the surface, so the angles follow the road and not the
                // craft's pitch. Side is up × forward.
                var fwd = Vector3.ProjectOnPlane(craft.forward, up).normalized;
                var side = Vector3.Cross(up, fwd).normalized;
                var car = craft.position;

                var shots = new[]
                {
                    // the hero: a low front three-quarters
                    (name: "hero", cam: car + fwd * 13f + side * 6f + up * 1.6f, look: car + up * 0.6f, fov: 32f),

                    // the side profile
                    (name: "side", cam: car + side * 15f + up * 1.4f + fwd * 1f, look: car + up * 0.5f, fov: 30f),

                    // the follow shot, a touch wider than the game
                    (name: "pack", cam: car - fwd * 11f + up * 1.7f + side * 2.5f, look: car + fwd * 10f + up * 1.2f, fov: 45f),

                    // a gull's eye over the street
                    (name: "high", cam: car - fwd * 14f + up * 9f, look: car + fwd * 22f, fov: 50f),

                    // a raised view from behind and to the side, down the road
                    (name: "vista", cam: car - fwd * 26f + side * 10f + up * 7f, look: car + fwd * 40f + up * 2f, fov: 60f),

                    // a wide from well out to the side
                    (name: "wide", cam: car + side * 34f - fwd * 6f + up * 10f, look: car + fwd * 14f + up * 2f, fov: 55f),

                    // the line: out over the hood, and the straight unwinding ahead
                    (name: "ahead", cam: car + fwd * 5f + up * 2.6f, look: car + fwd * 90f + up * 5f, fov: 65f)
                };

                foreach (var shot in shots)
                {
                    if (Use(shot.name) is false)
                        continue;

                    // Rolled to the surface up, so the horizon follows the road.
                    cam.transform.SetPositionAndRotation(shot.cam, Quaternion.LookRotation(shot.look - shot.cam, up));
                    cam.fieldOfView = shot.fov;

                    // m is the moment index. In air mode it counts jumps, not seconds.
                    yield return Render(cam, Path.Combine(folder, $"key_{m}_{shot.name}.png"));
                }

                chase.enabled = true;
                // Snap puts the chase camera straight back behind the craft, not at the last
                // shot's pose.
                chase.Snap();
                Time.timeScale = 1f;

                // Waits for landing, so one jump is not taken twice.
                if (air)
                    while (race.Phase == RacePhase.Racing && !race.Player.Craft.Grounded)
                        yield return null;
            }

            Debug.Log($"[ZalveZo] Key art done on {race.Def.Name}");
            Application.Quit();
        }

        private bool Use(string name) => only == null || System.Array.IndexOf(only, name) >= 0;

        /// <summary>
        /// Renders the scene into an offscreen target at W x H and writes it
        /// as PNG.
        /// </summary>
        private static System.Collections.IEnumerator Render(Camera cam, string path)
        {
            var rt = new RenderTexture(W, H, 24, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB);
            cam.targetTexture = rt;
            // let the temporal accumulation converge, then take the frame
            yield return new WaitForSecondsRealtime(1.2f);
            yield return new WaitForEndOfFrame();

            // The previous active target is put back after the read.
            var was = RenderTexture.active;
            RenderTexture.active = rt;
            // RGB24, so the PNG has no alpha.
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = was;
            cam.targetTexture = null;

            File.WriteAllBytes(path, tex.EncodeToPNG());
            Object.Destroy(tex);
            rt.Release();
            Debug.Log($"[ZalveZo] Key art {Path.GetFileName(path)}");
        }

        private static KeyArt instance;
        private string folder;
        private string[] only;
        private static int W = 3840, H = 2160;

        private static readonly float[] Moments = { 5f, 12f, 19f, 26f, 33f, 40f, 47f, 54f, 61f };
    }
}
