/*
 * Helpers for a coroutine review of the journey party, run on a copy of the first crafting island
 * found in the scene. Review first hooks Fail onto Unity's log stream, so any error, exception or
 * assert log becomes a thrown exception. It then resets friendships, deletes the saved party
 * record and clones the island. Throw unhooks Fail before throwing, so the handler is detached
 * once a failure is raised.
 */
using System.IO;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        private System.Collections.IEnumerator Review()
        {
            Application.logMessageReceived += Fail;
            ResetEssentialFriendships();
            PlayerPrefs.DeleteKey(DradeRaSave.HavenJourneyPartyStateKey);
            var sceneSearch = FindFirstObjectByType<SeedCrafting.SeedCraftingIsland>();
            var scene = Instantiate(sceneSearch.gameObject).GetComponent<SeedCrafting.SeedCraftingIsland>();
            scene.gameObject.name = "Journey Party Review";
            yield break;
        }
        private static void Fail(string message, string trace, LogType type) { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) Throw($"Unexpected journey party failure: {message}"); }
        private void ResetEssentialFriendships() { var friendships = Resources.Load<TextAsset>("HavenFriendshipCatalog"); HavenFriendStore.WriteFreshCatalogFriendships(string.Concat(Path.GetDirectoryName(Application.persistentDataPath), friendships.text)); }
        /// <summary>
        /// Measures real time, so Time.timeScale does not stretch or freeze the wait.
        /// </summary>
        private static object Wait(float seconds) { var current = Time.realtimeSinceStartup + seconds; return new WaitUntil(() => Time.realtimeSinceStartup >= current); }
        /// <summary>
        /// Completes on the first frame after the one in which it was created.
        /// </summary>
        private static object NextFrame() { var frame = Time.frameCount; return new WaitUntil(() => Time.frameCount > frame); }
        private static void Expect(string expected, SeedCrafting.SeedCraftingIsland scene) { scene.ReadJourneyExpedition(out var actual); if (actual != expected) Throw($"Expected '{expected}', found '{actual}'."); }
        private static void Throw(string message) { Application.logMessageReceived -= Fail; throw new System.InvalidOperationException("Mountain journey party review: " + message); }
    }
}
