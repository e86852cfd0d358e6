using System.Collections.Generic;
using ElementalWeave.Content;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ElementalWeave.Spells
{
    // Ice spike that stands until its lifetime ends, then shatters. While standing it
    // pushes enemies away to either side and bursts enemy projectiles inside it.
    public class IceSpike : SpellProjectile
    {
        public Vector3 wallForward = Vector3.forward;
        public float lifetime = 5f;

        private float tick;

        protected override void ServerFixedUpdate(float dt)
        {
            // The shatter check runs before the tick timer, so the spike ends on time even between
            // ticks.
            if (age >= lifetime)
            {
                SpellUtil.IceBurst(transform.position + Vector3.up * 1.6f, 1.8f);
                Destroy(gameObject);
                return;
            }

            tick -= dt;
            // Pushing and erasing run every 0.1 s, not every physics step.
            if (tick > 0f) return;
            tick = 0.1f;

            Vector3 basePoint = transform.position;
            float radius = WeaveConfig.IceWall.SpikeRadius.Value;

            SpellUtil.Enemies(basePoint, basePoint + Vector3.up * 3.5f, radius, Team, Owner, targets);
            foreach (HealthComponent hc in targets)
            {
                CharacterBody body = hc.body;
                // Heavy bodies are not pushed.
                if (!body || SpellUtil.IsHeavy(body)) continue;

                // Away from whichever side straddles the wall.
                float side = Vector3.Dot(body.corePosition - basePoint, wallForward) >= 0f ? 1f : -1f;
                // The small upward part lifts the pushed body off the ground.
                SpellUtil.SetVelocity(body, wallForward * (side * WeaveConfig.IceWall.PushSpeed.Value) + Vector3.up * 4f, false);
            }

            // Projectile erasure: anything inside the spike is detonated on the spot.
            if (WeaveConfig.IceWall.EraseProjectiles.Value)
            {
                EraseProjectiles(basePoint, radius);
            }
        }

        // Bursts enemy projectiles overlapping the spike.
        private void EraseProjectiles(Vector3 basePoint, float radius)
        {
            List<ProjectileController> all = InstanceTracker.GetInstancesList<ProjectileController>();
            // Collected first and destroyed afterward, so the tracker list is never changed while
            // it is looped over.
            List<GameObject> doomed = null;

            for (int i = 0; i < all.Count; i++)
            {
                ProjectileController projectile = all[i];
                // Projectiles marked cannotBeDeleted and ones without a team filter are kept.
                if (!projectile || projectile.cannotBeDeleted || !projectile.teamFilter) continue;
                if (projectile.teamFilter.teamIndex == Team) continue;

                // Horizontal distance from the axis, with a little vertical slack.
                Vector3 offset = projectile.transform.position - basePoint;
                // Projectiles from 1 below the base up to 5 above it count.
                if (offset.y < -1f || offset.y > 5f) continue;
                offset.y = 0f;
                if (offset.sqrMagnitude > radius * radius) continue;

                (doomed ?? (doomed = new List<GameObject>())).Add(projectile.gameObject);
            }

            if (doomed == null) return;
            foreach (GameObject go in doomed)
            {
                SpellUtil.IceBurst(go.transform.position, 0.6f);
                Destroy(go);
            }
        }
    }
}
