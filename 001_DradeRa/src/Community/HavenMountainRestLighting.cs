/*
 * Places shared lanterns with ground-hugging light pools at two mountain rests and lights them
 * only at night. Configure runs once. It takes the lantern and pool material from a prefab in
 * Resources and picks two spots near the end of each rest's route. It then drapes a disc mesh over
 * the ground collider at each spot. Update switches the lanterns each frame from the day-night
 * controller, and OnDestroy frees the generated meshes.
 */
using System;
using System.Collections.Generic;
using DradeRa.Atmosphere;
using UnityEngine;
using UnityEngine.Rendering;
namespace DradeRa.Community
{
    /// <summary>Fits the game's original bounded lantern and land pool to mountain rests.</summary>
    public sealed class HavenMountainRestLighting : MonoBehaviour
    {
        private const string LanternResource = "HavenFernPicnic/Haven";
        private const float PoolRadius = 6.48f, PoolLift = .045f, LanternHeight = 1.4f;
        private const int Rings = 12, Segments = 48;
        private readonly List<Mesh> ownedPools = new List<Mesh>();
        private readonly List<Light> lights = new List<Light>();
        public int SourceCount => this.lights.Count;

        public void Configure(HavenWarmMountainSites sites, Collider ground, Collider[] hazards)
        {
            // A second call would duplicate every lantern, so any recorded light means setup
            // already happened.
            if (this.lights.Count != 0) throw new InvalidOperationException("Mountain rest lighting is already configured.");
            var c = Resources.Load<GameObject>(LanternResource); var lamp = c ? c.transform.Find("Our shared lantern") : null; var pool = c ? c.transform.Find("Stable Ground Light Pool") : null;
            if (!sites || !sites.IsValid || !ground || !lamp || !lamp.GetComponent<Light>() || !pool || !pool.GetComponent<MeshRenderer>().sharedMaterial) throw new InvalidOperationException("Mountain rest lighting requires the existing original lantern and actual land collision.");
            // d is the horizontal direction of the route's last segment and side is perpendicular
            // to it, so the lanterns sit behind the route's end, one on each side.
            foreach (var rest in new[] { HavenMountainRest.ShadedMeadow, HavenMountainRest.RockTerrace }) { var p = sites.Route(rest); var end = p[^1]; var d = Vector3.ProjectOnPlane(end - p[^2], Vector3.up).normalized; var side = Vector3.Cross(Vector3.up, d);
                // The spots are 5 back and 3.2 to one side, and 2 back and 3.6 to the other. Any
                // listed hazard within 3 units of the point one unit above the ground aborts
                // setup; triggers are ignored.
                foreach (var local in new[] { -d * 5f + side * 3.2f, -d * 2f - side * 3.6f }) { var q = this.Supported(end + local, ground); foreach (var hit in Physics.OverlapSphere(q + Vector3.up, 3f, ~0, QueryTriggerInteraction.Ignore)) if (Array.IndexOf(hazards, hit) >= 0) throw new InvalidOperationException("Rest lantern approaches authored lava.");
                    var light = Instantiate(lamp.gameObject, this.transform).GetComponent<Light>(); light.gameObject.name = rest + " · shared rest lantern"; light.transform.SetPositionAndRotation(q + Vector3.up * LanternHeight, Quaternion.identity); light.transform.localScale = Vector3.one; light.type = LightType.Point; light.range = 18f; light.intensity = 12f; light.shadows = LightShadows.None; light.enabled = false; this.lights.Add(light);
                    var vertices = new List<Vector3> { Vector3.up * PoolLift }; var uvs = new List<Vector2> { new Vector2(.5f,.5f) }; var triangles = new List<int>();
                    // After the centre vertex come 12 rings of 48 vertices, 577 in all. Each is
                    // dropped onto the ground, stored relative to q and lifted by PoolLift. UVs
                    // map the 6.48 radius onto 0 to 1.
                    for (var ring = 1; ring <= Rings; ring++) for (var i = 0; i < Segments; i++) { var a = i * Mathf.PI * 2f / Segments; var offset = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * PoolRadius * ring / Rings; vertices.Add(this.Supported(q + offset, ground) - q + Vector3.up * PoolLift); uvs.Add(new Vector2(.5f + offset.x / (PoolRadius * 2f), .5f + offset.z / (PoolRadius * 2f))); }
                    for (var i = 0; i < Segments; i++) triangles.AddRange(new[] { 0, 1 + ((i + 1) % Segments), 1 + i });
                    // Ring r, vertex i sits at 1 + (r - 1) * 48 + i. Neighbouring rings form two
                    // triangles per segment: 11 * 48 * 2 = 1056, plus the 48 in the centre fan.
                    for (var ring = 1; ring < Rings; ring++) for (var i = 0; i < Segments; i++) { var a = 1 + (ring - 1) * Segments + i; var b = 1 + (ring - 1) * Segments + ((i + 1) % Segments); var cc = 1 + ring * Segments + i; var d2 = 1 + ring * Segments + ((i + 1) % Segments); triangles.AddRange(new[] { a, b, cc, b, d2, cc }); }
                    var mesh = new Mesh { name = rest + " · fitted runtime lantern pool", vertices = vertices.ToArray(), triangles = triangles.ToArray(), uv = uvs.ToArray() }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); this.ownedPools.Add(mesh);
                    var applied = new GameObject(rest + " · stable ground light pool"); applied.transform.SetParent(this.transform, false); applied.transform.SetPositionAndRotation(q, Quaternion.identity); applied.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = applied.AddComponent<MeshRenderer>(); renderer.sharedMaterial = pool.GetComponent<MeshRenderer>().sharedMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; applied.AddComponent<StablePracticalLightPool>().Configure(light, renderer, .28f); } }
            // Applies the night state now rather than on the next frame.
            this.Update();
        }

        /// <summary>
        /// Casts down from height 150 over 200 units and rejects hits at or below height 13.
        /// </summary>
        private Vector3 Supported(Vector3 point, Collider ground) { if (!ground.Raycast(new Ray(new Vector3(point.x, 150f, point.z), Vector3.down), out var hit, 200f) || hit.point.y <= 13f) throw new InvalidOperationException("Rest lantern has no dry land support at " + point); return hit.point; }
        /// <summary>
        /// Night means an active controller whose NightFactor exceeds 0.05.
        /// </summary>
        private void Update() { var night = FantasyDayNightController.Active && FantasyDayNightController.Active.NightFactor > .05f; foreach (var light in this.lights) if (light) light.enabled = night; }
        private void OnDestroy() { foreach (var mesh in this.ownedPools) if (mesh) Destroy(mesh); this.ownedPools.Clear(); this.lights.Clear(); }
    }
}
