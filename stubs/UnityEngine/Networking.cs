// Stand-in for Unity's UNET (UnityEngine.Networking) in one process: no sockets, messages pass as objects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking {
    public struct NetworkInstanceId {
        public NetworkInstanceId(uint value) {
            Value = value;
        }

        public uint Value { get; }

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object other) => other is NetworkInstanceId id && id.Value == Value;
        public override int GetHashCode() => (int) Value;
    }

    public class NetworkIdentity : MonoBehaviour {
        public NetworkInstanceId netId { get; internal set; }
    }

    public abstract class MessageBase {
    }

    public class NetworkMessage {
        public short msgType;
        public NetworkConnection conn;
        internal MessageBase message;

        /// <summary>
        /// Hands the receiver the very object that was sent, not a copy; UNET deserializes a new
        /// message from the received bytes.
        /// </summary>
        public T ReadMessage<T>() where T : MessageBase => (T) message;
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    // The server's side of one client; hostId -1 is the host's own client.
    public class NetworkConnection {
        internal NetworkClient client;
        public int hostId;

        /// <summary>
        /// The client's handler runs at once, inside Send; UNET queues the bytes on the transport
        /// and the client handles them later.
        /// </summary>
        public bool Send(short msgType, MessageBase msg) =>
            Deliver(client.handlers, new NetworkMessage {msgType = msgType, conn = this, message = msg});

        internal static bool Deliver(Dictionary<short, NetworkMessageDelegate> handlers, NetworkMessage message) {
            if (!handlers.TryGetValue(message.msgType, out var handler)) {
                return false;
            }

            handler(message);
            return true;
        }
    }

    public class NetworkClient {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private NetworkConnection _toServer;

        // Connects to the server of this process.
        public void Connect() {
            _toServer = new NetworkConnection {client = this, hostId = NetworkServer.connections.Count == 0 ? -1 : 0};
            NetworkServer.connections.Add(_toServer);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg) => NetworkConnection.Deliver(NetworkServer.handlers,
            new NetworkMessage {msgType = msgType, conn = _toServer, message = msg});
    }

    // A client that has gone leaves an empty slot in connections.
    public static class NetworkServer {
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static uint _lastNetId;

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        // Gives the object's NetworkIdentity the next id.
        public static void Spawn(GameObject obj) => obj.GetComponent<NetworkIdentity>().netId = new NetworkInstanceId(++_lastNetId);

        internal static void Reset() {
            connections.Clear();
            handlers.Clear();
        }
    }

    public class NetworkManager : MonoBehaviour {
        public static NetworkManager singleton;

        // The connected clients, the host's own included.
        public int numPlayers => NetworkServer.connections.Count(connection => connection != null);

        private void Awake() {
            singleton = this;
        }

        /// <summary>
        /// Only makes and connects a client; UNET's StartHost also starts the server.
        /// </summary>
        public NetworkClient StartHost() {
            var client = new NetworkClient();
            client.Connect();
            return client;
        }
    }
}
