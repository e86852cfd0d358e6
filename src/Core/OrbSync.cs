/*
 * Registers the two orb message types and routes orb state across the network. Publish sends from
 * the owning machine: a server broadcasts to clients, and a client sends to the server. Apply
 * hands received state to the body's WeaveController, except on the machine with authority over
 * that body.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.Core
{
    /// <summary>Shares the orbs with the other machines.</summary>
    internal static class OrbSync
    {
        internal static void Register()
        {
            // Must run before any orb message is sent or received.
            NetworkingAPI.RegisterMessageType<OrbStateToServer>();
            NetworkingAPI.RegisterMessageType<OrbStateToClients>();
        }

        internal static void Publish(WeaveController controller, byte packed, byte sequence)
        {
            if (!controller || !controller.body)
            {
                return;
            }
            var bodyObject = controller.body.gameObject;
            // Checked before the client branch, so a host broadcasts instead of sending to itself.
            if (NetworkServer.active)
            {
                new OrbStateToClients(bodyObject, packed, sequence).Send(NetworkDestination.Clients);
            }
            else if (NetworkClient.active)
            {
                new OrbStateToServer(bodyObject, packed, sequence).Send(NetworkDestination.Server);
            }
        }

        internal static void Apply(GameObject bodyObject, byte packed, byte sequence)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            // The authority owner already holds this state.
            if (!body || body.hasEffectiveAuthority)
            {
                return;
            }
            WeaveController.Ensure(body).ApplyRemoteOrbs(packed, sequence);
        }
    }
}
