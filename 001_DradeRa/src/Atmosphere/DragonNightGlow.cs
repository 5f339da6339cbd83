/*
 * Gives each dragonette a night-time glow in two parts: a colour added to the emission of its body
 * materials, and an optional point light. When renderers are cached, each child material that has
 * an emission colour is swapped for a shared copy of its source with emission switched on. The
 * night colour is then written per renderer through property blocks, so the source assets are
 * never edited. Each LateUpdate reads the night factor from the day-night controller, smooths it,
 * and drives both the body colour and the light. Enabled glows register in a static list, and a
 * shared budget refreshed at most every twelve frames lets only the three best-scoring on-screen
 * lights stay on. Disabling restores the source materials and their base emission.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// Adds only presence-specific colour and light. Shared asset materials stay
    /// untouched; night emission and render priority are local to this glow owner.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DragonNightGlow : MonoBehaviour
    {
        /// <summary>
        /// Lights farther than this from the main camera are never selected; the test compares
        /// squared values, so the limit is 576.
        /// </summary>
        const float LightVisibilityDistance = 24f;
        /// <summary>
        /// Sets the size of the shared selection arrays, so at most this many glow lights are on at
        /// once across all instances.
        /// </summary>
        const int MaximumNearbyLights = 3;
        /// <summary>
        /// Scales the palette colour added to emission; at full night a linear colour component of
        /// 1 adds .42.
        /// </summary>
        const float EmissionMultiplier = .42f;
        /// <summary>
        /// Minimum frame gap between light budget refreshes; with the start value of -1, the first
        /// refresh waits until frame 11.
        /// </summary>
        const int LightBudgetRefreshFrames = 12;
        /// <summary>
        /// Holds every enabled glow, shared across instances so the light budget can rank them
        /// together.
        /// </summary>
        static readonly List<DragonNightGlow> RegisteredGlows = new List<DragonNightGlow>();
        /// <summary>
        /// Maps each source material to one emission-enabled copy, shared by all glows that use
        /// that source.
        /// </summary>
        static readonly Dictionary<Material, Material> EmissionMaterialVariants =
            new Dictionary<Material, Material>();
        /// <summary>
        /// Maps each copy back to its source, so a renderer that already holds a copy is traced
        /// back to the asset material when it is cached again.
        /// </summary>
        static readonly Dictionary<Material, Material> VariantSources =
            new Dictionary<Material, Material>();

        [SerializeField]
        DragonettePalette palette = DragonettePalette.Midnight;

        [SerializeField]
        Color glowColor = new Color(.18f, .58f, 1f);

        [SerializeField, Range(0f, 3f)]
        float maximumIntensity = 1.15f;

        [SerializeField, Range(1f, 15f)]
        float range = 7.5f;

        [SerializeField]
        FantasyDayNightController atmosphere;

        [SerializeField]
        Light glowLight;

        /// <summary>
        /// Holds one entry per renderer and material slot that was given an emission copy; it is
        /// empty after a restore until renderers are cached again.
        /// </summary>
        readonly List<EmissiveRenderer> emissiveRenderers = new List<EmissiveRenderer>();

        public DragonettePalette Palette
        {
            get { return palette; }
        }

        public Color GlowColor
        {
            get { return glowColor; }
        }

        /// <summary>
        /// Set only by the shared light budget; a glow's light can turn on only while this is true.
        /// </summary>
        public bool IsLocalLightSelected { get; private set; }

        public int ActiveEmissionRendererCount
        {
            get
            {
                return emissiveRenderers.Count(target =>
                    target.Renderer != null &&
                    target.Renderer.enabled &&
                    target.Renderer.gameObject.activeInHierarchy);
            }
        }

        public bool UsesEmissionKeyword
        {
            get
            {
                // An empty list returns false here, because All on no entries would return true.
                return emissiveRenderers.Count > 0 &&
                    emissiveRenderers.All(target =>
                        target.VariantMaterial != null &&
                        target.VariantMaterial.IsKeywordEnabled("_EMISSION"));
            }
        }

        /// <summary>
        /// Records what was swapped into one material slot, so the slot can be tinted each frame
        /// and put back later.
        /// </summary>
        sealed class EmissiveRenderer
        {
            public Renderer Renderer;
            public int MaterialIndex;
            public Material SourceMaterial;
            public Material VariantMaterial;
            /// <summary>
            /// Emission colour read from the source material; the night colour is added to it each
            /// frame, and it is written back on restore.
            /// </summary>
            public Color BaseEmission;
            public MaterialPropertyBlock Properties;
        }

        /// <summary>Maps a dragonette palette to its night glow colour.</summary>
        public static Color GetPaletteGlowColor(DragonettePalette targetPalette)
        {
            // Palettes without a case, including Midnight, fall back to the same colour as the
            // serialized default.
            switch (targetPalette)
            {
                case DragonettePalette.Purple:
                    return new Color(.68f, .38f, 1f);
                case DragonettePalette.GoldGreen:
                    return new Color(.84705883f, .45882353f, .5686275f);
                case DragonettePalette.Pink:
                    return new Color(.9098039f, .4f, .24705882f);
                case DragonettePalette.Teal:
                    return new Color(.16f, .82f, .82f);
                case DragonettePalette.RedOrange:
                    return new Color(.8862745f, .7137255f, .24705882f);
                case DragonettePalette.Lime:
                    return new Color(.48f, .9f, .24f);
                case DragonettePalette.White:
                    return new Color(.72f, .86f, 1f);
                default:
                    return new Color(.18f, .58f, 1f);
            }
        }

        /// <summary>
        /// Keeps the current palette but recomputes its colour, so a light passed in here is set up
        /// straight away.
        /// </summary>
        public void Configure(FantasyDayNightController controller, Light light)
        {
            atmosphere = controller;
            glowLight = light;
            SetPalette(palette);
            ApplyLightSettings();
        }

        public void Configure(
            FantasyDayNightController controller,
            Light light,
            DragonettePalette newPalette
        )
        {
            atmosphere = controller;
            glowLight = light;
            SetPalette(newPalette);
            ApplyLightSettings();
        }

        public void SetPalette(DragonettePalette newPalette)
        {
            palette = newPalette;
            // Overwrites any serialized glow colour, so after Awake the palette alone decides the
            // colour.
            glowColor = GetPaletteGlowColor(palette);
            ApplyLightSettings();
        }

        public void RefreshBodyRenderers()
        {
            // Restoring first resets each slot's emission and material before the child renderers
            // are scanned again, for example after body parts were added or swapped.
            RestoreBodyRenderers();
            CacheEmissiveRenderers();
        }

        void Awake()
        {
            // Falls back to the controller exposed as active when none was assigned.
            if (atmosphere == null)
                atmosphere = FantasyDayNightController.Active;

            SetPalette(palette);
            CacheEmissiveRenderers();
            ApplyLightSettings();
        }

        void OnEnable()
        {
            if (!RegisteredGlows.Contains(this))
                RegisteredGlows.Add(this);
            // OnDisable clears the list, so re-enabling must cache again; on the first enable,
            // Awake has already filled it.
            if (emissiveRenderers.Count == 0)
                CacheEmissiveRenderers();
        }

        void OnDisable()
        {
            RegisteredGlows.Remove(this);
            // Turns the light off at once instead of waiting for the next budget refresh.
            IsLocalLightSelected = false;
            if (glowLight != null)
                glowLight.enabled = false;
            RestoreBodyRenderers();
        }

        void LateUpdate()
        {
            if (atmosphere == null)
                atmosphere = FantasyDayNightController.Active;

            // With no controller the night factor is 0, so the added colour is zero and the light
            // intensity is zero.
            float night = atmosphere != null ? atmosphere.NightFactor : 0f;
            // SmoothStep eases both ends: night .5 gives .5, and night .25 gives about .16.
            float glowStrength = Mathf.SmoothStep(0f, 1f, night);
            // This call is static and shared: the first glow to reach it in a due frame ranks
            // every glow, using its own night value.
            RefreshLightBudget(night);
            ApplyBodyEmission(glowStrength);
            ApplyLocalLight(glowStrength);
        }

        void OnValidate()
        {
            ApplyLightSettings();
        }

        void ApplyLightSettings()
        {
            if (glowLight == null)
                return;

            glowLight.type = LightType.Point;
            glowLight.color = glowColor;
            glowLight.range = range;
            glowLight.shadows = LightShadows.None;
            // Only the type, colour, range and render settings are set here; intensity and the
            // enabled state follow the night factor in ApplyLocalLight.
            glowLight.renderMode = LightRenderMode.ForcePixel;
        }

        void CacheEmissiveRenderers()
        {
            emissiveRenderers.Clear();
            // Includes inactive children, so parts hidden now are still swapped and later
            // restored.
            foreach (Renderer target in GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = target.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material sourceMaterial = materials[index];
                    // A slot that already holds a copy is mapped back to its source, so base
                    // emission is read from the asset and no copy is ever made of a copy.
                    if (sourceMaterial != null &&
                        VariantSources.TryGetValue(sourceMaterial, out Material hiddenSource))
                        sourceMaterial = hiddenSource;
                    // Materials without an emission colour property are left in place and get no
                    // entry.
                    if (sourceMaterial == null || !sourceMaterial.HasProperty("_EmissionColor"))
                        continue;

                    Material variant = GetEmissionMaterial(sourceMaterial);
                    materials[index] = variant;
                    changed = true;
                    emissiveRenderers.Add(new EmissiveRenderer
                    {
                        Renderer = target,
                        MaterialIndex = index,
                        SourceMaterial = sourceMaterial,
                        VariantMaterial = variant,
                        BaseEmission = sourceMaterial.GetColor("_EmissionColor"),
                        Properties = new MaterialPropertyBlock()
                    });
                }

                // The material array is written back to the renderer only when at least one slot
                // was swapped.
                if (changed)
                    target.sharedMaterials = materials;
            }
        }

        static Material GetEmissionMaterial(Material sourceMaterial)
        {
            // Each source gets one copy, which is reused by every glow.
            if (EmissionMaterialVariants.TryGetValue(
                    sourceMaterial,
                    out Material cachedVariant
                ))
                return cachedVariant;

            // DontSave keeps the runtime copy out of saved scenes and assets.
            var variant = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + " Night Glow",
                hideFlags = HideFlags.DontSave
            };

            // Metallic-authored models carry base colour textures but may not
            // have asset-authored emission. Produce an explicit, variant-only
            // emission texture so initial material refresh cannot erase the glow.
            if (!sourceMaterial.IsKeywordEnabled("_EMISSION") &&
                sourceMaterial.HasProperty("_BaseMap"))
            {
                variant.SetTexture("_EmissionMap", sourceMaterial.GetTexture("_BaseMap"));
                variant.SetTextureScale(
                    "_EmissionMap",
                    sourceMaterial.GetTextureScale("_BaseMap")
                );
                variant.SetTextureOffset(
                    "_EmissionMap",
                    sourceMaterial.GetTextureOffset("_BaseMap")
                );
            }
            // Enabled on every copy, so emission renders even when the source had it turned off.
            variant.EnableKeyword("_EMISSION");
            // Add cannot hit a duplicate key here, because the lookup above returns early for a
            // source that already has a copy.
            EmissionMaterialVariants.Add(sourceMaterial, variant);
            VariantSources.Add(variant, sourceMaterial);
            return variant;
        }

        void RestoreBodyRenderers()
        {
            foreach (EmissiveRenderer target in emissiveRenderers)
            {
                if (target.Renderer == null)
                    continue;

                // Reading the block first keeps other properties set on this slot and resets only
                // the emission colour.
                target.Renderer.GetPropertyBlock(target.Properties, target.MaterialIndex);
                target.Properties.SetColor("_EmissionColor", target.BaseEmission);
                target.Renderer.SetPropertyBlock(target.Properties, target.MaterialIndex);

                Material[] materials = target.Renderer.sharedMaterials;
                // Puts the source back only if the slot still holds this copy, so a material
                // placed there by other code is left alone.
                if (target.MaterialIndex < materials.Length &&
                    materials[target.MaterialIndex] == target.VariantMaterial)
                {
                    materials[target.MaterialIndex] = target.SourceMaterial;
                    target.Renderer.sharedMaterials = materials;
                }
            }
            emissiveRenderers.Clear();
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, clearing static state that
        /// would otherwise carry over between play sessions when no domain reload happens.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntimeMaterials()
        {
            foreach (Material variant in EmissionMaterialVariants.Values)
            {
                if (variant != null)
                    Destroy(variant);
            }
            EmissionMaterialVariants.Clear();
            VariantSources.Clear();
            RegisteredGlows.Clear();
            System.Array.Clear(SelectedGlows, 0, SelectedGlows.Length);
            System.Array.Clear(SelectedScores, 0, SelectedScores.Length);
            lastLightBudgetRefreshFrame = -1;
        }

        void ApplyBodyEmission(float glowStrength)
        {
            // The added colour uses linear space; for example, a glow strength of .5 adds .21
            // times the linear colour.
            Color modifier = glowColor.linear * (EmissionMultiplier * glowStrength);
            foreach (EmissiveRenderer target in emissiveRenderers)
            {
                // Disabled or inactive renderers are skipped and keep whatever block they last
                // had.
                if (target.Renderer == null ||
                    !target.Renderer.enabled ||
                    !target.Renderer.gameObject.activeInHierarchy)
                    continue;

                target.Renderer.GetPropertyBlock(target.Properties, target.MaterialIndex);
                target.Properties.SetColor(
                    "_EmissionColor",
                    target.BaseEmission + modifier
                );
                target.Renderer.SetPropertyBlock(target.Properties, target.MaterialIndex);
            }
        }

        void ApplyLocalLight(float glowStrength)
        {
            if (glowLight == null)
                return;

            glowLight.intensity = maximumIntensity * glowStrength;
            // Lights dimmer than .015 are switched off; at the default maximum of 1.15, that
            // covers glow strengths below about .013.
            glowLight.enabled = IsLocalLightSelected && glowLight.intensity > .015f;
        }

        static readonly DragonNightGlow[] SelectedGlows = new DragonNightGlow[MaximumNearbyLights];
        static readonly float[] SelectedScores = new float[MaximumNearbyLights];
        static int lastLightBudgetRefreshFrame = -1;

        static void RefreshLightBudget(float night)
        {
            // Runs at most once per frame and once per 12 frames; the frames in between keep the
            // previous selection.
            if (lastLightBudgetRefreshFrame == Time.frameCount ||
                Time.frameCount - lastLightBudgetRefreshFrame < LightBudgetRefreshFrames)
                return;

            lastLightBudgetRefreshFrame = Time.frameCount;
            System.Array.Clear(SelectedGlows, 0, SelectedGlows.Length);
            System.Array.Clear(SelectedScores, 0, SelectedScores.Length);
            Camera mainCamera = Camera.main;
            // In daylight, or with no main camera, every light is deselected and the selection
            // stays empty.
            if (night <= .015f || mainCamera == null)
            {
                foreach (DragonNightGlow glow in RegisteredGlows)
                    if (glow != null) glow.IsLocalLightSelected = false;
                return;
            }

            // Walks the list backwards so destroyed entries can be removed without skipping the
            // next one.
            for (int operation = RegisteredGlows.Count - 1; operation >= 0; operation--)
            {
                DragonNightGlow glow = RegisteredGlows[operation];
                if (glow == null)
                {
                    RegisteredGlows.RemoveAt(operation);
                    continue;
                }
                glow.IsLocalLightSelected = false;
                // Each glow is deselected first, so glows culled below drop out of the budget.
                if (glow.glowLight == null || !glow.isActiveAndEnabled || !glow.gameObject.activeInHierarchy)
                    continue;
                Vector3 lightPosition = glow.glowLight.transform.position;
                Vector3 viewport = mainCamera.WorldToViewportPoint(lightPosition);
                // A light behind the camera, or more than 15% of the screen beyond any edge,
                // counts as off-screen.
                if (viewport.z <= 0f ||
                    viewport.x < -.15f ||
                    viewport.x > 1.15f ||
                    viewport.y < -.15f ||
                    viewport.y > 1.15f)
                    continue;

                float distanceSquared =
                    (mainCamera.transform.position - lightPosition).sqrMagnitude;
                if (distanceSquared > LightVisibilityDistance * LightVisibilityDistance)
                    continue;
                // Nearer lights score higher; the Player bonus of 100000 outweighs any in-range
                // squared distance, which is at most 576, so a visible Player-tagged glow ranks
                // ahead of every untagged one.
                float score = -distanceSquared;
                if (glow.CompareTag("Player")) score += 100000f;
                // Inserts into a list kept sorted from high to low. The first slot that is empty
                // or holds a lower score takes the glow, shifts later entries down and drops the
                // last. For example, with -4 and -9 held, a new -1 gives -1, -4, -9. An equal
                // score never displaces an existing entry.
                for (int slot = 0; slot < MaximumNearbyLights; slot++)
                {
                    if (SelectedGlows[slot] != null && score <= SelectedScores[slot])
                        continue;
                    for (int shift = MaximumNearbyLights - 1; shift > slot; shift--)
                    {
                        SelectedGlows[shift] = SelectedGlows[shift - 1];
                        SelectedScores[shift] = SelectedScores[shift - 1];
                    }
                    SelectedGlows[slot] = glow;
                    SelectedScores[slot] = score;
                    break;
                }
            }
            foreach (DragonNightGlow selected in SelectedGlows)
                if (selected != null) selected.IsLocalLightSelected = true;
        }
    }
}
