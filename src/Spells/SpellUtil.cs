/*
 * Gathers shared helpers for spell effects: finding and damaging enemies, blasts, knockback,
 * stuns, crit rolls and visual effects. It also places points on the ground, resolves aim and ally
 * targets, and lays out ice wall spikes. Knockback and stuns both check IsHeavy, so bosses,
 * champions and optionally larger hulls are never moved or stunned. Overlap queries fill one
 * static collider buffer, so a result is only valid until the next call.
 */
using System;
using System.Collections.Generic;
using ElementalWeave.Core;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.ContentManagement;

namespace ElementalWeave.Spells
{
    internal static class SpellUtil
    {
        internal static bool IsHeavy(CharacterBody body)
        {
            // A missing body counts as heavy, so the callers that move or stun skip it.
            if (!body) return true;
            if (body.isChampion || body.isBoss) return true;
            // With MiniBossesByHull, any hull other than Human also counts as heavy.
            return WeaveConfig.General.MiniBossesByHull.Value && body.hullClassification != HullClassification.Human;
        }

        internal static List<HealthComponent> Enemies(Vector3 a, Vector3 b, float radius, TeamIndex team, GameObject attacker, List<HealthComponent> results)
        {
            results.Clear();
            // At most 256 colliders are reported per query, since that is the buffer's size.
            int count = Physics.OverlapCapsuleNonAlloc(a, b, radius, overlapBuffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                HurtBox hurtBox = overlapBuffer[i] ? overlapBuffer[i].GetComponent<HurtBox>() : null;
                HealthComponent hc = hurtBox ? hurtBox.healthComponent : null;
                // Several hurtboxes can belong to one health component, so the Contains check
                // keeps each target once; the attacker is skipped and so are dead targets.
                if (!hc || !hc.alive || results.Contains(hc) || hc.gameObject == attacker)
                    continue;
                // Lets the friendly-fire rules decide whether a splash hit on this target's team
                // counts.
                if (!FriendlyFireManager.ShouldSplashHitProceed(hc, team))
                    continue;
                results.Add(hc);
            }
            return results;
        }

        internal static void Damage(HealthComponent victim, GameObject attacker, GameObject inflictor, float damage, bool crit, float procCoefficient, DamageTypeCombo damageType, Vector3 position, Vector3 force)
        {
            if (!victim || !victim.alive) return;
            DamageInfo info = new DamageInfo
            {
                attacker = attacker,
                inflictor = inflictor,
                damage = damage,
                crit = crit,
                procCoefficient = procCoefficient,
                damageType = damageType,
                damageColorIndex = DamageColorIndex.Default,
                position = position,
                force = force,
                inflictedHurtbox = victim.body ? victim.body.mainHurtBox : null
            };
            victim.TakeDamage(info);
            // On-hit item effects need an attacker, while OnHitAll runs for every hit.
            if (attacker) GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }

        internal static BlastAttack.Result Blast(GameObject attacker, GameObject inflictor, TeamIndex team, Vector3 position,
                                                 float radius, float damage, bool crit, float procCoefficient, DamageTypeCombo damageType, float force = 0f)
        {
            BlastAttack blast = new BlastAttack
            {
                attacker = attacker,
                inflictor = inflictor,
                teamIndex = team,
                position = position,
                radius = radius,
                baseDamage = damage,
                crit = crit,
                procCoefficient = procCoefficient,
                damageType = damageType,
                falloffModel = BlastAttack.FalloffModel.None,
                baseForce = force,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default
            };
            return blast.Fire();
        }

        internal static void SetVelocity(CharacterBody body, Vector3 velocity, bool lockAirControl)
        {
            if (!body || IsHeavy(body)) return;
            IPhysMotor motor = body.GetComponent<IPhysMotor>();
            if (motor == null) return;
            // With mass treated as one and the old velocity reset, the given vector becomes the
            // target's new velocity rather than being added to it.
            PhysForceInfo info = PhysForceInfo.Create();
            info.force = velocity;
            info.massIsOne = true;
            info.resetVelocity = true;
            info.ignoreGroundStick = true;
            info.disableAirControlUntilCollision = lockAirControl;
            motor.ApplyForceImpulse(ref info);
        }

