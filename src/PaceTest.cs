/*
 * Runs one race from the command line with -neonTestPace and a folder, with the player's craft
 * driven by an AI at Benchmark pace, then quits. Each racer's impacts over 10 m/s are counted
 * until it finishes. Once the player finishes, or time runs out, the test waits for the rest of
 * the field. It then appends one tab-separated row per racer in standings order to pace.txt,
 * giving time, gap to the benchmark, best lap and hits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>How the Benchmark line fares against the brains on one course, race for race:
    /// times, gaps and knocks. neonTestPace &lt;folder&gt;.</summary>
    public class PaceTest : MonoBehaviour
    {
        static PaceTest instance;
        string folder;

        public static void StartIfRequested()
        {
            if (instance != null) return;
            var argv = DevArgs.All;
            for (var i = 0; i < argv.Length - 1; i++)
            {
                if (argv[i] != "-neonTestPace") continue;
                var go = new GameObject(nameof(PaceTest));
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PaceTest>();
                instance.folder = argv[i + 1];
                Directory.CreateDirectory(instance.folder);
                // RaceManager.RecordsLocked is set to true before the race starts.
                RaceManager.RecordsLocked = true;
                var laps = 1;
                var at = Array.IndexOf(argv, "-neonLaps");
                // Laps default to 1 and stay at 1 when -neonLaps is missing, has no value or does
                // not parse as an integer.
                if (at >= 0 && at + 1 < argv.Length && int.TryParse(argv[at + 1], out var n)) laps = n;
                TitleScreen.SetLaps(laps);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1);
            // The 0.5 s wait after starting gives the race time to exist before
            // FindFirstObjectByType looks for the RaceManager.
            FindFirstObjectByType<TitleScreen>().StartRace(instant: true, flyover: false);
            yield return new WaitForSecondsRealtime(0.5f);
            var race = FindFirstObjectByType<RaceManager>();

            // The player's craft is driven by a brain at Benchmark pace.
            race.Player.Craft.Input = new AIDriver(race.Track, 1, 0, 99, RivalPace.Benchmark)
                { Self = race.Player, Pads = race.Pads };

            var hits = new Dictionary<RacerState, int>();
            foreach (var r in race.Racers)
            {
                var me = r;
                hits[me] = 0;
                // Impacts stop counting once a racer has finished. The log line is written only
                // while the racer has a track index, so that race.Track[me.Index] is valid.
                me.Craft.Impact += (strength, _) =>
                {
                    if (strength > 10 && !me.Finished) hits[me]++;
                    if (me.Index >= 0)
                    {
                        var f = race.Track[me.Index];
                        Debug.Log($"[ZalveZo] PACE knock {me.Craft.DisplayName} {strength:F0} m/s at {f.Distance:F0} m, {f.Zone}, " +
                            $"lateral {me.Lateral:F1} of {f.HalfWidth:F1}, curvature {f.Curvature:F4}, {me.Craft.ForwardSpeed:F0} m/s, steer {me.Craft.LastControls.Steer:F2}");
                    }
                };
            }

            // The player gets Laps*120+60 real seconds; for example, 3 laps allow 420 s.
            var limit = Time.realtimeSinceStartup + race.Laps * 120 + 60;
            while (!race.Player.Finished && Time.realtimeSinceStartup < limit) yield return null;
            // Other racers then get up to 45 s more; any still out are written as "running".
            var wait = Time.realtimeSinceStartup + 45;
            while (Time.realtimeSinceStartup < wait && race.Racers.Exists(r => !r.Finished)) yield return null;

            var at = Array.IndexOf(DevArgs.All, "-neonDifficulty");
            // The row label comes from -neonDifficulty when it is given, otherwise from the
            // current difficulty setting.
            var pace = at >= 0 && at + 1 < DevArgs.All.Length ? DevArgs.All[at + 1] : GameSettings.Current.Difficulty.ToString();
            var rows = new List<string>();
            var benchmark = race.Player.Finished ? race.Player.FinishTime : 0;
            foreach (var r in race.Standings)
            {
                var time = r.Finished ? $"{r.FinishTime:F2}{(r.FinishEstimated ? " est" : "")}" : "running";
                // The gap is relative to the benchmark time. For example, 102 s against 100 s
                // gives +2.0%. It is left blank when either time is missing.
                var gap = r.Finished && benchmark > 0 ? $"{(r.FinishTime - benchmark) / benchmark * 100:+0.0;-0.0}%" : "";
                rows.Add($"{race.Def.Id}\t{pace}\t{r.Position}\t{(r.IsPlayer ? "BENCHMARK" : r.Craft.DisplayName)}\t{time}\t{gap}\t" +
                    $"best {(r.BestLap < float.MaxValue ? r.BestLap.ToString("F2") : "-")}\thits {hits[r]}");
            }
            foreach (var row in rows) Debug.Log("[ZalveZo] PACE " + row);
            // Rows are appended, so repeated runs build up one file across courses and
            // difficulties.
            File.AppendAllLines(Path.Combine(folder, "pace.txt"), rows);
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }
}
