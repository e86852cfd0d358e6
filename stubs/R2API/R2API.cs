// Stand-in for R2API: prefab cloning (PrefabAPI), content registration (ContentAddition), language tokens
// (LanguageAPI) and networked messages (NetworkingAPI with INetMessage.Send through real byte buffers).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A copy of the prefab that stays a prefab: outside the world, sent no messages.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
            => Clone.AsPrefab(g, nameToSet);
    }

    public static class ContentAddition
    {
        private static ContentPack Pack => ContentPack.Added;
        public static bool AddSkillDef(SkillDef def) => Add(Pack.skillDefs, def);
        public static bool AddSkillFamily(SkillFamily family) => Add(Pack.skillFamilies, family);
        public static bool AddBuffDef(BuffDef def) => Add(Pack.buffDefs, def);
        public static bool AddProjectile(GameObject projectile) => Add(Pack.projectilePrefabs, projectile);
        public static bool AddEffect(GameObject effect) => Add(Pack.effectPrefabs, effect);

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = Add(Pack.entityStateTypes, typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }

        private static bool Add<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Add(key, value, "en");
        public static void Add(string key, string value, string language) => Language.Table(language)[key] = value;
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static void RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new()
            => Registered.Add(typeof(TMessage));
    }

    /// <summary>Stand-in: the wire. Messages for the other side wait here until the test delivers them as that side.</summary>
    public static class Wire
    {
        public static readonly List<(NetworkDestination to, Type type, byte[] bytes)> Outbox = new List<(NetworkDestination, Type, byte[])>();

        /// <summary>Reads every waiting message for this destination into a fresh instance and runs OnReceived.</summary>
        public static int Deliver(NetworkDestination to)
        {
            var due = Outbox.FindAll(m => m.to == to);
            Outbox.RemoveAll(m => m.to == to);
            foreach (var m in due) Receive(m.type, m.bytes);
            return due.Count;
        }

        internal static void Receive(Type type, byte[] bytes)
        {
            var message = (Interfaces.INetMessage)Activator.CreateInstance(type);
            message.Deserialize(new NetworkReader(bytes));
            message.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>Writes the message; on the host a message to the server is received at once, one to the clients
        /// goes on the wire while another machine is connected, and a client's message to the server always does.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.Registered.Contains(message.GetType()))
                throw new InvalidOperationException(message.GetType().Name + " is not a registered message type");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            bool local = destination == NetworkDestination.Server && NetworkServer.active;
            if (!local && destination != NetworkDestination.Server && !NetworkServer.remotePeer) return;
            World.Log("[Net] " + message.GetType().Name + " to " + destination + " (" + bytes.Length + " bytes)");
            if (local) Wire.Receive(message.GetType(), bytes);
            else Wire.Outbox.Add((destination, message.GetType(), bytes));
        }
    }
}
