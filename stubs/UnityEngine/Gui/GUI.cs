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

        internal static int StandInControlId(FocusType focus) => ControlId(focus);

        static bool Inside(Rect r, Event e) => enabled && r.Contains(e.mousePosition);

        static bool ButtonLogic(Rect r, int id)
        {
            Event e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && Inside(r, e)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return r.Contains(e.mousePosition);
            }
            return false;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content.text, style, "label");

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content.text, style, "box");

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ControlId(FocusType.Passive);
            Record(position, content.text, style, "button");
            return ButtonLogic(position, id);
        }

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, new GUIContent(text), skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, new GUIContent(text), style);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ControlId(FocusType.Passive);
            Record(position, content.text, style, "button");
            Event e = Event.current;
            bool down = e != null && e.type == EventType.MouseDown && Inside(position, e);
            ButtonLogic(position, id);
            return down || (GUIUtility.hotControl == id && e != null && e.type == EventType.Repaint);
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = ControlId(FocusType.Passive);
            Record(position, content.text, style, "toggle");
            if (!ButtonLogic(position, id)) return value;
            changed = true;
            return !value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = ControlId(FocusType.Passive);
            Event e = Event.current;
            if (e == null) return value;
            if (e.type == EventType.MouseDown && Inside(position, e)) GUIUtility.hotControl = id;
            else if (GUIUtility.hotControl != id || (e.type != EventType.MouseDrag && e.type != EventType.MouseUp)) return value;
            if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
            float t = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
            float v = leftValue + (rightValue - leftValue) * t;
            e.Use();
            if (v != value) changed = true;
            return v;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => EditText(position, text, maxLength, style, false, '\0');

        public static string TextArea(Rect position, string text) => TextArea(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextArea(position, text, maxLength, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => EditText(position, text, maxLength, style, true, '\0');

        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, -1, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => PasswordField(position, password, maskChar, -1, style);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) =>
            EditText(position, password, maxLength, style, false, maskChar);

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
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image != null) Record(position, "", null, "texture");
            else if (Event.current?.type == EventType.Repaint) Debug.LogWarning("null texture passed to GUI.DrawTexture");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image != null) Record(position, "", null, "texture");
        }

        public static void BeginGroup(Rect position) => PushClip(position, Vector2.zero);
        public static void EndGroup() => PopClip();
        public static void BeginClip(Rect position) => PushClip(position, Vector2.zero);
        public static void EndClip() => PopClip();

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
        public static void EndScrollView(bool handleScrollWheel) => PopClip();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record(clientRect, content.text, style, "window");
            BeginGroup(clientRect);
            try { func(id); }
            finally { EndGroup(); }
            return clientRect;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            if (id == 0) return "";
            foreach (var n in names) if (n.Value == id) return n.Key;
            foreach (var n in lastNames) if (n.Value == id) return n.Key;
            return "";
        }

        public static void FocusControl(string name)
        {
            focusWanted = null;
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
            else if (names.TryGetValue(name, out int id) || lastNames.TryGetValue(name, out id)) GUIUtility.keyboardControl = id;
            else focusWanted = name;
        }
    }
}
