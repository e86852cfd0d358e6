/*
 * Two server-only components run lingering spell effects on fixed ticks. Begin starts or restarts
 * VanishAura, which ticks area damage around its body. The aura disables itself when time runs out
 * or the body dies. TimedMasterKill counts down, then kills its master.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.Spells {
    // While Vanish lasts, the caster periodically damages and ignites enemies in a radius around them.
    public class VanishAura : MonoBehaviour {
        CharacterBody body;
        float remaining;
        float tickDamage;
        float tickTimer;

        /// <summary>
        /// Resetting the tick timer to zero makes the first blast fire on the next fixed update.
        /// </summary>
        internal void Begin(float duration, float damagePerTick) {
            body = GetComponent<CharacterBody>();
            remaining = duration;
            tickDamage = damagePerTick;
            tickTimer = 0f;
            enabled = true;
        }

        void FixedUpdate() {
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            remaining -= dt;
            if (remaining <= 0f || !body || !body.healthComponent || !body.healthComponent.alive) {
                enabled = false;
                return;
            }
            tickTimer -= dt;
            if (tickTimer > 0f) return;
            // Adding the interval rather than assigning it keeps the cadence steady despite timer
            // overshoot.
            tickTimer += WeaveConfig.Vanish.TickInterval.Value;
            SpellUtil.Blast(body.gameObject, body.gameObject, body.teamComponent.teamIndex, body.corePosition,
                            WeaveConfig.Vanish.Radius.Value, tickDamage, body.RollCrit(),
                            WeaveConfig.Vanish.TickProc.Value, SpellCaster.SpellDamage(DamageType.IgniteOnHit), 0f);
        }
    }

    // Spell-summoned Fire Imps expire: after `remaining` seconds the master is killed outright.
    public class TimedMasterKill : MonoBehaviour {
        public float remaining = 30f;

        void FixedUpdate() {
            if (!NetworkServer.active) return;
            remaining -= Time.fixedDeltaTime;
            if (remaining > 0f) return;
            CharacterMaster master = GetComponent<CharacterMaster>();
            if (master) master.TrueKill();
            // Removes only this component after the kill.
            Destroy(this);
        }
    }
}
