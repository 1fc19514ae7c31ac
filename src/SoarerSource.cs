using UnityEngine;

namespace ZalveZo
{
    // Circles high over the canyon: a neon sliver riding the air, banked into the turn
    // and rising and falling gently as it goes around.
    public class Soarer : MonoBehaviour
    {
        public Vector3 Center;
        public float Radius = 30f;
        public float Speed = 0.3f;        // rad/s
        public float Rise = 3f;
        public float Angle;

        void Update()
        {
            Angle += Speed * Time.deltaTime;
            Vector3 around = new Vector3(Mathf.Cos(Angle), 0f, Mathf.Sin(Angle));
            // The bob runs at 0.6 of the orbit rate, so the height pattern repeats every five
            // laps.
            transform.position = Center + around * Radius
                + Vector3.up * (Mathf.Sin(Angle * 0.6f) * Rise);
            // Nose along the circle, banked by a moved up vector.
            Vector3 heading = new Vector3(-around.z, 0f, around.x) * Mathf.Sign(Speed);
            transform.rotation = Quaternion.LookRotation(heading,
                Vector3.up - around * 0.4f);
        }
    }

    // Slides a material's texture vertically at a set speed.
    public class TextureScroll : MonoBehaviour
    {
        public float Speed = 1f;
        public Material Material;
        void Update()
        {
            if (Material != null)
                Material.SetTextureOffset("_MainTex",
                    new Vector2(0f, Time.time * Speed % 1f));
        }
    }

    // The pyre's light, alive: a steady hearth with a slow noise flicker and a faster
    // twitch on top. Modulates whatever intensity the scene built in at.
    public class Firelight : MonoBehaviour
    {
        Light lamp;
        float full;
        float seed;

        /// <summary>
        /// The random seed picks a separate noise row so several fires don't flicker in step.
        /// Requires a Light on this object.
        /// </summary>
        void Start() { lamp = GetComponent<Light>(); full = lamp.intensity; seed = Random.value * 100f; }

        void Update()
        {
            float t = Time.time * 7f;
            // Stays roughly between 0.55 and 1.1 of the starting intensity.
            lamp.intensity = full * (0.65f + 0.35f * Mathf.PerlinNoise(t, seed) + 0.1f * Mathf.Sin(t * 3.1f));
        }
    }

    // The flood cycle in the ravine: each cycle the spray sweeps from one point to the
    // other while emitting, then stays quiet until the next cycle starts.
    public class FloodSurge : MonoBehaviour
    {
        public float Period = 8f;          // one cycle
        public float Sweep = 2.6f;         // seconds of the sweep inside the cycle
        public float Rate = 240f;          // emission at the crest
        public Vector3 From, To;           // the spray position rides the passing front

        ParticleSystem ps;
        AudioSource roar;
        float lastT = -1f;

        void Start() { ps = GetComponent<ParticleSystem>(); roar = GetComponent<AudioSource>(); }

        void Update()
        {
            float t = Time.time % Period;
            // Time.time % Period drops back when a new cycle begins. lastT starts at -1 so the
            // first frame never plays the roar.
            if (t < lastT && roar != null) roar.Play();      // the roll-in front arrives
            lastT = t;
            var emit = ps.emission;
            if (t < Sweep)
            {
                float p = t / Sweep;
                transform.position = Vector3.Lerp(From, To, Mathf.SmoothStep(0f, 1f, p));
                // Emission falls from Rate to half of Rate across the sweep.
                emit.rateOverTime = Rate * (1f - 0.5f * p);   // bigger at the front, near the crest
            }
            else emit.rateOverTime = 0f;
        }
    }

    // Thunder over the canyon: a bolt every few seconds, pale-lavender and high, with a
    // flash of light and thunder arriving after the sound's travel time.
    public class CanyonLightning : MonoBehaviour
    {
        // Distance along the track between river spots; each river spot has two rock spots.
        public const float SpotStep = 30f;

        TrackSpline track;
        Vector3[] rock, river;
        Mesh bolt;
        MeshRenderer boltRenderer;
        Color boltGlow;
        ParticleSystem drops, column;
        Light flash;
        AudioSource crack;
        AudioClip[] thunder;
        float thunderVolume;
        /// <summary>
        /// Fixed seed, so the sequence of draws repeats from run to run.
        /// </summary>
        readonly System.Random rng = new System.Random(2718);
        /// <summary>
        /// struck starts 10 s in the past so the bolt and flash stay off until the first strike, at
        /// 3 s.
        /// </summary>
        float next = 3f, struck = -10f, thunderAt = -1f;
        string shotDir, shotName, splashName;
        int shots;

