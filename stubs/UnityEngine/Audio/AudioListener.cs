// Stand-in for Unity's AudioListener: keeps volume and pause, and makes the output frame by frame (the playing
// sources through their objects' OnAudioFilterRead, summed, then through the listener object's); nothing is played aloud.
using System;

namespace UnityEngine
{
    public sealed partial class AudioListener : Behaviour
    {
        static bool paused;
        static double pauseStart, pausedTotal, lastSeen;
        static long made;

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

        /// <summary>Makes the output, stereo at outputSampleRate, for the unscaled time passed since the last call.</summary>
        internal static void StandInMix()
        {
            int rate = AudioSettings.outputSampleRate;
            long due = (long)(Time.unscaledD * rate), frames = Math.Max(0, due - made);
            made = due;
            AudioListener ear = null;
            foreach (AudioListener l in Engine.Find(typeof(AudioListener), false)) if (l.enabled) { ear = l; break; }
            if (frames == 0 || ear == null) return;
            var mix = new float[frames * 2];
            var block = new float[frames * 2];
            foreach (AudioSource s in Engine.Find(typeof(AudioSource), false))
            {
                if (!s.enabled) continue;
                Array.Clear(block);
                if (!s.StandInRead(block, rate)) continue;
                Filter(s.gameObject, block);
                for (int i = 0; i < block.Length; i++) mix[i] += block[i];
            }
            Filter(ear.gameObject, mix);
        }

        // OnAudioFilterRead of the enabled scripts on go, in their order.
        static void Filter(GameObject go, float[] data)
        {
            for (int i = 0; i < go.m_Components.Count; i++)
                if (go.m_Components[i] is MonoBehaviour mb && mb.m_Live && mb.m_Info.onAudioFilterRead != null)
                    try { mb.m_Info.onAudioFilterRead(mb, data, 2); }
                    catch (Exception e) { Debug.LogException(e, mb); }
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
