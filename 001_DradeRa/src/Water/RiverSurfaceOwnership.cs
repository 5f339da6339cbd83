/*
 * Publishes up to seven river ownership footprints to shaders as global textures plus world-space
 * rectangles, in both edit and play mode. An owner registers only while it is active and has a
 * texture and a positive size. Any change republishes every slot from the static list, so slot i's
 * texture and rectangle always come from the same owner. When an owner is removed, later owners
 * shift down one slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Water
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class RiverSurfaceOwnership : MonoBehaviour
    {
        [SerializeField] private Texture2D footprint;
        /// <summary>
        /// x and y are an offset from the transform's position in world x/z, and z and w are the
        /// size. Register rejects a non-positive size.
        /// </summary>
        [SerializeField] private Vector4 localBounds;
        public const int MaximumRegions = 7;
        private static readonly List<RiverSurfaceOwnership> owners = new(MaximumRegions);
        private static readonly Vector4[] regions = new Vector4[MaximumRegions];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetGlobals() { owners.Clear(); PublishAll(); }
        public void Configure(Texture2D texture, Vector4 bounds) { footprint = texture; localBounds = bounds; Register(); }
        private void OnEnable() => Register();
        private void OnDisable() { owners.Remove(this); PublishAll(); }

        private void Register()
        {
            // Drops destroyed and inactive owners before the capacity check.
            owners.RemoveAll(o => !o || !o.isActiveAndEnabled);
            // An owner that became invalid through Configure is taken out, and the slots are
            // republished without it.
            if (!isActiveAndEnabled || !footprint || localBounds.z <= 0f || localBounds.w <= 0f)
            {
                owners.Remove(this);
                PublishAll();
                return;
            }
            if (!owners.Contains(this))
            {
                if (owners.Count == MaximumRegions)
                {
                    Debug.LogError("River ownership capacity exceeded; preserve the seven registered islands.", this);
                    return;
                }
                owners.Add(this);
            }
            PublishAll();
        }

        private static void PublishAll()
        {
            for (int i = 0; i < MaximumRegions; i++)
            {
                RiverSurfaceOwnership owner = i < owners.Count ? owners[i] : null;
                if (owner)
                {
                    Vector3 position = owner.transform.position;
                    Vector4 local = owner.localBounds;
                    // Only the transform's position is applied; its rotation and scale don't
                    // affect the published rectangle.
                    regions[i] = new Vector4(position.x + local.x, position.z + local.y, local.z, local.w);
                }
                else
                {
                    regions[i] = Vector4.zero;
                }

                // Texture names are unnumbered for slot 0 and suffixed 1 to 6 for later slots.
                // Empty slots get the black texture.
                Shader.SetGlobalTexture(
                    i == 0 ? "_RiverSurfaceOwnershipTex" : "_RiverSurfaceOwnershipTex" + i,
                    owner ? owner.footprint : Texture2D.blackTexture);
            }

            // Slot 0 is also published as a single vector alongside the full array.
            Shader.SetGlobalVector("_RiverSurfaceOwnershipBounds", regions[0]);
            Shader.SetGlobalVectorArray("_RiverSurfaceOwnershipRegions", regions);
            Shader.SetGlobalFloat("_RiverSurfaceOwnershipCount", owners.Count);
            Shader.SetGlobalFloat("_RiverSurfaceOwnershipActive", owners.Count > 0 ? 1f : 0f);
        }
    }
}
