using UnityEngine;

namespace ZalveZo
{
    // Procedural hover-engine sound, synthesised per sample.
    [RequireComponent(typeof(AudioSource))]
    public class EngineAudio : MonoBehaviour
    {
        const float SpeedOfSound = 343f;

        HoverCraft craft;
        AudioSource source;
        Transform listener;
        Rigidbody listenerBody;
        bool isPlayer;

        volatile float tSpeed, tThrottle, tBoost, tGround, tDoppler = 1f;
        float speed, throttle, boost, ground, doppler = 1f;
        double humPhase, whinePhase, flutterPhase;
        float noiseLp, noiseLp2;
        double sampleRate;
        float baseVolume;
        uint seed = 22222;

        public void Init(HoverCraft craft, bool isPlayer, Transform listener, Rigidbody listenerBody)
        {
            this.craft = craft;
            this.isPlayer = isPlayer;
            this.listener = listener;
            this.listenerBody = listenerBody;
            // Each craft gets its own noise seed so their hiss does not move as one.
            seed = (uint) (craft.GetInstanceID() * 7919 + 1);
            sampleRate = AudioSettings.outputSampleRate;
            source = GetComponent<AudioSource>();
            source.clip = ProceduralAudio.Ones();
            source.loop = true;
            source.playOnAwake = false;
            source.dopplerLevel = 0f; // Doppler is applied in the synthesis instead
            if (isPlayer)
            {
                source.spatialBlend = 0f;
                baseVolume = 0.55f;
                source.priority = 0;
            }
            else
            {
                source.spatialBlend = 1f;
                baseVolume = 0.8f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 6f;
                source.maxDistance = 160f;
                source.spread = 30f;
            }

            source.volume = baseVolume * GameSettings.Current.EngineVolume;
            source.Play();
        }

        void Update()
        {
            if (craft == null) return;
            // Applied every frame: the setting can change while the engine is already running.
            source.volume = baseVolume * GameSettings.Current.EngineVolume;
            CraftControls c = craft.LastControls;
            tSpeed = Mathf.Clamp01(Mathf.Abs(craft.ForwardSpeed) / craft.BoostMaxSpeed);
            tThrottle = c.Throttle;
            tBoost = craft.BoostBlend;
            tGround = craft.Grounded ? 1f : 0f;
            if (!isPlayer && listener != null)
            {
                Vector3 toListener = listener.position - transform.position;
                float dist = toListener.magnitude;
                if (dist > 0.1f)
                {
                    Vector3 n = toListener / dist;
                    float srcV = Vector3.Dot(craft.Body.linearVelocity, n);
                    float lisV = listenerBody != null ? -Vector3.Dot(listenerBody.linearVelocity, n) : 0f;
                    float ratio = (SpeedOfSound + lisV) / Mathf.Max(SpeedOfSound - srcV, 50f);
                    tDoppler = Mathf.Clamp(Mathf.Lerp(1f, ratio, 0.8f), 0.6f, 1.6f); // 80% depth
                }
            }
        }

        float Noise()
        {
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            return (seed & 0xFFFFFFu) / (float) 0x800000 - 1f;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            if (sampleRate <= 0) return;
            float k = 1f - Mathf.Exp(-1f / (float) (sampleRate * 0.05)); // 50 ms time constant
            double dt = 1.0 / sampleRate;
            for (int n = 0; n < data.Length; n += channels)
            {
                speed += (tSpeed - speed) * k; throttle += (tThrottle - throttle) * k;
                boost += (tBoost - boost) * k; ground += (tGround - ground) * k;
                doppler += (tDoppler - doppler) * k;
                float intake = 0.35f + throttle * 0.65f;
                double humF = (42.0 + speed * 70.0) * doppler;
                double whineF = (240.0 + speed * 980.0 + boost * 260.0) * doppler;
                humPhase = (humPhase + humF * dt) % 1.0;
                whinePhase = (whinePhase + whineF * dt) % 1.0;
                flutterPhase = (flutterPhase + (18.0 + speed * 22.0) * dt) % 1.0;
                float ph = (float) (humPhase * 6.283185307);
                float pw = (float) (whinePhase * 6.283185307);
                float hum = Mathf.Sin(ph) * 0.6f + Mathf.Sin(ph * 2f) * 0.25f + Mathf.Sin(ph * 3f) * 0.12f;
                float whine = Mathf.Sin(pw) * 0.55f + Mathf.Sin(pw * 2.01f) * 0.2f + Mathf.Sin(pw * 3.47f) * 0.08f;
                float flutter = 0.85f + 0.15f * Mathf.Sin((float) (flutterPhase * 6.283185307));
                float white = Noise();
                float kk = 0.03f + speed * 0.35f + boost * 0.15f;
                noiseLp += (white - noiseLp) * kk;
                noiseLp2 += (noiseLp - noiseLp2) * 0.02f;
                float airHigh = (noiseLp - noiseLp2) * (0.15f + speed * speed * 0.9f + boost * 0.4f);
                float roll = noiseLp2 * ground * speed * 1.5f;
                float motor = hum * (0.07f + throttle * 0.2f + speed * 0.25f) * flutter;
                float tone = whine * (0.05f + intake * 0.08f + speed * 0.1f + boost * 0.12f);
                float sample = motor + tone + airHigh * 0.5f + roll * 0.4f;
                sample /= 1f + Mathf.Abs(sample);
                for (int ch = 0; ch < channels; ch++) data[n + ch] *= sample;
            }
        }
    }
}
