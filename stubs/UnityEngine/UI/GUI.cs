// Stand-in for the Unity engine: immediate-mode GUI, written from the game's calls. Nothing is drawn and no
// control is ever clicked: buttons return false, fields and sliders return the value they were passed.
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public static class GUI
    {
        private static GUISkin currentSkin;

        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => currentSkin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => currentSkin = value;
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, Texture image, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }

        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, Texture image) { }
        public static void Box(Rect position, Texture image, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }

        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, Texture image) => false;
        public static bool Button(Rect position, Texture image, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;

        /// <summary>
        /// Toggles never flip here: each returns the state it was given, where Unity returns the
        /// flipped state after a click.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => value;
        public static bool Toggle(Rect position, bool value, GUIContent content) => value;
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => value;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void BeginGroup(Rect position, string text, GUIStyle style) { }
        public static void EndGroup() { }

        /// <summary>
        /// Scroll views never move: the position passed in comes back unchanged, where Unity
        /// returns it shifted by dragging or the scroll wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
        /// <summary>
        /// The wheel flag is ignored, since no scroll input arrives.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) { }
    }

    public static class GUIUtility
    {
        private static int nextControlId;
        private static int controlIdFrame = -1;

        // The control that holds the mouse; no input arrives, so none does unless a caller sets it.
        public static int hotControl;

        // Ids are handed out in call order and start again each frame, as they do per GUI pass.
        public static int GetControlID(FocusType focus)
        {
            if (controlIdFrame != Time.frameCount)
            {
                controlIdFrame = Time.frameCount;
                nextControlId = 0;
            }
            return ++nextControlId;
        }

        /// <summary>
        /// The pivot is used as given. Unity first maps it out of any enclosing group's
        /// coordinates, but that step would change nothing here because BeginGroup records no
        /// offset.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 about = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one);
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = about * back * GUI.matrix;
        }
    }
}
