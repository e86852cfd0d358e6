using System.Collections.Generic;
using ElementalWeave.Content;
using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells
{
    // Icicle core: flies along its line, damaging and stunning whatever its path sweeps; shatters on hitting the world.
    public class IcicleFlight : SpellProjectile
    {
        private readonly HashSet<HealthComponent> alreadyHit = new HashSet<HealthComponent>();
        private Vector3 lastPosition;

        /// <summary>
        /// Set at Start so the first tick sweeps from the spawn point.
        /// </summary>
        private void Start()
        {
            lastPosition = transform.position;
        }

        protected override void ServerFixedUpdate(float dt)
        {
            Vector3 position = transform.position;

            // Stop at the first world contact along the travel line since the last
            // tick; the burst then fires once, in place.
            Vector3 step = position - lastPosition;
            float stepDist = step.magnitude;
            bool stoppedByWorld = false;
            // Steps under 0.001 units skip the world check, so a still icicle never shatters on
            // its own.
            if (stepDist > 0.001f &&
                Physics.Raycast(lastPosition, step / stepDist, out RaycastHit wall,
                                stepDist, LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore))
            {
                // The damage sweep below is cut short at the wall point.
                position = wall.point;
                stoppedByWorld = true;
            }

            float radius = WeaveConfig.Icicle.Radius.Value;

            // Line test from the previous position: a fast path cannot skip targets.
            SpellUtil.Enemies(lastPosition, position, radius, Team, Owner, targets);
            foreach (HealthComponent hc in targets)
            {
                // Each target is hit and stunned at most once over the icicle's whole life.
                if (alreadyHit.Add(hc))
                {
                    Hit(hc, WeaveConfig.Icicle.Damage.Value, WeaveConfig.Icicle.Proc.Value,
                        DamageType.Generic, transform.forward * 600f);
                    SpellUtil.Stun(hc, WeaveConfig.Icicle.StunDuration.Value);
                    SpellUtil.IceBurst(hc.body ? hc.body.corePosition : position, 0.8f);
                }
            }

            lastPosition = position;

            // Destroyed after the damage pass so targets between the last point and the wall still
            // get hit.
            if (stoppedByWorld)
            {
                SpellUtil.IceBurst(position, 1.2f);
                Destroy(gameObject);
            }
        }
    }
}
