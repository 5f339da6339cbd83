/*
 * At Start, finds Generated/Shoreline/Cloudfern in the loaded CartoonDargonVerySmall scene and
 * rebinds it to this object's baked assets. If the Distant Exterior proxy under it does not use
 * nativeTerrain, a fresh copy of distantExterior is placed under Cloudfern, handed to its
 * IslandSceneStreamer, and the old proxy is destroyed. The river ownership component there then
 * receives the footprint texture and bounds. Any missing piece ends the run with an error, while
 * an unloaded scene ends it silently.
 */
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments
{
    public sealed class CloudfernCandidateBindings : MonoBehaviour
    {
        [SerializeField] private GameObject distantExterior;
        [SerializeField] private TerrainData nativeTerrain;
        [SerializeField] private Texture2D riverFootprint;
        [SerializeField] private Vector4 riverBounds;

        private void Start()
        {
            Scene scene = SceneManager.GetSceneByName("CartoonDargonVerySmall");
            if (!scene.isLoaded) return;
            Transform canonical = null;
            foreach (GameObject root in scene.GetRootGameObjects())
                if (root.name == "Generated") canonical = root.transform.Find("Shoreline/Cloudfern");
            if (!canonical || !distantExterior || !nativeTerrain || !riverFootprint)
            {
                Debug.LogError("Cloudfern candidate baked bindings are incomplete.", this);
                return;
            }
            IslandSceneStreamer streamer = canonical.GetComponent<IslandSceneStreamer>();
            Transform existingProxy = canonical.Find("Distant Exterior");
            if (!streamer || !existingProxy)
            {
                Debug.LogError("Cloudfern candidate cannot identify its existing stream owner.", this);
                return;
            }
            Terrain existingTerrain = existingProxy.GetComponentInChildren<Terrain>(true);
            // When the existing proxy already uses nativeTerrain nothing is replaced, so running
            // again does not duplicate the proxy.
            if ((existingTerrain != null ? existingTerrain.terrainData : null) != nativeTerrain)
            {
                GameObject proxy = Instantiate(distantExterior, canonical);
                proxy.name = "Distant Exterior";
                proxy.transform.localPosition = Vector3.zero;
                // The streamer is pointed at the new proxy before the old one is destroyed;
                // Destroy itself takes effect at the end of the frame.
                streamer.SetDistantExterior(proxy);
                Destroy(existingProxy.gameObject);
            }
            RiverSurfaceOwnership ownership = canonical.GetComponent<RiverSurfaceOwnership>();
            if (!ownership) { Debug.LogError("Preserve the existing river ownership component.", this); return; }
            ownership.Configure(riverFootprint, riverBounds);
        }
    }
}
