// Stand-in for Unity's AudioSettings, AudioConfiguration and audio enums; no audio device (the mix is made at outputSampleRate).
namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed partial class AudioSettings
    {
        static AudioConfiguration config = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512,
        };

        /// <summary>Bumped by Reset: sources playing before it are stopped, as Unity's audio restart does.</summary>
        internal static int StandInGeneration;

        public static int outputSampleRate => config.sampleRate;

        /// <summary>The audio clock in seconds: the player's unscaled time (game frames, not the wall clock).</summary>
        public static double dspTime => Time.unscaledTime;

        public static AudioConfiguration GetConfiguration() => config;

        public static bool Reset(AudioConfiguration config)
        {
            AudioSettings.config = config;
            StandInGeneration++;
            return true;
        }
    }
}
