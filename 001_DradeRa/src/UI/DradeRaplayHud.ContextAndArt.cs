/*
 * Draws the gameplay HUD's bottom prompt panel and floating name tags, builds its GUI styles, and
 * paints its textures in code. DrawContext shows the selected source's prompt, and
 * DrawNearbyLabels tags found dragonettes near the player. Both draw through styles that
 * EnsureStyles builds once from textures made by CreateRuntimeArt. CreateRuntimeArt must therefore
 * run before the first EnsureStyles; otherwise those styles keep null backgrounds, because the
 * null guard stops them from being rebuilt. DestroyRuntimeArt frees the textures, which are
 * flagged HideAndDontSave and so are not unloaded automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Community;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        private int calendarYear = 1;
        private bool crystalMapView = true;
        private readonly Dictionary<Vector2, Texture2D> crystalCurveTextures = new();
        private int crystalTextSize = -1;
        private HavenGiftReason giftReason = HavenGiftReason.MusicInTheWind;
        private int occasionDay = 1;
        private string occasionFeedback = string.Empty;
        private int occasionStyleSize = -1;
        private float contextPanelHeight = 128f;
        private int queuedContextFrame = -1;
        private float chooserTimeScale = 1f;
        private readonly List<DragonetteRecoveryController> displayedParty = new();
        private int displayedPartyFrame = -1;
        private int journalCalendarDay = 1;
        private HavenFriend keepsakeRecipient = HavenFriend.Glimmer;
        private HavenGiftDesign keepsakeForm = HavenGiftDesign.WarmStone;
        /// <summary>
        /// Inspector-assigned headshots; the array starts with seven slots, the same count as
        /// DragonColors.
        /// </summary>
        [Header("Actual Dragonette Headshots")]
        [SerializeField] private Texture2D[] newbornHeadshots = new Texture2D[7];
        private readonly List<IGameplayHudSource> sources = new();
        private static readonly Color CrystalGold = new(1f, 0.80f, 0.45f);
        private DragonetteRecoveryController[] dragonettes = Array.Empty<DragonetteRecoveryController>();
        private static readonly Dictionary<string, string> friendlyNames = new();
        private bool residentNameLabelsVisible = true;
        private float timeScaleBeforePause = 1f;
        /// <summary>
        /// Enum value tables are read by reflection once per type and cached in static fields,
        /// rather than queried on every GUI pass.
        /// </summary>
        private static readonly HavenMemoryKind[] memoryKinds = (HavenMemoryKind[])Enum.GetValues(typeof(HavenMemoryKind));
        private static readonly HavenFriend[] memoryFriends = (HavenFriend[])Enum.GetValues(typeof(HavenFriend));
        private static readonly HavenGiftMaterial[] giftMaterials = (HavenGiftMaterial[])Enum.GetValues(typeof(HavenGiftMaterial));
        /// <summary>
        /// Static, so one value is shared by every HUD instance instead of being kept per
        /// component.
        /// </summary>
        private static int menuTransitionFrame = -1;
        private int contextClaimFrame = -1;
        public enum ContextActionRoute
        {
            Interact,
            Calendar,
            Party,
            Fire
        }
        private static readonly DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage[] adminAges =
            (DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage[])Enum.GetValues(typeof(DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage));
        public enum JournalPage { Invitations, Calendar, Supplies, Memories, Weather }
        /// <summary>
        /// One tint per dragon icon; CreateRuntimeArt turns each entry into an icon, in this order,
        /// so dragonIcons lines up index for index with this array.
        /// </summary>
        private static readonly Color[] DragonColors =
        {
            new(0.93f, 0.22f, 0.67f),
            new(0.95f, 0.67f, 0.16f),
            new(0.48f, 0.24f, 0.91f),
            new(0.13f, 0.76f, 0.78f),
            new(0.94f, 0.25f, 0.13f),
            new(0.55f, 0.84f, 0.16f),
            new(0.88f, 0.94f, 1f)
        };
        /// <summary>
        /// Selects which shape CreateSymbolIcon rasterizes over the shared round backdrop.
        /// </summary>
        private enum Symbol { Fish, Flame, Heart, Nest, Wood }
        /// <summary>
        /// Draws nothing unless a selected source supplies a prompt. The detail text is measured at
        /// a 360-pixel wrap width, with a 36-pixel minimum, and the panel grows to fit it. For
        /// example, a one-line detail gives bodyHeight 36 and panelHeight 84, so the 660-wide,
        /// horizontally centred panel sits 24 pixels above the bottom edge.
        /// </summary>
        private void DrawContext(float width, float height)
        {
            if (!TryGetSelectedContext(out IGameplayHudSource source, out GameplayHudPrompt context))
            {
                return;
            }

            float bodyHeight = Mathf.Max(36f, wrappedBodyStyle.CalcHeight(new GUIContent(context.Detail), 360f));
            float panelContent = Mathf.Max(bodyHeight, 34f);
            float panelHeight = 48f + panelContent;
            Rect rect = new(width * 0.5f - 330f, height - panelHeight - 24f, 660f, panelHeight);
            DrawPanel(rect, panelStrongTexture, context.Accent);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 10f, rect.width - 36f, 24f), context.Title, titleStyle);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 38f, 360f, bodyHeight), context.Detail, wrappedBodyStyle);
            // A non-blank key gets a boxed key cap with the action beside it; otherwise the action
            // wraps alone in the right column, which starts at 396 so it clears the 360-wide
            // detail column.
            if (!string.IsNullOrWhiteSpace(context.Key))
            {
                // Centres the 30-pixel key cap within the content height. With panelContent 36,
                // keyTop is rect.y + 43.
                float keyTop = rect.y + 40f + Mathf.Max(0f, (panelContent - 30f) * 0.5f);
                Rect keyRect = new(rect.x + 396f, keyTop, 82f, 30f);
                GUI.Box(keyRect, GUIContent.none, cyanGlassStyle);
                GUI.Label(keyRect, context.Key, keyStyle);
                // The action fills from a 10-pixel gap after the key cap to 24 pixels short of the
                // right edge, which is 158 pixels for the 660-wide panel.
                GUI.Label(new Rect(keyRect.xMax + 10f, keyRect.y, rect.xMax - keyRect.xMax - 24f, 30f), context.Action, bodyStyle);
            }
            else
            {
                GUI.Label(new Rect(rect.x + 396f, rect.y + 40f, 238f, panelContent), context.Action, wrappedBodyStyle);
            }
        }
        /// <summary>
        /// Tags each found dragonette within 12 units of the player on the ground plane. The tag
        /// shows its name, a live activity status while its social presentation is running, and the
        /// distance rounded to whole metres.
        /// </summary>
        private void DrawNearbyLabels(float width, float height)
        {
            if (!residentNameLabelsVisible || player == null || gameplayCamera == null)
            {
                return;
            }
            var visibleDragons = dragonettes.Where(item => IsFound(item) && PlanarDistance(item.transform.position, player.position) <= 12f);

            foreach (var dragon in visibleDragons)
            {
                Vector3 screen = gameplayCamera.WorldToScreenPoint(dragon.transform.position + Vector3.up * 0.9f);
                // A non-positive depth means the point is behind the camera, where the projected x
                // and y would be meaningless.
                if (screen.z <= 0f)
                {
                    continue;
                }
                Rect safe = SharedHudPresentation.SafeArea(Screen.width, Screen.height, Screen.safeArea);
                float scale = SharedHudPresentation.Scale(safe);
                // Screen space has its origin at the bottom-left and GUI space at the top-left, so
                // y is flipped; the safe-area offset is then removed and both axes divided by the
                // HUD scale. For example, screen (500, 300) on a 1080-high display with safe
                // origin (0, 0) and scale 1 gives (500, 780).
                float x = (screen.x - safe.x) / scale, y = (Screen.height - screen.y - safe.y) / scale;
                var social = dragon.GetComponent<DragonetteSocialActivityPresentation>();
                string activity = social != null && social.IsPresenting ? "  •  " + social.ShortStatus : string.Empty;
                string text = $"◇  {dragon.Identity.DisplayName}{activity}  •  {Mathf.RoundToInt(PlanarDistance(dragon.transform.position, player.position))} m";
                // The 144×26 tag is centred horizontally on the projected point and starts 18
                // units above it.
                var rect = new Rect(x - 72f, y - 18f, 144f, 26f);
                GUI.Box(rect, GUIContent.none, mutedGlassStyle);
                GUI.Label(rect, text, smallStyle);
            }
        }
        /// <summary>
        /// A null reference or the Lost state counts as not found, so such dragonettes never get a
        /// tag.
        /// </summary>
        private static bool IsFound(DragonetteRecoveryController item) => item != null && item.State != DragonetteRecoveryState.Lost;
        /// <summary>
        /// Ignores height by measuring only the x/z components, so a dragonette above or below the
        /// player still counts as near.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        /// <summary>
        /// With the field-journal theme, only a paper box is drawn and the texture and border
        /// colour are ignored. Otherwise a tinted frame is drawn 2 pixels larger behind a glass
        /// body, and a faint highlight line runs along the top.
        /// </summary>
        private void DrawPanel(Rect rect, Texture texture, Color border)
        {
            if (fieldJournalTheme)
            {
                GUI.Box(rect, GUIContent.none, SharedHudPresentation.Paper);
                return;
            }
            // GUI.color tints every later draw call, so it is set for the frame only and reset to
            // white before the body and again at the end.
            GUI.color = border;
            GUI.Box(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), GUIContent.none, borderStyle);
            GUI.color = Color.white;
            // The style is chosen by texture identity: the strong and success textures get their
            // own styles, and any other texture falls back to the plain glass style.
            GUIStyle style = texture == panelStrongTexture ? strongGlassStyle : texture == successTexture ? successGlassStyle : glassStyle;
            GUI.Box(rect, GUIContent.none, style);
            GUI.color = new Color(0.88f, 1f, 1f, 0.20f);
            // The 1-pixel highlight is inset 18 pixels on each side; Max keeps the width at zero
            // instead of negative for panels narrower than 36 pixels.
            GUI.DrawTexture(new Rect(rect.x + 18f, rect.y + 2f, Mathf.Max(0f, rect.width - 36f), 1f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Builds the styles once; the non-null titleStyle short-circuits every later call. It
        /// reads GUI.skin, which Unity only allows from inside OnGUI. Derived styles copy their
        /// base when constructed, so later edits to a base style do not reach them.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null) { return; }
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            titleStyle.normal.textColor = new Color(0.90f, 1f, 1f);
            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            bodyStyle.normal.textColor = Color.white;
            smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            smallStyle.normal.textColor = new Color(0.78f, 0.90f, 0.92f);
            missionSummaryStyle = new GUIStyle(smallStyle) { wordWrap = false };
            wrappedBodyStyle = new GUIStyle(bodyStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
            wrappedSmallStyle = new GUIStyle(smallStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
            countStyle = new GUIStyle(bodyStyle) { fontSize = 17 };
            keyStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
            centeredStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
            glassStyle = CreateGlassStyle(panelTexture);
            strongGlassStyle = CreateGlassStyle(panelStrongTexture);
            borderStyle = CreateGlassStyle(glassBorderTexture);
            mutedGlassStyle = CreateGlassStyle(mutedTexture);
            audioButtonStyle = new GUIStyle(mutedGlassStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 9,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip
            };
            audioButtonStyle.normal.textColor = new Color(0.90f, 1f, 1f);
            audioButtonStyle.hover.textColor = Color.white;
            audioButtonStyle.active.textColor = Color.white;
            successGlassStyle = CreateGlassStyle(successTexture);
            cyanGlassStyle = CreateGlassStyle(cyanTexture);
            rowButtonStyle = CreateGlassStyle(mutedTexture);
            rowButtonStyle.hover.background = hoverTexture;
            rowButtonStyle.active.background = cyanTexture;
            compassCardinalStyle = new GUIStyle(centeredStyle) { fontSize = 14, fontStyle = FontStyle.Bold };
            compassCardinalStyle.normal.textColor = new Color(0.88f, 1f, 1f);
            compassTickStyle = new GUIStyle(centeredStyle) { fontSize = 10, fontStyle = FontStyle.Normal };
            compassTickStyle.normal.textColor = new Color(0.68f, 0.84f, 0.88f);
            compassTargetStyle = new GUIStyle(centeredStyle) { fontSize = 12, fontStyle = FontStyle.Bold };
            compassTargetStyle.normal.textColor = new Color(0.98f, 0.83f, 0.36f);
            compassTargetFitStyle = new GUIStyle(compassTargetStyle) { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
        }

        /// <summary>
        /// The 28-pixel nine-slice border matches the 28-pixel corner radius of the rounded
        /// textures, so the corners stay unstretched while the centre scales.
        /// </summary>
        private static GUIStyle CreateGlassStyle(Texture2D texture)
        {
            return new GUIStyle
            {
                border = new RectOffset(28, 28, 28, 28),
                padding = new RectOffset(0, 0, 0, 0),
                normal = { background = texture }
            };
        }

        /// <summary>
        /// Paints every HUD texture in code. All panel textures are 64 pixels with a 28-pixel
        /// corner radius; they differ only in fill and gloss colour.
        /// </summary>
        private void CreateRuntimeArt()
        {
            panelTexture = CreateRoundedTexture(64, new Color(0.08f, 0.18f, 0.23f, 0.64f), 28f, new Color(0.36f, 0.64f, 0.72f, 0.14f));
            panelStrongTexture = CreateRoundedTexture(64, new Color(0.055f, 0.13f, 0.18f, 0.82f), 28f, new Color(0.42f, 0.76f, 0.84f, 0.18f));
            cyanTexture = CreateRoundedTexture(64, new Color(0.13f, 0.69f, 0.76f, 0.90f), 28f, new Color(0.70f, 1f, 1f, 0.24f));
            mutedTexture = CreateRoundedTexture(64, new Color(0.07f, 0.22f, 0.27f, 0.66f), 28f, new Color(0.42f, 0.72f, 0.78f, 0.14f));
            successTexture = CreateRoundedTexture(64, new Color(0.07f, 0.34f, 0.31f, 0.82f), 28f, new Color(0.56f, 1f, 0.78f, 0.22f));
            glassBorderTexture = CreateRoundedTexture(64, new Color(0.80f, 0.98f, 1f, 0.74f), 28f, Color.clear);
            hoverTexture = CreateRoundedTexture(64, new Color(0.13f, 0.42f, 0.48f, 0.82f), 28f, new Color(0.70f, 1f, 1f, 0.20f));
            dragonIcons = DragonColors.Select(CreateDragonIcon).ToArray();
            fishIcon = CreateSymbolIcon(new Color(0.97f, 0.38f, 0.34f), Symbol.Fish);
            cookedFishIcon = CreateSymbolIcon(new Color(1f, 0.65f, 0.19f), Symbol.Flame);
            feedIcon = CreateSymbolIcon(new Color(0.95f, 0.32f, 0.55f), Symbol.Heart);
            nestIcon = CreateSymbolIcon(new Color(0.42f, 0.76f, 0.32f), Symbol.Nest);
            woodIcon = CreateSymbolIcon(new Color(0.78f, 0.51f, 0.25f), Symbol.Wood);
            celestialDiscTexture = CreateDiscTexture(64);
        }

        /// <summary>
        /// Gathers the textures into one list so that ones still null, because creation never ran
        /// or failed, are skipped instead of passed to Destroy.
        /// </summary>
        private void DestroyRuntimeArt()
        {
            DestroyCrystalVisuals();
            var textures = new List<Texture2D> { panelTexture, panelStrongTexture, cyanTexture, mutedTexture, successTexture, glassBorderTexture, hoverTexture, fishIcon, cookedFishIcon, feedIcon, nestIcon, woodIcon, celestialDiscTexture };
            if (dragonIcons != null) { textures.AddRange(dragonIcons); }
            foreach (Texture2D texture in textures.Where(item => item != null)) { UnityEngine.Object.Destroy(texture); }
        }

        /// <summary>
        /// Makes a white disc whose alpha falls off across one pixel at the rim. For size 64 the
        /// centre is 31.5 and the radius 30.5, so a pixel 31 from the centre gets alpha 0.5 and any
        /// pixel 31.5 or farther is transparent.
        /// </summary>
        private static Texture2D CreateDiscTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Vector2 center = new((size - 1f) * 0.5f, (size - 1f) * 0.5f);
            float radius = center.x - 1f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius + 1f - distance)));
                }
            }

            // Apply without mipmaps and mark the texture non-readable, which drops the CPU-side
            // pixel copy once uploaded.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// dx and dy measure how far a pixel lies outside the inner rectangle that the corners
        /// curve around, and are zero inside it. For size 64 and radius 28, pixel (0, 0) is 39.6
        /// away, so its shape is 0 and the corner is clear; pixel (10, 30) is 18 away, so its shape
        /// is 1.
        /// </summary>
        private static Texture2D CreateRoundedTexture(int size, Color color, float radius, Color gloss)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++) { for (int x = 0; x < size; x++) {
                float dx = Mathf.Max(new[] { radius - x, 0f, x - (size - 1f - radius) });
                float dy = Mathf.Max(new[] { radius - y, 0f, y - (size - 1f - radius) });
                float shape = Mathf.Clamp01(radius + 0.75f - Mathf.Sqrt(dx * dx + dy * dy));
                // Gloss is zero below 52% of the height and ramps to full at the top row. Texture
                // row 0 is the bottom, so the sheen sits toward the panel's top.
                float top = Mathf.Clamp01((y - size * 0.52f) / (size * 0.48f));
                // Gloss only shifts the colour, weighted by its own alpha; the final alpha is
                // overwritten with the fill alpha times the rounded-corner mask.
                Color c = Color.Lerp(color, gloss, top * gloss.a); c.a = color.a * shape; texture.SetPixel(x, y, c); } }
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Rasterizes a 48-pixel icon around centre 23.5 in layers, with later tests overwriting
        /// earlier ones: a backdrop disc of radius 21 (441 is 21 squared), a tinted head of radius
        /// 14.5 and body ellipse, pale wing wedges, white eyes of radius about 2.8 at (±6, −1),
        /// then dark pupils of radius about 1.6.
        /// </summary>
        private static Texture2D CreateDragonIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            for (int y = 0; y < 48; y++) { for (int x = 0; x < 48; x++) {
                var p = new Vector2(x - 23.5f, y - 23.5f); bool circle = p.sqrMagnitude <= 441f; bool head = p.sqrMagnitude <= 210.25f;
                bool body = Mathf.Pow(p.x / 11f, 2f) + Mathf.Pow((p.y + 9f) / 7f, 2f) <= 1f;
                bool leftWing = p.y > 10f && p.y < 22f && p.x > -15f && p.x < -6f && p.y > p.x + 23f;
                bool rightWing = p.y > 10f && p.y < 22f && p.x < 15f && p.x > 6f && p.y > -p.x + 23f;
                Color c = circle ? new Color(0.04f, 0.17f, 0.20f, 0.96f) : Color.clear;
                if (head || body) { c = color; }
                if (leftWing || rightWing) { c = new Color(0.92f, 0.84f, 0.66f, 1f); }
                if ((p - new Vector2(6f, -1f)).sqrMagnitude < 8f || (p - new Vector2(-6f, -1f)).sqrMagnitude < 8f) { c = Color.white; }
                if ((p - new Vector2(6f, -1f)).sqrMagnitude < 2.5f || (p - new Vector2(-6f, -1f)).sqrMagnitude < 2.5f) { c = new Color(0.04f, 0.12f, 0.15f); }
                texture.SetPixel(x, y, c);
            } }
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Shares the radius-21 backdrop disc with the dragon icon; each Symbol case is a pure
        /// shape test, and pixels it accepts take the given colour over the backdrop.
        /// </summary>
        private static Texture2D CreateSymbolIcon(Color color, Symbol symbol)
        {
            Texture2D texture = NewIconTexture();
            for (int y = 0; y < 48; y++) { for (int x = 0; x < 48; x++) {
                var p = new Vector2(x - 23.5f, y - 23.5f); Color c = p.sqrMagnitude <= 441f ? new Color(0.05f, 0.20f, 0.20f, 0.94f) : Color.clear; bool on = false;
                switch (symbol) {
                    case Symbol.Fish:
                        on = Mathf.Pow((p.x + 3f) / 13f, 2f) + Mathf.Pow(p.y / 8f, 2f) <= 1f || (p.x > 8f && Mathf.Abs(p.y) < (p.x - 7f) * 0.8f); break;
                    case Symbol.Flame:
                        on = p.y > -15f && p.y < 15f && Mathf.Abs(p.x) < 12f - Mathf.Abs(p.y + 2f) * 0.38f && p.y < 17f - Mathf.Abs(p.x + 3f) * 1.15f; break;
                    case Symbol.Heart:
                        on = ((p - new Vector2(6f, 5f)).sqrMagnitude < 75f || (p - new Vector2(-6f, 5f)).sqrMagnitude < 75f) && p.y > -15f && p.y < 10f - Mathf.Abs(p.x) * 0.45f; break;
                    case Symbol.Nest:
                        on = p.y > -10f && p.y < 8f && Mathf.Pow(p.x / 15f, 2f) + Mathf.Pow((p.y + 2f) / 8f, 2f) <= 1f && !(p.y > 0f && Mathf.Pow(p.x / 11f, 2f) + Mathf.Pow((p.y + 1f) / 5f, 2f) <= 1f); break;
                    case Symbol.Wood:
                        bool a = Mathf.Abs(p.y - p.x * 0.28f + 4f) < 4f && p.x > -15f && p.x < 15f, b = Mathf.Abs(p.y - p.x * 0.28f - 5f) < 4f && p.x > -15f && p.x < 15f, v = Mathf.Abs(p.x) < 2.2f && p.y > -11f && p.y < 11f; on = a || b || v; break;
                }
                if (on) { c = color; } texture.SetPixel(x, y, c);
            } }
            texture.Apply(false, true);
            return texture;
        }

        private static Texture2D NewIconTexture() => new Texture2D(48, 48, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
    }
}
