// Stand-in for the Unity engine: 3D text and fonts, written from the game's calls. They hold settings and draw nothing.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public partial class TextMesh : Component
    {
        public string text = string.Empty;
        public Color color = Color.white;
        public int fontSize;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public float characterSize = 1f;
        public bool richText = true;
        public Font font;
    }

    public sealed partial class Font : Object
    {
        public Material material;
        public int fontSize;

        public Font() { }
        public Font(string name) { this.name = name; }

        // No system fonts are read here: the list is empty, and a font made from a name keeps that name.
        public static string[] GetOSInstalledFontNames() => new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new Font(fontname) { fontSize = size, material = new Material(Shader.Find("GUI/Text Shader")) };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            CreateDynamicFontFromOSFont(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial", size);
    }

    public partial class LineRenderer : Renderer { }

    public partial class TrailRenderer : Renderer { }
}
