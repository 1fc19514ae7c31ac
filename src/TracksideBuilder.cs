using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Base for the trackside scene builders: a seeded RNG, a scene sub-root, lit and unlit
    /// batches, shared props and effects, and a capped light pass.
    ///
    /// Each scene gets its own sub-root with its own seeded RNG, so one scene's geometry never
    /// shifts another's.
    /// </summary>
    public abstract class TracksideBuilder
    {
        protected readonly TrackSpline     track;
        protected readonly WorldMaterials  mats;
        protected readonly System.Random   rng;
        protected readonly Transform       root;
        protected readonly BatchSet        batches;
        protected readonly BatchSet        unlitBatches;
        protected Color surfTint = new Color(0.75f, 0.85f, 1f);

        struct LightRequest { public Vector3 pos; public Color color; public float lumens, range; public bool volumetric; }
        private readonly List<LightRequest> lightRequests = new List<LightRequest>();

        protected TracksideBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed, string name)
        {
            this.track = track;
            this.mats  = mats;
            this.rng   = new System.Random(seed);
            root = new GameObject(name).transform;
            root.SetParent(parent, false);
            batches      = new BatchSet(root, name,   true);
            unlitBatches = new BatchSet(root, "Neon", false);
        }

        protected float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
        protected bool  Chance(double p)        { return rng.NextDouble() < p; }
        protected static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z).normalized; }

        /// <summary>Close the pending build: flush batches and spawn the lights.</summary>
        protected void Finish(int maxLights)
        {
            batches.FlushAll();
            unlitBatches.FlushAll();
            SpawnLights(maxLights);
        }

        /// <summary>
        /// A seamless sea sheet at height zero, tiled in 1000 m quads over the given bounds.
        /// </summary>
        protected void BuildSea(Material sea, float minX, float maxX, float minZ, float maxZ)
        {
            var sm = new MeshBuilder();
            for (float x = minX; x < maxX; x += 1000f)
                for (float z = minZ; z < maxZ; z += 1000f)
                    sm.AddQuad(new Vector3(x, 0f, z), new Vector3(x, 0f, z + 1000f),
                        new Vector3(x + 1000f, 0f, z + 1000f), new Vector3(x + 1000f, 0f, z),
                        Vector2.zero, Vector2.up, Vector2.one, Vector2.right, Vector3.up);
            sm.Emit(root, "Sea", sea, false);
        }

        /// <summary>
        /// A breaker: layered particle systems (droplets, sheet, mist, foam and, away from
        /// roads, a wash) that burst once per interval along a line across <paramref name="along"/>.
        /// overRoad dims the layers and drops the wash; detail scales the particle density.
        /// </summary>
        protected void CreateBreaker(Vector3 pos, float strength, float width, Vector3 along,
            Material material, bool overRoad = false, float detail = 1f)
        {
            var go = new GameObject("Breaker");
            go.transform.SetParent(root, false);
            go.transform.position = pos;
            float a = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg + 90f;
            float lifetime = Range(2.5f, 4.5f);
            Vector3 offset = Vector3.up * Range(0f, lifetime);
            float damp = overRoad ? 0.7f : 1f;
            float dens = Mathf.Max(1f, width / 16f) * detail;

            // bright materials: the droplets get half the intensity, the soft layers a fixed one
            Material drop = material, soft = new Material(material) { name = material.name + "Soft" };
            float dropInt = material.GetFloat("_Intensity");
            if (dropInt > 2f) { var d = new Material(material) { name = material.name + "Drops" }; drop = d; drop.SetFloat("_Intensity", dropInt * 0.5f); soft.SetFloat("_Intensity", 3f); }
            // droplets: fast, small, stretched streaks
            var ps1 = Layer(go, "Droplets", drop, lifetime, offset.y, 0.5f, 260f * strength * dens, (int)(800f * dens));
            var m = ps1.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            m.startSpeed    = new ParticleSystem.MinMaxCurve(9f * strength, 16f * strength);
            m.startSize     = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            m.startColor    = new Color(surfTint.r, surfTint.g, surfTint.b, 0.6f * damp);
            m.gravityModifier = 1.1f;
            var sh = ps1.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale     = new Vector3(width, 0.5f, 1.5f);   // long, thin, along the run
            sh.rotation  = new Vector3(-90f, a, 0f);
            sh.randomDirectionAmount = 0.06f;
            Fade(ps1, 0.05f);
            var r1 = ps1.GetComponent<ParticleSystemRenderer>();
            r1.renderMode = ParticleSystemRenderMode.Stretch; r1.velocityScale = 0.06f; r1.lengthScale = 1.5f;

            // sheet: the soft body of the breaker
            var ps2 = Layer(go, "Sheet", soft, lifetime, offset.y, 0.6f, 200f * strength * dens, (int)(400f * dens));
            m = ps2.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
            m.startSpeed    = new ParticleSystem.MinMaxCurve(6f * strength, 12f * strength);
            m.startSize     = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            m.startColor    = new Color(surfTint.r, surfTint.g, surfTint.b, 0.4f * damp);
            m.gravityModifier = 1.0f;
            sh = ps2.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale     = new Vector3(width, 0.5f, 1f);
            sh.rotation  = new Vector3(-90f, a, 0f);
            sh.randomDirectionAmount = 0.08f;
            Fade(ps2, 0.08f);
            var r2 = ps2.GetComponent<ParticleSystemRenderer>();
            r2.renderMode = ParticleSystemRenderMode.Stretch; r2.velocityScale = 0.12f; r2.lengthScale = 1.2f;

            // mist: large, faint, slowly rising puffs
            var ps3 = Layer(go, "Mist", soft, lifetime, offset.y + 0.3f, 0.8f, 10f * strength, 40);
            m = ps3.main;
            m.startLifetime  = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            m.startSpeed     = new ParticleSystem.MinMaxCurve(1f, 3f * strength);
            m.startSize      = new ParticleSystem.MinMaxCurve(3f, 6f * strength);
            m.startRotation  = new ParticleSystem.MinMaxCurve(0f, Mathf.Deg2Rad * 360f);
            m.startColor     = new Color(surfTint.r, surfTint.g, surfTint.b, 0.06f * damp);
            m.gravityModifier = -0.02f;
            sh = ps3.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale     = new Vector3(width, 0.5f, 2f);
            sh.position  = new Vector3(0f, 2f * strength, 0f);
            sh.rotation  = new Vector3(-90f, a, 0f);
            sh.randomDirectionAmount = 0.6f;
            var sol = ps3.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 1.6f)));
            Fade(ps3, 0.25f);

            // foam: the loose chatter around the main body
            var ps4 = Layer(go, "Foam", soft, lifetime, offset.y + 0.2f, 0.7f, 50f * strength * dens, (int)(150f * dens));
            m = ps4.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            m.startSpeed    = new ParticleSystem.MinMaxCurve(2f, 5f);
            m.startSize     = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            m.startColor    = new Color(surfTint.r, surfTint.g, surfTint.b, 0.5f * damp);
            m.gravityModifier = 0.4f;
            sh = ps4.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale     = new Vector3(width * 1.1f, 0.3f, 3f);
            sh.rotation  = new Vector3(-90f, a, 0f);
            sh.randomDirectionAmount = 0.9f;
            Fade(ps4, 0.1f);
            var r4 = ps4.GetComponent<ParticleSystemRenderer>();
            r4.renderMode = ParticleSystemRenderMode.Stretch; r4.velocityScale = 0.4f; r4.lengthScale = 2f;

            // wash: a slow, low, continuous sheet; skipped over roads
            if (!overRoad)
            {
                var ps5 = Layer(go, "Wash", soft, lifetime, offset.y, 0.5f, 0f, (int)(60f * dens));
                var e5 = ps5.emission;
                e5.rateOverTime = 12f * dens;
                m = ps5.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                m.startSpeed    = new ParticleSystem.MinMaxCurve(0.5f, 2f);
                m.startSize     = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
                m.startColor    = new Color(surfTint.r, surfTint.g, surfTint.b, 0.45f);
                m.gravityModifier = 0.1f;
                sh = ps5.shape;
                sh.shapeType    = ParticleSystemShapeType.Box;
                sh.scale        = new Vector3(width * 1.2f, 0.2f, 2f);
                sh.rotation     = new Vector3(-90f, a, 0f);
                sh.randomDirectionAmount = 1f;
                Fade(ps5, 0.2f);
                var r5 = ps5.GetComponent<ParticleSystemRenderer>();
                r5.renderMode = ParticleSystemRenderMode.Stretch; r5.velocityScale = 0.6f; r5.lengthScale = 2.5f;
            }

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
                ps.Play();
        }

        /// <summary>A breaker layer: a looping world-space system that emits only during a window of each interval.</summary>
        protected ParticleSystem Layer(GameObject parent, string name, Material material, float interval,
            float first, float spread, float count, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles    = max;
            m.loop            = true;
            m.prewarm         = true;
            m.duration        = interval;
            m.cullingMode     = ParticleSystemCullingMode.Pause;

            float width = spread / interval;
            float start = Mathf.Min(Mathf.Repeat(first, interval) / interval, 1f - width - 0.02f);
            var c = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(start, 0f), new Keyframe(start + 0.005f, 1f),
                new Keyframe(start + width, 1f), new Keyframe(start + width + 0.005f, 0f), new Keyframe(1f, 0f));
            for (int i = 0; i < c.length; i++) LinearKey(c, i);
            var e = ps.emission;
            e.rateOverTime = new ParticleSystem.MinMaxCurve(count / spread, c);

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial      = material;
            pr.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows      = false;
            pr.sortMode            = ParticleSystemSortMode.Distance;
            return ps;
        }

        /// <summary>Sets a key's tangents so the curve runs straight to its neighbours.</summary>
        private static void LinearKey(AnimationCurve c, int k)
        {
            var key = c[k];
            if (k > 0)           key.inTangent  = (key.value - c[k - 1].value) / (key.time - c[k - 1].time);
            if (k < c.length - 1) key.outTangent = (c[k + 1].value - key.value) / (c[k + 1].time - key.time);
            c.MoveKey(k, key);
        }

        /// <summary>
        /// Fades particles in over the first <paramref name="fadeIn"/> of their lifetime and out
        /// to nothing at its end.
        /// </summary>
        internal static void Fade(ParticleSystem ps, float fadeIn)
        {
            var cl = ps.colorOverLifetime;
            cl.enabled = true;
            var g = new Gradient();
            g.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            g.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(0f, 1f) };
            cl.color = g;
        }

        /// <summary>A flush neon sign panel — backing, text and frame, with a light in front. Returns its width.</summary>
        protected float AddSignPanel(Vector3 center, Vector3 normal, string text, float letter, int neonIndex)
        {
            var neon = mats.Neon[neonIndex];
            float w = (text.Length - 1) * letter * 0.85f + letter * 1.4f;
            float h = letter * 1.7f;
            var rot = Quaternion.LookRotation(normal, Vector3.up);
            unlitBatches.For(mats.SignBacking).AddBox(center - normal * 0.08f, rot, new Vector3(w, h, 0.16f), 1f);
            var mb = unlitBatches.For(neon);
            var glowPos = center + normal * 0.005f;
            CityBuilder.AddText(mb, glowPos, normal, Vector3.up, text, letter, true);
            CityBuilder.AddFrame(mb, glowPos, normal, Vector3.up, Vector3.Cross(normal, Vector3.up).normalized, w, h);
            RequestLight(center + normal * 2.5f, mats.NeonColors[neonIndex], 2500f + text.Length * 250f, 14f);
            return w;
        }

        /// <summary>A vertical blade sign braced off a facade, lettered on both faces and readable along the run.</summary>
        protected void AddBladeSign(Vector3 mount, Vector3 facadeNormal, Vector3 along, string word, float letter, int neonIndex)
        {
            var neon = mats.Neon[neonIndex];
            float thick = letter * 1.25f;
            float w = (word.Length - 1) * letter * 1.15f + letter * 1.6f;
            var center = mount + Vector3.up * (w * 0.5f);
            var rot = Quaternion.LookRotation(along, Vector3.up);
            unlitBatches.For(mats.SignBacking).AddBox(center, rot, new Vector3(thick, w, 0.22f), 1f);
            batches.For(mats.Metal).AddBeam(center + Vector3.up * (w * 0.4f), center + Vector3.up * (w * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);
            batches.For(mats.Metal).AddBeam(center - Vector3.up * (w * 0.4f), center - Vector3.up * (w * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);
            var mb = unlitBatches.For(neon);
            for (int side = -1; side <= 1; side += 2)
            {
                var n = along * side;
                var glowPos = center + n * 0.115f;
                CityBuilder.AddText(mb, glowPos, n, Vector3.up, word, letter, false);
                CityBuilder.AddFrame(mb, glowPos, n, Vector3.up, Vector3.Cross(n, Vector3.up).normalized, thick, w);
            }
            RequestLight(center + facadeNormal * 1.5f, mats.NeonColors[neonIndex], 3000f + word.Length * 400f, 16f);
        }

        /// <summary>
        /// A lamp post beside the deck with its head reaching over it and a forced,
        /// optionally volumetric, light under the head.
        /// </summary>
        protected void AddLampPost(TrackFrame f, int side, Material head, Color light, float height = 8f, float lumens = 9000, bool volumetric = true)
        {
            var outward = Flat(f.Right) * side;
            var foot = f.Lateral(side * (f.HalfWidth + 1.2f), 0f) - Vector3.up * 0.5f;
            var top  = foot + Vector3.up * height;
            var tip  = top - outward * 2.6f;
            batches.For(mats.Metal).AddBeam(foot, top, 0.22f, Vector3.forward);
            batches.For(mats.Metal).AddBeam(top, tip, 0.16f, Vector3.up);
            var rot = Quaternion.LookRotation(Flat(f.Forward), Vector3.up);
            unlitBatches.For(head).AddBox(tip - Vector3.up * 0.12f, rot, new Vector3(0.3f, 0.12f, 1.8f), 1f);
            RequestLight(tip - Vector3.up * 0.8f, light, lumens, height * 3.5f, true, volumetric);
        }

        /// <summary>A flat neon strip facing along the normal.</summary>
        protected void GlowStrip(Material neon, Vector3 center, Vector3 normal, Vector3 up, float width, float height)
        {
            unlitBatches.For(neon).AddFacingQuad(center, normal, up, width, height, GlyphAtlas.Solid);
        }

        /// <summary>
        /// A double-sided neon line of the given width from a to b, lying in the plane facing the normal.
        /// </summary>
        protected static void NeonLine(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 normal, float width)
        {
            Vector3 across = Vector3.Cross(normal, b - a).normalized * (width * .5f);
            mb.AddQuad(a - across, b - across, b + across, a + across, GlyphAtlas.Solid);   // normal side
            mb.AddQuad(a + across, b + across, b - across, a - across, GlyphAtlas.Solid);   // reverse side
        }

        /// <summary>
        /// One rectangle facing both ways.
        /// </summary>
        protected static void AddDoubleQuad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            mb.AddQuad(a, b, c, d, Rect.zero);
            mb.AddQuad(d, c, b, a, Rect.zero);
        }

        /// <summary>
        /// A palm — a leaning, tapering trunk and a head of eight double-sided fronds that rise
        /// from the crown and droop to their tips.
        /// </summary>
        protected void AddPalm(Vector3 foot, float height, Material trunk, Material frond)
        {
            var lean = new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f)).normalized * (Range(0.05f, 0.22f) * height);
            var tm = batches.For(trunk);
            var prev = foot;
            for (int i = 1; i <= 5; i++)
            {
                float t = i / 5f;
                var n = foot + Vector3.up * (height * t) + lean * (t * t);
                tm.AddBeam(prev, n, Mathf.Lerp(0.5f, 0.3f, t), Vector3.forward);
                prev = n;
            }
            var crown = prev;
            var fm = batches.For(frond);
            float reach = height * 0.3f + 1.8f, yaw = Range(0f, 360f);
            for (int k = 0; k < 8; k++)
            {
                float a = (yaw + k * 45f + Range(-12f, 12f)) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var side = Vector3.Cross(Vector3.up, dir).normalized * 0.75f;
                var mid = crown + dir * (reach * 0.5f) + Vector3.up * (reach * 0.12f);
                var tip = crown + dir * reach - Vector3.up * (reach * Range(0.3f, 0.5f));
                AddDoubleQuad(fm, crown - side * 0.2f, mid - side, mid + side, crown + side * 0.2f);  // rising fan
                AddDoubleQuad(fm, mid - side, tip - side * 0.1f, tip + side * 0.1f, mid + side);     // drooping pinnae
            }
        }

        /// <summary>A tower with a random facade and a rooftop parapet; by chance it also gets
        /// neon corner rails or horizontal bands, and a neon band under the roof.</summary>
        protected void AddTower(Vector3 center, Quaternion rot, Vector3 size, double ledChance)
        {
            var facade = mats.Facades[rng.Next(mats.Facades.Length)];
            var fm = batches.For(facade);
            fm.AddBox(center + Vector3.up * (size.y * 0.5f), rot, size, 32f, false, new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));

            // rooftop parapet
            batches.For(mats.Metal).AddBox(center + Vector3.up * (size.y + 0.25f), rot,
                new Vector3(size.x + 0.6f, 0.5f, size.z + 0.6f), 2f);

            if (!Chance(ledChance)) return;
            // neon: four corner rails OR horizontal bands, magenta or cyan
            var nm = unlitBatches.For(Chance(0.5) ? mats.RailMagenta : mats.RailCyan);
            float hw = size.x * 0.5f + .1f, hd = size.z * 0.5f + .1f;
            if (Chance(0.6))
            {
                foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    var p = center + rot * new Vector3(sx * hw, 0f, sz * hd);
                    nm.AddBox(p + Vector3.up * (size.y * 0.5f + 2f), rot, new Vector3(0.3f, size.y - 4f, 0.3f));
                }
            }
            else
            {
                float gap = Range(12f, 24f);
                for (float y = gap; y < size.y - 2f; y += gap)
                    nm.AddBox(center + Vector3.up * y, rot, new Vector3(size.x + .3f, 0.3f, size.z + .3f));
            }
            nm.AddBox(center + Vector3.up * (size.y - 1.5f), rot, new Vector3(size.x + .3f, 0.35f, size.z + .3f));
        }

        /// <summary>The sides of a prism from radius r0 at its base to r1 at its height; no caps.</summary>
        protected static void AddPrism(MeshBuilder mb, Vector3 b, float height, float r0, float r1, int sides)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                var u0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var u1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                var t0 = b + Vector3.up * height;
                mb.AddQuad(b + u0 * r0, t0 + u0 * r1, t0 + u1 * r1, b + u1 * r0, GlyphAtlas.Solid);
            }
        }

        /// <summary>An open cone of flat-shaded faces, apex up. Y is up in the world-gravity frame.</summary>
        protected static void AddCone(MeshBuilder mb, Vector3 b, float height, float radius, float yaw, int sides = 6)
        {
            var apex = b + Vector3.up * height;
            for (int i = 0; i < sides; i++)
            {
                float ya = (yaw + i * 360f / sides) * Mathf.Deg2Rad, yb = (yaw + (i + 1) * 360f / sides) * Mathf.Deg2Rad;
                var p0 = b + new Vector3(Mathf.Cos(ya), 0, Mathf.Sin(ya)) * radius;
                var p1 = b + new Vector3(Mathf.Cos(yb), 0, Mathf.Sin(yb)) * radius;
                var n = Vector3.Cross(apex - p0, p1 - p0).normalized;
                if (n.y < 0) n = -n;
                int s = mb.Vertices.Count;
                mb.Vertices.Add(p0); mb.Vertices.Add(apex); mb.Vertices.Add(p1);
                // one face normal per side, always pointing upward
                mb.Normals.Add(n); mb.Normals.Add(n); mb.Normals.Add(n);
                mb.UVs.Add(Vector2.zero); mb.UVs.Add(Vector2.up); mb.UVs.Add(Vector2.right);
                // wind each face so it points away from the cone's axis
                if (Vector3.Dot(Vector3.Cross(apex - p0, p1 - p0), p0 - b) > 0f) { mb.Triangles.Add(s); mb.Triangles.Add(s + 1); mb.Triangles.Add(s + 2); }
                else                                                              { mb.Triangles.Add(s); mb.Triangles.Add(s + 2); mb.Triangles.Add(s + 1); }
            }
        }

        /// <summary>
        /// Positional 3D sound at a point: one GameObject with its sound, named "Sound_" plus the
        /// clip's name and parented under the scene root.
        /// </summary>
        protected WorldSound AddSound(Vector3 pos, AudioClip clip, float level, float near, float far)
        {
            var go = new GameObject("Sound_" + clip.name);
            go.transform.SetParent(root, false);
            go.transform.position = pos;
            return WorldSound.Attach(go, clip, level, near, far);
        }

        /// <summary>
        /// Queues a point light at a world-space position. Unless forced, it is dropped when the
        /// nearest track point lies outside its range.
        /// </summary>
        protected void RequestLight(Vector3 pos, Color color, float lumens, float range, bool force = false, bool volumetric = true)
        {
            if (!force)
            {
                int i = track.ClosestIndex(pos, -1, 50);
                if ((track[i].Position - pos).sqrMagnitude > range * range) return;
            }
            lightRequests.Add(new LightRequest { pos = pos, color = color, lumens = lumens, range = range, volumetric = volumetric });
        }

        private void SpawnLights(int maxLights)
        {
            var lightRoot = new GameObject("Lights").transform;
            lightRoot.SetParent(root, false);
            var placed = new List<Vector3>();
            foreach (var r in lightRequests)
            {
                if (placed.Count >= maxLights) break;
                bool tooClose = false;
                foreach (var p in placed) if ((p - r.pos).sqrMagnitude < 9f * 9f) { tooClose = true; break; }
                if (tooClose) continue;
                placed.Add(r.pos);
                CityBuilder.CreatePointLight(lightRoot, r.pos, r.color, r.lumens, r.range, r.volumetric);
            }
            Debug.Log($"[ZalveZo] {root.name}: {lightRequests.Count} light requests, {placed.Count} lights placed.");
        }
    }
}
