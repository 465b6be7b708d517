using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RhinoXDebugger.UnityNetworking
{
    // Kind of a TCP frame: 1 byte kind, 4 byte little-endian payload length, payload.
    internal enum FrameKind : byte
    {
        Hello = 0,   // TiNet announcement (the beacon's layout), first frame each way
        Message = 1, // short message code, then the message fields
        File = 2     // 4 byte name length, UTF-8 name, content
    }

    // A connected remote node: its TCP connection and what its hello announced.
    public class TiNetNode : I_TiNetNode
    {
        public IPAddress address;
        public int nodeID;
        public string customTag;
        internal string filterWord;
        internal int unreliablePort;
        internal readonly IPEndPoint endPoint;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly object writeLock = new object();
        readonly DateTime connectTime = DateTime.Now;

        internal TiNetNode(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            address = endPoint.Address;
        }

        public bool IsLocalNode => false;
        public IPAddress Address => address;
        public string NodeName => endPoint.ToString();        // the remote end, "address:port"
        public int NodeID => nodeID;
        public string CustomTag => customTag;
        public DateTime NodeStartTime => connectTime;         // when connected: the peer's start time is not sent
        public object UserData { get; set; }

        // Writes one frame: head, then data[offset..offset+count) when data is given. Frames from
        // different threads never interleave.
        internal void Write(FrameKind kind, byte[] head, byte[] data, int offset, int count)
        {
            var header = new byte[5];
            header[0] = (byte)kind;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), head.Length + (data == null ? 0 : count));
            lock (writeLock)
            {
                stream.Write(header, 0, header.Length);
                stream.Write(head, 0, head.Length);
                if (data != null)
                    stream.Write(data, offset, count);
            }
        }

        // Blocks for the next frame; throws when the connection closes.
        internal byte[] ReadFrame(out FrameKind kind)
        {
            var header = new byte[5];
            stream.ReadExactly(header, 0, header.Length);
            kind = (FrameKind)header[0];
            var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1))];
            stream.ReadExactly(payload, 0, payload.Length);
            return payload;
        }

        internal void Close() => client.Close();

        public override string ToString() => string.Format("node {0} ({1}, {2})", nodeID, endPoint, customTag);
    }
}
