// Stand-in for UnityEngine.Networking (UNET): the host/client role flags, object ids, and a real byte
// NetworkWriter/NetworkReader. One machine plays host; tests may switch the process to the client role.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
        /// <summary>Stand-in: whether another machine is connected to receive what is sent to clients.</summary>
        public static bool remotePeer { get; set; }
        private static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        private static readonly Dictionary<GameObject, uint> ids = new Dictionary<GameObject, uint>();
        private static uint nextId;

        public static void Spawn(GameObject go)
        {
            IdOf(go);
            World.Log("[Spawn] " + go.name);
        }

        internal static uint IdOf(GameObject go)
        {
            if (!go) return 0;
            if (!ids.TryGetValue(go, out uint id))
            {
                id = ++nextId;
                ids[go] = id;
                objects[id] = go;
            }
            return id;
        }

        public static GameObject FindLocalObject(uint id) => objects.TryGetValue(id, out var go) && go ? go : null;
    }

    public static class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(byte value) => writer.Write(value);
        public void Write(sbyte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void Write(GameObject value) => writer.Write(NetworkServer.IdOf(value));
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => reader.ReadByte();
        public sbyte ReadSByte() => reader.ReadSByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(reader.ReadUInt32());
    }
}
