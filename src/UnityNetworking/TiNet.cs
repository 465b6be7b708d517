/*
 * StartNetwork binds the three ports and starts the discovery, unreliable and accept threads.
 * Update drains their queued actions and sends a beacon about once a second. A beacon that passes
 * the filter records the sender's reliable port and may start TryConnectsTo. Every TCP connection,
 * whether accepted or dialled, goes through RunConnection: hellos are exchanged, then messages are
 * posted to TiNetUtility.Dispatch and files to OnReceiveFile. The connections list is shared with
 * socket threads under its lock, while m_nodes, reliablePorts and autoJoined change only in
 * main-thread handlers and StartNetwork. StopNetwork and OnApplicationPause tear the network down,
 * and a resume after a pause rebuilds it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    // Network manager: UDP discovery beacons, TCP connections between nodes (reliable messages
    // and files) and UDP datagrams (unreliable messages). Socket threads only do I/O and queue
    // Actions; Update runs them, so every event and message callback runs on the main thread.
    public class TiNet : MonoBehaviour
    {
        public enum ConnectionFilterMode { None, UseFilterWord }

        /// <summary>
        /// Awake sets this to the most recently awakened instance. OnDestroy clears it only if it
        /// still points at this one.
        /// </summary>
        public static TiNet Instance { get; private set; }

        // A beacon from another node that passed the filter: (its address : announced reliable port, tag, node id).
        public static event Action<IPEndPoint, string, int> OnNodeDiscovered;
        public static event Action<I_TiNetNode> OnNodeConnected;
        public static event Action<I_TiNetNode> OnNodeDisconnected;
        public static event Action<I_FileInfo> OnReceiveFile;

        /// <summary>
        /// Beacons are both sent to and received on this port, so every node must share it.
        /// </summary>
        public int PortBroadcast = 4917;
        /// <summary>
        /// This port is announced in beacons and hellos, and peers dial it.
        /// </summary>
        public int PortReliable = 4782;
        public int PortUnreliable = 5013;
        /// <summary>
        /// StartNetwork parses this with IPAddress.Parse, so it must be a literal address, not a
        /// host name.
        /// </summary>
        public string BroadcastAddress = "255.255.255.255";
        public bool AutoStart = true;
        public bool BroadcastDiscovery = true;
        /// <summary>
        /// When set, each newly seen node id gets one automatic connect attempt per StartNetwork.
        /// </summary>
        public bool AutoJointNetwork = true;
        public bool DetachNetworkOnAppPaused = true;
        public string CustomTag = string.Empty;
        public ConnectionFilterMode FilterMode = ConnectionFilterMode.None;
        public string FilterWord = string.Empty;

        [NonSerialized] public List<TiNetNode> m_nodes = new List<TiNetNode>(); // connected nodes, main thread only
        /// <summary>
        /// The value is drawn from 1 to int.MaxValue - 1, so it is never zero or negative.
        /// </summary>
        public int NodeID { get; private set; } // random, sent in beacons and hellos

        /// <summary>
        /// A concurrent queue is used because socket threads enqueue while Update dequeues.
        /// </summary>
        readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();
        readonly List<TiNetNode> connections = new List<TiNetNode>(); // every open TCP connection, under lock
        readonly Dictionary<string, int> reliablePorts = new Dictionary<string, int>(); // announced by beacons, by address
        /// <summary>
        /// Holds the node ids already dialled automatically since the last start. It keeps the
        /// once-a-second beacons from each starting a new connect.
        /// </summary>
        readonly HashSet<int> autoJoined = new HashSet<int>();
        Socket discoverySocket;
        Socket unreliableSocket;
        TcpListener listener;
        IPEndPoint broadcastEndPoint;
        byte[] announcement; // this node's beacon and hello payload
        /// <summary>
        /// The field is volatile because RunConnection reads it on socket threads.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Records that a pause, not a caller, stopped the network. A resume restarts the network
        /// only in that case.
        /// </summary>
        bool detachedByPause;
        float nextBeaconTime;

        struct Announcement
        {
            public string filterWord, tag;
            public int nodeID, reliablePort, unreliablePort;
        }

        void Awake()
        {
            Instance = this;
            NodeID = new System.Random().Next(1, int.MaxValue);
        }

        void Start()
        {
            if (AutoStart) StartNetwork();
        }

        void Update()
        {
            Action action;
            // Only as many actions as were queued when the loop began are run. Actions posted
            // meanwhile wait for the next frame. Each action is caught on its own, so one failure
            // does not skip the rest.
            for (int n = mainThreadActions.Count; n > 0 && mainThreadActions.TryDequeue(out action); n--)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (running && BroadcastDiscovery && Time.realtimeSinceStartup >= nextBeaconTime)
            {
                // For example, a beacon sent at 3.2 s schedules the next for 4.2 s. nextBeaconTime
                // is reset to 0 at start, so the first beacon goes out in the first Update.
                nextBeaconTime = Time.realtimeSinceStartup + 1f;
                try { discoverySocket.SendTo(announcement, broadcastEndPoint); }
                catch (SocketException e) { Debug.LogWarningFormat("TiNet: beacon not sent: {0}", e.Message); }
            }
        }

        void OnApplicationPause(bool paused)
        {
            if (!DetachNetworkOnAppPaused) return;
            if (paused && running)
            {
                // Only a network that was running is marked. A network the app stopped itself
                // stays stopped after resume.
                StopNetwork();
                detachedByPause = true;
            }
            else if (!paused && detachedByPause)
            {
                detachedByPause = false;
                StartNetwork();
            }
        }

        void OnDestroy()
        {
            // Disposing the sockets makes their blocking receives fail, which ends the socket
            // threads along with the behaviour.
            StopNetwork();
            if (Instance == this) Instance = null;
        }

        // Binds the discovery, reliable and unreliable ports and starts their threads.
        public void StartNetwork()
        {
            // A second call while running returns early, and the bound ports stay as they are.
            if (running) return;
            try
            {
                announcement = Announce();
                broadcastEndPoint = new IPEndPoint(IPAddress.Parse(BroadcastAddress), PortBroadcast);
                discoverySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // ReuseAddress is set before Bind so the discovery port can be shared with other
                // sockets.
                discoverySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                discoverySocket.EnableBroadcast = true;
                discoverySocket.Bind(new IPEndPoint(IPAddress.Any, PortBroadcast));
                listener = new TcpListener(IPAddress.Any, PortReliable);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                unreliableSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                unreliableSocket.Bind(new IPEndPoint(IPAddress.Any, PortUnreliable));
            }
            catch (SocketException e)
            {
                Debug.LogErrorFormat("TiNet: cannot start the network: {0}", e.Message);
                // Whatever was bound before the failure is closed again, and running stays false.
                StopNetwork();
                return;
            }
            running = true;
            autoJoined.Clear();
            nextBeaconTime = 0;
            // The sockets are copied to locals so each thread keeps its own socket. After a stop
            // and restart, old threads end on their disposed sockets instead of reading the new
            // fields.
            var discovery = discoverySocket;
            var unreliable = unreliableSocket;
            var tcpListener = listener;
            RunThread("TiNet discovery", () => DiscoveryLoop(discovery));
            RunThread("TiNet unreliable", () => UnreliableLoop(unreliable));
            RunThread("TiNet listener", () => AcceptLoop(tcpListener));
            Debug.LogFormat("TiNet: node {0} started (discovery {1}, reliable {2}, unreliable {3})", NodeID, PortBroadcast, PortReliable, PortUnreliable);
        }

        // Closes every socket; the threads end as their sockets close.
        public void StopNetwork()
        {
            // running is cleared before Disconnect. A connection registering after that point sees
            // false in RunConnection and closes itself.
            running = false;
            discoverySocket?.Dispose();
            unreliableSocket?.Dispose();
            listener?.Stop();
            discoverySocket = unreliableSocket = null;
            listener = null;
            // Nodes leave m_nodes later, through the OnClosed action each connection thread posts.
            Disconnect();
        }

        // Closes every connection from this end. Each closed node leaves m_nodes with
        // OnNodeDisconnected at the next Update, here and at the other end.
        public void Disconnect()
        {
            // The nodes are closed under the lock. Their threads then fail their reads, remove
            // themselves and post OnClosed.
            lock (connections)
                foreach (var node in connections) node.Close();
        }

        // Connects over TCP off the main thread. With autoSwitchListener the port is replaced by
        // the reliable port the address's beacon announced, else this node's own PortReliable.
        public void TryConnectsTo(string address, int port, bool autoSwitchListener)
        {
            if (autoSwitchListener && !reliablePorts.TryGetValue(address, out port))
                port = PortReliable;
            RunThread("TiNet connect", () =>
            {
                var client = new TcpClient(AddressFamily.InterNetwork);
                try { client.Connect(address, port); }
                catch (Exception e)
                {
                    client.Dispose();
                    // A failed connect is only logged, on the main thread, and is not retried
                    // here.
                    Post(() => Debug.LogFormat("TiNet: connect to {0}:{1} failed: {2}", address, port, e.Message));
                    return;
                }
                // The handshake and frame reading continue on this same connect thread.
                RunConnection(client);
            });
        }

        // Sends a file over the node's TCP connection; the Task completes once it is written.
        public Task SendBulkData(byte[] data, int offset, int length, TiNetNode node, string fileName)
        {
            // The head is a 4-byte little-endian name length followed by the UTF-8 name, the
            // layout ReadFile expects. For example, "a.png" gives 9 bytes starting 05 00 00 00.
            var name = Encoding.UTF8.GetBytes(fileName ?? string.Empty);
            var head = new byte[4 + name.Length];
            BinaryPrimitives.WriteInt32LittleEndian(head, name.Length);
            name.CopyTo(head, 4);
            return Task.Run(() => node.Write(FrameKind.File, head, data, offset, length));
        }

        // Sends a serialized message to every node: one TCP frame each, or one datagram each to
        // the node's unreliable port. A failed send is left to the connection's reader to report.
        internal void SendToAll(byte[] payload, MessageChannel channel)
        {
            // Nothing is sent while stopped, when unreliableSocket is null.
            if (!running) return;
            // m_nodes holds only nodes whose hello was accepted, so connections still in their
            // handshake receive nothing.
            foreach (var node in m_nodes)
            {
                try
                {
                    if (channel == MessageChannel.Reliable)
                        node.Write(FrameKind.Message, payload, null, 0, 0);
                    else
                        unreliableSocket.SendTo(payload, new IPEndPoint(node.address, node.unreliablePort));
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            }
        }

        #region Main thread handlers

        void OnBeacon(IPAddress sender, Announcement beacon)
        {
            // This node's own beacons and beacons whose filter word fails are dropped here.
            if (beacon.nodeID == NodeID || !PassesFilter(beacon.filterWord)) return;
            // The key is the address string, the same form TryConnectsTo looks up. The latest
            // beacon from an address overwrites the stored port.
            reliablePorts[sender.ToString()] = beacon.reliablePort;
            OnNodeDiscovered?.Invoke(new IPEndPoint(sender, beacon.reliablePort), beacon.tag, beacon.nodeID);
            // autoJoined.Add is evaluated last, so an id is marked only when a connect is about to
            // start.
            if (AutoJointNetwork && !m_nodes.Exists(n => n.nodeID == beacon.nodeID) && autoJoined.Add(beacon.nodeID))
                TryConnectsTo(sender.ToString(), beacon.reliablePort, false);
        }

        void OnHello(TiNetNode node)
        {
            // A node that dials its own address receives its own hello with an equal id and is
            // refused here.
            if (node.nodeID == NodeID || !PassesFilter(node.filterWord))
            {
                Debug.LogFormat("TiNet: refused {0}: {1}", node, node.nodeID == NodeID ? "this node itself" : "filter word mismatch");
                node.Close();
                return;
            }
            // A node joins m_nodes only at this point, so OnNodeConnected fires once per accepted
            // connection.
            m_nodes.Add(node);
            Debug.LogFormat("TiNet: connected {0}", node);
            OnNodeConnected?.Invoke(node);
        }

        void OnClosed(TiNetNode node)
        {
            // Remove fails for nodes refused in OnHello or closed before any valid hello. In those
            // cases OnNodeDisconnected fires only for nodes that OnNodeConnected announced.
            if (!m_nodes.Remove(node)) return;
            Debug.LogFormat("TiNet: disconnected {0}", node);
            OnNodeDisconnected?.Invoke(node);
        }

        /// <summary>
        /// With FilterMode None every word passes. Otherwise the words must be exactly equal,
        /// including case.
        /// </summary>
        bool PassesFilter(string filterWord) => FilterMode != ConnectionFilterMode.UseFilterWord || filterWord == FilterWord;

        #endregion

        #region Socket threads

        void Post(Action action) => mainThreadActions.Enqueue(action);

        // Runs a socket loop on a background thread; a closed socket ends it quietly.
        void RunThread(string name, Action loop)
        {
            new Thread(() =>
            {
                // Anything else is posted, so it is logged from the main thread.
                try { loop(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
                catch (Exception e) { Post(() => Debug.LogException(e)); }
            }) { IsBackground = true, Name = name }.Start();
        }

        void DiscoveryLoop(Socket socket)
        {
            var buffer = new byte[1024];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var count = socket.ReceiveFrom(buffer, ref from);
                Announcement beacon;
                var sender = ((IPEndPoint)from).Address;
                // Only the address comes from the datagram. The reliable port comes from the
                // beacon's contents.
                if (TryReadAnnouncement(buffer, count, out beacon))
                    Post(() => OnBeacon(sender, beacon));
            }
        }

        void UnreliableLoop(Socket socket)
        {
            var buffer = new byte[65536];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var count = socket.ReceiveFrom(buffer, ref from);
                // Datagrams under 2 bytes are dropped, the same minimum RunConnection applies to
                // reliable messages.
                if (count < 2) continue;
                // The bytes are copied because the receive buffer is reused by the next
                // ReceiveFrom before the posted action runs.
                var packet = Packet(buffer.AsSpan(0, count).ToArray(), (IPEndPoint)from);
                Post(() => TiNetUtility.Dispatch(packet));
            }
        }

        void AcceptLoop(TcpListener tcpListener)
        {
            while (true)
            {
                // Each accepted client gets its own thread, so this loop goes straight back to
                // accepting.
                var client = tcpListener.AcceptTcpClient();
                RunThread("TiNet connection", () => RunConnection(client));
            }
        }

        // One connection, either end: hello both ways, then frames until it closes.
        void RunConnection(TcpClient client)
        {
            var node = new TiNetNode(client);
            lock (connections)
            {
                // Checking running under the same lock Disconnect takes means a connection
                // arriving during StopNetwork is either closed by Disconnect or closed here. It is
                // never left open.
                if (running) connections.Add(node);
                else { node.Close(); return; }
            }
            try
            {
                FrameKind kind;
                // Both ends write their hello before reading, so neither end waits on the other.
                node.Write(FrameKind.Hello, announcement, null, 0, 0);
                var payload = node.ReadFrame(out kind);
                Announcement hello;
                if (kind != FrameKind.Hello || !TryReadAnnouncement(payload, payload.Length, out hello))
                    return;
                node.nodeID = hello.nodeID;
                node.customTag = hello.tag;
                node.filterWord = hello.filterWord;
                node.unreliablePort = hello.unreliablePort;
                // The node's fields are filled before posting, so OnHello and the filter check see
                // the peer's values.
                Post(() => OnHello(node));
                while (true)
                {
                    payload = node.ReadFrame(out kind);
                    // Frames of other kinds, and messages under 2 bytes, are read and discarded.
                    if (kind == FrameKind.Message && payload.Length >= 2)
                    {
                        var packet = Packet(payload, node.endPoint);
                        Post(() => TiNetUtility.Dispatch(packet));
                    }
                    else if (kind == FrameKind.File)
                    {
                        var file = ReadFile(payload);
                        Post(() => OnReceiveFile?.Invoke(file));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { } // closed by either end
            finally
            {
                // This cleanup runs on every exit: a refused handshake, a closed socket, or an
                // unexpected exception that then reaches RunThread to be logged.
                node.Close();
                lock (connections) connections.Remove(node);
                Post(() => OnClosed(node));
            }
        }

        #endregion

        #region Payloads

        // Beacon and hello payload: filter word, tag, node id, reliable port, unreliable port.
        byte[] Announce()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // BinaryWriter writes each string as a length prefix followed by UTF-8 bytes, and
            // ReadString reads the same form. A null field is written as empty.
            writer.Write(FilterWord ?? string.Empty);
            writer.Write(CustomTag ?? string.Empty);
            writer.Write(NodeID);
            writer.Write(PortReliable);
            writer.Write(PortUnreliable);
            // For example, an empty filter word and tag give 1 + 1 + 4 + 4 + 4 = 14 bytes.
            return stream.ToArray();
        }

        static bool TryReadAnnouncement(byte[] data, int count, out Announcement announcement)
        {
            announcement = new Announcement();
            // count limits reading to the bytes just received, so older bytes left in the reused
            // 1024-byte buffer are never read.
            var reader = new BinaryReader(new MemoryStream(data, 0, count));
            try
            {
                announcement.filterWord = reader.ReadString();
                announcement.tag = reader.ReadString();
                announcement.nodeID = reader.ReadInt32();
                announcement.reliablePort = reader.ReadInt32();
                announcement.unreliablePort = reader.ReadInt32();
                return true;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException)
            {
                // Short or malformed data ends in an end-of-stream or format error, and the
                // datagram is ignored.
                return false; // not a TiNet datagram
            }
        }

        static NetworkDataPacket Packet(byte[] data, IPEndPoint endPoint) =>
            new NetworkDataPacket { Data = data, endPoint = endPoint, PeerAddress = endPoint.Address.ToString(), PeerPort = endPoint.Port };

        static TiNetFileInfo ReadFile(byte[] payload)
        {
            // For example, 05 00 00 00 followed by "a.png" and then the data gives the name
            // "a.png" and content from byte 9 to the end.
            var nameLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
            return new TiNetFileInfo
            {
                fileName = Encoding.UTF8.GetString(payload, 4, nameLength),
                content = payload.AsSpan(4 + nameLength).ToArray()
            };
        }

        #endregion
    }

    // A received file; content is a byte[].
    public class TiNetFileInfo : I_FileInfo
    {
        public string fileName { get; internal set; }
        /// <summary>
        /// Holds a separate copy of the bytes after the name, not a view into the frame.
        /// </summary>
        public IReadOnlyList<byte> content { get; internal set; }
    }
}
