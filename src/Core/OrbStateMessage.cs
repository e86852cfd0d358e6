/*
 * Network message carrying a body object, a packed orb byte and a sequence byte. Serialization is
 * shared, and the two subclasses differ only in what happens on receipt. Clients send to the
 * server, which applies the state and relays it to every client.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace ElementalWeave.Core
{
    /// <summary>Orbs held since the last cast.</summary>
    public abstract class OrbStateMessage : INetMessage, ISerializableObject
    {
        protected GameObject bodyObject;
        protected byte packed;
        protected byte sequence;

        public abstract void OnReceived();

        /// <summary>
        /// Leaves the fields unset for Deserialize to fill.
        /// </summary>
        protected OrbStateMessage() { }

        protected OrbStateMessage(GameObject bodyObject, byte packed, byte sequence)
        {
            this.bodyObject = bodyObject;
            this.packed = packed;
            this.sequence = sequence;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Write order must match the read order in Deserialize.
            writer.Write(bodyObject);
            writer.Write(packed);
            writer.Write(sequence);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyObject = reader.ReadGameObject();
            packed = reader.ReadByte();
            sequence = reader.ReadByte();
        }
    }

    /// <summary>Client to server. The server applies it, then re-broadcasts.</summary>
    public sealed class OrbStateToServer : OrbStateMessage
    {
        public OrbStateToServer() { }

        public OrbStateToServer(GameObject bodyObject, byte packed, byte sequence) : base(bodyObject, packed, sequence) { }

        public override void OnReceived()
        {
            // Only the server acts, and a body that no longer resolves is dropped.
            if (!NetworkServer.active || !bodyObject)
            {
                return;
            }
            OrbSync.Apply(bodyObject, packed, sequence);
            new OrbStateToClients(bodyObject, packed, sequence).Send(NetworkDestination.Clients);
        }
    }

    /// <summary>Server to clients. The owning client already holds its own prediction.</summary>
    public sealed class OrbStateToClients : OrbStateMessage
    {
        public OrbStateToClients() { }

        public OrbStateToClients(GameObject bodyObject, byte packed, byte sequence) : base(bodyObject, packed, sequence) { }

        public override void OnReceived()
        {
            // A host is also a client. The server side has already applied this state, so the copy
            // is skipped.
            if (NetworkServer.active)
            {
                return;
            }
            // OrbSync.Apply ignores bodies this machine has authority over, so the owner keeps its
            // prediction.
            OrbSync.Apply(bodyObject, packed, sequence);
        }
    }
}
