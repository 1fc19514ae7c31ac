/*
 * Draws the replay menu and handles its input. Open loads a fresh list from ReplayLibrary and
 * resets the cursor. Update reads keyboard and gamepad presses, and OnGUI draws the rows and
 * handles hover, clicks and the scroll wheel. Both paths change the shared selected index and top,
 * the first visible row of a window of Shown rows; Update re-clamps top every frame so the
 * selection stays inside that window. Deleting takes two presses, and Watch hands the chosen entry
 * to ReplayLibrary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    // The pick-a-replay-to-watch menu.
    public class ReplayBrowser : MonoBehaviour
    {
        /// <summary>
        /// Number of rows visible at once; the panel height, the scroll window and the counter all
        /// derive from it.
        /// </summary>
        const int Shown = 9;

        /// <summary>
        /// Set in Awake, so the static IsOpen reads whichever instance woke last.
        /// </summary>
        static ReplayBrowser instance;
        /// <summary>
        /// Also true for the rest of the frame in which Close ran, so a check made later that frame
        /// still sees the menu as open.
        /// </summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);
        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        static int closedFrame = -1;

        bool open;
        int selected, top;
        /// <summary>
        /// Update ignores the frame in which Open ran, so the press that opened the menu is not
        /// also acted on inside it.
        /// </summary>
        int openedFrame;
        /// <summary>
        /// -10 means disarmed: with unscaledTime counting from 0, now minus -10 is always more than
        /// 3.
        /// </summary>
        float deleteArmedAt = -10f;          // delete asks twice; the second press has to come within three seconds
        /// <summary>
        /// Error text shown until the next Open clears it.
        /// </summary>
        string note;
        List<ReplayLibrary.Entry> entries = new List<ReplayLibrary.Entry>();
        readonly MenuMotion motion = new MenuMotion();
        GUIStyle heading, name, value, small;

        void Awake() => instance = this;

        public void Open()
        {
            entries = ReplayLibrary.List();
            selected = top = 0;
            note = null;
            open = true;
            openedFrame = Time.frameCount;
            motion.Opened();
        }

        void Close()
        {
            open = false;
            motion.Closed();
            closedFrame = Time.frameCount;
        }

        void Update()
        {
            // The Time.frameCount check is what uses openedFrame to skip the opening frame.
            if (!open || Time.frameCount == openedFrame) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool up = kb?.upArrowKey.wasPressedThisFrame == true || kb?.wKey.wasPressedThisFrame == true || InputPrompts.Up(pad);
            bool down = kb?.downArrowKey.wasPressedThisFrame == true || kb?.sKey.wasPressedThisFrame == true || InputPrompts.Down(pad);
            bool watch = kb?.enterKey.wasPressedThisFrame == true || kb?.spaceKey.wasPressedThisFrame == true || (pad?.buttonSouth.wasPressedThisFrame ?? false);
            bool del = kb?.deleteKey.wasPressedThisFrame == true || (pad?.buttonWest.wasPressedThisFrame ?? false);
            // Back is handled before the empty-list check, so it works even with no replays.
            if (kb?.escapeKey.wasPressedThisFrame == true || kb?.backspaceKey.wasPressedThisFrame == true || (pad?.buttonEast.wasPressedThisFrame ?? false))
            { MenuSounds.Play(MenuSound.Back); Close(); return; }
            if (entries.Count == 0) return;

            if (up || down)
            {
                // Up adds Count - 1, which is -1 modulo Count. With 5 entries and selected 0, up
                // gives (0 + 4) % 5 = 4, wrapping to the bottom.
                selected = (selected + (down ? 1 : entries.Count - 1)) % entries.Count;
                // Any cursor move disarms a pending delete.
                deleteArmedAt = -10f;
                MenuSounds.Play(MenuSound.Move);
            }
            if (watch) Watch(selected);
            if (del) Delete(selected);
            // Keeps selected within the Shown rows starting at top. With selected 12 and top 0,
            // Clamp(0, 4, 12) gives 4, so rows 4 to 12 show.
            top = Mathf.Clamp(top, selected - Shown + 1, selected);
        }

        void Watch(int i)
        {
            MenuSounds.Play(MenuSound.Start);
            // The start sound plays before the result is known; the note appears only when
            // ReplayLibrary.Watch returns false.
            if (!ReplayLibrary.Watch(entries[i]))
            {
                note = "THAT REPLAY COULDN'T BE READ";
                MenuSounds.Play(MenuSound.Denied);
            }
        }

        void Delete(int i)
        {
            var victim = entries[i];
            // The first press arms and returns. If it was armed at 10.0 and pressed again at 12.5,
            // 2.5 is not over 3, so the delete goes ahead; at 13.5 it would only re-arm.
            if (Time.unscaledTime - deleteArmedAt > 3f) { deleteArmedAt = Time.unscaledTime; MenuSounds.Play(MenuSound.Change); return; }
            ReplayLibrary.Delete(victim);
            MenuSounds.Play(MenuSound.Back);
            deleteArmedAt = -10f;
            // The list is reloaded and selected pulled back into range; top is re-clamped at the
            // end of the next Update.
            entries = ReplayLibrary.List();
            selected = Mathf.Clamp(selected, 0, Mathf.Max(0, entries.Count - 1));
        }

        /// <summary>
        /// A negative time is the unfinished marker from ReplayInfo and shows as dashes.
        /// </summary>
        static string Clock(float s) => s < 0 ? "--:--.---" : NeonGui.FormatTime(s);

        void OnGUI()
        {
            // Keeps drawing after Close while motion.Drawing is true.
            if (!open && !motion.Drawing) return;
            if (heading == null) heading = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 56, alignment = TextAnchor.MiddleCenter });
            if (name == null) name = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 28, alignment = TextAnchor.MiddleLeft });
            if (value == null) value = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 20, alignment = TextAnchor.MiddleLeft });
            if (small == null) small = new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter };

            GUI.depth = -8;
            // Everything is laid out for a 1080-high screen and scaled. At 2560 by 1440, sc is
            // 1.333 and the virtual width w is 1920.
            float sc = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(sc, sc, 1f));
            float w = Screen.width / sc;
            Color p = NeonTheme.Primary;
            // Swings between 0.1 and 1.0 for the highlight bar's alpha.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);

            motion.Begin();
            GUI.color = new Color(1f, 1f, 1f, motion.In);
            NeonGui.Box(new Rect(0, 0, w, 1080), new Color(0.01f, 0f, 0.03f, 0.9f));
            MenuRain.DrawOnPanel(w);
            motion.BeginPanel();

            NeonGui.FlickerGlow(new Rect(0, 40, w, 80), "REPLAYS", heading, p, 6);

            // Rows sit 82 apart, so the panel is 82 × 9 + 22 = 760 high, centred on a 1280 width.
            Rect panel = new Rect(w * 0.5f - 640, 150, 1280, 82 * Shown + 22);
            if (entries.Count == 0)
            {
                NeonGui.Text(new Rect(0, 420, w, 40), "NO REPLAYS YET", NeonGui.Derive(name, align: TextAnchor.MiddleCenter), Dim);
                NeonGui.Text(new Rect(0, 470, w, 30), "FINISH A RACE AND ITS REPLAY IS KEPT HERE  ·  SAVE ONE FROM ITS REPLAY TO KEEP IT FOR GOOD", small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
            }
            // Hover runs before the highlight is drawn, so a row the pointer moves onto is
            // highlighted in the same pass; the already selected row is skipped.
            for (int row = 0; row < Shown && top + row < entries.Count; row++)
            {
                if (top + row == selected) continue;
                if (motion.MovedOnto(new Rect(panel.x, panel.y + row * 82, panel.width, 74)))
                { selected = top + row; deleteArmedAt = -10f; MenuSounds.Play(MenuSound.Move); }
            }
            if (entries.Count > 0)
            {
                Color sc0 = NeonTheme.PrimaryFor(entries[selected].Info.Def.Theme);
                // The highlight's target is the selected row's slot relative to top.
                Rect sr = motion.Glide(new Rect(panel.x, panel.y + (selected - top) * 82, panel.width, 74), 0);
                NeonGui.Box(sr, new Color(sc0.r * 0.14f, sc0.g * 0.14f, sc0.b * 0.14f, 0.95f));
                NeonGui.Box(new Rect(sr.x, sr.y, 5, sr.height), new Color(sc0.r, sc0.g, sc0.b, pulse));
            }
            for (int row = 0; row < Shown && top + row < entries.Count; row++)
            {
                int i = top + row;
                var entry = entries[i];
                var info = entry.Info;
                var def = info.Def;
                Color track = NeonTheme.PrimaryFor(def.Theme);
                bool sel = i == selected;
                Rect rect = new Rect(panel.x, panel.y + row * 82, panel.width, 74);

                if (!sel)
                {
                    NeonGui.Box(rect, new Color(1f, 1f, 1f, 0.03f));
                    NeonGui.Box(new Rect(rect.x, rect.y, 5, rect.height), new Color(track.r, track.g, track.b, 0.5f));
                }

                Rect title = new Rect(rect.x + 30, rect.y + 4, 520, 40);
                if (sel) NeonGui.Glow(title, def.Name, name, track);
                else NeonGui.Text(title, def.Name, name, track);

                // Loop tracks show a lap count, with "S" dropped for one lap; other tracks show
                // their race kind.
                string field = def.Loop ? $"{info.Laps} LAP{(info.Laps == 1 ? "" : "S")}" : def.Drag ? "DRAG RACE" : "POINT TO POINT";
                NeonGui.Text(new Rect(rect.x + 30, rect.y + 42, 520, 26), $"{info.When:MMM d, yyyy  h:mm tt}".ToUpperInvariant() + "   ·   " + field, NeonGui.Derive(value, 18), Dim);

                if (entry.IsLast) NeonGui.Text(new Rect(rect.x + 560, rect.y + 4, 200, 40), "LAST RACE", NeonGui.Derive(value, 18), NeonTheme.Accent);

                // A field of one is a time trial, so no placing is shown; a first place is drawn
                // in gold.
                if (info.Field == 1) NeonGui.Text(new Rect(rect.x + 700, rect.y, 170, rect.height), "TIME TRIAL", NeonGui.Derive(value, 20), Dim);
                else NeonGui.Text(new Rect(rect.x + 700, rect.y, 170, rect.height), $"{NeonGui.Ordinal(info.Place)} OF {info.Field}", value, info.Place == 1 ? new Color(1f, 0.82f, 0.3f) : Color.white);
                NeonGui.Text(new Rect(rect.x + 870, rect.y, 170, rect.height), Clock(info.PlayerTime), value, Color.white);

                Event e = Event.current;
                if (sel)
                {
                    bool armed = Time.unscaledTime - deleteArmedAt < 3f;
                    // After Watch the row's remaining input is skipped with continue.
                    if (NeonGui.SmallButton(new Rect(rect.xMax - 250, rect.y + 15, 110, 44), "WATCH", track)) { Watch(i); continue; }
                    // break stops the loop because Delete may have replaced entries, leaving i and
                    // later rows pointing at a different list.
                    if (NeonGui.SmallButton(new Rect(rect.xMax - 130, rect.y + 15, 110, 44), armed ? "SURE?" : "DELETE", new Color(1f, 0.3f, 0.35f))) { Delete(i); break; }
                }
                // A click on the selected row watches it, and a click on any other row only
                // selects it; Use stops the click from reaching other controls.
                if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
                {
                    e.Use();
                    if (sel) Watch(i);
                    else { selected = i; deleteArmedAt = -10f; MenuSounds.Play(MenuSound.Move); }
                }
            }
            // One step per wheel event whatever the delta size, clamped at both ends instead of
            // wrapping as the arrow keys do.
            if (Event.current.type == EventType.ScrollWheel && entries.Count > 0)
            {
                int step = Event.current.delta.y > 0 ? 1 : -1;
                selected = Mathf.Clamp(selected + step, 0, entries.Count - 1);
                top = Mathf.Clamp(top, selected - Shown + 1, selected);
                deleteArmedAt = -10f;
                MenuSounds.Play(MenuSound.Move);
                Event.current.Use();
            }

            // The position counter appears only when the list is longer than the window.
            if (entries.Count > Shown)
                NeonGui.Text(new Rect(0, panel.y + 82 * Shown, w, 26), $"{selected + 1} OF {entries.Count}", small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));

            if (note != null)
                NeonGui.Glow(new Rect(0f, 940, w, 30), note, NeonGui.Derive(value, align: TextAnchor.MiddleCenter), new Color(1f, 0.3f, 0.35f));
            // Either picks between the keyboard and gamepad wording.
            NeonGui.Text(new Rect(0, 1000, w, 30), InputPrompts.Either(
                "↑ ↓  CHOOSE   ·   ENTER  WATCH   ·   DEL  DELETE   ·   ESC  BACK",
                $"↑ ↓  CHOOSE   ·   {InputPrompts.Confirm}  WATCH   ·   {InputPrompts.Camera}  DELETE   ·   {InputPrompts.Back}  BACK"), small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));

            motion.EndPanel();

            if (NeonGui.BackButton("BACK"))
            {
                MenuSounds.Play(MenuSound.Back);
                Close();
            }
        }

        /// <summary>
        /// Count and TestWatch let outside code read the list size and start a replay without going
        /// through input.
        /// </summary>
        public int Count => entries.Count;
        public void TestWatch(int i) => Watch(i);
    }
}
