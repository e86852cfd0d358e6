/*
 * Casts each combination spell through the CastTests helpers against bodies placed in the test
 * world. Results are checked through buffs, spawned masters and the host log of damage and effect
 * lines. Damage lines are matched by prefix with Assert.Single or DoesNotContain, so a test also
 * proves how many times a body is hit. Tests that change static config values or private static
 * state by reflection restore them in a finally block, because every test shares them.
 */
using System.Linq;
using System.Reflection;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.Spells;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static ElementalWeave.Tests.CastTests;

namespace ElementalWeave.Tests
{
    /// <summary>Mark, Fire Imps, Meteor, Sun Beam and Wave.</summary>
    public class SpellTests
    {
        /// <summary>
        /// Each test starts from Host.Boot, run in the constructor because xUnit creates one
        /// instance per test.
        /// </summary>
        public SpellTests() => Host.Boot();

        /// <summary>
        /// Two Lightning and one Fire make up the Mark combination, reused by both Mark tests.
        /// </summary>
        private static readonly Element[] MarkOrbs = { Element.Lightning, Element.Lightning, Element.Fire };

        [Fact]
        public void MarkGoesToTheAllyInAimAndRaisesAttackAndMoveSpeed()
        {
            Host.Spawn(Host.WeaveKit);
            var ally = Body("CommandoBody");
            // Stats are read before the cast so the buff can be checked as a change: attack speed
            // rises by a flat 0.5, while move speed and acceleration are multiplied by 1.1.
            float attack = ally.attackSpeed, move = ally.moveSpeed, accel = ally.acceleration;
            Aim(ally.corePosition);
            Cast(MarkOrbs);
            Host.Run(0.1f);
            Assert.True(ally.HasBuff(WeaveBuffs.Mark));
            Assert.False(Game.player.HasBuff(WeaveBuffs.Mark));
            Assert.Equal(attack + 0.5f, ally.attackSpeed, 4);
            Assert.Equal(move * 1.1f, ally.moveSpeed, 4);
            Assert.Equal(accel * 1.1f, ally.acceleration, 3);
            // The aura is found by name prefix and must be parented to the ally so it moves with
            // it.
            var aura = World.All<Transform>().Single(t => t.name.StartsWith("EW_MarkAura"));
            Assert.Equal(ally.transform, aura.parent);
            // After 8 s the buff has ended, attack speed is back to its starting value and the
            // aura has been destroyed.
            Host.Run(8f);
            Assert.False(ally.HasBuff(WeaveBuffs.Mark));
            Assert.Equal(attack, ally.attackSpeed, 4);
            Assert.DoesNotContain(World.All<Transform>(), t => t.name.StartsWith("EW_MarkAura"));
        }

        [Fact]
        public void MarkFallsBackToTheCasterWithoutALiveAllyInAim()
        {
            Host.Spawn(Host.WeaveKit);
            var ally = Body("CommandoBody");
            // Three fallback cases, each on a fresh spawn: aim at empty ground, aim at an enemy
            // Lemurian, and an ally who dies after the orbs are gathered but before Mouse0
            // releases the spell. In each case the caster gets the Mark.
            Aim(new Vector3(-20f, 1f, 8f));
            Cast(MarkOrbs);
            Assert.True(Game.player.HasBuff(WeaveBuffs.Mark));

            Host.Spawn(Host.WeaveKit);
            Aim(Body("LemurianBody").corePosition);
            Cast(MarkOrbs);
            Assert.True(Game.player.HasBuff(WeaveBuffs.Mark));

            Host.Spawn(Host.WeaveKit);
            ally = Body("CommandoBody");
            Aim(ally.corePosition);
            Gather(MarkOrbs);
            // The ally was alive when aimed at, so a caster Mark here shows the target is checked
            // when the spell is released.
            ally.healthComponent.health = 0f;
            Host.Tap(KeyCode.Mouse0);
            Assert.True(Game.player.HasBuff(WeaveBuffs.Mark));
            Assert.False(ally.HasBuff(WeaveBuffs.Mark));
        }

