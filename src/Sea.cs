/*
 * Drives small ambient effects from Time.time each frame: a scrolling sea texture, objects swaying
 * on a sine path, a chase strip of lamps, blinking lamps and periodic lightning strikes. Apart
 * from RedLightning, each component keeps no state beyond its fields and recomputes everything
 * from the clock, so components that share settings stay in step. RedLightning needs Setup called
 * before its first Update, because Update uses the renderers, light and audio that Setup creates.
 * Each strike picks a point on the TrackSpline ahead of the main camera, builds a forked mesh
 * there, then fires sparks, light and sound at that point.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>Slow drift of the sea material's base map so the water never sits still.</summary>
    public class SeaRipple : MonoBehaviour
    {
        public Material Material;

        void Update()
        {
            if (Material != null)
            {
                // The modulo keeps both offsets in [0,1), so the map wraps every 33.3 s
                // horizontally and every 22.2 s vertically.
                Material.SetTextureOffset("_BaseColorMap",
                    new Vector2(Time.time * 0.03f % 1f, Time.time * 0.045f % 1f));
            }
        }
    }

    /// <summary>Swings an object back and forth along a heading around its origin, with a gentle
    /// bob and roll.</summary>
    public class Drift : MonoBehaviour
    {
        public Vector3 Origin;
        public Vector3 Heading;
        public float Period = 90f;
        public float Phase;
        public float Bob = 0.08f;
        public float Roll = 1.5f;
        public Quaternion Facing = Quaternion.identity;

        void Update()
        {
            // One full swing takes Period seconds, and Phase is in radians; with Period 90, the
            // object reaches Origin + Heading 22.5 s in (when Phase is 0), so Heading's length is
            // the swing amplitude.
            float t = Time.time * (Mathf.PI * 2f) / Period + Phase;
            // Runs at about 1.3 rad/s, independent of Period; Phase*5 keeps the bobbing of objects
            // with different phases out of step.
            float w = Time.time * 1.3f + Phase * 5f;
            transform.position = Origin + Heading * Mathf.Sin(t) + Vector3.up * (Mathf.Sin(w) * Bob);
            // The two roll terms use different rates (0.9 and 0.7), so the tilt pattern rarely
            // repeats, and it is applied on top of Facing.
            transform.rotation = Facing * Quaternion.Euler(Mathf.Sin(w * 0.9f) * Roll, 0f, Mathf.Cos(w * 0.7f) * Roll);
        }
    }

    /// <summary>One lamp of the station's chase strip.</summary>
    public class Sequence : MonoBehaviour
    {
        public int Count = 6;
        public float Step = 0.09f;
        public int Index;
        Renderer lamp;

        void Start() { lamp = GetComponent<Renderer>(); }

        void Update()
        {
            // A cycle is Count + 4 steps, leaving four dark steps after the last lamp. With Count
            // 6 and Step 0.09, the cycle lasts 0.9 s, and lamp 2 is lit from 0.18 to 0.27 s within
            // it.
            int cycle = Count + 4;
            lamp.enabled = (int)(Time.time / Step) % cycle == Index;
        }
    }

    /// <summary>Every few seconds a lightning bolt strikes the track some way ahead of the camera.
    /// Each bolt is a fresh forked mesh, split into a lower and an upper part, throws a short red
    /// flash of light, a scatter of sparks where it lands and a thunder crack.</summary>
    public class RedLightning : MonoBehaviour
    {
        /// <summary>
        /// The fixed seed gives the same sequence of random draws every run.
        /// </summary>
        readonly System.Random rng = new System.Random(1655);
        TrackSpline track;
        Mesh bolt, boltLow;
        MeshRenderer boltRenderer, boltLowRenderer;
        ParticleSystem sparks;
        Transform floor;
        Light flash;
        AudioSource crack;
        AudioClip[] thunder;
        /// <summary>
        /// The first strike comes 8 s in, and Strike moves this forward each time.
        /// </summary>
        float next = 8f;
        /// <summary>
        /// Starting far in the past keeps the bolt and flash off until the first strike.
        /// </summary>
        float struck = -10f;

        /// <summary>
        /// Height above the strike point that splits the bolt's segments between the two builders
        /// in Strike.
        /// </summary>
        const float HazeTop = 110f;

        public void Setup(TrackSpline spline, Material glow, Material hotGlow, Material spray)
        {
            track = spline;
            (bolt, boltRenderer) = BoltPart("Bolt", glow);
            (boltLow, boltLowRenderer) = BoltPart("BoltFoot", hotGlow);

            // the scatter the bolt throws off where it lands
            var sparkObj = new GameObject("Sparks");
            sparkObj.transform.SetParent(transform, false);
            sparks = sparkObj.AddComponent<ParticleSystem>();
            // Emission is driven only by Emit in Strike, so any auto-started playback is stopped
            // and cleared here.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 17f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.24f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.5f), new Color(1f, 0.15f, 0.05f));
            main.gravityModifier = 0.5f;
            main.maxParticles = 400;
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.5f;
            // Turns the hemisphere's opening from +Z to +Y, so sparks spray upward from the
            // ground.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var emission = sparks.emission;
            emission.rateOverTime = 0f;
            var colour = sparks.colorOverLifetime;
            colour.enabled = true;
            var fade = new Gradient();
            fade.colorKeys = new GradientColorKey[] {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.1f, 0.03f), 1f) };
            // Alpha stays full for the first 60% of a spark's life, then fades out.
            fade.alphaKeys = new GradientAlphaKey[] {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) };
            colour.color = fade;
            // collision plane where the bolt lands, so they settle rather than falling through
            floor = new GameObject("SparkFloor").transform;
            floor.SetParent(transform, false);
            var col = sparks.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.Planes;
            col.SetPlane(0, floor);
            col.bounce = 0.45f; col.dampen = 0.3f; col.lifetimeLoss = 0.15f;
            var sr = sparkObj.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.velocityScale = 0.04f;
            sr.lengthScale = 2f;
            // A copy is made, so the tint and intensity set here don't change the shared spray
            // material.
            var m = new Material(spray) { name = "Sparks" };
            m.SetColor("_Tint", Color.white);
            m.SetFloat("_Intensity", 12f);
            sr.sharedMaterial = m;
            sr.shadowCastingMode = ShadowCastingMode.Off;
            sr.receiveShadows = false;

            flash = CityBuilder.CreatePointLight(transform, Vector3.zero,
                new Color(1f, 0.08f, 0.05f), 1f, 90f, true);
            flash.enabled = false;

            var aud = new GameObject("Thunder");
            aud.transform.SetParent(transform, false);
            crack = aud.AddComponent<AudioSource>();
            crack.spatialBlend = 0.7f;
            crack.minDistance = 30f;
            crack.maxDistance = 600f;
            crack.priority = 20;
            // One of these clips is picked at random for each strike.
            thunder = new[] { ProceduralAudio.Thunder(4), ProceduralAudio.Thunder(5) };
        }

        (Mesh, MeshRenderer) BoltPart(string name, Material m)
        {
            var mesh = new Mesh { name = name };
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Starts hidden; Update switches it on only briefly after a strike.
            r.enabled = false;
            return (mesh, r);
        }

        internal static void Fill(Mesh mesh, MeshBuilder mb)
        {
            // Clearing first drops the old triangles, which could index past a new vertex list
            // that is shorter.
            mesh.Clear();
            mesh.SetVertices(mb.Vertices);
            mesh.SetNormals(mb.Normals);
            mesh.SetUVs(0, mb.UVs);
            mesh.SetTriangles(mb.Triangles, 0);
            // Bounds must follow the new shape, or culling would use the previous bolt's extent.
            mesh.RecalculateBounds();
        }

        float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        void Update()
        {
            float now = Time.time;
            var cam = Camera.main;
            // Without a main camera, next is not advanced, so a strike fires as soon as a camera
            // exists.
            if (now >= next && cam != null) Strike(cam.transform.position);

            float age = now - struck;
            // flickers while it lasts, gone soon after
            bool on = age < 0.35f && Mathf.Sin(age * 60f) > -0.3f;
            boltRenderer.enabled = on;
            boltLowRenderer.enabled = on;
            flash.enabled = age < 0.6f;
            // Decays as exp(-6·age): about 31831 at the strike and about 1585 at 0.5 s, dropping
            // to 40% while the bolt is in an off flicker.
            if (flash.enabled) flash.intensity = 100000f / Mathf.PI * Mathf.Exp(-age * 6f) * (on ? 1f : 0.4f);
        }

        void Strike(Vector3 from)
        {
            // This is set before the early return, so a strike that would land past the track's
            // end simply skips this turn.
            next = Time.time + Range(7f, 15f);
            // somewhere along the track, 70 to 160 units on from here
            int near = track.ClosestIndex(from, -1, 50);
            float d = track[near].Distance + Range(70f, 160f);
            // struck is left unchanged here, so nothing is shown.
            if (d > track.LastDistance) return;
            var fr = track.FrameAt(d);
            // The point lands within 70% of the half-width on either side of the centre line and
            // is lifted 0.1 along the track's up direction.
            Vector3 target = fr.Position + fr.Right * Range(-fr.HalfWidth * 0.7f, fr.HalfWidth * 0.7f) + fr.Up * 0.1f;
            struck = Time.time;

            var low = new MeshBuilder();
            var high = new MeshBuilder();
            Vector3 top = target + Vector3.up * 220f + new Vector3(Range(-40f, 40f), 0f, Range(-40f, 40f));
            Vector3 prev = top;
            const int segs = 16;
            for (int i = 1; i <= segs; i++)
            {
                float t = i / (float)segs;
                // jagged sideways, less so toward the ground; the last point lands on the target
                Vector3 p = Vector3.Lerp(top, target, t);
                // Sideways jitter shrinks from about 8.6 at the first point to about 2.9 near the
                // last, and the last point gets none.
                if (i < segs)
                    p += new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f)) * (9f * (1f - t * 0.7f));
                // Height falls linearly from 220 and jitter leaves y unchanged, so points 1–8 (at
                // 110 and above) go to low and points 9–16 go to high.
                var part = p.y - target.y < HazeTop ? high : low;
                part.AddBeam(prev, p, Mathf.Lerp(1.1f, 0.7f, t), Vector3.forward);
                // the occasional branch off to the side
                if ((i == 5 || i == 10) && rng.NextDouble() < 0.8)
                {
                    Vector3 bp = p;
                    for (int b = 0; b < 4; b++)
                    {
                        Vector3 bn = bp + new Vector3(Range(-9f, 9f), -Range(8f, 16f), Range(-9f, 9f));
                        low.AddBeam(bp, bn, 0.35f, Vector3.forward);
                        bp = bn;
                    }
                }
                prev = p;
            }
            // The low builder (upper segments and branches) fills bolt, and the high builder
            // (segments near the ground) fills boltLow.
            Fill(bolt, low);
            Fill(boltLow, high);

            floor.position = target;
            // Tilting the collision plane to the track's up direction lets sparks settle on banked
            // track.
            floor.rotation = Quaternion.FromToRotation(Vector3.up, fr.Up);
            sparks.transform.position = target;
            // With maxParticles at 400, a burst that overlaps a previous one is capped.
            sparks.Emit(220);
            flash.transform.position = target + Vector3.up * 6f;
            crack.transform.position = target;
            crack.PlayOneShot(thunder[rng.Next(thunder.Length)], GameSettings.Current.EffectsVolume);
        }
    }

    /// <summary>Strobes a lamp: on for part of each period.</summary>
    public class Blink : MonoBehaviour
    {
        public float Period = 2f;
        public float On = 0.3f;
        public float Phase;
        Renderer lamp;

        void Start() { lamp = GetComponent<Renderer>(); }

        void Update()
        {
            // Repeat wraps the shifted time into [0, Period). With Period 2 and On 0.3, the lamp
            // is lit for 0.3 s of every 2 s, and Phase shifts that window in seconds.
            lamp.enabled = Mathf.Repeat(Time.time + Phase, Period) < On;
        }
    }
}