        // Builds the bolt mesh, the splash systems, the flash light and the thunder source.
        //   -neonStormShots <dir> writes one judging shot per bolt: strikeNN_rock.png,
        //   strikeNN_river.png or strikeNN_sky.png, plus strikeNN_splash.png for river hits.
        public void Setup(TrackSpline spline, Vector3[] rockSpots, Vector3[] riverSpots,
            Material glow, Material spray)
        {
            track = spline;
            rock = rockSpots;
            river = riverSpots;
            bolt = new Mesh { name = "Bolt" };
            var go = new GameObject("Bolt");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = bolt;
            boltRenderer = go.AddComponent<MeshRenderer>();
            boltRenderer.sharedMaterial = glow;
            boltGlow = glow.GetColor("_EmissiveColor");
            boltRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            boltRenderer.enabled = false;

            drops = Splash("SplashDrops", spray, 1200, 0.8f, 2f, 10f, 26f, 0.15f, 0.4f, 1f, 0.15f);
            var dropMat = drops.GetComponent<ParticleSystemRenderer>();
            dropMat.renderMode = ParticleSystemRenderMode.Stretch;   // falling drops, not puffs
            dropMat.velocityScale = 0.05f;
            dropMat.lengthScale = 1.5f;
            column = Splash("SplashColumn", spray, 300, 1.5f, 3f, 4f, 14f, 1.2f, 2.8f, 0.6f, 0.05f);

            flash = CityBuilder.CreatePointLight(transform, Vector3.zero,
                new Color(0.8f, 0.7f, 1f), 1f, 450f, true);
            flash.enabled = false;

            var audioGo = new GameObject("Thunder");
            audioGo.transform.SetParent(transform, false);
            crack = audioGo.AddComponent<AudioSource>();
            crack.spatialBlend = 0.5f;
            crack.minDistance = 80f;
            crack.maxDistance = 1500f;
            crack.priority = 20;
            thunder = new AudioClip[] {
                ProceduralAudio.Thunder(6), ProceduralAudio.Thunder(7), ProceduralAudio.Thunder(8) };
            int i = System.Array.IndexOf(DevArgs.All, "-neonStormShots");
            // Only taken when a value follows the flag.
            if (i >= 0 && i + 1 < DevArgs.All.Length) shotDir = DevArgs.All[i + 1];
        }

        ParticleSystem Splash(string name, Material m, int max,
            float life0, float life1, float speed0, float speed1, float size0, float size1,
            float gravity, float spread)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared because the component exists before playOnAwake is turned off.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World space keeps emitted drops in place when the system is moved to the next
            // target.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = new Color(0.85f, 0.8f, 1f, 0.7f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25f;
            shape.radius = 2.5f;
            shape.rotation = new Vector3(-90f, 0f, 0f);          // cone up the +Y axis
            shape.randomDirectionAmount = spread;               // converging / scattering
            var emit = ps.emission;
            // Zero rate: these systems only put out the bursts Emit sends at a river hit.
            emit.rateOverTime = 0f;
            TracksideBuilder.Fade(ps, 0.05f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sortMode = ParticleSystemSortMode.Distance;
            return ps;
        }

