/*
 * Server-side base for spell projectiles. Awake caches the projectile controller, damage and team
 * components. FixedUpdate advances age only while a server is active and then calls the subclass's
 * ServerFixedUpdate. Subclasses share the targets list as a reusable buffer for enemy queries.
 * Owner, Team and BaseDamage fall back to null, TeamIndex.None and zero when a component is
 * missing.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.Spells
{
    // Base for server-driven spell projectiles: caches the projectile components,
    // tracks age and ticks ServerFixedUpdate on the server only.
    public abstract class SpellProjectile : MonoBehaviour
    {
        protected ProjectileController controller;
        protected ProjectileDamage projectileDamage;
        protected TeamFilter teamFilter;
        protected float age;

        protected readonly List<HealthComponent> targets = new List<HealthComponent>();

        protected abstract void ServerFixedUpdate(float dt);

        protected GameObject Owner => controller ? controller.owner : null;

        protected TeamIndex Team => teamFilter ? teamFilter.teamIndex : TeamIndex.None;

        protected float BaseDamage => projectileDamage ? projectileDamage.damage : 0f;

        protected virtual void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            teamFilter = GetComponent<TeamFilter>();
        }

        protected void FixedUpdate()
        {
            // Clients never advance age or tick, so age counts server fixed time only.
            if (!NetworkServer.active) return;

            float dt = Time.fixedDeltaTime;
            age += dt;
            ServerFixedUpdate(dt);
        }

        protected bool RollCrit()
        {
            return SpellUtil.RollCrit(Owner, projectileDamage && projectileDamage.crit);
        }

        protected void Hit(HealthComponent victim, float coefficient, float procCoefficient,
                           DamageType type, Vector3 force)
        {
            // Damage is BaseDamage times the coefficient, e.g. 12 base with 2.5 gives 30. The hit
            // lands at the victim's core when it has a body.
            SpellUtil.Damage(victim, Owner, gameObject, BaseDamage * coefficient, RollCrit(),
                             procCoefficient, SpellCaster.SpellDamage(type),
                             victim.body ? victim.body.corePosition : transform.position, force);
        }

        protected void MoveTo(Vector3 position)
        {
            transform.position = position;
        }
    }
}
