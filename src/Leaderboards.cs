using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>Global lap ranking per track. No-op when Steam isn't running.</summary>
    public static class Leaderboards
    {
        static readonly Dictionary<string, Rank> ranks = new Dictionary<string, Rank>();
        static readonly Dictionary<string, SteamLeaderboard_t> boards = new Dictionary<string, SteamLeaderboard_t>();
        static readonly List<object> pending = new List<object>();

        public readonly struct Rank
        {
            public readonly int Position, Of;
            public Rank(int position, int of) { Position = position; Of = of; }
        }

        /// <summary>The most recent ranking for a track this session, if one was submitted.</summary>
        public static bool TryGetRank(TrackDef track, out Rank rank) => ranks.TryGetValue(track.Id, out rank);

        // Each layout gets its own board: times across layouts aren't comparable. The first
        // layout keeps the original name, so boards and times already uploaded carry over.
        public static string BoardName(TrackDef track) => track.Layout <= 1
            ? "NR_" + track.Id
            : $"NR_{track.Id}_{track.Layout}";

        /// <summary>
        /// Submit a lap in seconds. KeepBest on a board sorted ascending: only a faster time
        /// moves the entry.
        /// </summary>
        public static void Submit(TrackDef track, float seconds)
        {
            if (!SteamPlatform.Running || SteamUtils.GetAppID().m_AppId != 0 || seconds <= 0f
                || !RaceManager.CurrentRaceCounts || Progression.DevUnlocked) return;

            int ms = Mathf.RoundToInt(seconds * 1000f);
            string name = BoardName(track);
            if (boards.TryGetValue(name, out var cached)) { Upload(track, cached, ms); return; }

            var find = CallResult<LeaderboardFindResult_t>.Create();
            pending.Add(find);
            find.Set(SteamUserStats.FindOrCreateLeaderboard(name,
                ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending,
                ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeMilliSeconds), (r, failed) =>
            {
                pending.Remove(find);
                if (failed || r.m_bLeaderboardFound == 0)
                { Debug.LogWarning($"[ZalveZo] No leaderboard for {track.Name}"); return; }
                boards[name] = r.m_hSteamLeaderboard;
                Upload(track, r.m_hSteamLeaderboard, ms);
            });
        }

        static void Upload(TrackDef track, SteamLeaderboard_t board, int ms)
        {
            var upload = CallResult<LeaderboardScoreUploaded_t>.Create();
            pending.Add(upload);
            upload.Set(SteamUserStats.UploadLeaderboardScore(board,
                ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, ms, null, 0), (r, failed) =>
            {
                pending.Remove(upload);
                if (failed || r.m_bSuccess == 0)
                { Debug.LogWarning($"[ZalveZo] Leaderboard upload failed for {track.Name}"); return; }
                int of = SteamUserStats.GetLeaderboardEntryCount(board);
                ranks[track.Id] = new Rank(r.m_nGlobalRankNew, of);
                Debug.Log($"[ZalveZo] {track.Name} world rank {r.m_nGlobalRankNew} of {of}");
            });
        }
    }
}
