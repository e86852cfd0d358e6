/*
 * Moves a funnel in a fixed direction, hugging the ground, until its configured lifetime ends.
 * Each physics tick it steers non-heavy enemies in its capsule toward its axis and a hover height,
 * and on a separate timer it damages every enemy found.
 */
using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells {
    // ---- TornadoDrift: slow-moving funnel that lifts light enemies and leaves heavy ones alone ----------------------
    public class TornadoDrift : SpellProjectile {
        public Vector3 direction = Vector3.forward;
        float tickTimer;

        protected override void ServerFixedUpdate(float dt) {
            // The age check runs first, so the final tick neither moves nor hits.
            if (age >= WeaveConfig.Tornado.Duration.Value) {
                Destroy(gameObject);
                return;
            }
            Vector3 step = direction * WeaveConfig.Tornado.Speed.Value;
            Vector3 next = transform.position + step * dt;
            if (SpellUtil.TryGround(next, 4f, 10f, out Vector3 ground))
                next.y = Mathf.MoveTowards(next.y, ground.y, 20f * dt);
            else
                next.y -= 10f * dt;   // over a drop the funnel sinks until it finds ground again
            MoveTo(next);

            float radius = WeaveConfig.Tornado.Radius.Value;
            SpellUtil.Enemies(next, next + Vector3.up * 7f, radius, Team, Owner, targets);
            foreach (HealthComponent target in targets) {
                CharacterBody body = target.body;
                if (!body || SpellUtil.IsHeavy(body)) continue;
                // aim the whole flight (including up/down motion) at the funnel's axis
                Vector3 pull = next - body.corePosition;
                // up is how far the body's core sits above the funnel's base.
                float up = -pull.y;
                pull.y = 0f;
                // Adding step carries bodies along with the funnel. The inward speed is four times
                // the distance, capped by DragStrength.
                Vector3 velocity = step + pull.normalized * Mathf.Min(WeaveConfig.Tornado.DragStrength.Value, pull.magnitude * 4f);
                // This pulls bodies toward 2.5 above the base. A body at 0.5 gets 6 upward, one at
                // 2.5 gets 0, and one at 4 gets -4.5, clamped to -4.
                velocity.y = Mathf.Clamp((2.5f - up) * 3f, -4f, 6f);
                SpellUtil.SetVelocity(body, velocity, true);
            }

            tickTimer -= dt;
            if (tickTimer <= 0f) {
                // The timer starts at zero, so damage lands on the first tick, and adding the
                // interval keeps the cadence after an overshoot. Heavy enemies skipped above are
                // still damaged here.
                tickTimer += WeaveConfig.Tornado.TickInterval.Value;
                foreach (HealthComponent target in targets) {
                    Hit(target, WeaveConfig.Tornado.TickDamage.Value, WeaveConfig.Tornado.TickProc.Value, DamageType.Generic, Vector3.zero);
                    SpellUtil.Effect(Content.WeaveAssets.LightningHitEffect, target.body ? target.body.corePosition : next, 1.5f);
                }
            }
        }
    }
}
