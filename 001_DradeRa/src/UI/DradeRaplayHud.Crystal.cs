/*
 * Draws the immediate-mode screens for crystal travel and the dawn breakfast invitation. The
 * selector dims the screen, draws a framed panel, and then takes one of two paths. Away from the
 * home crystal it offers a single return or cave trip. At the home crystal it offers a map or list
 * of remembered destinations with a detail pane. A small card shows progress while a trip opens.
 * Styles are built lazily and rebuilt when the shared text size changes. The font, star and curve
 * textures persist across frames until DestroyCrystalVisuals releases them. Selection, view mode
 * and scroll fields also carry over from frame to frame.
 */
using System.Collections.Generic;
using DradeRa.Community;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud
    {
        /// <summary>
        /// Builds every crystal style from the shared HUD styles, so it must run before any crystal
        /// draw method reads a style field; the selector and progress card call it first.
        /// </summary>
        void EnsureCrystalStyles()
        {
            // crystalHeading doubles as the "already built" marker, so changing
            // SharedHudPresentation.TextSize rebuilds all styles on the next draw while the serif
            // font is kept.
            if (crystalHeading != null && crystalTextSize == SharedHudPresentation.TextSize) return;
            crystalTextSize = SharedHudPresentation.TextSize;
            if (!crystalSerif)
            {
                var installed = Font.GetOSInstalledFontNames();
                // The first installed candidate in this order wins, compared case-insensitively;
                // if none is installed crystalSerif stays empty and the heading falls back to
                // GUI.skin.font.
                foreach (var candidate in new[] { "Georgia", "Palatino", "Times New Roman", "Noto Serif", "Liberation Serif" })
                    if (System.Array.Exists(installed, name => string.Equals(name, candidate, System.StringComparison.OrdinalIgnoreCase)))
                    { crystalSerif = Font.CreateDynamicFontFromOSFont(candidate, 24); break; }
            }
            crystalHeading = new GUIStyle(SharedHudPresentation.InkHeading) { font = crystalSerif ? crystalSerif : GUI.skin.font, wordWrap = true };
            crystalHeading.normal.textColor = new Color(0.98f, 0.94f, 0.85f);
            crystalBody = new GUIStyle(SharedHudPresentation.Ink) { wordWrap = true };
            crystalBody.normal.textColor = new Color(0.85f, 0.90f, 0.96f);
            crystalSmall = new GUIStyle(SharedHudPresentation.InkSmall) { wordWrap = true };
            crystalSmall.normal.textColor = new Color(0.68f, 0.78f, 0.90f);
            crystalButton = new GUIStyle(SharedHudPresentation.Button) { wordWrap = true };
            crystalButton.normal.background = crystalButton.hover.background = crystalButton.active.background = Texture2D.whiteTexture;
            crystalButton.normal.textColor = crystalButton.hover.textColor = crystalButton.active.textColor = new Color(0.9f, 0.94f, 1f);
            // Copied after crystalButton's backgrounds and colours are set, so it inherits them.
            crystalSelected = new GUIStyle(crystalButton);
            crystalCentred = new GUIStyle(crystalHeading) { alignment = TextAnchor.UpperCenter };
            // Title is the heading enlarged by 8 points and kept on one line, for example a
            // 20-point heading gives a 28-point title.
            crystalTitle = new GUIStyle(crystalHeading) { fontSize = crystalHeading.fontSize + 8, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            crystalTravelButton = new GUIStyle(crystalHeading) { alignment = TextAnchor.MiddleCenter, fontSize = crystalHeading.fontSize, wordWrap = true };
            // Dark text because CrystalControl paints travel buttons with a light amber fill.
            crystalTravelButton.normal.textColor = new Color(0.13f, 0.09f, 0.055f);
            crystalCentredButton = new GUIStyle(crystalBody) { alignment = TextAnchor.MiddleCenter };
            crystalSubtitle = new GUIStyle(crystalSmall) { alignment = TextAnchor.MiddleCenter };
            crystalSelectedLabel = new GUIStyle(crystalCentred); crystalSelectedLabel.normal.textColor = CrystalGold;
        }
        /// <summary>
        /// Tints the white texture through GUI.color and restores the previous colour, so later
        /// draws are not left tinted.
        /// </summary>
        static void CrystalFill(Rect rect, Color colour)
        {
            var previous = GUI.color; GUI.color = colour; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous;
        }
        /// <summary>
        /// Draws four strips inside the rect rather than around it; the strips overlap at the
        /// corners, so a translucent colour looks denser there. With thickness 3 on a 100×40 rect
        /// the bottom strip spans y+37 to y+40.
        /// </summary>
        static void CrystalBorder(Rect rect, Color colour, float thickness = 1f)
        {
            CrystalFill(new Rect(rect.x, rect.y, rect.width, thickness), colour);
            CrystalFill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), colour);
            CrystalFill(new Rect(rect.x, rect.y, thickness, rect.height), colour);
            CrystalFill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), colour);
        }
        /// <summary>
        /// Custom button: it paints the fill and two borders, puts an invisible GUI.Button over the
        /// area to catch the click, then draws the label on top. Colour precedence is travel, then
        /// selected, then plain. Hover only counts while GUI.enabled is true, so disabled controls
        /// never brighten.
        /// </summary>
        bool CrystalControl(Rect rect, string label, bool selected = false, bool travel = false)
        {
            var hover = rect.Contains(Event.current.mousePosition) && GUI.enabled;
            var colour = travel ? new Color(0.81f, 0.57f, 0.27f) : selected ? new Color(0.09f, 0.23f, 0.33f) : new Color(0.025f, 0.065f, 0.12f);
            // Hover moves the base colour 40% of the way toward a lighter amber or blue.
            if (hover) colour = Color.Lerp(colour, travel ? new Color(1f, 0.84f, 0.49f) : new Color(0.19f, 0.38f, 0.48f), 0.4f);
            CrystalFill(rect, colour);
            CrystalBorder(rect, travel ? CrystalGold : new Color(0.36f, 0.53f, 0.65f, 0.7f));
            // Inner border inset 3 px on every side gives a double-line edge.
            CrystalBorder(new Rect(rect.x + 3, rect.y + 3, rect.width - 6, rect.height - 6), travel ? new Color(1f, 0.88f, 0.58f, 0.7f) : new Color(0.28f, 0.4f, 0.55f, 0.3f));
            // A button with GUIStyle.none draws nothing, so it only supplies the click; it returns
            // false while GUI.enabled is off.
            var clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            GUI.Label(new Rect(rect.x + 7, rect.y + 3, rect.width - 14, rect.height - 6), label, travel ? crystalTravelButton : crystalButtonText);
            return clicked;
        }
        /// <summary>
        /// Falls back to building the centred body style on demand if it has not been set yet.
        /// </summary>
        GUIStyle crystalButtonText => crystalCentredButton ?? (crystalCentredButton = new GUIStyle(crystalBody) { alignment = TextAnchor.MiddleCenter });
        /// <summary>
        /// Every draw is relative to the panel except the first fill, which dims the whole screen
        /// at 66% opacity.
        /// </summary>
        void DrawCrystalFrame(Rect panel, IslandTravelArt art)
        {
            CrystalFill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.005f, 0.015f, 0.04f, 0.66f));
            CrystalFill(new Rect(panel.x + 12, panel.y + 25, panel.width - 24, panel.height - 42), new Color(0.003f, 0.009f, 0.022f, 1f));
            for (var i = 0; i < 48; i++)
            {
                // Mathf.Repeat with fixed multipliers places the 48 dots at the same spots every
                // frame. For i = 1 the dot sits 73.31 px right and 47.17 px down from the inset
                // origin.
                var x = panel.x + 32 + Mathf.Repeat(i * 73.31f, panel.width - 64); var y = panel.y + 90 + Mathf.Repeat(i * 47.17f, panel.height - 138);
                // Every seventh dot (i = 0, 7, 14…) is 2 px and brighter.
                CrystalFill(new Rect(x, y, i % 7 == 0 ? 2 : 1, i % 7 == 0 ? 2 : 1), new Color(0.53f, 0.72f, 0.9f, i % 7 == 0 ? 0.28f : 0.12f));
            }
            // The frame art is split at v = 0.838. Its top 16.2% is stretched into a fixed 52 px
            // header and the rest into the body, so the header does not stretch with panel height.
            // Without art a plain 3 px border is drawn.
            if (art.SelectorFrame) { GUI.DrawTextureWithTexCoords(new Rect(panel.x, panel.y, panel.width, 52), art.SelectorFrame, new Rect(0, 0.838f, 1, 0.162f), true); GUI.DrawTextureWithTexCoords(new Rect(panel.x, panel.y + 52, panel.width, panel.height - 52), art.SelectorFrame, new Rect(0, 0, 1, 0.838f), true); }
            else CrystalBorder(panel, new Color(0.45f, 0.55f, 0.64f), 3);
        }
        /// <summary>
        /// Closes the pause menu and draws nothing when there is no active travel controller or it
        /// does not own the current save.
        /// </summary>
        void DrawCrystalSelector(float width, float height)
        {
            var travel = IslandCrystalTravel.Active;
            if (!travel || !travel.OwnsCurrentSave) { SetPauseMenuOpen(false); return; }
            EnsureCrystalStyles();
            // Panel is capped at 1120×650, keeps 20 px side margins and 18 px top and bottom
            // margins, and is centred. On a 1280×720 screen it is 1120×650 at (80, 35).
            var panel = new Rect((width - Mathf.Min(1120, width - 40)) * 0.5f, Mathf.Max(18, (height - Mathf.Min(650, height - 36)) * 0.5f), Mathf.Min(1120, width - 40), Mathf.Min(650, height - 36));
            DrawCrystalFrame(panel, travel.Art);
            GUI.Label(new Rect(panel.x + 90, panel.y + 51, panel.width - 180, 42), "Paths Remembered", crystalTitle);
            var subtitle = crystalSubtitle; GUI.Label(new Rect(panel.x + 72, panel.y + 95, panel.width - 144, 28), "Return to places you have discovered", subtitle);
            // Returns right after closing so nothing else is drawn or clicked this frame.
            if (CrystalControl(new Rect(panel.xMax - 77, panel.y + 53, 40, 40), "×")) { SetPauseMenuOpen(false); return; }
            // Content is the panel minus 38 px margins; below 620 px the list and detail pane
            // stack vertically instead of sitting side by side.
            var x = panel.x + 38f; var y = panel.y + 139f; var content = panel.width - 76f; var vertical = content < 620f;
            if (!travel.AtHomeCrystal)
            {
                // At the cave entrance the shown place is the cave; otherwise it is the nearby
                // island, which may be absent, giving the name "Crystal" and no icon.
                var place = travel.AtCaveEntrance ? RememberedDestination.CrystalCave : travel.NearbyIsland;
                var name = place.HasValue ? IslandTravelArt.DisplayName(place.Value) : "Crystal";
                GUI.Label(new Rect(x, y, content, 42), name + " · " + (travel.AtCaveEntrance ? "Entrance crystal" : "Return crystal"), crystalCentred);
                if (place.HasValue && travel.Art.Icon(place.Value)) GUI.DrawTexture(new Rect(x, y + 42, content, Mathf.Max(70, panel.height - 345)), travel.Art.Icon(place.Value), ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(x, panel.yMax - 139, content, 38), "Your travelling friends return with you.", subtitle);
                if (travel.AtCaveEntrance)
                {
                    // The two buttons split the width 58/42 with an 8 px gap. Travel(null) is what
                    // the return-to-Haven buttons pass.
                    if (CrystalControl(new Rect(x, panel.yMax - 92, content * 0.58f - 8, 48), "Enter Crystal Cave", false, true))
                        travel.Travel(RememberedDestination.CrystalCave);
                    if (CrystalControl(new Rect(x + content * 0.58f, panel.yMax - 92, content * 0.42f, 48), "Return to Haven")) travel.Travel(null);
                }
                else if (CrystalControl(new Rect(x, panel.yMax - 92, content, 48), "Return to Haven", false, true)) travel.Travel(null);
                // The remote-crystal view ends here; the map, list and detail pane below appear
                // only at the home crystal.
                return;
            }
            // Switching between map and list resets scrolling because the two views have different
            // content heights.
            if (CrystalControl(new Rect(x, y, 88, 34), "Map", crystalMapView, false)) { crystalMapView = true; crystalScroll = Vector2.zero; }
            if (CrystalControl(new Rect(x + 97, y, 88, 34), "List", !crystalMapView, false)) { crystalMapView = false; crystalScroll = Vector2.zero; }
            var listWidth = vertical ? content : content * 0.61f;
            var rowsHeight = vertical ? (panel.height - 180) * 0.52f : panel.height - 180;
            var list = new List<RememberedDestination>();
            // Entries follow the enum's declaration order, which also fixes the order of the map
            // paths. A destination appears only if it is both remembered (Has) and available.
            foreach (RememberedDestination place in System.Enum.GetValues(typeof(RememberedDestination))) if (travel.Has(place) && travel.IsAvailable(place)) list.Add(place);
            var listRect = new Rect(x, y + 45, listWidth, rowsHeight - 45);
            // Defaults the selection to the first entry; with an empty list it stays unset and the
            // detail pane shows the hint.
            if (!selectedCrystalIsland.HasValue && list.Count > 0) selectedCrystalIsland = list[0];
            // Tile size is clamped to 60–186 px by 45% of the list width and by row height: one
            // row must fit when stacked, two otherwise. Example: list width 600 and height 400
            // side by side gives min(186, 258.3, 151) = 151, so stride = 179.
            var tile = Mathf.Max(60, Mathf.Min(186, (listWidth - 26) * 0.45f, vertical ? listRect.height - 58 : (listRect.height - 98) * 0.5f)); var stride = tile + 28;
            // Zigzag layout: even indices go in the left column, odd ones in the right column 18
            // px lower, two per row. With width 600 and tile 151, index 3 centres at (368.5,
            // 272.95).
            Vector2 Centre(int i) { return new Vector2((i % 2) * (listWidth - 26) * 0.5f + tile * 0.5f + 6, (i / 2) * stride + tile * 0.45f + (i % 2) * 18 + 8); }
            // Map height is ceil(count/2) rows × stride + 44; list height is 82 px per row + 8, so
            // five list entries need 418 px.
            var contentHeight = crystalMapView ? Mathf.Ceil(list.Count / 2f) * stride + 44 : list.Count * 82 + 8;
            // The virtual height never drops below the view height, and the vertical scrollbar is
            // always shown.
            crystalScroll = SharedHudPresentation.BeginScrollView(listRect, crystalScroll, new Rect(0, 0, listWidth - 24, Mathf.Max(listRect.height, contentHeight)), false, true);
            // Paths between consecutive entries are drawn before the nodes so the icons cover
            // their ends.
            if (crystalMapView) for (var path = 1; path < list.Count; path++) DrawCrystalPath(Centre(path - 1), Centre(path));
            for (var index = 0; index < list.Count; index++)
            {
                var destination = list[index]; var icon = travel.Art.Icon(destination); var selected = selectedCrystalIsland == destination;
                if (crystalMapView)
                {
                    // The hit area extends 44 px below the tile to include the name and star.
                    var node = new Rect(Centre(index).x - tile * 0.5f, Centre(index).y - tile * 0.45f, tile, tile + 44);
                    if (GUI.Button(node, GUIContent.none, GUIStyle.none)) selectedCrystalIsland = destination;
                    // A selected icon is first drawn 2 px larger with an orange tint as a glow,
                    // then drawn normally on top.
                    if (icon) { var art = new Rect(node.x + 2, node.y, tile - 4, tile - 10); if (selected) { var held = GUI.color; GUI.color = new Color(1f, 0.66f, 0.14f, 0.45f); GUI.DrawTexture(new Rect(art.x - 2, art.y - 2, art.width + 4, art.height + 4), icon, ScaleMode.ScaleToFit, true); GUI.color = held; } GUI.DrawTexture(art, icon, ScaleMode.ScaleToFit, true); }
                    var label = selected ? crystalSelectedLabel : crystalCentred; GUI.Label(new Rect(node.x - 4, node.y + tile - 10, tile + 8, 38), IslandTravelArt.DisplayName(destination), label);
                    DrawCrystalStar(new Vector2(node.center.x, node.yMax - 12), 5, IslandTravelArt.Colour(destination));
                    continue;
                }
                // Rows are 76 px tall on an 82 px stride, leaving a 6 px gap; coordinates are
                // inside the scroll view.
                var row = new Rect(0, index * 82, listWidth - 28, 76);
                CrystalFill(row, selected ? new Color(0.11f, 0.2f, 0.27f, 0.9f) : new Color(0.025f, 0.065f, 0.11f, 0.75f));
                CrystalBorder(row, selected ? CrystalGold : new Color(0.26f, 0.37f, 0.46f, 0.5f));
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) selectedCrystalIsland = destination;
                if (icon) GUI.DrawTexture(new Rect(6, row.y + 2, 74, 72), icon, ScaleMode.ScaleToFit, true);
                var name = crystalHeading; GUI.Label(new Rect(92, row.y + 8, listWidth - 130, 32), IslandTravelArt.DisplayName(destination), name);
                var symbol = crystalSmall; GUI.Label(new Rect(92, row.y + 43, listWidth - 130, 27), IslandTravelArt.Symbol(destination), symbol);
            }
            if (list.Count == 0) GUI.Label(new Rect(8, 8, listWidth - 40, 130), "Awaken a small crystal at a destination to remember the way back here.", crystalBody);
            SharedHudPresentation.EndScrollView();
            // The detail pane goes below the list when stacked, ending 42 px above the panel
            // bottom, or to its right with an 18 px gap and the same height as the list.
            var selectedX = vertical ? x : x + listWidth + 18; var selectedY = vertical ? y + rowsHeight + 10 : y; var selectedWidth = vertical ? content : content - listWidth - 18; var selectedHeight = vertical ? panel.yMax - selectedY - 42 : rowsHeight;
            var arrival = new Rect(selectedX, selectedY, selectedWidth, selectedHeight);
            CrystalFill(arrival, new Color(0.002f, 0.005f, 0.013f, 1f)); CrystalBorder(arrival, new Color(0.5f, 0.43f, 0.29f, 0.8f));
            var inner = new Rect(arrival.x + 15, arrival.y + 15, arrival.width - 30, arrival.height - 30);
            // Until the paths are awakened the pane shows the Glimmer prompt instead of a travel
            // button, even when destinations are listed.
            if (!travel.PathsAwakened)
            {
                GUI.Label(new Rect(inner.x, inner.y + 14, inner.width, Mathf.Max(60, inner.height - 100)), "Invite Glimmer to the Haven crystal. Share a quiet moment watching its light to open the remembered paths.", crystalBody);
                // Combines the outer enabled state with CanLearnWithGlimmer and restores it
                // afterwards, so only this button is affected.
                var held = GUI.enabled; GUI.enabled = held && travel.CanLearnWithGlimmer;
                if (CrystalControl(new Rect(inner.x, inner.yMax - 68, inner.width, 64), "Explore the crystal with Glimmer", false, true)) travel.LearnWithGlimmer();
                GUI.enabled = held;
            }
            else if (selectedCrystalIsland.HasValue)
            {
                var destination = selectedCrystalIsland.Value; var art = travel.Art.Icon(destination);
                // The image keeps at least 50 px and leaves 166 px below it for the name, star,
                // subtitle and button, which are laid out up from the pane bottom.
                if (art) GUI.DrawTexture(new Rect(inner.x, inner.y, inner.width, Mathf.Max(50, inner.height - 166)), art, ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(inner.x, inner.yMax - 162, inner.width, 42), IslandTravelArt.DisplayName(destination), crystalCentred);
                DrawCrystalStar(new Vector2(inner.center.x, inner.yMax - 112), 9, IslandTravelArt.Colour(destination));
                GUI.Label(new Rect(inner.x, inner.yMax - 95, inner.width, 36), "A familiar landing · " + IslandTravelArt.Symbol(destination), subtitle);
                if (CrystalControl(new Rect(inner.x, inner.yMax - 54, inner.width, 50), "Travel to " + IslandTravelArt.DisplayName(destination), false, true)) travel.Travel(destination);
            }
            else
            {
                DrawCrystalStar(new Vector2(inner.center.x, inner.y + inner.height * 0.3f), 22, new Color(0.45f, 0.75f, 1f));
                GUI.Label(new Rect(inner.x, inner.y + inner.height * 0.45f, inner.width, Mathf.Max(60, inner.height * 0.45f)), "Choose a destination. Your travelling friends come with you.", crystalBody);
            }
        }
        /// <summary>
        /// A fixed 480×170 card, centred and 220 px above the bottom. It reads Notice from
        /// IslandCrystalTravel.Active without a check, so an active controller must exist whenever
        /// this is drawn.
        /// </summary>
        void DrawCrystalTravelProgress(float width, float height)
        {
            EnsureCrystalStyles(); var rect = new Rect((width - 480) * 0.5f, height - 220, 480, 170);
            CrystalFill(rect, new Color(0.015f, 0.04f, 0.08f, 0.97f)); CrystalBorder(rect, new Color(0.42f, 0.62f, 0.77f));
            GUI.Label(new Rect(rect.x + 22, rect.y + 18, rect.width - 44, 44), "Opening the path…", crystalHeading);
            GUI.Label(new Rect(rect.x + 22, rect.y + 64, rect.width - 44, 48), IslandCrystalTravel.Active.Notice, crystalBody);
            GUI.Label(new Rect(rect.x + 22, rect.y + 120, rect.width - 44, 34), "Menu pauses and cancels this trip.", crystalSmall);
        }
        /// <summary>
        /// Generates the 64×64 star once, white with only alpha varying, so each call colours it
        /// via GUI.color and scales it to a square of side 2×radius.
        /// </summary>
        void DrawCrystalStar(Vector2 centre, float radius, Color colour)
        {
            if (!crystalStarTexture)
            {
                crystalStarTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Travel four-point star", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color[64 * 64];
                for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
                {
                    // dx and dy are normalised distances from the texture centre, ranging from
                    // about 0.016 at the middle pixels to about 0.98 at the edges.
                    var dx = Mathf.Abs((x - 31.5f) / 32f); var dy = Mathf.Abs((y - 31.5f) / 32f);
                    // core is a sharp diamond where dx + dy < 0.46. rays makes thin spikes
                    // along both axes that fade toward the edges. halo adds a soft glow capped at
                    // 0.25.
                    var core = Mathf.Clamp01((0.46f - dx - dy) * 12f); var rays = Mathf.Exp(-Mathf.Min(dx, dy) * Mathf.Min(dx, dy) * 1400f) * Mathf.Clamp01(1 - Mathf.Max(dx, dy)); var halo = Mathf.Exp(-(dx * dx + dy * dy) * 12f) * 0.25f;
                    // The layers are added and clamped. At the centre the core term is clamp((0.46
                    // − 0.031) × 12) = 1, so the middle is fully opaque.
                    pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01(core + rays * 0.6f + halo));
                }
                // Uploads without mipmaps and drops the CPU-side pixel copy, so the texture can no
                // longer be read or edited.
                crystalStarTexture.SetPixels(pixels); crystalStarTexture.Apply(false, true);
            }
            var previous = GUI.color; GUI.color = colour; GUI.DrawTexture(new Rect(centre.x - radius, centre.y - radius, radius * 2, radius * 2), crystalStarTexture); GUI.color = previous;
        }
        void DrawCrystalPath(Vector2 from, Vector2 to)
        {
            // Bounds and the curve depend only on the offset between the endpoints, so textures
            // are cached by the rounded offset and reused for equal spacing.
            var delta = to - from; var key = new Vector2(Mathf.Round(delta.x), Mathf.Round(delta.y));
            // Padding of 4 px horizontally and 30 px vertically leaves room for the 24 px arc and
            // its glow.
            var bounds = new Rect(Mathf.Min(from.x, to.x) - 4, Mathf.Min(from.y, to.y) - 30, Mathf.Abs(delta.x) + 8, Mathf.Abs(delta.y) + 60);
            if (!crystalCurveTextures.TryGetValue(key, out var texture))
            {
                // The cache holds at most 16 curves; once full, every stored texture is destroyed
                // and the cache starts empty rather than evicting one entry.
                if (crystalCurveTextures.Count >= 16) { foreach (var stored in crystalCurveTextures.Values) Object.Destroy(stored); crystalCurveTextures.Clear(); }
                texture = new Texture2D(256, 192, TextureFormat.RGBA32, false) { name = "Travel curved starlight", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color[256 * 192];
                for (var x = 0; x < 256; x++)
                {
                    // t is each column's position between the endpoints; columns in the side
                    // padding fall outside 0–1 and stay transparent.
                    var t = (bounds.x + (x + 0.5f) / 256 * bounds.width - from.x) / delta.x; if (t < 0 || t > 1) continue;
                    // A straight line plus a sine bump that peaks at 24 px at the midpoint,
                    // downward in GUI coordinates.
                    var curve = Mathf.Lerp(from.y, to.y, t) + Mathf.Sin(t * Mathf.PI) * 24;
                    for (var y = 0; y < 192; y++)
                    {
                        // The row index is flipped because texture rows count up from the bottom
                        // while GUI y grows downward.
                        var distance = Mathf.Abs(bounds.y + (1 - (y + 0.5f) / 192) * bounds.height - curve);
                        // A sharp bright line plus a wider glow at quarter strength.
                        var alpha = Mathf.Clamp01(Mathf.Exp(-distance * distance / 0.7f) + Mathf.Exp(-distance * distance / 12f) * 0.25f);
                        pixels[y * 256 + x] = new Color(0.64f, 0.84f, 1, alpha);
                    }
                }
                texture.SetPixels(pixels); texture.Apply(false, true);
                crystalCurveTextures.Add(key, texture);
            }
            GUI.DrawTexture(bounds, texture);
            // Three stars at t = 0.25, 0.5 and 0.75 follow the same arc as the texture; the middle
            // one is larger (6 versus 3).
            for (var i = 1; i < 4; i++) { var t = i / 4f; DrawCrystalStar(Vector2.Lerp(from, to, t) + Vector2.up * Mathf.Sin(t * Mathf.PI) * 24, i == 2 ? 6 : 3, new Color(0.8f, 0.92f, 1)); }
        }
        /// <summary>
        /// Releases the font and generated textures. The star texture and curve cache are rebuilt
        /// lazily on the next draw because their checks test for a missing object.
        /// </summary>
        void DestroyCrystalVisuals()
        {
            if (crystalSerif) Destroy(crystalSerif);
            if (crystalStarTexture) Destroy(crystalStarTexture);
            foreach (var texture in crystalCurveTextures.Values) if (texture) Destroy(texture);
            crystalCurveTextures.Clear();
        }
        /// <summary>
        /// Opens the calendar on the breakfast page only when a visit controller owns the save and
        /// breakfast can be chosen or is already running; otherwise it changes nothing and returns
        /// false.
        /// </summary>
        bool TryOpenDawnBreakfastChoices()
        {
            var visit = HavenCampVisitController.Active;
            if (!visit || !visit.OwnsCurrentSave || (!visit.CanChooseDawnBreakfast && !visit.IsDawnBreakfastActive)) return false;
            SetCalendarOpen(true);
            dawnBreakfastChoicesOpen = true;
            return true;
        }
        /// <summary>
        /// Draws inside a scroll view with a fixed 480 px content height, and closes the calendar
        /// if the visit controller is gone or does not own the save.
        /// </summary>
        void DrawDawnBreakfastChoices(Rect panel)
        {
            var visit = HavenCampVisitController.Active;
            var width = panel.width - 84f;
            if (!visit || !visit.OwnsCurrentSave) { SetCalendarOpen(false); return; }
            dawnBreakfastChoiceScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32f, panel.y + 82f, panel.width - 64f, panel.height - 104f), dawnBreakfastChoiceScroll, new Rect(0f, 0f, width, 480f), false, true);
            GUI.Label(new Rect(0f, 0f, width, 190f), "Tide: Shall we find breakfast before the island wakes? We can rest until 03:48, then leave the tent together. Our friends can watch from the dry bank while you swim with me. Catch one fish for each of us, return to camp and cook them at the nearby fire. After dawn, we'll share breakfast inside our tent.", OccasionBodyStyle);
            var enabled = GUI.enabled;
            // While an outing runs, the page shows its counts and a cancel button; otherwise it
            // shows a start button enabled only when breakfast can be chosen. Both buttons close
            // the calendar before acting.
            if (visit.IsDawnBreakfastActive)
            {
                GUI.Label(new Rect(0f, 200f, width, 68f), $"Our outing: {visit.BreakfastCaught} fish found together · {visit.BreakfastCooked} cooked.", OccasionBodyStyle);
                if (GUI.Button(new Rect(0f, 280f, width, 42f), "Leave breakfast for another morning", OccasionButtonStyle))
                { SetCalendarOpen(false); visit.CancelDawnBreakfast(); }
            }
            else
            {
                GUI.enabled = enabled && visit.CanChooseDawnBreakfast;
                if (GUI.Button(new Rect(0f, 200f, width, 42f), "Choose our dawn breakfast with Tide", OccasionButtonStyle))
                { SetCalendarOpen(false); visit.TryBeginDawnBreakfast(); }
            }
            // The journal button works only once the mission with this id is unlocked; if no
            // timeline controller exists, the offer is skipped.
            GUI.enabled = enabled && HavenIslandMissions.Unlocked("haven-breakfast-before-world-wakes");
            if (GUI.Button(new Rect(0f, 340f, width, 42f), "Follow this invitation in the journal", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                Object.FindFirstObjectByType<Missions.MissionTimelineController>()?.OfferMission("haven-breakfast-before-world-wakes");
            }
            // Restores the enabled state saved at the start so the closing text and later GUI are
            // unaffected.
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, 420f, width, 60f), visit.State.HasDawnBreakfast ? "We remember our first dawn breakfast. Later mornings can bring different company and things to notice." : "Close this page to spend time together. The world is paused while you choose.", OccasionSmallStyle);
            SharedHudPresentation.EndScrollView();
        }
    }
}
