/*
 * Keeps head-to-head win and loss counts against named drivers in Progress.Data.Rivals and picks
 * the nemesis from them. After a race, RaceFinished compares the player's position with each named
 * non-player racer, updates that driver's record through For, then saves progress.
 */
using UnityEngine;

namespace ZalveZo
{
    // 對每位具名車手的勝負紀錄,存在 Progress 裡;輸給他最多的就是宿敵。
    [System.Serializable]
    public class RivalRecord
    {
        public string Name;
        public int Wins, Losses;
    }

    public static class Rivalry
    {
        public const int ColoursAt = 5;
        const int NemesisAt = 3;

        public static RivalRecord For(string name)
        {
            var list = Progress.Data.Rivals;
            var rec = list.Find(r => r.Name == name);
            // Creates the record on first lookup and appends it, so each name gets at most one
            // entry and the caller always gets a record it can change.
            if (rec == null) list.Add(rec = new RivalRecord { Name = name });
            return rec;
        }

        /// <summary>
        /// Unlike For, this only reads: an unknown name returns 0 and no record is added.
        /// </summary>
        public static int Wins(string name) => Progress.Data.Rivals.Find(r => r.Name == name)?.Wins ?? 0;

        // 宿敵:他贏你的次數多於你贏他的,而且至少 NemesisAt 次;取差距最大的一位
        public static string Nemesis
        {
            get
            {
                RivalRecord worst = null;
                // Takes the biggest margin of losses over wins. For example, 1-4 (margin 3) beats
                // 2-3 (margin 1). On a tie the earlier record in the list stays, because the
                // comparison is strict.
                foreach (var r in Progress.Data.Rivals)
                    if (r.Losses >= NemesisAt && r.Losses > r.Wins &&
                        (worst == null || r.Losses - r.Wins > worst.Losses - worst.Wins)) worst = r;
                // Null when no driver has lost to the player at least NemesisAt times with losses
                // above wins.
                return worst?.Name;
            }
        }

        // 比賽結束後呼叫:名次在對手之前記一勝,否則記一敗
        public static void RaceFinished(RaceManager race)
        {
            var me = race.Player;
            if (me == null) return;
            int pos = me.Position;
            foreach (var r in race.Racers)
            {
                if (r.IsPlayer || Drivers.For(r.Craft.DisplayName) == null) continue;
                var rec = For(r.Craft.DisplayName);
                // A lower Position is further ahead. An equal position counts as a loss.
                if (pos < r.Position) rec.Wins++; else rec.Losses++;
            }
            Progress.Save();
            Debug.Log("[ZalveZo] Head to head: " + string.Join(", ",
                Progress.Data.Rivals.ConvertAll(r => $"{r.Name} {r.Wins}-{r.Losses}")));
        }
    }
}
