/*
 * Checks what loading adds to the game, how orb keys fill the three orb slots and show orbiting
 * visuals, which elements a held bolt fires and from which hand, how the dominant-orb mode picks
 * an element, and that spell recipes do not depend on orb order. Tests drive input through
 * Host.Tap and Input.Press, run frames with Host.Run, and inspect orbs through CastTests.Orbs, log
 * lines from Host.LogOf and the world's transforms.
 */
using System.Linq;
using ElementalWeave.Core;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;
using static ElementalWeave.Tests.CastTests;

namespace ElementalWeave.Tests
{
    public class OrbAndBoltTests
    {
        [Fact]
        public void LoadingIsCleanAndTheLoadoutListsTheNewVariants()
        {
            // After boot, the log must contain no line about missing or unfound assets.
            Host.Boot();
            Assert.DoesNotContain(World.Lines, l => l.Contains("Missing vanilla assets") || l.Contains("not found"));
            Assert.Contains(ContentPack.Added.skillDefs, d => d.skillName == "ElementalWeaveBolt");
            Assert.Contains(ContentPack.Added.entityStateTypes, t => t == typeof(States.WeaveBlink));
            // Exactly ten projectile prefabs carry the ElementalWeave prefix.
            Assert.Equal(10, ContentPack.Added.projectilePrefabs.Count(p => p.name.StartsWith("ElementalWeave")));
            Game.OpenLoadout();
            string screen = Game.ScreenDump();
            // The loadout screen dump quotes each name, so the quotes prevent matches inside
            // longer names.
            foreach (var name in new[] { "Elemental Bolt", "Ice Orb", "Lightning Orb", "Fire Orb", "Environment Suit", "Teleport" })
                Assert.Contains("\"" + name + "\"", screen);
        }

        [Fact]
        public void OrbKeysAddOrbsThatOrbitAndTheFourthDropsTheOldest()
        {
            var body = Host.Spawn(Host.WeaveKit);
            // Mouse1 adds Ice and R adds Fire. The 0.3 s wait lets the fire slot's 0.25 s cooldown
            // pass so R can add a second Fire. The fourth orb, Lightning, then drops Ice, the
            // oldest.
            Host.Tap(KeyCode.Mouse1);
            Host.Tap(KeyCode.R);
            Host.Run(0.3f);
            Host.Tap(KeyCode.R);
            Assert.Equal(new[] { Element.Ice, Element.Fire, Element.Fire }, Orbs());
            Host.Tap(KeyCode.LeftShift);
            Assert.Equal(new[] { Element.Fire, Element.Fire, Element.Lightning }, Orbs());

            // The slot's 0.25 s cooldown: a second tap at once adds nothing.
            Host.Tap(KeyCode.LeftShift);
            Assert.Equal(new[] { Element.Fire, Element.Fire, Element.Lightning }, Orbs());

            // Only root-level transforms count as orb visuals. Their angles around a point 0.6
            // above the core, measured in the XZ plane, must be about 120 degrees apart, and
            // Mathf.Repeat handles the wrap at 360.
            var shown = World.All<Transform>().Where(t => t.name.StartsWith("ElementalWeaveOrb") && !t.parent).ToList();
            Assert.Equal(3, shown.Count);
            Vector3 core = body.corePosition + Vector3.up * 0.6f;
            var angles = shown.Select(t => Mathf.Atan2(t.position.x - core.x, t.position.z - core.z) * Mathf.Rad2Deg).OrderBy(a => a).ToArray();
            Assert.InRange(Mathf.Repeat(angles[1] - angles[0], 360f), 119f, 121f);
            Assert.InRange(Mathf.Repeat(angles[2] - angles[1], 360f), 119f, 121f);

            // A cloak hides the orbs until the buff ends, and death removes them for good.
            body.AddTimedBuff(RoR2Content.Buffs.Cloak, 0.5f);
            Host.Run(0.1f);
            Assert.DoesNotContain(World.All<Transform>(), t => t.name.StartsWith("ElementalWeaveOrb"));
            Host.Run(0.6f);
            Assert.Equal(3, World.All<Transform>().Count(t => t.name.StartsWith("ElementalWeaveOrb")));
            body.healthComponent.health = 0f;
            Host.Run(0.1f);
            Assert.DoesNotContain(World.All<Transform>(), t => t.name.StartsWith("ElementalWeaveOrb"));
        }

