/*
 * Builds hover-craft rigs in code: a physics root with colliders, a separate visual child made
 * from procedurally lofted meshes, lights, thruster trails and particle effects, all handed to a
 * CraftVisuals component. Every mesh is built once by EnsureMeshes into static fields and then
 * shared by every craft and ghost, while materials are copied per craft so later restyling touches
 * only that craft. Create is the main entry point; Restyle and SetChassisLook then rework an
 * existing rig by finding its children by name, so they depend on the child names Create gives.
 * CreateGhost reuses the same meshes under one material with no physics or effects. An imported
 * model found in Resources can replace the procedural body at build time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    // PodOffset is the shared attach point used by both Create() and CreateGhost();
    // PodRearZ is the rear wall of both pods.
    public static class CraftFactory
    {
        /// <summary>
        /// Shared meshes, filled once by EnsureMeshes. Only hullMesh is checked to decide whether
        /// the rest still need building, so all five are assigned in the same pass.
        /// </summary>
        private static Mesh hullMesh, canopyMesh, podMesh, finMesh, glowMesh;
        /// <summary>
        /// Right-hand pod position; the left pod, trail and nozzle ring mirror it by negating X.
        /// NozzleZ is derived from its Z, so moving the pods also moves the nozzles, trails and
        /// engine light.
        /// </summary>
        public static readonly Vector3 PodOffset = new Vector3(1.38f, -0.02f, -0.6f);
        /// <summary>
        /// One loft cross-section: Z along the body, full Width and Height of the superellipse
        /// ring, and Y as the ring's vertical centre.
        /// </summary>
        private struct Station { public float Z, Width, Height, Y; public Station(float z, float w, float h, float y){Z=z;Width=w;Height=h;Y=y;} }
        /// <summary>
        /// Main body profile from tail (-2.85) to nose (3.40), narrowing to 0.01 at the tip so the
        /// nose closes almost to a point. EnsureMeshes also walks these entries to place the side
        /// light strips.
        /// </summary>
        private static readonly Station[] HullStations =
        {
            new Station(-2.85f,1.10f,0.30f,0.12f),
            new Station(-2.70f,1.40f,0.42f,0.15f),
            new Station(-2.20f,1.62f,0.52f,0.18f),
            new Station(-1.30f,1.72f,0.58f,0.20f),
            new Station(-0.40f,1.66f,0.56f,0.20f),
            new Station( 0.50f,1.42f,0.46f,0.16f),
            new Station( 1.40f,1.05f,0.34f,0.10f),
            new Station( 2.20f,0.66f,0.22f,0.05f),
            new Station( 2.90f,0.32f,0.12f,0.02f),
            new Station( 3.30f,0.10f,0.05f,0.01f),
            new Station( 3.40f,0.01f,0.01f,0.01f)
        };
        /// <summary>
        /// Pod rear wall in pod-local Z; it is also reused as a spine station so the spine ends
        /// level with it.
        /// </summary>
        private const float PodRearZ = -2.6f;

        /// <summary>
        /// Builds a full craft under parent and returns its HoverCraft. The order matters: meshes
        /// must exist before Part uses them, and the procedural parts must already exist when
        /// TryUseImportedModel looks for them by name to hide them. modelIndex chooses among
        /// imported models, if any.
        /// </summary>
        public static HoverCraft Create(string name, Color paint, Color accent, WorldMaterials mats, Transform parent, int modelIndex = 0)
        {
            EnsureMeshes();
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);
            // The Rigidbody keeps its default settings here.
            root.AddComponent<Rigidbody>();

            // Minimum friction combine means a contact uses whichever side's friction is lower, so
            // it is at most 0.02. Maximum bounce combine means a contact bounces at least 0.25.
            var hopMat = new PhysicsMaterial("Craft") { dynamicFriction = 0.02f, staticFriction = 0.02f, bounciness = 0.25f,
                frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Maximum };
            // Two capsules running along Z (direction 2) at x = ±1.1; with radius 0.35 they cover
            // roughly x from -1.45 to 1.45 and 6.2 m of length.
            for (int i = 0; i < 2; i++)
            {
                var col = root.AddComponent<CapsuleCollider>();
                col.direction = 2; col.radius = 0.35f; col.height = 6.2f;
                col.center = new Vector3(i == 0 ? -1.1f : 1.1f, 0.1f, 0.1f);
                col.sharedMaterial = hopMat;
            }

            var craft = root.AddComponent<HoverCraft>();
            craft.DisplayName = name;
            craft.AccentColor = accent;

            // visual root, kept apart from the physics body
            var visual = new GameObject("Visual").transform;
            // Effects and parts go under Visual, so SetChassisLook can scale this child without
            // touching the colliders on the root.
            visual.SetParent(root.transform, false);
            craft.Visual = visual;

            // Per-craft copies of the shared materials, so Restyle and glow changes affect only
            // this craft.
            var paintMat = new Material(mats.CraftPaint) { name = name + "_Paint" };
            paintMat.SetColor("_BaseColor", paint);
            var engMat = new Material(mats.CraftEngine) { name = name + "_Engine" };
            // The emissive colour is the accent multiplied by 6, giving a bright glow.
            engMat.SetColor("_EmissiveColor", accent * 6f);

            Part(visual, "Hull",     hullMesh,    paintMat, Vector3.zero);
            Part(visual, "Canopy",   canopyMesh,  mats.CraftGlass, Vector3.zero);
            Part(visual, "PodL",     podMesh,     mats.CraftCarbon, new Vector3(-PodOffset.x, PodOffset.y, PodOffset.z));
            Part(visual, "PodR",     podMesh,     mats.CraftCarbon, PodOffset);
            Part(visual, "Splitter", finMesh,     mats.CraftCarbon, Vector3.zero);
            Part(visual, "Glow",     glowMesh,    engMat, Vector3.zero, castShadows: false);

            // If any imported models exist, this hides the five procedural body parts. Glow stays
            // visible, and so do the lights, trails and effects added below.
            TryUseImportedModel(visual, modelIndex);

            // an underglow beneath the craft and an engine glow behind it
            var glow = CityBuilder.CreatePointLight(visual, Vector3.zero, accent, 2600, 9f);
            // Underglow sits 0.7 below the Visual origin.
            glow.transform.localPosition = new Vector3(0, -0.7f, 0);
            glow.name = "Underglow";
            var engGlow = CityBuilder.CreatePointLight(visual, Vector3.zero, accent, 1500, 7f, false);
            // NozzleZ - 0.5 = -3.71, half a metre behind the nozzle rings.
            engGlow.transform.localPosition = new Vector3(0, 0.1f, NozzleZ - 0.5f);
            engGlow.name = "EngineLight";

            // thruster trails
            var trails = new List<TrailRenderer>();
            // One trail per pod, mirrored on X.
            foreach (float sx in new[] { -PodOffset.x, PodOffset.x })
            {
                var tgo = new GameObject("Trail");
                tgo.transform.SetParent(visual, false);
                // Placed at NozzleZ - 0.1 = -3.31, just behind each nozzle ring.
                tgo.transform.localPosition = new Vector3(sx, PodOffset.y, NozzleZ - 0.1f);
                var tr = tgo.AddComponent<TrailRenderer>();
                tr.sharedMaterial = mats.Trail;
                tr.time = 0.22f; tr.minVertexDistance = 0.4f;
                // Width tapers from 0.45 at the head to 0 at the tail, and the alpha keys below
                // fade from opaque to clear in the same direction.
                tr.widthCurve = new AnimationCurve(new Keyframe(0, 0.45f), new Keyframe(1, 0f));
                tr.colorGradient = new Gradient { colorKeys = new[]{new GradientColorKey(accent,0), new GradientColorKey(accent,1)},
                    alphaKeys = new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)} };
                tr.shadowCastingMode = ShadowCastingMode.Off;
                // Trails start switched off; they are passed to CraftVisuals in the list below.
                tr.emitting = false;
                trails.Add(tr);
            }

            // effects
            var spray = CreateSpray(visual, mats.Spray);
            var rain = CreateDataRain(visual, mats.DataRain, accent);
            // Sparks are parented to the root, not Visual, so the chassis scaling in
            // SetChassisLook does not affect them.
            var sparks = CreateSparks(root.transform, mats.Sparks);

            var vis = root.AddComponent<CraftVisuals>();
            vis.Init(craft, visual, engMat, accent, glow, engGlow, trails, spray, rain, sparks);

            return craft;
        }

        /// <summary>applies paint + glow + livery to a rig created with Create()</summary>
        public static void Restyle(HoverCraft craft, Color paint, Color glow, int livery)
        {
            // Looks up the hull by the path Create builds. A rig that lacks it is not repainted,
            // but the glow below is still applied.
            var hull = craft.transform.Find("Visual/Hull")?.GetComponent<MeshRenderer>();
            if (hull != null)
            {
                // This is the per-craft paint copy from Create, so editing the shared material
                // does not leak to other crafts.
                var m = hull.sharedMaterial;
                // drop any livery texture from a previous restyle
                if (m.GetTexture("_BaseColorMap") is Texture2D old && old.name == "Livery") Object.Destroy(old);
                var tex = Garage.LiveryTexture(livery, paint, glow);
                m.SetTexture("_BaseColorMap", tex);
                // With a livery texture the tint becomes white so the texture shows unmodified.
                // With no texture (null) the plain paint colour is used as the tint.
                m.SetColor("_BaseColor", tex != null ? Color.white : paint);
            }
            craft.GetComponent<CraftVisuals>()?.SetGlow(glow);
        }

        /// <summary>adds the parts of a chassis variant on top of the hull.
        /// INTERCEPTOR stretches the body and adds a raked fin and a nose spike.
        /// CARVER widens the body and adds side blades and a rear wing.
        /// Any other name restores the standard look.</summary>
        public static void SetChassisLook(HoverCraft craft, string chassis)
        {
            // Any previous ChassisParts group is removed first, so calling this again swaps the
            // look rather than stacking parts.
            var visual = craft.Visual;
            if (visual == null) return;
            var old = visual.Find("ChassisParts");
            if (old != null) Object.Destroy(old.gameObject);

            // Chassis parts reuse the craft's own hull paint and engine-glow materials, so they
            // follow Restyle and the glow colour.
            var hullMat = visual.Find("Hull")?.GetComponent<MeshRenderer>().sharedMaterial;
            var glowMat = visual.Find("Glow")?.GetComponent<MeshRenderer>().sharedMaterial;

            var builder = new MeshBuilder();
            var glowBuilder = new MeshBuilder();
            switch (chassis)
            {
                case "INTERCEPTOR":
                {
                    // Non-uniform scale of the whole visual: 0.88 wide, 0.85 tall and 1.18 long.
                    // The extra parts below are built in unscaled coordinates and are then scaled
                    // with it.
                    visual.localScale = new Vector3(0.88f, 0.85f, 1.18f);
                    // Shared by the tall tail fin and its glow edge so both lean back 26 degrees
                    // together.
                    var rot = Quaternion.Euler(-26, 0, 0);
                    builder.AddBox(new Vector3(0,1.05f,-2.05f), rot, new Vector3(0.08f,1.15f,1.45f), 1f);
                    glowBuilder.AddBox(new Vector3(0,1.62f,-2.30f), rot, new Vector3(0.10f,0.06f,1.4f), 1f, true);
                    // Nose spike centred at Z 3.75, ahead of the hull tip at 3.40, with a glow cap
                    // at 4.32.
                    builder.AddBox(new Vector3(0,0.02f,3.75f), Quaternion.identity, new Vector3(0.14f,0.08f,1.1f), 1f);
                    glowBuilder.AddBox(new Vector3(0,0.02f,4.32f), Quaternion.identity, new Vector3(0.16f,0.10f,0.12f), 1f, true);
                    break;
                }
                case "CARVER":
                {
                    visual.localScale = new Vector3(1.15f, 1f, 0.9f);
                    // s = -1 and 1 mirror each blade, its glow edge and the wing end-plate across
                    // X. The blade's Y and Z rotations flip sign with the side.
                    foreach (int s in new[]{-1,1})
                    {
                        var rot = Quaternion.Euler(0, s*-14f, s*10f);
                        builder.AddBox(new Vector3(s*0.95f, 0.06f,1.5f), rot, new Vector3(1.3f,0.05f,0.7f), 1f);
                        glowBuilder.AddBox(new Vector3(s*1.60f,0.17f,1.38f), rot, new Vector3(0.06f,0.10f,0.75f), 1f, true);
                        builder.AddBox(new Vector3(s*1.45f,1.0f,-2.75f), Quaternion.identity, new Vector3(0.05f,0.45f,0.5f), 1f);
                    }
                    // Rear wing spans 3.0 m across both end-plates at x = ±1.45 and tilts 8
                    // degrees.
                    builder.AddBox(new Vector3(0,1.24f,-2.75f), Quaternion.Euler(-8,0,0), new Vector3(3.0f,0.05f,0.5f), 1f);
                    glowBuilder.AddBox(new Vector3(0,1.28f,-3.02f), Quaternion.Euler(-8,0,0), new Vector3(3.0f,0.06f,0.05f), 1f, true);
                    break;
                }
                default:
                    // Any other chassis name only resets the scale and returns. Since the old
                    // group was already removed above, the standard look comes back.
                    visual.localScale = Vector3.one;
                    return;
            }

            var group = new GameObject("ChassisParts").transform;
            group.SetParent(visual, false);
            Part(group, "Body",  builder.ToMesh("ChassisBody"), hullMat, Vector3.zero);
            Part(group, "Edges", glowBuilder.ToMesh("ChassisEdges"), glowMat, Vector3.zero, castShadows: false);
        }

        /// <summary>
        /// Builds the hull, canopy, pods and splitter under one material with shadows off. There is
        /// no glow, no colliders and no components, so the result is a purely visual shell.
        /// </summary>
        public static GameObject CreateGhost(Material mat, Transform parent)
        {
            EnsureMeshes();
            var ghost = new GameObject("Ghost");
            ghost.transform.SetParent(parent, false);
            Part(ghost.transform, "Hull",     hullMesh,   mat, Vector3.zero, false);
            Part(ghost.transform, "Canopy",   canopyMesh, mat, Vector3.zero, false);
            Part(ghost.transform, "PodL",     podMesh,    mat, new Vector3(-PodOffset.x,PodOffset.y,PodOffset.z), false);
            Part(ghost.transform, "PodR",     podMesh,    mat, PodOffset, false);
            Part(ghost.transform, "Splitter", finMesh,    mat, Vector3.zero, false);
            return ghost;
        }

        /// <summary>
        /// Picks imported prefab number index modulo the count, so with 3 models, index 4 picks
        /// model 1. With no models it leaves the procedural body in place.
        /// </summary>
        static void TryUseImportedModel(Transform visual, int index)
        {
            // drop any .fbx/.glb into Assets/Resources/CraftModels — auto-fitted to ~6.2m
            var prefabs = Resources.LoadAll<GameObject>("CraftModels");
            if (prefabs.Length == 0) return;
            var model = Object.Instantiate(prefabs[index % prefabs.Length], visual, false);
            model.name = "ImportedModel";
            var renderers = model.GetComponentsInChildren<Renderer>();
            // A model with no renderers has no bounds to fit, so it is dropped and the procedural
            // body stays.
            if (renderers.Length == 0) { Object.Destroy(model); return; }
            // World-space bounds of all child renderers combined into one box.
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            // Scales the model so its length along Z is 6.2 m. For example, bounds 3.1 m long give
            // scale 2. The 0.01 floor avoids dividing by zero.
            float scale = 6.2f / Mathf.Max(b.size.z, 0.01f);
            model.transform.localScale *= scale;
            var c = visual.InverseTransformPoint(b.center);
            // Shifts by the bounds centre (in Visual space) times the scale, which centres the
            // model on X and Z. The Y term places the bottom of the bounds about 0.3 below the
            // origin, because 0.3/scale is scaled back up to 0.3.
            model.transform.localPosition -= new Vector3(c.x, c.y - b.extents.y + 0.3f / scale, c.z) * scale;
            // hide the procedural parts while an imported body is sitting on the rig
            foreach (Transform t in visual)
                if (t.name == "Hull" || t.name == "Canopy" || t.name == "PodL" || t.name == "PodR" || t.name == "Splitter")
                    t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates one named child holding a mesh and material at a local position. Restyle,
        /// SetChassisLook and TryUseImportedModel later find these children by name.
        /// </summary>
        static void Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, bool castShadows = true)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }
        /// <summary>
        /// The new system is stopped and cleared before its modules are configured. Each caller
        /// sets up the modules and then calls Play itself.
        /// </summary>
        static ParticleSystem NewSystem(Transform parent, string name, Material mat, Vector3 localPos)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            return ps;
        }

        static ParticleSystem CreateSpray(Transform parent, Material mat)
        {
            // Sits 0.9 below and 2.4 behind the Visual origin, under the rear of the craft.
            var ps = NewSystem(parent, "Spray", mat, new Vector3(0, -0.9f, -2.4f));
            var m = ps.main;
            // World simulation space lets particles stay behind as the craft moves instead of
            // travelling with it.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(2, 6);
            m.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            m.startColor = new Color(0.75f, 0.8f, 1f, 0.12f);
            m.maxParticles = 600; m.gravityModifier = 0.3f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(2.4f, 0.1f, 1f);
            // A rate of zero means the system emits nothing on its own; particles appear only if
            // the rate is raised or particles are emitted explicitly.
            var em = ps.emission; em.rateOverTime = 0;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Particles grow from 0.4 to 3 times their start size over their life.
            sol.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(new Keyframe(0, 0.4f), new Keyframe(1, 3f)));
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = FadeGradient(Color.white);
            ps.Play();
            return ps;
        }

        static ParticleSystem CreateDataRain(Transform parent, Material mat, Color accent)
        {
            // A 14 × 6 × 16 spawn box centred 2 above and 6 ahead of the Visual origin.
            var ps = NewSystem(parent, "DataRain", mat, new Vector3(0, 2f, 6f));
            var m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = 0.5f; m.startSpeed = 0;
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            // Each particle takes a random colour between the craft accent and the theme accent,
            // both multiplied by 3.
            m.startColor = new ParticleSystem.MinMaxGradient(accent * 3f, NeonTheme.Accent*3f);
            m.maxParticles = 2500;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(14, 6, 16);
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            // Falls at a random 30 to 60 units per second in world space. X and Z are held at
            // zero, so streaks drop straight down.
            vel.y = new ParticleSystem.MinMaxCurve(-30, -60);
            vel.x = new ParticleSystem.MinMaxCurve(0, 0); vel.z = new ParticleSystem.MinMaxCurve(0, 0);
            var em = ps.emission; em.rateOverTime = 0;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = FadeGradient(Color.white);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched rendering draws each particle as a streak along its velocity, lengthened
            // by velocityScale.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f; r.lengthScale = 2f;
            ps.Play();
            return ps;
        }

        static ParticleSystem CreateSparks(Transform parent, Material mat)
        {
            // Created at the local origin of the parent (the root) with a 0.3 radius sphere spawn
            // shape.
            var ps = NewSystem(parent, "Sparks", mat, Vector3.zero);
            var m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(6, 22);
            m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            // Orange base colour multiplied by 6 so the sparks glow. Gravity at 1.5 times normal
            // pulls them down fast.
            m.startColor = new Color(1f, 0.6f, 0.25f) * 6f;
            m.gravityModifier = 1.5f; m.maxParticles = 400;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.3f;
            var em = ps.emission; em.rateOverTime = 0;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f; r.lengthScale = 1f;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Alpha rises from 0 to full by 15% of a particle's life, then fades back to 0 at the end.
        /// The colour is held constant.
        /// </summary>
        static Gradient FadeGradient(Color c)
        {
            return new Gradient { colorKeys = new[]{ new GradientColorKey(c,0), new GradientColorKey(c,1) },
                alphaKeys = new[]{ new GradientAlphaKey(0,0), new GradientAlphaKey(1,0.15f), new GradientAlphaKey(0,1) } };
        }

        // ── programmatic meshes — in metres, nose toward +Z, Y up ──
        public static float NozzleZ => PodOffset.z + PodRearZ - 0.01f;

        /// <summary>
        /// Builds every shared mesh on the first call and returns at once on later calls.
        /// </summary>
        static void EnsureMeshes()
        {
            if (hullMesh != null) return;
            // Exponent 2.6 squares off the ring a little more than an ellipse. bottomScale 0.45
            // flattens the lower half. The cap closes the tail ring at Z -2.85.
            var hull = Loft("Hull", HullStations, 40, 2.6f, 0.45f, capStart: true);
            var spine = Loft("Spine", new[] {
                new Station(-2.8f,0.40f,0.22f,0.42f), new Station(PodRearZ,0.46f,0.30f,0.44f),
                new Station(-1.8f,0.42f,0.30f,0.42f),
                new Station(-1.25f,0.20f,0.12f,0.36f), new Station(-1.05f,0.02f,0.02f,0.30f) }, 24, 2.4f, 0.3f, true);
            // The hull and spine lofts are merged with the panel lines into one "Body" mesh.
            var mb = new MeshBuilder();
            Append(mb, hull); Append(mb, spine);
            // panel lines along the body
            foreach (int s in new[] { -1, 1 })
            {
                // Side panels: the first pair of points lies at x = ±0.78, and the second pair
                // runs 0.25 inside the pod line (±1.13).
                AddPanel(mb, new Vector3(s*0.78f,0.06f,0.25f), new Vector3(s*0.78f,0.06f,-2.25f),
                             new Vector3(s*(PodOffset.x-0.25f),0.04f,-2.05f), new Vector3(s*(PodOffset.x-0.25f),0.04f,-0.35f), 0.07f);
                AddPanel(mb, new Vector3(s*0.32f,0.42f,-1.95f), new Vector3(s*0.32f,0.42f,-2.78f),
                             new Vector3(s*0.56f,1.02f,-2.90f), new Vector3(s*0.56f,1.02f,-2.48f), 0.04f);
            }
            AddPanel(mb, new Vector3(-0.6f,1.0f,-2.46f), new Vector3(0.6f,1.0f,-2.46f),
                         new Vector3(0.6f,0.98f,-2.88f), new Vector3(-0.6f,0.98f,-2.88f), 0.035f);
            hullMesh = mb.ToMesh("Body");
            // Append has already copied their vertex data, so the temporary loft meshes are no
            // longer needed.
            Object.Destroy(hull); Object.Destroy(spine);

            canopyMesh = Loft("Canopy", new[] {
                new Station(-1.30f,0.20f,0.08f,0.42f), new Station(-1.05f,0.62f,0.34f,0.45f),
                new Station(-0.45f,0.78f,0.46f,0.48f), new Station( 0.25f,0.68f,0.38f,0.44f),
                new Station( 0.80f,0.36f,0.18f,0.36f), new Station( 1.05f,0.04f,0.02f,0.32f) }, 28, 2.2f, 0.2f, true);

            // the pods are carbon shells, capped at the rear wall
            podMesh = Loft("Pod", new[] {
                new Station(PodRearZ,0.66f,0.62f,0), new Station(-2.48f,0.72f,0.68f,0),
                new Station(-2.30f,0.68f,0.64f,0), new Station(-1.20f,0.66f,0.60f,0),
                new Station( 0.20f,0.52f,0.48f,0), new Station( 1.10f,0.30f,0.30f,0), new Station( 1.50f,0.06f,0.06f,0) }, 28, 2.2f, 1f, true);

            // splitter under the nose
            var fin = new MeshBuilder();
            // A flat thin slab under the nose, tapering from 1.10 wide at Z 1.50 to 0.24 at Z
            // 3.25.
            AddPanel(fin, new Vector3(-0.55f,-0.04f,1.50f), new Vector3(-0.12f,-0.04f,3.25f),
                          new Vector3( 0.12f,-0.04f,3.25f), new Vector3( 0.55f,-0.04f,1.50f), 0.03f);
            finMesh = fin.ToMesh("Splitter");

            // engine glow: nozzle rings plus light strips along the hull
            var glow = new MeshBuilder();
            foreach (int s in new[] { -1, 1 })
            {
                // Ring of inner radius 0.20 and outer 0.25 at each pod's nozzle (Z -3.21), facing
                // backwards.
                AddAnnulus(glow, new Vector3(s * PodOffset.x, PodOffset.y, NozzleZ),
                    Vector3.back, 0.20f, 0.25f, 24);
                // rail running along the underside
                glow.AddBox(new Vector3(s*0.62f,-0.06f,-0.2f), Quaternion.identity, new Vector3(0.04f,0.03f,3.8f),1, true);
                // With 11 stations the loop runs i = 1 to 7, so the strips join stations 1 to 8 (Z
                // -2.70 to 2.90). This skips the tail cap ring and the narrowing nose tip.
                for (int i = 1; i < HullStations.Length - 3; i++)
                {
                    var a = HullStations[i];
                    var b = HullStations[i + 1];
                    // Each strip sits 0.004 outside the hull's half-width at the station's centre
                    // height, so it lies just proud of the surface.
                    var p0 = new Vector3(s * (a.Width * 0.5f + 0.004f), a.Y, a.Z);
                    var p1 = new Vector3(s * (b.Width * 0.5f + 0.004f), b.Y, b.Z);
                    // Thickness 0 makes two coincident faces facing opposite ways, giving a 0.032
                    // tall strip visible from either side.
                    AddPanel(glow, p0 - Vector3.up * 0.016f, p0 + Vector3.up * 0.016f,
                        p1 + Vector3.up * 0.016f, p1 - Vector3.up * 0.016f, 0f);
                }
            }
            glow.AddBox(new Vector3(0,0.16f,-2.87f), Quaternion.identity, new Vector3(0.8f,0.05f,0.03f),1, true);
            glowMesh = glow.ToMesh("Glow");
        }

        static void Append(MeshBuilder mb, Mesh mesh)
        {
            // New triangle indices are offset by the existing vertex count so they point at the
            // appended vertices. The source normals and UVs must match its vertex count for the
            // lists to stay aligned.
            int baseIdx = mb.Vertices.Count;
            mb.Vertices.AddRange(mesh.vertices); mb.Normals.AddRange(mesh.normals); mb.UVs.AddRange(mesh.uv);
            foreach (int t in mesh.triangles) mb.Triangles.Add(baseIdx + t);
        }

        static void AddPanel(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float thickness)
        {
            // The face normal comes from the edges a→b and a→d, scaled to half the thickness. Both
            // faces are pushed apart along it.
            var normal = Vector3.Cross(b - a, d - a).normalized * (thickness * 0.5f);
            mb.AddQuad(a + normal, b + normal, c + normal, d + normal, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // The back face lists the points in reverse order, so its winding, and therefore its
            // facing, is opposite the front. This makes the panel a double-sided slab.
            mb.AddQuad(d - normal, c - normal, b - normal, a - normal, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        static void AddAnnulus(MeshBuilder mb, Vector3 center, Vector3 normal, float inner, float outer, int segs)
        {
            // LookRotation maps the local XY circle into the plane perpendicular to normal.
            var rot = Quaternion.LookRotation(normal);
            int baseIdx = mb.Vertices.Count;
            // segs + 1 vertex pairs: the last pair repeats the first position so the U coordinate
            // can run 0 to 1 without wrapping.
            for (int i = 0; i <= segs; i++)
            {
                float a = (float)i / segs * Mathf.PI * 2f;
                var local = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                mb.Vertices.Add(center + rot * (local * inner)); mb.Normals.Add(normal);
                mb.UVs.Add(new Vector2((float)i/segs, 0));
                mb.Vertices.Add(center + rot * (local * outer)); mb.Normals.Add(normal);
                mb.UVs.Add(new Vector2((float)i/segs, 1));
            }
            for (int i = 0; i < segs; i++)
            {
                // Vertex a is inner and b is outer at step i; c and d are the same at step i+1.
                // Each step adds two triangles.
                int a = baseIdx+i*2, b = a+1, c = a+2, d = a+3;
                mb.Triangles.Add(a); mb.Triangles.Add(b); mb.Triangles.Add(c);
                mb.Triangles.Add(b); mb.Triangles.Add(d); mb.Triangles.Add(c);
            }
        }

        static void AddDisc(MeshBuilder mb, Vector3 center, Vector3 normal, float r, int segs)
        {
            var rot = Quaternion.LookRotation(normal);
            // The centre vertex is added first at index b; the segs + 1 rim vertices follow, with
            // the last repeating the first.
            int b = mb.Vertices.Count;
            mb.Vertices.Add(center); mb.Normals.Add(normal); mb.UVs.Add(new Vector2(0.5f,0.5f));
            for (int i = 0; i <= segs; i++)
            {
                float a = (float)i / segs * Mathf.PI * 2f;
                var local = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0);
                mb.Vertices.Add(center + rot * local); mb.Normals.Add(normal);
                mb.UVs.Add(new Vector2(Mathf.Cos(a)*0.5f+0.5f, Mathf.Sin(a)*0.5f+0.5f));
            }
            // A fan from the centre to each pair of neighbouring rim vertices.
            for (int i = 0; i < segs; i++) { mb.Triangles.Add(b); mb.Triangles.Add(b+1+i); mb.Triangles.Add(b+2+i); }
        }

        // superellipse loft: one ring per station (width, height, centre Y),
        // with an optional cap over the first ring
        static Mesh Loft(string name, Station[] st, int ring, float exponent, float bottomScale, bool capStart)
        {
            // Vertices are stored ring by ring, ring + 1 per station. Quads join each ring to the
            // next.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i < st.Length; i++)
            {
                for (int j = 0; j <= ring; j++)
                {
                    float ang = (float)j / ring * Mathf.PI * 2f;
                    float cb = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    // Superellipse: raising |cos| and |sin| to 2/exponent. Exponent 2 gives a
                    // plain ellipse; larger values square the corners. Sign restores the quadrant.
                    float x = Mathf.Sign(cb) * Mathf.Pow(Mathf.Abs(cb), 2f / exponent) * st[i].Width * 0.5f;
                    float y = Mathf.Sign(sn) * Mathf.Pow(Mathf.Abs(sn), 2f / exponent) * st[i].Height * 0.5f;
                    // Only points below the ring centre are scaled, so the top keeps the full
                    // half-height.
                    if (y < 0) y *= bottomScale;
                    v.Add(new Vector3(x, y + st[i].Y, st[i].Z));
                    // U goes around the ring; V runs 0 to 1 from the first station to the last.
                    uv.Add(new Vector2((float)j/ring, (float)i/(st.Length-1)));
                }
            }
            int stride = ring + 1;
            for (int i = 0; i < st.Length - 1; i++)
                for (int j = 0; j < ring; j++)
                {
                    // Vertex a at ring i, step j; b is the next step; c and d are the same two
                    // steps on ring i+1.
                    int a = i*stride+j, b = a+1, c = a+stride, d = c+1;
                    t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c);
                }
            if (capStart)
            {
                int ci = v.Count;
                // The cap is a fan from a new centre vertex at the first station's centre to the
                // first ring's vertices.
                v.Add(new Vector3(0, st[0].Y, st[0].Z)); uv.Add(new Vector2(0.5f,0));
                for (int j = 0; j < ring; j++) { t.Add(ci); t.Add(j+1); t.Add(j); }
            }
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            // Normals are computed from the triangles first, and the seam pairs are averaged
            // afterwards. The order matters: recomputing normals later would undo the weld.
            m.RecalculateNormals();
            WeldSeamNormals(m, stride, st.Length);
            m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        // the first and last vertex of each ring sit on the same spot; averaging
        // their normals keeps the seam from showing
        static void WeldSeamNormals(Mesh mesh, int stride, int rings)
        {
            // Seam vertex indices are r × stride and r × stride + ring. This relies on Loft's
            // vertex layout, and the cap vertex added after the rings is left untouched.
            var n = mesh.normals;
            for (int r = 0; r < rings; r++)
            {
                int seam = r * stride, dup = seam + stride - 1;
                var fixed1 = (n[seam] + n[dup]).normalized;
                n[seam] = fixed1; n[dup] = fixed1;
            }
            mesh.normals = n;
        }
    }
}
