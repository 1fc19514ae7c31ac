using System;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    // Synthesised menu sounds, built once on first use.
    public class MenuSounds : MonoBehaviour
    {
        const int Rate = 44100;

        static MenuSounds instance;
        AudioSource source;
        AudioClip[] clips;
        float lastMove;

        public static void Play(MenuSound sound)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("MenuSounds");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<MenuSounds>();
                instance.Build();
            }

            instance.PlayNow(sound);
        }

        void Build()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true; // menus also sound while the game is paused
            source.ignoreListenerVolume = true;
            source.priority = 0;

            clips = new[]
            {
                Make("MenuMove", 0.09f, t => Tone(t, 1760f, 70f) * 0.5f + Tone(t, 2640f, 110f) * 0.15f),
                Make("MenuChange", 0.10f, t => Tone(t, 1175f, 45f) * 0.55f + Tone(t, 2350f, 80f) * 0.12f),
                Make("MenuConfirm", 0.42f, t => Note(t, 0f, 988f, 14f) + Note(t, 0.07f, 1480f, 9f)),
                Make("MenuBack", 0.36f, t => (Note(t, 0f, 1320f, 16f) + Note(t, 0.06f, 880f, 11f)) * 0.8f),
                Make("MenuDenied", 0.24f, t => Buzz(t)),
                Make("MenuTab", 0.14f, t => Swish(t)),
                Make("MenuStart", 0.7f, t => Sweep(t) + Note(t, 0.3f, 1760f, 6f) * 0.7f
                    + Note(t, 0.3f, 2637f, 8f) * 0.3f),
            };
        }

        // Development option: -neonMenuSounds <folder> writes every clip there as a WAV file.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void DumpIfRequested()
        {
            int at = Array.IndexOf(DevArgs.All, "-neonMenuSounds");
            if (at < 0 || at + 1 >= DevArgs.All.Length) return;
            Play(MenuSound.Move);
            string dir = DevArgs.All[at + 1];
            Directory.CreateDirectory(dir);
            foreach (AudioClip c in instance.clips)
            {
                float[] d = new float[c.samples];
                c.GetData(d, 0);
                using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, c.name + ".wav"))))
                {
                    w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    w.Write(36 + d.Length * 2);
                    w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short) 1); w.Write((short) 1);
                    w.Write(Rate); w.Write(Rate * 2); w.Write((short) 2); w.Write((short) 16);
                    w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    w.Write(d.Length * 2);
                    foreach (float x in d) w.Write((short) Mathf.Clamp(Mathf.RoundToInt(x * 32767f), -32768, 32767));
                }
            }
            Debug.Log("[ZalveZo] Menu sounds written to " + dir);
        }

        void PlayNow(MenuSound sound)
        {
            if (sound == MenuSound.Move && Time.unscaledTime - lastMove < 0.05f)
            {
                return; // key repeat would stack these on top of each other
            }

            if (sound == MenuSound.Move) lastMove = Time.unscaledTime;
            GameSettings s = GameSettings.Current;
            source.PlayOneShot(clips[(int) sound], s.EffectsVolume * s.MasterVolume * AudioMix.Idle * Level[(int) sound]);
        }

        static readonly float[] Level = { 0.22f, 0.30f, 0.45f, 0.35f, 0.20f, 0.30f, 0.60f };
        static readonly System.Random noise = new System.Random(11);

        static float Sweep(float t)
        {
            const float rise = 0.32f;
            float f = Mathf.Lerp(330f, 1320f, Mathf.Clamp01(t / rise));
            // Phase is the integral of the rising frequency, not the base times time.
            float phase = 2f * Mathf.PI * (330f * t + 990f * Mathf.Min(t, rise) * Mathf.Min(t, rise) / (2f * rise));
            float hold = Mathf.Min(1f, t * 40f) * (t < rise ? 1f : Mathf.Exp(-(t - rise) * 14f));
            return (Mathf.Sin(phase) * 0.6f + Mathf.Sin(phase * 2f) * 0.15f) * hold * 0.35f * Mathf.Lerp(0.6f, 1f, f / 1320f);
        }

        static float Tone(float t, float freq, float decay)
        {
            return Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * decay) * Mathf.Min(1f, t * 2000f);
        }

        static float Note(float t, float at, float freq, float decay)
        {
            float x = t - at;
            if (x < 0f) return 0f;
            // FM gives the decaying note its bell partials instead of a bare sine.
            float mod = Mathf.Sin(2f * Mathf.PI * freq * 2f * x) * 0.6f * Mathf.Exp(-x * 20f);
            return Mathf.Sin(2f * Mathf.PI * freq * x + mod) * Mathf.Exp(-x * decay) * Mathf.Min(1f, x * 1500f) * 0.45f;
        }

        static float Buzz(float t)
        {
            float on = (t < 0.08f || (t > 0.12f && t < 0.20f)) ? 1f : 0f;
            return (Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 120f * t)) * 0.5f
                + Mathf.Sin(2f * Mathf.PI * 240f * t) * 0.3f) * on * 0.35f;
        }

        static float swishState;
        static float Swish(float t)
        {
            float white = (float) noise.NextDouble() * 2f - 1f;
            swishState += (white - swishState) * Mathf.Lerp(0.05f, 0.4f, t / 0.14f);
            return swishState * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.14f)) * 0.9f;
        }

        static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            int n = (int) ((seconds + 0.14f) * Rate);
            int echoAt = 3087; // ~70 ms
            float[] d = new float[n];
            swishState = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float) Rate;
                d[i] = t < seconds ? f(t) : 0f;
            }
            for (int i = echoAt; i < n; i++) d[i] += d[i - echoAt] * 0.22f;
            float peak = 0.0001f;
            foreach (float x in d) peak = Mathf.Max(peak, Mathf.Abs(x));
            float amp = 0.8f / peak;
            for (int i = 0; i < n; i++) d[i] *= amp * Mathf.Min(1f, (n - i) / (float) (Rate * 0.01));
            AudioClip clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
