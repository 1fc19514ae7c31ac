using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>
    /// The sky for the orbital tracks: stars, planets, rings and a sun on far shells, kept centred on the camera.
    /// Parented under the track folder, so it comes and goes with it. A twin follows the second split-screen camera.
    /// </summary>
    public class SpaceSky : MonoBehaviour
    {
        /// <summary>Distance of planets and the sun from the eye.</summary>
        const float PlanetDistance = 4600f;
        /// <summary>Distance of the star field from the eye, beyond the planets.</summary>
        private const float StarRadius = 5200f;

        WorldMaterials mats;
        System.Random rng;

        SpaceSky twin;
        bool isTwin;

        /// <param name="stars">Number of stars; 0 for no star field.</param>
        public static SpaceSky Build(Transform parent, WorldMaterials mats, int seed, int stars)
        {
            var go = new GameObject("SpaceSky");
            go.transform.SetParent(parent, false);
            var sky = go.AddComponent<SpaceSky>();
            sky.mats = mats;
            sky.rng = new System.Random(seed);
            if (stars > 0) sky.BuildStars(stars);
            return sky;
        }

        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        private static Material Glow(Material source, Color c, string name)
        {
            var m = new Material(source);
            m.name = name;
            m.SetColor("_EmissiveColor", c);
            return m;
        }

        void BuildStars(int count)
        {
            var big = new MeshBuilder();
            var blue = new MeshBuilder();
            var warm = new MeshBuilder();
            for (int i = 0; i < count; i++)
            {
                // Uniform on the sphere
                float z = Range(-1f, 1f), t = Range(0f, Mathf.PI * 2f);
                float a = Mathf.Sqrt(1f - z * z);
                var dir = new Vector3(a * Mathf.Cos(t), z, a * Mathf.Sin(t));
                var left = Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up;   // any vector off the view axis
                float size = Mathf.Lerp(3f, 11f, Mathf.Pow((float)rng.NextDouble(), 4f));   // most of them small
                double pick = rng.NextDouble();
                var target = pick < 0.65 ? big : pick < 0.85 ? blue : warm;
                target.AddFacingQuad(dir * StarRadius, -dir, left, size, size, GlyphAtlas.Solid);
            }
            big.Emit(transform, "Stars", Glow(mats.LaneLight, new Color(1f, 1f, 1f) * 6f, "StarWhite"), false);
            blue.Emit(transform, "StarsBlue", Glow(mats.LaneLight, new Color(0.7f, 0.8f, 1f) * 6f, "StarBlue"), false);
            warm.Emit(transform, "StarsWarm", Glow(mats.LaneLight, new Color(1f, 0.85f, 0.6f) * 6f, "StarWarm"), false);
        }

        /// <summary>A plain-coloured sphere planet, optionally glowing.</summary>
        public void AddPlanet(string name, float bearing, float elevation, float radius, Color color,
            float smoothness = 0.3f, Color? glow = null)
        {
            Vector3 dir = Quaternion.Euler(-elevation, bearing, 0f) * Vector3.forward;
            var mb = new MeshBuilder();
            AddSphere(mb, dir * PlanetDistance, radius, 32, 20);
            var mat = WorldMaterials.Plain(mats.Metal, color, smoothness, name);
            if (glow.HasValue) mat.SetColor("_EmissiveColor", glow.Value);
            mb.Emit(transform, name, mat, shadows: false);
        }

        /// <summary>
        /// The Earth: a 128x80 sphere tilted 18°, lit by a baked emissive texture with its light from the scene sun's side,
        /// and an atmosphere glow quad just behind it.
        /// </summary>
        public void AddEarth(float bearing, float elevation, float radius)
        {
            Vector3 up = Quaternion.Euler(-elevation, bearing, 0f) * Vector3.forward;
            Vector3 center = up * PlanetDistance;
            Vector3 right = Vector3.Cross(Vector3.up, up).normalized;
            Vector3 top = Vector3.Cross(up, right).normalized;
            // Light from the sun's side, left or right, a little from above.
            Light sun = FindSun();
            Vector3 toSun = sun != null ? -sun.transform.forward : Vector3.up;
            Vector2 sunSide = new Vector2(Vector3.Dot(toSun, right), Vector3.Dot(toSun, top));
            sunSide = new Vector2(sunSide.x < 0f ? -0.9f : 0.9f, 0.4f).normalized;
            Vector3 light = (-up * 0.5f + (right * sunSide.x + top * sunSide.y) * 0.87f).normalized;
            const float tilt = 18f;
            Quaternion q = Quaternion.LookRotation(-up, Vector3.up) * Quaternion.Euler(0f, 0f, tilt);
            var globe = new MeshBuilder();
            AddSphere(globe, Vector3.zero, radius, 128, 80);
            for (int i = 0; i < globe.Vertices.Count; i++)
            {
                globe.Vertices[i] = center + q * globe.Vertices[i];
                globe.Normals[i] = q * globe.Normals[i];
            }
            var mat = new Material(mats.Shopfront) { name = "Earth" };
            mat.SetTexture("_BaseColorMap", null);   // Shopfront's stone coursing would tint it
            mat.SetTexture("_EmissiveColorMap", EarthTexture.Lit(q, light, up));

            mat.SetTextureScale("_BaseColorMap", Vector2.one);
            mat.SetTextureOffset("_BaseColorMap", Vector2.zero);
            mat.SetColor("_BaseColor", Color.black);
            mat.SetColor("_EmissiveColor", Color.white * 4f);
            mat.SetFloat("_Smoothness", 0.15f);
            mat.SetFloat("_CoatMask", 0f);
            globe.Emit(transform, "Earth", mat, shadows: false);

            // The atmosphere: one quad facing the eye just behind the globe, sized to its edge in the same perspective.
            float far = PlanetDistance + radius;
            float atmosphereRadius = radius * far / PlanetDistance;
            var atmosphere = new Mesh();
            atmosphere.name = "EarthAtmosphere";
            var r = right;
            var u = top;
            Vector3 c = up * far;
            float half = atmosphereRadius * 1.3f;
            Vector3 rv = r * half, uv = u * half;
            atmosphere.SetVertices(new[] { c - rv - uv, c - rv + uv, c + rv + uv, c + rv - uv });
            atmosphere.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            atmosphere.SetColors(new Color[] { Color.white, Color.white, Color.white, Color.white });
            atmosphere.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            atmosphere.RecalculateBounds();
            var atmosphereMat = new Material(mats.DataRain) { name = "EarthAtmosphere" };
            atmosphereMat.SetTexture("_MainTex", AtmosphereRing(0.7153846f, sunSide));
            atmosphereMat.SetColor("_Tint", new Color(0.4f, 0.65f, 1f, 1f));
            atmosphereMat.SetFloat("_Intensity", 0.5f);
            var shell = new GameObject("EarthAtmosphere");
            shell.transform.SetParent(transform, false);
            shell.AddComponent<MeshFilter>().sharedMesh = atmosphere;
            var shellRenderer = shell.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterial = atmosphereMat;
            shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>A planet with an albedo texture, lit by the scene, its poles tilted by <paramref name="tilt"/>.</summary>
        public void AddTexturedPlanet(string name, float bearing, float elevation, float radius, Texture2D albedo, float tilt)
        {
            Vector3 dir = Quaternion.Euler(-elevation, bearing, 0f) * Vector3.forward;
            Vector3 center = dir * PlanetDistance;
            var q = Quaternion.LookRotation(-dir, Vector3.up) * Quaternion.Euler(0f, 0f, tilt);
            var mb = new MeshBuilder();
            AddSphere(mb, Vector3.zero, radius, 96, 64);
            for (int i = 0; i < mb.Vertices.Count; i++)
            {
                mb.Vertices[i] = center + q * mb.Vertices[i];
                mb.Normals[i] = q * mb.Normals[i];
            }
            var mat = new Material(mats.Shopfront) { name = name };
            mat.SetTexture("_BaseColorMap", albedo);
            mat.SetTexture("_EmissiveColorMap", null);
            mat.SetTextureScale("_BaseColorMap", Vector2.one);
            mat.SetTextureOffset("_BaseColorMap", Vector2.zero);
            mat.SetColor("_BaseColor", Color.white * 0.5f);

            mat.SetColor("_EmissiveColor", Color.black);
            mat.SetFloat("_Smoothness", 0.1f);   // a moon is dry rock, not ocean
            mat.SetFloat("_CoatMask", 0f);
            mb.Emit(transform, name, mat, shadows: false);
        }

        /// <summary>The first directional light in the scene, or null.</summary>
        static Light FindSun()
        {
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) return l;
            return null;
        }

        /// <summary>
        /// 256x256 white texture with the glow in alpha: a ring peaking at <paramref name="edge"/> (as a fraction of the half size),
        /// brighter on the <paramref name="sun"/> side and cut off outside the unit circle.
        /// </summary>
        static Texture2D AtmosphereRing(float edge, Vector2 sun)
        {
            const int size = 256;
            var px = new Color[size * size];
            const float falloffOut = 0.011f;   // outward fade
            const float falloffIn = 0.008f;    // inward fade
            const float sideLow = 0.06f;       // the anti-sun side's share
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f - size * 0.5f, y + 0.5f - size * 0.5f);
                    float r = p.magnitude / (size * 0.5f);
                    float rim = r < edge ? Mathf.Exp(-Mathf.Pow((r - edge) / falloffIn, 2f)) : Mathf.Exp(-(r - edge) / falloffOut);
                    float cos = Vector2.Dot(p.normalized, sun);
                    float facing = Mathf.Lerp(sideLow, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.3f, 0.9f, cos)));
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(rim * facing) * (r < 1f ? 1f : 0f));
                }
            }
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true);
            t.name = "AtmosphereRing";
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Rings around a planet: three bands with gaps between them, at 1.25x to 2.3x the planet radius, tilted by
        /// <paramref name="tilt"/>. Each quad is added in both windings so the rings show from either side.
        /// </summary>
        public void AddRings(string name, float bearing, float elevation, float planetRadius, float tilt, Color color)
        {
            Vector3 dir = Quaternion.Euler(-elevation, bearing, 0f) * Vector3.forward;
            Vector3 center = dir * PlanetDistance;
            var rot = Quaternion.LookRotation(dir) * Quaternion.Euler(90f - tilt, 0f, 12f);
            Vector3 P(float a, float rr) => center + rot * new Vector3(Mathf.Cos(a) * rr * planetRadius, 0f, Mathf.Sin(a) * rr * planetRadius);
            const int segs = 64;
            var mb = new MeshBuilder();
            foreach (var (inner, outer) in new[] { (1.25f, 1.6f), (1.66f, 2.05f), (2.12f, 2.3f) })
                for (int i = 0; i < segs; i++)
                {
                    float a = i * Mathf.PI * 2f / segs, b = (i + 1) * Mathf.PI * 2f / segs;
                    Vector3 p00 = P(a, inner), p01 = P(a, outer), p11 = P(b, outer), p10 = P(b, inner);
                    mb.AddQuad(p00, p01, p11, p10, Rect.zero);
                    mb.AddQuad(p10, p11, p01, p00, Rect.zero);
                }
            mb.Emit(transform, name, WorldMaterials.Plain(mats.Metal, color, 0.2f, name), shadows: false);
        }

        public void AddSun(float bearing, float elevation, float radius, Color color)
        {
            Vector3 dir = Quaternion.Euler(-elevation, bearing, 0f) * Vector3.forward;
            var mb = new MeshBuilder();
            AddSphere(mb, dir * PlanetDistance, radius, 16, 10);
            mb.Emit(transform, "Sun", Glow(mats.LaneLight, color * 60f, "Sun"), shadows: false);
        }

        /// <summary>UV sphere; (around+1)x(down+1) vertices, smooth-normaled (they're just the offset, normalised).</summary>
        public static void AddSphere(MeshBuilder mb, Vector3 center, float radius, int around = 12, int down = 8)
        {
            int start = mb.Vertices.Count;
            for (int y = 0; y <= down; y++)
            {
                float v = (float)y / down, lat = Mathf.PI * (v - 0.5f);
                for (int x = 0; x <= around; x++)
                {
                    float u = (float)x / around, lon = u * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    mb.Vertices.Add(center + dir * radius);
                    mb.Normals.Add(dir);
                    mb.UVs.Add(new Vector2(u, v));
                }
            }
            for (int y = 0; y < down; y++)
                for (int x = 0; x < around; x++)
                {
                    int a = start + y * (around + 1) + x, b = a + around + 1;
                    mb.Triangles.Add(a); mb.Triangles.Add(b); mb.Triangles.Add(a + 1);
                    mb.Triangles.Add(a + 1); mb.Triangles.Add(b); mb.Triangles.Add(b + 1);
                }
        }

        void LateUpdate()
        {
            // Follow the eye that views this sky
            var eye = isTwin ? SplitScreen.Second : Camera.main;
            if (eye != null) transform.position = eye.transform.position;
            if (!isTwin && twin == null)
            {
                // The second view may come alive after us
                var second = SplitScreen.Second;
                if (!(second is null) && eye != null) MakeTwin(second);
            }
        }

        void MakeTwin(Camera two)
        {
            twin = Instantiate(this, transform.parent);
            twin.name = "SpaceSky2";
            twin.isTwin = true;
            twin.transform.position = two.transform.position;
            SplitScreen.SetLayer(transform, 29);
            SplitScreen.SetLayer(twin.transform, 30);
        }
    }
}
