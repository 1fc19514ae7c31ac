// Stand-in for Unity's AudioSource: play state and position follow the audio clock; gives the mix its clip's samples.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class AudioSource : Behaviour
    {
        AudioClip source;
        bool playing, held, ignorePause;
        int generation;
        // Source clock: the listener clock less this source's own pauses (frozen at heldAt while paused).
        double shift, heldAt;
        // Position of the clip (seconds) at source-clock anchorClock; pending is the start for the next Play.
        double anchorPos, anchorClock, pending, oneShotEnd = double.NegativeInfinity;
        readonly List<(AudioClip clip, float scale, double at)> shots = new List<(AudioClip, float, double)>();
        float volumeValue = 1f, pitchValue = 1f, blend, doppler = 1f, spreadValue;
        int priorityValue = 128;

        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool ignoreListenerVolume { get; set; }

        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => doppler; set => doppler = Mathf.Clamp(value, 0f, 5f); }
        public float spread { get => spreadValue; set => spreadValue = Mathf.Clamp(value, 0f, 360f); }
        public int priority { get => priorityValue; set => priorityValue = Mathf.Clamp(value, 0, 256); }

        public float pitch
        {
            get => pitchValue;
            set { Rebase(); pitchValue = Mathf.Clamp(value, -3f, 3f); }
        }

        public bool ignoreListenerPause
        {
            get => ignorePause;
            set
            {
                double now = Now;
                ignorePause = value;
                if (!held) shift = AudioListener.StandInClock(ignorePause) - now;
            }
        }

        public AudioClip clip
        {
            get => source;
            set
            {
                if (value == source) return;
                source = value;
                playing = false;
                pending = 0;
            }
        }

        /// <summary>True from Play until the clip has run its length (never while looping), or while a one-shot sounds.</summary>
        public bool isPlaying
        {
            get
            {
                Refresh();
                return !held && isActiveAndEnabled && (playing || Now < oneShotEnd);
            }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                Refresh();
                if (!playing) return (float)pending;
                double at = Position;
                return (float)(loop && source != null ? Wrap(at) : at);
            }
            set
            {
                Refresh();
                double at = source != null ? Math.Clamp(value, 0f, source.length) : Math.Max(0f, value);
                if (!playing) { pending = at; return; }
                Rebase();
                anchorPos = at;
            }
        }

        public void Play() => Start(0);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            if (!Playable()) return;
            Refresh();
            double end = Now + clip.length / Math.Max(Math.Abs(pitchValue), 1e-6);
            oneShotEnd = Math.Max(oneShotEnd, end);
            shots.Add((clip, volumeScale, Now));
            generation = AudioSettings.StandInGeneration;
        }

        public void Stop()
        {
            playing = false;
            held = false;
            pending = 0;
            oneShotEnd = double.NegativeInfinity;
            shots.Clear();
        }

        public void UnPause()
        {
            if (!held) return;
            held = false;
            shift = AudioListener.StandInClock(ignorePause) - heldAt;
        }

        internal override void StandInAdded()
        {
            base.StandInAdded();
            if (playOnAwake && source != null && isActiveAndEnabled) Play();
        }

        void Start(double delay)
        {
            if (source == null || !Playable()) return;
            Refresh();
            UnPause();
            anchorClock = Now + delay;
            anchorPos = pending;
            pending = 0;
            playing = true;
            generation = AudioSettings.StandInGeneration;
        }

        bool Playable()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        double Now => held ? heldAt : AudioListener.StandInClock(ignorePause) - shift;

        // Unclamped position in seconds; before a delayed start it stays at the start.
        double Position
        {
            get
            {
                double now = Now;
                if (now < anchorClock) return anchorPos;
                return anchorPos + (now - anchorClock) * pitchValue;
            }
        }

        double Wrap(double at)
        {
            double len = source.length;
            at %= len;
            return at < 0 ? at + len : at;
        }

        // Moves the anchor to now, so a change of pitch or position applies from here on.
        void Rebase()
        {
            if (!playing || Now < anchorClock) return;
            anchorPos = Position;
            anchorClock = Now;
        }

        /// <summary>
        /// Adds to block (stereo) what this source plays over its length in samples at rate, ending now: the clip from its
        /// play position and the one-shots, times the volume (and the listener's). False when it has a clip and plays nothing.
        /// </summary>
        internal bool StandInRead(float[] block, int rate)
        {
            if (generation != AudioSettings.StandInGeneration) Refresh();
            if (held || (AudioListener.pause && !ignorePause)) return false;
            bool sounding = playing || shots.Count > 0 || source == null;
            float gain = volumeValue * (ignoreListenerVolume ? 1f : AudioListener.volume);
            double now = Now;
            if (playing) Add(block, source, anchorClock, anchorPos, loop, gain, now, rate);
            foreach (var (clip, scale, at) in shots) Add(block, clip, at, 0, false, gain * scale, now, rate);
            if (shots.Count > 0) shots.RemoveAll(s => (now - s.at) * Math.Abs(pitchValue) >= s.clip.length);
            Refresh();
            return sounding;
        }

        void Add(float[] block, AudioClip clip, double from, double at, bool wrap, float gain, double now, int rate)
        {
            int n = block.Length / 2;
            for (int i = 0; i < n; i++)
            {
                double t = now - (double)(n - i) / rate;
                if (t < from) continue;
                double pos = at + (t - from) * pitchValue;
                if (wrap) pos = Wrap(pos);
                else if (pos < 0 || pos >= clip.length) continue;
                block[2 * i] += clip.StandInSample(pos, 0) * gain;
                block[2 * i + 1] += clip.StandInSample(pos, 1) * gain;
            }
        }

        // Ends playback that has run past the clip's end, or that an audio restart (AudioSettings.Reset) stopped.
        void Refresh()
        {
            if (generation != AudioSettings.StandInGeneration) { playing = false; held = false; oneShotEnd = double.NegativeInfinity; shots.Clear(); return; }
            if (!playing || loop || source == null) return;
            double at = Position;
            if (at >= source.length || at < 0) { playing = false; pending = 0; }
        }
    }
}
