using UnityEngine;

namespace DradeRa.Water
{
    /// <summary>
    /// A region that can supply underwater fog for freshwater. TryOptics returns false when the
    /// eye is outside the region; otherwise settings holds density, opacity, surface height and
    /// range, and tint the fog colour.
    /// </summary>
    public interface IFreshwaterOpticsRegion
    {
        bool TryOptics(Vector3 eye, out Vector4 settings, out Color tint);
    }
}
