// Stand-in for Unity's immediate-mode GUI: controls react to the events sent each frame and, on Repaint,
// record their screen rect and text for UnityEngine.StandIn.ScreenText instead of drawing.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class GUI
    {
        public delegate void WindowFunction(int id);

        struct Clip { public Vector2 offset; public Rect screen; }

        static readonly GUISkin defaultSkin = new GUISkin();
        static readonly List<Clip> clips = new List<Clip>();
        static readonly Queue<Event> mouseQueue = new Queue<Event>(), keyQueue = new Queue<Event>();
        static Dictionary<string, int> names = new Dictionary<string, int>(), lastNames = new Dictionary<string, int>();
        static List<ScreenText.Entry> recording;
        static GUISkin _skin;
        static string nextName, focusWanted;
        static int lastId;
        internal static Vector2 StandInMouse;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static GUISkin skin { get => _skin ?? defaultSkin; set => _skin = value; }

        /// <summary>Sends this frame's queued mouse and key events, then Layout and Repaint, to every OnGUI.</summary>
        internal static void StandInRunFrame(Action callAllOnGUI)
        {
            try
            {
                while (mouseQueue.Count > 0) Pass(mouseQueue.Dequeue(), callAllOnGUI);
                while (keyQueue.Count > 0) Pass(keyQueue.Dequeue(), callAllOnGUI);
                Pass(new Event(EventType.Layout, StandInMouse), callAllOnGUI);
                recording = new List<ScreenText.Entry>();
                Pass(new Event(EventType.Repaint, StandInMouse), callAllOnGUI);
                ScreenText.StandInSet(recording);
            }
            finally
            {
                recording = null;
                Event.current = null;
            }
        }

        internal static void StandInQueueMouse(Event e) => mouseQueue.Enqueue(e);
        internal static void StandInQueueKey(Event e) => keyQueue.Enqueue(e);

        static void Pass(Event e, Action callAll)
        {
            if (e.type == EventType.MouseDown || e.type == EventType.MouseUp) StandInMouse = e.screenMouse;
            Event.current = e;
            lastNames = names;
            names = new Dictionary<string, int>();
            lastId = 0;
            StandInBeginOnGUI();
            callAll();
        }

        /// <summary>Resets the per-call GUI state as Unity does before each OnGUI. The player loop may call it before each
        /// behaviour's OnGUI and read GUI.depth after it to order the behaviours (lowest depth first).</summary>
        internal static void StandInBeginOnGUI()
        {
            depth = 0;
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            enabled = true;
            changed = false;
            _skin = null;
            clips.Clear();
            nextName = null;
        }

        // ---- coordinates ----

        static Vector2 Offset => clips.Count > 0 ? clips[clips.Count - 1].offset : Vector2.zero;
        internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + Offset);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        internal static Vector2 Unclip(Vector2 local) => local + Offset;

        static Rect ScreenRect(Rect r)
        {
            Vector2 a = ToScreen(r.min), b = ToScreen(new Vector2(r.xMax, r.y)), c = ToScreen(new Vector2(r.x, r.yMax)), d = ToScreen(r.max);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x, c.x, d.x), Mathf.Min(a.y, b.y, c.y, d.y), Mathf.Max(a.x, b.x, c.x, d.x), Mathf.Max(a.y, b.y, c.y, d.y));
        }

        static void PushClip(Rect position, Vector2 innerOffset)
        {
            Rect s = ScreenRect(position);
            if (clips.Count > 0)
            {
                Rect p = clips[clips.Count - 1].screen;
                s = Rect.MinMaxRect(Mathf.Max(s.xMin, p.xMin), Mathf.Max(s.yMin, p.yMin), Mathf.Min(s.xMax, p.xMax), Mathf.Min(s.yMax, p.yMax));
            }
            clips.Add(new Clip { offset = Offset + position.position + innerOffset, screen = s });
        }

        static void PopClip()
        {
            if (clips.Count == 0) throw new ArgumentException("You are popping more GUIClips than you are pushing. Make sure they are balanced.");
            clips.RemoveAt(clips.Count - 1);
        }

        // ---- recording ----

        static void Record(Rect r, string text, GUIStyle style, string kind)
        {
            if (recording == null) return;
            float alpha = color.a * (style != null ? contentColor.a * style.normal.textColor.a : 1f);
            if (alpha < 0.004f) return;
            Rect s = ScreenRect(r);
            if (clips.Count > 0 && !s.Overlaps(clips[clips.Count - 1].screen)) return;
            if (s.xMax <= 0f || s.yMax <= 0f || s.x >= Screen.width || s.y >= Screen.height) return;
            text = GUIStyle.StripTags(text);
            float scaleX = new Vector2(matrix.m00, matrix.m10).magnitude, scaleY = new Vector2(matrix.m01, matrix.m11).magnitude;
            float textW = s.width, textH = s.height;
            if (style != null && text.Length > 0)
            {
                var content = new GUIContent(text);
                textW = Mathf.Min(s.width, style.CalcSize(content).x * scaleX);
                textH = Mathf.Min(s.height, style.Lines(text, r.width) * style.lineHeight * scaleY);
            }
            int align = style == null ? 4 : (int)style.alignment;
            float rowY = (align / 3) switch { 0 => s.y + textH * 0.5f, 1 => s.center.y, _ => s.yMax - textH * 0.5f };
            float left = (align % 3) switch { 0 => s.x, 1 => s.center.x - textW * 0.5f, _ => s.xMax - textW };
            recording.Add(new ScreenText.Entry { rect = s, text = text, kind = kind, rowY = rowY, left = left, textH = Mathf.Max(1f, textH) });
        }

        // ---- controls ----

        static int ControlId(FocusType focus)
        {
            int id = ++lastId;
            if (nextName != null)
            {
                names[nextName] = id;
                if (focusWanted == nextName) { GUIUtility.keyboardControl = id; focusWanted = null; }
                nextName = null;
            }
            return id;
        }

        static bool Inside(Rect r, Event e) => enabled && r.Contains(e.mousePosition);

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content.text, style, "label");

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => EditText(position, text, maxLength, style, false, '\0');

        /// <summary>A text field at the end of its text: a click focuses it; typed characters and Backspace edit it while focused.</summary>
        static string EditText(Rect position, string text, int maxLength, GUIStyle style, bool multiline, char mask)
        {
            text ??= "";
            int id = ControlId(FocusType.Keyboard);
            Event e = Event.current;
            if (e == null) return text;
            if (e.type == EventType.MouseDown && Inside(position, e)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && enabled)
            {
                string before = text;
                char c = e.character;
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (c == '\n' || c == '\r' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    if (!multiline) return text;
                    if (c != '\0') text += "\n";
                }
                else if (c == '\0' || char.IsControl(c)) return text;
                else text += c;
                if (maxLength >= 0 && text.Length > maxLength && text.Length > before.Length) text = before;
                if (text != before) changed = true;
                e.Use();
            }
            else if (e.type == EventType.Repaint)
                Record(position, mask != '\0' ? new string(mask, text.Length) : text, style, multiline ? "textarea" : "textfield");
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image != null) Record(position, "", null, "texture");
            else if (Event.current?.type == EventType.Repaint) Debug.LogWarning("null texture passed to GUI.DrawTexture");
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>A scroll wheel over the view moves it 20 pixels a notch; the position is kept inside the content.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            PushClip(position, -viewRect.position - scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => PopClip();

        public static void SetNextControlName(string name) => nextName = name;
    }
}
