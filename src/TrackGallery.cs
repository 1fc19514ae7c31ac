/*
 * Shows the tracks of one set as a row of comparison cards and hands the chosen track to a
 * caller-supplied callback. Open stores the callback and starting selection, and builds static
 * outline textures and lengths for every track in Tracks.All. Update reads keyboard and gamepad
 * presses, and OnGUI draws the set tabs and cards and takes mouse hover and clicks. Both move the
 * same selected index, which points into Tracks.All, and both end in Pick, which closes the
 * gallery and then calls back. The static instance and closedFrame let other code ask IsOpen
 * without holding a reference.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// Side-by-side comparison of the tracks in one set. Each card shows a top-down
    /// outline in its world's palette, with format, length, field, surface, how the
    /// track unlocks and the best time on it.
    /// </summary>
    public class TrackGallery : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so IsOpen reports on the most recently awoken gallery.
        /// </summary>
        static TrackGallery instance;

        bool open;
        /// <summary>
        /// An index into Tracks.All, not into the shown set; the set on screen is always the one
        /// this track belongs to.
        /// </summary>
        int selected;
        /// <summary>
        /// Update ignores the frame Open ran in, so a press handled in that same frame, such as the
        /// one that opened the gallery, is not read again as a pick or back.
        /// </summary>
        int openedFrame;
        /// <summary>
        /// May be null; Pick invokes it with a null check.
        /// </summary>
        Action<TrackDef> onPick;

        /// <summary>
        /// Width and height in pixels of each outline texture, so each texture is built from a
        /// 65,536-entry colour array.
        /// </summary>
        const int MapSize = 256;

        // Built lazily, once.
        static Texture2D[] maps;
        /// <summary>
        /// Parallel to maps and to Tracks.All: entry i holds the spline length of Tracks.All[i].
        /// Both are static, so every instance shares one build.
        /// </summary>
        static float[] lengths;

        GUIStyle heading, nameStyle, label, value, wrap, small;

        static readonly Color Dim = new(0.75f, 0.8f, 1f, 0.75f);
        static readonly Color Gold = new(1f, 0.82f, 0.3f);

        /// <summary>
        /// Also true during the frame Close ran, so other menu code polling in that frame still
        /// sees the gallery and does not act on the same Escape or confirm. closedFrame starts at
        /// -1, which never equals a frame count.
        /// </summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);
        static int closedFrame = -1;
        /// <summary>
        /// Drives the fade-in, the gliding highlights and hover detection; its Drawing flag keeps
        /// OnGUI drawing after Close while the panel animates out.
        /// </summary>
        readonly MenuMotion motion = new();
        void Awake() => instance = this;

        public void Open(int index, Action<TrackDef> pick)
        {
            selected = Mathf.Clamp(index, 0, Tracks.All.Length - 1);
            onPick = pick;
            open = true;
            openedFrame = Time.frameCount;
            motion.Opened();
            // OnGUI returns early while maps is null, so the textures must exist before the first
            // draw.
            EnsureMaps();
        }

        void Close()
        {
            open = false;
            motion.Closed();
            closedFrame = Time.frameCount;
        }

        // ---- Static lookups ----

        public static Texture2D Map(TrackDef def)
        {
            EnsureMaps();
            // A def that is not in Tracks.All gives index -1, and the lookup throws
            // IndexOutOfRangeException.
            return maps[Array.IndexOf(Tracks.All, def)];
        }

        public static float Length(TrackDef def)
        {
            EnsureMaps();
            return lengths[Array.IndexOf(Tracks.All, def)];
        }

        /// <summary>
        /// Loop is tested first, so a looped track that is also flagged Drag reads as a circuit.
        /// </summary>
        public static string Format(TrackDef def) => def.Loop
            ? "CIRCUIT  ·  1, 3 OR 5 LAPS"
            : def.Drag ? "DRAG RACE, ONE ON ONE" : "POINT TO POINT";

        /// <summary>
        /// Any theme without its own case, including ones added later to TrackTheme, reads as wet
        /// tarmac.
        /// </summary>
        public static string Surface(TrackDef def) => def.Theme switch
        {
            TrackTheme.River => "RIVER WATER & RAPIDS",
            TrackTheme.Snow => "SNOW  ·  KICKERS",
            TrackTheme.Lake => "SHORE ICE & GLARE ICE",
            TrackTheme.Ridge => "GRANITE & SCREE",
            TrackTheme.Mud => "DEEP MUD",
            TrackTheme.Titan => "HYDROCARBON DUNES",
            TrackTheme.Moon => "REGOLITH  ·  THE LOOP",
            TrackTheme.Mars => "DUST  ·  LAVA TUBE",
            TrackTheme.Ring => "DECK  ·  CORKSCREWS",
            TrackTheme.Asteroid => "CAUSEWAY  ·  CORKSCREW",
            _ => "WET TARMAC",
        };

        /// <summary>
        /// With QualifyingPlaces 3 this reads "TOP 3 AT " followed by the unlocking track's name.
        /// </summary>
        public static string Qualify(TrackDef def) => def.UnlockedBy == null
            ? "OPEN FROM THE START"
            : $"TOP {def.QualifyingPlaces} AT {def.UnlockedBy.Name}";

        // ---- Outlines ----

        static void EnsureMaps()
        {
            // Both arrays are assigned together below, so this one check covers lengths as well.
            if (maps != null) return;

            int n = Tracks.All.Length;
            maps = new Texture2D[n];
            lengths = new float[n];

            for (int i = 0; i < n; i++)
            {
                var def = Tracks.All[i];
                // The spline is only needed for its length and outline and is not kept.
                var spline = def.BuildSpline();
                lengths[i] = spline.Length;
                // Each track is drawn in its world's palette.
                maps[i] = Outline(spline, NeonTheme.PrimaryFor(def.Theme), NeonTheme.AccentFor(def.Theme));
            }
        }

        /// <summary>
        /// The centre line, seen from above.
        /// </summary>
        static Texture2D Outline(TrackSpline track, Color road, Color accent)
        {
            // Bounds in plan — XZ.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            // MapPoint gives a plan position whose y component is treated as Z; these bounds feed
            // the single scale used by ToMap.
            foreach (var f in track.Frames)
            {
                var p = track.MapPoint(f.Position);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }

            // One extent for both axes keeps the aspect ratio. A track 400 wide and 100 deep gets
            // extent 400, and minZ drops by 150 so the shape sits in the middle vertically.
            float extent = Mathf.Max(maxX - minX, maxZ - minZ);
            // Centered, not left-anchored: padding on only the two far sides would
            // leave a shape that hugs the corner it started at.
            minX -= (extent - (maxX - minX)) * 0.5f;
            minZ -= (extent - (maxZ - minZ)) * 0.5f;

            var px = new Color[MapSize * MapSize];

            // Maps plan coordinates to texture UV in 0.1..0.9. A point at minX gives 0.1, which is
            // pixel 25.6; one at minX + extent gives 0.9, which is pixel 230.4.
            Vector2 ToMap(Vector3 p)
            {
                var m = track.MapPoint(p);
                // 10% of the image each side, so corners and kinks sit inside the
                // frame instead of on its edge.
                return new Vector2(
                    0.1f + (m.x - minX) / extent * 0.8f,
                    0.1f + (m.y - minZ) / extent * 0.8f);
            }

            // Anti-aliased disc, composited with max alpha so overlapping strokes don't
            // brighten each other.
            void Stamp(Vector2 uv, float radius, Color c)
            {
                float cx = uv.x * MapSize, cy = uv.y * MapSize;
                // Covers the radius plus one pixel of falloff; radius 2.6 gives span 4, a 9×9
                // block around the centre.
                int span = Mathf.CeilToInt(radius + 1f);
                for (int y = (int)cy - span; y <= (int)cy + span; y++)
                {
                    for (int x = (int)cx - span; x <= (int)cx + span; x++)
                    {
                        // Pixels outside the texture are skipped, so strokes near the border are
                        // clipped rather than wrapped.
                        if (x < 0 || y < 0 || x >= MapSize || y >= MapSize) continue;
                        float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        // Coverage is 1 within radius − 0.5, falls linearly to 0 at radius + 0.5,
                        // and is scaled by the colour's alpha. At radius 2.6 and distance 2.9, k
                        // is 0.2.
                        float k = Mathf.Clamp01(radius + 0.5f - d) * c.a;
                        if (k <= 0f) continue;
                        // The array is filled row by row from the bottom-left, matching SetPixels,
                        // so larger UV y sits higher in the image.
                        ref var p = ref px[y * MapSize + x];
                        // Colour moves toward the opaque stroke colour by k, so repeated stamps
                        // converge on that colour instead of overshooting it.
                        p = Color.Lerp(p, new Color(c.r, c.g, c.b, 1f), k);
                        p.a = Mathf.Max(p.a, k);
                    }
                }
            }

            // A dark under-stroke, so the line reads against the background.
            foreach (var f in track.Frames)
                Stamp(ToMap(f.Position), 6f, new Color(0.02f, 0.01f, 0.05f, 0.9f));

            foreach (var f in track.Frames)
            {
                var uv = ToMap(f.Position);
                // A little heavier than a hairline.
                const float radius = 2.6f;
                switch (f.Zone)
                {
                    // Skyways, bridges, tubes and loops are traced in the world's
                    // accent colour.
                    case TrackZone.Skyway:
                    case TrackZone.Bridge:
                    case TrackZone.Tube:
                    case TrackZone.Loop:
                        Stamp(uv, radius, accent);
                        break;
                    default:
                        Stamp(uv, radius, road);
                        break;
                }
            }

            // Start marker in white. A circuit finishes where it starts, so only point-to-point
            // tracks get a second, gold marker at the far end.
            Stamp(ToMap(track.FrameAt(0f).Position), 5f, Color.white);
            if (!track.Loop) Stamp(ToMap(track.FrameAt(track.Length).Position), 5f, Gold);

            // Created with mipmaps, because the card draws it well below 256 px.
            var tex = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "TrackOutline"
            };
            tex.SetPixels(px);
            // Rebuilds the mipmaps and makes the texture non-readable, so its pixels cannot be
            // read back on the CPU afterwards.
            tex.Apply(true, true);
            return tex;
        }

        void Update()
        {
            // Input is read only while open, and never in the frame Open ran.
            if (!open || Time.frameCount == openedFrame) return;

            var kb = Keyboard.current;
            var pad = Gamepad.current;

            // Either device may be null; the "== true" form counts a missing device as not
            // pressed.
            bool prev = kb?.leftArrowKey.wasPressedThisFrame == true || kb?.aKey.wasPressedThisFrame == true
                        || InputPrompts.Left(pad);
            bool next = kb?.rightArrowKey.wasPressedThisFrame == true || kb?.dKey.wasPressedThisFrame == true
                        || InputPrompts.Right(pad);
            bool pick = kb?.enterKey.wasPressedThisFrame == true || kb?.spaceKey.wasPressedThisFrame == true
                        || pad?.buttonSouth.wasPressedThisFrame == true;
            bool back = kb?.escapeKey.wasPressedThisFrame == true || kb?.backspaceKey.wasPressedThisFrame == true
                        || pad?.buttonEast.wasPressedThisFrame == true;

            // Up and down page between the sets.
            bool setPrev = kb?.upArrowKey.wasPressedThisFrame == true || kb?.wKey.wasPressedThisFrame == true
                           || InputPrompts.Up(pad) || pad?.leftShoulder.wasPressedThisFrame == true;
            bool setNext = kb?.downArrowKey.wasPressedThisFrame == true || kb?.sKey.wasPressedThisFrame == true
                           || kb?.tabKey.wasPressedThisFrame == true
                           || InputPrompts.Down(pad) || pad?.rightShoulder.wasPressedThisFrame == true;

            int n = Tracks.All.Length;
            // One move sound, even when left and right arrive in the same frame.
            if (prev || next) MenuSounds.Play(MenuSound.Move);
            // Wraps across all tracks: with 8 tracks, moving left from 0 gives 7. Stepping past
            // the last card of a set lands in a neighbouring set, and the tabs follow.
            if (prev) selected = (selected - 1 + n) % n;
            if (next) selected = (selected + 1) % n;

            int sets = Tracks.Sets.Length;
            // Taken after left/right is applied, so paging starts from the newly selected track's
            // set.
            int set = Array.IndexOf(Tracks.Sets, Tracks.All[selected].Set);
            if (setPrev) ShowSet(Tracks.Sets[(set - 1 + sets) % sets]);
            // If both page keys arrive in one frame, both use the same starting set, and the later
            // ShowSet wins.
            if (setNext) ShowSet(Tracks.Sets[(set + 1) % sets]);

            // Pick wins over back when both are pressed in the same frame.
            if (pick)
            {
                MenuSounds.Play(MenuSound.Confirm);
                Pick(selected);
            }
            else if (back)
            {
                MenuSounds.Play(MenuSound.Back);
                Close();
            }
        }

        void ShowSet(TrackSet set)
        {
            // Selects the first track of the set; an empty set would throw here.
            selected = Array.IndexOf(Tracks.All, Tracks.InSet(set)[0]);
        }

        // Test hooks.
        public void TestShowSet(TrackSet set) => ShowSet(set);
        /// <summary>
        /// A def that is not in Tracks.All gives -1, and Pick throws after it has already closed.
        /// </summary>
        public void TestPick(TrackDef def) => Pick(Array.IndexOf(Tracks.All, def));

        void Pick(int i)
        {
            // Closes before invoking, so a callback that reopens the gallery is not undone. During
            // this frame IsOpen still reports true through closedFrame.
            Close();
            onPick?.Invoke(Tracks.All[i]);
        }

        void EnsureStyles()
        {
            // The styles are built together, so heading being set means all of them are.
            if (heading != null) return;
            heading = NeonGui.WithDisplayFont(new GUIStyle
                { fontSize = 64, alignment = TextAnchor.MiddleCenter });
            nameStyle = NeonGui.WithDisplayFont(new GUIStyle
                { fontSize = 28, alignment = TextAnchor.MiddleCenter });
            label = new GUIStyle { fontSize = 18, fontStyle = FontStyle.Bold };
            value = new GUIStyle { fontSize = 19 };
            wrap = new GUIStyle { fontSize = 18, wordWrap = true };
            small = new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter };
        }

        void OnGUI()
        {
            // Keeps drawing after Close while motion plays the exit, but never before the outlines
            // exist.
            if ((!open && !motion.Drawing) || maps == null) return;
            EnsureStyles();
            // A lower depth draws over OnGUI output from scripts with higher depth.
            GUI.depth = -8;

            // Layout is in a virtual space 1080 high. At 3840×2160, s is 2 and w is 1920; at
            // 2560×1080, s is 1 and w is 2560.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = Screen.width / s;

            const float top = 180f;
            const float panelH = 790f;
            const float gap = 22f;

            var set = Tracks.All[selected].Set;
            var shown = Tracks.InSet(set);
            int n = shown.Length;

            motion.Begin();

            // Every draw after this fades in with motion.In until GUI.color is changed again.
            GUI.color = new Color(1f, 1f, 1f, motion.In);
            NeonGui.Box(new Rect(0, 0, w, 1080), new Color(0.01f, 0f, 0.03f, 0.88f));
            MenuRain.DrawOnPanel(w);
            // The panel contents sit between BeginPanel and EndPanel; the back button comes after
            // EndPanel.
            motion.BeginPanel();

            NeonGui.FlickerGlow(new Rect(0, 30, w, 90), "COMPARE TRACKS", heading,
                NeonTheme.Primary, 1);

            // One tab per set across the top, centred.
            const float tabGap = 20f;
            const float tabW = 260f;
            // Centres the whole row. Three sets need 3×260 + 2×20 = 820, so at w 1920 the row
            // starts at 550.
            float tabX0 = w * 0.5f - (tabW * Tracks.Sets.Length + tabGap * (Tracks.Sets.Length - 1)) * 0.5f;
            float tabX = tabX0;
            int currentChapter = Array.IndexOf(Tracks.Sets, set);

            // Faint slots for every tab.
            for (int k = 0; k < Tracks.Sets.Length; k++)
                NeonGui.Box(new Rect(tabX0 + k * (tabW + tabGap), top - 62f, tabW, 40f),
                    new Color(1f, 1f, 1f, 0.04f));

            // The highlight glides to the current set's tab.
            var lift = motion.Glide(new Rect(
                tabX0 + currentChapter * (tabW + tabGap), top - 62f, tabW, 40f), 1);
            {
                // Drawn before the tab labels so the labels appear on top; it uses the first track
                // of the shown set for its colour.
                var accent = NeonTheme.PrimaryFor(shown[0].Theme);
                NeonGui.Box(lift, new Color(accent.r * 0.15f, accent.g * 0.15f, accent.b * 0.15f, 0.95f));
                NeonGui.Box(new Rect(lift.x, lift.yMax - 3f, lift.width, 3f), accent);
            }

            foreach (var chapter in Tracks.Sets)
            {
                var r = new Rect(tabX, top - 62f, tabW, 40f);
                bool current = chapter == set;
                var accent = NeonTheme.PrimaryFor(Tracks.InSet(chapter)[0].Theme);

                // Only inactive tabs get the faint underline, because the active one takes its
                // underline from the gliding highlight.
                if (!current)
                    NeonGui.Box(new Rect(r.x, r.yMax - 3f, r.width, 3f),
                        new Color(1f, 1f, 1f, 0.15f));

                string label = $"{Tracks.SetName(chapter)}  ·  {Tracks.InSet(chapter).Length} TRACKS";
                if (current) NeonGui.Glow(r, label, NeonGui.Derive(nameStyle, 20), accent);
                else NeonGui.Text(r, label, NeonGui.Derive(nameStyle, 20), Dim);

                // A click on a tab shows its tracks.
                if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                    // The click is consumed even on the current tab, where it changes nothing.
                    // ShowSet moves selection out of the set captured above, so the card highlight
                    // below is skipped for the rest of this frame.
                    if (!current) ShowSet(chapter);
                }

                tabX += tabW + tabGap;
            }

            // Cards are at most 340 wide, otherwise shrunk to leave 60 each side. With four cards
            // at w 1920, (1920 − 120 − 66) / 4 = 433.5 caps to 340, and x0 becomes 247.
            float cardW = Mathf.Min(340f, (w - 120f - gap * (n - 1)) / n);
            float x0 = (w - (cardW * n + gap * (n - 1))) * 0.5f;

            for (int k = 0; k < n; k++)
            {
                int i = Array.IndexOf(Tracks.All, shown[k]);
                var r = new Rect(x0 + k * (cardW + gap), top, cardW, panelH);
                // Hover moves the selection, and it plays the move sound only when the card was
                // not already selected.
                if (selected != i && motion.MovedOnto(r))
                {
                    selected = i;
                    MenuSounds.Play(MenuSound.Move);
                }

                // Drawn before the click test, so a clicked card still appears this frame.
                DrawCard(r, i);

                // A click on a card is a way to pick it, exactly like Enter.
                if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                    Pick(i);
                }
            }

            // The highlight glides to the selected card.
            int sel = Array.IndexOf(shown, Tracks.All[selected]);
            if (sel >= 0)
            {
                var sr = motion.Glide(new Rect(x0 + sel * (cardW + gap), top, cardW, panelH), 0);
                var c = NeonTheme.PrimaryFor(Tracks.All[selected].Theme);
                // The alpha pulses between 0.1 and 1.0, with a period of 2π/5, about 1.26 seconds
                // of unscaled time.
                var col = new Color(c.r, c.g, c.b,
                    0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f));
                NeonGui.Box(new Rect(sr.x, sr.yMax - 4f, sr.width, 4f), col);
                NeonGui.Box(new Rect(sr.x, sr.y, 3f, sr.height), col);
                NeonGui.Box(new Rect(sr.xMax - 3f, sr.y, 3f, sr.height), col);
            }

            NeonGui.Text(new Rect(0, 1000, w, 30),
                InputPrompts.Either(
                    "← →  CHOOSE   ·   ↑ ↓  CITY / OFF-ROAD / SPACE   ·   ENTER  PICK   ·   ESC  BACK",
                    "← →  CHOOSE   ·   ↑ ↓  CITY / OFF-ROAD / SPACE   ·   " + InputPrompts.Confirm
                        + "  PICK   ·   " + InputPrompts.Back + "  BACK"),
                small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
            motion.EndPanel();

            // Outside the panel bracket; it closes the gallery like Escape.
            if (NeonGui.BackButton()) { MenuSounds.Play(MenuSound.Back); Close(); }
        }

        void DrawCard(Rect card, int i)
        {
            var def = Tracks.All[i];
            var primary = NeonTheme.PrimaryFor(def.Theme);
            var accent = NeonTheme.AccentFor(def.Theme);
            bool on = i == selected;
            // A locked card still shows everything; only its colours and status line change.
            bool unlocked = Progression.IsUnlocked(def);

            // Panel tinted in the track's primary when selected, with its accent
            // stripe along the top.
            NeonGui.Box(card, on
                ? new Color(primary.r * 0.12f, primary.g * 0.12f, primary.b * 0.12f, 0.95f)
                : new Color(0.03f, 0.02f, 0.06f, 0.92f));
            NeonGui.Box(new Rect(card.x, card.y, card.width, 4f), accent);

            float x = card.x + 14f;
            float w = card.width - 28f;
            float y = card.y + 16f;

            // The number within its set.
            var page = Tracks.InSet(def.Set);
            // The position is 1-based within the set, not within Tracks.All.
            NeonGui.Text(new Rect(x, y, w, 22f),
                $"TRACK {Array.IndexOf(page, def) + 1} OF {page.Length}",
                NeonGui.Derive(label, 0, TextAnchor.MiddleCenter), new Color(Dim.r, Dim.g, Dim.b, 0.6f));
            y += 24f;

            // The name of a locked track is drawn at 75% of the primary colour.
            var title = unlocked ? primary : new Color(primary.r * 0.75f, primary.g * 0.75f, primary.b * 0.75f);
            if (on) NeonGui.Glow(new Rect(card.x, y, card.width, 40f), def.Name, nameStyle, title);
            else NeonGui.Text(new Rect(card.x, y, card.width, 40f), def.Name, nameStyle, title);
            y += 42f;

            var locStyle = NeonGui.Derive(wrap, 0, TextAnchor.UpperCenter);
            // Every card reserves two wrapped lines for the location, whatever its length, so the
            // outlines and rows line up across cards.
            float locH = locStyle.CalcHeight(new GUIContent("A\nB"), w);
            NeonGui.Text(new Rect(x, y, w, locH), def.Location, locStyle, Dim);
            y += locH + 6f;

            // The box is 0.62 as tall as it is wide and the texture is square, so ScaleToFit
            // leaves side margins.
            var map = new Rect(x, y, w, w * 0.62f);
            NeonGui.Box(map, new Color(0f, 0f, 0f, 0.35f));
            // Saved and restored so the locked-track fade does not spread to the rows below.
            var prev = GUI.color;
            // Locked tracks still show their outline, just faded.
            GUI.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.55f);
            GUI.DrawTexture(map, maps[i], ScaleMode.ScaleToFit, true);
            GUI.color = prev;
            y += map.height + 10f;

            string dist = NeonGui.FormatDistance(lengths[i]) + (def.Loop ? " A LAP" : "");
            // A record of zero or less counts as none and shows dashes in the dim colour.
            float best = Progress.Record(def);

            Row(ref y, x, w, "FORMAT", Format(def), Color.white);
            Row(ref y, x, w, "LENGTH", dist, Color.white);
            Row(ref y, x, w, "FIELD", $"{RaceWorld.FieldSize(def)} RACERS", Color.white);
            // The colour name is written in the world's own primary.
            Row(ref y, x, w, "NEON", NeonTheme.ColourName(def.Theme), primary);
            Row(ref y, x, w, "SURFACE", Surface(def), Color.white);
            Row(ref y, x, w, "TO QUALIFY", Qualify(def), Color.white);
            Row(ref y, x, w, def.Loop ? "★ BEST LAP" : "★ BEST RUN",
                best > 0f ? NeonGui.FormatTime(best) : "--:--.---", best > 0f ? Gold : Dim);

            // Anchored to the card's bottom edge, independent of how far the rows reached.
            var status = new Rect(card.x, card.yMax - 52f, card.width, 36f);
            if (unlocked)
                NeonGui.Glow(status, Edition.IsDemo ? "FREE IN THE TRIAL" : "UNLOCKED",
                    NeonGui.Derive(nameStyle, 22), primary);
            else
                NeonGui.Text(status, Progression.NeedsFullGame(def) ? "FULL GAME" : "LOCKED",
                    NeonGui.Derive(nameStyle, 22),
                    new Color(Dim.r, Dim.g, Dim.b, 0.55f));
        }

        /// <summary>
        /// Writes a label and its value, then advances y past them.
        /// </summary>
        void Row(ref float y, float x, float w, string name, string text, Color color)
        {
            NeonGui.Text(new Rect(x, y, w, 22f), name, label, new Color(Dim.r, Dim.g, Dim.b, 0.65f));
            float h = wrap.CalcHeight(new GUIContent(text), w);
            // Values taller than 30 use the wrapping style; shorter ones use the larger
            // single-line style, in a box at least 26 high.
            NeonGui.Text(new Rect(x, y + 21f, w, Mathf.Max(26f, h)), text, h > 30f ? wrap : value, color);
            // A value measuring 24 or less advances y by 49, so short rows stay evenly spaced.
            y += 25f + Mathf.Max(24f, h);
        }
    }
}