        /// <summary>
        /// Finds imps by the WispMaster name prefix of the spawned master clones.
        /// </summary>
        private static System.Collections.Generic.List<CharacterMaster> Imps()
            => World.All<CharacterMaster>().Where(m => m.name.StartsWith("WispMaster")).ToList();

        [Fact]
        public void FireImpsSpawnBoostedOnTheCastersTeamAndTheNextCastReplacesThem()
        {
            Host.Spawn(Host.WeaveKit);
            // The caster gets 10 BoostHp stacks. Each imp is expected to carry 11 BoostHp and 7
            // BoostDamage, giving its body 73.5 max health.
            Game.playerMaster.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 10);
            Aim(new Vector3(0f, 1f, 30f));
            Cast(Element.Fire, Element.Fire, Element.Ice);
            Host.Run(0.1f);
            var imps = Imps();
            Assert.Equal(2, imps.Count);
            foreach (var imp in imps)
            {
                var body = imp.GetBody();
                Assert.Equal(TeamIndex.Player, body.teamComponent.teamIndex);
                Assert.Equal(11, imp.inventory.GetItemCount(RoR2Content.Items.BoostHp));
                Assert.Equal(7, imp.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
                Assert.Equal(73.5f, body.maxHealth, 3);
                // Both imps stand in front of the caster (z above 0.5) and on opposite sides, as
                // the negative product of their x positions shows.
                Assert.True(body.transform.position.z > 0.5f);
            }
            Assert.True(imps[0].GetBody().transform.position.x * imps[1].GetBody().transform.position.x < 0f);

            // A second cast 24 s later destroys the first pair, which Assert.False on the Unity
            // objects detects, and spawns a new pair. That pair is gone 30 s later without another
            // cast.
            Host.Run(24f);
            Cast(Element.Fire, Element.Fire, Element.Ice);
            Host.Run(0.1f);
            Assert.All(imps, m => Assert.False(m));
            var second = Imps();
            Assert.Equal(2, second.Count);
            Host.Run(30f);
            Assert.Empty(Imps());
        }

        [Fact]
        public void ImpStacksFollowTheRatioAndAWrongMasterKeyFallsBackToTheWisp()
        {
            // Stacks is private and static, so it is reached by reflection. Expected results: 300
            // over 100 gives 20; a desired value below the current gives 0; a current of zero or
            // NaN gives 0; a huge ratio is capped at 500.
            var stacks = typeof(SpellCaster).GetMethod("Stacks", BindingFlags.NonPublic | BindingFlags.Static);
            int Stacks(float desired, float current) => (int)stacks.Invoke(null, new object[] { desired, current });
            Assert.Equal(20, Stacks(300f, 100f));
            Assert.Equal(0, Stacks(50f, 100f));
            Assert.Equal(0, Stacks(50f, 0f));
            Assert.Equal(0, Stacks(50f, float.NaN));
            Assert.Equal(500, Stacks(1e9f, 1f));

            // Setting impMasterLoaded to false makes the next cast use the configured prefab key.
            // The finally block clears it again so later casts go back to the Wisp key.
            var loaded = typeof(SpellCaster).GetField("impMasterLoaded", BindingFlags.NonPublic | BindingFlags.Static);
            // A body prefab is not a CharacterMaster prefab, so the cast logs a warning and still
            // spawns two Wisp imps.
            WeaveConfig.Imps.MasterPrefab.Value = "RoR2/Base/Mage/MageBody.prefab";
            loaded.SetValue(null, false);
            try
            {
                Host.Spawn(Host.WeaveKit);
                var log = Host.LogOf(() => Cast(Element.Fire, Element.Fire, Element.Ice));
                Assert.Contains("[Warning:ElementalWeave] Fire Imps: 'RoR2/Base/Mage/MageBody.prefab' is not a CharacterMaster prefab, falling back to the Lesser Wisp.", log);
                Assert.Equal(2, Imps().Count);
            }
            finally
            {
                WeaveConfig.Imps.MasterPrefab.Value = "RoR2/Base/Wisp/WispMaster.prefab";
                loaded.SetValue(null, false);
            }
        }

