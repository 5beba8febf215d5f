// Stand-in for the engine: IMGUI styles, skins and contents. Nothing is rendered; a style keeps its values
// and measures text plainly and deterministically: a character is 0.55 of the font size wide (a wide CJK
// character the full size), a line is 1.3 font sizes high, plus the padding.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's IMGUI style types: a style copies its settings field by field, sizes
    /// text from a fixed width per character instead of a font's glyphs, and, when drawn, only
    /// records a control on GuiScreen during Repaint.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit,
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    [Serializable]
    public class GUIContent
    {
        /// <summary>
        /// Only text is kept here; Unity's GUIContent also carries an image and a tooltip.
        /// </summary>
        public string text { get; set; } = "";

        public GUIContent() { }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        // Shared empty content; callers pass it and never change it.
        public static GUIContent none { get; } = new GUIContent("");

        public override string ToString() => text;
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    [Serializable]
    public class GUIStyle
    {
        // Font size 0 means the font's own size.
        internal const int DefaultFontSize = 13;

        private GUIStyleState m_Normal = new GUIStyleState(), m_Hover = new GUIStyleState(), m_Active = new GUIStyleState(), m_Focused = new GUIStyleState();
        private GUIStyleState m_OnNormal = new GUIStyleState(), m_OnHover = new GUIStyleState(), m_OnActive = new GUIStyleState(), m_OnFocused = new GUIStyleState();
        private RectOffset m_Border = new RectOffset(), m_Margin = new RectOffset(), m_Padding = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            m_Normal = other.m_Normal.Copy();
            m_Hover = other.m_Hover.Copy();
            m_Active = other.m_Active.Copy();
            m_Focused = other.m_Focused.Copy();
            m_OnNormal = other.m_OnNormal.Copy();
            m_OnHover = other.m_OnHover.Copy();
            m_OnActive = other.m_OnActive.Copy();
            m_OnFocused = other.m_OnFocused.Copy();
            m_Border = other.m_Border.Copy();
            m_Margin = other.m_Margin.Copy();
            m_Padding = other.m_Padding.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public string name { get; set; } = "";

        public GUIStyleState normal { get => m_Normal; set => m_Normal = value ?? new GUIStyleState(); }
        public GUIStyleState hover { get => m_Hover; set => m_Hover = value ?? new GUIStyleState(); }
        public GUIStyleState active { get => m_Active; set => m_Active = value ?? new GUIStyleState(); }
        public GUIStyleState focused { get => m_Focused; set => m_Focused = value ?? new GUIStyleState(); }
        public GUIStyleState onNormal { get => m_OnNormal; set => m_OnNormal = value ?? new GUIStyleState(); }
        public GUIStyleState onHover { get => m_OnHover; set => m_OnHover = value ?? new GUIStyleState(); }
        public GUIStyleState onActive { get => m_OnActive; set => m_OnActive = value ?? new GUIStyleState(); }
        public GUIStyleState onFocused { get => m_OnFocused; set => m_OnFocused = value ?? new GUIStyleState(); }

        public RectOffset border { get => m_Border; set => m_Border = value ?? new RectOffset(); }
        public RectOffset margin { get => m_Margin; set => m_Margin = value ?? new RectOffset(); }
        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        internal float LineHeight => Size * 1.3f;
        private int Size => fontSize > 0 ? fontSize : DefaultFontSize;

        // The plain width of one line of text.
        internal float TextWidth(string line)
        {
            float width = 0f;
            foreach (var c in line) width += CharWidth(c);
            return width;
        }

        private float CharWidth(char c) => IsWide(c) ? Size : Size * 0.55f;

        private static bool IsWide(char c) =>
            (c >= '\u1100' && c <= '\u115F') || (c >= '\u2E80' && c <= '\uA4CF') || (c >= '\uAC00' && c <= '\uD7A3')
            || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFE30' && c <= '\uFE4F') || (c >= '\uFF00' && c <= '\uFF60')
            || (c >= '\uFFE0' && c <= '\uFFE6');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            float width = 0f;
            foreach (var line in lines) width = Mathf.Max(width, TextWidth(line));
            var size = new Vector2(width + padding.horizontal, lines.Length * LineHeight + padding.vertical);
            if (fixedWidth > 0f) size.x = fixedWidth;
            if (fixedHeight > 0f) size.y = fixedHeight;
            return size;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var lines = Lines(content);
            int count = 0;
            float available = width - padding.horizontal;
            foreach (var line in lines) count += wordWrap ? WrappedLines(line, available) : 1;
            return count * LineHeight + padding.vertical;
        }

        // Breaks a line wherever the next character would overflow the width.
        private int WrappedLines(string line, float available)
        {
            if (available <= 0f) return Mathf.Max(1, line.Length);
            int count = 1;
            float x = 0f;
            foreach (var c in line)
            {
                float w = CharWidth(c);
                // Unity wraps at word boundaries, while this stub breaks mid-word. For example, at
                // font size 10 with 12 pixels available, each character of "abc" is 5.5 wide: "ab"
                // fits in 11, and "c" would reach 16.5, so the line counts as 2.
                if (x > 0f && x + w > available + 0.01f)
                {
                    count++;
                    x = 0f;
                }
                x += w;
            }
            return count;
        }

        private static string[] Lines(GUIContent content) => (content?.text ?? "").Replace("\r", "").Split('\n');

        // Paints the style's background and text: here it is recorded on the screen (during Repaint).
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // isHover and isActive are ignored, and no state's background or text colour is used;
            // Unity picks the matching state to paint with.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            GuiScreen.Record("Style", position, content?.text, on: on, focused: hasKeyboardFocus);
        }

        public override string ToString() => name;
    }

    [Serializable]
    public sealed class GUISkin
    {
        /// <summary>
        /// Only these styles exist in this stub; Unity's GUISkin also has toggle, window,
        /// scrollView and custom styles, and can find a style by name.
        /// </summary>
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }

        // The built-in skin: plain paddings and margins in the manner of the default one.
        internal static GUISkin CreateDefault()
        {
            GUIStyle Make(string name, int pad, int margin, TextAnchor anchor, bool wrap = false) =>
                new GUIStyle
                {
                    name = name,
                    padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1),
                    margin = new RectOffset(margin, margin, margin, margin),
                    alignment = anchor,
                    wordWrap = wrap,
                };
            var skin = new GUISkin
            {
                box = Make("box", 4, 4, TextAnchor.UpperCenter, true),
                button = Make("button", 6, 4, TextAnchor.MiddleCenter),
                label = Make("label", 2, 4, TextAnchor.UpperLeft, true),
                textField = Make("textfield", 3, 4, TextAnchor.UpperLeft),
                textArea = Make("textarea", 3, 4, TextAnchor.UpperLeft, true),
                horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar", fixedHeight = 15f },
                horizontalScrollbarThumb = new GUIStyle { name = "horizontalscrollbarthumb", fixedHeight = 15f },
                verticalScrollbar = new GUIStyle { name = "verticalscrollbar", fixedWidth = 15f },
                verticalScrollbarThumb = new GUIStyle { name = "verticalscrollbarthumb", fixedWidth = 15f },
                horizontalSlider = new GUIStyle { name = "horizontalslider", fixedHeight = 12f },
                horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 10f, fixedHeight = 12f },
            };
            skin.label.normal.textColor = skin.button.normal.textColor = skin.box.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            skin.textField.normal.textColor = skin.textArea.normal.textColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            return skin;
        }
    }
}
