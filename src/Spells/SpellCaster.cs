/*
 * Runs the immediate server-side effect of each loadout spell. Execute returns early unless the
 * server is active and the caster body exists, dispatches on the spell id to one handler, and logs
 * any exception instead of letting it escape. Most handlers work out a position and facing from
 * the cast context and hand them to Spawn. Spawn instantiates the projectile prefab, stamps owner,
 * team, damage and crit, lets a callback set per-spell fields, and then network-spawns it. The two
 * static lists are scratch buffers shared by every cast, and the imp master prefab is resolved
 * lazily on the first Fire Imps cast.
 */
using System.Collections.Generic;
using ElementalWeave.Content;
using ElementalWeave.Core;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.Spells {
    // Everything server-side that a loadout spell does when fired. Called once per Use.
    // Spells that linger (Vanish aura, Imps timer, projectiles) are MonoBehaviours.
    internal static class SpellCaster {
        /// <summary>
        /// Scratch list that SpellUtil.Enemies fills for the Ice Wall spawn hit; because it is
        /// static and shared, its contents only mean something right after a fill.
        /// </summary>
        static readonly List<HealthComponent> buffer = new List<HealthComponent>();
        /// <summary>
        /// Filled with the spike positions on each Ice Wall cast, so no list is allocated per cast.
        /// </summary>
        static readonly List<Vector3> wallPoints = new List<Vector3>();

        /// <summary>
        /// Spell damage is always tagged with the generic extended type and the Special skill
        /// source, whatever base damage type is passed in.
        /// </summary>
        internal static DamageTypeCombo SpellDamage(DamageType type)
            => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.Special);

        internal static void Execute(SpellId spell, CastContext ctx) {
            // The handlers below all dereference ctx.body without checking it, so this guard is
            // what keeps them from running on clients or without a caster.
            if (!NetworkServer.active || !ctx.body) return;
            try {
                switch (spell) {
                    case SpellId.Icicle: Icicle(ctx); break;
                    case SpellId.Vanish: Vanish(ctx); break;
                    case SpellId.IceWall: IceWall(ctx); break;
                    case SpellId.Vortex: Vortex(ctx); break;
                    case SpellId.Tornado: Tornado(ctx); break;
                    case SpellId.Mark: Mark(ctx); break;
                    case SpellId.FireImps: FireImps(ctx); break;
                    case SpellId.Meteor: Meteor(ctx); break;
                    case SpellId.SunBeam: SunBeam(ctx); break;
                    case SpellId.Wave: Wave(ctx); break;
                }
            } catch (System.Exception e) {
                // Because the exception is logged rather than rethrown, anything spawned before
                // the failure (for example some wall spikes) stays in the world.
                WeavePlugin.Log.LogError($"Spell {spell} failed: {e}");
            }
        }

        // ---- projectile spells ----------------------------------------------------------------

        static void Icicle(CastContext ctx) {
            Vector3 origin = ctx.body.corePosition + Vector3.up * 0.3f;
            // The spell aims at the target point unless it lies within one unit of the origin
            // (squared distance 1); that keeps a near-zero vector from being normalized and falls
            // back to the raw aim direction.
            Vector3 dir = (ctx.target - origin).sqrMagnitude > 1f ? (ctx.target - origin).normalized : ctx.aim.direction;
            Spawn(WeaveAssets.IcicleProjectile, origin, Util.QuaternionSafeLookRotation(dir), ctx, SpellDamage(DamageType.Generic), go => {
                ProjectileSimple simple = go.GetComponent<ProjectileSimple>();
                if (simple) {
                    // Speed is clamped to at least 1 so the division below is defined. Lifetime =
                    // range / speed makes the icicle expire after roughly the configured range:
                    // range 60 at speed 40 gives 1.5 s.
                    float speed = Mathf.Max(1f, WeaveConfig.Icicle.Speed.Value);
                    simple.desiredForwardSpeed = speed;
                    simple.lifetime = WeaveConfig.Icicle.Range.Value / speed;
                }
            });
        }

        static void Vanish(CastContext ctx) {
            float duration = WeaveConfig.Vanish.Duration.Value;
            // Cloak, optional CloakSpeed and the aura all share the same duration.
            ctx.body.AddTimedBuff(RoR2Content.Buffs.Cloak, duration);
            if (WeaveConfig.Vanish.CloakSpeed.Value) ctx.body.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, duration);
            VanishAura aura = ctx.body.GetComponent<VanishAura>();
            // An existing aura is reused, so a recast restarts its timer rather than adding a
            // second aura.
            if (!aura) aura = ctx.body.gameObject.AddComponent<VanishAura>();
            // Per-tick damage is fixed at cast time from the caster's damage stat at that moment.
            aura.Begin(duration, ctx.damageStat * WeaveConfig.Vanish.TickDamage.Value);
            if (WeaveVfx.VanishCast)
                SpellUtil.Effect(WeaveVfx.VanishCast, ctx.body.footPosition, 1f,
                                 Util.QuaternionSafeLookRotation(SpellUtil.Flat(ctx.aim.direction)));
            if (WeaveVfx.VanishAura) {
                // scale carries the aura radius and genericFloat the duration to the effect
                // prefab, and the caster's object is attached as a networked reference.
                EffectData fx = new EffectData { origin = ctx.body.footPosition, rotation = Quaternion.identity,
                                                 scale = WeaveConfig.Vanish.Radius.Value, genericFloat = duration };
                fx.SetNetworkedObjectReference(ctx.body.gameObject);
                EffectManager.SpawnEffect(WeaveVfx.VanishAura, fx, true);
            }
            else SpellUtil.Effect(EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab, ctx.body.corePosition, 1f);
        }

        static void IceWall(CastContext ctx) {
            Vector3 forward = SpellUtil.Flat(ctx.aim.direction);
            // A placed cast centres the wall on the chosen target. Otherwise the wall is centred
            // Distance units ahead of the feet along the flattened aim.
            Vector3 center = ctx.placed ? ctx.target : ctx.body.footPosition + forward * WeaveConfig.IceWall.Distance.Value;
            SpellUtil.WallPoints(center, forward, wallPoints);
            int count = wallPoints.Count;
            int[] order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            // Fisher–Yates shuffle of the indices, which gives each spike a distinct random rank
            // used to stagger when the spikes break.
            for (int i = count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); int t = order[i]; order[i] = order[j]; order[j] = t; }
            float durationBase = WeaveConfig.IceWall.Duration.Value;
            float spread = Mathf.Max(0f, WeaveConfig.IceWall.BreakSpread.Value);
            for (int i = 0; i < count; i++) {
                // A spike breaks at Duration plus its rank's share of BreakSpread. With 5 spikes,
                // Duration 6 and spread 2, ranks 0 to 4 break at 6, 6.5, 7, 7.5 and 8 s; a lone
                // spike breaks at Duration.
                float breakAt = durationBase + (count > 1 ? spread * order[i] / (count - 1) : 0f);
                // The callback captures this iteration's breakAt and the wall facing for its own
                // spike.
                Spawn(WeaveAssets.IceSpikeProjectile, wallPoints[i], Util.QuaternionSafeLookRotation(forward), ctx, SpellDamage(DamageType.Generic), go => {
                    IceSpike spike = go.GetComponent<IceSpike>();
                    spike.wallForward = forward;
                    spike.lifetime = breakAt;
                });
            }
            // The wall's spawn hits and slows anything close to the line.
            Vector3 a = wallPoints[0], b = wallPoints[count - 1];
            float radius = WeaveConfig.IceWall.SpikeRadius.Value;
            // A single crit roll is shared by every enemy caught in the spawn hit.
            bool crit = ctx.body.RollCrit();
            // Collects into buffer the health components SpellUtil.Enemies returns for a capsule
            // between the end points raised one unit, given the caster's team and object.
            SpellUtil.Enemies(a + Vector3.up, b + Vector3.up, radius, ctx.body.teamComponent.teamIndex, ctx.body.gameObject, buffer);
            // Each hit lands at the victim's core, or at the wall centre if it has no body, and
            // carries no force.
            foreach (HealthComponent h in buffer)
                SpellUtil.Damage(h, ctx.body.gameObject, ctx.body.gameObject,
                                 ctx.damageStat * WeaveConfig.IceWall.SpawnDamage.Value, crit,
                                 WeaveConfig.IceWall.Proc.Value, SpellDamage(DamageType.SlowOnHit),
                                 h.body ? h.body.corePosition : center, Vector3.zero);
            // The burst effect is spawned only when the custom VFX set has not loaded.
            if (!WeaveVfx.Loaded) SpellUtil.Effect(WeaveAssets.IceBurstEffect, center + Vector3.up, 1f);
        }

        static void Vortex(CastContext ctx) {
            Vector3 point = ctx.target;
            // If ground is found under the target, the vortex hovers 1.5 units above it; otherwise
            // it spawns at the raw target point.
            if (SpellUtil.TryGround(point, 2f, 150f, out Vector3 ground)) point = ground + Vector3.up * 1.5f;
            Spawn(WeaveAssets.VortexProjectile, point, Quaternion.identity, ctx, SpellDamage(DamageType.Generic), null);
        }

        static void Tornado(CastContext ctx) {
            Vector3 forward = SpellUtil.Flat(ctx.aim.direction);
            // The tornado starts 1.5 units ahead of the feet and is grounded with a shorter search
            // than the target-based spells.
            Vector3 point = ctx.body.footPosition + forward * 1.5f;
            SpellUtil.TryGround(point, 3f, 8f, out point);
            // The drift component's direction is set to the flattened aim, the same facing used
            // for the rotation.
            Spawn(WeaveAssets.TornadoProjectile, point, Util.QuaternionSafeLookRotation(forward), ctx,
                  SpellDamage(DamageType.Generic), go => go.GetComponent<TornadoDrift>().direction = forward);
        }

        static void Mark(CastContext ctx) {
            // The ally gets the buff only if it exists, is alive and shares the caster's team; in
            // every other case the caster marks itself.
            CharacterBody target = ctx.ally && ctx.ally.healthComponent && ctx.ally.healthComponent.alive
                && ctx.ally.teamComponent.teamIndex == ctx.body.teamComponent.teamIndex ? ctx.ally : ctx.body;
            target.AddTimedBuff(WeaveBuffs.Mark, WeaveConfig.Mark.Duration.Value);
            SpellUtil.Effect(WeaveAssets.MarkEffect, target.corePosition, 1f);
        }

        // ---- summons ---------------------------------------------------------------------------

        static GameObject impMasterPrefab;
        static bool impMasterLoaded;

        static void FireImps(CastContext ctx) {
            if (!impMasterLoaded) {
                // The flag is set before loading, so a bad prefab is resolved once. If the
                // fallback also fails to load, later casts stop at the null check below.
                impMasterLoaded = true;
                impMasterPrefab = WeaveAssets.Load<GameObject>(WeaveConfig.Imps.MasterPrefab.Value);
                if (!impMasterPrefab || !impMasterPrefab.GetComponent<CharacterMaster>()) {
                    WeavePlugin.Log.LogWarning($"Fire Imps: '{WeaveConfig.Imps.MasterPrefab.Value}' is not a CharacterMaster prefab, falling back to the Lesser Wisp.");
                    impMasterPrefab = WeaveAssets.Load<GameObject>("RoR2/Base/Wisp/WispMaster.prefab");
                }
            }
            if (!impMasterPrefab) return;
            CharacterBody owner = ctx.body;
            Vector3 flat = SpellUtil.Flat(ctx.aim.direction);
            int count = Mathf.Max(1, WeaveConfig.Imps.Count.Value);
            List<CharacterMaster> summons = new List<CharacterMaster>();
            for (int i = 0; i < count; i++) {
                // Imps are spread evenly over a 120° fan around the aim: 3 imps sit at -60, 0 and
                // 60 degrees, and a lone imp sits straight ahead.
                float angle = count == 1 ? 0f : Mathf.Lerp(-60f, 60f, (float)i / (count - 1));
                // Each imp spawns 2.5 units out from the caster's core along its fan angle and 1.5
                // units up.
                Vector3 pos = owner.corePosition + Quaternion.Euler(0f, angle, 0f) * flat * 2.5f + Vector3.up * 1.5f;
                // The summon takes the owner's team and ignores the team member limit. The
                // pre-spawn callback stacks the stat items before the imp spawns.
                MasterSummon summon = new MasterSummon {
                    masterPrefab = impMasterPrefab,
                    position = pos,
                    rotation = Util.QuaternionSafeLookRotation(flat),
                    summonerBodyObject = owner.gameObject,
                    teamIndexOverride = owner.teamComponent.teamIndex,
                    ignoreTeamMemberLimit = true,
                    preSpawnSetupCallback = master => SetupImp(master, owner),
                };
                CharacterMaster imp = summon.Perform();
                if (imp) {
                    // Each imp gets its own expiry timer set from the configured duration.
                    imp.gameObject.AddComponent<TimedMasterKill>().remaining = WeaveConfig.Imps.Duration.Value;
                    summons.Add(imp);
                    SpellUtil.Effect(WeaveAssets.FireHitEffect, pos, 2f);
                }
            }
            // Hands this cast's successful summons to the owner's controller through
            // ReplaceImpsServer.
            WeaveController.Ensure(owner).ReplaceImpsServer(summons);
        }

        // Raises the imp's health and damage toward a fraction of the owner's with BoostHp / BoostDamage stacks
        // (10% each) on top of what its team level gives.
        static void SetupImp(CharacterMaster master, CharacterBody owner) {
            CharacterBody prefab = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            if (!prefab || !master.inventory) return;
            float teamLevel = TeamManager.instance ? TeamManager.instance.GetTeamLevel(master.teamIndex) : 1f;
            // Base stats at the team's level: base + perLevel × (level − 1). The level falls back
            // to 1 when no TeamManager exists.
            float baseHealth = prefab.baseMaxHealth + prefab.levelMaxHealth * (teamLevel - 1f);
            float baseDamage = prefab.baseDamage + prefab.levelDamage * (teamLevel - 1f);
            int healthStacks = Stacks(owner.maxHealth * WeaveConfig.Imps.HealthFraction.Value, baseHealth);
            int damageStacks = Stacks(owner.damage * WeaveConfig.Imps.DamageFraction.Value, baseDamage);
            if (healthStacks > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, healthStacks);
            if (damageStacks > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damageStacks);
        }

        static int Stacks(float desired, float current) {
            // Written as !(current > 0) so that zero, negative and NaN values all give no stacks.
            if (!(current > 0f)) return 0;
            // Each stack adds 10%, so stacks = (desired/current − 1) × 10, rounded. Desired 300
            // against current 120 gives a ratio of 2.5, so 15 stacks; the clamp keeps the result
            // between 0 and 500.
            int stacks = Mathf.RoundToInt((desired / current - 1f) * 10f);
            return Mathf.Clamp(stacks, 0, 500);
        }

        static void Meteor(CastContext ctx) {
            Vector3 forward = SpellUtil.Flat(ctx.aim.direction);
            Vector3 land = ctx.body.footPosition + forward * WeaveConfig.Meteor.LandDistance.Value;
            SpellUtil.TryGround(land, 6f, 25f, out land);
            // The meteor starts 4 units behind and 14 above the caster's core and travels to the
            // grounded land point ahead.
            Vector3 start = ctx.body.corePosition - forward * 4f + Vector3.up * 14f;
            Spawn(WeaveAssets.MeteorProjectile, start, Util.QuaternionSafeLookRotation(forward), ctx,
                  SpellDamage(DamageType.IgniteOnHit), go => {
                      MeteorRoll meteor = go.GetComponent<MeteorRoll>();
                      meteor.start = start;
                      // The land point is raised by BallHeight so the ball's centre, not its base,
                      // ends up at ground height.
                      meteor.land = land + Vector3.up * MeteorRoll.BallHeight;
                      meteor.direction = forward;
                  });
        }

        static void SunBeam(CastContext ctx) {
            Vector3 point = ctx.target;
            SpellUtil.TryGround(point, 2f, 250f, out point);
            // Spawns with a random yaw. This is the only spell that passes a damage coefficient
            // other than the default 1.
            Spawn(WeaveAssets.SunBeamProjectile, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), ctx,
                  SpellDamage(DamageType.IgniteOnHit), null, WeaveConfig.SunBeam.Damage.Value);
        }

        static void Wave(CastContext ctx) {
            Vector3 direction = SpellUtil.Flat(ctx.aim.direction);
            Vector3 start = ctx.body.footPosition + direction * 1f;
            // The wave starts on ground found within MaxDrop below a point one unit ahead, then is
            // raised by Height.
            if (SpellUtil.TryGround(start, 2f, WaveFront.MaxDrop, out Vector3 ground)) start = ground;
            start += Vector3.up * WaveFront.Height;
            Vector3 toTarget = ctx.target - start;
            toTarget.y = 0f;
            // Only the travel distance comes from the target; the direction stays the flattened
            // aim. The horizontal distance is clamped to the configured range, so a target 55
            // units away with MaxRange 40 travels 40.
            float distance = Mathf.Clamp(toTarget.magnitude, WeaveConfig.Wave.MinRange.Value, WeaveConfig.Wave.MaxRange.Value);
            Spawn(WeaveAssets.WaveProjectile, start, Util.QuaternionSafeLookRotation(direction), ctx,
                  SpellDamage(DamageType.Generic), go => {
                      WaveFront wave = go.GetComponent<WaveFront>();
                      wave.direction = direction;
                      wave.distance = distance;
                  });
        }

        static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, CastContext ctx,
                                DamageTypeCombo damageType, System.Action<GameObject> configure, float damageCoefficient = 1f) {
            // A missing prefab returns null before anything is instantiated, and the configure
            // callback never runs.
            if (!prefab) return null;
            GameObject go = Object.Instantiate(prefab, position, rotation);
            ProjectileController controller = go.GetComponent<ProjectileController>();
            controller.Networkowner = ctx.body.gameObject;
            TeamFilter team = go.GetComponent<TeamFilter>();
            if (team) team.teamIndex = ctx.body.teamComponent.teamIndex;
            ProjectileDamage damage = go.GetComponent<ProjectileDamage>();
            if (damage) {
                damage.damage = ctx.damageStat * damageCoefficient;
                // Each spawned projectile rolls its own crit.
                damage.crit = ctx.body.RollCrit();
                // Spell projectiles apply no knockback.
                damage.force = 0f;
                damage.damageColorIndex = DamageColorIndex.Default;
                damage.damageType = damageType;
            }
            // The callback runs after the damage setup and before the network transform is synced,
            // initialization is dispatched and the object is network-spawned, so the spell's
            // fields are in place first.
            configure?.Invoke(go);
            ProjectileNetworkTransform nt = go.GetComponent<ProjectileNetworkTransform>();
            // Syncs the network transform's starting values with where the object was just placed.
            if (nt) nt.SetValuesFromTransform();
            controller.DispatchOnInitialized();
            NetworkServer.Spawn(go);
            return go;
        }
    }
}
