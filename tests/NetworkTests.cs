/*
 * Tests orb and entity-state syncing with one process that plays both sides by flipping
 * NetworkServer.active and the player's ownedByOtherMachine flag. Wire and StateWire record
 * outgoing messages in their outboxes, and Deliver replays the recorded messages on whichever side
 * the flags currently describe. The constructor boots the game and clears both outboxes. Dispose
 * restores the host role and ownership after every test, even one that fails.
 */
using System;
using System.Linq;
using System.Reflection;
using ElementalWeave.Core;
using ElementalWeave.States;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static ElementalWeave.Tests.CastTests;
using static ElementalWeave.Tests.TeleportTests;

namespace ElementalWeave.Tests
{
    /// <summary>Orbs and states across machines: the process plays the host, then the client, as a test needs.</summary>
    public class NetworkTests : IDisposable
    {
        public NetworkTests()
        {
            Host.Boot();
            Wire.Outbox.Clear();
            StateWire.Outbox.Clear();
            // This is set for the test's whole run and cleared again in Dispose.
            NetworkServer.remotePeer = true;
        }

        /// <summary>
        /// Both network flags go back to true and ownership goes back to local, so the next test's
        /// Boot starts as the host.
        /// </summary>
        public void Dispose()
        {
            NetworkServer.active = true;
            NetworkClient.active = true;
            NetworkServer.remotePeer = false;
            Wire.Outbox.Clear();
            StateWire.Outbox.Clear();
            if (Game.player) Game.player.ownedByOtherMachine = false;
        }

        /// <summary>This process now plays a client on which the player's body belongs to the host.</summary>
        private static void BecomeClientSeeingTheHostsBody()
        {
            // Destroying the weave component at once drops the orbs held locally, so any orbs seen
            // afterwards can only come from delivered messages.
            NetworkServer.active = false;
            Game.player.ownedByOtherMachine = true;
            UnityEngine.Object.DestroyImmediate(Weave);
        }

        [Fact]
        public void TheHostPublishesOrbsAndAClientShowsThem()
        {
            Host.Spawn(Host.WeaveKit);
            Gather(Element.Fire, Element.Ice);
            // Each gathered orb sends its own state message to the clients, so two orbs mean two
            // messages.
            Assert.Equal(2, Wire.Outbox.Count(m => m.type == typeof(OrbStateToClients) && m.to == NetworkDestination.Clients));
            BecomeClientSeeingTheHostsBody();
            // Deliver returns how many recorded messages it replayed.
            Assert.Equal(2, Wire.Deliver(NetworkDestination.Clients));
            Assert.Equal(new[] { Element.Fire, Element.Ice }, Orbs());
        }

        [Fact]
        public void AClientSendsItsOrbsToTheHostWhichAppliesAndRelaysThem()
        {
            Host.Spawn(Host.WeaveKit);
            // As a client that owns the body, gathering an orb sends it to the server instead of
            // to the clients.
            NetworkServer.active = false;
            Gather(Element.Lightning);
            Assert.Single(Wire.Outbox, m => m.type == typeof(OrbStateToServer) && m.to == NetworkDestination.Server);

            NetworkServer.active = true;
            Game.player.ownedByOtherMachine = true;
            UnityEngine.Object.DestroyImmediate(Weave);
            // Back as host, with the body now owned elsewhere, the server applies the orb and
            // relays it to the clients exactly once.
            Assert.Equal(1, Wire.Deliver(NetworkDestination.Server));
            Assert.Equal(new[] { Element.Lightning }, Orbs());
            Assert.Single(Wire.Outbox, m => m.type == typeof(OrbStateToClients));
        }

        [Fact]
        public void StaleSequencesAreDroppedWithWraparoundAndOwnedBodiesAreLeftAlone()
        {
            Host.Spawn(Host.WeaveKit);
            Game.player.ownedByOtherMachine = true;
            var weave = Weave;
            // Packs one element, followed by two empty slots, with an orb count of 1.
            byte One(Element e) => Elements.Pack(new[] { e, Element.None, Element.None }, 1);
            // Sequence numbers are bytes that wrap past 255, so 2 counts as newer than 250. After
            // that, 250 is stale, and a repeated 2 is also dropped, so an equal sequence is not
            // applied. Then 3 brings all three orbs, and 4 with a packed value of 0 clears them.
            weave.ApplyRemoteOrbs(One(Element.Ice), 250);
            Assert.Equal(new[] { Element.Ice }, Orbs());
            weave.ApplyRemoteOrbs(One(Element.Fire), 2);
            Assert.Equal(new[] { Element.Fire }, Orbs());
            weave.ApplyRemoteOrbs(One(Element.Lightning), 250);
            Assert.Equal(new[] { Element.Fire }, Orbs());
            weave.ApplyRemoteOrbs(One(Element.Lightning), 2);
            Assert.Equal(new[] { Element.Fire }, Orbs());
            var three = new[] { Element.Fire, Element.Lightning, Element.Ice };
            weave.ApplyRemoteOrbs(Elements.Pack(three, 3), 3);
            Assert.Equal(three, Orbs());
            weave.ApplyRemoteOrbs(0, 4);
            Assert.Empty(Orbs());

            // Once this machine owns the body, remote orbs are ignored, both through a direct call
            // and through a received message, even when the sequences (5 and 6) are newer.
            Game.player.ownedByOtherMachine = false;
            weave.ApplyRemoteOrbs(One(Element.Ice), 5);
            Assert.Empty(Orbs());
            new OrbStateToClients(Game.player.gameObject, One(Element.Ice), 6).OnReceived();
            Assert.Empty(Orbs());
        }

