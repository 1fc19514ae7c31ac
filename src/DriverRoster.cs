using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// The driver lineup you race against — one place to see who they are, what they drive, and
    /// whether you actually beat them. The garage was where you met them; this is where you look
    /// up the record, because on a rivalry game looking them up is part of the rivalry.
    /// </summary>
    public class DriverRoster : MonoBehaviour
    {
        static DriverRoster instance;
        /// <summary>True while the lineup is open, so the renderer knows to draw the driver dais.</summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);
        /// <summary>
        /// Close() stamps this frame so IsOpen still reads true for the rest of the frame the
        /// lineup closes in, and the dais is drawn through that last frame.
        /// </summary>
        static int closedFrame = -1;
        bool open;
        int selected;
        int openedFrame;
        string nemesis;
        float shownAt = -10f;

        readonly Dictionary<string, Texture2D> portraits = new Dictionary<string, Texture2D>();
        /// <summary>Their car, built and lit at last night's palette, turning on a dais behind the panel.</summary>
        DriverStage stage;
        readonly MenuMotion motion = new MenuMotion();

        void Awake() => instance = this;

        public void Open()
        {
            open = true;
            openedFrame = Time.frameCount;
            motion.Opened();
            // The nemesis is read once per opening, so the tag can't move while the lineup is up.
            nemesis = Rivalry.Nemesis;
            // The stage is built lazily and only once world materials exist. Until then the lineup
            // runs without a car, and ShowDriver returns early.
            if (stage == null && RaceWorld.ActiveMaterials != null)
                stage = DriverStage.Create(RaceWorld.ActiveMaterials);
            if (stage != null)
            {
                stage.Rendering = true;
                ShowDriver();
            }
        }

        void Close()
        {
            open = false;
            motion.Closed();
            closedFrame = Time.frameCount;
            if (stage != null) stage.Rendering = false;
        }

        void ShowDriver()
        {
            if (stage == null) return;
            var d = Drivers.Rivals[selected];
            stage.Show(d, Portrait(d));
        }

        /// <summary>Start the look-over fresh — the line settling again and the car swapping.</summary>
        void Select(int i)
        {
            // Picking the current driver again does nothing: no sound, no fresh settle, no car
            // swap.
            if (i == selected) return;
            selected = i;
            shownAt = Time.realtimeSinceStartup;
            MenuSounds.Play(MenuSound.Move);
            ShowDriver();
        }

        /// <summary>Lets tests change who's up without going through the screen.</summary>
        public void TestSelect(int i) => Select(i);

        /// <summary>Each driver's standing figure, drawn once and kept — twelve people, one
        /// programme, and the drawing is the whole cost, so it's paid for once per face shown.</summary>
        Texture2D Portrait(DriverProfile d)
        {
            // The cache is keyed by name, so two profiles sharing a name share one portrait.
            if (portraits.TryGetValue(d.Name, out var t)) return t;
            Color accent = RaceWorld.Livery(d.Name).Item2;
            // The authored artwork, if there is any, is drawn over in the driver's own colour.
            var art = Resources.Load<Texture2D>("Portraits/" + d.Name);
            t = DriverPortrait.Draw(art, accent, StableSeed(d.Name), d.Name);
            // Only the drawn result is kept, so the loaded source is released. The load gives null
            // when there is no artwork.
            if (art != null) Resources.UnloadAsset(art);
            portraits[d.Name] = t;
            return t;
        }

        /// <summary>A seed that doesn't change between runs — string.GetHashCode is randomised per run,
        /// which is exactly what rivals must not be.</summary>
        static int StableSeed(string name)
        {
            int h = 17;
            // Overflow wraps rather than throws in the default unchecked context, and the seed
            // stays deterministic either way. "AB" gives 17 * 31 + 65 = 592, then 592 * 31 + 66 =
            // 18418.
            foreach (char c in name) h = h * 31 + c;
            return h;
        }

        void OnDestroy()
        {
            // The portraits are finished textures kept here so the drawing isn't repeated
            // every frame — the one place that owns them ends them.
            if (stage != null) Destroy(stage.gameObject);
            foreach (var t in portraits.Values)
                if (t.name == "Portrait") Destroy(t);
        }

        void Update()
        {
            // The press that opened the lineup is still "pressed this frame", and Enter and the
            // south button also count as back, so reading input on the opening frame would close
            // it at once.
            if (!open || Time.frameCount == openedFrame) return;
            var kb = Keyboard.current;
            var gp = Gamepad.current;
            // The arrows read the focused entry directly, and one row of four doesn't declare
            // a grid, so the menu's own nav neither turns them nor says which way they go.
            bool left = kb?.leftArrowKey.wasPressedThisFrame == true || kb?.aKey.wasPressedThisFrame == true || InputPrompts.Left(gp);
            bool right = kb?.rightArrowKey.wasPressedThisFrame == true || kb?.dKey.wasPressedThisFrame == true || InputPrompts.Right(gp);
            bool back = kb?.escapeKey.wasPressedThisFrame == true || kb?.backspaceKey.wasPressedThisFrame == true
                      || kb?.enterKey.wasPressedThisFrame == true || gp?.buttonEast.wasPressedThisFrame == true || gp?.buttonSouth.wasPressedThisFrame == true;
            int n = Drivers.Rivals.Length;
            // Adding n - 1 instead of subtracting 1 keeps the value non-negative before the
            // modulo, so with n = 12 and selected 0 this gives 11. Rivals must not be empty, or
            // the modulo divides by zero.
            if (left) Select((selected + n - 1) % n);
            if (right) Select((selected + 1) % n);
            // Back is checked after the moves, so a move and a close in one frame both take
            // effect.
            if (back) { MenuSounds.Play(MenuSound.Back); Close(); }
        }

        GUIStyle heading, nameStyle, label, body, small, score;
        void EnsureStyles()
        {
            if (heading != null) return;
            // The display face inside the bigger sizes — the rest of the menu does the same thing and
            // this page is where it was skipped, so the header read as a different game.
            heading = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 56, alignment = TextAnchor.MiddleCenter });
            nameStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 88, alignment = TextAnchor.MiddleLeft });
            label = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 18 });
            body = new GUIStyle { fontSize = 20, wordWrap = true, alignment = TextAnchor.UpperLeft };
            small = new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            score = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 54, alignment = TextAnchor.MiddleLeft });
        }

        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);

        void OnGUI()
        {
            // The panel is drawn while it's being put up and while it's coming down, so that
            // a person walking back out sees it go rather than seeing it cut.
            if (!open && !motion.Drawing) return;
            EnsureStyles();
            GUI.depth = -8;
            // Everything is laid out on a 1080-tall canvas, and W is the canvas width. 2560x1440
            // gives s = 1.333 and W = 1920, while 3440x1440 gives W = 2580.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
            float W = Screen.width / s;

            var d = Drivers.Rivals[selected];
            var acc = RaceWorld.Livery(d.Name).Item2;
            bool isNemesis = d.Name == nemesis;
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);

            motion.Begin();
            GUI.color = new Color(1, 1, 1, motion.In);
            NeonGui.Box(new Rect(0, 0, W, 1080), new Color(0.01f, 0f, 0.03f, 0.92f));
            MenuRain.DrawOnPanel(W); // the rain falls on the panel, not through it
            motion.BeginPanel();
            NeonGui.FlickerGlow(new Rect(0, 24, W, 70), "THE DRIVERS", heading, NeonTheme.Primary, 3);

            // Their car, wearing their colours, beside the dossier — colour is what the roster
            // is ABOUT, and a word in text isn't the same as the paint.
            // What's shown changes between drivers, so the look-over is given a
            // moment to settle rather than switching in a single frame.
            float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.realtimeSinceStartup - shownAt) / 0.2f));
            // Saved so the settle slide applied below can be undone before the lineup row is
            // drawn.
            var mb = GUI.matrix;
            GUI.color = new Color(1, 1, 1, motion.In * Mathf.Lerp(0.2f, 1f, p));
            GUI.matrix *= Matrix4x4.Translate(new Vector3(20f * (1 - p), 0, 0));
            // At W = 1920, x0 = max(60, 80) = 80 and carS = 1920 - 80 - 60 - 760 - 60 = 960,
            // clamped to 700. F is then 840 and fw is min(900, 1020) = 900.
            float carW = 760f, x0 = Mathf.Max(60f, W * 0.5f - 880f);
            float carS = Mathf.Clamp(W - x0 - 60f - carW - 60f, 420f, 700f);
            var car = new Rect(x0, 120f, carS, carS);
            NeonGui.Box(car, new Color(acc.r * 0.08f, acc.g * 0.08f, acc.b * 0.08f, 0.9f));
            if (stage != null && stage.Texture != null)
                GUI.DrawTexture(new Rect(car.x + 10, car.y + 10, car.width - 20, car.height - 20), stage.Texture, ScaleMode.ScaleToFit, false);
            NeonGui.Box(new Rect(car.x, car.yMax - 4f, car.width, 4f), acc);
            if (isNemesis)
                NeonGui.Glow(new Rect(car.x, car.y + 16f, car.width, 50f), "NEMESIS", NeonGui.Derive(heading, 40), new Color(1f, 0.2f, 0.3f, 0.6f + 0.4f * pulse));

            // Character first, then the two columns, then the footer — in that order, so no
            // line can be laid over one already fitted. The roots and the bio take however
            // tall their text wraps to, and the stats read relative to them at every step after.
            float F = car.xMax + 60f, fw = Mathf.Min(900f, W - F - 60f), fy = 120f;
            NeonGui.Glow(new Rect(F, fy, fw, 100f), d.Name.ToUpperInvariant(), nameStyle, acc);
            fy += 100f;
            NeonGui.Text(new Rect(F, fy, fw, 26f), d.Hometown, NeonGui.Derive(label, 20), Color.white);
            fy += 32f;
            // Their roots and their character — everyone is introduced by how they feel
            // to drive and what they were before.
            var rootsStyle = NeonGui.Derive(body, NeonGui.Readable(19), null, FontStyle.Italic);
            var bioStyle = NeonGui.Derive(body, NeonGui.Readable(20));
            float rootsH = rootsStyle.CalcHeight(new GUIContent(d.Roots), fw);
            NeonGui.Text(new Rect(F, fy, fw, rootsH), d.Roots, rootsStyle, acc);
            fy += rootsH + 14f;
            float bioH = bioStyle.CalcHeight(new GUIContent(d.Bio), fw);
            NeonGui.Text(new Rect(F, fy, fw, bioH), d.Bio, bioStyle, Dim);
            fy += bioH + 26f;

            float statsY = fy;
            foreach (var (name, v) in Drivers.Stats(d))
            {
                NeonGui.Text(new Rect(F, fy, 170, 22), name, label, new Color(Dim.r, Dim.g, Dim.b, 0.7f));
                // The 0.06 floor keeps a zero stat visible as a sliver rather than an empty bar.
                NeonGui.Bar(new Rect(F + 175, fy + 6, 240, 9), Mathf.Max(0.06f, v), acc);
                fy += 30f;
            }
            // Named moves, not a line of percentages. "Pushes the wall" is what traffic is
            // explained with; the signature move and the weakness are the rest of that —
            // what they're best at, and what squeezing them actually squeezes.
            float moveX = F + 460f, moveW = fw - 460f;
            NeonGui.Text(new Rect(moveX, statsY, moveW, 20), "SIGNATURE", label, new Color(Dim.r, Dim.g, Dim.b, 0.7f));
            NeonGui.Text(new Rect(moveX, statsY + 24f, moveW, 50), d.Signature, NeonGui.Derive(body, 18), acc);
            NeonGui.Text(new Rect(moveX, statsY + 80f, moveW, 20), "WEAKNESS", label, new Color(Dim.r, Dim.g, Dim.b, 0.7f));
            NeonGui.Text(new Rect(moveX, statsY + 104f, moveW, 50), d.Weakness, NeonGui.Derive(body, 18), Dim);
            fy += 24f;

            // Head to head.
            var rec = Rivalry.For(d.Name);
            NeonGui.Box(new Rect(F - 20, fy, fw + 20, 1), new Color(1f, 1f, 1f, 0.12f));
            fy += 14f;
            NeonGui.Text(new Rect(F, fy, fw, 20), "HEAD TO HEAD", label, new Color(Dim.r, Dim.g, Dim.b, 0.7f));
            fy += 22f;
            if (rec.Wins + rec.Losses == 0)
            {
                NeonGui.Text(new Rect(F, fy, fw, 60), "NO RACES AGAINST THEM YET", NeonGui.Derive(label, 26), Dim);
            }
            else
            {
                // Fitted to the column rather than clipped — this figure has to be whole.
                string line = $"YOU {rec.Wins}  –  {rec.Losses} {d.Name.ToUpperInvariant()}";
                // Fitted against the MEASURED width — a character estimate gets one wide name wrong.
                var fit = score;
                float w = score.CalcSize(new GUIContent(line)).x;
                // The size scales by the overflow ratio and rounds down, so the line never ends up
                // wider than the column. A 1000-wide line in 900 takes 54 down to floor(48.6) =
                // 48.
                if (w > fw) fit = NeonGui.Derive(score, Mathf.FloorToInt(score.fontSize * fw / w));
                NeonGui.Glow(new Rect(F, fy, fw, 64), line, fit,
                    rec.Wins > rec.Losses ? NeonTheme.Primary : rec.Wins < rec.Losses ? acc : Color.white);
            }
            fy += 74f;
            // Capped so the pip row never shows more than five, however many wins there are.
            int earned = Mathf.Min(rec.Wins, 5);
            if (earned >= 5)
                NeonGui.Glow(new Rect(F, fy, fw, 30), $"{d.Name.ToUpperInvariant()}'S PAINT AND GLOW ARE YOURS IN THE GARAGE", NeonGui.Derive(label, 19), acc);
            else
            {
                NeonGui.Text(new Rect(F, fy, fw, 26), $"BEAT {d.Name.ToUpperInvariant()} {5} TIMES TO EARN THEIR COLOURS FOR YOUR GARAGE", label, Dim);
                fy += 30f;
                for (int i = 0; i < 5; i++)
                    NeonGui.Box(new Rect(F + i * 52, fy, 44, 12), i < earned ? acc : new Color(1, 1, 1, 0.1f));
            }
            // Restores the matrix from before the slide, so the lineup and prompts sit still while
            // the dossier settles.
            GUI.matrix = mb;
            GUI.color = new Color(1, 1, 1, motion.In);

            // The lineup.
            int n = Drivers.Rivals.Length;
            float cardW = 220f, gap = 16f;
            // The row is centred. With 4 cards the span is 4 * 220 + 3 * 16 = 928, so x = (1920 -
            // 928) / 2 = 496 at W = 1920.
            float x = (W - (cardW * n + gap * (n - 1))) * 0.5f;
            float y = 900f;
            for (int i = 0; i < n; i++)
            {
                var dr = Drivers.Rivals[i];
                var drAcc = RaceWorld.Livery(dr.Name).Item2;
                var r = new Rect(x + i * (cardW + gap), y, cardW, 70f);
                NeonGui.Box(r, new Color(1, 1, 1, 0.04f));
                NeonGui.Box(new Rect(r.x, r.yMax - 4f, r.width, 4f), new Color(drAcc.r, drAcc.g, drAcc.b, 0.5f));
            }
            // The focus box is drawn between the two loops, over the card backgrounds but under
            // the names.
            var foc = motion.Glide(new Rect(x + selected * (cardW + gap), y, cardW, 70f), 0);
            NeonGui.Box(foc, new Color(acc.r * 0.18f, acc.g * 0.18f, acc.b * 0.18f, 0.95f));
            NeonGui.Box(new Rect(foc.x, foc.yMax - 4f, foc.width, 4f), new Color(acc.r, acc.g, acc.b, pulse));
            for (int i = 0; i < n; i++)
            {
                var dr = Drivers.Rivals[i];
                var c = RaceWorld.Livery(dr.Name).Item2;
                var r = new Rect(x + i * (cardW + gap), y, cardW, 70f);
                bool sel = i == selected;
                var nameR = new Rect(r.x, r.y + 4, r.width, 40f);
                if (sel) NeonGui.Glow(nameR, dr.Name.ToUpperInvariant(), NeonGui.Derive(heading, 24), c);
                else NeonGui.Text(nameR, dr.Name.ToUpperInvariant(), NeonGui.Derive(heading, 24), new Color(c.r, c.g, c.b, 0.75f));
                var r2 = Rivalry.For(dr.Name);
                string rec2 = dr.Name == nemesis ? "NEMESIS" : r2.Wins + r2.Losses > 0 ? $"{r2.Wins} – {r2.Losses}" : "";
                NeonGui.Text(new Rect(r.x, r.y + 39, r.width, 24), rec2, small, dr.Name == nemesis ? new Color(1f, 0.3f, 0.35f) : Dim);
                if (UnityEngine.Event.current.type == EventType.MouseDown && r.Contains(UnityEngine.Event.current.mousePosition))
                {
                    Select(i);
                    // Consuming the click keeps other GUI drawn after this from also acting on it.
                    UnityEngine.Event.current.Use();
                }
            }
            // Prompts name what the device shows, and say both when both are live.
            NeonGui.Text(new Rect(0, 1010, W, 30), InputPrompts.Either("← →  CHOOSE   ·   ESC  BACK", "← →  CHOOSE   ·   " + InputPrompts.Back + "  BACK"), small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
            motion.EndPanel();
            if (NeonGui.BackButton("BACK")) { MenuSounds.Play(MenuSound.Back); Close(); }
        }

    }
}
