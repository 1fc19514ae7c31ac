/*
 * Writes a CSV of the loaded track's frames when -neonTrackDump names a file, then quits.
 * StartIfRequested adds a persistent object that waits one frame and then reads the track from the
 * scene's RaceManager. It keeps every keep-th frame and formats it in the invariant culture, so
 * decimals always use points and fields stay comma-separated.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// -neonTrackDump &lt;file.csv&gt;: writes the loaded track's frames, about one every 10 m -
    /// distance, world position, curvature, zone, width - and quits.
    /// </summary>
    public class TrackDump : MonoBehaviour
    {
        string file;

        public static void StartIfRequested()
        {
            string[] args = DevArgs.All;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTrackDump") continue;
                GameObject go = new GameObject("TrackDump");
                DontDestroyOnLoad(go);
                TrackDump dump = go.AddComponent<TrackDump>();
                dump.file = args[i + 1];
                dump.StartCoroutine(dump.Run());
                return;
            }
        }

        System.Collections.IEnumerator Run()
        {
            // The RaceManager lookup happens on the frame after the object was created.
            yield return null;
            RaceManager race = FindFirstObjectByType<RaceManager>();
            TrackSpline track = race.Track;
            StringBuilder sb = new StringBuilder("distance,x,y,z,curvature,zone,width\n");
            CultureInfo inv = CultureInfo.InvariantCulture;
            // keep is how many frames make about ten metres. With a spacing of 2.5 m it is 4, so
            // frames 0, 4, 8 and so on are kept. Above 20 m, rounding would give 0, which Max
            // lifts to 1 so every frame is kept.
            int keep = Mathf.Max(1, Mathf.RoundToInt(10f / track.Spacing));
            for (int i = 0; i < track.Count; i += keep)
            {
                TrackFrame f = track[i];
                sb.AppendLine(string.Format(inv, "{0:F0},{1:F1},{2:F1},{3:F1},{4:F5},{5},{6:F1}",
                    f.Distance, f.Position.x, f.Position.y, f.Position.z, f.Curvature, f.Zone, f.Width));
            }
            File.WriteAllText(file, sb.ToString());
            // The summary reports the full frame count, not the number of rows written.
            Debug.Log(string.Format("[ZalveZo] Track dump: {0}, {1} frames, spacing {2:F2} m, length {3:F0} m -> {4}",
                race.Def.Name, track.Count, track.Spacing, track.Length, file));
            Application.Quit();
        }
    }
}
