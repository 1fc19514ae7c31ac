using System;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// How hard the rivals drive at one difficulty. Every figure is a share of
    /// what the craft itself can do (its top speed, its turn rate, its boost),
    /// so Benchmark, at one across the board, is the line the craft allows and
    /// the difficulties sit at or under it.
    /// </summary>
    public class RivalPace
    {
        /// <summary>The difficulty this pace is, for the logs.</summary>
        public readonly string Name;

        /// <summary>Skill of the slowest of the field; the fastest rival is 1.</summary>
        public readonly float SlowestSkill;

        /// <summary>Multiplies a rival's top speed.</summary>
        public readonly float TopSpeed;

        /// <summary>How close to the craft's turn limit the corners are taken (1 = the limit).</summary>
        public readonly float Corner;

        /// <summary>How much of the boost tank is spent (0 none, 1 all of it).</summary>
        public readonly float Boost;

        /// <summary>How strongly a rival eases off ahead of the players and pushes on behind them.</summary>
        public readonly float Rubber;

        /// <summary>How far a rival drifts off its line, as a share of its style's wobble.</summary>
        public readonly float Wobble;

        /// <summary>Start-light reaction in a drag race, seconds, before the driver's launch.</summary>
        public readonly float ReactionMin, ReactionMax;

        RivalPace(string name, float slowestSkill, float topSpeed, float corner, float boost,
                  float rubber, float wobble, float reactionMin, float reactionMax)
        {
            Name = name;
            SlowestSkill = slowestSkill;
            TopSpeed = topSpeed;
            Corner = corner;
            Boost = boost;
            Rubber = rubber;
            Wobble = wobble;
            ReactionMin = reactionMin;
            ReactionMax = reactionMax;
        }

        /// <summary>The line the craft itself allows: full speed, the turn limit, all the boost,
        /// no wobble and no regard for anyone else. PaceTest measures the field against it.</summary>
        public static readonly RivalPace Benchmark = new RivalPace("Benchmark", 1f, 1f, 1f, 1f, 0f, 0f,
            RaceManager.PerfectLaunch, RaceManager.PerfectLaunch);

        static readonly RivalPace Easy = new RivalPace("Easy", 0.76f, 0.93f, 0.86f, 0.5f, 1f, 1.2f,
            RaceManager.PerfectLaunch * 2f, RaceManager.PerfectLaunch * 4f);

        static readonly RivalPace Medium = new RivalPace("Medium", 0.84f, 0.97f, 0.93f, 0.75f, 0.6f, 1f,
            RaceManager.PerfectLaunch * 1.5f, RaceManager.PerfectLaunch * 2.8f);

        static readonly RivalPace Hard = new RivalPace("Hard", 0.9f, 1f, 0.98f, 1f, 0.3f, 0.8f,
            RaceManager.PerfectLaunch, RaceManager.PerfectLaunch * 2f);

        /// <summary>The pace at a difficulty.</summary>
        public static RivalPace For(Difficulty difficulty) => difficulty switch
        {
            Difficulty.Easy => Easy,
            Difficulty.Hard => Hard,
            _ => Medium,
        };

        /// <summary>The pace of the difficulty in the settings, or the one named after
        /// -neonDifficulty.</summary>
        public static RivalPace Current
        {
            get
            {
                string named = DevArgs.Value("-neonDifficulty");
                if (named != null && Enum.TryParse(named, true, out Difficulty d)
                    && Enum.IsDefined(typeof(Difficulty), d))
                    return For(d);
                return For(GameSettings.Current.Difficulty);
            }
        }
    }
}
