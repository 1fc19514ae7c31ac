/*
 * Runs timed set pieces that repeat on a cycle and restart sooner when the main camera comes near.
 * The base class keeps one start time. Its Playing method, called from a subclass's Update, turns
 * that time into seconds into the current show, or -1 between shows. The fountain uses this value
 * to pulse its jets' launch speed and to start or stop them. The volcano builds its own eruption
 * emitter in Setup, then drives that emitter, a glow light and a sound level from the same value.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    public abstract class Show : MonoBehaviour
    {
        /// <summary>
        /// Seconds between show starts when nothing restarts the show early.
        /// </summary>
        public float Every = 28f;
        public float Length = 12f;
        /// <summary>
        /// A show restarts early when the main camera is within this distance. The check compares
        /// squared distances, so no square root is taken.
        /// </summary>
        public float Trigger = 300f;

        /// <summary>
        /// Starting far in the past makes the first call see an age above Every, so a show begins
        /// at once.
        /// </summary>
        float started = -100f;

        /// <summary>
        /// Restarts the cycle once a full period has passed, or when the camera is within Trigger
        /// and the last show ended more than 6 s ago. With Every 28 and Length 12, a distant show
        /// plays for 12 s and then waits 16 s, while a nearby one restarts after 18 s. A missing
        /// main camera counts as not near.
        /// </summary>
        protected float Playing()
        {
            float age = Time.time - started;
            Camera cam = Camera.main;
            bool near = cam != null && (cam.transform.position - transform.position).sqrMagnitude < Trigger * Trigger;
            if (age > Every || (near && age > Length + 6f))
                started = Time.time;
            float playing = Time.time - started;
            // Repeated calls within one frame return the same value, since Time.time does not
            // change inside a frame.
            return playing < Length ? playing : -1f;
        }
    }

    public class FountainShow : Show
    {
        public ParticleSystem[] Jets;

        void Update()
        {
            float age = Playing();
            bool on = age >= 0f;
            for (int i = 0; i < Jets.Length; i++)
            {
                ParticleSystem jet = Jets[i];
                ParticleSystem.MainModule main = jet.main;
                // Speed is set even between shows. It swings between 3.4 and 34 as the sine runs
                // from -1 to 1, and the i * 0.5 phase lag makes neighbouring jets peak one after
                // another.
                main.startSpeedMultiplier = 34f * (0.55f + 0.45f * Mathf.Sin(age * 2.4f - i * 0.5f));
                // Play and Stop run only when the state changes. Stopping ends emission only, so
                // droplets already in the air finish their flight.
                if (on && !jet.isEmitting)
                    jet.Play();
                else if (!on && jet.isEmitting)
                    jet.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    public class VolcanoShow : Show
    {
        public Light Glow;

        ParticleSystem fire;
        WorldSound roar;
        /// <summary>
        /// Holds the last applied on/off state, so that Play and Stop are called only on
        /// transitions.
        /// </summary>
        bool erupting;

        /// <summary>
        /// Must run before the first Update, which uses fire and expects it to be set. Builds a
        /// child object with a world-space cone emitter, gives it a bright copy of the spray
        /// material, and keeps the sound so Update can drive its level.
        /// </summary>
        public void Setup(Material spray, WorldSound sound)
        {
            roar = sound;
            GameObject go = new GameObject("Eruption");
            go.transform.SetParent(transform, false);
            fire = go.AddComponent<ParticleSystem>();
            // Stopped and cleared straight away so the new emitter stays idle until a show begins.
            fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = fire.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(14f, 26f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.3f, 0.9f), new Color(1f, 0.3f, 0.06f, 0.8f));
            main.gravityModifier = 1f;
            main.maxParticles = 400;
            main.playOnAwake = false;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.ShapeModule shape = fire.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 18f;
            shape.radius = 1.2f;
            // Turns the cone away from its default forward axis so that the spray leaves along the
            // vertical.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.EmissionModule emission = fire.emission;
            emission.rateOverTime = 120f;
            ParticleSystem.SizeOverLifetimeModule grow = fire.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));
            ParticleSystem.ColorOverLifetimeModule tint = fire.colorOverLifetime;
            tint.enabled = true;
            Gradient heat = new Gradient();
            heat.colorKeys = new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 0.9f, 0.6f), 0f),
                new GradientColorKey(new Color(1f, 0.2f, 0.04f), 1f),
            };
            heat.alphaKeys = new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0f, 1f),
            };
            tint.color = heat;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            // A copy is made, so the shared spray material is left unchanged.
            Material lava = new Material(spray);
            lava.name = "Lava";
            lava.SetColor("_Tint", Color.white);
            lava.SetFloat("_Intensity", 8f);
            renderer.sharedMaterial = lava;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        void Update()
        {
            float age = Playing();
            bool on = age >= 0f;
            if (on != erupting)
            {
                erupting = on;
                if (on) fire.Play();
                else fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Flare ramps from 0 to 1 over the first 0.6 s and falls back to 0 over the last 1.5
            // s. With Length 12, age 0.3 gives 0.5 and age 11.4 gives 0.4.
            float flare = on ? Mathf.Clamp01(age / 0.6f) * Mathf.Clamp01((Length - age) / 1.5f) : 0f;
            if (Glow != null)
                Glow.intensity = (8000f + 220000f * flare * (0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 6f, 0f))) / (4f * Mathf.PI);
            if (roar != null)
                roar.Level = 0.15f + 0.85f * flare;
        }
    }
}
