using Steamworks;
using UnityEngine;

namespace ZalveZo
{
    // The things worth putting on a wall. Steam already knows who has which, so
    // these ids are how ZalveZo talks to the platform holding the list.
    public static class Achievements
    {
        public const string FirstWin = "NR_FIRST_WIN";
        public const string PerfectLaunch = "NR_PERFECT_LAUNCH";
        public const string CityChampion = "NR_CHAMPION_CITY";
        public const string OffRoadChampion = "NR_CHAMPION_OFFROAD";
        public const string SpaceChampion = "NR_CHAMPION_SPACE";
        public const string TripleCrown = "NR_TRIPLE_CROWN";
        public const string Explorer = "NR_EVERY_TRACK";

        public static void RaceFinished(TrackDef track, RaceManager race)
        {
            // Dev sessions return before anything is saved, so they neither mark tracks finished
            // nor unlock achievements.
            if (Progression.DevUnlocked) return;
            Progress.For(track).Finished = true;
            Progress.Save();

            // Any finishing place marks the track, so a loss can still complete Explorer.
            if (race.Player.Position != 1) { CheckExplorer(); return; }
            Unlock(FirstWin);

            if (track.Drag)
            {
                Unlock(track.Set == TrackSet.OffRoad ? OffRoadChampion
                     : track.Set == TrackSet.Space ? SpaceChampion : CityChampion);
                // Checked after the champion unlock, so the win that completes the set also grants
                // TripleCrown in the same call.
                if (Has(CityChampion) && Has(OffRoadChampion) && Has(SpaceChampion))
                    Unlock(TripleCrown);
            }
            CheckExplorer();
        }

        public static void PerfectLaunchMade(RaceManager race)
        {
            if (race.Def.Drag && !RaceManager.TimeTrial && race.Counts && !Progression.DevUnlocked)
                Unlock(PerfectLaunch);
        }

        static void CheckExplorer()
        {
            if (System.Array.TrueForAll(Tracks.All, t => Progress.For(t).Finished))
                Unlock(Explorer);
        }

        static bool Has(string id) => Progress.Data.Achievements.Contains(id);

        static void Unlock(string id)
        {
            // Repeat unlocks return here, so winning again neither re-saves nor calls Steam.
            if (Has(id)) return;
            Progress.Data.Achievements.Add(id);
            Progress.Save();
            Debug.Log($"[ZalveZo] Achievement {id}");
            // The local list is kept even when Steam isn't running; SyncToSteam can push it later.
            if (SteamPlatform.Running && SteamUserStats.SetAchievement(id)) SteamUserStats.StoreStats();
        }

        // Steam stores its own copy, so a save file moved between machines — or
        // one from a build that predates the platform — still shows on the wall.
        public static void SyncToSteam()
        {
            bool any = false;
            foreach (var id in Progress.Data.Achievements)
            {
                bool set;
                // Ids Steam can't report are skipped, and stats are stored once at the end, only
                // if something changed.
                if (SteamUserStats.GetAchievement(id, out set) && !set)
                    any |= SteamUserStats.SetAchievement(id);
            }
            if (any) SteamUserStats.StoreStats();
        }
    }
}
