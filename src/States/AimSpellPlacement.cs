/*
 * Runs the aiming phase of a placement spell on the owning client. Each render frame it raycasts
 * the camera-adjusted aim ray against world geometry, moves the placement indicator, and swaps the
 * crosshair between good and bad prefabs when validity flips. FixedUpdate waits until the aim time
 * has passed and the assigned button is released. It then either commits the cast through
 * WeaveController and hands the point and flat forward to CastSpell, or returns to Main. OnExit
 * tears down the indicator and the crosshair override on every exit path.
 */
using EntityStates;
using EntityStates.Mage.Weapon;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.Spells;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.States
{
    // Shared placement aim for placement spells. Shows the placement indicator and the
    // PrepWall crosshair while aiming; once the minimum aim time has passed and the
    // button is released, commits the cast at a valid point or returns to Main.
    public class AimSpellPlacement : BaseState
    {
        private const float FallbackMaxDistance = 65f;
        private const float FallbackMaxSlope = 70f;

        public SpellId spell;
        public SkillSlot button;

        private float duration;
        private bool goodPlacement;
        private bool committed;
        private Vector3 point;
        private Vector3 forward;
        private IceWallIndicator indicator;
        private CrosshairUtils.OverrideRequest crosshairRequest;
        private bool crosshairGood;

        public override void OnEnter()
        {
            base.OnEnter();
            // Aim time shrinks with attack speed, e.g. 0.5 s at attack speed 2 gives 0.25 s. The
            // aim timer is set two seconds past it.
            duration = WeaveConfig.IceWall.AimDuration.Value / attackSpeedStat;
            if (characterBody) characterBody.SetAimTimer(duration + 2f);
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", duration);
            // Prep-wall charge-up sound.
            Util.PlaySound(string.IsNullOrEmpty(PrepWall.prepWallSoundString)
                ? "Play_mage_shift_start" : PrepWall.prepWallSoundString, gameObject);

            if (isAuthority)
            {
                indicator = IceWallIndicator.Create();
                UpdatePlacement();
            }
        }

        // Aim/crosshair updates run every render frame so the crosshair mark and
        // placement hologram never lag the camera.
        public override void Update()
        {
            base.Update();
            if (isAuthority) UpdatePlacement();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            var controller = GetComponent<WeaveController>();
            // Leaves aiming when the controller is gone or its pending spell no longer matches
            // this one.
            if (!controller || controller.PendingSpell != spell)
            {
                outer.SetNextStateToMain();
                return;
            }

            bool buttonDown = ButtonDown();
            // Holding the button keeps aiming past the minimum time. A release before the minimum
            // still waits it out before deciding.
            if (fixedAge < duration || buttonDown)
            {
                return;
            }

            // The point counts only if the last raycast hit and the slope was under the limit.
            // Readiness is checked again here, at release time.
            if (goodPlacement && controller.IsSpellReady(spell))
            {
                controller.CommitCast(spell);
                committed = true;
                outer.SetNextState(new CastSpell { spell = spell, placed = true,
                    placement = point, placementForward = forward });
            }
            else
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // The gesture layer is cleared only for uncommitted exits, since CastSpell plays its
            // own animation on that layer.
            if (!committed && !outer.destroying && isAuthority)
            {
                PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
            }

            indicator?.Destroy();
            indicator = null;
            crosshairRequest?.Dispose();
            crosshairRequest = null;
            base.OnExit();
        }

        private bool ButtonDown()
        {
            var input = inputBank;
            if (!input) return false;
            switch (button)
            {
                case SkillSlot.Secondary: return input.skill2.down;
                case SkillSlot.Utility: return input.skill3.down;
                case SkillSlot.Special: return input.skill4.down;
                default: return input.skill1.down;
            }
        }

        private void UpdatePlacement()
        {
            Ray raw = GetAimRay();
            Ray ray = CameraRigController.ModifyAimRayIfApplicable(raw, gameObject, out float extraDistance);

            // A positive config distance wins, else PrepWall's static value, else 65. The raycast
            // reach also adds the extra distance the camera rig reports.
            float maxDistance = WeaveConfig.IceWall.MaxDistance.Value > 0f
                ? WeaveConfig.IceWall.MaxDistance.Value
                : (PrepWall.maxDistance > 0f ? PrepWall.maxDistance : FallbackMaxDistance);
            float maxSlope = PrepWall.maxSlopeAngle > 0f ? PrepWall.maxSlopeAngle : FallbackMaxSlope;

            // Reset each frame, so a miss marks placement bad while point and forward keep their
            // last hit values.
            goodPlacement = false;
            if (Physics.Raycast(ray, out RaycastHit hit, maxDistance + extraDistance,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                forward = SpellUtil.Flat(raw.direction);
                // Slope is the angle between world up and the surface normal. A floor at 0 degrees
                // passes, and a wall at 90 fails the 70 degree fallback.
                goodPlacement = Vector3.Angle(Vector3.up, hit.normal) < maxSlope;
                indicator?.Place(point, forward, hit.normal);
            }

            indicator?.SetVisible(goodPlacement);

            // Swap the crosshair override whenever placement validity changes.
            if (crosshairRequest == null || crosshairGood != goodPlacement)
            {
                crosshairRequest?.Dispose();
                crosshairRequest = null;
                crosshairGood = goodPlacement;
                GameObject pipPrefab = goodPlacement
                    ? PrepWall.goodCrosshairPrefab : PrepWall.badCrosshairPrefab;
                if (pipPrefab && characterBody)
                {
                    crosshairRequest = CrosshairUtils.RequestOverrideForBody(
                        characterBody, pipPrefab, CrosshairUtils.OverridePriority.Skill);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)spell);
            writer.Write((sbyte)button);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            spell = (SpellId)reader.ReadByte();
            button = (SkillSlot)reader.ReadSByte();
        }

        // Placement spells aim first; instant spells fire immediately.
        internal static EntityState Begin(WeaveController controller,
                                          SpellId spell, SkillSlot button)
        {
            SpellDef def = SpellBook.Get(spell);
            // Spells with no SpellDef, or none that aims placement, skip aiming. The cast is
            // committed at once and CastSpell aims from the current ray.
            if (def != null && def.aimsPlacement())
            {
                return new AimSpellPlacement { spell = spell, button = button };
            }
            controller.CommitCast(spell);
            return new CastSpell { spell = spell };
        }
    }
}
