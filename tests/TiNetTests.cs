/*
 * Runs three TiNet nodes on one loop over loopback. It checks discovery by filter word,
 * connecting, reliable and unreliable messages, bulk file transfer and disconnecting. Static TiNet
 * events collect what each step sees, and the Received handler records each acknowledgement with
 * its sender's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RhinoXDebugger.UnityNetworking;
using UnityEngine;
using Xunit;

namespace RhinoXDebugger.Tests
{
    public class TiNetTests : IDisposable
    {
        public void Dispose() => PlayerLoop.Stop();

        class Received : TiNetMessageHandler
        {
            public static readonly List<string> acks = new List<string>();

            /// <summary>
            /// The handler is registered by code, and every message arriving under that code is
            /// cast to Ack_TransformDataMessage.
            /// </summary>
            [TiNetMessageCallback(6)]
            static void OnAck(TiNetMessage message, IPEndPoint endPoint)
            {
                var ack = (Ack_TransformDataMessage)message;
                acks.Add($"{ack.name} {ack.packetIndex} from {endPoint.Address}");
            }
        }

        /// <summary>
        /// Each node uses a reliable port and the next port up for unreliable traffic, and
        /// broadcasts on loopback. It does not join on its own, so the test decides when nodes
        /// connect.
        /// </summary>
        static TiNet Node(string filterWord, int reliablePort, bool beacon)
        {
            var node = new GameObject(filterWord).AddComponent<TiNet>();
            node.PortReliable = reliablePort;
            node.PortUnreliable = reliablePort + 1;
            node.BroadcastAddress = "127.255.255.255";
            node.BroadcastDiscovery = beacon;
            node.AutoJointNetwork = false;
            node.FilterMode = TiNet.ConnectionFilterMode.UseFilterWord;
            node.FilterWord = node.CustomTag = filterWord;
            return node;
        }

        [Fact]
        public void NodesDiscoverByFilterWordConnectExchangeMessagesAndFilesAndDisconnect()
        {
            PlayerLoop.Start(RuntimePlatform.LinuxEditor, () => { }, typeof(TiNet).Assembly);
            var discovered = new List<string>();
            I_FileInfo file = null;
            var disconnected = 0;
            TiNet.OnNodeDiscovered += (endPoint, tag, nodeID) => discovered.Add($"{tag} {endPoint.Port}");
            TiNet.OnReceiveFile += received => file = received;
            TiNet.OnNodeDisconnected += node => disconnected++;
            // Only peer and stranger send beacons; listener stays silent.
            var peer = Node("word", 4860, true);
            var stranger = Node("other", 4870, true);
            var listener = Node("word", 4850, false);
            Sides.Until(() => discovered.Count > 0);
            // Seventy more frames let further beacons arrive. Every node discovered must still be
            // peer, so stranger's different filter word keeps it out.
            Sides.Frames(70);
            Assert.All(discovered, node => Assert.Equal("word 4860", node));

            listener.TryConnectsTo("127.0.0.1", listener.PortBroadcast, true);
            // stranger's attempt on listener's reliable port has to come to nothing: ten frames
            // later, listener still has one node and stranger has none.
            stranger.TryConnectsTo("127.0.0.1", 4850, false);
            Sides.Until(() => listener.m_nodes.Count == 1 && peer.m_nodes.Count == 1);
            Assert.Equal(peer.NodeID, listener.m_nodes[0].nodeID);
            Assert.Equal(listener.NodeID, peer.m_nodes[0].nodeID);
            Assert.Equal("word", peer.m_nodes[0].CustomTag);
            Sides.Frames(10);
            Assert.Single(listener.m_nodes);
            Assert.Empty(stranger.m_nodes);

            Received.acks.Clear();
            var ack = TiNetUtility.GetMessage<Ack_TransformDataMessage>();
            ack.name = "reliable";
            ack.packetIndex = 1;
            TiNetUtility.SendToAllReliable(ack);
            ack = TiNetUtility.GetMessage<Ack_TransformDataMessage>();
            ack.name = "unreliable";
            ack.packetIndex = 2;
            TiNetUtility.SendToAllUnreliable(ack);
            // Offset 1 and length 3 send bytes 1, 2 and 3, leaving out the leading 9.
            var sent = listener.SendBulkData(new byte[] { 9, 1, 2, 3 }, 1, 3, listener.m_nodes[0], "file");
            Sides.Until(() => Received.acks.Count == 2 && file != null);
            // The list is sorted so the two sends may arrive in either order.
            Assert.Equal(new[] { "reliable 1 from 127.0.0.1", "unreliable 2 from 127.0.0.1" }, Received.acks.Order());
            Assert.True(sent.IsCompletedSuccessfully);
            Assert.Equal("file", file.fileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, file.content);

            listener.Disconnect();
            // The disconnect event fires twice, once for each side.
            Sides.Until(() => disconnected == 2);
            Assert.Empty(listener.m_nodes);
            Assert.Empty(peer.m_nodes);
        }
    }
}
