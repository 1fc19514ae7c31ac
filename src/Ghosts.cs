using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// One recorded lap. Pure data: position and heading sampled at a fixed interval from the
    /// moment you left the line, so playback is a lookup, never a re-simulation.
    /// </summary>
    public class GhostRun
    {
        /// <summary>
        /// Written first and checked first on load; a file that starts with anything else reads
        /// back as null.
        /// </summary>
        const uint Magic = 1212633664u;
        const int Version = 2;   // a file of any other version reads back as nothing

        /// <summary>The lap's length in seconds. Ranking compares these.</summary>
        public float Time;
        public int Count => Times.Count;
        /// <summary>
        /// The last sample's time, which Finish sets to the lap time; 0 for an empty run.
        /// </summary>
        public float Duration => Count > 0 ? Times[Count - 1] : 0f;

        /// <summary>The track's lap length when this was recorded; a different one rejects the file.</summary>
        public float TrackLength;

        /// <summary>
        /// Four parallel lists where one index is one sample. Times must rise and Distances must
        /// never fall, because both are binary-searched.
        /// </summary>
        public readonly List<float> Times = new List<float>();
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Quaternion> Rotations = new List<Quaternion>();
        public readonly List<float> Distances = new List<float>();

        static string PathFor(TrackDef track)
            => Path.Combine(Application.persistentDataPath, "ghosts", track.Id + ".ghost");

        public void Add(float t, Vector3 position, Quaternion rotation, float distance)
        {
            // Times goes in first, so Count already includes this sample and Distances[Count - 2]
            // is the one before it. Swapping the order would compare against the wrong entry.
            Times.Add(t);
            // A lap has no backwards: squash the turnaround on the line so distance stays the
            // inverse function of time that TimeAt needs.
            Distances.Add(Count > 1 ? Mathf.Max(distance, Distances[Count - 2]) : distance);
            Positions.Add(position);
            Rotations.Add(rotation);
        }

        /// <summary>Where the ghost was <paramref name="t"/> seconds into its lap.</summary>
        public void Sample(float t, out Vector3 position, out Quaternion rotation)
        {
            // Needs at least two samples. Load and Finish only ever produce runs with two or more.
            int next = Times.BinarySearch(t);
            if (next < 0) next = ~next;   // the first sample at or after t
            next = Mathf.Clamp(next, 1, Count - 1);
            int prev = next - 1;

            // InverseLerp clamps to 0..1, so a t outside the run holds the end sample. Samples at
            // 1.00 and 1.05 with t = 1.02 give c = 0.4.
            float c = Mathf.InverseLerp(Times[prev], Times[next], t);
            position = Vector3.Lerp(Positions[prev], Positions[next], c);
            rotation = Quaternion.Slerp(Rotations[prev], Rotations[next], c);
        }

        /// <summary>
        /// How long into its lap the ghost was as far round as <paramref name="distance"/> —
        /// which is what makes the delta readout work: it compares where you are to where it was,
        /// not what the lap timer reads. Out of range (the ghost wasn't that far yet, or is already
        /// done) comes back NaN rather than clamping, so the readout can show "not now" instead of a
        /// wrong number.
        /// </summary>
        public float TimeAt(float distance)
        {
            if (Count < 2 || distance < Distances[0] || distance > Distances[Count - 1])
                return float.NaN;

            // Where squashed distances repeat, InverseLerp of equal ends gives 0, so the earlier
            // sample's time comes back. Samples 100 at 2.00 and 110 at 2.05 give 2.02 for 104.
            int next = Distances.BinarySearch(distance);
            if (next < 0) next = ~next;   // the first sample at or beyond distance
            next = Mathf.Clamp(next, 1, Count - 1);
            return Mathf.Lerp(Times[next - 1], Times[next],
                Mathf.InverseLerp(Distances[next - 1], Distances[next], distance));
        }

        /// <summary>Null when there's none, or the track's own lap length has moved on.</summary>
        public static GhostRun Load(TrackDef track, float trackLength)
        {
            // A short file makes BinaryReader throw, and that lands in the catch below as a logged
            // null.
            try
            {
                string path = PathFor(track);
                if (!File.Exists(path)) return null;

                using (var f = File.OpenRead(path))
                using (var r = new BinaryReader(f))
                {
                    if (r.ReadUInt32() != Magic || r.ReadInt32() != Version) return null;

                    // Fields are read in the order Save writes them. A stored length more than 1
                    // away from the track's rejects the file.
                    var g = new GhostRun { Time = r.ReadSingle(), TrackLength = r.ReadSingle() };

                    // A rebuilt track is a different distance to lap, and every distance in the
                    // file with it. Rejecting costs one lap and is noticed at a glance.
                    if (Mathf.Abs(g.TrackLength - trackLength) > 1f) return null;

                    // Each sample is nine floats: time, position xyz, rotation xyzw, distance. Add
                    // re-applies the no-backwards rule on load.
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                        g.Add(r.ReadSingle(),
                            new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                            new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                            r.ReadSingle());
                    // With fewer than two samples there is nothing to interpolate between.
                    return g.Count >= 2 ? g : null;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't read the {track.Name} ghost: {e.Message}");
                return null;
            }
        }

        /// <summary>Removes the track's saved ghost.</summary>
        public static void Delete(TrackDef track)
        {
            try
            {
                File.Delete(PathFor(track));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't remove the {track.Name} ghost: {e.Message}");
            }
        }

        // SafeFile, not File.WriteAllBytes: an Exit during the save can't leave a loader with half a ghost to reject.
        public void Save(TrackDef track)
        {
            string path = PathFor(track);
            try
            {
                SafeFile.Write(path, s =>
                {
                using var w = new BinaryWriter(s);
                w.Write(Magic);
                w.Write(Version);
                w.Write(Time);
                w.Write(TrackLength);
                w.Write(Count);
                // Per-sample layout has to mirror Load exactly. Changing it means bumping Version
                // so older files read as null instead of misreading.
                for (int i = 0; i < Count; i++)
                {
                    var p = Positions[i];
                    var o = Rotations[i];
                    w.Write(Times[i]);
                    w.Write(p.x); w.Write(p.y); w.Write(p.z);
                    w.Write(o.x); w.Write(o.y); w.Write(o.z); w.Write(o.w);
                    w.Write(Distances[i]);
                }
                });
                Debug.Log($"[ZalveZo] Ghost saved for {track.Name}: {NeonGui.FormatTime(Time)}, {Count} samples");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't save the {track.Name} ghost: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Races you against your own fastest lap on the track: records each lap of a race that
    /// counts, keeps the fastest, and plays it back as a fading ghost alongside the delta readout.
    /// A settings toggle hides the ghost.
    /// </summary>
    public class Ghosts : MonoBehaviour
    {
        // Test hook: records laps even when the race doesn't count.
        public static bool RecordForTest = false;

        // Seconds behind (+) or ahead (-) of the best lap at the same distance; NaN when there's
        // nothing to compare.
        public static float Delta { get; private set; } = float.NaN;

        /// <summary>
        /// That is 20 samples a second, 36 bytes each, so a 60 s lap is about 1200 samples, roughly
        /// 43 KB.
        /// </summary>
        const float SampleEvery = 0.05f;

        // The ghost fades out as the camera closes in — it mustn't fill the frame or hide a rival.
        const float FadeNear = 4f;
        const float FadeFar = 12f;

        RaceManager race;
        Transform cam;

        GhostRun best;          // what's being chased
        GhostRun recording;     // the lap being run
        float nextSample;
        /// <summary>
        /// NaN means no lap start is being watched. Otherwise it holds the LapStart seen when
        /// watching began.
        /// </summary>
        float recordingLapStart = float.NaN;

        Transform ghost;
        Material ghostMat;
        Color tint;

        public void Init(RaceManager race, Transform cam, WorldMaterials mats)
        {
            this.race = race;
            this.cam = cam;

            best = GhostRun.Load(race.Def, race.Track.Length);
            tint = NeonTheme.BrandCyan;

            // A copy, so tinting the ghost leaves mats.Trail untouched for everything else that
            // uses it.
            ghostMat = new Material(mats.Trail) { name = "Ghost" };
            ghostMat.SetTexture("_MainTex", Texture2D.whiteTexture);
            ghostMat.SetFloat("_Intensity", 6f);

            ghost = CraftFactory.CreateGhost(ghostMat, transform).transform;
            ghost.gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            if (race == null) return;
            var p = race.Player;
            if (p == null) return;

            // Record runs before Show, so a best lap set this frame is already the one chased this
            // frame.
            Record(p);
            Show(p);
        }

        void Record(RacerState p)
        {
            bool racing = race.Phase == RacePhase.Racing && !p.Finished;

            // Only races that count are recorded.
            if (!race.Counts && !RecordForTest) return;

            // Your lap start moves the moment you cross the line — catching that is
            // the whole of "has the lap finished".
            if (!float.IsNaN(recordingLapStart) && !Mathf.Approximately(p.LapStart, recordingLapStart))
            {
                // The new lap start minus the old one is the time of the lap just ended.
                float lap = p.LapStart - recordingLapStart;
                Finish(lap, p);
                // Cleared whether or not the lap was kept, so the next lap always records from
                // scratch.
                recording = null;
            }

            // The lap-end check sits above this return, so a line crossed on the frame racing
            // stops is still handled before the start is forgotten.
            if (!racing) { recordingLapStart = float.NaN; return; }

            if (recording == null)
            {
                // Caught the lap part-way: a partial recording isn't a lap, so wait for the next line.
                if (race.RaceTime - p.LapStart > 0.2f) { recordingLapStart = p.LapStart; return; }

                recording = new GhostRun { TrackLength = race.Track.Length };
                recordingLapStart = p.LapStart;
                nextSample = 0f;
            }

            float t = race.RaceTime - p.LapStart;
            if (t >= nextSample)
            {
                // Distance along this lap, for the delta readout.
                recording.Add(t, p.Craft.transform.position, p.Craft.transform.rotation, LapDistance(p));
                // Counted from t, not from the previous target, so a long frame doesn't trigger a
                // burst of catch-up samples. Below 20 fps samples are simply sparser.
                nextSample = t + SampleEvery;
            }
        }

        void Finish(float lapTime, RacerState p)
        {
            if (recording == null || recording.Count < 2 || lapTime <= 0f) return;
            if (race.Track.Loop && p.Lap < 2) return;   // the first crossing isn't a full lap

            // A tie keeps the existing best.
            if (best != null && lapTime >= best.Time) return;

            // Close it on the line at the lap's real time: the sample rate never lands exactly on it.
            recording.Add(lapTime, p.Craft.transform.position, p.Craft.transform.rotation,
                          race.Track.Loop ? race.Track.Length : LapDistance(p));
            // If the save fails, that is only logged; the in-memory best is still replaced.
            recording.Time = lapTime;
            recording.Save(race.Def);
            best = recording;
        }

        // Loop laps accumulate, so one-lap distances roll over at each line; point-to-point runs
        // to a fixed finish and counts straight through.
        float LapDistance(RacerState p)
            => race.Track.Loop ? p.Progress - (p.Lap - 1) * race.Track.Length : p.Progress;

        /// <summary>
        /// Delta is static, so a HUD read after this object is gone would otherwise show a stale
        /// value.
        /// </summary>
        void OnDestroy() => Delta = float.NaN;

        void Show(RacerState p)
        {
            float t = race.RaceTime - p.LapStart;
            bool have = best != null && race.Phase == RacePhase.Racing && !p.Finished
                        && (!race.Track.Loop || p.Lap >= 1) && t >= 0f;

            if (have)
            {
                float behind = best.TimeAt(LapDistance(p));
                // Positive means behind. At 150 m you read 12.3 s where the ghost read 12.0 s, so
                // Delta = +0.3.
                Delta = float.IsNaN(behind) ? float.NaN : t - behind;
            }
            else Delta = float.NaN;

            // The settings toggle only hides the model; Delta is computed regardless. The ghost
            // disappears once its own lap is over.
            bool show = have && GameSettings.Current.Ghost && t <= best.Duration;
            if (ghost.gameObject.activeSelf != show) ghost.gameObject.SetActive(show);
            if (!show) return;

            best.Sample(t, out var pos, out var rot);
            ghost.SetPositionAndRotation(pos, rot);

            float fade = cam != null
                ? Mathf.InverseLerp(FadeNear, FadeFar, Vector3.Distance(cam.position, pos))
                : 1f;
            // Alpha tops out at 0.55. With the camera 8 m away, fade is 0.5 and alpha is 0.275; at
            // 4 m or closer it is 0.
            ghostMat.SetColor("_Tint", new Color(tint.r, tint.g, tint.b, 0.55f * fade));
        }
    }
}
