/*
 * Runs one spell cast. The authority captures the aim ray, a target point and an optional ally,
 * and every copy plays the animation, sound and muzzle flashes. On the server, SpellCaster.Execute
 * receives a CastContext built from those values. The captured aim, target and ally are
 * serialized, so a server that is not the authority executes with the authority's values. The
 * state returns to Main once the cast duration, scaled by attack speed, has passed.
 */
using EntityStates;
using EntityStates.Bandit2;
using EntityStates.Captain.Weapon;
using EntityStates.Mage.Weapon;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.Spells;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.States
{
    // Plays the cast animation and sound for a spell, then executes it on the server.
    // When reached from AimSpellPlacement, placed spells place at that committed point.
    public class CastSpell : BaseState
    {
        public SpellId spell;
        public bool placed;               // Arrive at `placement` instead of aiming
        public Vector3 placement;
        public Vector3 placementForward;

        private Vector3 aimOrigin;
        private Vector3 aimDirection;
        private Vector3 targetPoint;
        private GameObject allyObject;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = WeaveConfig.General.CastDuration.Value / attackSpeedStat;
            SpellDef def = SpellBook.Get(spell);

            if (isAuthority)
            {
                Ray aim = GetAimRay();
                aimOrigin = aim.origin;
                aimDirection = aim.direction;
                // Range falls back to 150 when the def is missing or reports no positive target
                // range.
                float range = def != null && def.targetRange() > 0f ? def.targetRange() : 150f;
                // A placed cast uses the committed point unchanged. Otherwise the point comes from
                // SpellUtil.AimPoint with the aim ray and range.
                targetPoint = placed ? placement : SpellUtil.AimPoint(aim, range, gameObject);
                // The placement forward replaces the aim direction only when non-zero, so a placed
                // spell faces the flattened direction captured while aiming.
                if (placed && placementForward.sqrMagnitude > 0.01f)
                {
                    aimDirection = placementForward;
                }

                if (def != null && def.targetsAlly)
                {
                    CharacterBody found = SpellUtil.FindAllyInAim(
                        characterBody, aim, WeaveConfig.Mark.AllyRange.Value,
                        WeaveConfig.Mark.AllyAimAngle.Value);
                    // Kept as a GameObject rather than a body so it can be written to and read
                    // from the network.
                    allyObject = found ? found.gameObject : null;
                }
            }

            // Placed casts play FireWall at its own speed. Other casts scale FireNovaBomb's
            // playback to the cast duration.
            if (placed)
            {
                PlayAnimation("Gesture, Additive", "FireWall");
            }
            else
            {
                PlayAnimation("Gesture, Additive", "FireNovaBomb", "FireNovaBomb.playbackRate", duration);
            }

            string sound = CastSound(spell);
            if (!string.IsNullOrEmpty(sound)) Util.PlaySound(sound, gameObject);

            // Flash both hands with the muzzle effect of the spell's dominant element.
            GameObject muzzle = MuzzleFor(def);
            if (muzzle)
            {
                EffectManager.SimpleMuzzleFlash(muzzle, gameObject, "MuzzleLeft", false);
                EffectManager.SimpleMuzzleFlash(muzzle, gameObject, "MuzzleRight", false);
            }

            if (characterBody) characterBody.SetAimTimer(2f);

            // Only the server executes. On a non-authority server the fields used here come from
            // OnDeserialize. A near-zero aim direction is replaced by the body's forward.
            if (NetworkServer.active && characterBody)
            {
                SpellCaster.Execute(spell, new CastContext
                {
                    body = characterBody,
                    damageStat = damageStat,
                    aim = new Ray(aimOrigin,
                        aimDirection.sqrMagnitude > 0.01f ? aimDirection
                                                          : characterBody.transform.forward),
                    target = targetPoint,
                    placed = placed,
                    ally = allyObject ? allyObject.GetComponent<CharacterBody>() : null,
                });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other copies follow its state machine.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// Writes spell, placed flag, aim ray, target and ally in the order OnDeserialize reads
        /// them. placement and placementForward are not sent, because targetPoint and aimDirection
        /// already carry them.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)spell);
            writer.Write(placed);
            writer.Write(aimOrigin);
            writer.Write(aimDirection);
            writer.Write(targetPoint);
            writer.Write(allyObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            spell = (SpellId)reader.ReadByte();
            placed = reader.ReadBoolean();
            aimOrigin = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
            targetPoint = reader.ReadVector3();
            allyObject = reader.ReadGameObject();
        }

        private static string CastSound(SpellId spell)
        {
            switch (spell)
            {
                case SpellId.Icicle: return "Play_mage_shift_wall_build";
                case SpellId.Vanish:
                    return string.IsNullOrEmpty(StealthMode.enterStealthSound)
                        ? "Play_bandit2_shift_enter" : StealthMode.enterStealthSound;
                case SpellId.IceWall:
                    // Closes the charge loop started while aiming.
                    return "Play_mage_shift_stop";
                case SpellId.Vortex:
                case SpellId.Tornado:
                case SpellId.Mark:
                    return "Play_mage_m1_cast_lightning";
                case SpellId.FireImps: return "Play_mage_m1_shoot";
                case SpellId.Meteor: return "Play_item_use_meteor_tell";
                case SpellId.SunBeam: return "Play_captain_shift_confirm";
                case SpellId.Wave: return "Play_clayBruiser_attack2_shoot";
                default: return null;
            }
        }

        // Element with the most recipe slots picks the muzzle; ties resolve
        // toward fire > lightning > ice.
        private static GameObject MuzzleFor(SpellDef def)
        {
            if (def == null) return null;
            int fire = 0, lightning = 0, ice = 0;
            // Every element that is neither Ice nor Lightning counts as fire.
            foreach (Element e in def.recipe)
            {
                if (e == Element.Ice) ice++;
                else if (e == Element.Lightning) lightning++;
                else fire++;
            }
            // Ties break by the >= checks. A Fire and Ice recipe counts fire 1, lightning 0, ice 1
            // and picks fire. A Lightning and Ice recipe counts 0, 1, 1 and picks lightning. An
            // empty recipe counts all zeros and picks fire.
            if (fire >= ice && fire >= lightning) return WeaveAssets.FireBolt.muzzleflash;
            if (lightning >= ice) return WeaveAssets.LightningBolt.muzzleflash;
            return WeaveAssets.IceBolt.muzzleflash;
        }
    }
}
