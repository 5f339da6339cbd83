/*
 * Marks where Midnight's nest is placed to finish the "midnight-nest" mission. On Awake it loads
 * one nest prefab twice: once as the finished nest and once as a placement preview. The preview
 * gets transparent cloned materials on each renderer. Refresh sets both from the save: the
 * finished copy once delivered, and the preview once five materials are held while the mission is
 * active. Legacy bundles are always hidden. When the player is close with five materials, the
 * context action delivers them through the save, refreshes all nests and notifies the timeline.
 * OnDestroy releases the cloned materials.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Missions;
using UnityEngine;
using DradeRa.UI;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class GaleNestVisual : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Legacy bundles that Refresh always deactivates.
        /// </summary>
        [SerializeField] private GameObject[] materialBundles = new GameObject[0];
        /// <summary>
        /// Replaced by the loaded prefab's renderer once EnsureAmethystNestVisuals succeeds.
        /// </summary>
        [SerializeField] private Renderer nestAssetRenderer;
        [SerializeField, Min(1f)] private float interactionDistance = 4.25f;
        private Transform player;
        private GUIStyle promptStyle;
        private GameObject finishedNestVisual;
        private GameObject previewNestVisual;
        /// <summary>
        /// Materials this component created and must destroy itself.
        /// </summary>
        private readonly List<Material> runtimePreviewMaterials = new List<Material>();

        /// <summary>
        /// Always 0, whatever bundles are assigned.
        /// </summary>
        public int VisibleBundleCount => 0;
        public Transform ObjectiveTarget => transform;
        public Renderer NestAssetRenderer => nestAssetRenderer;
        public string DisplayName => "Midnight's Amethyst Nest";

        public void Configure(GameObject[] legacyBundles, Renderer authoredNestRenderer = null)
        {
            // Null becomes an empty array, and Refresh then applies the current save state right
            // away.
            materialBundles = legacyBundles ?? new GameObject[0];
            nestAssetRenderer = authoredNestRenderer;
            Refresh();
        }

        private void Awake()
        {
            // The visuals are created before Refresh, so their first active state already matches
            // the save.
            EnsureAmethystNestVisuals();
            Refresh();
        }

        private void Start()
        {
            FindPlayer();
        }

        private void Update()
        {
            if (player == null)
                FindPlayer();
            if (CanLineNest() && DradeRaControls.ContextActionPressed)
                TryLineNest();
        }

        public bool TryLineNest()
        {
            // The save delivery runs only after every range and mission check passes.
            if (!CanLineNest() || !DradeRaSave.TryDeliverGaleNestMaterials())
                return false;
            // Refreshes every nest, inactive ones included, not only this one.
            RefreshAll();
            MissionTimelineController.NotifyMidnightNestProgress();
            Debug.Log($"MIDNIGHT_NEST Completed with authored Amethyst Nest renderer='{RendererPath(nestAssetRenderer)}'.", this);
            return true;
        }

        public void Refresh()
        {
            if (materialBundles != null)
                foreach (GameObject bundle in materialBundles)
                    if (bundle != null)
                        bundle.SetActive(false);
            if (finishedNestVisual != null)
                finishedNestVisual.SetActive(DradeRaSave.IsGaleNestDelivered);
            if (previewNestVisual != null)
                previewNestVisual.SetActive(!DradeRaSave.IsGaleNestDelivered
                    && DradeRaSave.GaleNestMaterialCount >= 5
                    && MissionTimelineController.IsAccepted("midnight-nest")
                    && !MissionTimelineController.IsComplete("midnight-nest"));
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanLineNest())
                return false;
            prompt = new GameplayHudPrompt("Midnight's Amethyst Nest", $"Materials {DradeRaSave.GaleNestMaterialCount}/5", DradeRaControls.ContextActionLabel, "Place the nest", 125, new Color(.62f, .91f, 1f));
            return true;
        }
        private bool CanLineNest()
        {
            // Needs all five materials. The height band allowed here is 4.5 m, wider than the
            // pickups' 2.5 m.
            if (player == null || DradeRaSave.IsGaleNestDelivered || DradeRaSave.GaleNestMaterialCount < 5
                || !MissionTimelineController.IsAccepted("midnight-nest")
                || MissionTimelineController.IsComplete("midnight-nest"))
                return false;
            return Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(player.position.x, player.position.z)) <= interactionDistance
                && Mathf.Abs(transform.position.y - player.position.y) <= 4.5f;
        }
        private void FindPlayer()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }
        private void EnsureAmethystNestVisuals()
        {
            // Makes repeat calls do nothing. If the prefab failed to load, this stays null, so a
            // later call would try again.
            if (finishedNestVisual != null)
                return;

            GameObject prefab = Resources.Load<GameObject>("MissionAssets/MidnightAmethystNest");
            if (prefab == null)
            {
                Debug.LogError("MIDNIGHT_NEST Missing Resources/MissionAssets/MidnightAmethystNest prefab.", this);
                return;
            }
            // Passing false keeps the prefab's local pose relative to this nest.
            finishedNestVisual = Instantiate(prefab, transform, false);
            finishedNestVisual.name = "Completed Amethyst Nest";
            // Passing true includes renderers on inactive children.
            nestAssetRenderer = finishedNestVisual.GetComponentInChildren<Renderer>(true);

            previewNestVisual = Instantiate(prefab, transform, false);
            previewNestVisual.name = "Amethyst Nest Placement Preview";
            foreach (Renderer renderer in previewNestVisual.GetComponentsInChildren<Renderer>(true))
            {
                Material sourceMaterial = renderer.sharedMaterial;
                if (sourceMaterial == null)
                    continue;

                // The material is cloned because both copies share the prefab's material assets.
                // Editing sharedMaterial directly would also turn the finished nest transparent.
                Material preview = new Material(sourceMaterial)
                {
                    name = sourceMaterial.name + " Placement Preview"
                };
                // Sets URP Lit-style surface properties for an alpha-blended transparent surface.
                preview.SetFloat("_Surface", 1f);
                preview.SetFloat("_Blend", 0f);
                preview.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                preview.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Depth writes are off and the transparent queue is used, so the preview draws
                // after opaque geometry and does not hide what lies behind it.
                preview.SetFloat("_ZWrite", 0f);
                preview.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                preview.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                preview.SetOverrideTag("RenderType", "Transparent");
                // Turns off the shadow pass so the preview casts no shadow.
                preview.SetShaderPassEnabled("ShadowCaster", false);
                renderer.sharedMaterial = preview;
                // Tracked so OnDestroy can free it, since Unity does not free runtime-created
                // materials on its own.
                runtimePreviewMaterials.Add(preview);
            }
            MissionPreviewVisual previewVisual = previewNestVisual.GetComponent<MissionPreviewVisual>();
            if (previewVisual == null)
                previewVisual = previewNestVisual.AddComponent<MissionPreviewVisual>();
            // Id -1099 keeps this marker apart from the pickups' -1000 to -1004.
            previewVisual.ConfigureRuntimeMarker(-1099, DisplayName, "midnight-nest", new Color(.72f,.52f,1f));
        }
        private void OnDestroy()
        {
            foreach (Material material in runtimePreviewMaterials)
                if (material != null)
                    Destroy(material);
            // Cleared after destroying so the list holds no stale references.
            runtimePreviewMaterials.Clear();
        }
        private void OnGUI()
        {
            if (DradeRaplayHud.IsActive || !TryGetHudPrompt(out GameplayHudPrompt prompt))
                return;
            if (promptStyle == null)
            {
                // Built lazily because GUI.skin is only usable inside OnGUI.
                promptStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            }
            // The text colour is set again on every call.
            promptStyle.normal.textColor = new Color(.72f, .94f, 1f);
            // Only the prompt's Key is used; the rest of the text is fixed.
            GUI.Box(new Rect(Screen.width * .5f - 300f, Screen.height - 142f, 600f, 42f), "Press " + prompt.Key + " to place Midnight's Amethyst Nest", promptStyle);
        }

        /// <summary>
        /// Builds a slash-separated hierarchy path from the root down for the log, for example
        /// "Nest/Completed Amethyst Nest/Mesh".
        /// </summary>
        private static string RendererPath(Renderer renderer)
        {
            if (renderer == null)
                return "unresolved";
            string path = renderer.name;
            for (Transform parent = renderer.transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            // A target appears once five materials are held and the nest is not yet delivered.
            // Mission state is not checked here.
            if (DradeRaSave.IsGaleNestDelivered ||
                DradeRaSave.GaleNestMaterialCount < 5)
                return false;

            // Uses the first active nest found.
            GaleNestVisual nest = FindObjectsByType<GaleNestVisual>(FindObjectsInactive.Exclude)
                .FirstOrDefault(item => item != null);
            if (nest == null)
                return false;

            target = nest.ObjectiveTarget;
            label = nest.DisplayName;
            return true;
        }

        public static void RefreshAll()
        {
            // Includes inactive nests so hidden ones also match the save when they are turned on.
            foreach (GaleNestVisual visual in FindObjectsByType<GaleNestVisual>(FindObjectsInactive.Include))
                visual.Refresh();
        }
    }
}
