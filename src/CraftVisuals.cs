/*
 * Drives the hover craft's cosmetic reaction to its physics state. Init must run first, since it
 * stores every reference Update and SetGlow use, captures the lights' starting intensities and
 * subscribes to the craft's Impact event. After that, Update reads the craft's last controls,
 * speed, boost blend and grounded flag each frame and eases roll and pitch toward targets. It then
 * drives lights, emission, trails and particle rates from those values. SetGlow can retint
 * everything at any time, and the next Update keeps the new accent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    // The pretty half of the craft: banking, pitching, engine glow, underglow, sparks,
    // spray and data-rain.
    public class CraftVisuals : MonoBehaviour
    {
        HoverCraft craft;
        Transform visual;
        Material engineMat;
        Color accent;
        Light underglow;
        Light engineLight;
        List<TrailRenderer> trails;
        ParticleSystem spray, dataRain, sparks;
        float roll, pitch, bobPhase;
        /// <summary>
        /// Light intensities captured in Init; Update scales from these each frame so the
        /// multipliers never compound.
        /// </summary>
        float baseUnder, baseEngine;

        public void Init(HoverCraft craft, Transform visual, Material engineMat,
                         Color accent, Light underglow, Light engineLight,
                         List<TrailRenderer> trails, ParticleSystem spray,
                         ParticleSystem dataRain, ParticleSystem sparks)
        {
            this.craft = craft; this.visual = visual; this.engineMat = engineMat;
            this.accent = accent; this.underglow = underglow; this.engineLight = engineLight;
            this.trails = trails; this.spray = spray; this.dataRain = dataRain; this.sparks = sparks;
            baseUnder = underglow.intensity;
            baseEngine = engineLight.intensity;
            // Offsets the bob sine so craft sharing Time.time do not bob in step.
            bobPhase = Random.value * 10f;
            // Every impact the craft reports moves the sparks emitter to the hit point.
            craft.Impact += OnImpact;
        }

        // Re-tint the glow live.
        public void SetGlow(Color c)
        {
            accent = c; craft.AccentColor = c;
            underglow.color = c;
            engineLight.color = c;
            foreach (var t in trails)
            {
                var grad = new Gradient();
                grad.colorKeys = new[] { new GradientColorKey(c, 0), new GradientColorKey(c, 1) };
                // Colour is constant along the trail while alpha fades from 1 at the head to 0 at
                // the tail.
                grad.alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) };
                t.colorGradient = grad;
            }
            var dr = dataRain.main;
            // Each particle starts somewhere between the new glow and the theme accent, scaled by
            // 3 so channels can exceed 1.
            dr.startColor = new ParticleSystem.MinMaxGradient(c * 3f, NeonTheme.Accent * 3f);
        }

        public void ClearTrails()
        {
            foreach (var t in trails) t.Clear();
        }

        void OnImpact(float strength, Vector3 point)
        {
            sparks.transform.position = point;
            // Truncated strength times 3, clamped: strength 10 gives 30 sparks, 1 gives 8 and 50
            // gives 120.
            sparks.Emit(Mathf.Clamp((int)(strength * 3f), 8, 120));
        }

        void Update()
        {
            float dt = Time.deltaTime;
            var c  = craft.LastControls;
            // Fraction of top speed, clamped to 0..1, so reversing counts as 0.
            float sp = Mathf.Clamp01(craft.ForwardSpeed / craft.MaxSpeed);

            // Bank into the steer, and counter-sway under airbrake. Speed
            // dependent: at low speed the craft barely banks.
            float wantRoll = -c.Steer * 14f * (0.4f + sp) - (c.AirbrakeRight - c.AirbrakeLeft) * 10f;
            // Nose dives under brake, lifts under throttle or boost.
            float wantPitch = c.Brake * 4f - c.Throttle * 1.5f - craft.BoostBlend * 2f;

            // Frame-rate independent easing: at dt 1/60 roll closes about 9.5% of the gap per
            // frame. Full steer targets -5.6 degrees at standstill and -19.6 at top speed.
            roll  = Mathf.Lerp(roll,  wantRoll,  1f - Mathf.Exp(-6f * dt));
            pitch = Mathf.Lerp(pitch, wantPitch, 1f - Mathf.Exp(-5f * dt));

            float bob = Mathf.Sin(Time.time * 2.3f + bobPhase) * 0.05f;
            visual.localRotation = Quaternion.Euler(pitch, 0f, roll);
            visual.localPosition = new Vector3(0f, bob, 0f);

            // Idle gives 0.35, full throttle 1.0, and full throttle plus full boost 2.5.
            float intensity = 0.35f + c.Throttle * 0.65f + craft.BoostBlend * 1.5f;
            engineMat.SetColor("_EmissiveColor", accent * (6f * intensity));
            engineLight.intensity = baseEngine * intensity;
            // Underglow drops to 40% of its base while airborne.
            underglow.intensity   = baseUnder * (craft.Grounded ? 1f : 0.4f);

            bool moving = craft.ForwardSpeed > 25f;
            foreach (var t in trails)
            {
                t.emitting = moving;
                // Trail life stretches from 0.12 s to 0.45 s as boost blends in.
                t.time = Mathf.Lerp(0.12f, 0.45f, craft.BoostBlend);
            }

            var sprayEmit = spray.emission;
            // Spray only while grounded, rising linearly to 220 per second at top speed.
            sprayEmit.rateOverTime = craft.Grounded ? Mathf.Lerp(0f, 220f, sp) : 0f;
            var dataEmit = dataRain.emission;
            dataEmit.rateOverTime = craft.BoostBlend * 1600f;
        }
    }
}
