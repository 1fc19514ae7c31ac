/*
 * Builds a frozen-lake course scene on top of OffRoadBuilder. The constructor prepares every
 * material, and the Ground, Grounds, Shape and HiddenBelow overrides supply the terrain rules that
 * BuildTerrain uses. Inland, Frozen and Natural form a pure height field: Inland measures distance
 * from two wavy shorelines, Frozen bounds the ice sheet, and Natural turns both into a ground
 * height. Build then runs the placement steps in a fixed order. Props test candidate points with
 * Free and Clearance and reserve room with Take, so props from later steps avoid those from
 * earlier ones. Most geometry is merged into per-material batches, while smoke, geese and the
 * IceBoom get their own GameObjects under root.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>Frozen lake course: ice sheet over a dark lake, pine forest on the snowy shore,
    /// cabins and ice-fishing shacks, wildlife, a lit steamer and a distant casino skyline.</summary>
    public class LakeBuilder : OffRoadBuilder
    {
        /// <summary>
        /// Top surface height of the ice. Natural returns it for frozen lake points, and Shape pins
        /// the ground to it there. Tests against 0.13 elsewhere in the file mean "at ice level",
        /// which sits just above this value.
        /// </summary>
        private const float IceY = 0.12f;
        /// <summary>
        /// Height Natural returns for lake points outside the Frozen area, so the ground there
        /// drops well below the ice.
        /// </summary>
        private const float LakeBed = -8f;
        private const float LampSpacing = 50f;
        /// <summary>
        /// Light budget handed to Finish at the end of Build.
        /// </summary>
        private const int MaxLights = 240;

        /// <summary>
        /// Materials are built once in the constructor and shared by every batch and renderer in
        /// this builder.
        /// </summary>
        private readonly Material ice;
        private readonly Material snowyGround;
        private readonly Material snowCap;
        private readonly Material rock;
        private readonly Material needles;
        private readonly Material lakeWater;
        private readonly Material logs;
        private readonly Material whitewash;
        private readonly Material parka;
        private readonly Material smoke;
        private readonly Material fur;
        private readonly Material deerHide;
        private readonly Material deadWood;
        private readonly Material eyes;

        public LakeBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Lake")
        {
            // Taken from TrackSurface, so the terrain ice uses the same material as the track's
            // ice zone.
            ice = TrackSurface.MaterialFor(TrackZone.Ice, mats);
            snowyGround = WorldMaterials.Plain(mats.Metal, new Color(0.45f, 0.48f, 0.52f), 0.25f, "SnowyShore", 0f, 0f);
            snowCap = WorldMaterials.Plain(mats.Metal, new Color(0.2f, 0.21f, 0.23f), 0.4f, "PineSnow", 0f, 0.3f);
            rock = WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.05f, 0.055f), 0.5f, "ShoreRock", 0f, 0.3f);
            needles = WorldMaterials.Plain(mats.Metal, new Color(0.01f, 0.022f, 0.018f), 0.3f, "LakePine", 0f, 0f);
            lakeWater = WorldMaterials.Plain(mats.Metal, new Color(0.004f, 0.006f, 0.01f), 0.95f, "LakeWater", 0f, 1f);
            logs = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.055f, 0.04f), 0.4f, "LogCabin", 0f, 0f);
            whitewash = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.5f, 0.52f), 0.45f, "SteamerWhite", 0f, 0f);
            parka = WorldMaterials.Plain(mats.Metal, new Color(0.25f, 0.08f, 0.04f), 0.5f, "Parka", 0f, 0.4f);
            fur = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.018f, 0.016f), 0.3f, "BearFur", 0f, 0f);
            deerHide = WorldMaterials.Plain(mats.Metal, new Color(0.16f, 0.11f, 0.07f), 0.3f, "DeerHide", 0f, 0f);
            deadWood = WorldMaterials.Plain(mats.Metal, new Color(0.18f, 0.17f, 0.16f), 0.35f, "DeadWood", 0f, 0f);

            // Cloned from the spray material so the chimney particle renderers in AddChimney can
            // tint and dim it without changing the shared original.
            smoke = new Material(mats.Spray) { name = "ChimneySmoke" };
            smoke.SetColor("_Tint", new Color(0.75f, 0.78f, 0.85f, 1f));
            smoke.SetFloat("_Intensity", 0.5f);

            // Emissive colour is scaled by 20 so eyes glow in the dark. AddEyes draws it through
            // unlitBatches.
            eyes = new Material(mats.LaneLight) { name = "Eyeshine" };
            eyes.SetColor("_EmissiveColor", new Color(0.8f, 0.95f, 1f) * 20f);
        }

        protected override float? HiddenBelow => -0.4f;

        /// <summary>
        /// Order must match the indices Ground returns: 0 is ice, 1 is snowy shore, 2 is rock.
        /// </summary>
        protected override Material[] Grounds => new[] { ice, snowyGround, rock };

        /// <summary>
        /// Chooses a ground material index by height first and then by slope. Any point below 0.27
        /// counts as ice. Above that, a normal with y over 0.72 (slopes under about 44 degrees)
        /// gets snow, and anything steeper gets rock. For example, y = 5 with normal.y = 0.6
        /// returns 2.
        /// </summary>
        protected override int Ground(Vector3 normal, float y, float a)
        {
            if (y < 0.27f)
            {
                return 0;
            }
            return normal.y > 0.72f ? 1 : 2;
        }

        /// <summary>Distance inland from the lake shore; zero or less is on the lake.</summary>
        private static float Inland(float x, float z)
        {
            // The north shore runs near z = 250, shifted by two sine waves in x. The value is
            // positive south of that line.
            float fromNorthShore = 250f + 40f * Mathf.Sin(x / 130f) + 25f * Mathf.Sin(x / 47f + 1f) - z;
            // The west shore runs near x = 40, with a wave in z. The value is positive west of it.
            float fromWestShore = 40f - x + 30f * Mathf.Sin(z / 90f);
            // Taking the larger value makes a point land if it lies past either shore, so the lake
            // is the region north and east of both. Example: (0, 0) gives 250 + 25·sin(1) ≈ 271
            // and 40, so the result is 271, inland. At (500, 600) both terms are negative (about
            // -396 and -449), so the result is -396, on the lake.
            return Mathf.Max(fromNorthShore, fromWestShore);
        }

        /// <summary>
        /// Marks the part of the lake that is ice: x above -40, with a wavy east edge near x = 1080
        /// and a wavy north edge near z = 760. Lake points outside this area are open water.
        /// </summary>
        private static bool Frozen(float x, float z)
        {
            return x > -40f
                && x < 1080f + 60f * Mathf.Sin(z / 80f)
                && z < 760f + 50f * Mathf.Sin(x / 110f);
        }

        /// <summary>
        /// Height of the untouched ground at a point. Lake points get IceY or LakeBed. Land starts
        /// at ice level and rises in three layers that all start from zero at the shoreline.
        /// </summary>
        private static float Natural(float x, float z)
        {
            float inland = Inland(x, z);
            if (inland <= 0f)
            {
                return Frozen(x, z) ? IceY : LakeBed;
            }
            // Low-frequency noise sets how tall the distant hills get, from 60 to 180.
            float relief = 60f + 120f * Mathf.PerlinNoise(x * 0.003f + 2f, z * 0.003f + 8f);
            // First term is a beach ramp that reaches its 2.5 cap at 31.25 inland. Second term
            // adds hills that begin 60 units inland and approach the full relief with a 260-unit
            // scale. Example: inland 320 with relief 120 gives 2.5 + 120·(1 − e⁻¹) ≈ 78.4.
            float rise = Mathf.Min(inland * 0.08f, 2.5f)
                + relief * (1f - Mathf.Exp(-Mathf.Max(0f, inland - 60f) / 260f));
            // Small-scale bumps up to ±0.1·inland, capped at ±2, vanish at the waterline. Near the
            // shore they can dip the ground under 0.27, which Ground then paints as ice.
            return IceY + rise + (Mathf.PerlinNoise(x * 0.03f, z * 0.03f) - 0.5f) * Mathf.Min(inland * 0.2f, 4f);
        }

        /// <summary>
        /// Returns the ground height as an offset from the track point i. On ice it is a flat IceY,
        /// no matter what a is.
        /// </summary>
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            float trackY = track[i].Position.y;
            // SmoothStep clamps, so a = 0 gives 0, a = 35 gives 0.5, and a of 70 or more gives 1.
            float blend = Mathf.SmoothStep(0f, 1f, a / 70f);
            float natural = Natural(x, z);
            // 0.13 is just above IceY, so this matches only points that Natural put on the ice.
            if (natural <= 0.13f && Frozen(x, z))
            {
                return IceY - trackY;
            }
            // At blend 0 the ground sits 0.25 below the track, and it eases into the natural
            // height by the time a reaches 70. Example: at a = 35 the result is halfway between
            // -0.25 and natural − trackY.
            return Mathf.Lerp(-0.25f, natural - trackY, blend);
        }

        /// <summary>
        /// The order matters for placement. Shore cabins, ice shacks, snags and deer each Take
        /// space after they are placed, so the Free checks in later steps see the earlier props.
        /// Finish is called only after every prop step and every light request.
        /// </summary>
        public void Build()
        {
            BuildTerrain();
            BuildSea(lakeWater, -4000f, 6000f, -3000f, 7000f);
            BuildForest();
            BuildShore();
            BuildIceShacks();
            BuildIceSurface();
            BuildGeese();
            BuildSnags();
            BuildDeer();
            // Course lights are spaced LampSpacing apart along the track.
            BuildCourseLights(LampSpacing, 9f, WorldMaterials.WhitePalette[2], 10000f);
            BuildSteamer(new Vector3(620f, 0f, 1150f));
            BuildStateline();
            BuildPeaks();
            AddTrailSign(250f, -1, "EMERALD BAY", 1.1f, 3.2f);
            AddTrailSign(560f, 1, "THIN ICE", 1.2f, 3.2f);
            AddTrailSign(1650f, -1, "SHORE TRAIL", 1f, 3.2f);
            Finish(MaxLights);
            // The IceBoom object is created after Finish and parented without keeping world
            // position, so it sits at root's origin.
            new GameObject("IceBoom").AddComponent<IceBoom>().transform.SetParent(root, false);
        }

        /// <summary>
        /// Tries 2600 candidate points over a fixed rectangle around the lake. Points less than 12
        /// inland (the lake and beach) or closer than 7 by Clearance are skipped, so the pine count
        /// logged at the end is usually lower.
        /// </summary>
        private void BuildForest()
        {
            int pines = 0;
            for (int n = 0; n < 2600; n++)
            {
                Vector3 at = new Vector3(Range(-900f, 1900f), 0f, Range(-1100f, 420f));
                if (Inland(at.x, at.z) < 12f || Clearance(at) < 7f)
                {
                    continue;
                }
                at.y = GroundAt(at);
                AddPine(needles, at, Range(9f, 24f), snowCap);
                pines++;
            }
            Debug.Log(string.Format("[ZalveZo] Lake: {0} pines.", pines));
        }

        private void BuildShore()
        {
            // Sign names cycle by the number of cabins actually built, not by track distance. Null
            // entries give a cabin with no sign.
            string[] names = { "MARINA", "BOAT RENTAL", "CABINS", "BAIT & TACKLE", null, "GENERAL STORE", null, "COCOA", null, "LODGE" };
            int built = 0;
            // Walks the track by distance in steps of 60 to 110, skipping both ends and every
            // ice-zone frame.
            for (float s = 30f; s < track.Length - 40f; s += Range(60f, 110f))
            {
                TrackFrame frame = track.FrameAt(s);
                if (frame.Zone == TrackZone.Ice)
                {
                    continue;
                }
                Vector3 rightOut = frame.Lateral(frame.HalfWidth + 20f, 0f);
                Vector3 leftOut = frame.Lateral(-frame.HalfWidth - 20f, 0f);
                // Probes 20 units past each edge and builds on the side that is further inland,
                // which keeps cabins off the lake.
                int side = Inland(rightOut.x, rightOut.z) > Inland(leftOut.x, leftOut.z) ? 1 : -1;
                Vector3 at = Beside(frame, side, Range(12f, 22f));
                if (!Free(at, 9f) || Clearance(at) < 8f)
                {
                    continue;
                }
                // Points from the cabin back toward the track.
                Vector3 facing = -TracksideBuilder.Flat(frame.Right) * side;
                Vector3 size = new Vector3(Range(8f, 12f), Range(3.5f, 5f), Range(7f, 9f));
                AddCabin(at, facing, size, logs, mats.Metal, names[built % names.Length]);
                // Chimney sits 30% of the width to one side and 20% of the depth back, and rises
                // above the cabin height by a share of its width.
                AddChimney(at + Vector3.Cross(Vector3.up, facing) * (size.x * 0.3f) - facing * (size.z * 0.2f),
                    size.y + size.x * 0.35f + 0.5f, 1.2f);
                // Only the 2nd, 5th, 8th and later every third built cabin get bins with a bear,
                // placed 4 units behind the cabin's back wall.
                if (built % 3 == 1)
                {
                    AddBearAtBins(at - facing * (size.z * 0.5f + 4f), facing);
                }
                built++;
            }

            // Marina jetty running out onto the lake.
            TrackFrame pierFrame = track.FrameAt(300f);
            // The jetty starts 4 units off the left side of the track at distance 300 and runs
            // away from the track.
            Vector3 pierStart = Beside(pierFrame, -1, 4f);
            Vector3 outward = -TracksideBuilder.Flat(pierFrame.Right);
            MeshBuilder planks = batches.For(logs);
            // Ten planks, at 0 to 54 in steps of 6. Each is 6.2 long, so neighbours overlap by 0.2
            // and leave no gaps. Plank height is fixed at 1.1 instead of following the ground.
            for (float m = 0f; m < 60f; m += 6f)
            {
                Vector3 p = pierStart + outward * m;
                p.y = 1.1f;
                planks.AddBox(p, Quaternion.LookRotation(outward), new Vector3(4f, 0.3f, 6.2f), 2f, true, default(Vector2));
            }
        }

        /// <summary>
        /// Makes 40 placement tries inside the ice area. Each shack must be on ice at IceY, away
        /// from the track and from earlier shacks.
        /// </summary>
        private void BuildIceShacks()
        {
            for (int n = 0; n < 40; n++)
            {
                Vector3 at = new Vector3(Range(80f, 950f), IceY, Range(200f, 740f));
                if (!Frozen(at.x, at.z) || Natural(at.x, at.z) > 0.13f || Clearance(at) < 10f || !Free(at, 5f))
                {
                    continue;
                }
                Vector3 facing = Quaternion.Euler(0f, Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 size = new Vector3(Range(2.5f, 3.5f), Range(2.2f, 2.8f), Range(2.5f, 3.5f));
                // Signs and chimneys are keyed to the try index n, not to the number of shacks
                // built, so which shacks get them depends on which tries succeed.
                AddCabin(at, facing, size, logs, mats.Metal, n % 5 == 0 ? "BAIT" : null);
                // Take runs before the chimney and hole, so the next tries' Free(at, 5) checks
                // already see this shack.
                Take(at, 5f);
                if (n % 2 == 0)
                {
                    AddChimney(at - facing * (size.z * 0.25f), size.y + size.x * 0.35f + 0.3f, 0.6f);
                }

                // Fishing hole in front of the shack.
                Vector3 hole = at + facing * (size.z * 0.5f + 2.2f);
                // The hole uses the dark lake-water material and sits 0.01 above the ice so it
                // shows on the surface.
                batches.For(lakeWater).AddBox(hole + Vector3.up * 0.01f, Quaternion.identity, new Vector3(0.7f, 0.04f, 0.7f), 1f, true, default(Vector2));
                if (!Chance(0.6))
                {
                    continue;
                }

                // Angler on a bucket with a line into the hole.
                Vector3 seat = hole + Vector3.Cross(Vector3.up, facing) * 0.9f;
                Quaternion look = Quaternion.LookRotation(hole - seat);
                batches.For(mats.Metal).AddBox(seat + Vector3.up * 0.25f, look, new Vector3(0.4f, 0.5f, 0.4f), 1f, true, default(Vector2));
                batches.For(parka).AddBox(seat + Vector3.up * 0.85f, look, new Vector3(0.55f, 0.75f, 0.45f), 1f, true, default(Vector2));
                batches.For(parka).AddBox(seat + Vector3.up * 1.4f, look, new Vector3(0.3f, 0.3f, 0.3f), 1f, true, default(Vector2));
                // Fishing line runs from about hand height just in front of the angler down to 0.6
                // above the hole.
                batches.For(mats.Metal).AddBeam(seat + Vector3.up * 0.9f + look * Vector3.forward * 0.3f, hole + Vector3.up * 0.6f, 0.02f, Vector3.up);
            }
        }

        /// <summary>
        /// Builds a chimney pipe plus a smoke particle system. A pipe value above 1 gives the thick
        /// cabin stack (0.5); the 0.6 used by shacks gives a thin 0.15 stovepipe. The beam starts
        /// 0.5 under the given height so it meets the roof.
        /// </summary>
        private void AddChimney(Vector3 foot, float height, float pipe = 1.2f)
        {
            Vector3 top = foot + Vector3.up * (height + pipe);
            batches.For(mats.Metal).AddBeam(foot + Vector3.up * (height - 0.5f), top, pipe > 1f ? 0.5f : 0.15f, Vector3.forward);

            GameObject go = new GameObject("ChimneySmoke");
            go.transform.SetParent(root, false);
            go.transform.position = top;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while it is configured, then started by the Play
            // call at the end. With prewarm on, it starts with a full plume.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            // World simulation keeps emitted smoke where it was released instead of moving with
            // the object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            main.startColor = new Color(1f, 1f, 1f, 0.3f);
            // At 5 particles per second and 5 to 8 second lifetimes, up to 40 are alive at once,
            // which this cap allows for.
            main.maxParticles = 40;
            main.prewarm = true;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 10f;
            shape.radius = 0.15f;
            // The cone emits along its local +Z. A -90 degree turn about X points it straight up.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Every puff drifts toward +X and −Z, so all chimneys lean the same way, like a steady
            // wind.
            velocity.x = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.6f, -0.2f);

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 5f;

            ParticleSystem.SizeOverLifetimeModule sizeOverLife = ps.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Each puff grows from 0.6 to 3.5 times its start size over its life.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 3.5f)));

            ParticleSystem.ColorOverLifetimeModule colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            Gradient fade = new Gradient();
            fade.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            // Alpha ramps from 0 to full by 15% of the lifetime, then fades to 0, so puffs neither
            // pop in nor vanish abruptly.
            fade.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) };
            colorOverLife.color = fade;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = smoke;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        /// <summary>
        /// Decorates the ice with snow drifts and cracks. Every piece is checked against the same
        /// ice test used for shacks, and against Clearance, so nothing lands on the track.
        /// </summary>
        private void BuildIceSurface()
        {
            // Snow drifts on the ice.
            MeshBuilder drifts = batches.For(snowyGround);
            int driftCount = 0;
            // Stops at 220 drifts or 900 tries, whichever comes first.
            for (int attempt = 0; attempt < 900 && driftCount < 220; attempt++)
            {
                Vector3 center = new Vector3(Range(-30f, 1060f), IceY, Range(0f, 750f));
                if (!Frozen(center.x, center.z) || Natural(center.x, center.z) > 0.13f || Clearance(center) < 3f)
                {
                    continue;
                }
                float length = Range(6f, 22f);
                float width = Range(1.5f, 5f);
                // Every drift heading falls between 50 and 70 degrees, so the drifts line up like
                // windblown snow.
                Vector3 along = Quaternion.Euler(0f, Range(50f, 70f), 0f) * Vector3.forward;
                Vector3 across = Vector3.Cross(Vector3.up, along);
                for (int seg = 0; seg < 8; seg++)
                {
                    float t0 = seg / 8f;
                    float t1 = (seg + 1) / 8f;
                    // Width follows sin(tπ), so each drift tapers to a point at both ends. For
                    // example, t0 = 0 gives width 0 and t = 0.5 gives the full width. Jitter of
                    // 0.7 to 1.1 roughens the outline.
                    float w0 = width * Mathf.Sin(t0 * 3.1415927f) * Range(0.7f, 1.1f);
                    float w1 = width * Mathf.Sin(t1 * 3.1415927f) * Range(0.7f, 1.1f);
                    Vector3 p0 = center + along * ((t0 - 0.5f) * length) + Vector3.up * 0.04f;
                    Vector3 p1 = center + along * ((t1 - 0.5f) * length) + Vector3.up * 0.04f;
                    drifts.AddQuad(p0 - across * w0, p1 - across * w1, p1 + across * w1, p0 + across * w0, Rect.zero);
                }
                driftCount++;
            }

            // Dark cracks wandering across the ice.
            MeshBuilder cracks = batches.For(lakeWater);
            // Each crack is a random walk of up to 14 steps of 2 to 5 units. The heading turns up
            // to 35 degrees each step.
            for (int n = 0; n < 160; n++)
            {
                // At 0.14, cracks sit 0.02 above IceY so they draw on top of the ice.
                Vector3 p = new Vector3(Range(-30f, 1060f), 0.14f, Range(0f, 750f));
                float heading = Range(0f, 360f);
                for (int step = 0; step < 14; step++)
                {
                    // A crack ends as soon as it leaves the ice or comes within 1 of the track.
                    if (!Frozen(p.x, p.z) || Natural(p.x, p.z) > 0.13f || Clearance(p) < 1f)
                    {
                        break;
                    }
                    heading += Range(-35f, 35f);
                    Vector3 next = p + Quaternion.Euler(0f, heading, 0f) * Vector3.forward * Range(2f, 5f);
                    // Half-width of 0.06 makes each crack 0.12 wide, at right angles to its step.
                    Vector3 half = Vector3.Cross(Vector3.up, next - p).normalized * 0.06f;
                    cracks.AddQuad(p - half, next - half, next + half, p + half, Rect.zero);
                    p = next;
                }
            }
        }

        /// <summary>
        /// Goose and cheek meshes are built once and shared by every bird. Each goose gets its own
        /// GameObject with a Drift component instead of going into a batch.
        /// </summary>
        private void BuildGeese()
        {
            MeshBuilder bodyBuilder = new MeshBuilder();
            bodyBuilder.AddBox(new Vector3(0f, 0.15f, 0f), Quaternion.identity, new Vector3(0.4f, 0.3f, 0.85f), 1f, true, default(Vector2));
            bodyBuilder.AddBeam(new Vector3(0f, 0.25f, 0.35f), new Vector3(0f, 0.75f, 0.45f), 0.08f, Vector3.forward);
            bodyBuilder.AddBox(new Vector3(0f, 0.78f, 0.52f), Quaternion.identity, new Vector3(0.1f, 0.1f, 0.2f), 1f, true, default(Vector2));
            Mesh gooseMesh = bodyBuilder.ToMesh("Goose");

            MeshBuilder cheekBuilder = new MeshBuilder();
            cheekBuilder.AddBox(new Vector3(0f, 0.7f, 0.46f), Quaternion.identity, new Vector3(0.11f, 0.07f, 0.1f), 1f, true, default(Vector2));
            Mesh cheekMesh = cheekBuilder.ToMesh("GooseCheek");

            Material gooseBody = WorldMaterials.Plain(mats.Metal, new Color(0.24f, 0.21f, 0.17f), 0.4f, "GooseBody", 0f, 0f);

            for (int flock = 0; flock < 6; flock++)
            {
                Vector3 center = new Vector3(Range(150f, 950f), 0f, 0f);
                // The flock's z lands 20 to 45 past the wavy north edge of Frozen (760 +
                // 50·sin(x/110)) plus 15, so the geese sit on open water just beyond the ice.
                center.z = 775f + 50f * Mathf.Sin(center.x / 110f) + Range(20f, 45f);
                // The upper bound is drawn again on every pass of the loop.
                for (int n = 0; n < rng.Next(5, 12); n++)
                {
                    GameObject goose = new GameObject("Goose");
                    goose.transform.SetParent(root, false);
                    goose.AddComponent<MeshFilter>().sharedMesh = gooseMesh;
                    goose.AddComponent<MeshRenderer>().sharedMaterial = gooseBody;

                    GameObject cheek = new GameObject("Cheek");
                    // The cheek is a child of the goose, so it moves with the Drift on its parent.
                    cheek.transform.SetParent(goose.transform, false);
                    cheek.AddComponent<MeshFilter>().sharedMesh = cheekMesh;
                    cheek.AddComponent<MeshRenderer>().sharedMaterial = whitewash;

                    Drift drift = goose.AddComponent<Drift>();
                    drift.Origin = center + new Vector3(Range(-8f, 8f), 0f, Range(-5f, 5f));
                    drift.Heading = new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f));
                    drift.Period = Range(20f, 40f);
                    drift.Phase = Range(0f, 6.3f);
                    drift.Bob = 0.05f;
                    drift.Roll = 3f;
                    drift.Facing = Quaternion.Euler(0f, Range(0f, 360f), 0f);
                }
            }
        }

        /// <summary>Dead snags on the shore, each with an eagle perched on top.</summary>
        private void BuildSnags()
        {
            MeshBuilder wood = batches.For(deadWood);
            MeshBuilder body = batches.For(fur);
            MeshBuilder white = batches.For(whitewash);
            for (int placed = 0, attempt = 0; attempt < 200 && placed < 5; attempt++)
            {
                Vector3 foot = new Vector3(Range(-600f, 1600f), 0f, Range(-900f, 400f));
                float inland = Inland(foot.x, foot.z);
                if (inland < 15f || inland > 70f || Clearance(foot) < 12f || !Free(foot, 6f))
                {
                    continue;
                }
                foot.y = GroundAt(foot);
                float height = Range(14f, 20f);
                Vector3 top = foot + Vector3.up * height;
                // Trunk starts 0.5 below the ground so it does not float on slopes.
                TracksideBuilder.AddPrism(wood, foot - Vector3.up * 0.5f, height, 0.45f, 0.15f, 6);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 branchStart = foot + Vector3.up * (height * Range(0.5f, 0.9f));
                    // A negative pitch tilts each branch upward, by 10 to 40 degrees, at a random
                    // compass heading.
                    Vector3 branchDir = Quaternion.Euler(Range(-40f, -10f), Range(0f, 360f), 0f) * Vector3.forward;
                    wood.AddBeam(branchStart, branchStart + branchDir * Range(1.5f, 3.5f), 0.08f, Vector3.up);
                }

                // Each eagle faces the fixed point (450, 700), which lies on the frozen lake by
                // Inland and Frozen.
                Quaternion facing = Quaternion.LookRotation(TracksideBuilder.Flat(new Vector3(450f, 0f, 700f) - foot));
                body.AddBox(top + Vector3.up * 0.4f, facing, new Vector3(0.4f, 0.75f, 0.35f), 1f, true, default(Vector2));
                white.AddBox(top + Vector3.up * 0.95f, facing, new Vector3(0.25f, 0.28f, 0.28f), 1f, true, default(Vector2));
                // Rotating the offset by facing puts the white tail 0.25 behind and 0.15 above the
                // perch.
                white.AddBox(top + facing * new Vector3(0f, 0.15f, -0.25f), facing, new Vector3(0.22f, 0.3f, 0.1f), 1f, true, default(Vector2));
                batches.For(mats.CraftPaint).AddBox(top + Vector3.up * 0.93f + facing * Vector3.forward * 0.18f, facing, new Vector3(0.08f, 0.08f, 0.12f), 1f, true, default(Vector2));
                Take(foot, 6f);
                placed++;
            }
        }

        /// <summary>
        /// Places two bins across the given facing and a bear 1.4 behind them, looking along facing
        /// toward the bins. The bear is either reared up with its arms on the bins, or on all fours
        /// beside them.
        /// </summary>
        private void AddBearAtBins(Vector3 at, Vector3 facing)
        {
            // Snaps to the ground here, because the caller's point sits behind the cabin where the
            // ground can differ.
            at.y = GroundAt(at);
            Vector3 across = Vector3.Cross(Vector3.up, facing);
            MeshBuilder bins = batches.For(mats.Metal);
            foreach (float offset in new[] { -0.8f, 0.8f })
            {
                bins.AddBox(at + across * offset + Vector3.up * 0.6f, Quaternion.LookRotation(facing), new Vector3(1.4f, 1.2f, 1f), 1f, true, default(Vector2));
            }

            MeshBuilder bear = batches.For(fur);
            Vector3 body = at - facing * 1.4f + across * Range(-0.6f, 0.6f);
            Quaternion look = Quaternion.LookRotation(facing);
            if (Chance(0.5))
            {
                // Standing up at the bins.
                bear.AddBox(body + Vector3.up * 1.05f, look * Quaternion.Euler(-15f, 0f, 0f), new Vector3(0.75f, 1.5f, 0.6f), 1f, true, default(Vector2));
                bear.AddBox(body + Vector3.up * 1.95f + facing * 0.3f, look, new Vector3(0.45f, 0.42f, 0.5f), 1f, true, default(Vector2));
                bear.AddBeam(body + Vector3.up * 1.5f, body + facing * 0.9f + Vector3.up * 1.25f + across * 0.25f, 0.18f, Vector3.up);
                bear.AddBeam(body + Vector3.up * 1.5f, body + facing * 0.9f + Vector3.up * 1.25f - across * 0.25f, 0.18f, Vector3.up);
                AddEyes(body + Vector3.up * 2f + facing * 0.56f, across, 0.1f);
            }
            else
            {
                // On all fours beside the bins.
                body += across * 1.8f;
                bear.AddBox(body + Vector3.up * 0.75f, look, new Vector3(0.8f, 0.8f, 1.5f), 1f, true, default(Vector2));
                // Leg offsets are in the bear's own frame and are turned by look, so the legs
                // follow its heading.
                foreach ((float x, float z) in new[] { (-0.28f, 0.55f), (0.28f, 0.55f), (-0.28f, -0.55f), (0.28f, -0.55f) })
                {
                    bear.AddBeam(body + look * new Vector3(x, 0.5f, z), body + look * new Vector3(x, 0f, z), 0.2f, facing);
                }
                bear.AddBox(body + facing * 0.95f + Vector3.up * 0.55f, look, new Vector3(0.42f, 0.4f, 0.55f), 1f, true, default(Vector2));
                AddEyes(body + facing * 1.15f + Vector3.up * 0.65f, across, 0.1f);
            }
            Take(at, 4f);
        }

        /// <summary>
        /// Makes up to 300 herd tries. A herd spot must be at least 14 inland and between 12 and 90
        /// from the track, so deer stay on land and within view.
        /// </summary>
        private void BuildDeer()
        {
            MeshBuilder hide = batches.For(deerHide);
            int deer = 0;
            // The 40 cap is checked only between herds, so the total can reach 42.
            for (int attempt = 0; attempt < 300 && deer < 40; attempt++)
            {
                Vector3 herd = new Vector3(Range(-700f, 1700f), 0f, Range(-900f, 380f));
                float clearance = Clearance(herd);
                if (Inland(herd.x, herd.z) < 14f || clearance < 12f || clearance > 90f)
                {
                    continue;
                }
                // Each herd has 2 or 3 deer, because the upper bound of Next is exclusive. A deer
                // that fails Free is skipped without a replacement.
                for (int count = rng.Next(2, 4), n = 0; n < count; n++)
                {
                    Quaternion face;
                    Vector3 at = herd + new Vector3(Range(-5f, 5f), 0f, Range(-5f, 5f));
                    // Turns body-local offsets into world points using this deer's face. P is
                    // called only after face is set below.
                    Vector3 P(float x, float y, float z) => at + face * new Vector3(x, y, z);

                    if (!Free(at, 1.5f))
                    {
                        continue;
                    }
                    at.y = GroundAt(at);
                    Vector3 toTrack = TracksideBuilder.Flat(track[track.ClosestIndex(at, -1, 50)].Position - at);
                    // The body stands side-on to the direction of the nearest track point, with a
                    // random choice of the two sides.
                    face = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toTrack) * (Chance(0.5) ? 1f : -1f));

                    hide.AddBox(P(0f, 1.05f, 0f), face, new Vector3(0.45f, 0.55f, 1.25f), 1f, true, default(Vector2));
                    foreach ((float x, float z) in new[] { (-0.15f, 0.45f), (0.15f, 0.45f), (-0.15f, -0.45f), (0.15f, -0.45f) })
                    {
                        hide.AddBeam(P(x, 0.8f, z), P(x, 0f, z), 0.08f, Vector3.forward);
                    }

                    // Head turned towards the track.
                    Vector3 head = P(0f, 1.75f, 0.75f);
                    hide.AddBeam(P(0f, 1.2f, 0.5f), head, 0.18f, Vector3.up);
                    hide.AddBox(head + toTrack * 0.12f, Quaternion.LookRotation(toTrack), new Vector3(0.2f, 0.22f, 0.38f), 1f, true, default(Vector2));
                    foreach (float earSide in new[] { -1f, 1f })
                    {
                        hide.AddBox(head + Vector3.up * 0.2f + Vector3.Cross(Vector3.up, toTrack) * (earSide * 0.17f),
                            Quaternion.LookRotation(toTrack), new Vector3(0.2f, 0.12f, 0.04f), 1f, true, default(Vector2));
                    }
                    AddEyes(head + toTrack * 0.25f + Vector3.up * 0.05f, Vector3.Cross(Vector3.up, toTrack), 0.07f);
                    Take(at, 1.5f);
                    deer++;
                }
            }
            Debug.Log(string.Format("[ZalveZo] Lake: {0} deer.", deer));
        }

        /// <summary>
        /// Draws two small glowing boxes, each offset by apart along the normalized across
        /// direction. They use unlitBatches and the emissive eyes material so they stand out in the
        /// dark.
        /// </summary>
        private void AddEyes(Vector3 c, Vector3 across, float apart)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                unlitBatches.For(eyes).AddBox(c + across.normalized * (side * apart), Quaternion.identity, new Vector3(0.06f, 0.06f, 0.06f), 1f, true, default(Vector2));
            }
        }

        /// <summary>
        /// Builds the lit paddle steamer. Height is forced to 0, and every part is offset from c in
        /// world axes, so the hull always runs along X.
        /// </summary>
        private void BuildSteamer(Vector3 c)
        {
            c.y = 0f;
            MeshBuilder hull = batches.For(whitewash);
            // The hull is centred 1 up with a height of 3, so it spans -0.5 to 2.5 and its top is
            // where the first deck starts.
            hull.AddBox(c + Vector3.up * 1f, Quaternion.identity, new Vector3(60f, 3f, 14f), 4f, true, default(Vector2));
            float deckY = 2.5f;
            for (int deck = 0; deck < 2; deck++)
            {
                // Deck 0 is 48 by 14 over 2.5 to 5.3, and deck 1 is 36 by 12 over 5.3 to 8.1.
                // deckY ends at 8.1.
                float length = 60f * (0.8f - deck * 0.2f);
                float width = 14f - deck * 2f;
                hull.AddBox(c + new Vector3(0f, deckY + 1.4f, 0f), Quaternion.identity, new Vector3(length, 2.8f, width), 4f, true, default(Vector2));
                foreach (float side in new[] { -1f, 1f })
                {
                    // One light strip on each side near the top of each deck, covering 95% of the
                    // deck's length.
                    GlowStrip(mats.LaneLight, c + new Vector3(0f, deckY + 2.6f, side * (width * 0.5f + 0.02f)),
                        new Vector3(0f, 0f, side), Vector3.up, length * 0.95f, 0.12f);
                }
                deckY += 2.8f;
            }

            // Paddle wheel box at the stern.
            batches.For(mats.Metal).AddBox(c + new Vector3(-33f, 3f, 0f), Quaternion.identity, new Vector3(6f, 6f, 12f), 2f, true, default(Vector2));
            foreach (float side in new[] { -1f, 1f })
            {
                CityBuilder.AddText(unlitBatches.For(mats.Neon[0]), c + new Vector3(0f, deckY - 1.4f, side * 5.05f),
                    new Vector3(0f, 0f, side), Vector3.up, "TAHOE QUEEN", 1.1f, true);
            }
            // The request is placed relative to the final deckY, 2 above the top deck.
            RequestLight(c + new Vector3(0f, deckY + 2f, -14f), WorldMaterials.WhitePalette[3], 12000f, 40f, true, true);
        }

        /// <summary>
        /// Nine towers scattered around a point far from the course. Only the first four get neon
        /// signs, one per entry in signs.
        /// </summary>
        private void BuildStateline()
        {
            Vector3 center = new Vector3(3800f, 0f, 3600f);
            string[] signs = { "CASINO", "STATELINE", "HOTEL", "CASINO" };
            for (int n = 0; n < 9; n++)
            {
                Vector3 at = center + new Vector3(Range(-500f, 500f), 0f, Range(-300f, 300f));
                Vector3 size = new Vector3(Range(40f, 70f), Range(60f, 140f), Range(30f, 50f));
                AddTower(at, Quaternion.Euler(0f, Range(-30f, 30f), 0f), size, 1d);
                if (n < signs.Length)
                {
                    // Signs face the point (400, 400) by the lake. Each is pushed out 0.6 of the
                    // tower depth toward it, 10 below the roof.
                    Vector3 toLake = (new Vector3(400f, 0f, 400f) - at).normalized;
                    // Neon materials cycle by index, so fewer materials than signs still works.
                    CityBuilder.AddText(unlitBatches.For(mats.Neon[n % mats.Neon.Length]),
                        at + toLake * (size.z * 0.6f) + Vector3.up * (size.y - 10f),
                        toLake, Vector3.up, signs[n], 8f, true);
                }
            }
        }

        /// <summary>
        /// A ring of 36 mountains, 5500 to 7500 from a point north of the lake. They are spaced 10
        /// degrees apart with up to ±0.05 rad of jitter.
        /// </summary>
        private void BuildPeaks()
        {
            Vector3 center = new Vector3(450f, 0f, 1500f);
            for (int n = 0; n < 36; n++)
            {
                float angle = n / 36f * 3.1415927f * 2f + Range(-0.05f, 0.05f);
                float distance = Range(5500f, 7500f);
                // Feet sit at -50, so the base edges sink below the far ground and water.
                Vector3 foot = new Vector3(center.x + Mathf.Cos(angle) * distance, -50f, center.z + Mathf.Sin(angle) * distance);
                float radius = Range(700f, 1400f);
                float height = Range(1000f, 1700f);
                TracksideBuilder.AddCone(batches.For(rock), foot, radius, height, Range(0f, 60f), 6);
                // The snow cap is a second, narrower cone raised half the rock radius above the
                // foot, drawn with the shore snow material.
                TracksideBuilder.AddCone(batches.For(snowyGround), foot + Vector3.up * (radius * 0.5f), radius * 0.51f, height * 0.5f, Range(0f, 60f), 6);
            }
        }
    }
}
