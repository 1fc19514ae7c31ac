using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    // Dead Man's Bayou: string-light shacks on stilts, cypress standing in black water, Spanish moss,
    // airboats cutting the black, gators' eyes shining. Amber and red.
    public class BayouBuilder : OffRoadBuilder
    {
        const float WaterY = -0.4f, Bank = 6f;
        const float LightSpacing = 50f;
        const int MaxLights = 280;

        readonly Material mud, grass, swampWater, bark, canopy, moss, planks, truckPaint, eyes, bulbs;

        public BayouBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Bayou")
        {
            mud = TrackSurface.MaterialFor(TrackZone.Bog, mats);
            grass = WorldMaterials.Plain(mats.Metal, new Color(.03f, .035f, .02f), .4f, "SwampGrass", 0, 0);
            swampWater = WorldMaterials.Plain(mats.Metal, new Color(.008f, .007f, .004f), .93f, "SwampWater", 0, 1);
            bark = WorldMaterials.Plain(mats.Metal, new Color(.08f, .065f, .05f), .35f, "CypressBark", 0, 0); // cypress knees
            canopy = WorldMaterials.Plain(mats.Metal, new Color(.03f, .045f, .02f), .3f, "CypressCanopy", 0, 0); // cypress needles
            moss = WorldMaterials.Plain(mats.Metal, new Color(.17f, .17f, .14f), .25f, "SpanishMoss", 0, 0);
            planks = WorldMaterials.Plain(mats.Metal, new Color(.07f, .055f, .04f), .4f, "Planks", 0, 0); // shack siding and jon boats
            truckPaint = WorldMaterials.Plain(mats.Metal, new Color(.12f, .1f, .09f), .6f, "TruckPaint", .3f, .6f);
            eyes = Glow(new Color(1f, .5f, .12f) * 25f);
            bulbs = Glow(WorldMaterials.AmberPalette[3] * 30f);
        }

        protected override float TerrainMargin => 900f;
        protected override float TerrainCutoff => 1000f;
        protected override float? HiddenBelow => -.6f;

        protected override Material[] Grounds => new[] { mud, grass };

        protected override int Ground(Vector3 normal, float y, float a)
            => a < 10f || normal.y < .85f ? 0 : 1; // Low swamp grass, hummocks standing proud of the mud

        static float Hummock(float x, float z) // Dry-ish tussocks the grass sits on
            => Mathf.Max(0f, Mathf.PerlinNoise(x * .012f + 3, z * .012f + 7) - .58f) * 9f;

        protected override float Shape(int i, int side, float a, float x, float z)
        {
            if (a < Bank) return Mathf.Lerp(-.1f, -.9f - track[i].Position.y, a / Bank); // Bank down past the waterline
            return -1.6f - track[i].Position.y + Hummock(x, z) * Mathf.SmoothStep(0, 1, (a - Bank) / 20f);
        }

        public void Build()
        {
            BuildTerrain();
            BuildSea(swampWater, -6000, 6000, -5000, 8000);
            root.Find("Sea").position = new Vector3(0, WaterY, 0);
            BuildBleachers(); // Bench seating
            BuildFinishCrowd();
            BuildCourseLights(LightSpacing, 12, WorldMaterials.AmberPalette[3], 11000); // Tupelo-orange flood towers
            BuildShacks();
            BuildCypress();
            BuildMist();
            BuildFireflies();
            BuildGators();
            BuildAirboats();
            AddTrailSign(-90, 1, "BAYOU BOG", 1.4f, 4);
            AddTrailSign(800, -1, "NO WAKE", 1, 3.2f);
            AddTrailSign(1609, 1, "1 MILE", 1.2f, 3.2f);
            AddTrailSign(track.Length + 120, -1, "SLOW", 1.4f, 3.2f);
            Finish(MaxLights);
        }

        void AddCypress(Vector3 foot, float height)
        {
            // A bald cypress: a trunk flaring into knees, tufts of canopy on branches, and grey
            // beards hanging off each tuft.
            var trunk = batches.For(bark);
            TracksideBuilder.AddPrism(trunk, foot - Vector3.up * .6f, height * .16f, height * .11f, height * .04f, 7); // Butt flare in the water
            TracksideBuilder.AddPrism(trunk, foot + Vector3.up * (height * .16f - .6f), height * .55f, height * .04f, height * .018f, 6);
            int knees = rng.Next(2, 7);
            for (int k = 0; k < knees; k++) // Cypress knees poking out of the water around the trunk
            {
                float a = Range(0, Mathf.PI * 2), d = height * Range(.12f, .3f);
                Vector3 p = foot + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                p.y = -.6f;
                TracksideBuilder.AddCone(trunk, p, Range(.5f, 1.3f), Range(.15f, .3f), Range(0, 60), 6);
            }

            var leaves = batches.For(canopy);
            var beards = batches.For(moss);
            Vector3 fork = foot + Vector3.up * (height * .68f);
            int tufts = rng.Next(3, 6);
            for (int t = 0; t < tufts; t++) // Each of the branches is its own little tuft
            {
                float a = t * Mathf.PI * 2f / tufts + Range(-.4f, .4f), d = height * Range(.1f, .24f);
                Vector3 centre = foot + new Vector3(Mathf.Cos(a) * d, height * Range(.5f, .92f), Mathf.Sin(a) * d);
                float r = height * Range(.1f, .17f);
                trunk.AddBeam(fork, centre - Vector3.up * (r * .2f), height * .012f, Vector3.up); // The branch itself, out through its tuft
                int first = leaves.Vertices.Count;
                SpaceSky.AddSphere(leaves, Vector3.zero, r, 6, 3);
                for (int i = first; i < leaves.Vertices.Count; i++) // Squash and push
                {
                    Vector3 v = leaves.Vertices[i];
                    leaves.Vertices[i] = centre + new Vector3(v.x * Range(.9f, 1.15f), v.y * .6f, v.z * Range(.9f, 1.15f));
                    Vector3 n = leaves.Normals[i];
                    leaves.Normals[i] = new Vector3(n.x, n.y / .6f, n.z).normalized;
                }
                for (int bd = 0; bd < 5; bd++) // Beards: a sprung quad each, hanging down from the tuft
                {
                    float ba = Range(0, Mathf.PI * 2), bdist = r * Range(.2f, .85f);
                    Vector3 top = centre + new Vector3(Mathf.Cos(ba) * bdist, -r * .3f, Mathf.Sin(ba) * bdist);
                    float len = Range(2f, 6.5f), wid = Range(.25f, .5f);
                    Vector3 perp = Vector3.Cross(Vector3.up, Quaternion.Euler(0, Range(0, 180), 0) * Vector3.forward);
                    Vector3 end = top - Vector3.up * len + perp * Range(-.3f, .3f);
                    TracksideBuilder.AddDoubleQuad(beards, top + perp * wid, top - perp * wid, end - perp * .05f, end + perp * .05f);
                }
            }
        }

        void BuildCypress()
        {
            int planted = 0;
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(2.5f, 5f)) // On the bank, in the water, not on the bitumen
            {
                var f = track.FrameAt(d);
                int side = Chance(.5) ? 1 : -1;
                float dist = 12 + Mathf.Pow((float)rng.NextDouble(), 1.5f) * 300; // Banked towards the track
                Vector3 p = f.Position + Flat(f.Right) * (side * (f.HalfWidth + dist)) + Flat(f.Forward) * Range(-2, 2);
                p.y = Mathf.Max(GroundAt(p), WaterY); // Water up to the stand
                if (Free(p, 3)) { AddCypress(p, Range(12, 26)); planted++; }
            }
            Debug.Log($"[ZalveZo] Bayou: {planted} cypress.");
        }

        void BuildMist()
        {
            // Low fog pools along both banks every 450 m, so the bog is a slot you drive through, not a wall.
            var mask = RidgeBuilder.CloudMask();
            for (float d = track.FirstDistance + 150; d < track.LastDistance; d += 450)
                foreach (int side in new[] { -1, 1 })
                {
                    var pool = new GameObject("SwampMist");
                    pool.transform.SetParent(root, false);
                    var f2 = track.FrameAt(d);
                    Vector3 c = f2.Position + Flat(f2.Right) * (side * (f2.HalfWidth + 6f + Range(35f, 50f)));
                    c.y = 2.6f;
                    pool.transform.SetPositionAndRotation(c, Quaternion.LookRotation(Flat(f2.Forward)));
                    var mist = pool.AddComponent<LocalVolumetricFog>();
                    var mp = mist.parameters;
                    mp.albedo = new Color(1f, .88f, .72f); // Amber
                    mp.meanFreePath = 14f; // Thinner than it looks: the line has to stay legible through it
                    mp.size = new Vector3(Range(70f, 90f), 7f, Range(440f, 480f)); // Only hugging the bank
                    mp.volumeMask = mask;
                    mp.maskMode = LocalVolumetricFogMaskMode.Texture;
                    mp.textureTiling = new Vector3(3f, 1f, 3f);
                    mp.textureScrollingSpeed = new Vector3(Range(.004f, .01f), 0, Range(-.004f, .004f)); // Drifting off the lake
                    mp.textureOffset = new Vector3(Range(0f, 1f), Range(0f, 1f), Range(0f, 1f)); // Without this all of them hang with their holes in frame
                    mp.positiveFade = new Vector3(.3f, .7f, .15f);
                    mp.negativeFade = new Vector3(.3f, .1f, .15f);
                    mp.falloffMode = LocalVolumetricFogFalloffMode.Exponential;
                    mp.blendingMode = LocalVolumetricFogBlendingMode.Additive;
                    mp.distanceFadeStart = 500;
                    mp.distanceFadeEnd = 700;
                    mist.parameters = mp;
                }
        }

        void BuildFireflies()
        {
            // Swarms off either side of the track, every hundred metres or so and on past the finish,
            // drifting at about head height.
            var mote = new Material(mats.Spray) { name = "Fireflies" };
            mote.SetColor("_Tint", new Color(1f, .85f, .35f, 1f));
            mote.SetFloat("_Intensity", 14f);
            for (float d = track.FirstDistance + 40; d < track.LastDistance + 200; d += Range(90f, 160f))
            {
                var f = track.FrameAt(Mathf.Min(d, track.LastDistance));
                int side = Chance(.5) ? 1 : -1;
                var swarm = new GameObject("Fireflies");
                swarm.transform.SetParent(root, false);
                Vector3 c = f.Position + Flat(f.Right) * (side * (f.HalfWidth + 6 + Range(8, 30)));
                c.y = 1.6f; // Just over head height
                swarm.transform.SetPositionAndRotation(c, Quaternion.LookRotation(Flat(f.Forward)));
                var ps = swarm.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // Stopping first is what both the clear and the prewarm rely on
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f, .3f);
                main.startSize = new ParticleSystem.MinMaxCurve(.12f, .22f);
                main.startColor = Color.white;
                main.maxParticles = 120;
                main.loop = true;
                main.prewarm = true;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(30, 3, 50);
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = .6f;
                noise.frequency = .4f;
                noise.scrollSpeed = .2f;
                var emit = ps.emission;
                emit.rateOverTime = 18;
                var fade = ps.colorOverLifetime;
                fade.enabled = true;
                var ramp = new Gradient();
                ramp.colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
                ramp.alphaKeys = new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .12f), new GradientAlphaKey(0, .3f),
                    new GradientAlphaKey(0, .5f), new GradientAlphaKey(1, .62f), new GradientAlphaKey(0, .8f), new GradientAlphaKey(0, 1) };
                fade.color = ramp; // Two flashes a lifetime
                var render = swarm.GetComponent<ParticleSystemRenderer>();
                render.sharedMaterial = mote;
                render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                render.receiveShadows = false;
                ps.Play();
            }
        }

        void BuildGators()
        {
            // Shining eyes just above the water and a log of a head behind them, scattered along
            // both banks and on past the finish.
            var eyesB = unlitBatches.For(eyes);
            var logs = batches.For(planks);
            for (float d = track.FirstDistance + 30; d < track.LastDistance + 300; d += Range(25f, 60f))
            {
                var f = track.FrameAt(Mathf.Min(d, track.LastDistance));
                int side = Chance(.5) ? 1 : -1;
                Vector3 c = f.Position + Flat(f.Right) * (side * (f.HalfWidth + 6f + Range(1.5f, 14f))) // Any depth from the bank out
                    + Flat(f.Forward) * (d - f.Distance);
                c.y = WaterY;
                if (!Free(c, 2)) continue;
                Vector3 fwd = Quaternion.Euler(0, Range(-50f, 50f), 0) * -Flat(f.Right) * side;
                Vector3 across = Vector3.Cross(Vector3.up, fwd);
                logs.AddBox(c + Vector3.up * .06f - fwd * .4f, Quaternion.LookRotation(fwd), new Vector3(.45f, .18f, 1.3f), 1f);
                foreach (int e in new[] { -1, 1 })
                    SpaceSky.AddSphere(eyesB, c + across * (e * .14f) + Vector3.up * .16f, .06f, 6, 4);
            }
        }

        void BuildAirboats()
        {
            for (int b = 0; b < 4; b++) // Four boats running the length of the course and back
            {
                int side = b % 2 == 0 ? 1 : -1; // Alternating sides of the track, out in the water
                float dir = b < 2 ? 1 : -1;     // two heading each way
                float lane = track.FrameAt(0).HalfWidth + 6f + Range(12f, 30f);
                var boatRoot = new GameObject("Airboat");
                boatRoot.transform.SetParent(root, false);
                var hull = new MeshBuilder(); // Jon-boat hull, a cage, a prop on a pylon, a lamp
                hull.AddBox(Vector3.zero, Quaternion.identity, new Vector3(2.4f, .5f, 5.2f), 2f);
                hull.AddBox(new Vector3(0, .9f, -.6f), Quaternion.identity, new Vector3(.9f, 1.3f, .9f), 1f);
                hull.Emit(boatRoot.transform, "AirboatHull", mats.CraftPaint).isStatic = false;
                var cage = new MeshBuilder();
                for (int s = 0; s < 12; s++)
                {
                    float a0 = s * Mathf.PI * 2f / 12, a1 = (s + 1) * Mathf.PI * 2f / 12;
                    Vector3 hub = new Vector3(0, 1.6f, -2.4f), p0 = hub + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0) * 1.3f, p1 = hub + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0) * 1.3f;
                    cage.AddBeam(p0, p1, .06f, Vector3.forward); // Wire guard around the fan
                }
                cage.Emit(boatRoot.transform, "AirboatCage", mats.Metal).isStatic = false;
                var prop = new MeshBuilder();
                prop.AddBox(Vector3.zero, Quaternion.identity, new Vector3(2.3f, .2f, .05f), 1f); // Fibreglass blades
                var blades = prop.Emit(boatRoot.transform, "AirboatFan", mats.Metal);
                blades.isStatic = false;
                blades.transform.localPosition = new Vector3(0, 1.6f, -2.3f);
                var spin = blades.AddComponent<Spinner>();
                spin.Axis = Vector3.forward;
                spin.DegreesPerSecond = 1800;
                var lamp = new MeshBuilder();
                lamp.AddBox(new Vector3(0, .5f, 2.55f), Quaternion.identity, new Vector3(.5f, .3f, .1f), 1f);
                lamp.Emit(boatRoot.transform, "AirboatLamp", mats.LaneLight, false).isStatic = false;
                BuildWake(boatRoot.transform);
                var haul = boatRoot.AddComponent<Hauler>();
                float farEnd = dir > 0 ? track.FirstDistance - 200 : track.LastDistance + 400, nearEnd = dir > 0 ? track.LastDistance + 400 : track.FirstDistance - 200;
                haul.From = new Vector3(track.FrameAt(0).Position.x + side * lane, WaterY + .3f, farEnd);
                haul.To = new Vector3(haul.From.x, haul.From.y, nearEnd);
                haul.Speed = Range(20, 30); // About 70-100 km/h, flat out in the straight
                haul.Phase = Range(0, 1);
            }
        }

        void BuildWake(Transform boat)
        {
            var bow = new GameObject("Wake");
            bow.transform.SetParent(boat, false);
            bow.transform.localPosition = new Vector3(0, .2f, -3);
            var ps = bow.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // Left where the boat stood: the water goes back, the boat doesn't
            main.startLifetime = new ParticleSystem.MinMaxCurve(.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1, 3);
            main.startSize = new ParticleSystem.MinMaxCurve(.8f, 1.8f);
            main.startColor = new Color(1f, .9f, .75f, .35f);
            main.gravityModifier = .6f;
            main.maxParticles = 80;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25;
            shape.radius = .8f;
            shape.rotation = new Vector3(-30, 180, 0); // Out the back, down across the water
            var emission = ps.emission;
            emission.rateOverTime = 40;
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var ramp = new Gradient();
            ramp.colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
            ramp.alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) };
            fade.color = ramp;
            var render = bow.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = mats.Spray;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            ps.Play();
        }

        void BuildBleachers()
        {
            var wood = batches.For(planks);
            foreach (int side in new[] { -1, 1 })
            {
                var f = track.FrameAt(-20);
                Vector3 outward = Flat(f.Right) * side;
                Quaternion rot = Quaternion.LookRotation(outward, Vector3.up);
                Vector3 refAt = Level(f.Lateral(side * (f.HalfWidth + 9f)));
                for (int row = 0; row < 6; row++)
                {
                    // Bench row, rising away from the track
                    Vector3 at = refAt + outward * (row * 1.4f) + Vector3.up * (.4f + row * .7f);
                    wood.AddBox(at, rot, new Vector3(70, .5f, 1.3f), 2f);
                }
                // Scaffold uprights behind the rows
                batches.For(mats.Metal).AddBox(refAt + outward * 4f + Vector3.up * 1.5f, rot, new Vector3(70, 3, 7), 2, false);
                // Glow strips in the spectators' night
                GlowStrip(mats.RailMagenta, refAt - outward * .7f + Vector3.up * .4f, -outward, Vector3.up, 70, .15f);
                Take(refAt + outward * 4f, 36f); // Clear of the ballast line
            }
        }

        void BuildFinishCrowd()
        {
            float s = track.Length; // Past the end line by forty metres, not on top of the finish arch
            foreach (int side in new[] { -1, 1 })
            {
                var f = track.FrameAt(s + 40);
                Vector3 outward = Flat(f.Right) * side, fwd = Flat(f.Forward);
                Vector3 refAt = Level(f.Lateral(side * (f.HalfWidth + 14f))) + Vector3.up * .2f;
                batches.For(planks).AddBox(refAt, Quaternion.LookRotation(fwd), new Vector3(20, .6f, 90), 2f); // Stage platform
                foreach ((float x, float z) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1), (0, -1), (0, 1) })
                    batches.For(bark).AddBeam(refAt + outward * (x * 9) + fwd * (z * 44) - Vector3.up * 2, refAt, .3f, fwd); // Pile driven into the mud and bog
                for (int model = 0; model < 4; model++) // Parked, not on the guardrail
                {
                    Vector3 at = refAt + fwd * (-33 + model * 22) + outward * 3;
                    Quaternion rot = Quaternion.LookRotation(-outward * .9f + fwd * Range(-.3f, .3f));
                    BuildPickup(at, rot);
                }
                // A bonfire off to the side, and a string of bulbs dropped from poles all the way along
                Vector3 fire = refAt + fwd * (side > 0 ? -22 : 22) + outward * 4 + Vector3.up * .3f;
                AddBonfire(fire, bark);
                Vector3? last = null;
                for (int s2 = 0; s2 < 5; s2++)
                {
                    Vector3 at = refAt + fwd * (-44 + s2 * 22) + outward * 9.5f;
                    Vector3 head = at + Vector3.up * 6;
                    batches.For(bark).AddBeam(at, head, .2f, fwd);
                    if (last.HasValue)
                        AddBulbString(last.Value, head, .9f);
                    last = head;
                }
                Take(refAt, 46f); // No cars parked on the finish line
            }
        }

        void BuildPickup(Vector3 at, Quaternion rot)
        {
            // Pickup: two boxes to get the silhouette, four tyres, lamps and an amber marker strip
            var body = batches.For(truckPaint);
            body.AddBox(at + rot * new Vector3(0, 1.1f, .2f), rot, new Vector3(2.1f, .9f, 5.4f), 2f); // Bed and cab
            body.AddBox(at + rot * new Vector3(0, 1.95f, .7f), rot, new Vector3(1.95f, .85f, 2.2f), 2f);
            foreach ((float x, float z) in new[] { (-1, 1.7f), (1, 1.7f), (-1, -1.6f), (1, -1.6f) })
                batches.For(mats.Metal).AddBox(at + rot * new Vector3(x * 1.05f, .45f, z), rot, new Vector3(.35f, .9f, .9f), 1f, true); // Tyres at the corners
            var eyesB = unlitBatches.For(mats.LaneLight); // Front lamps
            foreach (float x in new[] { -.75f, .75f })
                eyesB.AddBox(at + rot * new Vector3(x, 1.2f, 2.92f), rot, new Vector3(.4f, .22f, .05f), 1f);
            unlitBatches.For(bulbs).AddBox(at + rot * new Vector3(0, 2.45f, 1.5f), rot, new Vector3(1.6f, .15f, .2f), 1f); // Amber marker strip over the glass
            // Headlights throwing beams across the finish.
            var lamps = new GameObject("Headlights");
            lamps.transform.SetParent(root, false);
            lamps.transform.SetPositionAndRotation(at + rot * new Vector3(0, 1.3f, 3.2f), rot * Quaternion.Euler(8, 0, 0));
            var spot = lamps.AddComponent<Light>();
            var hd = lamps.GetOrAdd<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            spot.type = LightType.Spot;
            spot.spotAngle = 50;
            spot.innerSpotAngle = 25;
            spot.color = new Color(1f, .9f, .75f); // Sodium-warm, not showroom white
            spot.range = 45;
            spot.shadows = LightShadows.None;
            spot.intensity = 3183.0989f;
            hd.affectsVolumetric = true;
            hd.volumetricDimmer = 3f; // The beam has to cut the mist
        }

        void AddBulbString(Vector3 a, Vector3 b, float sag)
        {
            // A wire sagging between two points, with bulbs hanging off it
            Vector3 P(int k2)
            {
                float t2 = k2 / 12f;
                return Vector3.Lerp(a, b, t2) - Vector3.up * (sag * 4 * t2 * (1 - t2));
            }
            var wire = batches.For(mats.Metal);
            var eyesB = unlitBatches.For(bulbs);
            for (int eight = 0; eight < 12; eight++)
            {
                wire.AddBeam(P(eight), P(eight + 1), .03f, Vector3.up);
                if (eight > 0)
                    SpaceSky.AddSphere(eyesB, P(eight) - Vector3.up * .15f, .12f, 6, 4);
            }
        }

        void BuildShacks()
        {
            for (float d = track.FirstDistance + 60; d < track.LastDistance - 40; d += Range(70f, 140f)) // Scattered along the banks
            {
                var f = track.FrameAt(d);
                int side = Chance(.5) ? 1 : -1;
                Vector3 outward = Flat(f.Right) * side;
                Vector3 c = f.Position + outward * (f.HalfWidth + 6f + Range(10f, 25f));
                c.y = WaterY;
                if (!Free(c, 10)) continue;
                var size = new Vector3(Range(8, 12), Range(3.5f, 4.5f), Range(6, 9));
                // Stilts into the water, shack on top, porch hanging over the bank
                Vector3 floor = c + Vector3.up * 2.2f;
                foreach ((float x, float z) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    batches.For(bark).AddBeam(c + Vector3.Cross(Vector3.up, outward) * (x * size.x * .45f) + outward * (z * size.z * .45f) - Vector3.up, floor, .25f, outward);
                batches.For(planks).AddBox(floor - Vector3.up * .2f, Quaternion.LookRotation(-outward), new Vector3(size.x + 2, .3f, size.z + 3), 2f);
                AddCabin(floor, -outward, size, planks, mats.Metal, GlyphAtlas.Pick(ShackWords, 11, rng));
                // String of bulbs along the low eave
                Vector3 eaveL = floor - outward * (size.z * .5f + 1.3f) + Vector3.up * (size.y - .4f);
                Vector3 across = Vector3.Cross(Vector3.up, outward) * (size.x * .5f);
                AddBulbString(eaveL - across, eaveL + across, .5f);
                // Dock pole and a jon boat tied up on the offside
                Vector3 edge = Level(f.Lateral(side * (f.HalfWidth + 1f)));
                batches.For(planks).AddBeam(new Vector3(edge.x, .1f, edge.z), floor - outward * (size.z * .5f + 1.5f), 1.4f, Vector3.up);
                if (Chance(.6))
                {
                    Vector3 moored = c + Vector3.Cross(Vector3.up, outward) * (size.x * .5f + 4);
                    moored.y = -.2f; // Sits on the water
                    Quaternion boatRot = Quaternion.LookRotation(Flat(f.Forward), Vector3.up);
                    batches.For(mats.CraftPaint).AddBox(moored, boatRot, new Vector3(2.4f, .5f, 5), 2f);
                    batches.For(mats.Metal).AddBox(moored + Vector3.up * 1.5f - Flat(f.Forward) * 2, boatRot, new Vector3(2.2f, 2.2f, .3f), 1f, true); // Windscreen
                }
            }
        }

        static Vector3 Level(Vector3 p) => new Vector3(p.x, 0f, p.z); // Lateral() picks up the lane's own height, which must not move a sign standing nearby

        Material Glow(Color c) // HDRP reads the emission colour from the material, so tint it per material
        {
            var m = new Material(mats.LaneLight) { name = "BayouGlow" };
            m.SetColor("_EmissiveColor", c);
            return m;
        }

        static readonly string[] ShackWords =
        {
            "BAIT", "CRAWFISH", "BOUDIN", "GATOR TOURS", "COLD BEER", "SWAMP POP",
            "MUD BOG", "CAJUN", "PO-BOYS", "LIVE BAIT", "AIRBOATS", "FISH FRY"
        };
    }
}
