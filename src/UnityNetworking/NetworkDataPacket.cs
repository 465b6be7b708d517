/*
 * Mutable value types holding packet bytes with a peer address and port, plus an internal TCP
 * packet type with offset, length and a flag.
 */
using System.Net;

namespace RhinoXDebugger.UnityNetworking
{
    public struct NetworkDataPacket
    {
        public string PeerAddress;
        public int PeerPort;
        public byte[] Data;

        /// <summary>
        /// Internal, so code in other assemblies cannot read or set it.
        /// </summary>
        internal IPEndPoint endPoint;
    }

    internal struct TcpDataPacket
    {
        public bool ProcessFlag;
        public byte[] Data;
        public int offset, length;
    }
}
