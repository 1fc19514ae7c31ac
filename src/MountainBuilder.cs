using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The snow world: a Rocky Mountain downhill. Snowfields rise into rock walls either side of
    /// the pistes, the glades run through close pines, crowds pack round the three kickers, a
    /// chairlift climbs beside the lower run, and lodges with bonfires stand at the top and the
    /// bottom.
    /// </summary>
    public class MountainBuilder : OffRoadBuilder
    {
        const float LightSpacing = 55f;
        const int MaxLights = 240;
        const float LiftLength = 1800f;
        const float TowerSpacing = 110f;
        const float TowerHeight = 12f;

        readonly Material snow, rock, needles, snowCap, timber, roof, fence, trousers, skin;
        readonly Material[] jackets;

        public MountainBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Mountain")
        {
            snow = TrackSurface.MaterialFor(TrackZone.Piste, mats);
            rock = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.08f, 0.09f), 0.35f, "MountainRock");
            needles = WorldMaterials.Plain(mats.Metal, new Color(0.01f, 0.03f, 0.02f), 0.3f, "Pine");
            snowCap = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.53f, 0.57f), 0.25f, "PineSnow");
            timber = WorldMaterials.Plain(mats.Metal, new Color(0.11f, 0.065f, 0.035f), 0.4f, "LodgeTimber");
            roof = WorldMaterials.Plain(mats.Metal, new Color(0.04f, 0.045f, 0.05f), 0.45f, "LodgeRoof");
            fence = WorldMaterials.Plain(mats.Metal, new Color(0.8f, 0.2f, 0.02f), 0.3f, "SnowFence");
            trousers = WorldMaterials.Plain(mats.Metal, new Color(0.03f, 0.03f, 0.035f), 0.3f, "SkiPants");
            skin = WorldMaterials.Plain(mats.Metal, new Color(0.45f, 0.3f, 0.22f), 0.35f, "Face");
            jackets = new[]
            {
                WorldMaterials.Plain(mats.Metal, new Color(0.7f, 0.05f, 0.05f), 0.5f, "JacketRed"),
                WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.25f, 0.7f), 0.5f, "JacketBlue"),
                WorldMaterials.Plain(mats.Metal, new Color(0.8f, 0.6f, 0.02f), 0.5f, "JacketYellow"),
                WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.5f, 0.3f), 0.5f, "JacketGreen"),
                WorldMaterials.Plain(mats.Metal, new Color(0.6f, 0.6f, 0.62f), 0.5f, "JacketWhite"),
            };
        }

        // The shape only reads the track and noise, so it may run off the main thread.
        protected override bool ThreadSafeShape => true;
        protected override Material[] Grounds => new[] { snow, rock };
        protected override int Ground(Vector3 normal, float y, float a) => normal.y < 0.72f ? 1 : 0;

        // Banks rising gently off the piste, then the valley walls with their ridges and
        // gullies; the snow is lumpy close in.
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            float near = Mathf.SmoothStep(0f, 1f, a / 20f);
            float bank = a * 0.12f;
            float moguls = (Mathf.PerlinNoise(x * 0.05f, z * 0.05f) - 0.5f) * Mathf.Min(a * 0.1f, 2.5f);
            float rise = 1f - Mathf.Exp(-a / 400f);
            float walls = 280f * rise;
            float ridges = 220f * Mathf.PerlinNoise(x * 0.003f + 11f, z * 0.003f + 4f) * rise * rise;
            float gullies = (Mathf.PerlinNoise(x * 0.012f, z * 0.012f + 7f) - 0.5f) * 40f * rise;
            return near * (bank + moguls) + walls + ridges + gullies;
        }

        public void Build()
        {
            BuildTerrain();
            BuildKickerMarks();
            BuildGlades();
            BuildForest();
            BuildOutcrops();
            BuildCrowds();
            BuildChairLift();
            BuildLodge(track.FrameAt(-60f), 1, "SUMMIT LODGE");
            BuildLodge(track.FrameAt(track.Length + 150f), -1, "BASE LODGE");
            BuildCourseLights(LightSpacing, 9f, WorldMaterials.AquaPalette[3], 9000f);
            AddTrailSign(200f, 1, "POWDER RUN", 1.3f, 3.2f);
            AddTrailSign(1000f, -1, "GLADE", 1.1f, 3.2f);
            AddTrailSign(2600f, 1, "GLADE", 1.1f, 3.2f);
            AddTrailSign(4100f, -1, "THE STEEPS", 1.1f, 3.2f);
            AddTrailSign(track.Length - 300f, 1, "ASPEN", 1.2f, 3.2f);
            Finish(MaxLights);
        }

        // Close pines both sides of the glades, leaving the run itself open.
        void BuildGlades()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(4f, 8f))
            {
                var f = track.FrameAt(d);
                if (f.Zone != TrackZone.Glade) continue;
                foreach (int side in new[] { -1, 1 })
                    for (int k = 0; k < 2; k++)
                        Pine(Beside(f, side, Range(2.5f, 45f)), Range(9f, 19f));
            }
        }

        // Scattered pines on the open slopes, thinning with the distance.
        void BuildForest()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(6f, 14f))
            {
                var f = track.FrameAt(d);
                if (f.Zone == TrackZone.Glade) continue;
                float reach = Mathf.Lerp(18f, 320f, Mathf.Pow((float)rng.NextDouble(), 1.6f));
                Pine(Beside(f, Chance(0.5) ? 1 : -1, reach), Range(8f, 20f));
            }
        }

        void Pine(Vector3 foot, float height)
        {
            if (!Free(foot, 1.6f)) return;
            AddPine(needles, foot, height, snowCap);
            Take(foot, 1.2f);
        }

        // Rock outcrops breaking through the snow further out.
        void BuildOutcrops()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(40f, 90f))
            {
                var f = track.FrameAt(d);
                var p = Beside(f, Chance(0.5) ? 1 : -1, Range(30f, 200f));
                if (!Free(p, 6f)) continue;
                for (int k = 0; k < 3; k++)
                    AddBoulder(rock, p + new Vector3(Range(-5f, 5f), 0f, Range(-5f, 5f)), Range(2f, 6f));
                Take(p, 6f);
            }
        }

        // Spectators packed round each kicker, behind an orange snow fence, under floodlights.
        void BuildCrowds()
        {
            if (def.Jumps == null) return;
            foreach (float at in def.Jumps)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    for (float d = at - 40f; d <= at + 40f; d += 1.1f)
                    {
                        var f = track.FrameAt(d);
                        var outward = Flat(f.Right) * side;
                        var post = Beside(f, side, 2.5f);
                        batches.For(fence).AddBox(post + Vector3.up * 0.6f, Quaternion.LookRotation(Flat(f.Forward)),
                            new Vector3(0.05f, 1.2f, 1.1f), 1f, false);
                        for (int row = 0; row < 4; row++)
                            if (Chance(0.8))
                                Spectator(Beside(f, side, 3.5f + row * 1.3f + Range(-0.3f, 0.3f)) + Flat(f.Forward) * Range(-0.3f, 0.3f), -outward);
                    }
                    var mid = track.FrameAt(at);
                    var lamp = Beside(mid, side, 12f);
                    batches.For(mats.Metal).AddBeam(lamp - Vector3.up, lamp + Vector3.up * 10f, 0.3f, Vector3.forward);
                    unlitBatches.For(mats.WarmLamp).AddBox(lamp + Vector3.up * 10.3f, Quaternion.LookRotation(-Flat(mid.Right) * side),
                        new Vector3(2.4f, 0.6f, 0.4f), 1f);
                    RequestLight(lamp + Vector3.up * 9f - Flat(mid.Right) * side * 4f, WorldMaterials.AquaPalette[7], 30000f, 45f, true, true);
                    Take(Beside(mid, side, 8f), 45f);
                }
            }
        }

        void Spectator(Vector3 foot, Vector3 facing)
        {
            var rot = Quaternion.LookRotation(facing + new Vector3(Range(-0.3f, 0.3f), 0f, Range(-0.3f, 0.3f)), Vector3.up);
            float tall = Range(0.9f, 1.08f);
            batches.For(trousers).AddBox(foot + Vector3.up * (0.42f * tall), rot, new Vector3(0.4f, 0.84f, 0.26f) * tall, 1f, false);
            batches.For(jackets[rng.Next(jackets.Length)]).AddBox(foot + Vector3.up * (1.15f * tall), rot, new Vector3(0.52f, 0.66f, 0.32f) * tall);
            batches.For(skin).AddBox(foot + Vector3.up * (1.62f * tall), rot, Vector3.one * (0.24f * tall));
        }

        // A straight chairlift beside the lower run: towers, the haul rope up one side and
        // down the other, and chairs riding it.
        void BuildChairLift()
        {
            float bottomD = track.Length - 250f, topD = Mathf.Max(track.FirstDistance + 100f, bottomD - LiftLength);
            int side = -1;
            Vector3 bottom = Vector3.zero, top = Vector3.zero;
            int towers = 0;
            // Step the line further out until every tower stands clear of the course.
            for (float setback = 90f; setback < 600f; setback += 40f)
            {
                bottom = Beside(track.FrameAt(bottomD), side, setback);
                top = Beside(track.FrameAt(topD), side, setback);
                towers = Mathf.Max(2, Mathf.CeilToInt(Flat2(top - bottom) / TowerSpacing)) + 1;
                bool clear = true;
                for (int k = 0; k < towers && clear; k++)
                    clear = Clearance(Vector3.Lerp(bottom, top, k / (towers - 1f))) > 40f;
                if (clear) break;
            }

            var line = Flat(top - bottom);
            var across = Vector3.Cross(Vector3.up, line).normalized * 2.6f;
            var up = new List<Vector3>();
            for (int k = 0; k < towers; k++)
            {
                var foot = Vector3.Lerp(bottom, top, k / (towers - 1f));
                foot.y = GroundAt(foot);
                var head = foot + Vector3.up * TowerHeight;
                batches.For(mats.Metal).AddBeam(foot - Vector3.up, head, 0.7f, line);
                batches.For(mats.Metal).AddBeam(head - across * 1.2f, head + across * 1.2f, 0.3f, Vector3.up);
                unlitBatches.For(mats.RailCyan).AddBox(head + Vector3.up * 0.3f, Quaternion.LookRotation(line), new Vector3(0.2f, 0.2f, 0.2f), 1f);
                up.Add(head - Vector3.up * 0.2f);
                Take(foot, 3f);
            }
            var path = new List<Vector3>();
            foreach (var p in up) path.Add(p + across);
            for (int k = up.Count - 1; k >= 0; k--) path.Add(up[k] - across);

            var lift = new GameObject("ChairLift");
            lift.transform.SetParent(root, false);
            var chairlift = lift.AddComponent<ChairLift>();
            chairlift.Path = path.ToArray();
            chairlift.Speed = 4.5f;

            var rope = batches.For(mats.Metal);
            for (int k = 0; k < path.Count; k++)
                rope.AddBeam(path[k], path[(k + 1) % path.Count], 0.06f, Vector3.up);

            var chair = new MeshBuilder();
            chair.AddBeam(Vector3.zero, Vector3.down * 2.2f, 0.06f, Vector3.forward);
            chair.AddBox(new Vector3(0f, -2.3f, 0.1f), Quaternion.identity, new Vector3(1.8f, 0.12f, 0.55f));
            chair.AddBox(new Vector3(0f, -1.95f, -0.18f), Quaternion.identity, new Vector3(1.8f, 0.6f, 0.08f));
            var mesh = chair.ToMesh("Chair");
            float loop = 0f;
            for (int k = 0; k < path.Count; k++) loop += (path[(k + 1) % path.Count] - path[k]).magnitude;
            var chairs = new Transform[Mathf.Clamp(Mathf.FloorToInt(loop / 28f), 2, 160)];
            for (int c = 0; c < chairs.Length; c++)
            {
                var go = new GameObject("Chair");
                go.transform.SetParent(lift.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = mats.Metal;
                chairs[c] = go.transform;
            }
            chairlift.Chairs = chairs;

            BuildStation(bottom, line, "LIFT");
            BuildStation(top, -line, "SUMMIT");
        }

        static float Flat2(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        // A lift station: a shed round the bull wheel, lit.
        void BuildStation(Vector3 at, Vector3 facing, string sign)
        {
            at.y = GroundAt(at);
            var shed = at - facing * 6f;
            shed.y = GroundAt(shed);
            AddCabin(shed, facing, new Vector3(9f, 4f, 7f), timber, roof, sign);
            batches.For(mats.Metal).AddBeam(at + Vector3.up * (TowerHeight - 0.2f) - Vector3.Cross(Vector3.up, facing) * 2.8f,
                at + Vector3.up * (TowerHeight - 0.2f) + Vector3.Cross(Vector3.up, facing) * 2.8f, 0.5f, Vector3.up);
            batches.For(mats.Metal).AddBeam(at - Vector3.up, at + Vector3.up * TowerHeight, 1.2f, facing);
            RequestLight(at + Vector3.up * 6f + facing * 4f, WorldMaterials.AquaPalette[3], 8000f, 24f, true, true);
        }

        // A timber lodge beside the course with a bonfire out front.
        void BuildLodge(TrackFrame f, int side, string name)
        {
            var foot = Beside(f, side, 30f);
            var facing = -Flat(f.Right) * side;
            AddCabin(foot, facing, new Vector3(18f, 6f, 12f), timber, roof, name);
            var fire = foot + facing * 14f + Flat(f.Forward) * 6f;
            fire.y = GroundAt(fire);
            AddBonfire(fire, timber);
            Take(fire, 4f);
        }
    }
}
