// Stand-in for Unity's AudioClip: real sample storage, read by the stand-in's mix (AudioListener).
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        float[] data;
        int frames, channelCount, rate;
        bool streamed;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, frames = lengthSamples, channelCount = channels, rate = frequency, streamed = stream,
                data = new float[(long)lengthSamples * channels],
            };
        }

        /// <summary>Length in seconds.</summary>
        public float length => frames / (float)rate;
        /// <summary>Length in sample frames.</summary>
        public int samples => frames;

        /// <summary>Reads data.Length interleaved values from sample frame offsetSamples on, wrapping past the end.</summary>
        public bool GetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, false);

        /// <summary>Writes data (interleaved) from sample frame offsetSamples on, wrapping past the end.</summary>
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);

        /// <summary>The value at seconds into the clip for output channel (0 left, 1 right; a mono clip gives both).</summary>
        internal float StandInSample(double seconds, int channel) =>
            data[Math.Min((long)(seconds * rate), frames - 1) * channelCount + Math.Min(channel, channelCount - 1)];

        bool Copy(float[] values, int offsetSamples, bool write)
        {
            if (values == null || offsetSamples < 0 || offsetSamples >= frames) return false;
            int total = this.data.Length, at = (int)((long)offsetSamples * channelCount % total);
            for (int done = 0; done < values.Length;)
            {
                int n = Math.Min(values.Length - done, total - at);
                if (write) Array.Copy(values, done, this.data, at, n);
                else Array.Copy(this.data, at, values, done, n);
                done += n;
                at = 0;
            }
            return true;
        }
    }
}
