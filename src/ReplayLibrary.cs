using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Keeps the flights of past races. The last race that counted is always
    /// kept, replaced after every race, and up to <see cref="MaxSaved"/> more can
    /// be kept for good.
    /// </summary>
    public static class ReplayLibrary
    {
        public const int MaxSaved = 50;
        
        /// <summary>
        /// Where the replays live, when they should not go into the save data
        /// folder.
        /// </summary>
        public static string FolderOverride = null;

        static string Folder
        {
            get { return FolderOverride ?? Path.Combine(Application.persistentDataPath, "replays"); }
        }

        const string Ext = ".nrreplay";

        /// <summary>Where this race's flight is rewritten, after every race.</summary>
        public static string LastPath { get { return Path.Combine(Folder, "last.nrreplay"); } }

        /// <summary>While a watch is on, this is the flight that is being played back.</summary>
        public static ReplayData Pending { get; private set; }

        /// <summary>
        /// The track that was selected before a watch started, which is selected
        /// again when it is over.
        /// </summary>
        public static TrackDef ReturnTo { get; private set; }

        /// <summary>Whether the flight that is pending is one that was kept for good.</summary>
        public static bool PendingKept { get; private set; }

        /// <summary>
        /// Put away after a race, replacing the last one — only if the race
        /// counted.
        /// </summary>
        public static void SaveLast(ReplayData data)
        {
            if (data == null || !data.HasRace || !RaceManager.CurrentRaceCounts) return;
            try { data.Save(LastPath); }
            catch (Exception e) { Debug.LogWarning("[ZalveZo] Couldn't save the replay: " + e.Message); }
        }

        /// <summary>Keeps a race for good, if there is room.</summary>
        public static bool SaveForGood(ReplayData data)
        {
            if (data == null || !data.HasRace) return false;
            
            var saved = List().FindAll(e => !e.IsLast);
            
            if (saved.Count >= MaxSaved) return false;
            
            try
            {
                data.Save(Path.Combine(Folder, string.Format("{0}-{1:yyyyMMdd-HHmmss}{2}", data.Info.Track, data.Info.When, Ext)));
                return true;
            }
            catch (Exception e) { Debug.LogWarning("[ZalveZo] Couldn't keep the replay: " + e.Message); return false; }
        }

        static bool Playable(ReplayInfo info)
        {
            return info.Def != null && info.OnCurrentLayout && !Progression.NeedsFullGame(info.Def);
        }

        /// <summary>
        /// Every flight that can be watched again right now — ones from a layout
        /// that no longer exists, or from a track that has not been reached yet,
        /// are left out. The one after a race comes first, and the ones kept are
        /// newest first.
        /// </summary>
        public static List<Entry> List()
        {
            var entries = new List<Entry>();
            if (!Directory.Exists(Folder)) return entries;

            if (File.Exists(LastPath))
            {
                var info = ReplayData.ReadInfo(LastPath);
                if (info != null && Playable(info)) entries.Add(new Entry(LastPath, info, true));
            }

            var kept = new List<Entry>();
            foreach (var file in Directory.GetFiles(Folder, "*" + Ext))
            {
                if (Path.GetFileName(file) == Path.GetFileName(LastPath)) continue;
                var info = ReplayData.ReadInfo(file);
                if (info == null || !Playable(info)) continue;
                kept.Add(new Entry(file, info, false));
            }
            kept.Sort(delegate(Entry a, Entry b) { return b.Info.WhenUtc.CompareTo(a.Info.WhenUtc); });
            entries.AddRange(kept);
            return entries;
        }

        public static void Delete(Entry e)
        {
            try { File.Delete(e.Path); }
            catch (Exception ex) { Debug.LogWarning("[ZalveZo] Couldn't delete the replay: " + ex.Message); }
        }

        /// <summary>
        /// Starts the flight that was chosen on whatever track it was flown on,
        /// keeping the one that was in hand to come back to.
        /// </summary>
        public static bool Watch(Entry e)
        {
            var data = ReplayData.Load(e.Path);
            var def = data != null ? data.Info.Def : null;
            if (data == null || !data.HasRace || def == null || !data.Info.OnCurrentLayout || Progression.NeedsFullGame(def)) return false;

            ReturnTo = Tracks.Selected;
            Pending = data;
            PendingKept = !e.IsLast;
            Tracks.Selected = def;
            RaceManager.ReturnToTitle();
            return true;
        }

        /// <summary>
        /// Starts a flight that is already in hand rather than one from the list.
        /// </summary>
        public static void TestWatch(ReplayData data)
        {
            ReturnTo = Tracks.Selected;
            Pending = data;
            PendingKept = true;
            Tracks.Selected = data.Info.Def;
            RaceManager.ReturnToTitle();
        }

        public static void Done()
        {
            Pending = null;
            if (ReturnTo != null) Tracks.Selected = ReturnTo;
            ReturnTo = null;
            RaceManager.ReturnToTitle();
        }

        public readonly struct Entry
        {
            public readonly string Path;
            public readonly ReplayInfo Info;
            public readonly bool IsLast;
            
            public Entry(string path, ReplayInfo info, bool isLast) { Path = path; Info = info; IsLast = isLast; }
        }
    }

    /// <summary>
    /// Keeps the shape of each racer's flight during a race, a sample at a time,
    /// so the race can be played back afterwards.
    /// </summary>
    public class ReplayRecorder : MonoBehaviour
    {
        public const float SampleRate = 30f;
        const float AfterFinish = 25f;
        const float MaxLength = 1800f;
        float finishedAt = -1f;

        public ReplayData Data { get; } = new ReplayData();
        RaceManager race;
        float clock;
        float nextSample;
        int lastLap;
        bool stopped;

        public void Init(RaceManager race) { this.race = race; }

        /// <summary>Stops recording.</summary>
        public void Stop() { stopped = true; }

        /// <summary>
        /// The flight, with everything that is race day's rather than the
        /// course's filled in — whether the race counted, and who it was against.
        /// </summary>
        public ReplayData Finished()
        {
            Stop();

            var info = Data.Info;
            info.Track = race.Def.Id;
            info.Layout = race.Def.Layout;
            info.Laps = race.Laps;
            info.WhenUtc = DateTime.UtcNow.Ticks;
            info.Place = race.Player.Position;
            info.Field = race.Racers.Count;
            info.PlayerTime = race.Player.Finished && !race.Player.FinishEstimated ? race.Player.FinishTime : -1f;
            info.Names = race.Racers.ConvertAll(r => r.Craft.DisplayName).ToArray();
            info.Paint = Mathf.Max(0, Array.FindIndex(Garage.Paints, o => o.Colour == Garage.PaintColour));
            info.Glow = Mathf.Max(0, Array.FindIndex(Garage.Glows, o => o.Colour == Garage.GlowColour));
            info.Livery = Garage.LiveryIndex;
            info.Chassis = Garage.CurrentChassis.Name;
            return Data;
        }

        void LateUpdate()
        {
            if (race == null || stopped || race.Phase == RacePhase.Title ||
                PauseMenu.Paused || race.Frozen) return;

            if (Data.Frames.Count == 0)
            {
                for (int i = 0; i < race.Racers.Count; i++)
                    Data.Frames.Add(new List<ReplayFrame>(4096));
            }

            clock += Time.deltaTime;
            if (Data.GoTime < 0f &&
                race.Phase != RacePhase.Countdown) Data.GoTime = clock;

            var player = race.Player;
            if (player != null && player.Lap != lastLap)
            {
                if (lastLap >= 1) Data.LapMarks.Add(clock);
                lastLap = player.Lap;
            }

            if (race.Phase == RacePhase.Finished && finishedAt < 0f)
                finishedAt = clock;

            if ((finishedAt >= 0f && clock - finishedAt > AfterFinish) ||
                clock > MaxLength) { stopped = true; return; }

            if (clock < nextSample) return;
            nextSample = clock + 1f / SampleRate;

            Data.Times.Add(clock);
            for (int i = 0; i < race.Racers.Count; i++)
            {
                var craft = race.Racers[i].Craft;
                var xf = craft.transform;
                var ctrl = craft.LastControls;
                Data.Frames[i].Add(new ReplayFrame
                {
                    Position = xf.position,
                    Rotation = xf.rotation,
                    Speed = craft.ForwardSpeed,
                    Boost = craft.BoostBlend,
                    Steer = ctrl.Steer,
                    Throttle = ctrl.Throttle,
                    Grounded = craft.Grounded
                });
            }
        }
    }
}
