// Stand-in for Mirror, the game's networking library, which no registry serves: messages over TCP
// (length, a type id that is the same in every process, the payload its Writer wrote), handlers run
// on the main thread during a frame, and players with netIds. The address and port are given at run
// time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        internal readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void WriteBool(bool value) => writer.Write(value);
        public void WriteByte(byte value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteUInt(uint value) => writer.Write(value);
        public void WriteFloat(float value) => writer.Write(value);

        public void WriteVector3(Vector3 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }

        public void WriteQuaternion(Quaternion value)
        {
            WriteVector3(new Vector3(value.x, value.y, value.z));
            WriteFloat(value.w);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data));
        }

        public bool ReadBool() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt() => reader.ReadInt32();
        public uint ReadUInt() => reader.ReadUInt32();
        public float ReadFloat() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());

        public Quaternion ReadQuaternion()
        {
            Vector3 xyz = ReadVector3();
            return new Quaternion(xyz.x, xyz.y, xyz.z, ReadFloat());
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
    }

    /// <summary>
    /// One TCP connection; frames read on its own thread wait in a queue for the main thread.
    /// </summary>
    public class NetworkConnection
    {
        /// <summary>
        /// Type id of the message by which the server tells a client its player's netId.
        /// </summary>
        internal const int AddPlayerId = 0;

        private readonly TcpClient client;
        private readonly NetworkStream stream;

        internal NetworkConnection(TcpClient client, ConcurrentQueue<(NetworkConnection, int, byte[])> inbox)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            new Thread(() => Receive(inbox)) { IsBackground = true }.Start();
        }

        public NetworkIdentity identity { get; internal set; }

        private void Receive(ConcurrentQueue<(NetworkConnection, int, byte[])> inbox)
        {
            BinaryReader reader = new BinaryReader(stream);

            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    int type = reader.ReadInt32();
                    inbox.Enqueue((this, type, reader.ReadBytes(length)));
                }
            }
            catch (Exception)
            {
                // The other side closed: an empty frame tells the main thread.
                inbox.Enqueue((this, -1, null));
            }
        }

        internal void Send(int type, byte[] payload)
        {
            byte[] frame = new byte[8 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(type).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);

            try
            {
                stream.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        internal void Send<T>(T message) where T : struct, NetworkMessage
        {
            NetworkWriter writer = new NetworkWriter();
            Writer<T>.write(writer, message);
            Send(MessageId<T>(), writer.stream.ToArray());
        }

        /// <summary>
        /// FNV-1a of the type's full name, the same in every process.
        /// </summary>
        internal static int MessageId<T>()
        {
            uint hash = 2166136261;

            foreach (char c in typeof(T).FullName)
                hash = (hash ^ c) * 16777619;

            return (int)(hash | 1);
        }

        internal void Close() => client.Close();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        internal NetworkConnectionToClient(TcpClient client, ConcurrentQueue<(NetworkConnection, int, byte[])> inbox) : base(client, inbox)
        {
        }
    }

    public static class NetworkServer
    {
        private static readonly ConcurrentQueue<(NetworkConnection, int, byte[])> inbox = new ConcurrentQueue<(NetworkConnection, int, byte[])>();
        private static readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
        private static readonly List<NetworkConnectionToClient> connections = new List<NetworkConnectionToClient>();
        private static readonly Dictionary<int, Action<NetworkConnectionToClient, NetworkReader>> handlers = new Dictionary<int, Action<NetworkConnectionToClient, NetworkReader>>();
        private static Func<GameObject> createPlayer;
        private static TcpListener listener;
        private static uint nextNetId;

        public static bool active { get; private set; }
        public static Dictionary<uint, NetworkIdentity> spawned { get; } = new Dictionary<uint, NetworkIdentity>();

        /// <summary>
        /// Stand-in only: starts a host on the port. The local player gets the first netId; every
        /// client that joins gets a player made by createPlayer, kept across scenes.
        /// </summary>
        public static int StartHost(int port, GameObject localPlayer, Func<GameObject> createPlayer)
        {
            // Only loopback is listened on here, so only processes on the same machine can join,
            // while Mirror's transports accept connections from the network.
            TcpListener server = listener = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            NetworkServer.createPlayer = createPlayer;
            new Thread(() =>
            {
                try
                {
                    while (true)
                        accepted.Enqueue(server.AcceptTcpClient());
                }
                catch (SocketException)
                {
                    // Shutdown stopped the listener.
                }
            }) { IsBackground = true }.Start();

            active = true;
            Engine.earlyUpdate += Pump;
            NetworkClient.SetLocalPlayer(Spawn(localPlayer));
            return ((IPEndPoint)server.LocalEndpoint).Port;
        }

        private static NetworkIdentity Spawn(GameObject player)
        {
            // Spawning here only gives a netId and records it; unlike Mirror, clients receive no
            // spawn message, so other players' objects never appear on them.
            NetworkIdentity identity = player.AddComponent<NetworkIdentity>();
            identity.netId = ++nextNetId;
            spawned[identity.netId] = identity;
            return identity;
        }

        private static void Pump()
        {
            while (accepted.TryDequeue(out TcpClient client))
            {
                NetworkConnectionToClient connection = new NetworkConnectionToClient(client, inbox);
                GameObject player = createPlayer();
                UnityEngine.Object.DontDestroyOnLoad(player);
                connection.identity = Spawn(player);
                connections.Add(connection);
                connection.Send(NetworkConnection.AddPlayerId, BitConverter.GetBytes(connection.identity.netId));
            }

            while (inbox.TryDequeue(out (NetworkConnection connection, int type, byte[] payload) frame))
            {
                NetworkConnectionToClient connection = (NetworkConnectionToClient)frame.connection;

                if (!connections.Contains(connection))
                    continue;

                if (frame.payload == null)
                {
                    connections.Remove(connection);
                    spawned.Remove(connection.identity.netId);
                    UnityEngine.Object.Destroy(connection.identity.gameObject);
                }
                else if (handlers.TryGetValue(frame.type, out Action<NetworkConnectionToClient, NetworkReader> handler))
                {
                    handler(connection, new NetworkReader(frame.payload));
                }
            }
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            // requireAuthentication is ignored in this stub: every connection's messages reach the
            // handler, where Mirror rejects messages from unauthenticated connections.
            handlers[NetworkConnection.MessageId<T>()] = (connection, reader) => handler(connection, Reader<T>.read(reader));
        }

        public static void Shutdown()
        {
            listener?.Stop();
            connections.ForEach(connection => connection.Close());
            connections.Clear();
            spawned.Clear();
            handlers.Clear();
            nextNetId = 0;
            active = false;
            Engine.earlyUpdate -= Pump;
            NetworkClient.Shutdown();
        }

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            // Only remote clients are in connections, so on a host its own client handlers never
            // get the message, unlike Mirror, whose host client receives it too.
            foreach (NetworkConnectionToClient connection in connections)
                connection.Send(message);
        }
    }

    public static class NetworkClient
    {
        private static readonly ConcurrentQueue<(NetworkConnection, int, byte[])> inbox = new ConcurrentQueue<(NetworkConnection, int, byte[])>();
        private static readonly Dictionary<int, Action<NetworkReader>> handlers = new Dictionary<int, Action<NetworkReader>>();
        private static NetworkConnection connection;
        private static GameObject player;

        public static bool active { get; private set; }
        public static NetworkIdentity localPlayer { get; private set; }

        internal static void SetLocalPlayer(NetworkIdentity identity)
        {
            localPlayer = identity;
            active = true;
        }

        /// <summary>
        /// Stand-in only: joins the host at the address and port; the player becomes the local
        /// player once the host gives it its netId.
        /// </summary>
        public static void Connect(string address, int port, GameObject localPlayerObject)
        {
            // The TcpClient constructor connects at once, blocking and throwing SocketException if
            // the host cannot be reached; Mirror connects in the background and reports the
            // outcome through callbacks.
            connection = new NetworkConnection(new TcpClient(address, port), inbox);
            player = localPlayerObject;
            active = true;
            Engine.earlyUpdate += Pump;
        }

        private static void Pump()
        {
            while (inbox.TryDequeue(out (NetworkConnection connection, int type, byte[] payload) frame))
            {
                if (frame.connection != connection)
                    continue;

                if (frame.payload == null)
                {
                    active = false;
                    Engine.earlyUpdate -= Pump;
                    Console.WriteLine("Disconnected from the host.");
                }
                else if (frame.type == NetworkConnection.AddPlayerId)
                {
                    NetworkIdentity identity = player.AddComponent<NetworkIdentity>();
                    identity.netId = BitConverter.ToUInt32(frame.payload, 0);
                    localPlayer = identity;
                }
                else if (handlers.TryGetValue(frame.type, out Action<NetworkReader> handler))
                {
                    handler(new NetworkReader(frame.payload));
                }
            }
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            handlers[NetworkConnection.MessageId<T>()] = reader => handler(Reader<T>.read(reader));
        }

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            // On a host, connection stays null, so the host's own messages are dropped here, where
            // Mirror would deliver them to the server's handlers.
            connection?.Send(message);
        }

        public static void Shutdown()
        {
            connection?.Close();
            connection = null;
            localPlayer = null;
            handlers.Clear();
            active = false;
            Engine.earlyUpdate -= Pump;
        }
    }
}
