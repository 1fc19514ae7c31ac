// Stand-in for Unity: Time, advanced by the stand-in's player loop (simulated clock).
namespace UnityEngine
{
    public partial class Time
    {
        internal static double timeD, unscaledD, fixedD, levelLoadD;
        static float delta, unscaledDelta, scale = 1f, fixedDelta = 0.02f, maxDelta = 1f / 3f;
        static int frames;
        static bool inFixed;

        public static float time => (float)(inFixed ? fixedD : timeD);
        public static float deltaTime => inFixed ? fixedDelta : delta;
        public static float unscaledTime => (float)unscaledD;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float fixedDeltaTime { get => fixedDelta; set => fixedDelta = Mathf.Max(value, 0.0001f); }
        public static float timeScale { get => scale; set => scale = Mathf.Max(0f, value); }
        public static int frameCount => frames;
        public static float realtimeSinceStartup => (float)unscaledD;
        /// <summary>When above 0, every frame advances time by exactly this much.</summary>
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            get => captureDeltaTime > 0f ? Mathf.RoundToInt(1f / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }

        internal static void Reset()
        {
            timeD = unscaledD = fixedD = levelLoadD = 0;
            delta = unscaledDelta = 0f; scale = 1f; fixedDelta = 0.02f; maxDelta = 1f / 3f;
            frames = 0; inFixed = false; captureDeltaTime = 0f;
        }

        internal static void BeginFrame(float seconds)
        {
            if (captureDeltaTime > 0f) seconds = captureDeltaTime;
            frames++;
            unscaledDelta = seconds;
            unscaledD += seconds;
            delta = Mathf.Min(seconds, maxDelta) * scale;
            timeD += delta;
        }

        /// <summary>Enters the next fixed step if fixed time lags game time.</summary>
        internal static bool NextFixedStep()
        {
            if (fixedD + fixedDelta > timeD + 1e-7) return false;
            fixedD += fixedDelta;
            inFixed = true;
            return true;
        }
        internal static void EndFixedStep() => inFixed = false;
        internal static void LevelLoaded() => levelLoadD = timeD;
    }
}
