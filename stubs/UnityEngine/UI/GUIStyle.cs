// Stand-in for the Unity engine: IMGUI styles, written from the game's calls. They hold settings and draw nothing.
namespace UnityEngine
{
    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }

    public sealed class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed partial class GUIStyle
    {
        public string name = string.Empty;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public Vector2 contentOffset;
        public float fixedWidth;
        public float fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
        }

        /// <summary>
        /// A new style on every read, so edits to it do not carry over; Unity returns one shared
        /// instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        /// <summary>
        /// Unity takes line height from the font; here it follows the size alone. With no font size
        /// set, 13 is used, so the line height is Mathf.Round(14.95) = 15.
        /// </summary>
        public float lineHeight => Mathf.Round(EffectiveFontSize * 1.15f);

        private int EffectiveFontSize => fontSize > 0 ? fontSize : 13;

        // A plain estimate: each character is about half the font size wide, each line about 1.15 font sizes high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? string.Empty).Split('\n');
            float widest = 0f;
            foreach (string line in lines) widest = Mathf.Max(widest, line.Length * EffectiveFontSize * 0.5f);
            float width = fixedWidth > 0f ? fixedWidth : widest + padding.horizontal;
            float height = fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(width, height);
        }

        /// <summary>
        /// A wrap estimate in place of Unity's font measurement. With fontSize 10, no padding and
        /// width 100, a 40-character line counts 5 × 40 / 100 = 2 lines, giving 2 ×
        /// Mathf.Round(11.5) = 24.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string text = content?.text ?? string.Empty;
            float charWidth = EffectiveFontSize * 0.5f;
            float usable = Mathf.Max(charWidth, width - padding.horizontal);
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                lines += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(line.Length * charWidth / usable)) : 1;
            }
            return lines * lineHeight + padding.vertical;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        public string text = string.Empty;
        public Texture image;
        public string tooltip = string.Empty;

        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? string.Empty; }
        public GUIContent(string text, string tooltip) { this.text = text ?? string.Empty; this.tooltip = tooltip ?? string.Empty; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? string.Empty; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? string.Empty; this.image = image; this.tooltip = tooltip ?? string.Empty; }
        public GUIContent(GUIContent src) { if (src != null) { text = src.text; image = src.image; tooltip = src.tooltip; } }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
    }
}