        internal static void Stun(HealthComponent victim, float duration)
        {
            if (!victim || !victim.alive || duration <= 0f || IsHeavy(victim.body)) return;
            SetStateOnHurt sso = victim.GetComponent<SetStateOnHurt>();
            // Only bodies that can be stunned are affected; zero or negative durations are ignored
            // earlier.
            if (sso && sso.canBeStunned)
                sso.SetStun(duration);
        }

        internal static bool RollCrit(GameObject owner, bool fallback)
        {
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            // Uses the owner's crit chance when it has a body, otherwise the supplied fallback.
            return body ? body.RollCrit() : fallback;
        }

        internal static void Effect(GameObject prefab, Vector3 position, float scale)
        {
            Effect(prefab, position, scale, Quaternion.identity);
        }

        internal static void Effect(GameObject prefab, Vector3 position, float scale, Quaternion rotation)
        {
            if (!prefab) return;
            EffectData data = new EffectData { origin = position, rotation = rotation, scale = scale };
            EffectManager.SpawnEffect(prefab, data, true);
        }

        internal static void IceBurst(Vector3 position, float size)
        {
            // Prefers the custom shatter effect; the fallback hit effect is drawn at 2.5 times the
            // size.
            if (Content.WeaveVfx.IceShatter)
                Effect(Content.WeaveVfx.IceShatter, position, size);
            else
                Effect(Content.WeaveAssets.IceHitEffect, position, size * 2.5f);
        }

        internal static bool TryGround(Vector3 point, float up, float down, out Vector3 ground)
        {
            // Starts the ray above the point so ground slightly higher still counts. With up 5 and
            // down 12 it starts 5 above and reaches 12 below, 17 in all. On a miss the point is
            // returned unchanged.
            Vector3 start = point + Vector3.up * up;
            float max = up + down;
            if (Physics.Raycast(start, Vector3.down, out RaycastHit hit, max, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point;
                return true;
            }
            ground = point;
            return false;
        }

        internal static Vector3 AimPoint(Ray ray, float maxDistance, GameObject self)
        {
            Vector3 result = ray.GetPoint(maxDistance);
            float best = maxDistance;
            // RaycastAll returns hits in no set order, so the nearest valid one is tracked through
            // best; with no hit, the aim point sits at maxDistance.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                if (hit.distance >= best) continue;
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (box)
                {
                    // Skips the caster's own hurtboxes and, among non-hurtbox colliders, triggers,
                    // so aim passes through them.
                    if (box.healthComponent && box.healthComponent.gameObject == self) continue;
                }
                else if (hit.collider.isTrigger)
                {
                    continue;
                }
                best = hit.distance;
                result = hit.point;
            }
            return result;
        }

        internal static CharacterBody FindAllyInAim(CharacterBody self, Ray aim, float range, float angle)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = self,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true,
                filterByDistinctEntity = true,
                teamMaskFilter = TeamMask.none
            };
            // Limits the search to the caster's own team and sorts by angle, so the ally nearest
            // the crosshair comes first.
            search.teamMaskFilter.AddTeam(self.teamComponent.teamIndex);
            search.RefreshCandidates();
            search.FilterOutGameObject(self.gameObject);
            foreach (HurtBox box in search.GetResults())
            {
                HealthComponent hc = box ? box.healthComponent : null;
                if (hc && hc.alive && hc.body && hc.body != self)
                    return hc.body;
            }
            return null;
        }

        internal static void WallPoints(Vector3 center, Vector3 forward, List<Vector3> results)
        {
            results.Clear();
            // Up × forward lies horizontal and perpendicular to forward, so spikes line up across
            // the facing direction.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            int count = Mathf.Max(1, WeaveConfig.IceWall.SpikeCount.Value);
            float spacing = WeaveConfig.IceWall.Spacing.Value;
            for (int i = 0; i < count; i++)
            {
                // Offsets are centred on the wall's centre: 3 spikes spaced 2 apart sit at -2, 0,
                // 2, and 4 sit at -3, -1, 1, 3.
                Vector3 point = center + side * ((i - (count - 1) * 0.5f) * spacing);
                // Each spike is dropped onto ground found within 5 above to 12 below; if none is
                // found, it keeps its unsnapped position.
                TryGround(point, 5f, 12f, out point);
                results.Add(point);
            }
        }

        internal static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Near-zero horizontal input, with length up to 0.01, falls back to world forward so
            // the result is always a unit vector.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        private static readonly Collider[] overlapBuffer = new Collider[256];
    }
}
