using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    // The game's own "sorry, that was a problem; send us the log?" window, drawn in IMGUI so it works on
    // controller as well as mouse. CrashReporter owns the Report; this shows it, lets the player add a note,
    // an email, or tick "always send next time", then tells the CrashReporter what to do with it.
    //
    // Only asked on the title screen, the pause menu, or settings — not mid-run, over a dying moment.
    public sealed class CrashPrompt : MonoBehaviour
    {
        static CrashPrompt instance;
        static int closedFrame = -1; // so the keypress that closed us can't reopen us

        // A player reporting a bug (the Support button) makes a report from the logs already
        // on disk — no crash needed — and it opens here, with the same send/cancel flow.
        CrashReporter.Report logs;
        CrashReporter.Report shown;   // which report is on screen, to re-lay it out when a new one comes along
        string note = ""; // what they were doing when the game stopped
        string contact = ""; // an email, if they'd like an answer
        string result; // once sent/unsent, what it said; the button then closes us
        bool always;
        bool sending;
        string[] preview = new string[0];
        float openedAt; // ignore the button press that opened us, so it doesn't count as a choice
        Vector2 scroll;
        GUIStyle title, body, code, field, label, small;

        public static bool IsOpen => instance != null && (instance.Showing || closedFrame == Time.frameCount);
        public static bool SafeToAsk => TitleScreen.Ready || PauseMenu.Paused || SettingsMenu.Showing;
        static CrashReporter Reporter => CrashReporter.Instance;

        // The report on screen — a bug report made from the Support button, or a crash the reporter's asking about.
        CrashReporter.Report Current => logs ?? Reporter?.Asking;
        bool Showing => Current != null;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        // --- "Send logs": the Support button's way in ---

        public static void OpenSendLogs()
        {
            if (instance == null || Reporter == null || instance.Showing) return;
            try { instance.logs = Reporter.LogsReport(); } catch (Exception) { return; }
        }

        void SetUp(CrashReporter.Report r)
        {
            shown = r;
            note = contact = "";
            result = null;
            always = sending = false;
            scroll = Vector2.zero;
            // The preview, wrapped at 125 characters per row.
            preview = Wrap(CrashReporter.Preview(r), 125);
            openedAt = Time.unscaledTime;
            MenuSounds.Play(MenuSound.Tab);
        }

        void Close()
        {
            logs = null;
            shown = null;
            closedFrame = Time.frameCount;
            GUIUtility.keyboardControl = 0;
        }

        void SendNow()
        {
            if (sending) return;
            MenuSounds.Play(MenuSound.Confirm);
            if (logs == null)
            {
                Reporter.Answer(send: true, note: note, contact: contact, always: always);
                Close();
            }
            else
            {
                sending = true;
                result = "SENDING...";
                Reporter.SendLogs(logs, note: note, contact: contact, done: (ok, id) =>
                {
                    sending = false;
                    result = ok
                        ? "Sent, thank you" + (id > 0 ? $" (report #{id})" : "") + ". We'll be in touch if you left an email address."
                        : "Couldn't send it. The game's log (Player.log) is in " + Shorten(CrashReporter.LogFolder) + "; you can reach us at mivira.com/contact.";
                });
            }
        }

        void DontSend()
        {
            if (sending) return;
            MenuSounds.Play(MenuSound.Back);
            if (logs == null) Reporter.Answer(send: false, note: "", contact: "", always: always);
            Close();
        }

        static string[] Wrap(string text, int width)
        {
            var lines = new List<string>();
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
                for (var s = line; ; s = s.Length <= width ? "" : s.Substring(width))
                {
                    lines.Add(s.Length <= width ? s : s.Substring(0, width));
                    if (s.Length <= width) break;
                }
            return lines.ToArray();
        }

        static string Shorten(string path)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return !string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
                ? "%USERPROFILE%" + path.Substring(home.Length) : path;
        }

        void Update()
        {
            try
            {
                var r = Current;
                if (r == null) return;
                if (!ReferenceEquals(r, shown)) SetUp(r);
                if (Time.unscaledTime - openedAt < 0.25f) return;   // the button that opened us, mostly

                var kb = Keyboard.current;
                var pad = Gamepad.current;
                bool done = result != null && !sending;
                if (kb?.escapeKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true)
                {
                    if (done) Close();   // nothing's going anywhere any more; just get out of the way
                    else DontSend();
                }
                else if (kb?.enterKey.wasPressedThisFrame == true || kb?.numpadEnterKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true)
                {
                    if (done) { MenuSounds.Play(MenuSound.Confirm); Close(); } else SendNow();
                }
                else if (logs == null && pad?.buttonNorth.wasPressedThisFrame == true)
                {
                    always = !always;
                    MenuSounds.Play(MenuSound.Change);
                }
            }
            catch (Exception) { Close(); }
        }

        void OnGUI()
        {
            var r = Current;
            if (r == null || !ReferenceEquals(r, shown)) return;   // it's gone, or closed but not yet swapped on
            try { Draw(r); }
            catch (Exception) { }   // never let a layout hiccup push a throw at the caller
        }

        void Draw(CrashReporter.Report r)
        {
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 34, alignment = TextAnchor.MiddleCenter });
                label = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleLeft });
                small = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 16, alignment = TextAnchor.MiddleCenter });
                body = new GUIStyle(GUI.skin.label) { fontSize = 21, wordWrap = true, alignment = TextAnchor.UpperCenter };
                body.normal.textColor = new Color(0.88f, 0.90f, 1f);
                code = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft, padding = new RectOffset() };
                code.normal.textColor = new Color(0.75f, 0.8f, 1f, 0.9f);
                field = new GUIStyle(GUI.skin.textField) { fontSize = 20, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 6, 6) };
            }
            var primary = NeonTheme.Primary;
            var accent = NeonTheme.Accent;
            var dim = new Color(0.75f, 0.8f, 1f, 0.75f);

            GUI.depth = -40;
            // Draw at 1080 p's height and let the width be whatever the screen's ratio gives.
            float ratio = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(ratio, ratio, 1f));
            float w = Screen.width / ratio;

            bool mouseDown = Event.current.type == EventType.MouseDown;
            NeonGui.Box(new Rect(0, 0, w, 1080), new Color(0.01f, 0f, 0.03f, 0.8f));
            // The same size whether it's a crash the game's just closed or a support question the player asked,
            // so asking for help doesn't look like the game fell over.
            var panel = new Rect(w * 0.5f - 560f, 90f, 1120f, 900f);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.97f));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4f), accent);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4f, panel.width, 4f), primary);

            bool asked = logs != null;
            string head = asked ? "SEND LOGS TO SUPPORT"
                : r.kind == "native" ? "ZALVEZO CLOSED UNEXPECTEDLY" : "ZALVEZO HIT A PROBLEM";
            NeonGui.Glow(new Rect(panel.x, panel.y + 24f, panel.width, 50f), head, title, accent);
            string why = asked
                ? "For a problem that isn't a crash: this sends the game's recent log and your note to MiviRa, so we can look into it."
                : "Sorry about that" + (r.kind == "native" ? " (it was last time you played)" : "") + ". Send us the details so we can fix it? Only what's below goes, to MiviRa's own server.";
            GUI.Label(new Rect(panel.x + 60f, panel.y + 90f, panel.width - 120f, 60f), why, body);

            // what we found in the log, read-only, in a box
            float x = panel.x + 60f, w2 = panel.width - 120f;
            float y = panel.y + 158f;
            NeonGui.Text(new Rect(x, y, w2, 28f), "WHAT WILL BE SENT", label, dim);
            var logBox = new Rect(x, y + 32f, w2, 290f);
            NeonGui.Box(logBox, new Color(1, 1, 1, 0.04f));
            NeonGui.Box(new Rect(logBox.x, logBox.yMax - 2f, logBox.width, 2f), new Color(primary.r, primary.g, primary.b, 0.4f));
            float textW = logBox.width - 30f, row = 19f;
            scroll = GUI.BeginScrollView(logBox, scroll, new Rect(0, 0, textW, Mathf.Max(preview.Length * row + 12f, logBox.height - 4f)));
            int first = Mathf.Max(0, Mathf.FloorToInt(scroll.y / row) - 1);
            int last = Mathf.Min(preview.Length, first + Mathf.CeilToInt(logBox.height / row) + 3);
            for (int i = first; i < last; i++)
                GUI.Label(new Rect(8f, 6f + i * row, textW - 8f, row), preview[i], code);
            GUI.EndScrollView();

            y = logBox.yMax + 22f;
            NeonGui.Text(new Rect(x, y, w2, 28f), "WHAT WERE YOU DOING? (OPTIONAL)", label, dim);
            GUI.SetNextControlName("crashNote");
            note = GUI.TextField(new Rect(x, y + 30f, w2, 40f), note ?? "", 1000, field);
            y += 84f;
            NeonGui.Text(new Rect(x, y, w2, 28f), "YOUR EMAIL, IF YOU'D LIKE AN ANSWER (OPTIONAL)", label, dim);
            contact = GUI.TextField(new Rect(x, y + 30f, w2, 40f), contact ?? "", 200, field);
            y += 88f;

            if (!asked)
            {
                // A click anywhere on the checkbox's row toggles it.
                var boxRow = new Rect(x, y, w2, 34f);
                var cb = new Rect(x, y + 5f, 24f, 24f);
                NeonGui.Box(cb, new Color(primary.r, primary.g, primary.b, always ? 0.9f : 0.15f));
                NeonGui.Text(new Rect(x + 38f, y, w2 - 38f, 34f), "ALWAYS SEND REPORTS AUTOMATICALLY" + InputPrompts.Either("", "   ·   " + InputPrompts.Respawn), label, always ? Color.white : dim);
                if (mouseDown && boxRow.Contains(Event.current.mousePosition))
                {
                    always = !always;
                    MenuSounds.Play(MenuSound.Change);
                    Event.current.Use();
                    mouseDown = false;
                }
            }

            if (result != null)
                GUI.Label(new Rect(x, y - 4f, w2, 50f), result, body);

            float bw = 300f, by = panel.yMax - 120f;
            bool done = result != null && !sending;
            if (done)
            {
                if (NeonGui.SmallButton(new Rect(panel.center.x - bw * 0.5f, by, bw, 50f), "CLOSE", primary))
                { MenuSounds.Play(MenuSound.Confirm); Close(); return; }
            }
            else if (!sending)
            {
                if (NeonGui.SmallButton(new Rect(panel.center.x - bw - 20f, by, bw, 50f), "SEND", primary))
                { SendNow(); return; }
                if (NeonGui.SmallButton(new Rect(panel.center.x + 20f, by, bw, 50f), asked ? "CANCEL" : "DON'T SEND", accent))
                { DontSend(); return; }
            }

            string hints = done
                ? InputPrompts.Either("ENTER  CLOSE", InputPrompts.Confirm + "  CLOSE")
                : InputPrompts.Either("ENTER  SEND   ·   ESC  " + (asked ? "CANCEL" : "DON'T SEND"),
                    InputPrompts.Confirm + "  SEND   ·   " + InputPrompts.Back + "  " + (asked ? "CANCEL" : "DON'T SEND"));
            NeonGui.Text(new Rect(panel.x, panel.yMax - 54f, panel.width, 30f), hints, small, new Color(dim.r, dim.g, dim.b, 0.65f));

            if (Event.current.type == EventType.MouseDown) Event.current.Use();
        }
    }
}
