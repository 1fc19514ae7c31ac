using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>Glides in a slow orbit around a centre, flapping its wings now and then.</summary>
    public class Soar : MonoBehaviour
    {
        public Vector3 Centre;
        public float Radius = 50f;
        public float Phase;
        public float Period = 18f;
        /// <summary>Wing transforms to flap while gliding.</summary>
        public Transform[] Wings;

        private void Update()
        {
            float t = Time.time * Mathf.PI * 2f / Period + Phase;
            var pos = Centre + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * Radius
                             + Vector3.up * (Mathf.Sin(t * 0.7f) * 6f);
            // Face along the direction of travel (tangent of the orbit), banking into the turn.
            var forward = new Vector3(-Mathf.Sin(t), 0f, Mathf.Cos(t)) * Mathf.Sign(Period);
            transform.position = pos;
            transform.rotation = Quaternion.LookRotation(forward, Vector3.up)
                                 * Quaternion.Euler(0f, 0f, 20f * Mathf.Sign(Period));
            // A short flap burst every six seconds; otherwise the wings are held slightly raised.
            float flap = Mathf.Repeat(Time.time + Phase * 3f, 6f) < 1.4f
                ? Mathf.Sin(Time.time * 14f) * 35f
                : 5f;
            if (Wings != null)
                for (int i = 0; i < Wings.Length; i++)
                    Wings[i].localRotation = Quaternion.Euler(0f, 0f, flap * (i == 0 ? 1f : -1f));
        }
    }
    /// <summary>
    /// The ring habitat: a cylindrical interior of radius 500 m and 480 m long, with districts
    /// around its circumference, a hub along its axis and the Earth outside.
    /// </summary>
    public class RingBuilder : TracksideBuilder
    {
        private static readonly Vector3 Centre = new Vector3(0f, 500f, 0f);
        /// <summary>Six districts 60 degrees apart. 0=Town 1=Farm 2=Park 3=Town 4=Farm 5=Park.</summary>
        private enum District { Town, Farm, Park }
        private static readonly District[] Districts =
            { District.Town, District.Farm, District.Park, District.Town, District.Farm, District.Park };
        private const float Radius = 500f;
        /// <summary>Radius of the walking surface.</summary>
        public const float FloorRadius = Radius + 0.6f;
        private const float HalfLength = 240f;
        private const float HubRadius = 45f;
        private const int MaxLights = 240;
        private const float TramX = 118f;
        private const float TramHeight = 11f;

        private readonly TrackDef def;
        private readonly Material plating;
        private readonly Material hullMat;
        private readonly Material grass;
        private readonly Material soil;
        private readonly Material crop;
        private readonly Material leaves;
        private readonly Material water;
        private readonly Material growLight;
        private readonly Material pathGlow;

        /// <summary>District at a ring angle.</summary>
        private static District DistrictAt(float phi)
        {
            float f = Mathf.Repeat(phi + Mathf.PI / 6f, Mathf.PI * 2f) / (Mathf.PI / 3f);
            return Districts[Mathf.FloorToInt(f) % 6];
        }

        public RingBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def.Seed, "Ring")
        {
            this.def = def;
            plating = WorldMaterials.Plain(mats.Metal, new Color(0.16f, 0.16f, 0.2f), 0.6f, "StationFloor", 0.3f, 0.5f);
            hullMat = WorldMaterials.Plain(mats.Metal, new Color(0.3f, 0.3f, 0.34f), 0.5f, "StationHull", 0.5f, 0f);
            grass = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.17f, 0.07f), 0.35f, "ParkGrass", 0f, 0.3f);
            soil = WorldMaterials.Plain(mats.Metal, new Color(0.06f, 0.05f, 0.05f), 0.4f, "FarmFloor", 0f, 0.3f);
            crop = WorldMaterials.Plain(mats.Metal, new Color(0.1f, 0.3f, 0.08f), 0.45f, "Crops", 0f, 0f);
            leaves = WorldMaterials.Plain(mats.Metal, new Color(0.09f, 0.26f, 0.1f), 0.3f, "ParkTrees", 0f, 0f);
            water = WorldMaterials.Plain(mats.Metal, new Color(0.01f, 0.012f, 0.02f), 0.96f, "ParkLake", 0f, 1f);
            growLight = new Material(mats.LaneLight) { name = "GrowLight" };
            growLight.SetColor("_EmissiveColor", new Color(0.75f, 0.25f, 1f) * 30f);
            pathGlow = new Material(mats.LaneLight) { name = "ParkPath" };
            pathGlow.SetColor("_EmissiveColor", WorldMaterials.VioletPalette[7] * 2.5f);
        }

        /// <summary>A point on the inner surface at axial x, at azimuth phi, at the given radius.</summary>
        internal static Vector3 OnRing(float x, float phi, float radius) =>
            new Vector3(x, Centre.y - radius * Mathf.Cos(phi), radius * Mathf.Sin(phi));

        /// <summary>Unit normal pointing from the ring surface toward the axis.</summary>
        internal static Vector3 UpAt(float phi) =>
            new Vector3(0f, Mathf.Cos(phi), -Mathf.Sin(phi));

        internal static Vector3 AroundAt(float phi) => new Vector3(0f, Mathf.Sin(phi), Mathf.Cos(phi));

        public void Build()
        {
            BuildFloor();
            BuildWalls();
            BuildHub();
            BuildBlocks();
            BuildFarms();
            BuildParks();
            BuildTrams();
            BuildLifts();
            BuildLights();

            // Starfield, Earth and sun outside the ring.
            var sky = SpaceSky.Build(root, mats, def.Seed, stars: 3000);
            sky.AddEarth(bearing: 90f, elevation: -25f, radius: 1900f);
            sky.AddSun(bearing: -70f, elevation: 20f, radius: 70f, new Color(1f, 0.95f, 0.85f));

            Finish(MaxLights);
        }

        /// <summary>
        /// Deck: floor tiles per district (plating, soil or grass), holed around the tube hoops.
        /// </summary>
        private void BuildFloor()
        {
            var u = unlitBatches.For(mats.LaneLight);

            var hoops = new List<(Vector3 c, float r)>();
            for (int i = 0; i < track.Count; i++)
                if (track[i].Zone == TrackZone.Tube) hoops.Add(TrackBuilder.TubeHoop(track[i]));
            bool InTube(Vector3 w, float margin)
            {
                foreach (var (c, r) in hoops)
                    if ((w - c).sqrMagnitude < (r + margin) * (r + margin)) return true;
                return false;
            }
            for (int s = 0; s < 200; s++)
            {
                float pa = s * Mathf.PI * 2f / 200f;
                float pb = (s + 1) * Mathf.PI * 2f / 200f;
                var d = DistrictAt((pa + pb) * 0.5f);
                var b = batches.For(d == District.Farm ? soil : d == District.Park ? grass : plating);
                for (int a = 0; a < 24; a++)
                {
                    float x0 = Mathf.Lerp(-HalfLength, HalfLength, a / 24f);
                    float x1 = Mathf.Lerp(-HalfLength, HalfLength, (a + 1) / 24f);
                    if (!InTube(OnRing((x0 + x1) * 0.5f, (pa + pb) * 0.5f, FloorRadius), margin: 16f))
                    {
                        TracksideBuilder.AddDoubleQuad(b,
                            OnRing(x0, pa, FloorRadius), OnRing(x0, pb, FloorRadius),
                            OnRing(x1, pb, FloorRadius), OnRing(x1, pa, FloorRadius));
                        continue;
                    }
                    // Cells near a tube hoop are split 10x10 and only the clear ones are kept.
                    for (int v = 0; v < 10; v++)
                    {
                        float pc = Mathf.Lerp(pa, pb, v / 10f);
                        float pd = Mathf.Lerp(pa, pb, (v + 1) / 10f);
                        for (int w = 0; w < 10; w++)
                        {
                            float w0 = Mathf.Lerp(x0, x1, w / 10f);
                            float w1 = Mathf.Lerp(x0, x1, (w + 1) / 10f);
                            if (!InTube(OnRing((w0 + w1) * 0.5f, (pc + pd) * 0.5f, FloorRadius), margin: 0.5f))
                                TracksideBuilder.AddDoubleQuad(b, OnRing(w0, pc, FloorRadius), OnRing(w0, pd, FloorRadius),
                                    OnRing(w1, pd, FloorRadius), OnRing(w1, pc, FloorRadius));
                        }
                    }
                }
                // Marker strips across the town sectors.
                if (d == District.Town)
                    foreach (float x in new[] { -220f, -190f, -160f, -130f, 130f, 160f, 190f, 220f })
                        u.AddFacingQuad(OnRing(x, (pa + pb) * 0.5f, FloorRadius - 0.05f),
                            UpAt((pa + pb) * 0.5f), AroundAt(pa), 0.5f, 6f, GlyphAtlas.Solid);
            }
        }

        /// <summary>End walls at both ends of the ring, edged with a magenta glow strip.</summary>
        private void BuildWalls()
        {
            const int n = 120;
            const float wallR = 478.6f;
            var wall = batches.For(hullMat);
            var glow = unlitBatches.For(mats.RailMagenta);
            foreach (float x in new[] { -HalfLength, HalfLength })
                for (int a = 0; a < n; a++)
                {
                    float pa = a * Mathf.PI * 2f / n;
                    float pb = (a + 1) * Mathf.PI * 2f / n;
                    TracksideBuilder.AddDoubleQuad(wall,
                        OnRing(x, pa, FloorRadius), OnRing(x, pb, FloorRadius),
                        OnRing(x, pb, wallR), OnRing(x, pa, wallR));
                    glow.AddBeam(OnRing(x, pa, wallR), OnRing(x, pb, wallR), 0.6f, UpAt(pa));
                }
        }

        /// <summary>The hub: a cylinder along the axis from x = -270 to 270, ringed with cyan glow
        /// bands, with six spokes down to the floor at x = -220 and 220 and a light at the centre.</summary>
        private void BuildHub()
        {
            var hub = batches.For(hullMat);
            var glow = unlitBatches.For(mats.RailCyan);
            const int n = 32;
            for (int a = 0; a < n; a++)
            {
                float pa = a * Mathf.PI * 2f / n, pb = (a + 1) * Mathf.PI * 2f / n;
                TracksideBuilder.AddDoubleQuad(hub,
                    OnRing(-270f, pa, HubRadius), OnRing(-270f, pb, HubRadius),
                    OnRing(270f, pb, HubRadius), OnRing(270f, pa, HubRadius));
                foreach (float x in new[] { -150f, -50f, 50f, 150f })
                    glow.AddBeam(OnRing(x, pa, HubRadius + 0.3f), OnRing(x, pb, HubRadius + 0.3f),
                        0.8f, Vector3.right);
            }
            // Six spokes at each end, each with a glow strip along its side.
            for (int a = 0; a < 6; a++)
            {
                float phi = a * Mathf.PI / 3f + Mathf.PI / 6f;
                foreach (float x in new[] { -220f, 220f })
                {
                    hub.AddBeam(OnRing(x, phi, HubRadius), OnRing(x, phi, FloorRadius), 9f, AroundAt(phi));
                    glow.AddBeam(OnRing(x, phi, HubRadius) + AroundAt(phi) * 4.6f,
                        OnRing(x, phi, Radius - 0.4f) + AroundAt(phi) * 4.6f,
                        0.3f, Vector3.right);
                }
            }
            RequestLight(Centre, WorldMaterials.VioletPalette[3], 80000f, 200f, force: true, volumetric: true);
        }

        /// <summary>Names for the town block signs.</summary>
        private static readonly string[] BlockWords =
            { "HAB 3", "HYDROPONICS", "DOCK 7", "MEDBAY", "CANTINA", "ARCADE", "CARGO", "REACTOR", "OBSERVATORY", "GYM", "MESS HALL", "AIRLOCK" };
        /// <summary>Town sectors: up to 200 blocks clear of the track, some with a neon name sign.</summary>
        private void BuildBlocks()
        {
            for (int n = 0, tries = 0; tries < 2000 && n < 200; tries++)
            {
                float phi = Range(0f, Mathf.PI * 2f);
                if (DistrictAt(phi) != District.Town) continue;
                float pyX = (Chance(0.5) ? 1f : -1f) * Range(134f, 225f);
                var f0 = track[track.ClosestIndex(OnRing(pyX, phi, FloorRadius), hint: -1, window: 50)];
                var centre = OnRing(pyX, phi, FloorRadius);
                if ((centre - f0.Position).magnitude < f0.HalfWidth + 14f) continue;
                var up = UpAt(phi);
                var around = AroundAt(phi);
                var size = new Vector3(Range(12f, 28f), Range(6f, 30f), Range(12f, 30f));
                var rot = Quaternion.LookRotation(around, up);
                // Block rooted on the floor, with a roof cap.
                batches.For(mats.Facades[rng.Next(mats.Facades.Length)])
                    .AddBox(centre + up * (size.y * 0.5f - 0.5f), rot, size, 32f, false,
                        new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
                batches.For(mats.Metal).AddBox(centre + up * (size.y + 0.2f), rot,
                    new Vector3(size.x + 0.5f, 0.4f, size.z + 0.5f), 2f);
                if (Chance(0.6))
                {
                    var normal = pyX > 0 ? Vector3.left : Vector3.right;
                    // The sign sits low on the side facing the ring's middle.
                    var height = Mathf.Min(size.y - 2f, Range(4f, 9f));
                    var p = centre + up * height + normal * (size.x * 0.5f + 0.15f);
                    string s = GlyphAtlas.Pick(BlockWords, 11, rng);
                    float letter = Mathf.Min(1.6f, size.z * 0.8f / (s.Length * 0.85f));
                    Sign(p, normal, up, s, letter: letter, rng.Next(mats.Neon.Length));
                }
                n++;
            }
        }

        /// <summary>True within the course's half-width plus a margin.</summary>
        private bool NearCourse(Vector3 p, float margin, ref int hint)
        {
            hint = track.ClosestIndex(p, hint, 50);
            var f = track[hint];
            return (p - f.Position).magnitude < f.HalfWidth + margin;
        }

        /// <summary>Ring angle at which district k starts; districts lie 60 degrees apart.</summary>
        private static float DistrictStart(int k) => k * Mathf.PI / 3f - Mathf.PI / 6f;

        /// <summary>
        /// Hydroponics: rows of crop beds on walkway tiles under purple grow lights, clear of the
        /// track and the tram lines.
        /// </summary>
        private void BuildFarms()
        {
            var deck = batches.For(mats.Metal);
            var beds = batches.For(crop);
            var lamp = unlitBatches.For(growLight);
            for (int k = 0; k < 6; k++)
            {
                if (Districts[k] != District.Farm) continue;
                float a = DistrictStart(k) + 0.03f, b = DistrictStart(k + 1) - 0.03f;
                for (float x = -228f; x <= 228f; x += 8f)
                {
                    if (Mathf.Abs(Mathf.Abs(x) - TramX) < 6f) continue;
                    int hint = -1;
                    for (float phi = a, j = 0; phi < b; phi += 0.016f, j++)
                    {
                        float pm = phi + 0.008f;
                        var p = OnRing(x, pm, FloorRadius);
                        if (NearCourse(p, 6f, ref hint)) continue;
                        var up = UpAt(pm);
                        var rot = Quaternion.LookRotation(AroundAt(pm), up);
                        deck.AddBox(p + up * 0.3f, rot, new Vector3(1.8f, 0.6f, 7.8f), 2f, false);
                        beds.AddBox(p + up * 0.8f, rot, new Vector3(1.4f, 0.4f, 7.6f), 2f, false);
                        lamp.AddBox(p + up * 2.6f, rot, new Vector3(0.5f, 0.12f, 7.8f));
                        if (j % 3 == 0)       // a support under every third lamp
                            deck.AddBeam(p, p + up * 2.6f, 0.12f, AroundAt(pm));
                    }
                }
            }
        }

        /// <summary>
        /// Parks: a lake per park district, wandering glowing paths with lamp posts, and copses of
        /// trees clear of the paths, the lakes, the tram lines, the track and the tube.
        /// </summary>
        private void BuildParks()
        {
            var lakes = new List<(float phi, float x, float along, float across)>();
            for (int k = 0; k < 6; k++)
                if (Districts[k] == District.Park)
                    lakes.Add((DistrictStart(k) + Mathf.PI / 6f, (k % 2 == 0 ? 1f : -1f) * 180f, 80f, 42f));
            foreach (var (phi, x, along, across) in lakes) BuildLake(phi, x, along, across);
            // Base axial positions of the paths.
            var paths = new float[] { -205f, -160f, -70f, -20f, 30f, 80f, 160f, 205f };
            var hoops = new List<(Vector3 c, float r)>();
            bool InLake(float at, float phi, float margin)
            {
                foreach (var lk in lakes)
                {
                    float lx = (at - lk.x) / (lk.across + margin);
                    float lphi = Mathf.DeltaAngle(phi * Mathf.Rad2Deg, lk.phi * Mathf.Rad2Deg) * Mathf.Deg2Rad
                                 * Radius / (lk.along + margin);
                    if (lx * lx + lphi * lphi < 1f) return true;
                }
                return false;
            }
            float PathX(int i, float phi) => paths[i] + 9f * Mathf.Sin(phi * (5f + i) + i * 1.7f);
            bool OnPath(float at, float phi, float margin)
            {
                for (int i = 0; i < paths.Length; i++)
                    if (Mathf.Abs(at - PathX(i, phi)) < margin) return true;
                return false;
            }
            bool NearTube(Vector3 p, float margin)
            {
                foreach (var (c, r) in hoops)
                    if ((p - c).sqrMagnitude < (r + margin) * (r + margin)) return true;
                return false;
            }
            for (int i = 0; i < track.Count; i += 4)
                if (track[i].Zone == TrackZone.Tube) hoops.Add(TrackBuilder.TubeHoop(track[i]));
            var stems = batches.For(mats.Metal);
            var canopy = batches.For(leaves);
            var walk = unlitBatches.For(pathGlow);
            var marker = unlitBatches.For(mats.LaneLight);
            for (int k = 0; k < 6; k++)
            {
                if (Districts[k] != District.Park) continue;
                int hint = -1;
                for (int p = 0; p < paths.Length; p++)
                {
                    int n = 0;
                    for (float phi = DistrictStart(k) + 0.02f; phi < DistrictStart(k + 1) - 0.02f; phi += 0.01f, n++)
                    {
                        float fp = phi + 0.01f;
                        float x0 = PathX(p, phi), x1 = PathX(p, fp);
                        bool wall = Mathf.Abs(Mathf.Abs(x0) - TramX) < 3f;
                        if (wall || InLake(x0, phi, 1f)) continue;
                        var along = OnRing(x0, phi, FloorRadius);
                        if (NearCourse(along, 3f, ref hint)) continue;
                        TracksideBuilder.AddDoubleQuad(walk, OnRing(x0 - 0.7f, phi, FloorRadius - 0.04f),
                            OnRing(x1 - 0.7f, fp, FloorRadius - 0.04f), OnRing(x1 + 0.7f, fp, FloorRadius - 0.04f),
                            OnRing(x0 + 0.7f, phi, FloorRadius - 0.04f));
                        if (n % 6 != p % 6) continue;         // park lamps: post, glowing ball and light
                        var up = UpAt(phi);
                        var top = OnRing(x0 + 2f, phi, FloorRadius);
                        stems.AddBeam(top, top + up * 4.5f, 0.1f, AroundAt(phi));
                        SpaceSky.AddSphere(marker, top + up * 4.8f, 0.5f);
                        RequestLight(top + up * 4.2f, WorldMaterials.VioletPalette[7], 5000f, 22f,
                            force: false, volumetric: true);
                    }
                }
                // Copses, clear of the paths, the lakes and the tram wings.
                int spare = 0; int guard = 0;
                for (; guard < 2500 && spare < 340; guard++)
                {
                    float phi = Range(DistrictStart(k) + 0.02f, DistrictStart(k + 1) - 0.02f);
                    float side = Range(-234f, 234f);
                    if (Mathf.Abs(Mathf.Abs(side) - TramX) < 5f || InLake(side, phi, 4f) || OnPath(side, phi, 3f)) continue;
                    var at = OnRing(side, phi, FloorRadius);
                    if (NearCourse(at, 7f, ref hint) || NearTube(at, 10f)) continue;
                    var up = UpAt(phi);
                    float height = Range(6f, 13f);
                    stems.AddBeam(at, at + up * (height * 0.55f), height * 0.04f, AroundAt(phi));
                    SpaceSky.AddSphere(canopy, at + up * (height * 0.62f), height * Range(0.26f, 0.34f));
                    if (Chance(0.5))
                        SpaceSky.AddSphere(canopy, at + up * (height * 0.8f) + AroundAt(phi) * (height * 0.12f), height * 0.2f);
                    spare++;
                }
            }
        }

        /// <summary>A reflective pond set into the deck with a low cyan rim and lit shore posts.</summary>
        private void BuildLake(float phi, float x, float along, float across)
        {
            Vector3 P(int a, int r)
            {
                float at = a * Mathf.PI * 2f / 36f;
                float rr = r / 4f;
                rr *= 1f + 0.12f * (Mathf.PerlinNoise(a % 36 * 0.4f, phi * 3f) - 0.5f) * 2f * rr;
                return OnRing(x + Mathf.Cos(at) * across * rr, phi + Mathf.Sin(at) * along * rr / Radius, FloorRadius - 0.12f);
            }
            var b = batches.For(water);
            // Four rings of water quads from the centre out.
            for (int r = 0; r < 4; r++)
                for (int a = 0; a < 36; a++)
                    TracksideBuilder.AddDoubleQuad(b, P(a, r), P(a + 1, r), P(a + 1, r + 1), P(a, r + 1));
            var rim = unlitBatches.For(mats.RailCyan);
            for (int a = 0; a < 36; a++)
                rim.AddBeam(P(a, 4), P(a + 1, 4), 0.25f, UpAt(phi));
            // Shore posts: stems and cyan-lit caps, the only lighting a lake gets.
            var stem = batches.For(mats.Metal);
            for (int a = 0; a < 36; a += 4)
            {
                float ar = a * Mathf.PI * 2f / 36f;
                float rp = phi + Mathf.Sin(ar) * (along + 4f) / Radius;
                var p = OnRing(x + Mathf.Cos(ar) * (across + 4f), rp, FloorRadius);
                var up = UpAt(rp);
                stem.AddBeam(p, p + up * 4f, 0.12f, AroundAt(rp));
                rim.AddBox(p + up * 4.2f, Quaternion.LookRotation(AroundAt(rp), up),
                    new Vector3(0.5f, 0.5f, 0.5f));
                RequestLight(p + up * 3.6f, WorldMaterials.VioletPalette[3], 3000f, 18f, force: true, volumetric: true);
            }
        }

        /// <summary>Two tram lines running around the ring at x = -TramX and TramX, each with a
        /// rail and supports and eight cars in two groups of four.</summary>
        private void BuildTrams()
        {
            const int n = 240;
            foreach (float wing in new[] { -TramX, TramX })
            {
                // Rail with a magenta power strip, supported from the floor.
                var stand = batches.For(hullMat);
                var third = unlitBatches.For(mats.RailMagenta);
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / HalfLength, b = (i + 1) * Mathf.PI * 2f / HalfLength;
                    stand.AddBeam(OnRing(wing, a, 489.6f), OnRing(wing, b, 489.6f), 1.2f, UpAt(a));
                    third.AddBeam(OnRing(wing, a, 490.25f), OnRing(wing, b, 490.25f), 0.15f, UpAt(a));
                    if (i % 2 == 0)
                        stand.AddBeam(OnRing(wing, a, FloorRadius), OnRing(wing, a, 489.6f), 0.8f, AroundAt(a));
                }
                // Two groups of four cars on opposite sides of the ring.
                for (int k = 0; k < 2; k++)
                    for (int c = 0; c < 4; c++)
                {
                var mesh = new MeshBuilder();
                mesh.AddBox(Vector3.zero, Quaternion.identity, new Vector3(3f, 3.2f, 12f), 2f);
                var go = mesh.Emit(root, "Tram", hullMat, shadows: false);
                go.isStatic = false;        // moves every frame
                var glass = new MeshBuilder();
                glass.AddBox(Vector3.up * 0.4f, Quaternion.identity, new Vector3(3.08f, 1f, 10.5f));
                glass.Emit(go.transform, "TramWindows", mats.LaneLight, shadows: false).isStatic = false;
                var tram = go.AddComponent<RingTram>();
                tram.X = wing; tram.Radius = 487.2f;
                // The two lines run in opposite directions.
                tram.Speed = (wing > 0 ? 1f : -1f) * 22f / Radius;
                tram.Phase = k * Mathf.PI - c * 12.6f / Radius * Mathf.Sign(tram.Speed) + (wing > 0 ? 0.7f : 0f);
                }
            }
        }

        /// <summary>Lifts on the hub spokes: a box with a window band per spoke, moving between
        /// the deck and the hub.</summary>
        private void BuildLifts()
        {
            for (int k = 0; k < 6; k++)
            {
                float phi = k * Mathf.PI / 3f + Mathf.PI / 6f;
                foreach (float x in new[] { -220f, 220f })
                {
                    var mesh = new MeshBuilder();
                    mesh.AddBox(Vector3.zero, Quaternion.identity, new Vector3(7f, 7f, 7f), 2f);
                    var go = mesh.Emit(root, "SpokeLift", hullMat, shadows: false);
                    go.isStatic = false;
                    var glass = new MeshBuilder();
                    glass.AddBox(Vector3.zero, Quaternion.identity, new Vector3(7.1f, 1.4f, 7.1f));
                    glass.Emit(go.transform, "LiftWindows", mats.LaneLight, shadows: false).isStatic = false;
                    go.transform.rotation = Quaternion.LookRotation(Vector3.right, UpAt(phi));
                    var lift = go.AddComponent<SpokeLift>();
                    // Beside the spoke, from just above the deck up to the hub.
                    lift.Low = OnRing(x, phi, 486.6f) + AroundAt(phi) * 8.5f;
                    lift.High = OnRing(x, phi, 57f) + AroundAt(phi) * 8.5f;
                    lift.Period = Range(50f, 80f);
                    lift.Phase = Range(0f, 1f);
                }
            }
        }

        /// <summary>A sign: dark backing plate with framed neon text, lit from the front.
        /// neonIndex picks its slot in the neon palette.</summary>
        private void Sign(Vector3 center, Vector3 normal, Vector3 up, string text, float letter, int neonIndex)
        {
            float w = (text.Length - 1) * letter * 0.85f + letter * 1.4f;
            float h = letter * 1.7f;
            unlitBatches.For(mats.SignBacking).AddBox(center - normal * 0.08f,
                Quaternion.LookRotation(normal, up), new Vector3(w, h, 0.16f));
            var glyph = unlitBatches.For(mats.Neon[neonIndex]);
            var p = center + normal * 0.005f;
            CityBuilder.AddText(glyph, p, normal, up, text, letter, horizontal: true);
            CityBuilder.AddFrame(glyph, p, normal, up, Vector3.Cross(normal, up).normalized, w, h);
            RequestLight(center + normal * 2.5f, mats.NeonColors[neonIndex], 2500f + text.Length * 250f,
                14f, force: false, volumetric: true);
        }

        /// <summary>
        /// Lamp posts along the track outside the tube, alternating sides every 45 m, each with a
        /// cyan lamp and a light.
        /// </summary>
        private void BuildLights()
        {
            const float spacing = HubRadius;
            int side = 1;
            for (float s = 10f; s < track.Length; s += spacing)
            {
                var f = track.FrameAt(s);
                side = -side;
                if (f.Zone == TrackZone.Tube) continue;
                var mast = f.Lateral(side * (f.HalfWidth + 2.5f));
                var lamp = mast + f.Up * 8f;
                batches.For(mats.Metal).AddBeam(mast - f.Up * 0.5f, lamp, 0.2f, f.Forward);
                unlitBatches.For(mats.RailCyan).AddBox(lamp - f.Right * side * 1f,
                    Quaternion.LookRotation(f.Forward, f.Up),
                    new Vector3(2.2f, 0.12f, 0.3f));
                RequestLight(lamp - f.Right * side * 1.2f - f.Up * 0.6f,
                    WorldMaterials.VioletPalette[2], lumens: 9000f, range: 28f,
                    force: true, volumetric: true);
            }
        }
    }

    /// <summary>A tram car running around the ring at a fixed axial position.</summary>
    public class RingTram : MonoBehaviour
    {
        public float X;
        public float Radius;
        public float Phase;
        public float Speed;
        private void Update()
        {
            var a = Phase + Time.time * Speed;
            transform.SetPositionAndRotation(RingBuilder.OnRing(X, a, Radius),
                Quaternion.LookRotation(RingBuilder.AroundAt(a) * Mathf.Sign(Speed), RingBuilder.UpAt(a)));
        }
    }

    /// <summary>A lift moving between Low and High, pausing at each end.</summary>
    public class SpokeLift : MonoBehaviour
    {
        public Vector3 Low;
        public Vector3 High;
        public float Period = 60f;
        public float Phase;
        private void Update()
        {
            float t = Mathf.Repeat(Time.time / Period + Phase, 1f);
            float f = t < 0.5f ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.4f, t))
                               : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.9f, t));
            transform.position = Vector3.Lerp(Low, High, f);
        }
    }
}
