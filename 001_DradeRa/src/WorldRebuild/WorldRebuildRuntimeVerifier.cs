/*
 * Runs a one-shot runtime check of the generated world only when the process starts with
 * -worldRebuildVerify. After the first scene loads, a persistent runner waits for the target scene
 * and one more frame. It then counts terrain tiles and mission anchors, looks for the atmosphere
 * root and the stage marker, logs one summary line, adds an error on failure, and destroys itself.
 * FindPath and PathOf translate between slash-separated names and the transform hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.WorldRebuild
{
    /// <summary>Headless self-audit for the standalone world rebuild entry point.</summary>
    public static class WorldRebuildRuntimeVerifier
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ScheduleVerification()
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            if (!Array.Exists(arguments, argument => argument == "-worldRebuildVerify"))
            {
                return;
            }

            GameObject runner = new GameObject("World Rebuild Standalone Verification");
            // Survives scene loads so it can wait for the target scene.
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<VerificationRunner>();
        }

        private sealed class VerificationRunner : MonoBehaviour
        {
            private System.Collections.IEnumerator Start()
            {
                // Polls the active scene name once per frame and waits indefinitely if that scene
                // never loads.
                while (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
                {
                    yield return null;
                }

                yield return null;
                Scene scene = SceneManager.GetActiveScene();
                GameObject[] roots = scene.GetRootGameObjects();
                // Counts only active terrains whose full path from the scene root begins with the
                // tile folder; inactive ones are found but rejected.
                int terrainTiles = roots.SelectMany(root => root.GetComponentsInChildren<Terrain>(true))
                    .Count(terrain => terrain.gameObject.activeInHierarchy && PathOf(terrain.transform).StartsWith("Generated/WorldRebuild/Terrain Tiles/", StringComparison.Ordinal));
                // Counts anchors on inactive objects as well.
                int anchors = roots.SelectMany(root => root.GetComponentsInChildren<WorldRebuildMissionAnchor>(true)).Count();
                GameObject atmosphere = FindPath(roots, "Generated/Atmosphere");
                // SingleOrDefault throws when more than one marker exists, which ends the
                // coroutine before any log line.
                WorldRebuildStageMarker marker = roots.SelectMany(root => root.GetComponentsInChildren<WorldRebuildStageMarker>(true)).SingleOrDefault();
                // Nine tiles matches the profile default of 3 tiles per axis; the check also needs
                // exactly 16 anchors and a marker with gameplay preserved.
                bool passed = terrainTiles == 9 && anchors == 16 && atmosphere != null && marker != null && marker.SourceGameplayPreserved;

                Debug.Log($"WORLD_REBUILD_STANDALONE_VERIFY pass={passed} scene={scene.name} terrains={terrainTiles} anchors={anchors} " +
                          $"atmosphere={atmosphere != null} gameplayPreserved={marker != null && marker.SourceGameplayPreserved}");
                if (!passed)
                {
                    Debug.LogError("World rebuild standalone runtime verification failed.");
                }

                Destroy(gameObject);
            }
        }

        private static GameObject FindPath(GameObject[] roots, string path)
        {
            string[] parts = path.Split('/');
            // The first name is matched against scene roots and each later name among direct
            // children; any missing step gives null.
            Transform cursor = roots.FirstOrDefault(root => root.name == parts[0])?.transform;
            for (int index = 1; cursor != null && index < parts.Length; index++)
            {
                cursor = cursor.Find(parts[index]);
            }

            return cursor != null ? cursor.gameObject : null;
        }

        private static string PathOf(Transform item)
        {
            // Climbing from the leaf pushes names leaf-first, so the stack joins root-first, such
            // as "Generated/WorldRebuild/Terrain Tiles/Tile".
            Stack<string> parts = new Stack<string>();
            for (Transform cursor = item; cursor != null; cursor = cursor.parent)
            {
                parts.Push(cursor.name);
            }

            return string.Join("/", parts);
        }
    }
}