        [Fact]
        public void HeldBoltCyclesElementsFromAlternatingHandsAtTheTarget()
        {
            var body = Host.Spawn(Host.WeaveKit);
            // The aim point is set directly on the master controller so the bolts travel toward a
            // Lemurian.
            Game.playerMaster.GetComponent<PlayerCharacterMasterController>().aimPoint = new Vector3(0f, 1f, 8f);
            var log = Host.LogOf(() =>
            {
                Input.Press(KeyCode.Mouse0);
                // Holding for 1.7 s fires three bolts, each doing 19.2 damage, in the order fire
                // (ignite), lightning (shock) and ice (freeze). A muzzle flash at x = -0.40 counts
                // as the left hand, so the hands alternate L, R, L.
                Host.Run(1.7f);
                Input.Release(KeyCode.Mouse0);
                Host.Run(0.5f);
            });
            var hits = log.Where(l => l.StartsWith("[Damage] LemurianBody")).ToList();
            Assert.Equal(3, hits.Count);
            Assert.StartsWith("[Damage] LemurianBody 19.2 IgniteOnHit", hits[0]);
            Assert.StartsWith("[Damage] LemurianBody 19.2 Shock5s", hits[1]);
            Assert.StartsWith("[Damage] LemurianBody 19.2 Freeze2s", hits[2]);
            var hands = log.Where(l => l.StartsWith("[Effect] Muzzleflash")).Select(l => l.Contains("(-0.40") ? "L" : "R");
            Assert.Equal("LRL", string.Concat(hands));
        }

        [Fact]
        public void DominantOrbModePicksTheLeadingElementAndTiesFallBackToTheCycle()
        {
            Host.Spawn(Host.WeaveKit);
            var weave = Weave;
            // With no orbs, dominant mode falls back to the cycle's first element, Fire. While
            // Fire leads, every call returns Fire, and those calls do not advance the cycle.
            WeaveConfig.Bolt.ElementMode.Value = BoltElementMode.DominantOrb;
            try
            {
                Assert.Equal(Element.Fire, weave.NextBoltElement());
                weave.AddOrbAuthority(Element.Fire);
                weave.AddOrbAuthority(Element.Ice);
                weave.AddOrbAuthority(Element.Fire);
                Assert.Equal(new[] { Element.Fire, Element.Fire, Element.Fire }, Enumerable.Range(0, 3).Select(_ => weave.NextBoltElement()));
                weave.AddOrbAuthority(Element.Ice);
                // Ice, Fire, Ice: ice leads.
                Assert.Equal(Element.Ice, weave.NextBoltElement());
                weave.AddOrbAuthority(Element.Lightning);
                // Fire, Ice, Lightning: a three-way tie carries on the cycle after its one earlier step.
                Assert.Equal(new[] { Element.Lightning, Element.Ice, Element.Fire }, Enumerable.Range(0, 3).Select(_ => weave.NextBoltElement()));
            }
            finally
            {
                // This puts the mode back to Cycle, which the other tests expect, even when an
                // assert fails.
                WeaveConfig.Bolt.ElementMode.Value = BoltElementMode.Cycle;
            }
        }

        [Theory]
        [InlineData(Element.Lightning, Element.Ice, Element.Ice, SpellId.Vanish)]
        [InlineData(Element.Ice, Element.Fire, Element.Ice, SpellId.IceWall)]
        [InlineData(Element.Ice, Element.Lightning, Element.Lightning, SpellId.Tornado)]
        [InlineData(Element.Lightning, Element.Fire, Element.Lightning, SpellId.Mark)]
        [InlineData(Element.Fire, Element.Lightning, Element.Ice, SpellId.Wave)]
        [InlineData(Element.Fire, Element.None, Element.Ice, SpellId.None)]
        public void RecipesComposeRegardlessOfOrder(Element a, Element b, Element c, SpellId spell)
        {
            // The same three elements give the same spell in any order, and a None in any slot
            // gives SpellId.None.
            Assert.Equal(spell, Elements.Compose(a, b, c));
        }
    }
}
