using UnityEngine;



namespace ZalveZo

{

    /// <summary>Final levels that sit above the per-source mixer settings, so the

    /// start can fade in from silence and the title can hush menu music quietly

    /// instead of hard-stopping it.</summary>

    public static class AudioMix

    {

        static float duck = 1f;

        static float idle = 1f;

        static float fadeIn = 1f;

        static float fadeSeconds = 1f;

        static bool launched;

        public static float Duck
        {
            get => duck;
            set
            {
                duck = Mathf.Clamp01(value);
                Refresh();
            }
        }

        public static float Idle
        {
            get => idle;
            set
            {
                idle = Mathf.Clamp01(value);
                Refresh();
            }
        }



        /// <summary>First launch takes the logos and the height of a full boot.

        /// After that the engine coming back from a race or the menu only gets a

        /// second, so relaunching reads as instant.</summary>

        public static void BeginFadeIn()

        {

            // Checked before being set, so only the first call gets 3 seconds.
            fadeSeconds = launched ? 1f : 3f;

            launched = true;

            fadeIn = 0f;

            Refresh();

        }



        public static void Tick(float dt)

        {

            if (fadeIn >= 1f)

            {

                return;

            }

            // Frames longer than 0.05s count as 0.05s so a load hitch can't skip the fade; a
            // 3-second fade takes at least 60 ticks.
            fadeIn = Mathf.Min(1f, fadeIn + Mathf.Min(dt, 0.05f) / fadeSeconds);

            Refresh();

        }



        public static void Refresh()
        {
            // All levels multiply into one global volume, so any zero silences everything.
            AudioListener.volume = duck * idle * Mathf.SmoothStep(0f, 1f, fadeIn) * GameSettings.Current.MasterVolume;

        }

    }

}
