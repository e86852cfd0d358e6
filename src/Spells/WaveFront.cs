using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ElementalWeave.Spells {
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
