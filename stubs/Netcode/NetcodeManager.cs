// Stand-in for Netcode for GameObjects' NetworkManager, with a loopback TCP transport in place of
// Unity Transport. Entry points for the example: NetworkManager.Create() (a NetworkManager on its
// own GameObject, the Singleton), then StartHost() (one player, no socket), StartHost(port) (also
// listens on 127.0.0.1:port) or StartClient(port) (joins it), and Shutdown(). What arrives is
// queued by the socket threads and handled on the engine's frame: Update calls ProcessMessages,
// which may also be called directly. Named messages sent to one's own client id are delivered
// locally, so a host with no client works too. A host tells its clients about spawns and
// despawns of registered prefabs (AddNetworkPrefab), and clients make them too.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;

        public bool Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab?.Prefab == null || prefabs.Any(p => p.Prefab == networkPrefab.Prefab))
                return false;
            prefabs.Add(networkPrefab);
            return true;
        }

        /// <summary>The registered prefab whose NetworkObject has that hash, or null.</summary>
        internal GameObject Find(uint hash)
        {
            foreach (var prefab in prefabs)
            {
                var networkObject = prefab.Prefab != null ? prefab.Prefab.GetComponent<NetworkObject>() : null;
                if (networkObject != null && networkObject.GlobalObjectIdHash == hash)
                    return prefab.Prefab;
            }
            return null;
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private const byte WelcomeKind = 0;
        private const byte NamedKind = 1;
        private const byte SpawnKind = 2;
        private const byte DespawnKind = 3;
        private const byte JoinedKind = 4;
        private const byte LeftKind = 5;

        private readonly ConcurrentQueue<Action> incoming = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        private readonly Dictionary<ulong, NetworkClient> connectedClients = new Dictionary<ulong, NetworkClient>();
        private TcpListener listener;
        private Link server;
        private int nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>The port listened on or joined, 0 for a session with no socket.</summary>
        public int Port { get; private set; }

        /// <summary>On the host every connected client; on a client the host and itself.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connectedClients;
        /// <summary>
        /// Both collections are filled on clients too; in Netcode for GameObjects, reading
        /// ConnectedClients on a client throws NotServerException.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClients.Keys.OrderBy(id => id).ToList();

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Makes a NetworkManager on its own GameObject, kept across scenes; it becomes the Singleton.</summary>
        public static NetworkManager Create()
        {
            var go = new GameObject("NetworkManager");
            DontDestroyOnLoad(go);
            return go.AddComponent<NetworkManager>();
        }

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Update() => ProcessMessages();

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
                Singleton = null;
        }

        /// <summary>Starts a host with no socket: one player, whose messages to itself are delivered locally.</summary>
        public bool StartHost()
        {
            if (IsListening)
                return false;
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            connectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Starts a host that also listens on 127.0.0.1:port for clients.</summary>
        public bool StartHost(int port)
        {
            if (IsListening)
                return false;
            // Netcode for GameObjects' StartHost and StartClient take no port and run over Unity
            // Transport's UDP, with the address set on the transport. Here a port is passed and
            // TCP is used on the loopback address only.
            var listening = new TcpListener(IPAddress.Loopback, port);
            listening.Start();
            listener = listening;
            Port = ((IPEndPoint)listening.LocalEndpoint).Port;
            StartHost();
            new Thread(() => AcceptClients(listening)) { IsBackground = true, Name = "Netcode accept" }.Start();
            return true;
        }

        /// <summary>
        /// Joins a host on 127.0.0.1:port, trying for up to timeoutSeconds while the host starts.
        /// The client's id arrives from the host and is taken on a later frame (IsConnectedClient).
        /// </summary>
        public bool StartClient(int port, float timeoutSeconds = 10f)
        {
            if (IsListening)
                return false;
            // Unlike Netcode for GameObjects, whose StartClient returns at once and connects in
            // the background, this loop blocks the caller. It retries every 100 ms until a
            // connection is made or timeoutSeconds have passed.
            TcpClient tcp = null;
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (tcp == null)
            {
                try
                {
                    tcp = new TcpClient { NoDelay = true };
                    tcp.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                    tcp.Dispose();
                    tcp = null;
                    if (DateTime.UtcNow > until)
                        return false;
                    Thread.Sleep(100);
                }
            }
            Port = port;
            IsClient = IsListening = true;
            var link = server = new Link(tcp, ServerClientId);
            new Thread(() => Receive(link)) { IsBackground = true, Name = "Netcode client" }.Start();
            return true;
        }

        /// <summary>Closes every connection and forgets the session, its clients and spawned objects.</summary>
        public void Shutdown()
        {
            if (!IsListening)
                return;
            listener?.Stop();
            listener = null;
            server?.Close();
            server = null;
            lock (links)
            {
                foreach (var link in links.Values)
                    link.Close();
                links.Clear();
            }
            while (incoming.TryDequeue(out _))
            {
            }
            connectedClients.Clear();
            SpawnManager = new NetworkSpawnManager();
            nextClientId = 1;
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            Port = 0;
        }

        /// <summary>Handles everything received since the last call. Update calls it each frame.</summary>
        public void ProcessMessages()
        {
            while (incoming.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Netcode] " + e);
                }
            }
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            var networkObject = prefab != null ? prefab.GetComponent<NetworkObject>() : null;
            if (networkObject == null)
                throw new Exception("The prefab has no NetworkObject.");
            // A prefab that no one gave a hash gets one from its name, the same on every peer, as
            // the editor gives each prefab its own.
            if (networkObject.GlobalObjectIdHash == 0)
                networkObject.GlobalObjectIdHash = prefab.name.Aggregate(2166136261u, (hash, c) => (hash ^ c) * 16777619u);
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening)
                throw new InvalidOperationException("The network is not started.");
            if (clientId == LocalClientId && IsConnectedClient)
            {
                ulong self = LocalClientId;
                incoming.Enqueue(() => CustomMessagingManager.Dispatch(name, self, payload));
                return;
            }
            Link link = IsServer ? LinkTo(clientId) : clientId == ServerClientId ? server : null;
            link?.Send(Frame(NamedKind, w =>
            {
                w.Write(name);
                w.Write(LocalClientId);
                w.Write(payload.Length);
                w.Write(payload);
            }));
        }

        /// <summary>Host: tells the clients about a spawn of a registered prefab, so they make it too.</summary>
        internal void AnnounceSpawn(NetworkObject networkObject)
        {
            var frame = SpawnFrame(networkObject);
            if (frame == null)
                return;
            lock (links)
            {
                foreach (var link in links.Values)
                    link.Send(frame);
            }
        }

        /// <summary>
        /// A spawn here carries only the prefab hash, object id, owner, position and rotation.
        /// Netcode for GameObjects' spawn message also carries NetworkVariable values and
        /// parenting, so clients here start from the prefab's own values.
        /// </summary>
        private byte[] SpawnFrame(NetworkObject networkObject)
        {
            if (!IsServer || NetworkConfig.Prefabs.Find(networkObject.GlobalObjectIdHash) == null)
                return null;
            var at = networkObject.transform.position;
            var turn = networkObject.transform.rotation;
            return Frame(SpawnKind, w =>
            {
                w.Write(networkObject.GlobalObjectIdHash);
                w.Write(networkObject.NetworkObjectId);
                w.Write(networkObject.OwnerClientId);
                foreach (float f in new[] { at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w })
                    w.Write(f);
            });
        }

        /// <summary>Host: tells the clients a spawned object is gone.</summary>
        internal void AnnounceDespawn(NetworkObject networkObject)
        {
            if (!IsServer)
                return;
            var frame = Frame(DespawnKind, w => w.Write(networkObject.NetworkObjectId));
            lock (links)
            {
                foreach (var link in links.Values)
                    link.Send(frame);
            }
        }

        private Link LinkTo(ulong clientId)
        {
            lock (links)
                return links.TryGetValue(clientId, out var link) ? link : null;
        }

        private static byte[] Frame(byte kind, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body))
            {
                w.Write(0);
                w.Write(kind);
                write(w);
                w.Flush();
                body.Position = 0;
                w.Write((int)body.Length - sizeof(int));
            }
            return body.ToArray();
        }

        private void AcceptClients(TcpListener from)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = from.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                tcp.NoDelay = true;
                ulong id = (ulong)Interlocked.Increment(ref nextClientId) - 1;
                var link = new Link(tcp, id);
                incoming.Enqueue(() => ClientJoined(link));
                new Thread(() => Receive(link)) { IsBackground = true, Name = "Netcode link " + id }.Start();
            }
        }

        private void ClientJoined(Link link)
        {
            if (!IsServer)
                return;
            ulong id = link.ClientId;
            var others = connectedClients.Keys.ToList();
            link.Send(Frame(WelcomeKind, w =>
            {
                w.Write(id);
                w.Write(others.Count);
                foreach (ulong other in others)
                    w.Write(other);
            }));
            var joined = Frame(JoinedKind, w => w.Write(id));
            lock (links)
            {
                foreach (var other in links.Values)
                    other.Send(joined);
                links[id] = link;
            }
            connectedClients[id] = new NetworkClient { ClientId = id };
            foreach (var spawned in SpawnManager.SpawnedObjects.Values)
            {
                var frame = spawned != null ? SpawnFrame(spawned) : null;
                if (frame != null)
                    link.Send(frame);
            }
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Receive(Link link)
        {
            try
            {
                var r = new BinaryReader(link.Tcp.GetStream());
                while (true)
                {
                    int length = r.ReadInt32();
                    var body = new BinaryReader(new MemoryStream(r.ReadBytes(length)));
                    byte kind = body.ReadByte();
                    incoming.Enqueue(() => Handle(link, kind, body));
                }
            }
            catch (Exception)
            {
                incoming.Enqueue(() => Lost(link));
            }
        }

        private void Handle(Link link, byte kind, BinaryReader r)
        {
            if (!IsListening || link.Closed)
                return;
            switch (kind)
            {
                case WelcomeKind:
                    LocalClientId = r.ReadUInt64();
                    connectedClients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                    for (int n = r.ReadInt32(); n > 0; n--)
                    {
                        ulong other = r.ReadUInt64();
                        connectedClients[other] = new NetworkClient { ClientId = other };
                    }
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case JoinedKind:
                    ulong joined = r.ReadUInt64();
                    connectedClients[joined] = new NetworkClient { ClientId = joined };
                    break;
                case LeftKind:
                    connectedClients.Remove(r.ReadUInt64());
                    break;
                case NamedKind:
                    string name = r.ReadString();
                    r.ReadUInt64();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    // The sender is known from the connection, not from what it claims.
                    if (IsServer || IsConnectedClient)
                        CustomMessagingManager.Dispatch(name, link.ClientId, payload);
                    break;
                case SpawnKind:
                    SpawnFromHost(r);
                    break;
                case DespawnKind:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone) && gone != null)
                        gone.Despawn();
                    break;
            }
        }

        private void SpawnFromHost(BinaryReader r)
        {
            uint hash = r.ReadUInt32();
            ulong id = r.ReadUInt64();
            ulong owner = r.ReadUInt64();
            var f = new float[7];
            for (int i = 0; i < f.Length; i++)
                f[i] = r.ReadSingle();
            var prefab = NetworkConfig.Prefabs.Find(hash);
            if (prefab == null || SpawnManager.SpawnedObjects.ContainsKey(id))
                return;
            var copy = Instantiate(prefab, new Vector3(f[0], f[1], f[2]), new Quaternion(f[3], f[4], f[5], f[6]));
            copy.GetComponent<NetworkObject>().SpawnAs(this, id, owner);
        }

        private void Lost(Link link)
        {
            if (link.Closed || !IsListening)
                return;
            link.Close();
            if (IsServer)
            {
                lock (links)
                    links.Remove(link.ClientId);
                connectedClients.Remove(link.ClientId);
                var left = Frame(LeftKind, w => w.Write(link.ClientId));
                lock (links)
                {
                    foreach (var other in links.Values)
                        other.Send(left);
                }
                OnClientDisconnectCallback?.Invoke(link.ClientId);
            }
            else
            {
                ulong self = LocalClientId;
                Shutdown();
                OnClientDisconnectCallback?.Invoke(self);
            }
        }

        /// <summary>One TCP connection; sends are whole frames under a lock.</summary>
        private sealed class Link
        {
            internal readonly TcpClient Tcp;
            internal readonly ulong ClientId;
            internal bool Closed;

            internal Link(TcpClient tcp, ulong clientId)
            {
                Tcp = tcp;
                ClientId = clientId;
            }

            internal void Send(byte[] frame)
            {
                lock (this)
                {
                    if (Closed)
                        return;
                    try
                    {
                        Tcp.GetStream().Write(frame, 0, frame.Length);
                    }
                    catch (Exception)
                    {
                        // The receiving thread sees the connection drop and reports it.
                    }
                }
            }

            internal void Close()
            {
                lock (this)
                {
                    Closed = true;
                    Tcp.Close();
                }
            }
        }
    }
}
