using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// What this copy of the game is allowed to do: the free demo, or the full game. Any licence check that says the copy is owned
    /// makes it the full game; otherwise it's the demo.
    /// </summary>
    public static class Edition
    {
        /// <summary>True when a licence check has said this copy is the full game.</summary>
        public static bool FullGame => QA || StoreLicence.Owned || devFull || SteamPlatform.OwnsFullGame || DirectLicence.Owned;

        /// <summary>
        /// The version number on the menu: the version of this build (<see cref="Application.version"/>), with <c>QA</c> on the end
        /// when this build is the QA one.
        /// </summary>
        public static string Version => QA ? Application.version + " QA" : Application.version;

        /// <summary>True when this copy is locked away from the circuits that need the full game.</summary>
        public static bool IsDemo => !FullGame && !Progression.DevUnlocked;

        /// <summary>True when the store licence is simulated.</summary>
        public static readonly bool Store = StoreLicence.Simulated;

        /// <summary>-neonFullGame on the command line treats this copy as the full game.</summary>
        private static readonly bool devFull = DevArgs.Has("-neonFullGame");

        /// <summary>True for the QA build.</summary>
        public static readonly bool QA = false;
    }

    /// <summary>
    /// Which circuits the current copy can race: a fresh account has the opening tracks, and the rest unlock by finishing high
    /// enough on the one before. Progress is kept per track (<see cref="TrackProgress"/>).
    /// </summary>
    public static class Progression
    {
        /// <summary>QA: -neonTrack unlocks and races anywhere without having to finish earlier tracks.</summary>
        public static bool DevUnlocked;

        /// <summary>The circuit that <paramref name="t"/> unlocks, or null at the end of the line.</summary>
        public static TrackDef NextTrack(TrackDef t) => System.Array.Find(Tracks.All, n => n.UnlockedBy == t);

        /// <summary>True when the full game is needed to reach this circuit at all.</summary>
        public static bool NeedsFullGame(TrackDef t) => t.UnlockedBy != null && Edition.IsDemo;

        /// <summary>
        /// A demo copy only ever sees the opener of each set. DevUnlocked also clears IsDemo, so
        /// with it every circuit opens; otherwise a later circuit needs the flag RecordResult sets.
        /// </summary>
        public static bool IsUnlocked(TrackDef t) => !NeedsFullGame(t)
            && (t.UnlockedBy == null   // the opener of each set is always there
                || DevUnlocked
                || Progress.For(t).Unlocked);

        /// <summary>
        /// Record a finish on <paramref name="track"/>: if it put you in the top N, the circuit it opens is unlocked and the
        /// drivers in the top N go into its starting field.
        /// </summary>
        public static void RecordResult(TrackDef track, RaceManager race)
        {
            var next = NextTrack(track);
            // QualifyingPlaces belongs to the circuit being opened, not the one just raced.
            // Pacific Blue opens Ocean Drive with 4, so a Position of 4 qualifies and 5 records
            // nothing.
            if (next == null || race.Player.Position > next.QualifyingPlaces) return;

            var field = new System.Collections.Generic.List<string>();
            // Every racer within the places goes in, the player included, in Standings order.
            foreach (var r in race.Standings) if (r.Position <= next.QualifyingPlaces) field.Add(r.Craft.DisplayName);

            // Each qualifying run replaces the stored field. Unlocked is only ever set true here,
            // and the change is saved at once.
            var p = Progress.For(next);
            p.Unlocked = true;
            p.Field = field.ToArray();
            Progress.Save();
            Debug.Log("[ZalveZo] Qualified for " + next.Name + ": " + string.Join(", ", field));
        }

        /// <summary>The drivers who qualified for this circuit, or null when none are recorded.</summary>
        public static string[] QualifiedField(TrackDef t)
        {
            var field = Progress.For(t).Field;
            // An empty field reads as null, so callers test only for null.
            return field != null && field.Length > 0 ? field : null;
        }
    }
}