        /// <summary>
        /// Reads a field by name, including non-public instance fields, for state values that have
        /// no public accessor.
        /// </summary>
        private static T Field<T>(object o, string name)
            => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        private static EntityStateMachine Machine(string name) => EntityStateMachine.FindByCustomName(Game.player.gameObject, name);

        /// <summary>Plays the states the authority sent on the other machine and returns the one the machine enters.</summary>
        private static EntityStates.EntityState Received<T>(string machine)
        {
            // Only the last message of type T is replayed, so the machine on the receiving side
            // enters exactly one state. The role flags are flipped to a client watching a remote
            // body for delivery and flipped back before returning.
            var sent = StateWire.Outbox.Where(m => m.type == typeof(T)).ToList();
            Assert.NotEmpty(sent);
            StateWire.Outbox.Clear();
            StateWire.Outbox.Add(sent.Last());
            NetworkServer.active = false;
            Game.player.ownedByOtherMachine = true;
            StateWire.Deliver();
            var state = Machine(machine).state;
            Assert.IsType<T>(state);
            NetworkServer.active = true;
            Game.player.ownedByOtherMachine = false;
            return state;
        }

        [Fact]
        public void CastAndAimStatesArriveWithTheValuesTheAuthoritySet()
        {
            Host.Spawn(Host.WeaveKit);
            // Lightning, Lightning, Fire composes Mark. Aimed at an ally's core, the received cast
            // must carry the same origin, the normalized direction to the ally, the same target
            // point and the ally object, and it must not be a placed cast.
            var ally = Body("CommandoBody");
            Aim(ally.corePosition);
            Gather(Element.Lightning, Element.Lightning, Element.Fire);
            Host.Tap(KeyCode.Mouse0);
            var sent = Machine("Weapon").state;
            var cast = (CastSpell)Received<CastSpell>("Weapon");
            Assert.NotSame(sent, cast);
            Assert.Equal(SpellId.Mark, cast.spell);
            Assert.False(cast.placed);
            Assert.Equal(Game.player.corePosition, Field<Vector3>(cast, "aimOrigin"));
            Assert.Equal((ally.corePosition - Game.player.corePosition).normalized, Field<Vector3>(cast, "aimDirection"));
            Assert.Equal(Field<Vector3>(sent, "targetPoint"), Field<Vector3>(cast, "targetPoint"));
            Assert.Same(ally.gameObject, Field<GameObject>(cast, "allyObject"));

            // Ice, Ice, Fire composes Ice Wall. Holding the primary puts it into placement aiming,
            // and the placement state must carry the button that started it.
            Host.Run(1f);
            Aim(new Vector3(0f, 0f, 12f));
            Gather(Element.Ice, Element.Ice, Element.Fire);
            Input.Press(KeyCode.Mouse0);
            Host.Run(0.1f);
            var aim = (AimSpellPlacement)Received<AimSpellPlacement>("Weapon");
            Assert.Equal(SpellId.IceWall, aim.spell);
            Assert.Equal(SkillSlot.Primary, aim.button);
            Input.Release(KeyCode.Mouse0);
        }

        [Fact]
        public void BoltAndBlinkStatesArriveWithTheirElementAndTravel()
        {
            // Spawns only the first kit skill along with teleport. After the taps and the pause,
            // the received bolt must carry the element the cycle has reached.
            Host.Spawn(Host.WeaveKit[0], TeleportButton);
            Aim(new Vector3(0f, 4f, 30f));
            Host.Tap(KeyCode.Mouse0);
            Host.Tap(KeyCode.Mouse0);
            Host.Run(0.6f);
            Host.Tap(KeyCode.Mouse0);
            var bolt = (ElementalBolt)Received<ElementalBolt>("Weapon");
            Assert.Equal(Element.Lightning, bolt.element);

            Host.Run(1f);
            Teleport(new Vector3(0f, 4f, 30f));
            // The teleport can take a few frames to enter WeaveBlink, so this waits for up to five
            // frames.
            for (int i = 0; i < 5 && !(Machine("Body").state is WeaveBlink); i++) World.Frame(Host.Frame);
            var sent = (WeaveBlink)Machine("Body").state;
            var blink = (WeaveBlink)Received<WeaveBlink>("Body");
            Assert.Equal(sent.travel, blink.travel);
            // The aim point is about 30 units away, yet the travel is only 21 to 22.5, so the
            // blink's reach is limited. The received state must carry the same vector that was
            // sent.
            Assert.InRange(blink.travel.magnitude, 21f, 22.5f);
        }
    }
}
