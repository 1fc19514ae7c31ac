using System.Collections;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    // Dev aid. Run with -neonTrailer <dir> and a race is filmed for the trailer: the flyover, the
    // countdown and the race with the AI at the wheel, every frame written to the folder as a
    // numbered PNG at a fixed frame rate (game time follows the frames, however slow the capture),
    // the HUD hidden unless -neonTrailerHud is given. During the race the camera cuts from racer
    // to racer every few seconds, back to the player for the finish; then the game quits.
    // -neonTrailerSeconds <s> stops the film earlier. Records are locked for such a run.
    public class TrailerCapture : MonoBehaviour
    {
        private const int Fps = 60;
        private const float ShotSeconds = 6f;      // how long the camera stays on one racer
        private const float Aftermath = 4f;        // seconds filmed after the player's finish

        private string folder;
        private RaceManager race;
        private ChaseCamera chase;
        private TitleScreen title;
        private RaceHud hud;

        // The folder after -neonTrailer, or a Trailer folder in the game's data when none is given.
        public static bool Requested(out string dir)
        {
            dir = null;
            var args = DevArgs.All;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-neonTrailer")
                {
                    dir = i + 1 < args.Length && !args[i + 1].StartsWith("-")
                        ? args[i + 1]
                        : Path.Combine(Application.persistentDataPath, "Trailer");
                    return true;
                }
            return false;
        }

        public void Begin(string dir, RaceManager race, ChaseCamera chase, TitleScreen title, RaceHud hud)
        {
            folder = dir;
            RaceManager.RecordsLocked = true;   // this dev run must not set any records
            this.race = race;
            this.chase = chase;
            this.title = title;
            this.hud = hud;
            Directory.CreateDirectory(folder);
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            if (hud != null) hud.enabled = DevArgs.Has("-neonTrailerHud");
            string limitArg = DevArgs.Value("-neonTrailerSeconds");
            float limit = limitArg != null && float.TryParse(limitArg, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : float.MaxValue;

            // Fixed-step time, so every frame is one frame of film
            Time.captureFramerate = Fps;
            yield return null;
            if (title != null) title.StartRace(false, true);
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99) { Self = race.Player, Pads = race.Pads };

            int frame = 0;
            int shot = 0;
            float racingFrom = -1f, finishedAt = -1f;
            while (frame < limit * Fps)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"frame_{frame:00000}.png"));
                frame++;
                float t = frame / (float)Fps;

                if (race.Phase == RacePhase.Racing && racingFrom < 0f) racingFrom = t;
                if (race.Player.Finished && finishedAt < 0f)
                {
                    finishedAt = t;
                    Cut(race.Player.Craft);
                }
                if (finishedAt >= 0f && t - finishedAt > Aftermath) break;
                if (race.Phase == RacePhase.Racing && finishedAt < 0f && race.Racers.Count > 1)
                {
                    int due = Mathf.FloorToInt((t - racingFrom) / ShotSeconds);
                    if (due != shot)
                    {
                        shot = due;
                        Cut(race.Racers[shot % race.Racers.Count].Craft);
                    }
                }
            }
            Time.captureFramerate = 0;
            Debug.Log($"[ZalveZo] Trailer: {frame} frames at {Fps} fps written to {folder}");
            Application.Quit();
        }

        void Cut(HoverCraft craft)
        {
            if (chase == null || craft == null || chase.Target == craft) return;
            chase.AttachTo(craft);   // a cut, not a pan: it snaps
        }
    }
}
