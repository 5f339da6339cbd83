/*
 * Keeps every enabled box volume in a static set and answers point-in-box queries against all of
 * them, so callers need no reference to any particular volume.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Box-shaped water volume that can be queried for whether a world position lies inside it.</summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class TidalCaveWaterVolume : MonoBehaviour
    {
        private static readonly HashSet<TidalCaveWaterVolume> ActiveVolumes = new HashSet<TidalCaveWaterVolume>();
        private BoxCollider volume;
        public BoxCollider Volume => volume != null ? volume : volume = GetComponent<BoxCollider>();

        private void OnEnable() => ActiveVolumes.Add(this);
        private void OnDisable() => ActiveVolumes.Remove(this);

        public static bool Contains(Vector3 worldPosition)
        {
            // Destroyed entries are purged first. Each point is then taken into the box's local
            // space and compared with half the collider size, without checking whether the
            // collider is enabled. A box of size (4,2,4) centred at zero contains local (1.9,-1,0)
            // but not (2.1,0,0).
            ActiveVolumes.RemoveWhere(item => item == null);
            foreach (TidalCaveWaterVolume item in ActiveVolumes)
            {
                BoxCollider box = item.Volume;
                Vector3 local = box.transform.InverseTransformPoint(worldPosition) - box.center;
                Vector3 half = box.size * 0.5f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                    return true;
            }
            return false;
        }
    }
}
