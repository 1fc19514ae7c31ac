using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A course: its nodes, boost pads, jumps and the settings the spline is built from.
    /// </summary>
    public class TrackDef
    {
        public string Id, Name, Tagline, MapTagline, Location, Blurb;
        public IReadOnlyList<TrackNode> Nodes;
        public (float at, float speed)[] BoostPads;
        public bool Loop;      // a circuit: the start tile and the finish line are the same place
        public bool Drag;      // straight only
        public float RunUp, RunOut;
        public TrackTheme Theme;
        // Everything below is additive — courses that don't set it play exactly as before.
        public TrackSet Set;             // a lap course is part of a set; a standalone run isn't
        public float[] Jumps;            // metres where the ground opens into a lip the car goes airborne off
        public AirShape Air;
        public bool Freeform;
        public bool SpinGravity;
        public bool Engineered;
        public int Seed;
        public string SaveFile;          // relative to streaming assets
        public TrackDef UnlockedBy;      // null → always there
        public int QualifyingPlaces;
        public float Gravity = 26f;
        public int Layout = 1;

        public TrackSpline BuildSpline()
            => !Loop ? new TrackSpline(Nodes, false, RunUp, RunOut, freeform: Freeform, air: Air, lampEnds: Theme == TrackTheme.River ? 1.5f : 8f) // the river's lighting is its surface glint, not its banks
                     : new TrackSpline(Nodes, true, 0, 0, freeform: Freeform, air: Air, lampEnds: Set == TrackSet.City || Engineered ? 16f : 6f);
    }
}
