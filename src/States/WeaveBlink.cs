/*
 * Moves the body by a fixed travel vector, measured on the authority at entry. The vector is
 * spread across the travel time as root motion while the model and hurtboxes are hidden. On exit
 * it plays the arrive effects, gives the body velocity along the travel direction, and restores
 * visibility. Each counter raised in OnEnter is lowered in OnExit, so the two must stay paired.
 */
using EntityStates;
using ElementalWeave.Content;
using ElementalWeave.Spells;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.States
{
    // Moves the hidden body along a straight line over a short travel time,
    // then exits carrying its travel direction as momentum. Authority owns
    // movement and the depart/arrive effects; everyone plays the sounds and streak.
    public class WeaveBlink : BaseState
    {
        // Measured once on authority and carried in the spawn message.
        public Vector3 travel;

        private float duration;
        private float progressed;
        private CharacterModel characterModel;
        private HurtBoxGroup hurtboxGroup;
        private BlinkStreak streak;

        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.02 s floor keeps the fraction fixedAge / duration from dividing by zero.
            duration = Mathf.Max(0.02f, WeaveConfig.Teleport.TravelTime.Value);

            // Non-authority copies keep the travel received through OnDeserialize.
            if (isAuthority) travel = MeasureTravel();

            Transform model = GetModelTransform();
            if (model)
            {
                characterModel = model.GetComponent<CharacterModel>();
                hurtboxGroup = model.GetComponent<HurtBoxGroup>();
            }

            // Count-based hiding: folds under any other effect hiding the body.
            if (characterModel) characterModel.invisibilityCount++;
            if (hurtboxGroup) hurtboxGroup.hurtBoxesDeactivatorCounter++;

            Util.PlaySound(WeaveAssets.TeleportDepartSound, gameObject);

            if (isAuthority)
            {
                // Near-zero travel falls back to the facing direction for the departure effect.
                Vector3 exitDir = travel.sqrMagnitude > 0.01f
                    ? travel.normalized
                    : (characterDirection ? characterDirection.forward : transform.forward);
                TeleportFx.Depart(JetPosition(), exitDir);

                // Velocity is cleared here and on every tick, so only root motion moves the body.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
            }

            streak = BlinkStreak.Attach(characterBody, duration);
        }

        private Vector3 MeasureTravel()
        {
            Vector3 from = characterBody ? characterBody.corePosition : transform.position;
            Ray raw = GetAimRay();
            Ray ray = CameraRigController.ModifyAimRayIfApplicable(raw, gameObject, out float extraDistance);
            // Moves the ray origin forward by the extra distance the camera rig reports, before
            // the range-limited raycast.
            ray.origin = ray.GetPoint(extraDistance);

            float maxRange = Mathf.Max(1f, WeaveConfig.Teleport.Distance.Value);
            float bodyRadius = characterBody ? characterBody.radius : 0.5f;

            // A wall hit places the target off the surface by the body radius plus 0.3 along the
            // normal. A miss takes the point at full range.
            Vector3 target = Physics.Raycast(ray, out RaycastHit hit, maxRange,
                                             LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point + hit.normal * (bodyRadius + 0.3f)
                : ray.GetPoint(maxRange);

            Vector3 delta = target - from;
            // Clamping keeps the dash within range, e.g. range 20 and a target 26 away yield a
            // 20-unit delta along the same line.
            if (delta.magnitude > maxRange) delta = delta.normalized * maxRange;

            // Degenerate measure falls back to a straight-ahead full dash.
            return delta.sqrMagnitude > 0.25f ? delta : raw.direction * maxRange;
        }

        private Vector3 JetPosition()
        {
            Transform jet = FindModelChild("JetOn");
            if (jet) return jet.position;
            // Without a JetOn child, the effect spawns 0.35 behind and 0.25 above the core.
            Vector3 back = characterDirection ? -characterDirection.forward : -transform.forward;
            return (characterBody ? characterBody.corePosition : transform.position) + back * 0.35f + Vector3.up * 0.25f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            float linear = Mathf.Clamp01(fixedAge / duration);
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                // Adds only the fraction gained since the last tick, so root motion sums to travel
                // exactly. For example, ticks at 0.4 then 0.9 add 0.4 and 0.5 of travel.
                characterMotor.rootMotion += travel * (linear - progressed);
            }
            progressed = linear;

            if (linear >= 1f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (!outer.destroying)
            {
                Util.PlaySound(WeaveAssets.TeleportArriveSound, gameObject);

                Vector3 exitDir = travel.sqrMagnitude > 0.01f ? travel.normalized : transform.forward;
                if (isAuthority)
                {
                    TeleportFx.Arrive(
                        characterBody ? characterBody.corePosition : transform.position, exitDir);

                    if (characterMotor)
                    {
                        Vector3 carry = exitDir * WeaveConfig.Teleport.ExitSpeed.Value;
                        // Exit momentum never points downward: a dash aimed down keeps only its
                        // horizontal carry.
                        carry.y = Mathf.Max(0f, carry.y);
                        characterMotor.velocity = carry;
                        characterMotor.disableAirControlUntilCollision = false;
                    }
                }

                Transform model = GetModelTransform();
                if (model && characterModel && WeaveAssets.TeleportOverlay)
                {
                    TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                    overlay.duration = 0.7f;
                    overlay.animateShaderAlpha = true;
                    overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                    overlay.destroyComponentOnEnd = true;
                    overlay.originalMaterial = WeaveAssets.TeleportOverlay;
                    overlay.AddToCharacterModel(characterModel);
                }
            }

            // Runs unconditionally, unlike the arrive effects, so a state torn down with its
            // machine still restores the counters.
            if (characterModel) characterModel.invisibilityCount--;
            if (hurtboxGroup) hurtboxGroup.hurtBoxesDeactivatorCounter--;
            streak?.Release();
            streak = null;

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(travel);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            travel = reader.ReadVector3();
        }
    }
}