        /// <summary>
        /// Two Fire and one Lightning make up the Meteor combination.
        /// </summary>
        private static readonly Element[] MeteorOrbs = { Element.Fire, Element.Fire, Element.Lightning };

        [Fact]
        public void MeteorLandsAheadBlastsRollsBurningAndExplodes()
        {
            Host.Spawn(Host.WeaveKit);
            var lemurian = Body("LemurianBody");
            // The Lemurian stands just ahead at z 6 and the Titan far out at z 30, so the landing
            // hit and the rolling hits can be told apart.
            lemurian.transform.position = new Vector3(0f, 1f, 6f);
            var titan = Body("TitanBody");
            titan.transform.position = new Vector3(1f, 4.5f, 30f);
            Aim(new Vector3(0f, 1f, 30f));
            var log = Host.LogOf(() => { Cast(MeteorOrbs); Host.Run(0.7f); });
            // Within 0.7 s the meteor lands with one 24 ignite hit on the Lemurian. Its land
            // effect, at scale 6, is centred at x 0, z 7, well short of the z 30 aim.
            Assert.Single(log, l => l.StartsWith("[Damage] LemurianBody 24 IgniteOnHit"));
            Assert.Contains(log, l => l.StartsWith("[Effect] ElementalWeaveMeteorLand at (0.00, ") && l.EndsWith(", 7.00) scale 6"));
            // Over the next 3 s the Titan takes small 4.8 burning hits while the meteor rolls over
            // it, then exactly one 72 hit from the explosion. No meteor projectile is left
            // afterwards.
            log = Host.LogOf(() => Host.Run(3f));
            Assert.Contains(log, l => l.StartsWith("[Damage] TitanBody 4.8 IgniteOnHit"));
            Assert.Single(log, l => l.StartsWith("[Damage] TitanBody 72 IgniteOnHit"));
            Assert.DoesNotContain(World.All<ProjectileController>(), p => p.name.StartsWith("ElementalWeaveMeteor"));
        }

        [Fact]
        public void MeteorExplodesOnceAtAWallEvenWhenItsTimeRunsOutTheSameStep()
        {
            Host.Spawn(Host.WeaveKit);
            // The caster starts at z 20 with a Golem at z 36. The roll duration is cut to 1.3 s so
            // that the meteor's time runs out in the same step it reaches the wall.
            Game.player.transform.position = new Vector3(0f, 1f, 20f);
            Body("GolemBody").transform.position = new Vector3(2f, 2f, 36f);
            WeaveConfig.Meteor.RollDuration.Value = 1.3f;
            try
            {
                Aim(new Vector3(0f, 1f, 40f));
                var log = Host.LogOf(() => { Cast(MeteorOrbs); Host.Run(4f); });
                // Exactly one 72 hit and one blast effect show the two end conditions trigger a
                // single explosion.
                Assert.Single(log, l => l.StartsWith("[Damage] GolemBody 72 "));
                Assert.Single(log, l => l.StartsWith("[Effect] ElementalWeaveMeteorBlast"));
            }
            finally
            {
                WeaveConfig.Meteor.RollDuration.Value = 2.5f;
            }
        }

