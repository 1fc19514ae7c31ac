using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>A stage just for the driver selection screen.</summary>
    ///
    /// The stage has its own far corner of the world and its own layer, and an
    /// HDRP camera renders it into a RenderTexture that the menu draws.
    public class DriverStage : MonoBehaviour
    {
        /// <summary>
        /// The highest layer Unity has. The stage camera's mask holds only this bit, and the player
        /// camera's mask loses it.
        /// </summary>
        public const int Layer = 31;

        /// <summary>Where the stage sits, far outside the playable area.</summary>
        static readonly Vector3 Place = new Vector3(0f, 400f, 0f);

        WorldMaterials mats;
        Camera cam;
        Transform display;
        HoverCraft craft;
        Material ring;

        // The banner cloth. Its wave is recomputed here every frame from its own
        // rest positions and uploaded without ever reading the mesh back, so the
        // buffers must be dynamic.
        Material backdrop;
        Transform banner;
        Mesh cloth;
        Vector3[] clothRest, clothNow;
        Color[] clothShade;

        // Portrait-oriented banner size and placement.
        const float BannerWidth = 6.4f;
        const float BannerHeight = 8f;
        const float BannerTop = 10.3f;
        const int ClothColumns = 28;
        const int ClothRows = 34;

        Light rim;

        public RenderTexture Texture { get; private set; }

        public static DriverStage Create(WorldMaterials mats)
        {
            var obj = new GameObject("DriverStage");
            obj.transform.position = Place;
            var stage = obj.AddComponent<DriverStage>();
            stage.mats = mats;
            stage.Build();
            return stage;
        }

        void Build()
        {
            display = new GameObject("Display").transform;
            display.SetParent(transform, false);
            // A copy, so the per-driver glow set in Show leaves mats.CraftEngine untouched.
            ring = new Material(mats.CraftEngine) { name = "StageRing" };

            // A dark floor catching the craft's hover glow.
            var floorMat = new Material(mats.CraftPaint) { name = "StageFloor" };
            floorMat.SetColor("_BaseColor", new Color(0.02f, 0.02f, 0.03f));
            Primitive(PrimitiveType.Cylinder, display, new Vector3(0, -0.06f, 0), Quaternion.identity,
                      new Vector3(10f, 0.05f, 10f), floorMat);
            Primitive(PrimitiveType.Cylinder, display, new Vector3(0, -0.09f, 0), Quaternion.identity,
                      new Vector3(10.4f, 0.04f, 10.4f), ring);

            // The banner: the driver's portrait on a cloth.
            backdrop = new Material(Shader.Find("ZalveZo/Particle")) { name = "PortraitBanner", renderQueue = 3000 };
            backdrop.SetFloat("_Intensity", 1.6f);
            backdrop.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            banner = new GameObject("Banner").transform;
            banner.SetParent(transform, false);

            banner.localPosition = new Vector3(-0.1f, BannerTop, -4.5f);
            cloth = Cloth(BannerWidth, BannerHeight);
            banner.gameObject.AddComponent<MeshFilter>().sharedMesh = cloth;
            banner.gameObject.AddComponent<MeshRenderer>().sharedMaterial = backdrop;

            // The stand: a pole that runs well past the edges.
            var metal = new Material(mats.CraftPaint) { name = "BannerStand" };
            metal.SetColor("_BaseColor", new Color(0.62f, 0.64f, 0.7f));
            // A unit cylinder is 2 long, so scaling its height by pole gives 2 * (3.2 + 0.55) =
            // 7.5, with its ends at ±3.75 where the end spheres sit. The 90° turn lays it along x.
            float r = 0.12f, pole = BannerWidth / 2f + 0.55f;
            Primitive(PrimitiveType.Cylinder, banner, new Vector3(0, r, 0), Quaternion.Euler(0, 0, 90),
                      new Vector3(r, pole, r), metal);
            foreach (int side in new[] { -1, 1 })
            {
                Primitive(PrimitiveType.Sphere, banner, new Vector3(side * pole, r, 0), Quaternion.identity,
                          Vector3.one * 0.3f, metal);
            }
            // Rings along the pole.
            for (float x = -2.9f; x <= 2.91f; x += 5.8f / 6f)
            {
                Primitive(PrimitiveType.Sphere, banner, new Vector3(x, 0.05f, 0), Quaternion.identity,
                          Vector3.one * 0.14f, metal);
            }

            // A key light for reflections on the craft paint, plus a rim light.
            // Its colour varies with the driver so the change is noticeable.
            CityBuilder.CreatePointLight(transform, Place + new Vector3(1.5f, 6f, 10f),
                                         new Color(0.9f, 0.92f, 1f), 70000f, 26f);
            rim = CityBuilder.CreatePointLight(transform, Place + new Vector3(2.5f, 3f, -5f),
                                               Color.white, 30000f, 14f);

            // The stage camera: it sees only the stage layer.
            cam = new GameObject("StageCamera").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.transform.localPosition = new Vector3(-0.1f, 3.6f, 21f);
            // LookAt works in world space, so the target adds Place to a stage-local point.
            cam.transform.LookAt(Place + new Vector3(-0.1f, 5.1f, 0f));

            // The banner faces away from the camera, turned a little to one side.
            var toCam = banner.position - cam.transform.position;
            // Flattening the direction keeps the banner upright and turns it only about the
            // vertical axis.
            toCam.y = 0f;
            banner.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(0f, -16f, 0f);
            cam.fieldOfView = 33f;
            cam.cullingMask = 1 << Layer;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 60f;
            var extra = cam.gameObject.AddComponent<HDAdditionalCameraData>();
            extra.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            extra.backgroundColorHDR = new Color(0.02f, 0.008f, 0.04f);
            extra.customRenderingSettings = true;
            foreach (var f in new[] { FrameSettingsField.SSR, FrameSettingsField.SSGI, FrameSettingsField.SSAO, FrameSettingsField.ContactShadows, FrameSettingsField.Volumetrics })
            {
                // HDRP applies a custom frame setting only when its bit in the override mask is
                // set, so both lines are needed to turn these effects off for the stage camera.
                extra.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = true;
                extra.renderingPathCustomFrameSettings.SetEnabled(f, false);
            }

            Texture = new RenderTexture(768, 768, 24, RenderTextureFormat.ARGB32)
                      { name = "DriverStage" };
            cam.targetTexture = Texture;
            // Off until Rendering turns it on, so nothing is drawn into the texture while the menu
            // is not shown.
            cam.enabled = false;
            SetLayer(transform);

            // The stage is also removed from the player camera's mask.
            var main = Camera.main;
            if (main != null) main.cullingMask &= ~(1 << Layer);
        }

        static void Primitive(PrimitiveType type, Transform parent, Vector3 pos,
                              Quaternion rot, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            // Stage props are for show only and must not collide with anything.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.SetLocalPositionAndRotation(pos, rot);
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// The banner cloth: a 29 x 35 grid of 1015 vertices hanging down from
        /// the pole.
        /// </summary>
        Mesh Cloth(float w, float h)
        {
            // (28 + 1) * (34 + 1) = 1015 vertices, one more than the cells in each direction.
            int n = (ClothColumns + 1) * (ClothRows + 1);
            clothRest = new Vector3[n];
            clothNow = new Vector3[n];
            clothShade = new Color[n];
            var uv = new Vector2[n];
            for (int row = 0; row <= ClothRows; row++)
            {
                for (int col = 0; col <= ClothColumns; col++)
                {
                    int i = row * (ClothColumns + 1) + col;
                    float x = col / (float)ClothColumns, y = row / (float)ClothRows;
                    // Centred on x, and hanging from 0 at the pole down to -h. The UV flip puts
                    // the top of the portrait at the pole.
                    clothRest[i] = new Vector3((x - 0.5f) * w, -y * h, 0f);
                    uv[i] = new Vector2(x, 1f - y);
                    clothShade[i] = Color.white;
                }
            }
            // Two triangles per cell: 28 * 34 * 6 = 5712 indices.
            var tris = new int[ClothColumns * ClothRows * 6];
            int t = 0;
            for (int row = 0; row < ClothRows; row++)
            {
                for (int col = 0; col < ClothColumns; col++)
                {
                    int a = row * (ClothColumns + 1) + col, b = a + 1;
                    int c = a + (ClothColumns + 1), d = c + 1;
                    tris[t++] = a; tris[t++] = b; tris[t++] = c;
                    tris[t++] = b; tris[t++] = d; tris[t++] = c;
                }
            }
            var m = new Mesh { name = "BannerCloth" };
            // Vertices and colours are uploaded every frame by Wave.
            m.MarkDynamic();
            m.SetVertices(clothRest);
            m.SetUVs(0, uv);
            m.SetColors(clothShade);
            m.SetTriangles(tris, 0);
            // Bounds are not recomputed while the wave moves, so they are kept
            // generous enough to cover every shape the cloth can take.
            m.bounds = new Bounds(new Vector3(0f, -h / 2f, 0f), new Vector3(w + 2f, h + 1f, 3f));
            return m;
        }

        /// <summary>
        /// Moves the cloth: two crossing waves whose amplitude grows towards the
        /// bottom, so the cloth barely moves at the pole and swings at the tip.
        /// Each vertex is shaded by the slope of the wave.
        /// </summary>
        void Wave(float t)
        {
            for (int i = 0; i < clothRest.Length; i++)
            {
                var p = clothRest[i];
                // Divides by BannerHeight, so it only spans 0 to 1 while Cloth is built with that
                // same height.
                float v = -p.y / BannerHeight;             // 0 at the clamp, 1 at the tip
                float amp = 0.06f + 0.62f * v;
                float along = p.x * 0.9f + t * 2.1f - v * 1.3f;
                float across = p.x * 2.1f - t * 3.1f + v * 2.0f;
                float zNow = amp * (Mathf.Sin(along) + 0.45f * Mathf.Sin(across));
                // The derivative of zNow along p.x: 0.9 and 2.1 are the x factors inside along and
                // across. amp depends only on height, so it stays a plain factor.
                float slope = amp * (0.9f * Mathf.Cos(along) + 0.45f * 2.1f * Mathf.Cos(across));

                clothNow[i] = new Vector3(
                    p.x + 0.14f * v * Mathf.Sin(t * 0.9f),
                    p.y + 0.06f * v * Mathf.Sin(t * 1.5f + p.x),
                    zNow);

                // A flat spot gets 0.86. The clamp keeps the folds between 0.45 and 1.18, and
                // values above 1 brighten the portrait.
                float shade = Mathf.Clamp(0.86f - 0.75f * slope, 0.45f, 1.18f);
                clothShade[i] = new Color(shade, shade, shade, 1f);
            }
            // Normals are never set or recalculated. The light and dark of the folds come only
            // from clothShade.
            cloth.SetVertices(clothNow);
            cloth.SetColors(clothShade);
        }

        static void SetLayer(Transform t)
        {
            foreach (var tr in t.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = Layer;
        }

        public void Show(DriverProfile d, Texture2D portrait)
        {
            var (body, glow) = RaceWorld.Livery(d.Name);
            if (craft != null) Destroy(craft.gameObject);
            craft = CraftFactory.Create(d.Name, body, glow, mats, display,
                                        Array.IndexOf(Drivers.Rivals, d) + 1);
            craft.GetComponent<Rigidbody>().isKinematic = true;    // it must not fall out of the stage
            craft.enabled = false;                                  // the menu drives it, not the race
            CraftFactory.SetChassisLook(craft, d.Chassis);
            craft.transform.SetLocalPositionAndRotation(new Vector3(0.4f, 0.75f, 0.6f),
                                                        Quaternion.Euler(0f, 135f, 0f));
            if (craft.TryGetComponent(out CraftVisuals v)) v.enabled = false;   // keeps its own glow
            // The craft is made after Build tagged the stage, so it has to be moved to the stage
            // layer itself.
            SetLayer(craft.transform);

            ring.SetColor("_EmissiveColor", glow * 1.2f);
            rim.color = glow;
            backdrop.SetTexture("_MainTex", portrait);
        }

        public bool Rendering { set { cam.enabled = value; } }

        void Update()
        {
            // Stays idle while hidden: Rendering is the only switch, and it also stops the cloth
            // upload.
            if (!cam.enabled) return;
            // Unscaled time keeps the turntable and cloth moving while the game's time scale is
            // zero.
            display.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.unscaledTime * 0.35f) * 18f, 0f);
            Wave(Time.unscaledTime);
        }

        void OnDestroy()
        {
            // Frees the texture's GPU memory along with the stage.
            if (Texture != null) Texture.Release();
        }
    }

    /// <summary>The garage screen: chassis, paint and glow, with the craft in full view.</summary>
    public class GarageScreen : MonoBehaviour
    {
        static GarageScreen instance;
        /// <summary>
        /// Stays at the frame Close ran in, so IsOpen still reports true for the rest of that
        /// frame.
        /// </summary>
        static int closedFrame = -1;
        public static bool IsOpen =>
            instance != null && (instance.open || closedFrame == Time.frameCount);

        bool open;
        int openedFrame;
        int row;
        int chassis, paint, glow, livery;
        HoverCraft craft;
        Light key, fill;

        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        readonly MenuMotion motion = new MenuMotion();

        enum Row { Chassis, Paint, Glow, Livery }
        static readonly Row[] Rows = { Row.Chassis, Row.Paint, Row.Glow, Row.Livery };

        GUIStyle heading, label, value, body, small;

        /// <summary>
        /// The most recent screen to wake becomes the one IsOpen reports on.
        /// </summary>
        void Awake() => instance = this;

        public void Open(HoverCraft playerCraft)
        {
            craft = playerCraft;
            // FindIndex gives -1 when the current choice is not in the list, and Max turns that
            // into the first entry. The chassis is matched by reference, and paint and glow by
            // colour.
            chassis = Mathf.Max(0, Array.FindIndex(Garage.Presets, c => ReferenceEquals(c, Garage.CurrentChassis)));
            paint = Mathf.Max(0, Array.FindIndex(Garage.Paints, o => o.Colour == Garage.PaintColour));
            glow  = Mathf.Max(0, Array.FindIndex(Garage.Glows,  o => o.Colour == Garage.GlowColour));
            // Taken as stored. It must already lie inside Garage.Liveries, because Preview and
            // OnGUI index with it directly.
            livery = Garage.LiveryIndex;
            row = 0;
            open = true;
            openedFrame = Time.frameCount;
            motion.Opened();

            // Lights of its own so the change can be seen wherever the craft is.
            var t = craft.transform;
            // Parented to the craft so they follow it. Close destroys them again.
            key = CityBuilder.CreatePointLight(t, t.position + Vector3.up * 4.5f + t.forward * 1.5f,
                                               new Color(1f, 0.97f, 0.92f), 55000f, 14f);
            fill = CityBuilder.CreatePointLight(t, t.position + Vector3.up * 1.5f - t.right * 4f,
                                                new Color(0.85f, 0.9f, 1f), 30000f, 10f);
            Preview();
        }

        void Close()
        {
            open = false;
            motion.Closed();
            closedFrame = Time.frameCount;
            if (key != null) Destroy(key.gameObject);
            if (fill != null) Destroy(fill.gameObject);
            // Restyles from the kept values, so a locked option that was only previewed reverts
            // here.
            CraftFactory.Restyle(craft, Garage.PaintColour, Garage.GlowColour, Garage.LiveryIndex);
        }

        void Preview()
        {
            if (craft == null) return;
            CraftFactory.Restyle(craft, Garage.Paints[paint].Colour, Garage.Glows[glow].Colour, livery);
            CraftFactory.SetChassisLook(craft, Garage.Presets[chassis].Name);
        }

        /// <summary>Remembers the selection; locked options are previewed but not kept.</summary>
        void Keep()
        {
            var g = Garage.Data;
            g.Chassis = Garage.Presets[chassis].Name;
            if (Garage.IsUnlocked(Garage.Paints[paint])) g.Paint = paint;
            if (Garage.IsUnlocked(Garage.Glows[glow]))   g.Glow = glow;
            if (Garage.IsUnlocked(Garage.Liveries[livery])) g.Livery = livery;
            // Nothing is written to disk while RaceManager.RecordsLocked holds, even though
            // Garage.Data has changed.
            if (!RaceManager.RecordsLocked) Progress.Save();
        }

        void Change(int step) => Set(Current + step);

        int Current => Rows[row] switch
        {
            Row.Chassis => chassis, Row.Paint => paint, Row.Glow => glow,
            _ => livery,
        };

        void Set(int index)
        {
            switch (Rows[row])
            {
                case Row.Chassis: chassis = Wrap(index, Garage.Presets.Length); break;
                case Row.Paint:   paint = Wrap(index, Garage.Paints.Length); break;
                case Row.Glow:    glow = Wrap(index, Garage.Glows.Length); break;
                case Row.Livery:  livery = Wrap(index, Garage.Liveries.Length); break;
            }
            MenuSounds.Play(MenuSound.Change);
            Preview();
            // Every step is stored at once rather than on close. Chassis is always kept, while
            // locked paint, glow and livery are not.
            Keep();
        }

        /// <summary>
        /// C# % keeps the sign of the left side, so the extra + n is what makes stepping left wrap:
        /// Wrap(-1, 4) = (-1 + 4) % 4 = 3 and Wrap(5, 4) = 1. n must be above zero.
        /// </summary>
        static int Wrap(int i, int n) => (i % n + n) % n;

        void Update()
        {
            // Skipping the frame the screen opened in keeps the press that opened it from being
            // read again here, since wasPressedThisFrame stays true for that whole frame and Enter
            // and the south button also close the screen.
            if (!open || Time.frameCount == openedFrame) return;
            var k = UnityEngine.InputSystem.Keyboard.current;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            bool up = (k?.upArrowKey.wasPressedThisFrame == true) || (k?.wKey.wasPressedThisFrame == true) || InputPrompts.Up(pad);
            bool down = (k?.downArrowKey.wasPressedThisFrame == true) || (k?.sKey.wasPressedThisFrame == true) || InputPrompts.Down(pad);
            bool left = (k?.leftArrowKey.wasPressedThisFrame == true) || (k?.aKey.wasPressedThisFrame == true) || InputPrompts.Left(pad);
            bool right = (k?.rightArrowKey.wasPressedThisFrame == true) || (k?.dKey.wasPressedThisFrame == true) || InputPrompts.Right(pad);
            bool back = k?.escapeKey.wasPressedThisFrame == true || k?.backspaceKey.wasPressedThisFrame == true
                     || k?.enterKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true
                     || pad?.buttonSouth.wasPressedThisFrame == true;
            // Plays one sound even when both directions arrive in the same frame.
            if (up || down) MenuSounds.Play(MenuSound.Move);
            if (up) row = Wrap(row - 1, Rows.Length);
            if (down) row = Wrap(row + 1, Rows.Length);
            if (left) Change(-1);
            if (right) Change(1);
            if (back) { MenuSounds.Play(MenuSound.Back); Close(); }
        }

        /// <summary>Test entry points, so the picking can be exercised headless.</summary>
        public void TestChange(int rowIndex, int step) { row = rowIndex; Change(step); }

        void EnsureStyles()
        {
            // heading stands for all five styles, which are built on the first OnGUI call.
            if (heading != null) return;
            heading = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 64, alignment = TextAnchor.MiddleLeft });
            label = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 18 });
            value = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 30, alignment = TextAnchor.MiddleLeft });
            body = new GUIStyle { fontSize = 20, wordWrap = true };
            small = new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleLeft };
        }

        void OnGUI()
        {
            // The panel waits for the background behind it to have moved in, and lingers briefly after it closes.
            if (!open && !motion.Drawing) return;
            EnsureStyles();
            // A lower depth draws on top of other OnGUI panels.
            GUI.depth = -8;
            // Laid out at 1080 pixels high so everything keeps its size on any
            // monitor; the screen is scaled up once instead of every rectangle.
            float k = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            var accent = NeonTheme.Primary;
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);

            // The whole backdrop plus its blue rain eases in behind the panel;
            // the panel itself follows once that has half arrived.
            motion.Begin();
            GUI.color = new Color(1f, 1f, 1f, motion.In);
            // 24 strips make 960 units of shade, fading from 0.88 alpha to about 0.04.
            for (int i = 0; i < 24; i++) NeonGui.Box(new Rect(i * 40, 0, 40, 1080), new Color(0.01f, 0f, 0.03f, 0.88f * (1f - i / 24f)));
            // Screen width in layout units, for example 2560 / 1.333 = 1920.
            MenuRain.DrawOnPanel(Screen.width / k);
            motion.BeginPanel();

            const float x = 100f, w = 640f;
            float y = 70f;
            NeonGui.FlickerGlow(new Rect(x, y, w, 90), "GARAGE", heading, accent, 5);
            y += 120f;

            for (int r = 0; r < Rows.Length; r++)
            {
                bool selected = r == row;
                float top = y;
                string name = Rows[r] switch { Row.Chassis => "CHASSIS", Row.Paint => "PAINT", Row.Glow => "GLOW", _ => "LIVERY" };
                var opt = Rows[r] switch
                {
                    Row.Paint => Garage.Paints[paint], Row.Glow => Garage.Glows[glow],
                    Row.Livery => Garage.Liveries[livery], _ => default,
                };
                string shown = Rows[r] == Row.Chassis ? Garage.Presets[chassis].Name : opt.Name;
                bool locked = Rows[r] != Row.Chassis && !Garage.IsUnlocked(opt);

                NeonGui.Text(new Rect(x, y, w, 24), name, label, new Color(Dim.r, Dim.g, Dim.b, selected ? 0.95f : 0.6f));
                y += 26f;

                string text = "<  " + shown + "  >";
                NeonGui.Text(new Rect(x, y, w, 40), text, value, locked ? new Color(Dim.r, Dim.g, Dim.b, 0.5f) : selected ? Color.white : Dim);
                float arrowW = value.CalcSize(new GUIContent(text)).x;
                var leftArwd = new Rect(x - 20, y, 60, 40);
                // Hit areas for the arrows: the left one covers the "<" at the start and the right
                // one ends at the measured text width.
                var rightArwd = new Rect(x + arrowW - 40, y, 60, 40);
                y += 44f;

                int hover = -1;
                if (Rows[r] == Row.Chassis)
                {
                    var def = Garage.Presets[chassis];
                    var st = NeonGui.Derive(body, NeonGui.Readable(20));
                    float bh = st.CalcHeight(new GUIContent(def.Blurb), w);
                    NeonGui.Text(new Rect(x, y, w, bh), def.Blurb, st, Dim);
                    y += bh + 8f;
                    foreach (var (stat, amount) in def.Stats)
                    {
                        NeonGui.Text(new Rect(x, y, 200, 22), stat, NeonGui.Derive(label, 18), new Color(Dim.r, Dim.g, Dim.b, 0.65f));
                        NeonGui.Bar(new Rect(x + 200, y + 7, 300, 8), amount, selected ? accent : new Color(accent.r, accent.g, accent.b, 0.6f));
                        // The bar runs from x + 200 to x + 500, so this tick marks its middle at x
                        // + 350.
                        NeonGui.Box(new Rect(x + 349f, y + 3, 2, 16), new Color(1, 1, 1, 0.35f));
                        y += 26f;
                    }
                }
                else
                {
                    var options = Rows[r] == Row.Glow ? Garage.Glows : Rows[r] == Row.Paint ? Garage.Paints : Garage.Liveries;
                    int current = Rows[r] == Row.Glow ? glow : Rows[r] == Row.Paint ? paint : livery;
                    // The livery has no colour of its own, so it gets no swatches.
                    if (Rows[r] != Row.Livery)
                    {
                        for (int i = 0; i < options.Length; i++)
                        {
                            var cell = new Rect(x + i * 42f, y, 34f, 22f);
                            bool unlocked = Garage.IsUnlocked(options[i]);
                            if (i == current)
                                NeonGui.Box(motion.Glide(new Rect(cell.x - 3, cell.y - 3, cell.width + 6, cell.height + 6),
                                                         Rows[r] == Row.Paint ? 1 : 2), new Color(1, 1, 1, selected ? pulse : 0.6f));
                            var col = options[i].Colour;
                            // Floors near black so a dark swatch still shows against the backdrop.
                            // Locked swatches drop to 0.3 alpha.
                            NeonGui.Box(cell, new Color(Mathf.Max(col.r, 0.05f), Mathf.Max(col.g, 0.05f), Mathf.Max(col.b, 0.06f), unlocked ? 1f : 0.3f));
                            if (!unlocked) NeonGui.Box(new Rect(cell.x + 4, cell.center.y - 1, cell.width - 8, 2), new Color(1, 1, 1, 0.5f));
                            // The hit area is a little larger than the swatch, which makes it
                            // easier to click.
                            if (new Rect(cell.x - 4, cell.y - 5, cell.width + 8, cell.height + 10).Contains(Event.current.mousePosition)) hover = i;
                        }
                        y += 32f;
                    }
                    if (locked)
                        NeonGui.Text(new Rect(x, y, w, 24), "LOCKED   ·   " + Garage.HowToUnlock(opt), NeonGui.Derive(small, 18), NeonTheme.Accent);
                    y += 26f;
                }

                // The mouse moving off the panel must not disturb what it last
                // pointed at, or the arrow keys could not change a row.
                if (!selected && motion.MovedOnto(new Rect(x - 30, top, w + 30, y - top)))
                {
                    row = r; selected = true; MenuSounds.Play(MenuSound.Move);
                }

                if (selected)
                    NeonGui.Box(motion.Glide(new Rect(x - 30, top + 4, 6, y - top - 12), 0), new Color(accent.r, accent.g, accent.b, pulse));

                var mp = Event.current.mousePosition;
                if (Event.current.type == EventType.MouseDown && new Rect(x - 30, top, w + 30, y - top).Contains(mp))
                {
                    if (row != r) MenuSounds.Play(MenuSound.Move);
                    row = r;
                    // Clicking the swatch already chosen calls nothing, so no sound, preview or
                    // save happens.
                    if (hover >= 0) { if (hover != Current) Set(hover); }
                    else if (leftArwd.Contains(mp)) Change(-1);
                    else if (rightArwd.Contains(mp)) Change(1);
                    // Consumes the click so no later GUI code in this pass reacts to it.
                    Event.current.Use();
                }
                y += 22f;
            }

            NeonGui.Text(new Rect(x, 1000, w + 200, 30), InputPrompts.Either("↑ ↓  SELECT   ·   ← →  CHANGE   ·   ESC  DONE", "↑ ↓  SELECT   ·   ← →  CHANGE   ·   " + InputPrompts.Back + "  DONE"),
                         NeonGui.Derive(small, 0, TextAnchor.MiddleLeft), new Color(Dim.r, Dim.g, Dim.b, 0.6f));
            motion.EndPanel();

            if (NeonGui.BackButton("BACK")) { MenuSounds.Play(MenuSound.Back); Close(); }
        }
    }
}
