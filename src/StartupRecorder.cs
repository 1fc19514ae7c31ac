using System.Collections;
using System.Text;

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Diagnostics for the startup sound.  -neonRecordStartup FILE taps the
    /// audio listener on the given camera; after ten seconds the captured audio
    /// is written to FILE as a wav, its level per quarter second is logged
    /// (full band and a 150 Hz low-pass) along with the listener volume every
    /// half second, and the build quits.
    /// </summary>
    public class StartupRecorder : MonoBehaviour
    {
        private const float Seconds = 10f;

        private string file;
        private ListenerTap tap;

        public static void StartIfRequested(Camera cam)
        {
            string[] args = DevArgs.All;
            // The loop stops one short of the end so args[i + 1] always exists.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonRecordStartup") continue;
                var r = cam.gameObject.AddComponent<StartupRecorder>();
                r.file = args[i + 1];
                r.tap = cam.gameObject.GetOrAdd<ListenerTap>();
                r.StartCoroutine(r.Run());
                return;
            }
        }

        private IEnumerator Run()
        {
            // log the listener volume every half second while recording
            float start = Time.realtimeSinceStartup;
            var volumes = new StringBuilder();
            // Real time is used so a changed time scale does not stretch the recording; this gives
            // about 20 volume samples.
            while (Time.realtimeSinceStartup - start < Seconds)
            {
                volumes.Append($" {Time.realtimeSinceStartup - start:F1}s:{AudioListener.volume:F2}");
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Recording stops before the samples are read.
            tap.Recording = false;
            int channels = tap.Channels;
            int rate = AudioSettings.outputSampleRate;
            // GetFullPath gives a bare file name a directory too, so CreateDirectory is never
            // handed an empty path.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file)));
            float[] all;
            // The copy and the wav are taken under the same lock; the analysis below works on the
            // copy, not the live list.
            lock (tap.Samples)
            {
                all = tap.Samples.ToArray();
                ListenerTap.WriteWav(file, tap.Samples, channels);
            }

            // Frames per quarter second, e.g. 48000 Hz → 12000.
            int quarter = rate / 4;
            var full = new StringBuilder();
            // prev carries across quarters, so the low-pass runs continuously over the whole
            // recording.
            float prev = 0f;
            // One-pole low-pass at 150 Hz: at 48000 Hz, a ≈ 1 − e^(−0.0196) ≈ 0.0194.
            float a = 1f - Mathf.Exp(-2f * Mathf.PI * 150f / rate);
            // Samples are interleaved, hence × channels. A partial last quarter is dropped.
            for (int q = 0; (q + 1) * quarter * channels <= all.Length; q++)
            {
                double sumFull = 0, sumLow = 0;
                for (int n = q * quarter; n < (q + 1) * quarter; n++)
                {
                    float mono = 0f;
                    // Frame n's channel c sits at n × channels + c; the channels are averaged to
                    // mono.
                    for (int c = 0; c < channels; c++) mono += all[n * channels + c];
                    mono /= channels;
                    prev += (mono - prev) * a;
                    sumFull += mono * mono;
                    sumLow += prev * prev;
                }
                // The factor is Seconds, which is 10, so this is 10·log10 of the mean power. The
                // 1e-12 floor makes silence read −120 dB instead of taking the log of zero.
                float dbFull = Seconds * Mathf.Log10((float)(sumFull / quarter) + 1e-12f);
                float dbLow = Seconds * Mathf.Log10((float)(sumLow / quarter) + 1e-12f);
                full.Append($" {q * 0.25f:F2}s:{dbFull:F0}dB(low {dbLow:F0})");
            }

            Debug.Log($"[ZalveZo] Startup listener volume:{volumes}");
            Debug.Log($"[ZalveZo] Startup mix:{full}");
            Application.Quit();
        }
    }
}
