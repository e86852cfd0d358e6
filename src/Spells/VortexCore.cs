/*
 * Drags enemies toward its own position while age is below the configured pull duration, then
 * detonates once as a blast and destroys itself. Heavy or bodiless targets are left alone during
 * the pull.
 */
using ElementalWeave.Content;
using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells
{
    // Pulls nearby enemies toward the core for a while, then bursts.
    public class VortexCore : SpellProjectile
    {
        private bool exploded;

        protected override void ServerFixedUpdate(float dt)
        {
            Vector3 position = transform.position;

            if (age < WeaveConfig.Vortex.PullDuration.Value)
            {
                float pull = WeaveConfig.Vortex.PullSpeed.Value;
                SpellUtil.Enemies(position, position, WeaveConfig.Vortex.PullRadius.Value, Team, Owner, targets);
                foreach (HealthComponent hc in targets)
                {
                    CharacterBody body = hc.body;
                    if (!body || SpellUtil.IsHeavy(body)) continue;

                    Vector3 toCore = position - body.corePosition;
                    float d = toCore.magnitude;
                    // Speed is capped at five times the remaining distance, so bodies slow as they
                    // close in, e.g. pull 30 at distance 2 gives 10. Within half a unit no
                    // horizontal pull is applied.
                    Vector3 velocity = d > 0.5f ? toCore / d * Mathf.Min(pull, d * 5f) : Vector3.zero;

                    // Lift slightly so ground geometry never blocks the drag.
                    SpellUtil.SetVelocity(body, velocity + Vector3.up * 1f, true);
                }
                return;
            }

            // Keeps the blast to a single firing, because Destroy only takes effect at the end of
            // the frame.
            if (exploded) return;
            exploded = true;

            float radius = WeaveConfig.Vortex.Radius.Value;
            SpellUtil.Blast(Owner, gameObject, Team, position, radius,
                            BaseDamage * WeaveConfig.Vortex.Damage.Value, RollCrit(),
                            WeaveConfig.Vortex.Proc.Value, SpellCaster.SpellDamage(DamageType.Generic), 0f);
            SpellUtil.Effect(WeaveAssets.LightningBurstEffect, position, radius);

            Destroy(gameObject);
        }
    }
}
