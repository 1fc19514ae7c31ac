// Stand-in for Steam: SteamUserStats, with achievements and leaderboards kept in memory.
using System.Collections.Generic;

namespace Steamworks
{
    public enum ELeaderboardSortMethod
    {
        k_ELeaderboardSortMethodNone = 0,
        k_ELeaderboardSortMethodAscending = 1,
    }

    public enum ELeaderboardDisplayType
    {
        k_ELeaderboardDisplayTypeNone = 0,
        k_ELeaderboardDisplayTypeTimeMilliSeconds = 3,
    }

    public enum ELeaderboardUploadScoreMethod
    {
        k_ELeaderboardUploadScoreMethodNone = 0,
        k_ELeaderboardUploadScoreMethodKeepBest = 1,
        k_ELeaderboardUploadScoreMethodForceUpdate = 2,
    }

    public static partial class SteamUserStats
    {
        sealed class Board
        {
            public ELeaderboardSortMethod Sort;
            public readonly Dictionary<ulong, int> Scores = new Dictionary<ulong, int>();

            public bool Better(int a, int b) { return Sort == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending ? a < b : a > b; }

            public int RankOf(int score)
            {
                int rank = 1;
                foreach (var s in Scores.Values) if (Better(s, score)) rank++;
                return rank;
            }
        }

        static readonly Dictionary<string, bool> achievements = new Dictionary<string, bool>();
        static readonly Dictionary<string, ulong> boardNames = new Dictionary<string, ulong>();
        static readonly List<Board> boards = new List<Board>(); // handle n is boards[n - 1]

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = !string.IsNullOrEmpty(pchName) && achievements.TryGetValue(pchName, out var got) && got;
            return !string.IsNullOrEmpty(pchName);
        }

        public static bool SetAchievement(string pchName)
        {
            if (string.IsNullOrEmpty(pchName)) return false;
            achievements[pchName] = true;
            return true;
        }

        public static bool StoreStats() { return true; }

        public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName,
            ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
        {
            if (string.IsNullOrEmpty(pchLeaderboardName) || pchLeaderboardName.Length > 128)
                return Dispatch.Call(new LeaderboardFindResult_t());
            if (!boardNames.TryGetValue(pchLeaderboardName, out var handle))
            {
                boards.Add(new Board { Sort = eLeaderboardSortMethod });
                handle = (ulong)boards.Count;
                boardNames[pchLeaderboardName] = handle;
            }
            return Dispatch.Call(new LeaderboardFindResult_t { m_hSteamLeaderboard = new SteamLeaderboard_t(handle), m_bLeaderboardFound = 1 });
        }

        /// <summary>KeepBest keeps the user's better score by the board's sort; ForceUpdate replaces it.</summary>
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard,
            ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            var board = Find(hSteamLeaderboard);
            if (board == null) return Dispatch.Call(new LeaderboardScoreUploaded_t { m_hSteamLeaderboard = hSteamLeaderboard, m_nScore = nScore });
            ulong me = SteamUser.GetSteamID().m_SteamID;
            bool had = board.Scores.TryGetValue(me, out var old);
            int previous = had ? board.RankOf(old) : 0;
            bool changed = !had || (old != nScore && (board.Better(nScore, old)
                || eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate));
            if (changed) board.Scores[me] = nScore;
            return Dispatch.Call(new LeaderboardScoreUploaded_t
            {
                m_bSuccess = 1, m_hSteamLeaderboard = hSteamLeaderboard, m_nScore = nScore,
                m_bScoreChanged = (byte)(changed ? 1 : 0),
                m_nGlobalRankNew = board.RankOf(board.Scores[me]), m_nGlobalRankPrevious = previous,
            });
        }

        public static int GetLeaderboardEntryCount(SteamLeaderboard_t hSteamLeaderboard)
        {
            return Find(hSteamLeaderboard)?.Scores.Count ?? 0;
        }

        static Board Find(SteamLeaderboard_t handle)
        {
            ulong n = handle.m_SteamLeaderboard;
            return n >= 1 && n <= (ulong)boards.Count ? boards[(int)n - 1] : null;
        }
    }
}
