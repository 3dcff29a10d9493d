// Stand-in for Mirror, the game's networking: host mode in one process (the server and the hosting
// player's client), other players' connections that keep what they are sent and can hand a message
// in, and a client-only mode for a joining player. Messages go through Writer<T>/Reader<T> and are
// delivered by the next UnityEngine.Engine.Frame. No sockets.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void WriteString(string value)
        {
            writer.Write(value != null);
            if (value != null) writer.Write(value);
        }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }
        public string ReadString() { return reader.ReadBoolean() ? reader.ReadString() : null; }
    }

    /// <summary>The queue of messages on their way; Engine.Frame hands them on.</summary>
    public static class Transport
    {
        static List<Action> queue = new List<Action>();

        internal static T RoundTrip<T>(T message)
        {
            NetworkWriter writer = new NetworkWriter();
            Writer<T>.write(writer, message);
            return Reader<T>.read(new NetworkReader(writer.ToArray()));
        }

        internal static void Post(Action delivery) { queue.Add(delivery); }
        internal static void Clear() { queue.Clear(); }

        internal static void Deliver()
        {
            List<Action> now = queue;
            queue = new List<Action>();
            foreach (Action delivery in now) delivery();
        }
    }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity;
        public bool isReady;
        // What this player's client was sent (another player's connection only).
        public readonly List<NetworkMessage> sent = new List<NetworkMessage>();

        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            T received = Transport.RoundTrip(message);
            if (connectionId == 0) Transport.Post(() => NetworkClient.Receive(received));
            else sent.Add(received);
        }

        /// <summary>Hands a message in as if this player's client had sent it.</summary>
        public void HandIn<T>(T message) where T : struct, NetworkMessage
        {
            T received = Transport.RoundTrip(message);
            Transport.Post(() => NetworkServer.Receive(this, received));
        }
    }

    public static class NetworkServer
    {
        public static bool active;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();
        static uint nextNetId = 1;

        /// <summary>Host mode: the server and the hosting player's own client (connection 0).</summary>
        public static NetworkConnectionToClient StartHost()
        {
            active = true;
            NetworkClient.active = true;
            return connections[0] = new NetworkConnectionToClient(0);
        }

        public static NetworkConnectionToClient AddConnection()
        {
            int id = 1;
            while (connections.ContainsKey(id)) id++;
            return connections[id] = new NetworkConnectionToClient(id);
        }

        public static void AddPlayerForConnection(NetworkConnectionToClient connection, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.connectionToClient = connection;
            connection.identity = identity;
            connection.isReady = true;
            if (connection.connectionId == 0)
            {
                identity.isLocalPlayer = true;
                NetworkClient.localPlayer = identity;
                NetworkClient.ready = true;
            }
            Spawn(player);
        }

        /// <summary>
        /// Only records the identity in the spawned maps. Mirror's Spawn refuses to run without an
        /// active server and sends spawn messages to the clients observing the object; this stub
        /// does neither.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity.netId == 0) identity.netId = nextNetId++;
            spawned[identity.netId] = identity;
            if (NetworkClient.active) NetworkClient.spawned[identity.netId] = identity;
        }

        /// <summary>
        /// Mirror's Destroy also tells clients to destroy the object; here it only leaves both
        /// spawned maps and the scene.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) { spawned.Remove(identity.netId); NetworkClient.spawned.Remove(identity.netId); }
            UnityEngine.Object.Destroy(obj);
        }

        /// <summary>
        /// requireAuthentication is ignored, so the handler gets messages from any connection;
        /// Mirror does not pass a message from an unauthenticated connection to a handler
        /// registered with it true.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[typeof(T)] = handler;
        }
        public static void UnregisterHandler<T>() where T : struct, NetworkMessage { handlers.Remove(typeof(T)); }

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient connection in connections.Values) connection.Send(message);
        }

        internal static void Receive<T>(NetworkConnectionToClient connection, T message)
        {
            if (active && handlers.TryGetValue(typeof(T), out Delegate handler)) ((Action<NetworkConnectionToClient, T>)handler)(connection, message);
        }

        /// <summary>Stops the session: both sides inactive, connections, spawned maps and handlers cleared.</summary>
        public static void Shutdown()
        {
            active = false;
            connections.Clear();
            spawned.Clear();
            handlers.Clear();
            nextNetId = 1;
            NetworkClient.Shutdown();
        }
    }

    public static class NetworkClient
    {
        public static bool active, ready;
        public static NetworkIdentity localPlayer;
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        // What a client-only player sent to the host.
        public static readonly List<NetworkMessage> sent = new List<NetworkMessage>();
        static readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        /// <summary>A joining player's own process: a client with no server.</summary>
        public static void StartClient() { active = true; }

        /// <summary>
        /// requireAuthentication is ignored here too, unlike Mirror, where it gates messages on an
        /// authenticated connection.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[typeof(T)] = handler;
        }
        public static void UnregisterHandler<T>() where T : struct, NetworkMessage { handlers.Remove(typeof(T)); }

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            T received = Transport.RoundTrip(message);
            if (NetworkServer.active) Transport.Post(() => NetworkServer.Receive(NetworkServer.connections[0], received));
            else sent.Add(received);
        }

        /// <summary>Hands a message in as if the host had sent it to this client.</summary>
        public static void HandIn<T>(T message) where T : struct, NetworkMessage
        {
            T received = Transport.RoundTrip(message);
            Transport.Post(() => Receive(received));
        }

        internal static void Receive<T>(T message)
        {
            if (active && handlers.TryGetValue(typeof(T), out Delegate handler)) ((Action<T>)handler)(message);
        }

        public static void Shutdown()
        {
            active = ready = false;
            localPlayer = null;
            spawned.Clear();
            sent.Clear();
            handlers.Clear();
            Transport.Clear();
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId, assetId;
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity { get { return GetComponent<NetworkIdentity>(); } }
        public uint netId { get { return netIdentity != null ? netIdentity.netId : 0; } }
        public bool isLocalPlayer { get { return netIdentity != null && netIdentity.isLocalPlayer; } }
        public NetworkConnectionToClient connectionToClient { get { return netIdentity != null ? netIdentity.connectionToClient : null; } }
    }
}
