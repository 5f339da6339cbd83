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
        public FontStyle fontStyle;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public float characterSize = 1f;
        public float lineSpacing = 1f;
        public float offsetZ;
        public float tabSize = 4f;
        public bool richText = true;
        public Font font;
    }

    public sealed partial class Font : Object
    {
        public Material material;
        public int fontSize;
        public string[] fontNames = new string[0];
        public bool dynamic => true;

        public Font() { }
        public Font(string name) { this.name = name; fontNames = new[] { name }; }

        // No system fonts are read here: the list is empty, and a font made from a name keeps that name.
        public static string[] GetOSInstalledFontNames() => new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new Font(fontname) { fontSize = size, material = new Material(Shader.Find("GUI/Text Shader")) };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            CreateDynamicFontFromOSFont(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial", size);

        public bool HasCharacter(char c) => true;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public bool loop;
        public int numCornerVertices, numCapVertices;

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Mathf.Min(positions.Length, points.Length); System.Array.Copy(points, positions, n); return n; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public float minVertexDistance = 0.1f;
        public bool emitting = true;
        public bool autodestruct;
        public int positionCount => 0;

        public void Clear() { }
    }
}
