using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells
{
    /// <summary>What a cast hands to SpellCaster: the caster, its damage, the aim and the chosen target.</summary>
    internal sealed class CastContext
    {
        internal CharacterBody body;
        internal float damageStat;
        internal Ray aim;
        internal Vector3 target;
        internal bool placed;
        internal CharacterBody ally;
    }
}
