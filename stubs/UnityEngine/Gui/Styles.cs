// Stand-in for Unity's IMGUI styles: GUIStyle, GUISkin, GUIContent, Font, RectOffset and their enums. No drawing.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Keyboard = 1 }

    /// <summary>A font asset: only its name is kept (text is measured from the font size).</summary>
    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public partial class GUIContent
    {
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
    }

    /// <summary>A text style; sizes come from the font size and the text's length:
    /// width = longest line's characters × fontSize × 0.55, height = lines × fontSize × 1.2, plus padding.</summary>
    public partial class GUIStyle
    {
        internal const int DefaultFontSize = 13;
        static readonly Regex Tags = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        int Size => fontSize > 0 ? fontSize : DefaultFontSize;
        float CharWidth => Size * 0.55f;
        public float lineHeight => Size * 1.2f;

        internal static string StripTags(string text) => text == null ? "" : Tags.Replace(text, "");
        string Visible(GUIContent content) => richText ? StripTags(content?.text) : content?.text ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Visible(content).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float w = fixedWidth > 0f ? fixedWidth : longest * CharWidth + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            return Lines(Visible(content), width) * lineHeight + padding.vertical;
        }

        /// <summary>How many lines the text takes at this width, wrapping whole words when wordWrap is on.</summary>
        internal int Lines(string text, float width)
        {
            string[] lines = text.Split('\n');
            if (!wordWrap) return lines.Length;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = 0;
            foreach (string line in lines)
            {
                int used = 0;
                count++;
                foreach (string word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine || used == 0) used = need;
                    else { count++; used = word.Length; }
                    while (used > perLine) { count++; used -= perLine; }
                }
            }
            return count;
        }

        public override string ToString() => $"GUIStyle '{name}'";
    }

    /// <summary>The set of styles the GUI controls use by default, each made on first use.</summary>
    public partial class GUISkin : ScriptableObject
    {
        GUIStyle _label, _textField;

        static GUIStyle Make(string name, TextAnchor align, RectOffset padding, bool wrap = false)
        {
            var s = new GUIStyle { name = name, alignment = align, padding = padding, wordWrap = wrap, richText = true };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }

        public GUIStyle label { get => _label ??= Make("label", TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true); set => _label = value; }
        public GUIStyle textField { get => _textField ??= Make("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3)); set => _textField = value; }
    }
}
