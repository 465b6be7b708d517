/*
 * Describes one network peer by endpoint, id, tag, last ping time and connection flag. Equality
 * and hashing use only NodeID, so two nodes with the same id count as one.
 */
using RhinoXDebugger.UnityNetworking;
using System;
using System.Net;
using UnityEngine;

namespace RhinoXDebugger
{
    public class PeerDeviceItemNode
    {
        public IPEndPoint endPoint;
        public int NodeID;
        public string Tag;
        public DateTime lastPingtime;
        public bool isConnected;

        public override bool Equals(object obj)
        {
            return obj is PeerDeviceItemNode && (obj as PeerDeviceItemNode).NodeID == NodeID;
        }

        public override int GetHashCode()
        {
            return NodeID;
        }

        public override string ToString()
        {
            return string.Format("{0}", endPoint);
        }
    }
}
