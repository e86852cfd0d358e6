using System.Linq;
using ElementalWeave.Core;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace ElementalWeave.Tests
{
    /// <summary>Casting the woven spell, and Icicle, Vanish, Ice Wall, Vortex and Tornado.</summary>
    public class CastTests
    {
        /// <summary>
        /// xUnit makes a new instance of this class for each Fact, so Host.Boot runs before every
        /// test.
        /// </summary>
        public CastTests() => Host.Boot();

        /// <summary>
        /// This is looked up on each use, so it always refers to the WeaveController of the player
        /// made by the latest Spawn.
        /// </summary>
        internal static WeaveController Weave => Game.player.GetComponent<WeaveController>();
        internal static Element[] Orbs() => Enumerable.Range(0, Weave.OrbCount).Select(Weave.GetOrb).ToArray();
        /// <summary>
        /// This matches the exact object name, such as "LemurianBody". First throws when no live
        /// body has that name, which fails the test.
        /// </summary>
        internal static CharacterBody Body(string name) => World.All<CharacterBody>().First(b => b.name == name);

        internal static void Aim(Vector3 point) => Game.playerMaster.GetComponent<PlayerCharacterMasterController>().aimPoint = point;

        /// <summary>Taps the orb keys for the elements, waiting out each slot's cooldown.</summary>
        internal static void Gather(params Element[] elements)
        {
            foreach (var e in elements)
            {
                // Ice maps to Mouse1 and Lightning to LeftShift; every other element, Fire in
                // these tests, maps to R.
                Host.Tap(e == Element.Ice ? KeyCode.Mouse1 : e == Element.Lightning ? KeyCode.LeftShift : KeyCode.R);
                // Three orbs therefore take 0.9 s of game time before any cast.
                Host.Run(0.3f);
            }
        }

        internal static void Cast(params Element[] elements)
        {
            Gather(elements);
            Host.Tap(KeyCode.Mouse0);
        }

        [Fact]
        public void AFreshClickCastsWithCooldownDelayAndSpentOrbsAndTheSameSpellWaits()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            // Three Ice orbs make Icicle the pending spell, and the primary skill's name token
            // shows it before anything is cast.
            Gather(Element.Ice, Element.Ice, Element.Ice);
            Assert.Equal("ELEMENTALWEAVE_SPELL_ICICLE_NAME", Game.player.skillLocator.primary.skillNameToken);
            Host.Tap(KeyCode.Mouse0);
            Assert.Equal(1, Weave.CastCount);
            Assert.Equal(SpellId.Icicle, Weave.LastCast);
            Assert.Equal(0, Weave.OrbCount);
            // Casting spends every orb and starts Icicle's cooldown just under 5 s, plus a shared
            // global delay just under 0.5 s.
            Assert.InRange(Weave.GetCooldown(SpellId.Icicle), 4.9f, 5f);
            Assert.InRange(Weave.GlobalDelayRemaining, 0.4f, 0.5f);
            Assert.Equal("ELEMENTALWEAVE_PRIMARY_NAME", Game.player.skillLocator.primary.skillNameToken);

            // Regathering takes 0.9 s, so about 4.1 s of cooldown remain. The tap is refused and
            // the three new orbs stay held.
            Gather(Element.Ice, Element.Ice, Element.Ice);
            Host.Tap(KeyCode.Mouse0);
            Assert.Equal(1, Weave.CastCount);
            Assert.Equal(3, Weave.OrbCount);
            // Waiting out exactly the remaining cooldown is enough for the next tap to cast.
            Host.Run(Weave.GetCooldown(SpellId.Icicle));
            Host.Tap(KeyCode.Mouse0);
            Assert.Equal(2, Weave.CastCount);
        }

        [Fact]
        public void AHeldClickKeepsFiringBoltsAndANewPressCasts()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            // With the button already held, finishing Fire, Fire, Fire only sets SunBeam as
            // pending while the weapon machine sits in ElementalBolt. A fresh press is needed to
            // cast.
            Input.Press(KeyCode.Mouse0);
            var log = Host.LogOf(() => Gather(Element.Fire, Element.Fire, Element.Fire));
            Assert.Equal(0, Weave.CastCount);
            Assert.Equal(SpellId.SunBeam, Weave.PendingSpell);
            Assert.Contains(log, l => l == "[State] MageBody/Weapon: ElementalBolt");
            Input.Release(KeyCode.Mouse0);
            Host.Run(0.6f);
            Host.Tap(KeyCode.Mouse0);
            Assert.Equal(1, Weave.CastCount);
        }

        [Fact]
        public void ReadinessWaitsForCooldownAndGlobalDelay()
        {
            Host.Spawn(Host.WeaveKit);
            var weave = Weave;
            // AddOrbAuthority fills slots directly, with no key taps or waiting in between.
            weave.AddOrbAuthority(Element.Ice);
            weave.AddOrbAuthority(Element.Ice);
            weave.AddOrbAuthority(Element.Ice);
            Assert.True(Game.player.skillLocator.primary.IsReady());
            weave.CommitCast(SpellId.Icicle);
            // Right after CommitCast the global delay blocks every spell, even Vortex, whose own
            // cooldown never started.
            Assert.False(weave.IsSpellReady(SpellId.Vortex));
            // Waiting 0.55 s outlasts the roughly 0.5 s global delay but not Icicle's 5 s
            // cooldown. SpellId.None is never ready.
            Host.Run(0.55f);
            Assert.True(weave.IsSpellReady(SpellId.Vortex));
            Assert.False(weave.IsSpellReady(SpellId.Icicle));
            Assert.False(weave.IsSpellReady(SpellId.None));
            weave.AddOrbAuthority(Element.Ice);
            weave.AddOrbAuthority(Element.Ice);
            weave.AddOrbAuthority(Element.Ice);
            // Three Ice orbs again make Icicle the primary's spell, so the primary reports not
            // ready while that cooldown runs.
            Assert.False(Game.player.skillLocator.primary.IsReady());
        }

        [Fact]
        public void ManaIsSpentAndASpellWaitsForRegenerationToItsCost()
        {
            // With 25 mana regenerating at 1 per second, the cost is the limit. The assertions
            // below treat Icicle's cost as 18.
            WeaveConfig.Mana.Enabled.Value = true;
            WeaveConfig.Mana.Max.Value = 25f;
            WeaveConfig.Mana.Regen.Value = 1f;
            try
            {
                Host.Spawn(Host.WeaveKit);
                Aim(new Vector3(0f, 0f, 30f));
                Cast(Element.Ice, Element.Ice, Element.Ice);
                Assert.Equal(1, Weave.CastCount);
                // Starting full, 25 − 18 leaves 7, plus at most a sliver of regeneration.
                Assert.InRange(Weave.Mana, 7f, 7.5f);
                Host.Run(5f);
                // About 5.9 s have now passed since the cast (5 s, then 0.9 s of gathering), which
                // exceeds Icicle's cooldown. Only mana, near 7 + 5.9 ≈ 13, refuses this cast.
                Cast(Element.Ice, Element.Ice, Element.Ice);
                Assert.Equal(1, Weave.CastCount);
                Assert.InRange(Weave.Mana, 12f, 18f);
                // At 1 per second, waiting 18 − Mana seconds brings mana exactly to the cost, so
                // the held orbs cast on the next tap.
                Host.Run(18f - Weave.Mana);
                Host.Tap(KeyCode.Mouse0);
                Assert.Equal(2, Weave.CastCount);
            }
            finally
            {
                WeaveConfig.Mana.Enabled.Value = false;
                WeaveConfig.Mana.Max.Value = 100f;
                WeaveConfig.Mana.Regen.Value = 5f;
            }
        }

        [Fact]
        public void CooldownsScaleWithThePrimaryWithinHalfASecondAndTheBase()
        {
            Host.Spawn(Host.WeaveKit);
            var primary = Game.player.skillLocator.primary;
            // The expected values fit a base of 18 s times cooldownScale, less
            // flatCooldownReduction, held between 0.5 s and the base. For example, 18 × 0.5 − 1 =
            // 8.
            primary.cooldownScale = 0.5f;
            primary.flatCooldownReduction = 1f;
            Assert.Equal(8f, Weave.ScaledCooldown(SpellId.Vanish));
            primary.cooldownScale = 0.01f;
            // 18 × 0.01 − 1 falls below zero, so the 0.5 s floor applies.
            Assert.Equal(0.5f, Weave.ScaledCooldown(SpellId.Vanish));
            primary.cooldownScale = 2f;
            primary.flatCooldownReduction = 0f;
            // 18 × 2 = 36 exceeds the base, so the result is capped at 18.
            Assert.Equal(18f, Weave.ScaledCooldown(SpellId.Vanish));
        }

        [Fact]
        public void AVanillaPrimaryAutoCastsOnTheThirdOrbUnlessTheWeaponIsBusy()
        {
            // This spawns from these three paths instead of Host.WeaveKit. With that primary, the
            // third orb casts without a click.
            Host.Spawn("Row1/ButtonContainer/Button1", "Row2/ButtonContainer/Button1", "Row3/ButtonContainer/Button1");
            Aim(new Vector3(0f, 0f, 30f));
            var log = Host.LogOf(() => Gather(Element.Lightning, Element.Lightning, Element.Lightning));
            Assert.Equal(1, Weave.CastCount);
            Assert.Contains("[State] MageBody/Weapon: CastSpell", log);

            // 15 s pass before the next attempt, so the weapon stun is what holds back the second
            // automatic cast.
            Host.Run(15f);
            var weapon = EntityStateMachine.FindByCustomName(Game.player.gameObject, "Weapon");
            Gather(Element.Lightning, Element.Lightning);
            // Stunning the Weapon machine before the third orb leaves Vortex pending instead of
            // cast.
            weapon.SetState(new RoR2.StunState { stunDuration = 5f });
            Gather(Element.Lightning);
            Assert.Equal(1, Weave.CastCount);
            Assert.Equal(SpellId.Vortex, Weave.PendingSpell);
        }

        [Fact]
        public void IcicleHitsEachEnemyOnItsLineOnceStunsTheLightOnesAndShattersOnTheWall()
        {
            Host.Spawn(Host.WeaveKit);
            // The golem is placed on the aim line at z 20, so one icicle passes through both
            // enemies.
            Body("GolemBody").transform.position = new Vector3(0f, 2f, 20f);
            Aim(new Vector3(0f, 1.3f, 30f));
            var log = Host.LogOf(() => { Cast(Element.Ice, Element.Ice, Element.Ice); Host.Run(1f); });
            // Assert.Single proves each enemy took exactly one 60-point hit; only the Lemurian is
            // stunned.
            Assert.Single(log, l => l.StartsWith("[Damage] LemurianBody 60 "));
            Assert.Single(log, l => l.StartsWith("[Damage] GolemBody 60 "));
            Assert.Contains("[Stun] LemurianBody 1.5s", log);
            Assert.DoesNotContain(log, l => l.StartsWith("[Stun] GolemBody"));
            // The shatter is checked through its log line: x 0.00, z 39.50 and scale 1.2, with y
            // left unchecked.
            Assert.Contains(log, l => l.StartsWith("[Effect] ElementalWeaveIceShatter at (0.00, ") && l.EndsWith(", 39.50) scale 1.2"));
            Assert.Contains("[Projectile-] ElementalWeaveIcicle(Clone)", log);
        }

        [Fact]
        public void VanishCloaksAndBurnsEnemiesAroundEveryTick()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            bool cloaked = false;
            var log = Host.LogOf(() =>
            {
                // Ice, Ice, Lightning casts Vanish. The cloak is sampled 1.2 s in and again after
                // 3.7 s in all.
                Cast(Element.Ice, Element.Ice, Element.Lightning);
                Host.Run(1.2f);
                cloaked = Game.player.hasCloakBuff;
                Host.Run(2.5f);
            });
            Assert.True(cloaked);
            Assert.False(Game.player.hasCloakBuff);
            // Six or seven 7.2-point IgniteOnHit burns land on the Lemurian, while the golem, left
            // where Spawn put it, takes none.
            Assert.InRange(log.Count(l => l.StartsWith("[Damage] LemurianBody 7.2 IgniteOnHit")), 6, 7);
            Assert.DoesNotContain(log, l => l.StartsWith("[Damage] GolemBody"));
        }

        [Fact]
        public void IceWallAimsOnTheGroundRisesAcrossTheAimHitsPushesAndErases()
        {
            Host.Spawn(Host.WeaveKit);
            var lemurian = Body("LemurianBody");
            lemurian.transform.position = new Vector3(3f, 1f, 12.5f);
            // The aim point lies on the ground 12 units ahead. The Lemurian stands 3 units to its
            // side and 0.5 beyond it.
            Aim(new Vector3(0f, 0f, 12f));
            Gather(Element.Ice, Element.Ice, Element.Fire);
            // Holding the click with Ice, Ice, Fire shows a placement indicator instead of
            // casting.
            Input.Press(KeyCode.Mouse0);
            Host.Run(0.5f);
            var root = World.All<Transform>().First(t => t.name == "ElementalWeaveIceWallIndicator");
            Assert.True(root.gameObject.activeSelf);
            // Enumerating a Transform yields its direct children. Eleven markers are expected, one
            // exactly at the aim point.
            var markers = root.Cast<Transform>().Where(t => t.name.StartsWith("EW_IceWallMarker")).Select(t => t.position).ToList();
            Assert.Equal(11, markers.Count);
            Assert.Contains(markers, p => (p - new Vector3(0f, 0f, 12f)).magnitude < 0.01f);

            // An enemy projectile on the Monster team, with no forward speed, sits on the wall
            // line at x 1.45.
            var enemyShot = Object.Instantiate(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Brother/BrotherSunderWave.prefab").WaitForCompletion(), new Vector3(1.45f, 1f, 12f), Quaternion.identity);
            enemyShot.GetComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            enemyShot.GetComponent<ProjectileSimple>().desiredForwardSpeed = 0f;
            // Releasing the click casts the wall. Eleven spikes rise on z = 12, spanning 14.5
            // units, hitting and pushing the Lemurian past z 12.6.
            var log = Host.LogOf(() => { Input.Release(KeyCode.Mouse0); Host.Run(0.5f); });
            var spikes = World.All<ProjectileController>().Where(p => p.name.StartsWith("ElementalWeaveIceSpike")).Select(p => p.transform.position).ToList();
            Assert.Equal(11, spikes.Count);
            Assert.All(spikes, p => Assert.InRange(p.z, 11.99f, 12.01f));
            Assert.InRange(spikes.Max(p => p.x) - spikes.Min(p => p.x), 14.49f, 14.51f);
            Assert.Contains(log, l => l.StartsWith("[Damage] LemurianBody 36 SlowOnHit"));
            // A destroyed Unity object compares false, so this checks that the enemy shot was
            // erased.
            Assert.False(enemyShot);
            Assert.True(lemurian.transform.position.z > 12.6f);
            Assert.DoesNotContain(World.All<Transform>(), t => t.name == "ElementalWeaveIceWallIndicator");

            // 4.4 s later all spikes still stand. After another 0.6 s some but not all are gone,
            // and after a further 0.9 s none remain.
            Host.Run(4.4f);
            Assert.Equal(11, World.All<ProjectileController>().Count(p => p.name.StartsWith("ElementalWeaveIceSpike")));
            Host.Run(0.6f);
            int left = World.All<ProjectileController>().Count(p => p.name.StartsWith("ElementalWeaveIceSpike"));
            Assert.InRange(left, 1, 10);
            Host.Run(0.9f);
            Assert.DoesNotContain(World.All<ProjectileController>(), p => p.name.StartsWith("ElementalWeaveIceSpike"));
        }

        [Fact]
        public void IceWallAimedAtTheSkyCancelsAndWithoutAimingRisesAhead()
        {
            Host.Spawn(Host.WeaveKit);
            // An aim point 100 units up offers no ground, so releasing cancels without casting or
            // spending orbs.
            Aim(new Vector3(0f, 100f, 5f));
            Gather(Element.Ice, Element.Ice, Element.Fire);
            Input.Press(KeyCode.Mouse0);
            Host.Run(0.5f);
            Input.Release(KeyCode.Mouse0);
            Host.Run(0.3f);
            Assert.Equal(0, Weave.CastCount);
            Assert.Equal(3, Weave.OrbCount);

            // With AimPlacement off, one tap casts at once and the wall rises at z 7 whatever the
            // aim.
            WeaveConfig.IceWall.AimPlacement.Value = false;
            try
            {
                Aim(new Vector3(0f, 100f, 5f));
                Host.Tap(KeyCode.Mouse0);
                Host.Run(0.1f);
                Assert.Equal(1, Weave.CastCount);
                var spikes = World.All<ProjectileController>().Where(p => p.name.StartsWith("ElementalWeaveIceSpike")).ToList();
                Assert.Equal(11, spikes.Count);
                Assert.All(spikes, p => Assert.InRange(p.transform.position.z, 6.99f, 7.01f));
            }
            finally
            {
                WeaveConfig.IceWall.AimPlacement.Value = true;
            }
        }

        [Fact]
        public void VortexPullsTheLightThenExplodesOnce()
        {
            Host.Spawn(Host.WeaveKit);
            var lemurian = Body("LemurianBody");
            // The Lemurian stands 3 units from the aim line and the golem 6. The golem's start is
            // saved to show it is never moved.
            lemurian.transform.position = new Vector3(3f, 1f, 12f);
            var golem = Body("GolemBody");
            golem.transform.position = new Vector3(6f, 2f, 12f);
            Vector3 golemAt = golem.transform.position;
            Aim(new Vector3(0f, 0f, 14f));
            var log = Host.LogOf(() => { Cast(Element.Lightning, Element.Lightning, Element.Lightning); Host.Run(0.5f); });
            var core = World.All<ProjectileController>().Single(p => p.name.StartsWith("ElementalWeaveVortex")).transform.position;
            // The core sits 1.5 units above the aim point.
            Assert.Equal(new Vector3(0f, 1.5f, 14f), core);
            // Within half a second the Lemurian is drawn from x 3 to below 2.5.
            Assert.True(lemurian.transform.position.x < 2.5f);
            log.AddRange(Host.LogOf(() => Host.Run(1f)));
            // Both enemies are hit exactly once for 90 within the next second, after which the
            // vortex is gone.
            Assert.Single(log, l => l.StartsWith("[Damage] LemurianBody 90 "));
            Assert.Single(log, l => l.StartsWith("[Damage] GolemBody 90 "));
            Assert.Equal(golemAt, golem.transform.position);
            Assert.DoesNotContain(World.All<ProjectileController>(), p => p.name.StartsWith("ElementalWeaveVortex"));
        }

        [Fact]
        public void TornadoDriftsAlongTheGroundLiftingTheLightAndHittingEachTick()
        {
            Host.Spawn(Host.WeaveKit);
            var lemurian = Body("LemurianBody");
            var golem = Body("GolemBody");
            golem.transform.position = new Vector3(2f, 2f, 10f);
            Vector3 golemAt = golem.transform.position;
            Aim(new Vector3(0f, 0f, 30f));
            // Lightning, Lightning, Ice casts the tornado. After 1 s its z lies between 14 and
            // 16.5.
            var log = Host.LogOf(() => { Cast(Element.Lightning, Element.Lightning, Element.Ice); Host.Run(1f); });
            var tornado = World.All<ProjectileController>().Single(p => p.name.StartsWith("ElementalWeaveTornado")).transform.position;
            Assert.InRange(tornado.z, 14f, 16.5f);
            // The third argument is xUnit's precision, so both values are rounded to 2 decimal
            // places before comparing.
            Assert.Equal(0f, tornado.y, 2);
            // The Lemurian, left at its spawn position, is lifted above y 1.2 while the golem
            // stays put.
            Assert.True(lemurian.transform.position.y > 1.2f);
            Assert.Equal(golemAt, golem.transform.position);
            log.AddRange(Host.LogOf(() => Host.Run(3.5f)));
            // Over 4.5 s in all, the Lemurian takes 2 to 8 ticks of 7.2 and the golem 1 to 8, and
            // the tornado is gone by the end.
            Assert.InRange(log.Count(l => l.StartsWith("[Damage] LemurianBody 7.2 ")), 2, 8);
            Assert.InRange(log.Count(l => l.StartsWith("[Damage] GolemBody 7.2 ")), 1, 8);
            Assert.DoesNotContain(World.All<ProjectileController>(), p => p.name.StartsWith("ElementalWeaveTornado"));
        }
    }
}
