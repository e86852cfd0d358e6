using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells {
    // ---- MeteorRoll: falls hard, blasts on impact, then rolls along the ground --------------------------------------
    public class MeteorRoll : SpellProjectile {
        public const float BallHeight = 1.9f;  // core height above ground; also the fall/land offset
        enum Phase { Fall, Bounce, Roll, Done }
        public Vector3 start;
        public Vector3 land;          // where the impact detonates (core height above ground)
        public Vector3 direction = Vector3.forward;
        const float BounceTime = 0.35f, BounceHeight = 2.5f;
        Phase phase;
        float phaseTime;
        Vector3 phaseOrigin;
        float tickTimer;

        protected override void ServerFixedUpdate(float dt) {
            phaseTime += dt;
            switch (phase) {
                case Phase.Fall: {
                    // FallTime is floored at 0.05 s so a zero or negative setting cannot divide by
                    // zero.
                    float t = Mathf.Clamp01(phaseTime / Mathf.Max(0.05f, WeaveConfig.Meteor.FallTime.Value));
                    // Squaring t makes the fall start slow and speed up, like gravity.
                    MoveTo(Vector3.Lerp(start, land, t * t));   // accelerating fall
                    if (t >= 1f) Land();
                    break;
                }
                case Phase.Bounce: {
                    // the ball springs off the ground and carries its roll direction while it goes up
                    float t = Mathf.Clamp01(phaseTime / BounceTime);
                    Vector3 next = phaseOrigin + direction * (WeaveConfig.Meteor.RollSpeed.Value * phaseTime);
                    // 4t(1-t) peaks at 1 when t = 0.5, so the arc tops out at exactly BounceHeight
                    // and returns to the ground height at t = 1.
                    MoveTo(next + Vector3.up * (BounceHeight * 4f * t * (1f - t)));
                    if (t >= 1f) NextPhase(Phase.Roll);
                    break;
                }
                case Phase.Roll:
                    Roll(dt);
                    break;
            }
        }

        void NextPhase(Phase next) {
            phase = next;
            phaseTime = 0f;
            // Each phase measures its own time and motion from where the previous one left off.
            phaseOrigin = transform.position;
        }

        void Land() {
            Vector3 epicenter = transform.position;
            SpellUtil.Blast(Owner, gameObject, Team, epicenter, WeaveConfig.Meteor.LandRadius.Value,
                            BaseDamage * WeaveConfig.Meteor.LandDamage.Value,
                            RollCrit(), WeaveConfig.Meteor.Proc.Value, SpellCaster.SpellDamage(DamageType.IgniteOnHit), 0f);
            // The landing effect sits on the ground, BallHeight below the core; the fallback
            // effect is centred on the core.
            if (Content.WeaveAssets.MeteorLandEffect) SpellUtil.Effect(Content.WeaveAssets.MeteorLandEffect, epicenter - Vector3.up * BallHeight, WeaveConfig.Meteor.LandRadius.Value);
            else SpellUtil.Effect(Content.WeaveAssets.FireHitEffect, epicenter, WeaveConfig.Meteor.LandRadius.Value);
            NextPhase(Phase.Bounce);
        }

        void Roll(float dt) {
            Vector3 from = transform.position;
            float step = WeaveConfig.Meteor.RollSpeed.Value * dt;

            // Walls stop the ball: pre-check the straight-ahead move with a generous margin.
            // A wall that close blows it up on the spot.
            // Looks ahead this frame's step plus 60% of BallHeight (about 1.14), so the ball
            // detonates before its body reaches the wall.
            float margin = step + BallHeight * 0.6f;
            if (Physics.Raycast(from, direction, margin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                Explode();
                return;
            }

            Vector3 next = from + direction * step;

            // stay on the ground, riding slopes like the wave does
            if (SpellUtil.TryGround(next, 2.5f, 8f, out Vector3 ground))
                next.y = Mathf.MoveTowards(next.y, ground.y + BallHeight, 25f * dt);
            else
                next.y -= 12f * dt;
            MoveTo(next);

            tickTimer -= dt;
            if (tickTimer <= 0f) {
                tickTimer += WeaveConfig.Meteor.TickInterval.Value;
                SpellUtil.Enemies(next, next, WeaveConfig.Meteor.BurnRadius.Value, Team, Owner, targets);
                foreach (HealthComponent target in targets)
                    Hit(target, WeaveConfig.Meteor.TickDamage.Value, WeaveConfig.Meteor.TickProc.Value, DamageType.IgniteOnHit, Vector3.zero);
            }

            // phaseTime was reset on entering Roll, so RollDuration counts from the end of the
            // bounce.
            if (phaseTime >= WeaveConfig.Meteor.RollDuration.Value) Explode();
        }

        void Explode() {
            // Guards against a second blast when a wall hit and the roll timeout would both
            // trigger.
            if (phase == Phase.Done) return;
            phase = Phase.Done;
            Vector3 at = transform.position;
            float radius = WeaveConfig.Meteor.Radius.Value;
            SpellUtil.Blast(Owner, gameObject, Team, at, radius,
                            BaseDamage * WeaveConfig.Meteor.Damage.Value,
                            RollCrit(), WeaveConfig.Meteor.Proc.Value,
                            SpellCaster.SpellDamage(DamageType.IgniteOnHit), 1200f);
            SpellUtil.Effect(Content.WeaveAssets.MeteorImpactEffect,
                             Content.WeaveVfx.MeteorBlast ? at - Vector3.up * BallHeight : at, radius);
            Destroy(gameObject);
        }
    }
}