        float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        void Update()
        {
            float t = Time.time;
            var cam = Camera.main;
            if (t >= next && cam != null) Strike(cam.transform.position);

            float life = t - struck;
            // Seen only for the first 0.4 s, blinking off whenever the sine dips below -0.3
            // (period about 0.11 s).
            boltRenderer.enabled = life < 0.4f && Mathf.Sin(life * 55f) > -0.3f;  // a flicker out
            flash.enabled = life < 0.7f;
            if (flash.enabled)
                flash.intensity = 119366.2f * Mathf.Exp(-life * 5f)
                    * (boltRenderer.enabled ? 1f : 0.35f);
            // A negative thunderAt means no thunder is pending.
            if (thunderAt > 0f && t >= thunderAt)
            {
                crack.PlayOneShot(thunder[rng.Next(thunder.Length)],
                    thunderVolume * GameSettings.Current.EffectsVolume);
                thunderAt = -1f;
            }

            // Shots a moment after the strike: one of the bolt, and one of the water hit
            // for a strike into the river.
            if (shotName != null && life > 0.12f)
            {
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotDir, shotName));
                shotName = null;
            }
            if (splashName != null && life > 0.6f)
            {
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotDir, splashName));
                splashName = null;
            }
        }

        void Strike(Vector3 from)
        {
            next = Time.time + Range(2.5f, 6f);
            float along = track[track.ClosestIndex(from, -1, 50)].Distance;
            // About a third of the bolts fall into the river, a quarter run across the sky,
            // the rest hit the rock walls.
            double kind = rng.NextDouble();
            bool water = kind < 0.35;
            bool sky = kind > 0.75;
            // Converts a distance ahead of the camera into a river-spot index, e.g. along 600 plus
            // a 150 m river offset gives 750 / 30 = 25, clamped to the array.
            int ri = Mathf.Clamp(Mathf.RoundToInt(
                (along + (water ? Range(90f, 220f) : sky ? Range(250f, 420f) : Range(150f, 320f)))
                / SpotStep),
                0, river.Length - 1);
            // Needs two rock spots per river spot (rock at least twice river's length) and a
            // non-empty river array; a rock hit picks one of the pair for river spot ri.
            Vector3 target = water || sky ? river[ri] : rock[ri * 2 + rng.Next(2)];

            struck = Time.time;
            var mb = new MeshBuilder();
            Vector3 flashAt;
            if (sky)
            {
                // A bolt running sideways through the sky high above the river.
                var high = target + Vector3.up * Range(80f, 130f);
                Vector3 tip = high
                    + Quaternion.Euler(0f, Range(0f, 360f), 0f) * Vector3.forward
                        * Range(100f, 200f)
                    + Vector3.up * Range(-20f, 20f);
                Jag(mb, high, tip, 20, 14f, 1.3f, 0.4f);
                flashAt = (high + tip) * 0.5f;
            }
            else
            {
                Vector3 leader = target + Vector3.up * Range(260f, 340f)
                    + new Vector3(Range(-60f, 60f), 0f, Range(-60f, 60f));
                Jag(mb, leader, target, 18, 12f, 1.6f, 0.6f);
                flashAt = target + Vector3.up * 20f;
            }
            RedLightning.Fill(bolt, mb);
            // Brighter glow for more distant strikes, so far bolts still read.
            boltRenderer.sharedMaterial.SetColor("_EmissiveColor", boltGlow
                * Mathf.Exp(Mathf.Clamp(Vector3.Distance(from, target) - 100f, 0f, 300f) / 200f));

            if (water)
            {
                drops.transform.position = target; drops.Emit(900);
                column.transform.position = target; column.Emit(160);
            }
            flash.transform.position = flashAt;
            float dist = Vector3.Distance(from, target);
            crack.transform.position = target;
            // Sound travels at 343 m/s, so a strike 686 m off thunders 2 s later. A new strike
            // before then overwrites the pending time, and the earlier thunder is dropped.
            thunderAt = Time.time + dist / 343f;
            // Lerp clamps its fraction: full volume at the target, 0.725 at 250 m, and 0.45 from
            // 500 m on.
            thunderVolume = Mathf.Lerp(1f, 0.45f, dist / 500f);

            if (shotDir != null)
            {
                string kindName = water ? "river" : sky ? "sky" : "rock";
                shotName = string.Format("strike{0:00}_{1}.png", ++shots, kindName);
                if (water) splashName = string.Format("strike{0:00}_splash.png", shots);
                Debug.Log($"[ZalveZo] Lightning {shotName}: {dist:F0} m off, "
                    + $"on screen at {Camera.main.WorldToViewportPoint(flashAt)}");
            }
        }

        // A branching poly-line from a to b: the trunk wanders and thins along its length,
        // and short side streaks fork off every few steps.
        void Jag(MeshBuilder mb, Vector3 a, Vector3 b, int steps, float wander,
            float thick, float thin)
        {
            Vector3 prev = a;
            Vector3 down = (b - a).normalized;
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps;
                Vector3 at = Vector3.Lerp(a, b, f);
                // The last point is left exactly at b, so the trunk ends on the target. Wander
                // shrinks to 40% toward b.
                if (i < steps)
                    at += new Vector3(Range(-1f, 1f), Range(-0.5f, 0.5f), Range(-1f, 1f))
                        * (wander * (1f - f * 0.6f));
                mb.AddBeam(prev, at, Mathf.Lerp(thick, thick * 0.6f, f), Vector3.forward);
                // Forks only on every fifth inner step, 80% of the time; with 18 or 20 steps that
                // is steps 5, 10 and 15.
                if (i % 5 == 0 && i < steps && rng.NextDouble() < 0.8)
                {
                    Vector3 fork = at;
                    int forks = rng.Next(3, 6);
                    for (int k = 0; k < forks; k++)
                    {
                        // Each fork segment starts where the last one ended and always drops
                        // further down.
                        Vector3 to = fork + down * Range(10f, 18f)
                            + new Vector3(Range(-12f, 12f), -Range(6f, 14f), Range(-12f, 12f));
                        mb.AddBeam(fork, to, thin, Vector3.forward);
                        fork = to;
                    }
                }
                prev = at;
            }
        }
    }
}
