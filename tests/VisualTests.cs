/*
 * Checks the visuals from the loaded bundle: its ghost prefabs replace the projectile ghosts, and
 * the components that animate remains, auras and the blink streak move and end with what they
 * follow. Objects are found by exact clone name through Named. Assert.False on a Unity object
 * detects that it has been destroyed.
 */
using System.Linq;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.Spells;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static ElementalWeave.Tests.CastTests;
using static ElementalWeave.Tests.TeleportTests;

namespace ElementalWeave.Tests
{
    /// <summary>The placeholder bundle and the components that animate its visuals.</summary>
    public class VisualTests
    {
        public VisualTests() => Host.Boot();

        private static Transform Named(string name) => World.All<Transform>().FirstOrDefault(t => t.name == name);

        [Fact]
        public void TheBundleLoadsAndItsGhostsAndEffectsReplaceTheVanillaOnes()
        {
            // No log line mentions the VFX bundle, and the icicle and wave projectiles use the
            // bundle's ghosts.
            Assert.True(WeaveVfx.Loaded);
            Assert.DoesNotContain(World.Lines, l => l.Contains("VFX bundle"));
            Assert.Equal("ElementalWeaveIcicleGhost", WeaveAssets.IcicleProjectile.GetComponent<ProjectileController>().ghostPrefab.name);
            Assert.Equal("ElementalWeaveWaveGhost", WeaveAssets.WaveProjectile.GetComponent<ProjectileController>().ghostPrefab.name);
            Assert.True(WeaveVfx.MeteorGhost.GetComponent<MeteorSpin>());

            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 1.3f, 30f));
            // Three Ice orbs cast an icicle, whose ghost clone must exist 0.2 s later.
            Cast(Element.Ice, Element.Ice, Element.Ice);
            Host.Run(0.2f);
            Assert.True(Named("ElementalWeaveIcicleGhost(Clone)"));
        }

        [Fact]
        public void AnEndedTornadosGhostLeavesRemainsThatDriftStopAndGo()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            Cast(Element.Lightning, Element.Lightning, Element.Ice);
            Host.Run(0.5f);
            var ghost = Named("ElementalWeaveTornadoGhost(Clone)");
            var projectile = World.All<ProjectileController>().Single(p => p.name.StartsWith("ElementalWeaveTornado")).transform;
            // While the tornado lives, its ghost sits exactly at the projectile.
            Assert.Equal(projectile.position, ghost.position);
            Host.Run(3.6f);
            // After the tornado ends, its ghost is replaced by an object named with Remains
            // appended to the clone name.
            var remains = Named("ElementalWeaveTornadoGhost(Clone)Remains");
            Assert.True(remains);
            Assert.False(Named("ElementalWeaveTornadoGhost(Clone)"));
            Vector3 a = remains.position;
            Host.Run(0.1f);
            Vector3 b = remains.position;
            Host.Run(0.1f);
            Vector3 c = remains.position;
            // Samples 0.1 s apart show the remains still moving forward along z but by less each
            // step. They are destroyed within a further 0.8 s.
            Assert.True((b - a).z > (c - b).z && (c - b).z > 0f);
            Host.Run(0.8f);
            Assert.False(remains);
        }

        [Fact]
        public void WaveRemainsStopAtTheWall()
        {
            Host.Spawn(Host.WeaveKit);
            Game.player.transform.position = new Vector3(-20f, 1f, 0f);
            Aim(new Vector3(-20f, 1f, 60f));
            Cast(Element.Ice, Element.Lightning, Element.Fire);
            // Cast from x -20 toward z 60, the wave's remains exist after 1.4 s and come to rest
            // between z 38 and 39.5 at the wall.
            Host.Run(1.4f);
            var remains = Named("ElementalWeaveWaveGhost(Clone)Remains");
            Assert.True(remains);
            Host.Run(0.3f);
            Assert.InRange(remains.position.z, 38f, 39.5f);
        }

        private static Transform[] Auras() => World.All<Transform>().Where(t => t.name == "ElementalWeaveVanishAura(Clone)").ToArray();

        [Fact]
        public void VanishAuraFollowsTheCasterAndEndsByTimeByANewerAuraOrDeath()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            Cast(Element.Ice, Element.Ice, Element.Lightning);
            Host.Run(0.1f);
            var first = Auras().Single();
            Assert.Same(Game.player.transform, first.parent);
            // The aura is parented to the caster and its effect scale is 10.
            Assert.Equal(new Vector3(10f, 10f, 10f), first.GetComponent<EffectComponent>().effectData.scale * Vector3.one);
            // It survives the first 4 s and is gone 0.4 s later.
            Host.Run(3f + 1.0f);
            Assert.True(first);
            Host.Run(0.4f);
            Assert.False(first);

            // SpellCaster.Execute casts Vanish directly from a CastContext, without orb input, so
            // two auras can be started 0.5 s apart.
            var ctx = new CastContext { body = Game.player, damageStat = Game.player.damage, aim = new Ray(Game.player.corePosition, Vector3.forward) };
            SpellCaster.Execute(SpellId.Vanish, ctx);
            Host.Run(0.5f);
            var older = Auras().Single();
            SpellCaster.Execute(SpellId.Vanish, ctx);
            Host.Run(1.3f);
            // The second aura ends the first, and the caster's death ends the second.
            Assert.False(older);
            var newer = Auras().Single();
            Game.player.healthComponent.health = 0f;
            Host.Run(1.3f);
            Assert.False(newer);
        }

        [Fact]
        public void MarkAuraFollowsTheMarkedBodyHidesWhileCloakedAndLeavesWithTheBuff()
        {
            Host.Spawn(Host.WeaveKit);
            Game.player.AddTimedBuff(WeaveBuffs.Mark, 2f);
            Host.Run(0.1f);
            var aura = World.All<Transform>().Single(t => t.name.StartsWith("EW_MarkAura"));
            // The Mark aura starts at the body's foot position and carries GroundHug.
            Assert.Equal(Game.player.footPosition, aura.position);
            Assert.True(aura.GetComponent<GroundHug>());
            // A 0.5 s Cloak hides the aura, which shows again after the cloak ends. When the 2 s
            // Mark runs out, both the aura and the MarkAuraDisplay are removed.
            Game.player.AddTimedBuff(RoR2Content.Buffs.Cloak, 0.5f);
            Host.Run(0.1f);
            Assert.False(aura.gameObject.activeSelf);
            Host.Run(0.6f);
            Assert.True(aura.gameObject.activeSelf);
            Host.Run(1.5f);
            Assert.False(aura);
            Assert.False(Game.player.GetComponent<MarkAuraDisplay>());
        }

        [Fact]
        public void TheBlinkStreakFollowsTheBodyThroughTheTeleportAndStopsAfter()
        {
            Host.Spawn(TeleportButton);
            Teleport(new Vector3(0f, 4f, 30f));
            Host.Run(0.05f);
            var streak = World.All<BlinkStreak>().Single().transform;
            // Just after the teleport starts, the streak sits at the body's core. After the blink
            // it stays where it stopped, apart from the body, and is destroyed within 2.6 s more.
            Assert.Equal(Game.player.corePosition, streak.position);
            Host.Run(0.3f);
            Vector3 stoppedAt = streak.position;
            Host.Run(0.3f);
            Assert.Equal(stoppedAt, streak.position);
            Assert.NotEqual(Game.player.corePosition, streak.position);
            Host.Run(2.6f);
            Assert.False(streak);
        }
    }
}
