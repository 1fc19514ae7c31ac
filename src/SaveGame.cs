/*
 * Saves one mid-race snapshot per track as indented JSON under persistentDataPath. Save stamps the
 * version, the track's layout and a local timestamp before writing. Peek reads the file back and
 * rejects it unless the version, city seed and layout match the track and it holds at least one
 * racer. Describe turns an accepted snapshot into the menu's one-line summary.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    // 比賽中途的存檔,寫在 persistentDataPath 下,每條賽道一個檔。
    // JsonUtility只吃可序列化欄位,物件參照全部攤平成Name
    [Serializable] public class RacerSnapshot
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public float Progress;
        public int Index, Lap;
        public float LapStart, LastLap, BestLap;
        public float BoostEnergy;
        public bool Finished;
        public float FinishTime;
    }

    [Serializable] public class RaceSnapshot
    {
        public int Version = 1;
        public int CitySeed;
        public int Layout;               // 賽程可共用CitySeed,另外寫一份才分得出是哪一場
        public int Laps;
        public float RaceTime;
        public string SavedAt;
        public int PlayerPosition;       // 選單顯示用
        public int PlayerLap;
        public System.Collections.Generic.List<RacerSnapshot> Racers = new System.Collections.Generic.List<RacerSnapshot>();
    }

    public static class SaveGame
    {
        const int CurrentVersion = 1;

        /// <summary>
        /// The file name comes from track.SaveFile, so tracks that share a SaveFile also share one
        /// save slot.
        /// </summary>
        static string FilePath(TrackDef track) => Path.Combine(Application.persistentDataPath, track.SaveFile);

        public static bool Exists(TrackDef track) => File.Exists(FilePath(track));

        public static void Save(TrackDef track, RaceSnapshot snapshot)
        {
            string path = FilePath(track);
            // These are set from the current code and track rather than taken from the caller, so
            // Peek's checks compare against the same values.
            snapshot.Version = CurrentVersion;
            snapshot.Layout = track.Layout;
            // The "s" format writes sortable local time, which Describe parses back with
            // DateTime.TryParse.
            snapshot.SavedAt = DateTime.Now.ToString("s");
            SafeFile.WriteText(path, JsonUtility.ToJson(snapshot, true));
            Debug.Log("[ZalveZo] Race saved to " + path);
        }

        // 讀出存檔;讀不了或與這條賽道不符時回傳 null
        public static RaceSnapshot Peek(TrackDef track)
        {
            try
            {
                string path = FilePath(track);
                if (!File.Exists(path)) return null;
                // Layout goes through Mathf.Max(1, …) in the check below, so a stored 0 or
                // negative layout matches a track whose Layout is 1.
                var s = JsonUtility.FromJson<RaceSnapshot>(File.ReadAllText(path));
                // 版本、種子、賽程不符或沒有車手都視為無存檔
                return s != null && s.Version == CurrentVersion && s.CitySeed == track.Seed
                    && Mathf.Max(1, s.Layout) == track.Layout && s.Racers != null && s.Racers.Count > 0 ? s : null;
            }
            catch (Exception e)
            {
                // Any read or parse exception is logged and treated the same as having no save, so
                // a corrupt file never blocks the menu.
                Debug.LogWarning("[ZalveZo] Ignoring unreadable save: " + e.Message);
                return null;
            }
        }

        public static void Delete(TrackDef track)
        {
            string path = FilePath(track);
            if (File.Exists(path)) File.Delete(path);
        }

        public static string Describe(RaceSnapshot s, bool laps = true)
        {
            // If SavedAt won't parse, the time part is left blank. A save from today shows only
            // the clock time, and older ones also show the month and day.
            string when = DateTime.TryParse(s.SavedAt, out var dt)
                ? dt.ToString(dt.Date == DateTime.Today ? "h:mm tt" : "MMM d, h:mm tt") : "";
            // The lap is clamped for display. With Laps = 3, a PlayerLap of 0 shows LAP 1/3 and a
            // PlayerLap of 4 shows LAP 3/3.
            string lap = laps ? $"LAP {Mathf.Clamp(s.PlayerLap, 1, s.Laps)}/{s.Laps}   ·   " : "";
            return $"{lap}P{s.PlayerPosition}   ·   {NeonGui.FormatTime(s.RaceTime)}   ·   {when}";
        }
    }
}
