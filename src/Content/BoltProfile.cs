using UnityEngine;

namespace ElementalWeave.Content
{
    /// <summary>One element's bolt: its projectile, muzzle flash and shot sound.</summary>
    internal sealed class BoltProfile
    {
        internal GameObject projectile;
        internal GameObject muzzleflash;
        internal string sound;
        internal float pitch;
    }
}
