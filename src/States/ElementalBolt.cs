/*
 * Reuses the base fire-bolt state, swapping in the chosen element's projectile, muzzle flash,
 * sound and pitch plus the configured damage, proc and duration. The element also picks the damage
 * type stamped onto the projectile. It is serialized, so every copy of the state dresses the bolt
 * the same way.
 */
using EntityStates.Mage.Weapon;
using ElementalWeave.Content;
using ElementalWeave.Core;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.States
{
    // FireFireBolt behavior (fire windup, eject/extend animation, barrel alternation,
    // free-mouse aim) with element-dressing projectile, muzzle, sound, and damage type.
    public class ElementalBolt : FireFireBolt
    {
        public Element element = Element.Fire;

        public override void OnEnter()
        {
            // The bolt profile of the element configures this instance before the base state fires.
            BoltProfile profile = element == Element.Lightning ? WeaveAssets.LightningBolt
                : element == Element.Ice ? WeaveAssets.IceBolt : WeaveAssets.FireBolt;
            projectilePrefab = profile.projectile;
            muzzleflashEffectPrefab = profile.muzzleflash;
            attackSoundString = profile.sound;
            attackSoundPitch = profile.pitch;
            damageCoefficient = WeaveConfig.Bolt.Damage.Value;
            procCoefficient = WeaveConfig.Bolt.Proc.Value;
            baseDuration = WeaveConfig.Bolt.Duration.Value;
            // Force is zeroed, so this setting adds no knockback to the bolt.
            force = 0f;
            base.OnEnter();
        }

        protected override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
            // The override replaces whatever the base state set. Every case tags the damage with
            // the Utility source, and any element other than Ice or Lightning ignites.
            switch (element)
            {
                case Element.Ice:
                    fireProjectileInfo.damageTypeOverride = new DamageTypeCombo(DamageType.Freeze2s, DamageTypeExtended.Generic, DamageSource.Utility);
                    break;
                case Element.Lightning:
                    fireProjectileInfo.damageTypeOverride = new DamageTypeCombo(DamageType.Shock5s, DamageTypeExtended.Generic, DamageSource.Utility);
                    break;
                default:
                    fireProjectileInfo.damageTypeOverride = new DamageTypeCombo(DamageType.IgniteOnHit, DamageTypeExtended.Generic, DamageSource.Utility);
                    break;
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)element);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            element = (Element)reader.ReadByte();
        }
    }
}
