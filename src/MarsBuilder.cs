using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The Mars world: down the floor of Valles Marineris in a dust storm. Terraced canyon walls
    /// rise either side, layered buttes stand on the floor, dust devils wander across it, the
    /// course runs through a basalt lava tube lit by glowing cracks, and a habitat stands at
    /// the start under Phobos.
    /// </summary>
    public class MarsBuilder : OffRoadBuilder
    {
        const float LightSpacing = 70f;
        const int MaxLights = 220;
        const float Terrace = 55f;

        readonly Material dust, cliff, pale, basalt, hull, lava;

        public MarsBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Mars")
        {
            dust = TrackSurface.MaterialFor(TrackZone.Dust, mats);
            cliff = WorldMaterials.Plain(mats.Metal, new Color(0.2f, 0.07f, 0.035f), 0.3f, "CanyonWall");
            pale = WorldMaterials.Plain(mats.Metal, new Color(0.3f, 0.16f, 0.09f), 0.25f, "LayeredRock");
            basalt = WorldMaterials.Plain(mats.Metal, new Color(0.045f, 0.03f, 0.028f), 0.35f, "Basalt");
            hull = WorldMaterials.Plain(mats.Metal, new Color(0.55f, 0.5f, 0.47f), 0.5f, "HabitatHull");
            lava = new Material(mats.WarmLamp) { name = "LavaCrack" };
            lava.SetColor("_EmissiveColor", WorldMaterials.RedPalette[1] * 25f);
            surfTint = new Color(1f, 0.6f, 0.4f);
        }

        protected override bool ThreadSafeShape => true;
        protected override Material[] Grounds => new[] { dust, cliff };
        protected override int Ground(Vector3 normal, float y, float a) => normal.y < 0.6f ? 1 : 0;

        // The canyon floor rolls gently off the course; further out the walls climb in
        // terraces, steep risers between flat ledges, to the plateau.
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            float floor = a * 0.03f + (Mathf.PerlinNoise(x * 0.02f, z * 0.02f) - 0.5f) * Mathf.Min(a * 0.15f, 5f);
            float wallAt = 260f + 220f * Mathf.PerlinNoise(x * 0.0015f + 5f, z * 0.0015f);
            float wall = 900f * Mathf.SmoothStep(0f, 1f, (a - wallAt) / 520f);
            float k = wall / Terrace, step = Mathf.Floor(k);
            float terraced = (step + Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - step) * 2.5f - 1.5f))) * Terrace;
            return floor + terraced;
        }

        public void Build()
        {
            BuildTerrain();
            BuildButtes();
            BuildBoulders();
            BuildLavaTube();
            BuildDustDevils();
            BuildStorm();
            BuildCourseLights(LightSpacing, 10f, WorldMaterials.RedPalette[3], 9000f);
            BuildHabitat(track.FrameAt(-70f), 1);
            AddTrailSign(200f, 1, "VALLES MARINERIS", 1.2f, 3.2f);
            AddTrailSign(1500f, -1, "DUST DEVILS", 1.1f, 3.2f);
            AddTube("LAVA TUBE");
            AddTrailSign(track.Length - 300f, 1, "NOCTIS LABYRINTHUS", 1.1f, 3.2f);
            var sky = SpaceSky.Build(root, mats, def.Seed, 400);
            sky.AddPlanet("Phobos", 140f, 38f, 70f, new Color(0.22f, 0.19f, 0.17f), 0.2f);
            sky.AddPlanet("Deimos", 300f, 22f, 30f, new Color(0.3f, 0.27f, 0.24f), 0.2f);
            Finish(MaxLights);
        }

        // The sign before the first tube frame.
        void AddTube(string text)
        {
            foreach (var f in track.Frames)
                if (f.Zone == TrackZone.Tube)
                {
                    AddTrailSign(f.Distance - 150f, -1, text, 1.2f, 3.2f);
                    return;
                }
        }

        // Mesas of stacked strata, each tier narrower than the one below, in two rock colours.
        void BuildButtes()
        {
            for (float d = track.FirstDistance + 150f; d < track.LastDistance; d += Range(260f, 480f))
            {
                var f = track.FrameAt(d);
                float r = Range(25f, 60f);
                var c = Beside(f, Chance(0.5) ? 1 : -1, r + Range(25f, 120f));
                if (!Free(c, r) || Clearance(c) < r + 15f) continue;
                var rot = Quaternion.Euler(0f, Range(0f, 90f), 0f);
                float y = c.y - 4f, w = r * 2f, depth = r * Range(1.2f, 1.9f);
                int tiers = rng.Next(3, 7);
                for (int t = 0; t < tiers; t++)
                {
                    float h = Range(10f, 24f);
                    batches.For(t % 2 == 0 ? cliff : pale).AddBox(c + Vector3.up * (y - c.y + h * 0.5f), rot,
                        new Vector3(w, h, depth), 8f, false);
                    y += h;
                    w *= Range(0.72f, 0.92f);
                    depth *= Range(0.72f, 0.92f);
                }
                batches.For(pale).AddBox(c + Vector3.up * (y - c.y + 0.6f), rot, new Vector3(w * 1.04f, 1.2f, depth * 1.04f), 8f, true);
                for (int k = 0; k < 5; k++)
                    AddBoulder(basalt, c + rot * new Vector3(Range(-1f, 1f) * r, 0f, Range(-1f, 1f) * r * 1.2f), Range(2f, 5f));
                Take(c, r * 1.3f);
            }
        }

        void BuildBoulders()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(9f, 20f))
            {
                var f = track.FrameAt(d);
                if (f.Zone == TrackZone.Tube) continue;
                var p = Beside(f, Chance(0.5) ? 1 : -1, Range(4f, 160f));
                if (Free(p, 2f)) AddBoulder(Chance(0.7) ? basalt : cliff, p, Range(0.8f, 3.8f));
            }
        }

        // The lava tube: a basalt shell arched over the tube frames, glowing cracks along its
        // floor and a red light every so often inside.
        void BuildLavaTube()
        {
            var shell = batches.For(basalt);
            var cracks = unlitBatches.For(lava);
            int step = Mathf.Max(1, Mathf.RoundToInt(4f / track.Spacing));
            float lastLight = float.MinValue;
            for (int i = 0; i < track.Count; i += step)
            {
                TrackFrame f = track[i];
                if (f.Zone != TrackZone.Tube) continue;
                var (centre, r) = TrackBuilder.TubeHoop(f);
                float shellR = r + 3f;
                // a little past half round, so the shell comes down to the road's edges
                for (int k = 0; k <= 10; k++)
                {
                    float a = -0.35f + k * (Mathf.PI + 0.7f) / 10f;
                    var radial = f.Right * Mathf.Cos(a) + f.Up * Mathf.Sin(a);
                    var p = centre + radial * shellR;
                    shell.AddBox(p, Quaternion.LookRotation(f.Forward, radial), new Vector3(shellR * 0.45f, Range(3f, 5f), 4.6f), 4f, false);
                }
                foreach (int s in new[] { -1, 1 })
                {
                    var at = f.Lateral(s * (f.HalfWidth + 1.2f), 0.1f);
                    cracks.AddBeam(at, at + f.Forward * 4f, Range(0.15f, 0.4f), f.Up);
                }
                if (f.Distance - lastLight > 60f)
                {
                    RequestLight(centre, WorldMaterials.RedPalette[0], 6000f, 30f, true, true);
                    lastLight = f.Distance;
                }
            }
        }

        // Dust devils: spinning columns of dust drifting across the floor.
        void BuildDustDevils()
        {
            for (float d = 600f; d < track.LastDistance; d += Range(500f, 900f))
            {
                var f = track.FrameAt(d);
                int side = Chance(0.5) ? 1 : -1;
                var from = Beside(f, side, Range(60f, 200f));
                var to = Beside(f, -side, Range(60f, 200f)) + Flat(f.Forward) * Range(-150f, 150f);
                var go = new GameObject("DustDevil");
                go.transform.SetParent(root, false);
                go.transform.position = from;
                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 11f);
                main.startSize = new ParticleSystem.MinMaxCurve(2f, 6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(0.55f, 0.3f, 0.18f, 0.25f);
                main.maxParticles = 300;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 9f;
                shape.radius = 2.5f;
                shape.rotation = new Vector3(-90f, 0f, 0f);
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 2.5f;
                var emission = ps.emission;
                emission.rateOverTime = 60f;
                var grow = ps.sizeOverLifetime;
                grow.enabled = true;
                grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(1, 2.2f)));
                Fade(ps, 0.15f);
                var pr = go.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = mats.Spray;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
                ps.Play();
                var drift = go.AddComponent<Hauler>();
                drift.From = from;
                drift.To = to;
                drift.Speed = Range(5f, 9f);
                drift.Phase = Range(0f, 1f);
            }
        }

        // The storm: slow sheets of fine dust blowing across the canyon along the course.
        void BuildStorm()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += 500f)
            {
                var f = track.FrameAt(d);
                var go = new GameObject("DustStorm");
                go.transform.SetParent(root, false);
                go.transform.position = f.Position + Vector3.up * 25f;
                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(12f, 18f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
                main.startSize = new ParticleSystem.MinMaxCurve(25f, 60f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(0.5f, 0.28f, 0.16f, 0.05f);
                main.maxParticles = 160;
                main.prewarm = true;
                main.loop = true;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(500f, 40f, 500f);
                var emission = ps.emission;
                emission.rateOverTime = 10f;
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 1.5f;
                Fade(ps, 0.3f);
                var pr = go.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = mats.Spray;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
                ps.Play();
            }
        }

        // A habitat beside the start: domes joined by tubes, a mast with a beacon, a sign.
        void BuildHabitat(TrackFrame f, int side)
        {
            var center = Beside(f, side, 45f);
            var right = -Flat(f.Right) * side;
            var along = Flat(f.Forward);
            for (int i = 0; i < 3; i++)
            {
                var c = center + along * ((i - 1f) * 28f);
                c.y = GroundAt(c);
                float r = Range(7f, 10f);
                var mb = new MeshBuilder();
                SpaceSky.AddSphere(mb, c - Vector3.up * (r * 0.3f), r, 24, 14);
                mb.Emit(root, "HabitatDome", hull, true);
                if (i < 2)
                {
                    var next = center + along * (i * 28f);
                    next.y = GroundAt(next);
                    batches.For(hull).AddBeam(c + Vector3.up * 2f, next + Vector3.up * 2f, 3.2f, Vector3.up);
                }
                GlowStrip(mats.LaneLight, c + right * (r * 0.92f) + Vector3.up * 2f, right, Vector3.up, r * 0.8f, 0.6f);
                RequestLight(c + right * (r + 3f) + Vector3.up * 3f, WorldMaterials.RedPalette[7], 3500f, 18f, true, true);
                Take(c, r + 3f);
            }
            var mast = center - right * 18f;
            mast.y = GroundAt(mast);
            batches.For(mats.Metal).AddBeam(mast, mast + Vector3.up * 24f, 0.5f, Vector3.forward);
            unlitBatches.For(mats.Beacon).AddBox(mast + Vector3.up * 24.5f, Quaternion.identity, Vector3.one, 1f, true);
            AddSignPanel(center + right * 12f + Vector3.up * 8f, right, "ARES STATION", 1.2f, 0);
        }
    }
}
