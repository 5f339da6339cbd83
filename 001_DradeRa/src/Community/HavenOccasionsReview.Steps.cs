using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Water;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Feeds the controller's private flight inputs toward target: heading by yaw, full
        /// forward input beyond 2 m easing to zero on arrival, and climb or descent by the height
        /// difference (full beyond 1 m).
        /// </summary>
        static void SteerFlight(Vector3 target, WowDragonController movement, Rigidbody body,
            FieldInfo forward, FieldInfo vertical, FieldInfo yaw)
        {
            Vector3 planar = Vector3.ProjectOnPlane(target - body.position, Vector3.up);
            if (planar.sqrMagnitude > .001f)
                yaw.SetValue(movement, Quaternion.LookRotation(planar).eulerAngles.y);
            forward.SetValue(movement, Mathf.Clamp01(planar.magnitude / 2f));
            vertical.SetValue(movement, Mathf.Clamp(target.y - body.position.y, -1f, 1f));
        }

        /// <summary>
        /// Bakes the skinned surface into baked and returns its vertices in the panda's own
        /// space, so moving the whole actor does not count as deformation.
        /// </summary>
        static Vector3[] BakeVisibleSurface(BamboohushPandaMotion panda, SkinnedMeshRenderer skin, Mesh baked)
        {
            skin.BakeMesh(baked);
            return baked.vertices.Select(v => panda.transform.InverseTransformPoint(
                skin.transform.TransformPoint(v))).ToArray();
        }

        /// <summary>
        /// A point is open water when a local water surface covers it and no terrain or mesh
        /// ground rises to within 0.55 of that surface, the depth rule of the ocean route cells.
        /// </summary>
        static bool IsOpenWater(Vector3 point)
        {
            if (!LocalWaterSurface.TryGetSurfaceAt(point, out float surface)) return false;
            IEnumerable<RaycastHit> ground = Physics.RaycastAll(new Vector3(point.x, 500f, point.z), Vector3.down, 600f, -1,
                    QueryTriggerInteraction.Ignore)
                .Where(h => (h.collider is TerrainCollider || h.collider is MeshCollider)
                    && !CharacterCollisionPolicy.IsCharacterCollider(h.collider));
            return !ground.Any() || Mathf.Min(surface, 10.25f) - ground.Max(h => h.point.y) >= 0.55f;
        }

        /// <summary>
        /// The Haven shallows by the camp culvert where Tide teaches: eight points on a ring of
        /// the given radius, kept only where the party counts a shallow bed.
        /// </summary>
        Vector3[] HavenShallowRing(float radius, string label)
        {
            var party = HavenJourneyPartyController.Active;
            MethodInfo shallow = typeof(HavenJourneyPartyController).GetMethod("HasShallowBed", Private);
            Vector3 centre = new Vector3(-418f, 10.25f, -77f);
            Vector3[] ring = Enumerable.Range(0, 8)
                .Select(i => centre + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * radius)
                .Where(p => (bool)shallow.Invoke(party, new object[] { p })).ToArray();
            // The callers read up to index 3 (start + 1 with start 2).
            Require(ring.Length >= 4, label);
            return ring;
        }

        /// <summary>
        /// The lesson contour: the learner stands on point 0, Tide on point 1 and the player swims
        /// on from point 2.
        /// </summary>
        Vector3[] FindNaturalLessonContour() =>
            HavenShallowRing(3f, "Haven's natural shallows hold a standing lesson contour");

        Vector3[] FindBamboohushPracticeCircuit() =>
            HavenShallowRing(6f, "Haven's natural shallows hold a practice circuit");

        /// <summary>
        /// The controlled state before the welcome mission: Cloudfern missions 01 to 09 with valid
        /// receipts, the family and Gale lessons and Gale's and Violet's swimming. Only with the
        /// rest-only flag is the welcome arrival seeded too; the welcoming rest never is.
        /// </summary>
        static void SeedCloudfernWelcomePrerequisites()
        {
            SeedCloudfernHomePrerequisites();
            if (!HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState loaded))
                throw new InvalidOperationException("Welcome fixture must read the seeded earlier receipts");
            string homeFields =
                "{\"homeReturned\":true,\"homeReturnDay\":39,\"homeReturnCompany\":3,"
                + "\"homeReturnSamples\":100,\"homeReturnMetres\":1200,\"homeReturnSeconds\":20,"
                + "\"ribbonFitted\":true,\"ribbonDay\":39,\"ribbonCompany\":3,"
                + "\"ribbonSamples\":100,\"ribbonSeconds\":8.1,"
                + "\"homePractised\":true,\"homePracticeDay\":39,\"homePracticeCompany\":3,"
                + "\"homePracticeSamples\":100,\"homePracticeMetres\":38,"
                + "\"homePracticeSharedSeconds\":10,\"homePracticeLevelSeconds\":5";
            if (Enumerable.Contains(System.Environment.GetCommandLineArgs(), CloudfernWelcomeRestFlag))
                homeFields += ",\"welcomeArrived\":true,\"welcomeArrivalDay\":39,\"welcomeArrivalCompany\":19,"
                    + "\"welcomeArrivalSamples\":100,\"welcomeArrivalMetres\":1200,\"welcomeArrivalSeconds\":20";
            JsonUtility.FromJsonOverwrite(homeFields + "}", loaded.Cloudfern);
            if (!loaded.Cloudfern.IsValid || !loaded.Cloudfern.HomePractised || loaded.Cloudfern.Welcomed)
                throw new InvalidOperationException("Prior01-09 fixture must seed no welcoming rest");
            global::DradeRaSave.SaveHavenOccasionsState(loaded.ToJson());
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(
                global::DradeRaSave.Key("DradeRa.Mission.Complete.cloudfern-09"), 1);
            global::DradeRaSave.RecordCommunitySwimming((int)HavenFriend.Gale);
            global::DradeRaSave.RecordCommunitySwimming((int)HavenFriend.Violet);
            Debug.Log("CLOUDFERN_WELCOME_PHASE_FIXTURE prior01Through09Controlled=True welcomeArrivalSeeded="
                + loaded.Cloudfern.WelcomeArrived + " welcomeSeeded=False swimmingLessons=Gale,Violet");
        }
        /// <summary>
        /// Low, oblique and overhead views of the same offshore Bamboohush water (the isolated
        /// landing's start), so its surface shading can be compared across view angles.
        /// </summary>
        IEnumerator BamboohushWaterComparisonViews(BamboohushSites sites)
        {
            Camera camera = Camera.main;
            Vector3 water = sites.Anchor + new Vector3(-182f, 10.25f, -106f);
            Require(LocalWaterSurface.TryGetSurfaceAt(water, out float surface),
                "water comparison looks at actual Bamboohush water");
            Vector3 focus = new Vector3(water.x, surface, water.z);
            foreach (var (name, offset) in new[] { ("low", new Vector3(0f, 2f, -12f)),
                         ("oblique", new Vector3(0f, 15f, -25f)), ("overhead", new Vector3(0f, 60f, -1f)) })
            {
                camera.transform.position = focus + offset;
                camera.transform.LookAt(focus);
                yield return null;
                yield return Capture("Bamboohush-water-" + name);
            }
        }
    }
}
