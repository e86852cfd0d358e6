using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ElementalWeave.Spells {
    // ---- TornadoDrift: slow-moving funnel that lifts light enemies and leaves heavy ones alone ----------------------
    public class TornadoDrift : SpellProjectile {
        public Vector3 direction = Vector3.forward;
        float tickTimer;

        protected override void ServerFixedUpdate(float dt) {
            // Lifetime is measured by age, so a shorter configured Duration ends the funnel on its
            // next update.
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
                // How far the funnel base sits above the body's core; the vertical target keeps
                // the core about 2.5 units above the base, e.g. a body 1 unit above it gets (2.5 -
                // 1) * 3 = 4.5 upward, clamped to -4..6.
                float up = -pull.y;
                pull.y = 0f;
                // Horizontal pull grows with distance (4 per unit) but never beyond DragStrength,
                // so bodies near the axis are not flung past it.
                Vector3 velocity = step + pull.normalized * Mathf.Min(WeaveConfig.Tornado.DragStrength.Value, pull.magnitude * 4f);
                velocity.y = Mathf.Clamp((2.5f - up) * 3f, -4f, 6f);
                SpellUtil.SetVelocity(body, velocity, true);
            }

            tickTimer -= dt;
            if (tickTimer <= 0f) {
                // Adding the interval instead of resetting keeps the average tick rate even when a
                // frame overshoots the timer.
                tickTimer += WeaveConfig.Tornado.TickInterval.Value;
                // Reuses the target list filled by the pull pass this frame, so damage only lands
                // on enemies found this tick, heavy ones included.
                foreach (HealthComponent target in targets) {
                    Hit(target, WeaveConfig.Tornado.TickDamage.Value, WeaveConfig.Tornado.TickProc.Value, DamageType.Generic, Vector3.zero);
                    SpellUtil.Effect(Content.WeaveAssets.LightningHitEffect, target.body ? target.body.corePosition : next, 1.5f);
                }
            }
        }
    }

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

    // ---- WaveFront: line wave that knocks back every enemy it passes ------------------------------------------------
    public class WaveFront : SpellProjectile {
        public Vector3 direction = Vector3.forward;
        public float distance = 30f;
        public const float Height = 1f;          // ride this far above the body's feet
        public const float MaxDrop = 60f;
        const float StepUp = 2.5f;               // can climb steps and low ramps
        const float FollowSpeed = 30f;           // riding up or down with the terrain
        const float Gravity = 60f;               // 2x gravity when driving off a ledge
        float travelled;
        float fallSpeed;
        readonly HashSet<HealthComponent> alreadyHit = new HashSet<HealthComponent>();

        protected override void ServerFixedUpdate(float dt) {
            Vector3 from = transform.position;
            float step = WeaveConfig.Wave.Speed.Value * dt;
            Vector3 next = from + direction * step;
            travelled += step;

            // Walls and anything steeper than about 53 degrees stop the wave (flats and ramps pass).
            bool blocked = Physics.Linecast(from, next, out RaycastHit wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wall.normal.y < 0.6f;
            if (blocked) {
                // Stops 0.3 short of the hit point at the previous height so the final position is
                // outside the wall.
                next = wall.point - direction * 0.3f;
                next.y = from.y;
            }
            else if (SpellUtil.TryGround(next, StepUp, 12f, out Vector3 ground)) {
                // ride up or down with the terrain - no more plowing through inclines
                next.y = Mathf.MoveTowards(from.y, ground.y + Height, (FollowSpeed + fallSpeed) * dt);
                fallSpeed = 0f;
            }
            else {
                // drives off a cliff: gravity takes over and the front sinks until the way forward levels out again
                fallSpeed += Gravity * dt;
                next.y = from.y - fallSpeed * dt;
            }
            MoveTo(next);

            Vector3 force = direction * WeaveConfig.Wave.PushSpeed.Value + Vector3.up * 7f;
            SpellUtil.Enemies(from, next, WeaveConfig.Wave.Radius.Value, Team, Owner, targets);
            foreach (HealthComponent target in targets) {
                // Each enemy is hit and knocked back only once per wave, however many frames it
                // stays in the sweep.
                if (!alreadyHit.Add(target)) continue;
                Hit(target, WeaveConfig.Wave.Damage.Value, WeaveConfig.Wave.Proc.Value, DamageType.Generic, Vector3.zero);
                SpellUtil.SetVelocity(target.body, force, true);
                SpellUtil.Effect(Content.WeaveAssets.LightningHitEffect, target.body ? target.body.corePosition : next, 2f);
            }

            // A fall speed above 90 means the front has dropped for 1.5 s at 60/s², so it is
            // treated as lost off the map.
            if (blocked || travelled >= distance || fallSpeed > 90f) Destroy(gameObject);
        }
    }
}
