// Stand-in for Unity's AudioListener: keeps volume and pause; hears nothing.
namespace UnityEngine
{
    public sealed partial class AudioListener : Behaviour
    {
        static bool paused;
        static double pauseStart, pausedTotal, lastSeen;

        public static float volume { get; set; } = 1f;

        /// <summary>Pausing stops the clock of every source that doesn't ignore the listener's pause.</summary>
        public static bool pause
        {
            get => paused;
            set
            {
                double now = StandInClock(true);
                if (value == paused) return;
                if (value) pauseStart = now;
                else pausedTotal += now - pauseStart;
                paused = value;
            }
        }

        /// <summary>dspTime, less the time spent paused unless ignorePause.</summary>
        internal static double StandInClock(bool ignorePause)
        {
            double now = AudioSettings.dspTime;
            if (now < lastSeen) { pausedTotal = 0; pauseStart = now; } // the player's clock began again
            lastSeen = now;
            if (ignorePause) return now;
            return now - pausedTotal - (paused ? now - pauseStart : 0);
        }
    }
}
