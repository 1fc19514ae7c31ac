using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    [Serializable]
    public class TrackProgress
    {
        public string Track;        // TrackDef.Id
        /// <summary>
        /// 0 means unbeaten. DropImpossibleRecords sets it back to 0 when it clears a record.
        /// </summary>
        public float Record;        // seconds; 0 = unbeaten
        public bool Unlocked;
        public bool Finished;
        public string[] Field;
        /// <summary>Which layout Record belongs to. Records from other layouts are
        /// cleared on load, with their ghosts.</summary>
        public int Layout;
    }

    [Serializable]
    public class LayoutData
    {
        public List<string> Tracks = new List<string>();
        public List<int> Layouts = new List<int>();
    }

    [Serializable]
    public class ProgressData
    {
        public int Version = 1;
        public List<TrackProgress> Tracks = new List<TrackProgress>();
        public List<string> Achievements = new List<string>();   // Achievements.Id
        public List<string> Learned = new List<string>();         // Learn ids already shown
        public List<string> Unlocks = new List<string>();         // unlockable ids
        public GarageData Garage = new GarageData();
        public List<RivalRecord> Rivals = new List<RivalRecord>();
    }

    /// <summary>
    /// The player's record across runs: track unlocks, records, achievements, tutorial
    /// notes, unlocks, garage and rivals. A small JSON file in persistentDataPath, saved
    /// when something changes. A corrupt or missing file starts fresh.
    /// </summary>
    public static class Progress
    {
        const int CurrentVersion = 1;
        /// <summary>Launch with -neonFreshProgress to start from empty progress that is never read from or written to the file.</summary>
        static readonly bool Fresh = DevArgs.Has("-neonFreshProgress");
        static ProgressData data;

        static string FilePath => System.IO.Path.Combine(Application.persistentDataPath, "progress.json");
        static string LayoutsPath => System.IO.Path.Combine(Application.persistentDataPath, "layouts.json");

        public static ProgressData Data
        {
            get
            {
                // data is assigned before DropImpossibleRecords runs. Its Save and LayoutsNow read
                // Data again, and this way do not load a second time.
                if (data == null)
                {
                    data = Load();
                    DropImpossibleRecords();
                }
                return data;
            }
        }

        // a record under ShortestLap / FastestAverage is cleared at load, with its ghost
        const float FastestAverage = 150f;

        /// <summary>Records set on a layout other than the track's current one, and
        /// records faster than the track can be driven, are cleared at load, ghost and
        /// all.</summary>
        static void DropImpossibleRecords()
        {
            bool cleared = false;
            var known = LoadLayouts();
            foreach (var row in data.Tracks)
            {
                var def = Tracks.Find(row.Track);
                if (def == null) continue;
                // the layout the record was set on: the larger of its own stamp and the
                // one in layouts.json, at least 1
                int from = known.Tracks.IndexOf(row.Track);
                // With a stamp of 0 and layouts.json holding 2, the result is 2. With neither
                // source present, it is 1.
                int then = Mathf.Max(1, Mathf.Max(row.Layout, from >= 0 ? known.Layouts[from] : 0));
                row.Layout = then;
                // Rows without a record are also re-stamped to the current layout here.
                if (then != def.Layout)
                {
                    if (row.Record > 0f)
                        Debug.Log($"[ZalveZo] {def.Name} record {row.Record:0.000} s was set on layout {then}, the course is now layout {def.Layout}: cleared, with its ghost");
                    row.Record = 0f; row.Layout = def.Layout;
                    GhostRun.Delete(def);
                    cleared = true;
                    continue;
                }
                if (row.Record <= 0f) continue;
                // With 3000 m of shortest path, anything under 20 s is cleared. A path of 0 m
                // gives 0 s, and no record is cleared.
                float fastest = ShortestLap(def) / FastestAverage;
                if (row.Record >= fastest) continue;
                Debug.LogWarning($"[ZalveZo] {def.Name} record {row.Record:0.000} s is faster than the track can be driven ({fastest:0.0} s): cleared, with its ghost");
                row.Record = 0f;
                GhostRun.Delete(def); cleared = true;
            }
            // Save also writes layouts.json. Otherwise it is written only when the stamps differ
            // from what was read.
            if (cleared) Save();
            else if (JsonUtility.ToJson(LayoutsNow()) != JsonUtility.ToJson(known)) SaveLayouts();
        }

        static LayoutData LayoutsNow()
        {
            var data = new LayoutData();
            foreach (var row in Data.Tracks)
            {
                // Unstamped rows are left out of layouts.json.
                if (row.Layout <= 0) continue;
                data.Tracks.Add(row.Track); data.Layouts.Add(row.Layout);
            }
            return data;
        }

        static void SaveLayouts()
        {
            if (Fresh) return;
            try { SafeFile.WriteText(LayoutsPath, JsonUtility.ToJson(LayoutsNow(), true)); }
            catch (Exception e) { Debug.LogWarning($"[ZalveZo] Couldn't save {LayoutsPath}: {e.Message}"); }
        }

        static float ShortestLap(TrackDef def)
        {
            // straight-line length through the nodes; a point-to-point track has its
            // run-up and run-out taken off
            var nodes = def.Nodes;
            float metres = 0f;
            for (int i = 1; i < nodes.Count; i++)
                metres += Vector3.Distance(nodes[i - 1].Position, nodes[i].Position);
            // A loop closes back to the first node. The result is never negative.
            if (def.Loop && nodes.Count > 1)
                metres += Vector3.Distance(nodes[nodes.Count - 1].Position, nodes[0].Position);
            else
                metres -= def.RunUp + def.RunOut;
            return Mathf.Max(0f, metres);
        }

        public static TrackProgress For(TrackDef track)
        {
            var p = Data.Tracks.Find(t => t.Track == track.Id);
            // A new row takes the current layout, so a record set now counts as belonging to it.
            if (p == null) { p = new TrackProgress { Track = track.Id, Field = new string[0], Layout = track.Layout }; Data.Tracks.Add(p); }
            return p;
        }

        public static float Record(TrackDef track) => For(track).Record;

        static ProgressData Load()
        {
            if (Fresh) return new ProgressData();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<ProgressData>(File.ReadAllText(FilePath));
                    if (d != null) return d;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't read {FilePath}, starting fresh: {e.Message}");
                // A copy is kept before the next Save overwrites the file. Any failure to copy is
                // ignored.
                try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
            }
            return new ProgressData();
        }

        static LayoutData LoadLayouts()
        {
            if (Fresh) return new LayoutData();
            try
            {
                if (File.Exists(LayoutsPath))
                {
                    var d = JsonUtility.FromJson<LayoutData>(File.ReadAllText(LayoutsPath));
                    // If the lists differ in length, the index lookup in DropImpossibleRecords
                    // would pair the wrong values, so the file is treated as absent.
                    if (d != null && d.Tracks != null && d.Layouts != null && d.Tracks.Count == d.Layouts.Count) return d;
                }
            }
            catch (Exception e) { Debug.LogWarning($"[ZalveZo] Couldn't read {LayoutsPath}: {e.Message}"); }
            return new LayoutData();
        }

        /// <summary>Batched() holds the Save calls until the Batch is disposed, then
        /// writes the file once.</summary>
        public readonly struct Batch : IDisposable
        {
            public void Dispose()
            {
                // nested batches: only the outermost one writes
                if (--batchDepth > 0 || !batchDirty) return;
                batchDirty = false;
                Save();
            }
        }

        static int batchDepth;
        static bool batchDirty;

        public static Batch Batched() { batchDepth++; return new Batch(); }

        public static void Save()
        {
            // Inside a batch, Save only marks a write as pending, and this happens even in Fresh
            // mode.
            if (batchDepth > 0) { batchDirty = true; return; }
            if (Fresh) return;
            string saving = FilePath;
            Data.Version = CurrentVersion;
            try { SafeFile.WriteText(saving, JsonUtility.ToJson(Data, true)); }
            catch (Exception e) { Debug.LogWarning($"[ZalveZo] Couldn't save progress to {saving}: {e.Message}"); }
            // Runs even when writing progress.json failed.
            SaveLayouts();
        }
    }
}
