using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Environmental sounds synthesised from noise rather than sampled.
    /// 
    /// Loops are generated with a linear crossfade between the two ends, so
    /// they repeat without an audible seam at the wrap point. The noise itself is
    /// filtered with one-pole low passes whose corners are most of the difference
    /// between rain, wind, and the sea.
    /// </summary>
    public static class ProceduralAudio
    {
        private const int Rate = 44100;

        private static AudioClip scrape;
        private static AudioClip landing;
        private static AudioClip boostKick;
        private static AudioClip passBy;
        private static AudioClip underpass;
        private static AudioClip launch;
        private static AudioClip jumpStart;
        private static AudioClip respawn;
        private static AudioClip falls;
        private static AudioClip fire;
        private static AudioClip flood;

        /// <summary>
        /// A one-second mono clip whose every sample is 1.0, used as a unit
        /// carrier signal rather than as a sound in its own right.
        /// </summary>
        public static AudioClip Ones()
        {
            float[] data = new float[Rate];
            for (int i = 0; i < data.Length; i++) data[i] = 1f;
            AudioClip clip = AudioClip.Create("Carrier", data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Rain, as a continuous stream rather than a one-shot. Low-passed noise
        /// gives the broad hiss; a separate sparse set of short decaying tones
        /// gives the individual drops, because rain sounds like hiss with
        /// discrete events laid over it and neither half is convincing on its
        /// own. Returned with a little stereo difference between the channels.
        /// </summary>
        public static AudioClip RainLoop(float seconds = 8f)
        {
            int n = (int)(seconds * Rate);
            int xf = Rate / 2;
            System.Random rng = new System.Random(11);
            float[] L = new float[n + xf], R = new float[n + xf];

            float l1 = 0, l2 = 0, r1 = 0, r2 = 0;
            for (int i = 0; i < L.Length; i++)
            {
                float ws = (float)rng.NextDouble() * 2f - 1f;
                float wd = (float)rng.NextDouble() * 2f - 1f;
                // A slow low pass for the hiss, and the noise minus a faster
                // low pass for a brighter body on top of it.
                l1 += (ws - l1) * 0.03f;
                r1 += (wd - r1) * 0.03f;
                l2 += (ws - l2) * 0.5f;
                r2 += (wd - r2) * 0.5f;
                float bodyL = ws - l2, bodyR = wd - r2;
                // So the level is never quite uniform, the way real rain never is.
                float grain = 0.85f + 0.15f * Mathf.Sin(i / (float)Rate * 0.7f);
                L[i] = (l1 * 1.6f + bodyL * 0.35f) * grain;
                R[i] = (r1 * 1.6f + bodyR * 0.35f) * grain;
            }

            // Individual drops: a brief decaying tone each, scattered across
            // both channels. Enough overlap and it reads as continuous rain
            // instead of as separate percussion events.
            int drops = (int)(seconds * 70);
            for (int d = 0; d < drops; d++)
            {
                // Drops are at most 1499 samples long, so starting at least 2000 samples before
                // the end keeps start + j inside the array. Drops that land in the extra tail
                // reach the head through the crossfade below.
                int start = rng.Next(L.Length - 2000);
                float f = 1800f + (float)rng.NextDouble() * 4500f;
                float amp = 0.05f + (float)rng.NextDouble() * 0.12f;
                float pan = (float)rng.NextDouble();
                int len = 600 + rng.Next(900);
                for (int j = 0; j < len; j++)
                {
                    // The decay constant is 18% of the drop's length. Each drop is down to about
                    // 0.4% (e^-5.6) on its last sample, so it stops without a click.
                    float env = Mathf.Exp(-j / (len * 0.18f));
                    float tone = Mathf.Sin(2 * Mathf.PI * f * j / Rate) * env * amp;
                    L[start + j] += tone * (1f - pan);
                    R[start + j] += tone * pan;
                }
            }

            // Crossfade the tail into the head, so the seam is inaudible.
            float[] data = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                float t = 1f, u = 0f;
                if (i < xf) { t = i / (float)xf; u = 1f - t; }
                // When i is 0 the head weight t is 0 and this reads L[n], the sample generated
                // right after L[n - 1]. Playing past the end of the clip into its start therefore
                // continues the noise without a step. Over the first xf samples the head rises
                // from 0 to 1 while the extra tail falls from 1 to 0. Since u is nonzero only
                // while i < xf, i % xf is just i here.
                data[i * 2] = (L[i] * t + L[n + (i % xf)] * u) * 0.5f;
                data[i * 2 + 1] = (R[i] * t + R[n + (i % xf)] * u) * 0.5f;
            }

            AudioClip clip = AudioClip.Create("RainLoop", n, 2, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // ------------------------------------------------------------------
        // Start-line lights. A sine with an envelope. Short enough that they
        // are not loops.
        // ------------------------------------------------------------------
        public static AudioClip Beep(float freq, float seconds)
        {
            int n = (int)(seconds * Rate);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The attack takes 5 ms (t × 200) and the release covers the last 1/30 s. The peak
                // is (0.7 + 0.2) × 0.5 = 0.45.
                float env = Mathf.Min(1f, t * 200f) * Mathf.Min(1f, (seconds - t) * 30f);
                data[i] = (Mathf.Sin(2 * Mathf.PI * freq * t) * 0.7f
                         + Mathf.Sin(2 * Mathf.PI * freq * 2f * t) * 0.2f) * env * 0.5f;
            }
            return Make("Beep", data);
        }

        public static AudioClip Chime()
        {
            int n = (int)(0.7f * Rate);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Jumps a fifth after the first 0.18 s so it reads as "go", not as a
                // longer start-up sound.
                float f = t < 0.18f ? 880f : 1320f;
                // The envelope restarts from zero at the jump while the sine keeps using t. The
                // phase step at the pitch change therefore falls under a silent sample and does
                // not click.
                float et = t < 0.18f ? t : t - 0.18f;
                float env = Mathf.Exp(-et * 6f) * Mathf.Min(1f, et * 300f);
                data[i] = Mathf.Sin(2 * Mathf.PI * f * t) * env * 0.4f;
            }
            return Make("Chime", data);
        }

        /// <summary>
        /// A detonation: a low body fall, a broadband crack, and a struck-metal
        /// ring.
        /// </summary>
        public static AudioClip Impact()
        {
            int n = (int)(0.6f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(5);
            float lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Body: a sine falling from 70 Hz, fast decay.
                float body = Mathf.Sin(2 * Mathf.PI * (70f - t * 40f) * t) * Mathf.Exp(-t * 14f);
                // Crack: low-passed noise under a decaying envelope.
                float white = (float)rng.NextDouble() * 2f - 1f;
                lp += (white - lp) * 0.25f;
                float crack = lp * Mathf.Exp(-t * 6f) * 0.6f;
                // Ring: the metal remembering it was struck.
                float ring = Mathf.Sin(2 * Mathf.PI * 1430f * t) * Mathf.Exp(-t * 25f) * 0.25f;
                data[i] = (body + crack + ring) * 0.6f;
            }
            return Make("Impact", data);
        }

        /// <summary>
        /// A firework burst: a falling low thump, a broadband crack, and for a
        /// moment afterwards the random crackle of the falling spark trail.
        /// </summary>
        public static AudioClip FireworkBurst(int seed)
        {
            float seconds = 1.8f;
            int n = (int)(seconds * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(seed);
            float lp = 0, bp = 0, whistle = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // As in Impact, the phase is 55t - 30t², so the pitch falls at 60 Hz per second.
                // It reaches 0 Hz near 0.92 s, by which time the exp(-7t) decay is below 0.002.
                float drum = Mathf.Sin(2 * Mathf.PI * (55f - t * 30f) * t) * Mathf.Exp(-t * 7f);
                float white = (float)rng.NextDouble() * 2f - 1f;
                lp += (white - lp) * 0.04f;
                float crack = lp * 6f * Mathf.Exp(-t * 5f);
                bp += (white - bp) * 0.5f;
                // The spark trail, falling away from the burst.
                float hiss = (white - bp) * Mathf.Exp(-t * 40f) * 0.8f;
                float pop = Mathf.Exp(-Mathf.Pow((t - 0.6f) * 1.6f, 2f)) * 0.004f;
                // The chance of a pop is a Gaussian in time, peaking at 0.004 per sample at 0.6 s.
                // Each pop resets whistle, which then halves in about 46 samples (0.985 per
                // sample), roughly 1 ms.
                if (rng.NextDouble() < pop) whistle = 0.35f + (float)rng.NextDouble() * 0.4f;
                whistle *= 0.985f;
                float whist = (white - bp) * whistle;
                // This fades the last quarter second to zero so the clip ends without a click.
                float env = Mathf.Min(1f, (seconds - t) * 4f);
                data[i] = (drum * 0.8f + crack + hiss + whist) * env;
            }
            return Make("FireworkBurst", Normalise(data, 0.9f));
        }

        /// <summary>A rising noise sweep with a rising tone under it.</summary>
        public static AudioClip Whoosh()
        {
            int n = (int)(0.9f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(9);
            float lp = 0, hp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // Squaring t keeps the filter mostly closed early on and opens it quickly near the
                // end.
                float cut = Mathf.Lerp(0.02f, 0.35f, t * t);
                float white = (float)rng.NextDouble() * 2f - 1f;
                lp += (white - lp) * cut;
                // hp follows lp closely, so lp - hp keeps only the upper part of lp's band.
                hp += (lp - hp) * 0.5f;
                // This envelope is zero at both ends and peaks where t^0.6 is 0.5, about 31% of
                // the way in.
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.6f));
                float sweep = Mathf.Sin(2 * Mathf.PI * Mathf.Lerp(300f, 1200f, t) * i / Rate) * 0.15f;
                data[i] = ((lp - hp) * 2.5f + sweep) * env * 0.6f;
            }
            return Make("Whoosh", data);
        }

        /// <summary>
        /// Thunder. Low noise through a double low pass for the rumble, and a
        /// brighter decaying crack, over an envelope with two randomly placed humps.
        /// </summary>
        public static AudioClip Thunder(int seed)
        {
            float seconds = 5.5f;
            int n = (int)(seconds * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(seed);
            float lp1 = 0, lp2 = 0, lp3 = 0;
            // The first hump lands in [0.8, 2.0) s and the second in [2.0, 3.5) s. Every seed
            // therefore gets two separate swells inside the 5.5 s clip.
            float h1 = 0.8f + (float)rng.NextDouble() * 1.2f;
            float h2 = 2f + (float)rng.NextDouble() * 1.5f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp1 += (w - lp1) * 0.012f;  // the rumble: the very bottom of the spectrum
                lp2 += (lp1 - lp2) * 0.05f;
                lp3 += (w - lp3) * 0.3f;    // the crack, with a higher corner
                // The envelope rises over the first third of a second. The last factor in the
                // output line fades out the final half second.
                float env = Mathf.Min(1f, t * 3f) * Mathf.Exp(-t * 0.6f)
                          * (0.7f + 0.3f * Mathf.Sin(t * 5.3f)        // the echoes off the hills
                             + 0.5f * Mathf.Exp(-Mathf.Pow((t - h1) * 3f, 2f))
                             + 0.4f * Mathf.Exp(-Mathf.Pow((t - h2) * 2.5f, 2f)));
                float crack = lp3 * Mathf.Exp(-t * 9f) * 0.25f;
                data[i] = (lp2 * 9f * env + crack) * Mathf.Min(1f, (seconds - t) * 2f);
            }
            return Make("Thunder", data);
        }

        /// <summary>
        /// Ocean: the long swell of the sea and, over it, the hiss and wash of
        /// foam, with the right channel a quarter second behind the left.
        /// </summary>
        public static AudioClip SurfLoop(float seconds = 12f)
        {
            int n = (int)(seconds * Rate);
            int xf = Rate;
            System.Random rng = new System.Random(23);
            float[] L = new float[n + xf], R = new float[n + xf];
            float f1 = 0, f2 = 0, f3 = 0, f4 = 0;
            // Onsets are absolute seconds and do not scale with the loop length, so a longer loop
            // gets no new swell after 10.2 s.
            float[] waves = { 0.6f, 4.1f, 7.3f, 10.2f };   // onset times of four swells
            for (int i = 0; i < L.Length; i++)
            {
                float t = i / (float)Rate;
                float wl = (float)rng.NextDouble() * 2f - 1f;
                float wr = (float)rng.NextDouble() * 2f - 1f;
                f1 += (wl - f1) * 0.04f;
                f2 += (wr - f2) * 0.04f;
                f3 += (wl - f3) * 0.4f;
                f4 += (wr - f4) * 0.4f;
                float swELl = 0.25f, swElr = 0.25f;
                foreach (float p in waves)
                {
                    float a = t - p, b = t - p - 0.25f;
                    // Swells more than 1.5 s ahead are skipped, since their term there is about
                    // 0.0007. Once a swell has started it decays as exp(-0.9a) and is never
                    // dropped, so the level is the 0.25 floor plus every earlier swell.
                    if (a > -1.5f) swELl += a < 0 ? Mathf.Exp(-a * a * 3f) * 0.6f : Mathf.Exp(-a * 0.9f);
                    if (b > -1.5f) swElr += b < 0 ? Mathf.Exp(-b * b * 3f) * 0.6f : Mathf.Exp(-b * 0.9f);
                }
                L[i] = (f1 * 3f + (wl - f3) * 0.15f) * swELl;
                R[i] = (f2 * 3f + (wr - f4) * 0.15f) * swElr;
            }
            float[] data = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                float t = 1f, u = 0f;
                if (i < xf) { t = i / (float)xf; u = 1f - t; }
                data[i * 2] = (L[i] * t + L[n + (i % xf)] * u) * 0.4f;
                data[i * 2 + 1] = (R[i] * t + R[n + (i % xf)] * u) * 0.4f;
            }
            AudioClip clip = AudioClip.Create("SurfLoop", n, 2, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Lapping water: doubly low-passed noise under five staggered swells,
        /// with a bubbling hiss after each crest, and the right channel 0.35 s
        /// behind the left.
        /// </summary>
        public static AudioClip LapLoop(float seconds = 15f)
        {
            int n = (int)(seconds * Rate);
            int xf = Rate;
            System.Random rng = new System.Random(41);
            float[] L = new float[n + xf], R = new float[n + xf];
            float f1 = 0, f2 = 0, f3 = 0, f4 = 0, c1 = 0, c2 = 0;
            float[] waves = { 0.8f, 3.9f, 6.7f, 9.6f, 12.4f };
            for (int i = 0; i < L.Length; i++)
            {
                float t = i / (float)Rate;
                float wl = (float)rng.NextDouble() * 2f - 1f, wr = (float)rng.NextDouble() * 2f - 1f;
                f1 += (wl - f1) * 0.02f; f2 += (wr - f2) * 0.02f;
                f3 += (f1 - f3) * 0.05f; f4 += (f2 - f4) * 0.05f;
                c1 += (wl - c1) * 0.3f; c2 += (wr - c2) * 0.3f;
                float sl = 0.15f, sr = 0.15f;
                float bl = 0, br = 0;
                foreach (float p in waves)
                {
                    float a = t - p, b = t - p - 0.35f;
                    // The shape is the same with a 1.2 s look-ahead. Both branches give 0.8 at the
                    // crest, so the swell has no step there.
                    if (a > -1.2f) sl += a < 0 ? Mathf.Exp(-a * a * 4f) * 0.8f : Mathf.Exp(-a * 1.6f) * 0.8f;
                    if (b > -1.2f) sr += b < 0 ? Mathf.Exp(-b * b * 4f) * 0.8f : Mathf.Exp(-b * 1.6f) * 0.8f;
                    // Bubbles after each crest has gone by.
                    if (a > 0.4f) bl += Mathf.Exp(-(a - 0.4f) * 2.5f);
                    if (b > 0.4f) br += Mathf.Exp(-(b - 0.4f) * 2.5f);
                }
                L[i] = f3 * 9f * sl + (wl - c1) * 0.04f * bl;
                R[i] = f4 * 9f * sr + (wr - c2) * 0.04f * br;
            }
            float[] data = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                float tt = 1f, u = 0f;
                if (i < xf) { tt = i / (float)xf; u = 1f - tt; }
                data[i * 2] = (L[i] * tt + L[n + (i % xf)] * u) * 0.4f;
                data[i * 2 + 1] = (R[i] * tt + R[n + (i % xf)] * u) * 0.4f;
            }
            AudioClip clip = AudioClip.Create("LapLoop", n, 2, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Wind: low-passed noise whose level and corner follow a slow gust
        /// curve, with a band of brighter noise that only comes through in the
        /// strongest gusts.
        /// </summary>
        public static AudioClip WindLoop(float seconds = 14f)
        {
            // A swell of several slow sines, so the level keeps changing instead
            // of settling on one speed the ear learns.
            float Gust(float w) => Mathf.Clamp01(0.45f + 0.3f * Mathf.Sin(w * 0.9f)
                                                       + 0.2f * Mathf.Sin(w * 2.3f + 1f)
                                                       + 0.12f * Mathf.Sin(w * 5.1f + 2f));
            int n = (int)(seconds * Rate);
            int xf = Rate;
            System.Random rng = new System.Random(57);
            float[] L = new float[n + xf], R = new float[n + xf];
            float f1 = 0, f2 = 0, h1 = 0, h2 = 0, k1 = 0, k2 = 0;
            for (int i = 0; i < L.Length; i++)
            {
                float t = i / (float)Rate;
                float wl = (float)rng.NextDouble() * 2f - 1f, wr = (float)rng.NextDouble() * 2f - 1f;
                // The right channel follows the same gust curve a quarter second ahead of the
                // left.
                float gl = Gust(t), gr = Gust(t + 0.25f);
                // The two channels gust differently, or this is a mono noise
                // through two speakers.
                f1 += (wl - f1) * (0.01f + 0.02f * gl);
                // The corner moves from 0.01 with no gust to 0.03 at full gust, so gusts get
                // brighter as well as louder.
                f2 += (wr - f2) * (0.01f + 0.02f * gr);
                // Raised to the third power so that a moment without a gust is near
                // silence rather than the same moan with less in it.
                h1 += (wl - h1) * 0.12f; k1 += (h1 - k1) * 0.08f;
                h2 += (wr - h2) * 0.12f; k2 += (h2 - k2) * 0.08f;
                // With the cube, a gust of 0.5 brings the bright band in at an eighth of its
                // full-gust level.
                L[i] = (f1 * 6f) * gl + (h1 - k1) * (0.5f * gl * gl * gl);
                R[i] = (f2 * 6f) * gr + (h2 - k2) * (0.5f * gr * gr * gr);
            }
            float[] data = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                float tt = 1f, u = 0f;
                if (i < xf) { tt = i / (float)xf; u = 1f - tt; }
                data[i * 2] = (L[i] * tt + L[n + (i % xf)] * u) * 0.4f;
                data[i * 2 + 1] = (R[i] * tt + R[n + (i % xf)] * u) * 0.4f;
            }
            AudioClip clip = AudioClip.Create("WindLoop", n, 2, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // ------------------------------------------------------------------
        // The race effects. Each is built once and cached.
        // ------------------------------------------------------------------
        /// <summary>
        /// The full set of race effects, as written by <see cref="DumpIfRequested"/>
        /// to the directory named after -neonRaceSounds.
        /// </summary>
        public static AudioClip[] RaceEffects() => new AudioClip[]
        {
            ScrapeLoop(), Landing(), BoostKick(), PassBy(), Underpass(),
            Launch(), JumpStart(), Respawn(), FallsLoop(), FireLoop(), FloodRoar()
        };

        /// <summary>
        /// Tyres scraping: band-limited noise under a Perlin wobble, two
        /// wavering tones that come and go, and now and then a fleck of spray.
        /// </summary>
        public static AudioClip ScrapeLoop()
        {
            // Each race effect is generated on its first call and kept in its static field. The
            // seed is fixed, so the samples are the same on every run.
            if (scrape != null) return scrape;
            int seconds = 2;
            int n = Rate * seconds;
            System.Random rng = new System.Random(21);
            // 11025 extra samples, a quarter second, become the crossfade in Loop.
            float[] data = new float[n + 11025];
            float buzz = 0, env = 0, lp = 0;
            double ph1 = 0, ph2 = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                buzz += (w - buzz) * 0.35f;
                lp += (buzz - lp) * 0.08f;
                float hiss = (buzz - lp) * (0.6f + 0.4f * Mathf.PerlinNoise(t * 23f, 0.2f));
                // The wobble moves the two tones by ±18 Hz in opposite directions.
                float c = Mathf.Sin(t * 7.3f) * 18f;
                // Phase is accumulated rather than computed as f * t, so a changing frequency
                // never makes the waveform jump. Double keeps the accumulated phase precise over
                // many samples.
                ph1 += 2.0 * Mathf.PI * (1870f + c) / Rate;
                ph2 += 2.0 * Mathf.PI * (2710f - c) / Rate;
                // The gate is zero while the Perlin value is below 0.3, so the tones drop out
                // entirely for stretches.
                float martelé = ((float)System.Math.Sin(ph1) * 0.5f + (float)System.Math.Sin(ph2) * 0.3f)
                              * Mathf.Clamp01(Mathf.PerlinNoise(t * 3.1f, 5f) * 2f - 0.6f);
                // Spray flecking off the tyres now and then.
                if (rng.NextDouble() < 0.0016) env = 1f;
                env *= 0.993f;
                data[i] = hiss * 1.4f + martelé * 0.18f + env * w * 0.35f;
            }
            return scrape = Loop("Scrape", Normalise(data, 0.7f), n);
        }

        /// <summary>
        /// A landing thud: a falling low sine under a very fast attack, a short
        /// burst of low-passed noise, and a second, higher falling tone.
        /// </summary>
        public static AudioClip Landing()
        {
            if (landing != null) return landing;
            int n = (int)(0.6f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(31);
            float lp = 0;
            double ph = 0, pl = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The low tone reaches 40 Hz at 1/6 s. The second tone reaches 70 Hz at 1/4 s.
                float f = Mathf.Lerp(90f, 40f, Mathf.Clamp01(t * 6f));
                ph += 2.0 * Mathf.PI * f / Rate;
                pl += 2.0 * Mathf.PI * Mathf.Lerp(160f, 70f, Mathf.Clamp01(t * 4f)) / Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.05f;
                // A 2.5 ms attack, so the thud starts without a click.
                float attack = Mathf.Min(1f, t * 400f);
                data[i] = attack * ((float)System.Math.Sin(ph) * Mathf.Exp(-t * 9f)
                                  + lp * 3f * Mathf.Exp(-t * 18f)
                                  + (float)System.Math.Sin(pl) * 0.25f * Mathf.Exp(-t * 7f));
            }
            return landing = Make("Landing", Normalise(data, 0.8f));
        }

        /// <summary>
        /// A boost: a decaying 55 Hz thump, a hiss whose filter opens as it
        /// rises, and a tone sweeping upwards under it.
        /// </summary>
        public static AudioClip BoostKick()
        {
            if (boostKick != null) return boostKick;
            int n = (int)(0.9f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(41);
            float w1 = 0, w2 = 0;
            double ph = 0, ph2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                ph += 2.0 * Mathf.PI * 55.0 / Rate;
                float body = (float)System.Math.Sin(ph) * Mathf.Exp(-t * 10f);
                float w = (float)rng.NextDouble() * 2f - 1f;
                // Two filters of different speed, so the hiss opens up and is
                // then taken away instead of jumping.
                w1 += (w - w1) * Mathf.Lerp(0.04f, 0.3f, Mathf.Clamp01(t * 2f));
                w2 += (w1 - w2) * 0.02f;
                // The hiss is held at full level until 0.35 s, then decays.
                float lift = Mathf.Min(1f, t * 30f) *
                             (t < 0.35f ? 1f : Mathf.Exp(-(t - 0.35f) * 4f));
                ph2 += 2.0 * Mathf.PI * Mathf.Lerp(120f, 420f, Mathf.Clamp01(t * 1.6f)) / Rate;
                float tone = ((float)System.Math.Sin(ph2)
                            + 0.5f * (float)System.Math.Sin(ph2 * 2)
                            + 0.25f * (float)System.Math.Sin(ph2 * 3)) * 0.15f;
                data[i] = Mathf.Min(1f, t * 400f) * (body * 0.9f + ((w1 - w2) * 1.6f + tone) * lift);
            }
            return boostKick = Make("BoostKick", Normalise(data, 0.8f));
        }

        /// <summary>
        /// A vehicle going past at speed: noise that swells towards the moment
        /// of passing and dies away faster after it, with a tone that drops in
        /// pitch as it goes by.
        /// </summary>
        public static AudioClip PassBy()
        {
            if (passBy != null) return passBy;
            int n = (int)(0.8f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(43);
            float lp = 0, lp2 = 0;
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to 1 over the clip rather than in seconds. The pass point at 0.45
                // is therefore 0.36 s into the 0.8 s clip, and changing n moves it.
                float t = (float)i / n;
                float x = t - 0.45f;
                // The wider divisor before the pass (0.03 against 0.012) makes the approach swell
                // more slowly than the fall-off after it.
                float env = Mathf.Exp(-x * x / (x < 0 ? 0.03f : 0.012f));
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp += (w - lp) * (0.04f + 0.4f * env);
                lp2 += (lp - lp2) * 0.03f;
                // At the passing point x is 0, and the falling branch gives 640 + 340 = 980 Hz,
                // the same as before. From there the pitch drops towards 640 Hz without a jump.
                ph += 2.0 * Mathf.PI * (t < 0.45f ? 980f : 640f + 340f * Mathf.Exp(-x * 30f)) / Rate;
                data[i] = ((lp - lp2) * 1.8f + (float)System.Math.Sin(ph) * 0.12f) * env;
            }
            return passBy = Make("PassBy", Normalise(data, 0.8f));
        }

        /// <summary>
        /// Going under: the sound closes in around the listener, which is read
        /// as "there is something above you now", plus the slap of two short
        /// reflections arriving 60 and 120 ms behind the direct signal.
        /// </summary>
        public static AudioClip Underpass()
        {
            if (underpass != null) return underpass;
            int n = (int)(0.7f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(47);
            float lp = 0, lp2 = 0;
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float f = Mathf.Lerp(85f, 55f, Mathf.Clamp01(t * 4f));
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp += (w - lp) * Mathf.Lerp(0.12f, 0.02f, Mathf.Clamp01(t * 5f));
                lp2 += (lp - lp2) * 0.01f;
                ph += 2.0 * Mathf.PI * f / Rate;
                float env = Mathf.Min(1f, t * 25f) * Mathf.Exp(-t * 7f);
                data[i] = ((lp - lp2) * 2.2f + (float)System.Math.Sin(ph) * 0.5f) * env;
            }
            float[] outc = new float[n];
            int eva1 = Rate * 6 / 100, eva2 = Rate * 12 / 100;
            // Echoes are read from the dry signal, not from outc, so each reflection sounds once
            // and nothing recirculates. At 44100 Hz the delays are 2646 and 5292 samples.
            for (int i = 0; i < n; i++)
                outc[i] = data[i] + (i >= eva1 ? data[i - eva1] * 0.35f : 0)
                                  + (i >= eva2 ? data[i - eva2] * 0.15f : 0);
            return underpass = Make("Underpass", Normalise(outc, 0.8f));
        }

        /// <summary>
        /// A countdown go: a short high note jumping up to a higher one, over a
        /// quickly fading burst of fluttering hiss.
        /// </summary>
        public static AudioClip Launch()
        {
            if (launch != null) return launch;
            int n = (int)(0.5f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(53);
            float prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float f = t < 0.08f ? 1046.5f : 1568f;
                // As in Chime, col restarts at 0.08 s and the attack ramps up from zero there.
                // This covers the phase jump of the sine, which still uses t.
                float col = t < 0.08f ? t : t - 0.08f;
                float body = Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Min(1f, col * 300f) * Mathf.Exp(-col * 7f);
                float w = (float)rng.NextDouble() * 2f - 1f;
                prev += (w - prev) * 0.3f;
                float flutter = (w - prev) * Mathf.Exp(-t * 14f) * (0.5f + 0.5f * Mathf.Sin(t * 2f * Mathf.PI * 60f));
                data[i] = body * 0.6f + flutter * 0.4f;
            }
            return launch = Make("Launch", Normalise(data, 0.75f));
        }

        /// <summary>
        /// A jump start: a dull, filtered 130 Hz square tone and nothing else.
        /// </summary>
        public static AudioClip JumpStart()
        {
            if (jumpStart != null) return jumpStart;
            int n = (int)(0.5f * Rate);
            float[] data = new float[n];
            float prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float sq = Mathf.Sin(2 * Mathf.PI * 130f * t) > 0 ? 1f : -1f;
                // A fast low pass takes the edge off the square's turnings.
                prev += (sq - prev) * 0.2f;
                // A short rise and fall around the tone, so it starts and stops
                // without a click.
                float gate = Mathf.Min(1f, t * 200f) * Mathf.Min(1f, (0.5f - t) * 40f);
                data[i] = prev * gate;
            }
            // This effect is normalised to a peak of 0.25, well below the others.
            return jumpStart = Make("JumpStart", Normalise(data, 0.25f));
        }

        /// <summary>
        /// Relight: an ascending C5-E5-G5-C6 arpeggio over a fading, fluttering
        /// hiss.
        /// </summary>
        public static AudioClip Respawn()
        {
            if (respawn != null) return respawn;
            int n = (int)(0.8f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(59);
            float prev = 0;
            float[] h = { 523.3f, 659.3f, 784f, 1046.5f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float body = 0;
                for (int k = 0; k < h.Length; k++)
                {
                    // Notes start 0.09 s apart, so the last one enters at 0.27 s.
                    float tk = t - k * 0.09f;
                    if (tk < 0) continue;
                    body += Mathf.Sin(2 * Mathf.PI * h[k] * tk)
                          * Mathf.Min(1f, tk * 300f) * Mathf.Exp(-tk * 6f);
                }
                float w = (float)rng.NextDouble() * 2f - 1f;
                prev += (w - prev) * 0.5f;
                float soft = (w - prev) * Mathf.Exp(-t * 4f) * (0.5f + 0.5f * Mathf.Sin(t * 2f * Mathf.PI * 23f));
                data[i] = body * 0.35f + soft * 0.25f;
            }
            return respawn = Make("Respawn", Normalise(data, 0.7f));
        }

        /// <summary>
        /// Falling water: a continuous low-passed rush with a brighter band and
        /// a little spray over it, under a slow swell, long enough to loop
        /// without notice.
        /// </summary>
        public static AudioClip FallsLoop()
        {
            if (falls != null) return falls;
            int seconds = 6;
            int n = Rate * seconds;
            // A one-second crossfade at the seam.
            int xf = Rate;
            // Holding n + xf samples gives Loop a one-second crossfade.
            float[] data = new float[n + xf];
            System.Random rng = new System.Random(61);
            float hf = 0, lp = 0, lower = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                hf += (w - hf) * 0.02f;
                lp += (w - lp) * 0.2f;
                lower += (lp - lower) * 0.05f;
                // A slow swell from Perlin noise, so the level is determined by
                // elapsed time and not by the seed.
                float pierce = 0.8f + 0.2f * Mathf.PerlinNoise(t * 0.7f, 3f);
                data[i] = (hf * 2.5f + (lp - lower) * 0.8f + (w - lp) * 0.08f) * pierce;
            }
            return falls = Loop("FallsLoop", Normalise(data, 0.7f), n);
        }

        /// <summary>
        /// Fire: a low-passed rumble under a slow flicker, with scattered
        /// crackles of noise and tone, a few of them near and loud.
        /// </summary>
        public static AudioClip FireLoop()
        {
            if (fire != null) return fire;
            int seconds = 6;
            int n = Rate * seconds;
            int xf = Rate / 2;  // seam cover
            float[] data = new float[n + xf];
            System.Random rng = new System.Random(67);
            float lp = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.06f;
                data[i] = lp * 0.4f *
                          (0.7f + 0.3f * Mathf.PerlinNoise(i / (float)Rate * 4f, 1f));
            }
            int hisses = seconds * 14;
            for (int h = 0; h < hisses; h++)
            {
                // Crackles are at most Rate / 25 (1764) samples long, shorter than the Rate / 10
                // (4410) kept clear at the end, so they stay inside data. Those placed after n
                // reach the loop through the crossfade in Loop.
                int start = rng.Next(data.Length - Rate / 10);
                bool near = rng.NextDouble() < 0.2;
                float mix = near ? 0.9f : 0.25f + 0.35f * (float)rng.NextDouble();
                int len = near ? Rate / 25 : 367 + rng.Next(220);
                float f = 600f + 1600f * (float)rng.NextDouble();
                for (int j = 0; j < len; j++)
                {
                    float env = Mathf.Exp(-j / (len * 0.2f));
                    float w = (float)rng.NextDouble() * 2f - 1f;
                    data[start + j] += (w * 0.7f + Mathf.Sin(2 * Mathf.PI * f * j / Rate) * 0.3f)
                                       * env * mix;
                }
            }
            return fire = Loop("FireLoop", Normalise(data, 0.9f > 0 ? 0.7f : 0.7f), n);
        }

        /// <summary>
        /// A flood: a deep roar of doubly low-passed noise with a flickering
        /// hiss and random splashes over it, rising over a third of a second,
        /// held for two seconds and then dying away.
        /// </summary>
        public static AudioClip FloodRoar()
        {
            if (flood != null) return flood;
            int n = (int)(3.2f * Rate);
            float[] data = new float[n];
            System.Random rng = new System.Random(71);
            float lp = 0, low = 0, hp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                lp += (w - lp) * 0.015f;
                low += (lp - low) * 0.08f;
                hp += (w - hp) * 0.3f;
                // These are single-sample clicks, about 176 a second at 0.004 per sample.
                float splash = rng.NextDouble() < 0.004 ? 1f : 0f;
                // The attack lasts a third of a second and the hold runs to 2 s. Then exp(-3(t -
                // 2)) brings the level down to about 0.027 by the end at 3.2 s.
                float att = Mathf.Min(1f, t * 3f) * (t < 2f ? 1f : Mathf.Exp(-(t - 2f) * 3f));
                data[i] = (low * 8f + hp * 0.12f *
                           (0.5f + Mathf.PerlinNoise(t * 9f, 7f)) +
                           splash * w * 0.6f) * att;
            }
            return flood = Make("FloodRoar", Normalise(data, 0.8f));
        }

        private static float[] Normalise(float[] data, float peak)
        {
            // Starting from a small floor rather than zero means an all-zero buffer causes no
            // division by zero and simply stays all zeros. The array is scaled in place, and the
            // same array is returned.
            float m = 1e-6f;
            foreach (float v in data) m = Mathf.Max(m, Mathf.Abs(v));
            float g = peak / m;
            for (int i = 0; i < data.Length; i++) data[i] *= g;
            return data;
        }

        /// <summary>
        /// Crossfade the tail into the head so the loop has no seam. The extra
        /// samples after the first n are faded out over the head of the loop
        /// as the head fades in.
        /// </summary>
        private static AudioClip Loop(string name, float[] raw, int n)
        {
            int xf = raw.Length - n;
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i < xf ? i / (float)xf : 1f;
                // This follows the same wrap rule as the inline loops: data[0] is raw[n], the
                // sample generated right after raw[n - 1]. raw must hold between n and 2n samples.
                // With no extra samples xf is 0, and the clip is cut at n with no crossfade.
                data[i] = raw[i] * t + (i < xf ? raw[n + i] * (1f - t) : 0);
            }
            return Make(name, data);
        }

        /// <summary>
        /// Writes the race effects as mono 16-bit WAVs to the directory given
        /// after -neonRaceSounds, and logs the length, peak and RMS of each.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void DumpIfRequested()
        {
            int ix = System.Array.IndexOf(DevArgs.All, "-neonRaceSounds");
            // The flag must be followed by a directory. A trailing flag with nothing after it is
            // ignored.
            if (ix < 0 || ix + 1 >= DevArgs.All.Length) return;
            string dir = DevArgs.All[ix + 1];
            Directory.CreateDirectory(dir);
            // Building the effects here fills their caches, so later calls return these same
            // clips.
            foreach (AudioClip c in RaceEffects())
            {
                float[] data = new float[c.samples];
                c.GetData(data, 0);
                float peak = 0;
                double sum = 0;
                foreach (float f in data) { peak = Mathf.Max(peak, Mathf.Abs(f)); sum += f * f; }
                using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, c.name + ".wav"))))
                {
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // RIFF chunk size is the 36 header bytes after this field plus two bytes per
                    // sample. This assumes every clip is mono, which Make guarantees for all race
                    // effects. c.samples is then also the frame count.
                    w.Write(36 + data.Length * 2);
                    w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    // The fmt chunk is 16 bytes long, with format 1 (integer PCM) and one channel.
                    w.Write(16); w.Write((short)1); w.Write((short)1);
                    // Byte rate Rate * 2 and block align 2 both describe one 16-bit channel.
                    // BinaryWriter writes integers little-endian, as WAV requires.
                    w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(data.Length * 2);
                    foreach (float f in data)
                        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(f * 32767f), -32768, 32767));
                }
                Debug.Log(string.Format("[ZalveZo] Sound {0}: {1:F2} s, peak {2:F2}, RMS {3:F3}",
                          c.name, c.length, peak, Mathf.Sqrt((float)(sum / data.Length))));
            }
            Debug.Log("[ZalveZo] Race sounds written to " + dir);
        }

        /// <summary>
        /// Every clip built here is mono and fully loaded rather than streamed. The WAV writer
        /// relies on the mono part.
        /// </summary>
        private static AudioClip Make(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
