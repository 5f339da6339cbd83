/*
 * Builds, caches and draws the runtime HUD's IMGUI look: styles and flat textures that follow
 * three saved settings, fixed layout rects in a 1024×768 reference space, pointer hit testing,
 * drag-scrollable scroll views, and helpers for menus, a compass, icons and portraits. Ensure
 * rebuilds every style only when the text-size/contrast combination changes or the styles are
 * missing, and the setters force that rebuild by resetting cachedSize. Most drawing helpers call
 * Ensure first; code that reads the style properties directly, such as CloseButton and IconButton,
 * relies on an earlier Ensure. BeginScrollView and EndScrollView must be paired, since they share
 * a frame stack and a table of pending drag offsets.
 */
using System.Collections.Generic;
using DradeRa.InputControls;
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.UI
{
    /// <summary>
    /// Parchment, ink, sizing, contrast and menu layout shared by the runtime HUD.
    /// </summary>
    public static class SharedHudPresentation
    {
        /// <summary>
        /// Each style is null until the first Ensure and is replaced by a new instance on every
        /// rebuild, so a reference kept across a setting change keeps the old look.
        /// </summary>
        public static GUIStyle Ink { get; private set; }
        public static GUIStyle InkHeading { get; private set; }
        public static GUIStyle InkSmall { get; private set; }
        public static GUIStyle Light { get; private set; }
        public static GUIStyle LightHeading { get; private set; }
        public static GUIStyle Button { get; private set; }
        public static GUIStyle SelectedButton { get; private set; }
        public static GUIStyle QuietButton { get; private set; }
        public static GUIStyle Backing { get; private set; }
        public static GUIStyle Paper { get; private set; }
        public static GUIStyle Slider { get; private set; }
        public static GUIStyle SliderThumb { get; private set; }

        /// <summary>
        /// The touch layout is used on mobile platforms and also whenever the on-screen touch
        /// controls are visible.
        /// </summary>
        public static bool Touch => Application.isMobilePlatform || FantasyTouchControls.Visible;
        /// <summary>
        /// Stored values outside 0..2 are clamped, so a corrupt or future value still maps to the
        /// smallest or largest size; 0 is the default.
        /// </summary>
        public static int TextSize => Mathf.Clamp(SyncedPlayerPrefs.GetInt(TextKey, 0), 0, 2);
        public static bool HighContrast => SyncedPlayerPrefs.GetInt(ContrastKey, 0) != 0;
        public static bool PersistentGuidance => SyncedPlayerPrefs.GetInt(GuidanceKey, 0) != 0;

        public static void SetTextSize(int size)
        {
            SyncedPlayerPrefs.SetInt(TextKey, Mathf.Clamp(size, 0, 2));
            SyncedPlayerPrefs.Save();
            // cachedSize is never negative after a build, so -1 makes the next Ensure rebuild the
            // fonts.
            cachedSize = -1;
        }
        /// <summary>
        /// Contrast is part of the style cache key and so also invalidates it; guidance changes no
        /// style, so its setter leaves the cache alone.
        /// </summary>
        public static void SetHighContrast(bool value) { SyncedPlayerPrefs.SetInt(ContrastKey, value ? 1 : 0); SyncedPlayerPrefs.Save(); cachedSize = -1; }
        public static void SetPersistentGuidance(bool value) { SyncedPlayerPrefs.SetInt(GuidanceKey, value ? 1 : 0); SyncedPlayerPrefs.Save(); }
        /// <summary>
        /// Flips a bottom-origin safe rect into top-left GUI coordinates: with screen height 1000
        /// and safe y=50, height 900, yMax is 950 and the GUI top becomes 50. An empty rect falls
        /// back to the whole screen.
        /// </summary>
        public static Rect SafeArea(float screenWidth, float screenHeight, Rect safe)
        {
            if (safe.width <= 0 || safe.height <= 0) return new Rect(0, 0, screenWidth, screenHeight);
            return new Rect(safe.x, screenHeight - (safe.yMax), safe.width, safe.height);
        }

        /// <summary>
        /// Fits the 1024×768 reference layout by the tighter axis: 1280×720 gives min(1.25, 0.9375)
        /// = 0.9375. The 0.1 floor keeps HitTest's division away from zero.
        /// </summary>
        public static float Scale(Rect safe) => Mathf.Max(0.1f, Mathf.Min(safe.width / 1024f, safe.height / 768f));
        public static Rect MenuRect(float width, float height)
        {
            // At most 1120 wide with a 20-unit margin each side; a 800-wide screen gives 760 wide
            // at x=20.
            float menuWidth = Mathf.Min(1120f, width - 40f);
            return new Rect((width - menuWidth) * .5f, 20f, menuWidth, height - 40f);
        }

        /// <summary>
        /// These fixed rects are in reference units, the space HitTest converts pointer positions
        /// into before testing them.
        /// </summary>
        public static Rect DateRect => new Rect(20, 18, 300, 52);
        public static Rect JournalRect => new Rect(20, 82, 112, 48);
        public static Rect PartyRect => new Rect(140, 82, 112, 48);
        public static Rect MenuButtonRect => new Rect(260, 82, 96, 48);
        public static Rect IntentRect => new Rect(20, 144, 340, 100);
        public static Rect ContextRect(float width, float height, float contentHeight, bool touch)
        {
            // Touch reserves 490 units of width instead of 80, then the width is clamped to
            // 240..640 and centred 24 units above the bottom; width 1024 on touch gives 534 wide
            // at x=245.
            float panelWidth = Mathf.Clamp(touch ? width - 490 : width - 80, 240, 640);
            return new Rect((width - panelWidth) * .5f, height - contentHeight - 24, panelWidth, contentHeight);
        }

        public static bool HitTest(Vector2 screenPoint, float screenWidth, float screenHeight, Rect safe,
            bool hasContext, float contextHeight, bool touch)
        {
            Rect area = SafeArea(screenWidth, screenHeight, safe);
            float baseScale = Scale(area);
            // Pointer y is bottom-up, so it is flipped, shifted by the safe-area origin and
            // divided by the scale to land in reference units.
            Vector2 gui = (new Vector2(screenPoint.x, screenHeight - screenPoint.y) - area.position) / baseScale;
            if (DateRect.Contains(gui) || JournalRect.Contains(gui) ||
                PartyRect.Contains(gui) || MenuButtonRect.Contains(gui)) return true;
            if (hasContext && ContextRect(area.width / baseScale, area.height / baseScale, contextHeight, touch).Contains(gui)) return true;
            // A further fixed region measured 218 from the right and 420 from the bottom counts
            // only on touch layouts.
            return touch && new Rect(area.width / baseScale - 218, area.height / baseScale - 420, 198, 48).Contains(gui);
        }

        /// <summary>
        /// Keeps scroll between 0 and the overflow; content smaller than the viewport pins that
        /// axis at 0.
        /// </summary>
        public static Vector2 ClampScroll(Vector2 scroll, Rect viewport, Rect content) =>
            new Vector2(Mathf.Clamp(scroll.x, 0f, Mathf.Max(0f, content.width - viewport.width)),
                Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, content.height - viewport.height)));

        public static Vector2 BeginScrollView(Rect viewport, Vector2 scroll, Rect content, bool horizontal = false, bool vertical = true)
        {
            // GetControlID returns the same id for the same call order across events, which lets a
            // drag stored on one event be found again on a later one.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (dragScroll.TryGetValue(id, out Vector2 dragged))
            {
                // A pending drag overrides the caller's scroll once and is removed so it is not
                // reapplied.
                scroll = dragged;
                dragScroll.Remove(id);
            }
            scroll = GUI.BeginScrollView(viewport, ClampScroll(scroll, viewport, content), content, horizontal, vertical);
            // The frame carries the clamped-and-returned scroll so EndScrollView can compute the
            // drag from it.
            scrollFrames.Push(new ScrollFrame(id, viewport, content, scroll));
            return scroll;
        }

        /// <summary>
        /// Closes the view BeginScrollView opened. A pointer drag inside its viewport is stored
        /// for that control id, so touch screens scroll by dragging the content; the next
        /// BeginScrollView of the same id applies it.
        /// </summary>
        public static void EndScrollView()
        {
            GUI.EndScrollView();
            // An EndScrollView with no matching frame only closes the GUI view.
            if (scrollFrames.Count == 0) return;
            ScrollFrame frame = scrollFrames.Pop();
            Event current = Event.current;
            // The check runs after GUI.EndScrollView, so mousePosition is back in the same
            // coordinate space as the stored viewport.
            if (current == null || current.type != EventType.MouseDrag || !frame.View.Contains(current.mousePosition)) return;
            // Subtracting delta makes content follow the finger: scroll.y 100 with delta.y 30
            // becomes 70, then clamped to the content.
            dragScroll[frame.Id] = ClampScroll(frame.Scroll - current.delta, frame.View, frame.Content);
            // Using the event stops other controls from also reacting to the same drag.
            current.Use();
        }

        const string TextKey = "DradeRa.Hud.TextSize";
        const string ContrastKey = "DradeRa.Hud.HighContrast";
        const string GuidanceKey = "DradeRa.Hud.PersistentGuidance";
        static Texture2D paper, journalFrame, supplyAtlas;
        static SharedHudArtwork artwork;
        static Texture2D dark, sage, pale;
        /// <summary>
        /// Holds the last built cache key (TextSize plus 10 for high contrast), or -1 when a
        /// rebuild is due.
        /// </summary>
        static int cachedSize = -1;
        static GUIStyle compassText, compassSmall, compassShadow, compassSmallShadow,
            inkIconLabel, lightIconLabel;
        /// <summary>
        /// Indexed by tick/3, so each name sits on a 45° step starting at north.
        /// </summary>
        static readonly string[] compassNames = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        /// <summary>Recorded while drawing a scroll view.</summary>
        readonly struct ScrollFrame
        {
            public readonly int Id;
            public readonly Rect View;
            public readonly Rect Content;
            public readonly Vector2 Scroll;
            public ScrollFrame(int id, Rect view, Rect content, Vector2 scroll)
            { Id = id; View = view; Content = content; Scroll = scroll; }
        }

        /// <summary>
        /// Frames opened by BeginScrollView and not yet closed, innermost on top.
        /// </summary>
        static readonly Stack<ScrollFrame> scrollFrames = new Stack<ScrollFrame>();
        /// <summary>
        /// Scroll offsets produced by drags, keyed by control id, waiting for the next
        /// BeginScrollView of that id.
        /// </summary>
        static readonly Dictionary<int, Vector2> dragScroll = new Dictionary<int, Vector2>();

        /// <summary>Destroys the procedural HUD textures and lets the next draw rebuild them.</summary>
        public static void ReleaseOwnedTextures()
        {
            // Only the three textures built by Flat are destroyed; the resource-loaded textures
            // keep their references.
            foreach (Texture2D texture in new[] { dark, sage, pale })
                if (texture != null) Object.Destroy(texture);
            dark = sage = pale = null;
            cachedSize = -1;
            artwork?.Dispose();
            artwork = null;
            scrollFrames.Clear();
            dragScroll.Clear();
        }

        public static void Ensure()
        {
            // Text sizes 0..2 plus 10 for contrast give six distinct keys: 0, 1, 2, 10, 11, 12.
            int size = TextSize + (HighContrast ? 10 : 0);
            if (cachedSize == size && Ink != null) return;
            // Resources.Load may return null for a missing asset; DrawMenu, SupplyIcon and the
            // Paper style each handle that case.
            if (paper is null) paper = Resources.Load<Texture2D>("SharedHud/JournalPaper");
            if (journalFrame is null) journalFrame = Resources.Load<Texture2D>("SharedHud/JournalFrame");
            if (supplyAtlas is null) supplyAtlas = Resources.Load<Texture2D>("SharedHud/SupplyIcons");
            if (artwork == null) artwork = new SharedHudArtwork();
            if (dark is null) dark = Flat(new Color(.035f, .065f, .085f, .96f));
            if (sage is null) sage = Flat(new Color(.25f, .36f, .25f, 1f));
            if (pale is null) pale = Flat(new Color(.86f, .84f, .72f, 1));
            // Body font is 16, 18 or 20 by text size; headings and small text are offsets from it.
            int font = 16 + TextSize * 2;
            Ink = Label(font, new Color(.13f, .16f, .12f)); InkSmall = Label(font - 2, new Color(.24f, .27f, .22f));
            InkHeading = Label(font + 6, new
                Color(.1f, .13f, .09f), true);
            Light = Label(font, new Color(.98f, .96f, .87f)); LightHeading = Label(font + 2, new Color(.98f, .96f, .87f), true);
            // Compass styles derive from Light, so they follow the text size and are rebuilt with
            // it.
            compassText = new GUIStyle(Light) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            compassSmall = new GUIStyle(compassText) { fontSize = 13 + TextSize * 2 };
            compassShadow = new GUIStyle(compassText)
            { normal = { textColor = new Color(0.015f, 0.04f, 0.055f, 0.95f) } };
            compassSmallShadow = new GUIStyle(compassShadow) { fontSize = compassSmall.fontSize };
            // Buttons take their fill from the artwork textures, so Ensure must create artwork
            // before this point.
            Button = MakeButton(artwork.Card, new Color(.13f, .16f, .12f), font);
            SelectedButton = MakeButton(artwork.Green, new Color(1, .98f, .9f), font);
            QuietButton = MakeButton(artwork.Quiet, new Color(.98f, .96f, .87f), font);
            Slider = new GUIStyle(GUI.skin.horizontalSlider)
            { normal = { background = pale }, border = new RectOffset(0, 0, 0, 0), fixedHeight = 12 };
            SliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                normal = { background = artwork.Ring }, hover = { background = artwork.Ring },
                active = { background = artwork.Ring }, border = new RectOffset(0, 0, 0, 0), fixedWidth = 26, fixedHeight = 26
            };
            // The dark flat texture backs Scrim; Paper falls back to the pale flat colour when no
            // paper texture loaded.
            Backing = new GUIStyle { normal = { background = dark } };
            Paper = new GUIStyle { normal = { background = paper ?? pale } };
            // Set last, so a build that stops partway is retried by the next Ensure.
            cachedSize = size;
        }

        static GUIStyle Label(int size, Color color, bool bold = false) =>
            new GUIStyle(GUI.skin.label)
            { fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = color } };
        /// <summary>
        /// The 24-unit border slices the artwork as a nine-patch, so corners stay unstretched at
        /// any button size.
        /// </summary>
        static GUIStyle MakeButton(Texture2D texture, Color color, int size)
        {
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                fontSize = size,
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(10, 10, 5, 5),
                border = new RectOffset(24, 24, 24, 24)
            };
            // Every state, on and off, gets the same texture and colour, so hover, press and focus
            // do not change the look.
            foreach (GUIStyleState state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
            { state.background = texture; state.textColor = color; }
            return style;
        }
        /// <summary>
        /// A 1×1 texture stretched as a solid fill; HideAndDontSave keeps it across scene loads and
        /// out of saved assets, so ReleaseOwnedTextures must destroy it.
        /// </summary>
        static Texture2D Flat(Color c) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, c); t.Apply(); return t; }
        /// <summary>
        /// Sits 72 units in from the panel's right edge, clear of the frame corner.
        /// </summary>
        public static Rect CloseRect(Rect panel) => new Rect(panel.xMax - 176, panel.y + 18, 104, 44);
        public static bool CloseButton(Rect panel) => GUI.Button(CloseRect(panel), "Close ×", Button);
        public static void DrawMenu(Rect panel, string title, string icon = "Journal")
        {
            Ensure(); Color color = GUI.color;
            GUI.color = new Color(0, 0, 0, .48f);
            // Dims from the screen origin past the panel. Every caller centres its panel (MenuRect
            // and the mission panel), so this reaches the screen edges.
            GUI.DrawTexture(new Rect(0, 0, panel.xMax + panel.x, panel.yMax + panel.y), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The frame is drawn as a nine-slice with 64-unit corners; without the texture a plain
            // Paper box is used.
            if (journalFrame != null) DrawFrame(journalFrame, panel, 64);
            else GUI.Box(panel, GUIContent.none, Paper);
            if (!string.IsNullOrEmpty(title))
            {
                // The title row (icon, heading, rule) is laid out inside the frame's 64-unit
                // corners and drawn only when a title is given.
                Icon(new Rect(panel.x + 76, panel.y + 22, 28, 28), icon, new Color(.28f, .36f, .23f));
                GUI.Label(new Rect(panel.x + 116, panel.y + 18, panel.width - 308, 44), title, InkHeading);
                Line(new Rect(panel.x + 76, panel.y + 65, panel.width - 148, 1), new Color(.47f, .43f, .29f, .5f));
            }
            // Restores the caller's tint, which the dimming and frame steps changed.
            GUI.color = color;
        }
        static void CompassTick(Vector2 point, float length, Color color, float thickness = 1f)
        {
            // A dark outline one unit larger on each side is drawn first so the tick reads on
            // light backgrounds.
            Line(new Rect(point.x - thickness * .5f - 1f, point.y - 1f, thickness + 2f, length + 2f),
                new Color(0.015f, 0.04f, 0.055f, 0.55f));
            Line(new Rect(point.x - thickness * .5f, point.y, thickness, length), color);
        }
        public static void DrawCompass(Rect rect, float heading, string label, float? bearing)
        {
            const float visibleAngle = 75f, width = 150f, curve = 16f;
            // Maps an angle offset onto the arc: x spans ±150 units for ±75°, and y drops by a
            // parabola, 16 at the ends; 37.5° gives x +75 and a drop of 4.
            Vector2 Point(float angle)
            {
                float lift = Mathf.Pow(angle / visibleAngle, 2f) * curve;
                return new Vector2(rect.center.x + angle / visibleAngle * width, rect.y + 42f + lift);
            }
            Ensure();
            GUIStyle text = compassText, smallText = compassSmall, shadow = compassShadow;
            // Title-casing turns "BRIDGE 40 M" into "Bridge 40 M"; the next step lowers a trailing
            // " M" back to "m".
            label = System.Globalization.CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(label.ToLowerInvariant());
            if (label.EndsWith(" M", System.StringComparison.Ordinal))
                label = label.Substring(0, label.Length - 1) + "m";
            Rect labelRect = new Rect(rect.x, rect.y, rect.width, 28f);
            GUI.Label(new Rect(labelRect.x + 1f, labelRect.y + 1f, labelRect.width, labelRect.height),
                label, shadow);
            GUI.Label(labelRect, label, text);
            Color tick = new Color(.98f, .96f, .87f, .9f);
            // The arc texture is 300 wide to match the ±150 range of Point.
            GUI.DrawTexture(new Rect(rect.center.x - 150f, rect.y + 40f, 300f, 20f),
                artwork.CompassArc,
                ScaleMode.StretchToFill, true);
            // 24 ticks, one per 15°; those beyond ±72° are skipped to stay on the arc, and every
            // third tick is longer and labelled.
            for (int i = 0; i < 24; i++)
            {
                float bearingValue = i * 15f, delta = Mathf.DeltaAngle(heading, bearingValue);
                if (Mathf.Abs(delta) > 72f) continue; Vector2 point = Point(delta);
                CompassTick(point, i % 3 == 0 ? 7f : 4f, tick); if (i % 3 == 0)
                {
                    string cardinal = compassNames[i / 3];
                    GUI.Label(new Rect(point.x - 19f, point.y + 9f, 40f, 22f),
                        cardinal, compassSmallShadow);
                    GUI.Label(new Rect(point.x - 20f, point.y + 8f, 40f, 22f),
                        cardinal, smallText);
                }
            }
            // The fixed centre tick marks the current heading.
            CompassTick(new Vector2(rect.center.x, rect.y + 33f), 7f,
                new Color(.30f, .92f, .94f), 2f);
            if (bearing.HasValue)
            {
                float delta = Mathf.DeltaAngle(heading, bearing.Value),
                    offscreen = Mathf.Clamp(delta, -visibleAngle, visibleAngle);
                Vector2 marker = Point(offscreen);
                GUI.DrawTexture(new Rect(marker.x - 7f, marker.y - 7f, 14f, 14f),
                    artwork.CompassDiamond,
                    ScaleMode.StretchToFill, true);
                if (Mathf.Abs(delta) > visibleAngle)
                {
                    bool left = delta < 0f;
                    GUI.Label(new Rect(marker.x + (left ? -22f : 6f), marker.y - 13f, 20f, 24f),
                        left ? "‹" : "›", text);
                }
            }
        }
        /// <summary>
        /// Tints the white texture and restores the caller's GUI colour.
        /// </summary>
        public static void Line(Rect rect, Color color) { Color c = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = c; }
        public static void Icon(Rect rect, string name, Color color)
        {
            Ensure(); Color c = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, artwork.Icon(name), ScaleMode.ScaleToFit, true);
            GUI.color = c;
        }
        public static bool IconButton(Rect rect, string icon, string label, GUIStyle style)
        {
            // The button is drawn without content; icon and label are placed over it, so the
            // button alone decides the press.
            bool pressed = GUI.Button(rect, GUIContent.none, style);
            Icon(new Rect(rect.x + 10, rect.y + (rect.height - 24) * .5f, 24, 24), icon,
                style.normal.textColor);
            Rect text = new Rect(rect.x + 40, rect.y, rect.width - 48, rect.height);
            if (inkIconLabel == null)
                inkIconLabel = new GUIStyle(Ink) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            if (lightIconLabel == null)
                lightIconLabel = new GUIStyle(Light) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            // The Button style has dark text on a light card, so it gets the ink label; every
            // other style gets the light one.
            GUIStyle labelStyle = style == Button ? inkIconLabel : lightIconLabel;
            // The shared label style's font is reset each call because the fitting step below
            // shrinks it.
            labelStyle.fontSize = style == Button ? Ink.fontSize : Light.fontSize;
            float width = labelStyle.CalcSize(new GUIContent(label)).x;
            if (width > text.width && width > 0f)
                labelStyle.fontSize = Mathf.Max(12, Mathf.FloorToInt(labelStyle.fontSize * text.width / width));
            GUI.Label(text, label, labelStyle);
            return pressed;
        }
        public static void Portrait(Rect rect, Texture portrait, int identity)
        {
            Ensure(); Color c = GUI.color;
            Color[] sets = { new Color(.75f, .9f, .97f), new Color(.93f, .6f, .75f), new Color(.9f, .8f, .37f), new Color(.95f, .6f, .4f), new Color(.4f, .84f, .88f), new Color(.7f, .55f, .92f), new Color(.65f, .84f, .37f) };
            // Identity picks one of seven ring tints; values outside 0..6 use the first or last.
            GUI.color = sets[Mathf.Clamp(identity, 0, 6)];
            GUI.DrawTexture(rect, artwork.Ring, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(rect.x + rect.width * .12f, rect.y + rect.height * .09f, rect.width * .76f, rect.height * .8f), portrait, ScaleMode.ScaleToFit, true);
            GUI.color = c;
        }
        public static void SupplyIcon(Rect rect, int index)
        {
            Ensure(); if (supplyAtlas == null) return;
            // The atlas is a 2×2 grid: index%2 chooses the column, indices 0 and 1 use the upper
            // half (v .5), others the lower; index 3 gives (.5, 0).
            GUI.DrawTextureWithTexCoords(rect, supplyAtlas, new Rect((index % 2) * .5f, index < 2 ? .5f : 0f, .5f, .5f), true);
        }
        static void DrawFrame(Texture2D texture, Rect rect, float corner)
        {
            // Nine-slice: corners keep a fixed size while edges and centre stretch, splitting the
            // texture at 24% and 76%.
            float[] x = { rect.x, rect.x + corner, rect.xMax - corner, rect.xMax }, y = { rect.y, rect.y + corner, rect.yMax - corner, rect.yMax };
            float[] sx = { 0, .24f, .76f, 1 }; // Texture coordinates use the lower-left atlas edge.
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
                    GUI.DrawTextureWithTexCoords(new Rect(x[col], y[row], x[col + 1] - x[col], y[row + 1] - y[row]), texture, new Rect(sx[col], 1 - sx[row + 1], sx[col + 1] - sx[col], sx[row + 1] - sx[row]), true);
        }
        public static void Scrim(Rect rect)
        {
            // High contrast draws the backing fully opaque; otherwise it is drawn at 83% alpha.
            Ensure(); Color color = GUI.color; GUI.color = HighContrast ? Color.white : new Color(1, 1, 1, .83f);
            GUI.Box(rect, GUIContent.none, Backing); GUI.color = color;
        }
    }
}
