/*
 * Stores a race replay as a binary file and reads it back. ReplayInfo holds the per-race summary,
 * and ReplayData holds one shared list of sample times plus one frame list per racer, where
 * Frames[k][i] is racer k at Times[i]. Save writes a four-byte marker, a version number and the
 * summary uncompressed, then a gzip block with the start time, lap marks, counts, times and every
 * racer's frames. ReadInfo stops after the summary, while Load reads the summary and then
 * decompresses the block in the same field order. Sample blends a racer's two neighbouring frames
 * to give a position at any moment.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Summary of one replay, written uncompressed ahead of the frame data so it can be read on its
    /// own.
    /// </summary>
    public class ReplayInfo
    {
        public string Track;
        public int Laps;
        public long WhenUtc;       // kept in UTC on disk so a recording made in one timezone sorts the same in another
        public int Place;          // where the subject finished
        public int Field;          // how many were running; 1 is a time trial
        public float PlayerTime;   // -1 if they didn't finish
        public string[] Names;
        public int Paint, Glow, Livery;
        public string Chassis;
        public float Length;
        public int Layout = 1;     // the track layout it was recorded on; files from before this field read as 1
        /// <summary>
        /// False when Track matches no entry in Tracks.All, as well as when the layout number
        /// differs.
        /// </summary>
        public bool OnCurrentLayout => Def != null && Layout == Def.Layout;
        /// <summary>
        /// WhenUtc holds DateTime ticks and is turned into local time only for display.
        /// </summary>
        public System.DateTime When => new System.DateTime(WhenUtc, System.DateTimeKind.Utc).ToLocalTime();
        /// <summary>
        /// A linear search over Tracks.All on every access; it yields null for a track id that is
        /// no longer listed.
        /// </summary>
        public TrackDef Def => System.Array.Find(Tracks.All, t => t.Id == Track);
    }

    // Everyone's positions for every part of a whole race, lined up by time.
    public class ReplayData
    {
        /// <summary>
        /// ReadHeader accepts any version from 1 up to this value; version 2 added Layout at the
        /// end of the summary.
        /// </summary>
        const int Version = 2;
        static readonly byte[] Magic = { (byte)'N', (byte)'R', (byte)'R', (byte)'P' };

        public ReplayInfo Info = new ReplayInfo();
        /// <summary>
        /// Shared timeline for every racer; Sample's BinarySearch needs these in ascending order.
        /// </summary>
        public readonly List<float> Times = new List<float>();
        /// <summary>
        /// Each inner list must hold exactly Times.Count frames, because Load reads that many per
        /// racer whatever Save wrote.
        /// </summary>
        public readonly List<List<ReplayFrame>> Frames = new List<List<ReplayFrame>>();
        public readonly List<float> LapMarks = new List<float>();
        public float GoTime = -1f;

        /// <summary>
        /// The last sample time, or 0 with no samples; Save copies it into Info.Length.
        /// </summary>
        public float Length => Times.Count > 0 ? Times[Times.Count - 1] : 0f;
        /// <summary>
        /// Needs at least two samples so that Sample has a span to blend across.
        /// </summary>
        public bool HasRace => Times.Count > 1 && Frames.Count > 0;

        /// <summary>
        /// BinarySearch gives the index of an exact match or the bitwise complement of the
        /// insertion point. With Times {0, 0.1, 0.2} and t = 0.15 it returns ~2, so i = 2, a =
        /// f[1], b = f[2] and u = 0.5. A t at or before 0 gives i = 0 and the first frame, and a t
        /// past 0.2 gives i = 3 and the last frame.
        /// </summary>
        public ReplayFrame Sample(int racer, float t)
        {
            var f = Frames[racer];
            int i = Times.BinarySearch(t);
            if (i < 0) i = ~i;
            if (i <= 0) return f[0];
            if (i >= Times.Count) return f[f.Count - 1];

            // A jump of more than 40 units between frames is a respawn; snap to the nearer frame
            // rather than sliding across the gap.
            var a = f[i - 1];
            var b = f[i];
            // Compares squared distance against 40 squared to avoid a square root; on an exact tie
            // between the two distances in time, b is chosen.
            if ((b.Position - a.Position).sqrMagnitude > 40f * 40f)
                return t - Times[i - 1] < Times[i] - t ? a : b;

            // An exact hit on Times[i] gives u = 1, so the result equals frame b.
            float u = Mathf.InverseLerp(Times[i - 1], Times[i], t);
            return new ReplayFrame {
                Position = Vector3.Lerp(a.Position, b.Position, u),
                Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, u),
                Speed = Mathf.Lerp(a.Speed, b.Speed, u),
                Boost = Mathf.Lerp(a.Boost, b.Boost, u),
                Steer = Mathf.Lerp(a.Steer, b.Steer, u),
                Throttle = Mathf.Lerp(a.Throttle, b.Throttle, u),
                Grounded = u < 0.5f ? a.Grounded : b.Grounded,
            };
        }

        /// <summary>
        /// Length is copied into the summary first so the summary matches the body it precedes.
        /// </summary>
        public void Save(string path)
        {
            Info.Length = Length;
            SafeFile.Write(path, file =>
            {
                var head = new BinaryWriter(file);
                head.Write(Magic);
                head.Write(Version);
                WriteInfo(head, Info);  // the browser reads this and stops, so it never has to lever open the block under it
                // Flushed so the summary bytes reach the file before the gzip stream starts
                // writing after them.
                head.Flush();

                // The true argument leaves the file open when the gzip stream is disposed;
                // disposing it finishes the compressed data.
                using (var zip = new GZipStream(file, CompressionLevel.Optimal, true))
                {
                    var w = new BinaryWriter(zip);
                    w.Write(GoTime);
                    w.Write(LapMarks.Count);
                    foreach (float m in LapMarks) w.Write(m);
                    // Times.Count goes before Frames.Count, and Load reads them back as frames,
                    // then racers, in that order.
                    w.Write(Times.Count);
                    w.Write(Frames.Count);
                    foreach (float t in Times) w.Write(t);
                    foreach (var racer in Frames)
                        foreach (var f in racer)
                        {
                            // Each frame is eleven floats and one bool, 45 bytes before
                            // compression; Load reads them back in this exact order.
                            w.Write(f.Position.x); w.Write(f.Position.y); w.Write(f.Position.z);
                            w.Write(f.Rotation.x); w.Write(f.Rotation.y); w.Write(f.Rotation.z); w.Write(f.Rotation.w);
                            w.Write(f.Speed); w.Write(f.Boost);
                            w.Write(f.Steer); w.Write(f.Throttle);
                            w.Write(f.Grounded);
                        }
                    w.Flush();
                }
            });
        }

        // Enough to list a replay without loading all of it. Null rather than throwing, since a file like
        // this sits on disk between updates and can easily be one made by something older or newer.
        public static ReplayInfo ReadInfo(string path)
        {
            // Any failure, including a missing file or a truncated summary, ends up in the catch
            // and gives null.
            try
            {
                using var file = File.OpenRead(path);
                return ReadHeader(new BinaryReader(file));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't read replay {path}: {e.Message}");
                return null;
            }
        }

        public static ReplayData Load(string path)
        {
            try
            {
                using var file = File.OpenRead(path);
                var head = new BinaryReader(file);
                var data = new ReplayData { Info = ReadHeader(head) };
                // ReadHeader returns null for a file with the wrong marker or an unaccepted
                // version.
                if (data.Info == null) return null;  // not one of ours, or from a newer build
                // Decompression starts wherever the summary reading left the file position.
                using var zip = new GZipStream(file, CompressionMode.Decompress);
                var r = new BinaryReader(zip);
                data.GoTime = r.ReadSingle();
                int marks = r.ReadInt32();
                for (int m = 0; m < marks; m++) data.LapMarks.Add(r.ReadSingle());
                int frames = r.ReadInt32();
                int racers = r.ReadInt32();
                for (int i = 0; i < frames; i++) data.Times.Add(r.ReadSingle());
                for (int k = 0; k < racers; k++)
                {
                    // The list is created with room for the frame count so it does not grow while
                    // filling.
                    var list = new List<ReplayFrame>(frames);
                    for (int i = 0; i < frames; i++)
                        list.Add(new ReplayFrame {
                            Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                            Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                            Speed = r.ReadSingle(), Boost = r.ReadSingle(),
                            Steer = r.ReadSingle(), Throttle = r.ReadSingle(), Grounded = r.ReadBoolean(),
                        });
                    data.Frames.Add(list);
                }
                return data;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[ZalveZo] Couldn't load replay {path}: {e.Message}");
                return null;
            }
        }

        static ReplayInfo ReadHeader(BinaryReader r)
        {
            var magic = r.ReadBytes(4);
            // ReadBytes returns fewer than four bytes on a short file, which the length check
            // rejects before indexing.
            if (magic.Length != 4 || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3]) return null;
            int version = r.ReadInt32();
            // A version newer than this build's is refused outright rather than misread.
            if (version < 1 || version > Version) return null;

            var info = new ReplayInfo {
                Track = r.ReadString(), Laps = r.ReadInt32(),
                WhenUtc = r.ReadInt64(), Place = r.ReadInt32(), Field = r.ReadInt32(), PlayerTime = r.ReadSingle(),
            };
            int names = r.ReadInt32();
            info.Names = new string[names];
            for (int i = 0; i < names; i++) info.Names[i] = r.ReadString();
            info.Paint = r.ReadInt32(); info.Glow = r.ReadInt32(); info.Livery = r.ReadInt32();
            info.Chassis = r.ReadString();
            info.Length = r.ReadSingle();
            // Version 1 files stop after Length, so their layout is taken as 1.
            info.Layout = version >= 2 ? r.ReadInt32() : 1;
            return info;
        }

        /// <summary>
        /// Must write fields in the order ReadHeader reads them. Null strings are written as empty
        /// and a null Names as a count of zero, so the file always stays readable.
        /// </summary>
        static void WriteInfo(BinaryWriter w, ReplayInfo i)
        {
            w.Write(i.Track ?? "");
            w.Write(i.Laps);
            w.Write(i.WhenUtc);
            w.Write(i.Place); w.Write(i.Field); w.Write(i.PlayerTime);
            w.Write(i.Names?.Length ?? 0);
            if (i.Names != null) foreach (string n in i.Names) w.Write(n ?? "");
            w.Write(i.Paint); w.Write(i.Glow); w.Write(i.Livery);
            w.Write(i.Chassis ?? "");
            w.Write(i.Length);
            // Layout is always written, matching the current Version of 2.
            w.Write(i.Layout);
        }
    }
}
