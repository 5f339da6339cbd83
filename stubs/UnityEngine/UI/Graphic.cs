// Stand-in for the Unity engine: uGUI graphics, written from the game's calls. They hold their values and draw nothing.
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public Material material;
    }

    public partial class Text : Graphic
    {
        private string text_ = string.Empty;

        public string text { get => text_; set => text_ = value ?? string.Empty; }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
    }
}