        [Fact]
        public void SunBeamLandsAtTheAimPointAndExplodesAfterItsDelay()
        {
            Host.Spawn(Host.WeaveKit);
            Body("GolemBody").transform.position = new Vector3(-10f, 2f, 20f);
            Aim(new Vector3(-10f, 2f, 20f));
            var log = Host.LogOf(() => { Cast(Element.Fire, Element.Fire, Element.Fire); Host.Run(1.5f); });
            var beam = World.All<ProjectileController>().Single(p => p.name.StartsWith("ElementalWeaveSunBeam")).transform.position;
            // The beam sits on the ground at y 0, between z 18 and 19.5, just short of the Golem
            // it was aimed at. It deals no damage in the first 1.5 s.
            Assert.InRange(beam.y, -0.01f, 0.01f);
            Assert.InRange(beam.z, 18f, 19.5f);
            Assert.DoesNotContain(log, l => l.StartsWith("[Damage]"));
            log = Host.LogOf(() => Host.Run(1f));
            // In the next second it hits the Golem once for 144 with ignite and plays the burst;
            // the Lemurian at its default place is not hit.
            Assert.Single(log, l => l.StartsWith("[Damage] GolemBody 144 IgniteOnHit"));
            Assert.Contains(log, l => l.StartsWith("[Effect] ElementalWeaveSunBurst"));
            Assert.DoesNotContain(log, l => l.StartsWith("[Damage] LemurianBody"));
        }

        [Fact]
        public void WaveRidesToTheAimHittingEachEnemyOnceAndPushingTheLight()
        {
            Host.Spawn(Host.WeaveKit);
            var lemurian = Body("LemurianBody");
            var golem = Body("GolemBody");
            golem.transform.position = new Vector3(2f, 2f, 14f);
            Vector3 golemAt = golem.transform.position;
            // One each of Ice, Lightning and Fire casts the Wave toward z 22.
            Aim(new Vector3(0f, 0f, 22f));
            var log = Host.LogOf(() => { Cast(Element.Ice, Element.Lightning, Element.Fire); Host.Run(0.2f); });
            // Within 0.2 s the wave has pushed the Lemurian past z 8.2. The Golem, moved to x 2, z
            // 14, must end exactly where it started.
            Assert.True(lemurian.transform.position.z > 8.2f);
            log.AddRange(Host.LogOf(() => Host.Run(2f)));
            // Over the whole run each enemy takes exactly one 54 hit, the Titan is never hit, and
            // the projectile is gone by the end.
            Assert.Single(log, l => l.StartsWith("[Damage] LemurianBody 54 "));
            Assert.Single(log, l => l.StartsWith("[Damage] GolemBody 54 "));
            Assert.Equal(golemAt, golem.transform.position);
            Assert.DoesNotContain(log, l => l.StartsWith("[Damage] TitanBody"));
            Assert.DoesNotContain(World.All<ProjectileController>(), p => p.name.StartsWith("ElementalWeaveWave"));
        }

        [Fact]
        public void WaveStopsAtAWallAndFollowsASlope()
        {
            Host.Spawn(Host.WeaveKit);
            Body("LemurianBody").transform.position = new Vector3(-10f, 1f, 8f);
            // A ramp on the world layer lies across the wave's path, tilted 15 degrees so it rises
            // toward positive z. The Lemurian is moved aside to x -10.
            var ramp = new GameObject("Ramp") { layer = LayerIndex.world.intVal };
            ramp.transform.position = new Vector3(0f, 0f, 20f);
            ramp.transform.rotation = Quaternion.Euler(-15f, 0f, 0f);
            ramp.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            try
            {
                Aim(new Vector3(0f, 20f, 60f));
                float highest = 0f, farthest = 0f;
                Cast(Element.Ice, Element.Lightning, Element.Fire);
                // Runs at most 120 frames, stopping once the wave projectile is gone, and records
                // its highest y and farthest z.
                for (int i = 0; i < 120; i++)
                {
                    World.Frame(Host.Frame);
                    var wave = World.All<ProjectileController>().FirstOrDefault(p => p.name.StartsWith("ElementalWeaveWave"));
                    if (!wave) break;
                    highest = Mathf.Max(highest, wave.transform.position.y);
                    farthest = Mathf.Max(farthest, wave.transform.position.z);
                }
                // The wave climbs the ramp to between 3 and 6 high and stops at the wall between z
                // 38 and 39.5.
                Assert.InRange(highest, 3f, 6f);
                Assert.InRange(farthest, 38f, 39.5f);
            }
            finally
            {
                // DestroyImmediate removes the ramp's collider before the next test runs.
                Object.DestroyImmediate(ramp);
            }
        }
    }
}
