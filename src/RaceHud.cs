/*
 * Draws one seat's race overlay with Unity IMGUI, on a virtual canvas 1080 units tall (720 in
 * split-screen) that is mapped into that seat's viewport. OnGUI builds the panel matrix and hands
 * off to Draw, which lays out the speedo, position and lap, minimap or drag strip, timing panel,
 * standings, countdown and popups, rescaling GUI.matrix per group. Update runs apart from drawing:
 * it records this lap's split times and raises drag launch popups. The popup fields are written by
 * both UpdateLaunchPopup (from Update) and UpdateLapPopup (from Draw) and read by Draw, and the
 * timing panel's bottom edge from one frame sets the top-right scale on the next.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Race overlay, drawn with Unity's IMGUI.
    ///
    /// <para>In split-screen each panel draws only its own seat's information,
    /// translated into that panel and clipped to it, so the two players never
    /// see each other's speed, lap, or time.</para>
    /// </summary>
    public class RaceHud : MonoBehaviour
    {
        /// <summary>
        /// The race whose state is drawn; OnGUI and Update both return early while it is null.
        /// </summary>
        public RaceManager Race;
        /// <summary>
        /// Index passed to Race.Seat; the other player is read as 1 - Seat, so seats are 0 and 1,
        /// and outside split-screen only seat 0 draws.
        /// </summary>
        public int Seat;

        /// <summary>
        /// Split-screen panels are laid out 720 units tall; the full screen
        /// uses 1080.
        /// </summary>
        private const float SplitHeight = 720f;

        /// <summary>
        /// Built lazily by EnsureStyles on the first drawn OnGUI; big doubles as the "already
        /// built" flag.
        /// </summary>
        private GUIStyle big, mid, small, label, center, trackName, trackLine;

        /// <summary>
        /// Smoothed speed shown on the speedo, kept between calls so each call eases toward the
        /// real value.
        /// </summary>
        private float shownSpeed;
        /// <summary>
        /// Built once, on the first non-drag frame, then reused for the rest of the race.
        /// </summary>
        private MiniMap miniMap;

        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.7f);
        /// <summary>
        /// Properties rather than fields, so the theme colours are read again on every use.
        /// </summary>
        private static Color Cyan => NeonTheme.Primary;
        private static Color Magenta => NeonTheme.Accent;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        /// <summary>
        /// Green and red for deltas: Faster when ahead, Slower when behind or for a jump start.
        /// </summary>
        private static readonly Color Faster = new Color(0.35f, 1f, 0.55f);
        private static readonly Color Slower = new Color(1f, 0.35f, 0.35f);

        /// <summary>
        /// Creates every style in one pass; only big is checked, so all seven are built together or
        /// not at all.
        /// </summary>
        private void EnsureStyles()
        {
            if (big != null) return;
            big = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 84, alignment = TextAnchor.LowerRight });
            mid = new GUIStyle { fontSize = 42, fontStyle = FontStyle.Bold };
            small = new GUIStyle { fontSize = 24 };
            label = new GUIStyle { fontSize = 20, fontStyle = FontStyle.Bold };
            center = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 140, alignment = TextAnchor.MiddleCenter });
            trackName = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 28, alignment = TextAnchor.UpperLeft });
            trackLine = new GUIStyle { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
        }

        /// <summary>
        /// Draws nothing on the title or results phase, in photo mode, or when the seat has no
        /// racer.
        /// </summary>
        private void OnGUI()
        {
            if (Race == null || Race.Seat(Seat) == null || Race.Phase == RacePhase.Title ||
                Race.Phase == RacePhase.Finished || PhotoMode.Active) return;

            var split = SplitScreen.Active;
            // Outside split-screen a second HUD instance would draw over the first, so only seat 0
            // draws.
            if (Seat != 0 && !split) return;

            EnsureStyles();

            // u is screen pixels per virtual unit and w the panel width in units; for example a
            // full 2560×1440 screen gives u = 1440/1080 ≈ 1.333 and w = 2560/1.333 = 1920.
            float H = split ? SplitHeight : 1080f;
            var view = split ? SplitScreen.GuiView(Seat) : new Rect(0f, 0f, 1f, 1f);
            float u = Screen.height * view.height / H;
            // Moves the origin to the viewport's corner in pixels, then scales by u, so all later
            // rectangles are in panel units from that corner.
            var screen = Matrix4x4.Translate(new Vector3(view.x * Screen.width, view.y * Screen.height, 0f)) *
                         Matrix4x4.Scale(new Vector3(u, u, 1f));
            GUI.matrix = screen;
            float w = Screen.width * view.width / u;

            var p = Race.Seat(Seat);
            var craft = p.Craft;

            bool two = Race.Player2 != null;
            // With two players, prompt glyphs follow this seat's own pad style; the finally resets
            // it so the other seat's HUD, or other GUI code, does not inherit the style, even if
            // Draw throws.
            InputPrompts.ForStyle = two ? (PadStyle?)InputPrompts.StyleOf(PlayerCraftInput.PadFor(Seat)) : null;
            try { Draw(p, craft, two, split, H, w, screen); }
            finally { InputPrompts.ForStyle = null; }

            // Only the keyboard player gets a clickable pause button.
            if (Seat == 0 && !InputPrompts.UsingPad && !PauseMenu.Paused &&
                (Race.Phase == RacePhase.Countdown || Race.Phase == RacePhase.Racing) &&
                NeonGui.SmallButton(new Rect(30f, H - 76f, 130f, 40f), "II  PAUSE", NeonTheme.Primary))
                PauseMenu.PauseClicked();
        }

        /// <summary>
        /// Draws everything except the pause button, switching GUI.matrix between groups; it ends
        /// on the plain panel matrix.
        /// </summary>
        private void Draw(RacerState p, HoverCraft craft, bool two, bool split, float H, float w, Matrix4x4 screen)
        {
            // Panel matrix plus the HUD size setting, which T uses as its default scale.
            var sc = new HudFrame { screen = screen, hud = GameSettings.Current.HudSize };
            // Scales what follows by s about the anchor (x, y), then moves it by shift in unscaled
            // units: a point (px, py) lands at (x + s·(px − x), y + s·(py − y + shift)), so with
            // no shift the anchor stays put while the rest grows or shrinks around it.
            void T(float x, float y, float shift = 0f, float size = -1f)
            {
                float s = size > 0f ? size : sc.hud;
                GUI.matrix = sc.screen * Matrix4x4.Translate(new Vector3(x, y, 0f)) *
                             Matrix4x4.Scale(new Vector3(s, s, 1f)) *
                             Matrix4x4.Translate(new Vector3(-x, -y + shift, 0f));
            }
            // The speedo is laid out for a 1080-tall canvas; the shift puts y = 1080 at the panel
            // bottom, so in a 720 panel at scale 1 the speedo's y = 880 lands at 520, 200 above
            // the bottom as in full screen.
            T(w, H, shift: H - 1080f, size: -1f);   // back on the 1920×1080 composition in split-screen

            // Speedo, bottom right.
            var settings = GameSettings.Current;
            // Standard factors from metres per second to mph (2.23694) and km/h (3.6).
            float k = settings.UseMph ? 2.23694f : 3.6f;
            // Moves a fifth of the way to the target on each call, and reversing reads 0; from 0
            // toward 100 it shows 20, then 36, then 49. OnGUI runs for more than one event per
            // frame, so the easing speed follows event count and frame rate.
            shownSpeed = Mathf.Lerp(shownSpeed, Mathf.Max(0f, craft.ForwardSpeed) * k, 0.2f);
            NeonGui.Digits(new Rect(w - 520f, 880f, 420f, 110f), Mathf.RoundToInt(shownSpeed).ToString(),
                           big, craft.Boosting ? Magenta : Cyan, true);
            NeonGui.Text(new Rect(w - 95f, 955f, 90f, 30f), settings.UseMph ? "MPH" : "KM/H", label, Dim);

            NeonGui.Bar(new Rect(w - 520f, 1000f, 460f, 14f), craft.BoostEnergy,
                        craft.Boosting ? Magenta : Cyan);
            // While boosting only "BOOST" shows; otherwise the boost button or bound key is added
            // after it.
            NeonGui.Text(new Rect(w - 520f, 1018f, 300f, 30f), craft.Boosting ? "BOOST" : "BOOST  " + (UsesPad ? InputPrompts.Confirm : "[" + settings.KeyLabel(BindAction.Boost) + "]"), label, Dim);

            // Top-left group: anchored at the corner, scaled by the HUD size, no shift.
            T(0f, 0f);

            // Position and lap, top left. Time Trial has no position.
            if (RaceManager.TimeTrial)
                NeonGui.Glow(new Rect(55f, 70f, 400f, 70f), "TIME TRIAL", NeonGui.WithDisplayFont(NeonGui.Derive(mid, 44, align: TextAnchor.UpperLeft)), Magenta);
            else
                NeonGui.Outlined(new Rect(50f, 30f, 300f, 120f),
                                 p.Position + "<size=40>/" + Race.Racers.Count + "</size>",
                                 NeonGui.Derive(big, align: TextAnchor.UpperLeft, rich: true), NeonGui.Legible(Magenta, 0.6f));
            // Lap 0 before the start reads as 1, and a lap past the last after finishing reads as
            // the last.
            int lap = Mathf.Clamp(p.Lap, 1, Race.Laps);
            // Point-to-point tracks have no laps, so they show distance left; negative progress
            // counts as zero.
            string lapText = Race.Track.Loop ? "LAP " + lap + "/" + Race.Laps
                                             : NeonGui.FormatDistance(Race.Track.Length - Mathf.Max(p.Progress, 0f)) + " TO GO";
            // On a point-to-point track, finishing replaces the distance left with "FINISHED".
            if (!Race.Track.Loop && p.Finished) lapText = "FINISHED";
            NeonGui.Text(new Rect(55f, 150f, 400f, 50f), lapText,
                         NeonGui.WithDisplayFont(NeonGui.Derive(mid, 36, fontStyle: FontStyle.Normal)), Color.white);
            // Fraction of the current lap: on a 2000 m track, progress 5300 wraps to 1300 and
            // fills 0.65. A finish forces 1, since a whole number of laps would otherwise wrap
            // back to 0.
            float fill = p.Progress <= 0f
                ? 0f
                : Mathf.Repeat(p.Progress, Race.Track.Length) / Race.Track.Length;
            if (p.Finished) fill = 1f;
            NeonGui.Bar(new Rect(58f, 200f, 300f, 6f), fill, Cyan);

            // Map and timing, top right.
            float s2 = split ? sc.hud : Mathf.Clamp((H - 200f * sc.hud - 12f) / topRightBottom, 1f, sc.hud);
            // s2: in split-screen the plain HUD size; in full screen the top-right stack is shrunk
            // so its bottom (last frame's topRightBottom, first 760) fits above the speedo area,
            // e.g. H 1080, HUD size 1.2: (1080 − 240 − 12)/760 ≈ 1.09. The group is anchored at
            // the panel's top-right corner.
            T(w, 0f, size: s2);
            // Track title and point labels, over the map. In split-screen the
            // viewport is too short for this, so the minimap takes the whole panel.
            float mapTop = split ? 30f : (30f + DrawTrackTitle(w - 40f - 320f, 30f, 320f));
            if (!Race.Def.Drag && miniMap == null)
                miniMap = MiniMap.For(Race.Track, Race.Pads);
            // Drag races show a lane strip of fixed height instead of the 320-unit minimap.
            float stripHeight = Race.Def.Drag ? DragStripHeight : 320f;
            if (Race.Def.Drag)
                DrawDragStrip(new Rect(w - 40f - 320f, mapTop, 320f, stripHeight), p);
            else
                miniMap.Draw(new Rect(w - 40f - 320f, mapTop, 320f, 320f), Race, p);
            // In split-screen the timing panel goes left of the map at the top; in full screen it
            // goes under the map and its bottom edge is kept for the next frame's scale.
            if (split)
                DrawTimingPanel(w - 320f - 14f, p, 30f);
            else
                topRightBottom = DrawTimingPanel(w, p, mapTop + stripHeight + 14f);
            T(0f, 0f);

            // Time Trial has no opponents, so the standings table is skipped.
            if (!RaceManager.TimeTrial)
                DrawStandings(p);

            // Runs on every OnGUI call; once seenLap catches up with the lap, later calls return
            // at once.
            UpdateLapPopup(p);

            // Countdown and lap popup. In split-screen they sit between the
            // standings and the speedo rail, scaled to fit the panel.
            float cx = 0f, cw = w;
            // In split-screen the centre messages are squeezed into the band below the top groups
            // and left of the speedo; otherwise they are only centred vertically on the taller or
            // shorter canvas.
            if (split)
            {
                // 288 is the timing panel's base height, scaled by the HUD size, below the 30-unit
                // top margin.
                float top = 30f + 288f * sc.hud + 10f;    // title + timing panel
                // Shrinks only when less than 400 units remain: with H 720 and HUD size 1, top is
                // 328 and fit is (720 − 328)/400 = 0.98.
                float fit = Mathf.Min(1f, (H - top) / 400f);
                // Places content y = 250 at top and scales it by fit; the countdown and popups are
                // laid out from y 250 down.
                GUI.matrix = sc.screen *
                             Matrix4x4.Translate(new Vector3(0f, top, 0f)) *
                             Matrix4x4.Scale(new Vector3(fit, fit, 1f)) *
                             Matrix4x4.Translate(new Vector3(0f, -250f, 0f));
                // Left edge just past the 470-unit standings column, divided by fit because it is
                // measured inside the fit-scaled space.
                cx = 470f * sc.hud / fit;
                // Never narrower than 200 units, even if the speedo rail leaves less.
                cw = Mathf.Max(200f, (w - 520f * sc.hud) / fit - cx);   // down to the speedo rail
            }
            else GUI.matrix = sc.screen * Matrix4x4.Translate(new Vector3(0f, (H - 1080f) * 0.5f, 0f));

            // Over 3 s "READY"; from 3 to 0.1 s the rounded-up second with its fraction driving
            // the punch; under that "GO!".
            if (Race.Phase == RacePhase.Countdown)
            {
                float t = Race.CountdownRemaining;
                if (t > 3f) DrawCount(cx, cw, "READY", 0f, size: 120);
                else if (t > 0.1f) DrawCount(cx, cw, Mathf.CeilToInt(t).ToString(), t - Mathf.Floor(t), size: 240);
                else DrawCount(cx, cw, "GO!", 0f, size: 220);

                // The controls line shows only during the first part of the countdown.
                if (t > 2.5f)
                {
                    string hint = Race.Def.Drag
                        ? "LAUNCH ON GO   ·   JUMP IT AND YOU'RE HELD " + 1f.ToString("0.0") + " SECOND"
                        : ControlsHint(UsesPad);
                    var hr = split ? new Rect(cx, 600f, cw, 40f) : new Rect(0f, 680f, w, 40f);
                    NeonGui.Text(hr, hint, Fit(NeonGui.Derive(small, align: TextAnchor.MiddleCenter), hint, cw), Dim);
                }
            }
            else if (Race.RaceTime < 1f)
            {
                // "GO!" lingers through the first second of race time.
                DrawCount(cx, cw, "GO!", 0f, size: 220);
            }

            // Wrong-way warning only after 0.8 s of wrong-way driving, so a brief turn does not
            // trigger it.
            if (Race.Phase == RacePhase.Racing && p.WrongWayTimer > 0.8f)
                NeonGui.Glow(new Rect(cx, 360f, cw, 120f), "WRONG WAY",
                             Fit(NeonGui.Derive(center, 80), "WRONG WAY", cw), new Color(1f, 0.2f, 0.2f));

            // The tutorial hint, single player only, centred above the gauges.
            if (!two && Hints.Alpha > 0f && Hints.Text != null)
            {
                // Tutorial box centred on the panel; the box, its magenta top rule and the text
                // all fade with Hints.Alpha.
                var hintBox = new Rect(w * 0.5f - 460f, 770f, 920f, 54f);
                NeonGui.Box(hintBox, new Color(0.01f, 0f, 0.03f, 0.6f * Hints.Alpha));
                NeonGui.Box(new Rect(hintBox.x, hintBox.y, hintBox.width, 2f), new Color(Magenta.r, Magenta.g, Magenta.b, 0.9f * Hints.Alpha));
                NeonGui.Glow(hintBox, Hints.Text, NeonGui.Derive(center, 28), new Color(1f, 1f, 1f, Hints.Alpha));
            }

            // A popup lasts 2.8 s from popupTime and is not cleared after that; a new popup simply
            // overwrites it.
            if (popup != null && Time.time - popupTime < 2.8f)
            {
                float age = Time.time - popupTime;
                // Fades in over the first sixth of a second and out over the last half: at age 0.1
                // alpha is 0.6, and at age 2.5 it is also 0.6.
                float a = Mathf.Clamp01(age * 6f) * Mathf.Clamp01((2.8f - age) * 2f);
                NeonGui.Glow(new Rect(cx, 250f, cw, 90f), popup,
                             Fit(NeonGui.Derive(center, 52, rich: true), popup, cw),
                             new Color(popupColor.r, popupColor.g, popupColor.b, a));
            }

            // Two-finisher clock. Both drivers see the same countdown, so the
            // first finisher is told exactly how much rope they have left.
            if (two && Race.SecondPlayerDeadline >= 0f)
            {
                // Seconds left before the deadline, never below zero; 9.2 s rounds up to "0:10".
                float left = Mathf.Max(0f, Race.SecondPlayerDeadline - Race.RaceTime);
                // Opposite seat, whose name the finished player is shown while waiting.
                var other = Race.Seat(1 - Seat);
                string clock = "0:" + Mathf.CeilToInt(left).ToString("00");
                // A finished driver sees their place (gold for first) and the wait; one still
                // racing sees the deadline.
                if (p.Finished)
                {
                    string place = NeonGui.Ordinal(p.Position) + " PLACE";
                    string wait = "WAITING FOR " + other.Craft.DisplayName.ToUpperInvariant() + "   ·   " + clock;
                    NeonGui.Glow(new Rect(cx, 330f, cw, 140f), place,
                        Fit(NeonGui.Derive(center, 110), place, cw), p.Position == 1 ? Gold : Cyan);
                    NeonGui.Text(new Rect(cx, 480f, cw, 50f), wait,
                        Fit(NeonGui.Derive(center, 34), wait, cw), Dim);
                }
                else
                {
                    // Under 10 s the text pulses between 0.2 and 1 alpha on unscaled time, so it
                    // keeps pulsing even if time scale changes.
                    float pulse = left < 10f ? 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 10f) : 1f;
                    string hurry = "FINISH WITHIN " + clock;
                    NeonGui.Glow(new Rect(cx, 430f, cw, 70f), hurry,
                        Fit(NeonGui.Derive(center, 48), hurry, cw),
                        new Color(Magenta.r, Magenta.g, Magenta.b, pulse));
                }
            }

            // Flash covers the whole unscaled panel, so the matrix goes back to the plain panel
            // transform first.
            GUI.matrix = sc.screen;
            if (p.PadFlash > 0f)
                NeonGui.Box(new Rect(0f, 0f, w, H), new Color(Cyan.r, Cyan.g, Cyan.b, p.PadFlash * 0.08f));
        }

        /// <summary>
        /// In split-screen each gamepad has its own button map, so the tip has
        /// to say which one applies. In single-screen, whatever drives said so.
        /// </summary>
        private bool UsesPad => Race.Player2 == null ? InputPrompts.UsingPad
                                                     : Seat == 1 || PlayerCraftInput.PadFor(Seat) != null;

        /// <summary>
        /// The track's name, and the map's own notes on it, above the
        /// minimap. Returns the height it took.
        /// </summary>
        private float DrawTrackTitle(float x, float y, float width)
        {
            // The name gets its own 36-unit row, shrunk to fit the width.
            string name = Race.Def.Name;
            NeonGui.Glow(new Rect(x, y, width, 36f), name, Fit(trackName, name, width), Cyan);

            // Running height below y, starting under the name row.
            float top = 38f;
            // The map's tagline wins over the track's; each '·' starts a line.
            string text = Race.Def.MapTagline ?? Race.Def.Tagline ?? "";
            // Empty or blank pieces are skipped: "A · B" gives two lines, top ends at 82 and 92 is
            // returned.
            foreach (string raw in text.Split('·'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                NeonGui.Text(new Rect(x, y + top, width, 22f), line, Fit(trackLine, line, width), Dim);
                top += 22f;
            }
            return top + 10f;
        }

        /// <summary>
        /// The style, sized down so the text fits the width.
        /// </summary>
        private static GUIStyle Fit(GUIStyle style, string text, float width)
        {
            // Thin wrapper so local calls stay short.
            return NeonGui.Fit(style, text, width);
        }

        /// <summary>Countdown colours: pink on 3 and 1, cyan otherwise.</summary>
        private static Color CountPink => NeonTheme.BrandPink;
        private static Color CountCyan => NeonTheme.BrandCyan;

        /// <summary>
        /// left is the fraction of the current second still to run; it only sizes the punch.
        /// </summary>
        private void DrawCount(float x, float w, string text, float left, int size)
        {
            // The numeral arrives oversized and settles during the first
            // fifth of each second.
            float punch = Mathf.Clamp01((left - 0.8f) / 0.2f);             // 1.0 → 0.8 into the second
            var style = Fit(NeonGui.Derive(center, Mathf.RoundToInt(size * (1f + 0.35f * punch * punch))), text, w);
            // Colour is chosen by the text itself, so only the numerals "3" and "1" get the pink
            // rim.
            Color rim = text == "3" || text == "1" ? CountPink : CountCyan;
            var r = new Rect(x, 260f, w, 380f);

            // Black copy offset 7 units, drawn first so the glowing text lands on top.
            NeonGui.Text(new Rect(r.x + 7f, r.y + 7f, r.width, r.height), text, style,
                         new Color(0f, 0f, 0f, 0.65f));              // drop shadow
            NeonGui.Glow(r, text, style, rim);
        }

        /// <summary>
        /// The controls, for the start of a race.
        /// </summary>
        private static string ControlsHint(bool pad)
        {
            // Pad glyphs come from InputPrompts, which OnGUI set to this seat's style in
            // two-player races; keys come from the current bindings.
            if (pad)
                return InputPrompts.Triggers + "  THRUST   ·   " + InputPrompts.Stick + "  STEER   ·   " +
                       InputPrompts.Bumpers + "  AIRBRAKES   ·   " + InputPrompts.Confirm + "  BOOST   ·   " +
                       InputPrompts.Respawn + "  RESPAWN   ·   " + InputPrompts.Camera + "  CAMERA";
            var s = GameSettings.Current;
            string K(BindAction a) => s.KeyLabel(a);
            return K(BindAction.Thrust) + "/" + K(BindAction.Brake) + "  THRUST   ·   " + K(BindAction.SteerLeft) + "/" + K(BindAction.SteerRight) + "  STEER   ·   " +
                   K(BindAction.AirbrakeLeft) + "/" + K(BindAction.AirbrakeRight) + "  AIRBRAKES   ·   " + K(BindAction.Boost) + "  BOOST   ·   " +
                   K(BindAction.Respawn) + "  RESPAWN   ·   " + K(BindAction.Camera) + "  CAMERA";
        }

        // Bottom of the top-right stack, and the saved record as the race began.
        private float topRightBottom = 760f;
        /// <summary>
        /// Saved record as the race began, captured by Update on its first pass; -1 means not
        /// captured yet.
        /// </summary>
        private float recordAtStart = -1f;

        // Drag launch popups, each shown once.
        private bool jumpShown;
        /// <summary>
        /// Each flag is set once and never cleared here, so each launch popup appears at most once
        /// per HUD.
        /// </summary>
        private bool reactionShown;

        /// <summary>
        /// Called from Update each frame during a drag race. The else-if allows one popup per
        /// frame; a reaction popup can still follow a jump start on a later frame.
        /// </summary>
        private void UpdateLaunchPopup(RacerState p)
        {
            if (!Race.Def.Drag || Race.Phase != RacePhase.Racing) return;
            if (p.JumpStart && !jumpShown)
            {
                jumpShown = true;
                popup = "JUMP START   <size=32>HELD " + 1f.ToString("0.0") + "s</size>";
                popupColor = Slower;
                popupTime = Time.time;
            }
            else if (p.Reaction >= 0f && !reactionShown)
            {
                reactionShown = true;
                // Launches within 0.15 s count as perfect and turn gold.
                bool perfect = p.Reaction <= 0.15f;
                popup = perfect
                    ? "PERFECT LAUNCH   <size=32>" + p.Reaction.ToString("0.000") + "  +BOOST</size>"
                    : "REACTION   <size=32>" + p.Reaction.ToString("0.000") + "</size>";
                popupColor = perfect ? Gold : Color.white;
                popupTime = Time.time;
            }
        }

        /// <summary>
        /// Delta against the racer's best lap of this race, at the last split
        /// both laps reached. Negative means ahead.
        /// </summary>
        private float LiveDelta(RacerState p)
        {
            // NaN means "no delta": no splits yet, no lap started, or finished.
            if (currentSplits == null || p.Lap < 1 || p.Finished) return float.NaN;

            // Starts at the segment the racer is in and walks back to the latest one both laps
            // reached: progress 2430 on a 2000 m track wraps to 430, segment 8; if best has no
            // time there, segment 7 is tried.
            for (int i = Mathf.FloorToInt(Mathf.Repeat(p.Progress, Race.Track.Length) / SplitSpacing); i >= 0; i--)
                if (!float.IsNaN(currentSplits[i]) && !float.IsNaN(bestSplits[i]))
                    return currentSplits[i] - bestSplits[i];

            return float.NaN;
        }

        /// <summary>
        /// Fixed height of the drag strip, used in place of the minimap's 320.
        /// </summary>
        private const float DragStripHeight = 96f;
        private GUIStyle stripName;
        /// <summary>
        /// Reused every frame instead of being allocated anew, as is stripMeasure.
        /// </summary>
        private readonly List<RacerState> lanes = new List<RacerState>();
        private readonly GUIContent stripMeasure = new GUIContent();

        /// <summary>
        /// Drag's view of the race, in place of the minimap: a lane per racer,
        /// the player's first, with each car's place along the strip.
        /// </summary>
        private void DrawDragStrip(Rect r, RacerState me)
        {
            NeonGui.Box(r, new Color(0.01f, 0f, 0.03f, 0.55f));
            NeonGui.Box(new Rect(r.x, r.y, r.width, 3f), Magenta);
            if (stripName == null)
                stripName = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft });

            // Start and finish x of the lanes; the 22-unit right margin leaves room for the
            // chequered flag.
            float x0 = r.x + 16f, x1 = r.xMax - 22f;
            float len = Race.Track.Length;

            // A chequered line at the finish, and quarter marks before it.
            for (int i = 0; i < 8; i++)
                for (int s = 0; s < 2; s++)
                    NeonGui.Box(new Rect(x1 + s * 6f, r.y + 12f + i * 9.5f, 6f, 9.5f),
                                (i + s) % 2 == 0 ? new Color(1f, 1f, 1f, 0.8f) : new Color(0f, 0f, 0f, 0.6f));
            // Marks at 0, ¼, ½ and ¾ of the strip; the start line (i = 0) is drawn brighter.
            for (int i = 0; i < 4; i++)
                NeonGui.Box(new Rect(Mathf.Lerp(x0, x1, i / 4f), r.y + 12f, 1f, r.height - 22f),
                            new Color(1f, 1f, 1f, i == 0 ? 0.5f : 0.18f));

            // The player is always the first lane; the others follow in Race.Racers order.
            lanes.Clear();
            lanes.Add(me);
            foreach (var racer in Race.Racers) if (racer != me) lanes.Add(racer);
            // Max keeps the division defined with no racers.
            float rowH = (r.height - 22f) / Mathf.Max(1, lanes.Count);
            // Furthest progress among the lanes; each gap is measured back from it.
            float leader = float.MinValue;
            foreach (var racer in lanes) leader = Mathf.Max(leader, racer.Progress);

            for (int i = 0; i < lanes.Count; i++)
            {
                var racer = lanes[i];
                float cy = r.y + 12f + rowH * (i + 0.5f);
                Color accent = racer.Craft.AccentColor;
                NeonGui.Box(new Rect(x0, cy - 1f, x1 - x0, 2f), new Color(accent.r, accent.g, accent.b, 0.35f));

                // Clamped so a car past the finish sits on the line and one before the start sits
                // at it.
                float cx = Mathf.Lerp(x0, x1, Mathf.Clamp01(racer.Progress / len));
                NeonGui.Box(new Rect(cx - 9f, cy - 9f, 18f, 18f), new Color(0f, 0f, 0f, 0.7f));
                NeonGui.Box(new Rect(cx - 7f, cy - 7f, 14f, 14f), racer == me ? Cyan : accent);

                string tag = racer == me ? "YOU" : racer.Craft.DisplayName.ToUpperInvariant();
                float gap = leader - racer.Progress;
                // Leader and finished cars get no gap, nor anyone within a metre.
                if (gap >= 1f && !racer.Finished) tag += "  -" + NeonGui.FormatShortDistance(gap);
                stripMeasure.text = tag;
                // The tag belongs in the lane, between the car and the line. At
                // the finish there is no room that way, so it goes behind the car.
                var size = stripName.CalcSize(stripMeasure);
                // Flips the tag behind the car once it would reach the finish line.
                bool left = cx + 14f + size.x >= x1;
                NeonGui.Text(new Rect(left ? cx - 14f - size.x : cx + 14f, cy - rowH * 0.5f, size.x + 4f, rowH), tag, stripName,
                             racer == me ? Cyan : Color.white);
            }
        }

        /// <summary>
        /// w is the right edge to align to; the panel is 470 wide, 40 in from it, and the return is
        /// its bottom y.
        /// </summary>
        private float DrawTimingPanel(float w, RacerState p, float top)
        {
            float x = w - 470f - 40f, y = top;
            var labelStyle = NeonGui.Derive(label, 18);
            var valueStyle = NeonGui.Derive(small, 22, align: TextAnchor.UpperRight);
            // Only the x, width and height are used; each row supplies its own y.
            var valueRight = new Rect(x + 240f, 0f, 210f, 32f);

            // Label on the left, digits right-aligned in the value column.
            void Row(float ry, string name, string value, Color valueColor, Color nameColor)
            {
                NeonGui.Text(new Rect(x + 20f, ry + 6f, 220f, 26f), name, labelStyle, nameColor);
                NeonGui.Digits(new Rect(valueRight.x, ry, valueRight.width, valueRight.height), value, valueStyle, valueColor);
            }

            // A delta line under the current row, and what it is measured against.
            void DeltaLine(float delta, string against)
            {
                // Fixed just under the first row, at y + 104; -0.42 prints "-0.42 ▼" in green,
                // +0.31 prints "+0.31 ▲" in red.
                bool ahead = delta < 0f;
                var dr = new Rect(valueRight.x, y + 104f, valueRight.width, 26f);
                // The triangle goes after the number: this hud's lines all run
                // label on the left, value on the right.
                NeonGui.Digits(dr,
                    string.Format("{0:+0.00;-0.00} {1}", delta, ahead ? "▼" : "▲"),
                    NeonGui.Derive(valueStyle, 20, fontStyle: FontStyle.Bold),
                    ahead ? Faster : Slower);
                NeonGui.Text(new Rect(x + 20f, y + 106f, 220f, 24f), against, labelStyle,
                             new Color(Dim.r, Dim.g, Dim.b, 0.5f));
            }

            float record = Race.SavedRecord;
            // Single player only, and only once a lap is set: either there was no record (-1 or 0)
            // or the lap beats it by more than half a millisecond, so 62.399 beats 62.400 but
            // 62.400 does not.
            bool newRecord = Race.Player2 == null &&
                             p.BestLap < float.MaxValue && (recordAtStart <= 0f || p.BestLap < recordAtStart - 0.0005f);

            // The panel grows by 26 units to hold the "NEW RECORD!" banner.
            float rowsTop = 288f + (newRecord ? 26f : 0f);
            NeonGui.Box(new Rect(x, y, 470f, rowsTop), new Color(0.01f, 0f, 0.03f, 0.55f));
            NeonGui.Box(new Rect(x, y, 470f, 3f), Cyan);

            NeonGui.Text(new Rect(x + 20f, y + 20f, 160f, 30f), "RACE TIME", labelStyle, Dim);
            NeonGui.Digits(new Rect(x + 150f, y + 12f, 300f, 50f), NeonGui.FormatTime(Race.RaceTime),
                           NeonGui.Derive(mid, 34, align: TextAnchor.UpperRight), Color.white);
            NeonGui.Box(new Rect(x + 16f, y + 64f, 438f, 1f), new Color(1f, 1f, 1f, 0.15f));

            // Point-to-point tracks show distance, average speed and position; loop tracks show
            // lap times.
            if (!Race.Track.Loop)
            {
                float travelled = Mathf.Clamp(p.Progress, 0f, Race.Track.Length);
                Row(y + 74f, "DISTANCE", NeonGui.FormatDistance(travelled) + " / " + NeonGui.FormatDistance(Race.Track.Length), Color.white, Dim);
                // The ghost delta shows only in single player and when Ghosts has one.
                if (Race.Player2 == null && !float.IsNaN(Ghosts.Delta))
                    DeltaLine(Ghosts.Delta, "VS YOUR GHOST");
                // Average is shown after the first second, distance over race time.
                Row(y + 134f, "AVERAGE SPEED", Race.RaceTime > 1f ? NeonGui.FormatSpeed(travelled / Race.RaceTime) : "---", Color.white, Dim);
                if (!RaceManager.TimeTrial)
                    Row(y + 168f, "POSITION", p.Position + " / " + Race.Racers.Count, Cyan, Dim);
            }
            else
            {
                // A lap is running once the countdown has ended or race time has started, a lap is
                // under way and the racer has not finished.
                bool inLap = (Race.Phase != RacePhase.Countdown || Race.RaceTime > 0f) && p.Lap >= 1 && !p.Finished;
                float current = inLap ? Race.RaceTime - p.LapStart : 0f;
                Row(y + 74f, "CURRENT LAP", inLap ? NeonGui.FormatTime(current) : "--:--.---", Color.white, Dim);
                float delta = LiveDelta(p);
                // The ghost delta takes precedence; the best-lap delta shows only when no ghost
                // delta is available.
                if (Race.Player2 == null && !float.IsNaN(Ghosts.Delta)) DeltaLine(Ghosts.Delta, "VS YOUR GHOST");
                else if (!float.IsNaN(delta)) DeltaLine(delta, "VS BEST LAP");

                // A star and green mark a last lap that equals the race's best.
                bool isBest = p.LastLap > 0f && Mathf.Approximately(p.LastLap, p.BestLap);
                Row(y + 134f, "LAST LAP",
                    p.LastLap > 0f ? NeonGui.FormatTime(p.LastLap) + (isBest ? " ★" : "") : "--:--.---",
                    isBest ? Faster : Color.white, Dim);
                Row(y + 168f, "BEST THIS RACE", p.BestLap < float.MaxValue ? NeonGui.FormatTime(p.BestLap) : "--:--.---", Cyan, Dim);
            }

            NeonGui.Box(new Rect(x + 16f, y + 208f, 438f, 1f), new Color(1f, 1f, 1f, 0.15f));
            // The saved record is shown as it is now, not recordAtStart; 0 or less reads as none.
            Row(y + 218f, Race.Track.Loop ? "★ TRACK RECORD" : "★ BEST RUN", record > 0f ? NeonGui.FormatTime(record) : "--:--.---", Gold, Gold);
            NeonGui.Text(new Rect(x + 20f, y + 249f, 430f, 24f),
                         Race.Track.Loop ? "ALL-TIME BEST LAP" : "ALL-TIME BEST, START TO FINISH", labelStyle, new Color(Gold.r, Gold.g, Gold.b, 0.55f));

            if (newRecord)
            {
                // Pulses alpha between 0.1 and 1.
                float t = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 8f);
                NeonGui.Glow(new Rect(x + 20f, y + 270f, 430f, 30f), "NEW RECORD!",
                             NeonGui.Derive(labelStyle, 20), new Color(Gold.r, Gold.g, Gold.b, t));
            }
            // Bottom edge, including the banner when shown.
            return y + rowsTop;
        }

        // Lap times at every SplitSpacing metres: this lap's, and the best
        // lap's of this race. Sized to the track.
        private const float SplitSpacing = 50f;
        /// <summary>
        /// Entry i is time since lap start when the racer first reached the i-th 50 m segment; NaN
        /// marks a segment not reached.
        /// </summary>
        private float[] currentSplits;
        private float[] bestSplits;
        /// <summary>
        /// Lap the current splits belong to; a change means a lap boundary was crossed.
        /// </summary>
        private int splitLap;

        /// <summary>
        /// Works during any phase so splits and popups keep pace, but records splits only while
        /// racing.
        /// </summary>
        private void Update()
        {
            if (Race == null || Race.Seat(Seat) == null || Race.Track == null) return;
            var p = Race.Seat(Seat);

            UpdateLaunchPopup(p);

            // Caught once, before any lap can overwrite the saved record.
            if (recordAtStart < 0f) recordAtStart = Race.SavedRecord;

            // One slot per segment plus one: a 2030 m track gives ceil(40.6) + 1 = 42, while
            // wrapped progress reaches at most index 40.
            int max = Mathf.CeilToInt(Race.Track.Length / SplitSpacing) + 1;
            // Both arrays are allocated on the first pass and then replaced or copied into.
            if (currentSplits == null) { currentSplits = NewSplits(max); bestSplits = NewSplits(max); }

            // The copy must come before currentSplits is replaced, or the finished lap's splits
            // are lost; splitLap ≥ 1 skips the step from lap 0 to lap 1.
            if (p.Lap != splitLap)
            {
                // A lap just finished as the racer's best lap: its splits
                // become the best splits.
                if (splitLap >= 1 && p.LastLap > 0f && Mathf.Approximately(p.LastLap, p.BestLap))
                    System.Array.Copy(currentSplits, bestSplits, max);
                currentSplits = NewSplits(max);
                splitLap = p.Lap;
            }

            // Splits are recorded only on a lap in progress during racing.
            if (Race.Phase != RacePhase.Racing || p.Lap < 1 || p.Finished) return;

            int index = Mathf.FloorToInt(Mathf.Repeat(p.Progress, Race.Track.Length) / SplitSpacing);
            // Only the first arrival in a segment is kept, so driving back over it leaves the time
            // unchanged.
            if (index >= 0 && index < max && float.IsNaN(currentSplits[index]))
                currentSplits[index] = Race.RaceTime - p.LapStart;
        }

        /// <summary>
        /// Arrays start all-NaN, so every segment reads as not reached.
        /// </summary>
        private static float[] NewSplits(int n)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = float.NaN;
            return a;
        }

        private void DrawStandings(RacerState p)
        {
            // Box height grows 30 units per racer, matching the row step.
            NeonGui.Box(new Rect(40f, 222f, 420f, 34 + Race.Racers.Count * 30), new Color(0.01f, 0f, 0.03f, 0.7f));
            NeonGui.Text(new Rect(55f, 226f, 200f, 24f), "POS   RACER", NeonGui.Derive(label, 18), Dim);
            if (Race.Track.Loop) NeonGui.Text(new Rect(282f, 226f, 60f, 24f), "LAP", NeonGui.Derive(label, 18), Dim);
            NeonGui.Text(new Rect(340f, 226f, 100f, 24f), "GAP", NeonGui.Derive(label, 18, align: TextAnchor.UpperRight), Dim);

            // The player's average progress rate, never under 45 m/s, so early gaps are not
            // inflated: 900 m after 10 s gives 90.
            float metresPerSecond = Mathf.Max(45f, Race.RaceTime > 2f ? Mathf.Max(p.Progress, 0f) / Race.RaceTime : 0f);
            float rowY = 254f;

            foreach (var racer in Race.Standings)
            {
                var nameColor = racer == p ? Cyan : Color.white;
                NeonGui.Text(new Rect(55f, rowY, 40f, 28f), racer.Position.ToString(), label, racer == p ? Cyan : Dim);
                NeonGui.Box(new Rect(88f, rowY + 6f, 6f, 16f), racer.Craft.AccentColor);
                NeonGui.Text(new Rect(104f, rowY + 2f, 175f, 28f), racer.Craft.DisplayName.ToUpperInvariant(), NeonGui.Derive(label, 18), nameColor);

                // The lap column shows "FIN" for finished racers and, on loop tracks, the clamped
                // lap.
                if (racer.Finished || Race.Track.Loop)
                    NeonGui.Text(new Rect(282f, rowY + 2f, 60f, 28f), racer.Finished ? "FIN" : Mathf.Clamp(racer.Lap, 1, Race.Laps).ToString(), label, Dim);

                string gap;
                Color gapColor = Dim;
                if (racer == p) gap = "—";
                else if (racer.Finished && p.Finished) gap = (racer.FinishTime - p.FinishTime).ToString("+0.0;-0.0") + "s";
                else
                {
                    // Otherwise the gap is distance converted to seconds at the player's pace: 180
                    // m ahead at 90 m/s is "+2.0s".
                    float seconds = (racer.Progress - p.Progress) / metresPerSecond;
                    // On loop tracks gaps of 99.5 s or more read as a whole lap.
                    gap = Mathf.Abs(seconds) >= 99.5f && Race.Track.Loop ? (seconds > 0f ? "+LAP" : "-LAP") : seconds.ToString("+0.0;-0.0") + "s";
                    // Close gaps within 1.5 s are coloured: red for a racer ahead, green for one
                    // behind.
                    if (Mathf.Abs(seconds) < 1.5f) gapColor = seconds > 0f ? new Color(1f, 0.4f, 0.4f) : new Color(0.4f, 1f, 0.6f);
                }
                NeonGui.Text(new Rect(340f, rowY + 2f, 100f, 28f), gap, NeonGui.Derive(label, 18, align: TextAnchor.UpperRight), gapColor);
                // Rows step 30 units, the same step the box height uses.
                rowY += 30f;
            }
        }

        // Lap popup
        private string popup;
        private Color popupColor;
        private float popupTime;
        /// <summary>
        /// Highest lap already announced; UpdateLapPopup acts only when the racer's lap rises past
        /// it.
        /// </summary>
        private int seenLap;

        /// <summary>
        /// Called from Draw; it shares popup, popupColor and popupTime with UpdateLaunchPopup, and
        /// whichever writes last is shown.
        /// </summary>
        private void UpdateLapPopup(RacerState p)
        {
            if (p.Lap <= seenLap) return;
            // A lap was just completed: seenLap is that lap's number and LastLap its time.
            // Finishing clears the popup; entering the last lap announces "FINAL LAP" with the
            // time; otherwise the lap and time show, marked BEST when it equals the best lap.
            if (seenLap >= 1 && p.LastLap > 0f)
            {
                bool best = Mathf.Approximately(p.LastLap, p.BestLap);
                string text = NeonGui.FormatTime(p.LastLap);
                if (p.Finished) popup = null;
                else if (p.Lap == Race.Laps) { popup = "FINAL LAP   <size=36>" + text + "</size>"; popupColor = Magenta; }
                else { popup = "LAP " + seenLap + "  " + text + (best ? "  <size=32>BEST</size>" : ""); popupColor = best ? new Color(0.4f, 1f, 0.6f) : Color.white; }
                popupTime = Time.time;
            }
            else if (p.Lap == Race.Laps && Race.Laps > 1)
            {
                // Reaching the last lap with no lap time to report still announces it, except on
                // single-lap races.
                popup = "FINAL LAP"; popupColor = Magenta; popupTime = Time.time;
            }
            // Set after the checks, so the branches above read the previous lap number.
            seenLap = p.Lap;
        }

        /// <summary>The panel's transform and the HUD scale.</summary>
        private struct HudFrame { public float hud; public Matrix4x4 screen; }
    }
}
